using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

/// <summary>
/// Per-ship memory of the last surfaced fuel warning, so a warning fires once and
/// re-arms only after the condition clears.
/// </summary>
[ModComponent("torlavan4x.core.fuel_warning_state")]
public struct FuelWarningState : IComponent
{
    /// <summary>No warning has fired yet, or the last one re-armed.</summary>
    public const int NoWarning = -1;
    /// <summary>
    /// Warning kinds stored in LastWarningType; NoWarning (-1) is kept apart from OutOfFuel (0), so
    /// a zeroed struct reads as OutOfFuel.
    /// </summary>
    public const int OutOfFuel = 0;
    public const int LowFuel = 1;
    public const int LowFuelTanker = 2;

    public int LastWarningType = NoWarning;

    /// <summary>
    /// Latch for the harvester fuel-nearly-full notice, independent of
    /// <see cref="LastWarningType"/>.
    /// </summary>
    public bool HarvesterNearlyFullWarned = false;

    public FuelWarningState() { }
}

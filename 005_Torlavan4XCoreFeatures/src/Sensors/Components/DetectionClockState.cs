using Torlavan.Api;

namespace Torlavan4X.Core.Features.Sensors.Components;

/// <summary>
/// Singleton component holding cached detection-clock state.
/// Attached to a dedicated entity on the game state. Avoids per-tick full-table writes.
/// </summary>
public struct DetectionClockState : IComponent
{
    /// <summary>
    /// Sim time of the last increment. Only one instance should exist.
    /// </summary>
    public double LastIncrementSimTime;
}

using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Industry.Components;

/// <summary>
/// Fuel held at a colony and the state of its fuel refineries. Attached to the colony entity.
/// </summary>
[ModComponent("torlavan4x.core.colony_fuel_reserves")]
public struct ColonyFuelReserves : IComponent
{
    /// <summary>
    /// Fuel on hand, in litres.
    /// </summary>
    public double FuelAmount;

    /// <summary>
    /// Whether the refineries turn sorium into fuel.
    /// </summary>
    public bool FuelProductionEnabled;

    /// <summary>
    /// Set when the player chose the production state; the refinery system then leaves
    /// FuelProductionEnabled as it is instead of deciding it from capacity and sorium stock.
    /// </summary>
    public bool ManualOverride;

    /// <summary>
    /// An empty reserve with production enabled and no player override.
    /// </summary>
    public static ColonyFuelReserves CreateDefault() => new()
    {
        FuelAmount = 0,
        FuelProductionEnabled = true,
        ManualOverride = false
    };
}

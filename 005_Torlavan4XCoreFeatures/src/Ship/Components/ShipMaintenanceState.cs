using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

/// <summary>
/// Ship maintenance state: normal / overhauling / overdue-for-overhaul, the class
/// MSP rate, the overhaul factor, and the damage cost the overhaul must repay.
/// </summary>
[ModComponent("torlavan4x.core.ship_maintenance_state")]
public struct ShipMaintenanceState : IComponent
{
    /// <summary>
    /// Values for State; the field starts at Normal (0).
    /// </summary>
    public const byte Normal = 0;
    public const byte Overhauling = 1;
    public const byte Overdue = 2;

    /// <summary>
    /// Matches the OverhaulFactor initializer; default(ShipMaintenanceState) skips the initializers
    /// and gives OverhaulFactor 0.
    /// </summary>
    public const double DefaultOverhaulFactor = 1.0;

    public byte State = 0;

    public double ClassMspRate = 0;

    public double OverhaulFactor = 1.0;

    /// <summary>Accrued overhaul debt.</summary>
    public double DamageCost = 0;

    public ShipMaintenanceState() { }
}

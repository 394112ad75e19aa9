using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

/// <summary>
/// Stores mutable runtime resource state for a ship.
/// Constraints: mass, volume, cargo space are computed from SpaceMasterRegistry on demand, not cached here.
/// </summary>
[ModComponent("torlavan4x.core.ship_resources")]
public struct ShipResources : IComponent
{
    /// <summary>
    /// Only mutable amounts live here. Capacities are computed elsewhere, so nothing in this struct
    /// bounds these values.
    /// </summary>
    public double Fuel;
    public double MaintSupplyPoints;
    public double ShieldHP;
    public double BioEnergy;
}

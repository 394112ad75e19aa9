using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

/// <summary>
/// Fleet membership is stored on the ship, not as a list on the fleet.
/// </summary>
[ModComponent("torlavan4x.core.ship_fleet_ref")]
public struct ShipFleetRef : IComponent
{
    public long FleetEntityId; // Stable raw entity ID — EntityId only has the .Raw accessor and Id fields.
}

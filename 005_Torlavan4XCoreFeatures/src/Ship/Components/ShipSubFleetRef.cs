using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

/// <summary>
/// Ship-side link to a sub-fleet, held alongside the fleet link.
/// </summary>
[ModComponent("torlavan4x.core.ship_sub_fleet_ref")]
public struct ShipSubFleetRef : IComponent
{
    public long SubFleetEntityId; // Stable raw entity ID — EntityId only has the .Raw accessor and Id fields.
}

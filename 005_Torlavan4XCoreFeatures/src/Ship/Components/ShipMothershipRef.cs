using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

/// <summary>
/// Link to the carrying ship, kept in its own component like the fleet and squadron refs.
/// </summary>
[ModComponent("torlavan4x.core.ship_mothership_ref")]
public struct ShipMothershipRef : IComponent
{
    public long MothershipEntityId; // Stable raw entity ID — EntityId only has the .Raw accessor and Id fields.
}

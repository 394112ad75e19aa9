using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

/// <summary>
/// Ship-side squadron link. Squadron itself stores ParentShipEntityId.
/// </summary>
[ModComponent("torlavan4x.core.ship_squadron_ref")]
public struct ShipSquadronRef : IComponent
{
    public long SquadronEntityId; // Stable raw entity ID — EntityId only has the .Raw accessor and Id fields.
}

using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

/// <summary>
/// Link from the ship to its class, kept in a component of its own.
/// </summary>
[ModComponent("torlavan4x.core.ship_class_ref")]
public struct ShipClassRef : IComponent
{
    public long ClassEntityId; // Stable raw entity ID — EntityId only has the .Raw accessor and Id fields.
}

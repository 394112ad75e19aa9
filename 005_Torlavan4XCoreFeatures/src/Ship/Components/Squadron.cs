using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Ship.Components;

[ModComponent("torlavan4x.core.squadron")]
public struct Squadron : IComponent
{
    /// <summary>
    /// A squadron belongs to a parent ship, not directly to a fleet.
    /// </summary>
    public long ParentShipEntityId; // Stable raw entity ID — EntityId only has the .Raw accessor and Id fields.
    public FixedString128 Name;
}

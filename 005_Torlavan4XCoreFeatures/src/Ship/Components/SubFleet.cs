using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Ship.Components;

[ModComponent("torlavan4x.core.sub_fleet")]
public struct SubFleet : IComponent
{
    public long ParentFleetEntityId; // Stable raw entity ID — EntityId only has the .Raw accessor and Id fields.
    /// <summary>
    /// Sub-fleets can nest under another sub-fleet as well as under the fleet.
    /// </summary>
    public long ParentSubFleetEntityId; // Stable raw entity ID.
    public FixedString128 Name;
    public long AnchorFleetEntityId; // Stable raw entity ID.
}

/*
 * A race's named movement order template, tied to the system it starts from, with every order
 * packed into one fixed-size string.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Ship.Components;

[ModComponent("torlavan4x.core.movement_order_template")]
public struct MovementOrderTemplate : IComponent
{
    public long RaceEntityId;
    public long StartSystemEntityId;
    public FixedString128 Name;
    public FixedString512 OrderData;
}

/*
 * A race's named standing order template, with its order settings packed into one fixed-size
 * string.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Ship.Components;

[ModComponent("torlavan4x.core.standing_order_template")]
public struct StandingOrderTemplate : IComponent
{
    public long RaceEntityId;
    public FixedString128 Name;
    public FixedString512 OrderData;
}

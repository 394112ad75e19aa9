/*
 * A named fleet order template belonging to a race; its waypoints are packed into one fixed-size
 * string.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Ship.Components;

[ModComponent("torlavan4x.core.fleet_order_template")]
public struct FleetOrderTemplate : IComponent
{
    public long RaceEntityId;
    public FixedString128 Name;
    public FixedString512 WaypointData;
}

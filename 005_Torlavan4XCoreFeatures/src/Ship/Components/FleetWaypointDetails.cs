/*
 * Display name and owning race of a fleet waypoint; the race is held as a raw long ID.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Ship.Components;

[ModComponent("torlavan4x.core.fleet_waypoint_details")]
public struct FleetWaypointDetails : IComponent
{
    public FixedString128 Name;
    public long RaceId;
}

using Torlavan.Api;
using Torlavan4X.Core.Features.Orbital.Data;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Systems;

namespace Torlavan4X.Core.Features.Orbital.Systems;

/// <summary>
/// What a fleet's current order has it doing besides moving.
/// </summary>
internal static class ActionWaypointExecutionService
{
    /// <summary>
    /// Jumping while the order the fleet carries out now (its lowest non-negative OrderIndex, as
    /// FleetMovementSystem picks it) ends in a jump point transit.
    /// </summary>
    internal static FleetSecondaryState ResolveFleetSecondaryState(IWorld world, long fleetId)
    {
        var currentId = EntityId.Invalid;
        var currentIndex = int.MaxValue;
        world.ForEach((EntityId id, ref FleetWaypoint waypoint) =>
        {
            if (waypoint.FleetEntityId == fleetId && waypoint.OrderIndex >= 0
                && (waypoint.OrderIndex < currentIndex || (waypoint.OrderIndex == currentIndex && id.Id < currentId.Id)))
            {
                currentId = id;
                currentIndex = waypoint.OrderIndex;
            }
        });

        return currentId != EntityId.Invalid && WaypointActionQueries.HasDeferredTransitAction(world, currentId)
            ? FleetSecondaryState.Jumping
            : FleetSecondaryState.None;
    }
}

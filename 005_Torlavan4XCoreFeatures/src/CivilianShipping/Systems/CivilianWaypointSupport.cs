using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Ship.Systems;

namespace Torlavan4X.Core.Features.CivilianShipping.Systems;

/// <summary>
/// The fleet orders civilian ships give themselves: a civilian fleet has at most one waypoint, a
/// move to the colony body it serves next, and it has arrived once it orbits that body.
/// </summary>
internal static class CivilianWaypointSupport
{
    /// <summary>
    /// Removes every waypoint of the fleet, with its actions.
    /// </summary>
    public static void ClearFleetWaypoints(IWorld world, EntityId fleetId)
    {
        // Collected first and destroyed after the walk.
        var waypointIds = new List<EntityId>();
        world.ForEach((EntityId waypointId, ref FleetWaypoint waypoint) =>
        {
            if (waypoint.FleetEntityId == fleetId.Id)
                waypointIds.Add(waypointId);
        });

        foreach (var waypointId in waypointIds)
            WaypointCreationSupport.DestroyWaypointWithActions(world, waypointId);
    }

    /// <summary>
    /// Queues a move to the body at the end of the fleet's orders, aimed at the body's position.
    /// </summary>
    public static void QueueBodyWaypoint(IWorld world, EntityId fleetId, EntityId bodyId)
    {
        var body = world.GetEntity(bodyId);
        double x = 0;
        double y = 0;
        if (body is not null && body.Has<PositionComponent>())
        {
            var position = body.Get<PositionComponent>();
            x = position.X;
            y = position.Y;
        }

        var orderIndex = WaypointCreationSupport.ResolveNextWaypointOrderIndex(world, fleetId);
        var waypointId = WaypointCreationSupport.CreateWaypoint(world, fleetId, orderIndex, bodyId.Id, x, y);
        WaypointCreationSupport.AttachAction(world, waypointId, FleetWaypointActionType.MoveToSystemBody, 0, null);
    }

    /// <summary>
    /// True once the fleet orbits the body.
    /// </summary>
    public static bool IsFleetAtBody(IWorld world, EntityId fleetId, EntityId bodyId)
    {
        var fleet = world.GetEntity(fleetId);
        return fleet is not null && fleet.Has<FleetComponent>() && fleet.Get<FleetComponent>().OrbitBodyId == bodyId.Id;
    }

    public static bool HasWaypoint(IWorld world, EntityId fleetId) => WaypointCreationSupport.HasWaypoint(world, fleetId);
}

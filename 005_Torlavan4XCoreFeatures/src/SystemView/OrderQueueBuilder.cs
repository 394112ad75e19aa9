namespace Torlavan4X.Core.Features.SystemView;

using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;

/// <summary>
/// Builds an ordered list of OrderQueueEntry views from a fleet's
/// FleetWaypoint entities, sorted by OrderIndex with their attached actions.
/// </summary>
internal static class OrderQueueBuilder
{
    /// <summary>
    /// Builds the ordered order queue for a fleet from its waypoint entities.
    /// </summary>
    /// <param name="world">The game world.</param>
    /// <param name="fleetId">The fleet entity ID.</param>
    /// <param name="activeWaypointIndex">The FleetController ActiveWaypointIndex.</param>
    /// <returns>An ordered list of OrderQueueEntry view models.</returns>
    public static List<OrderQueueEntry> Build(IWorld world, EntityId fleetId, int activeWaypointIndex = 0)
    {
        // Collect all waypoints belonging to this fleet, with their entity IDs
        var entries = new List<(EntityId wpId, FleetWaypoint wp)>();

        long fleetEntityId = fleetId.Id;

        world.ForEach<FleetWaypoint>((EntityId wpId, ref FleetWaypoint wp) =>
        {
            // Waypoints with a negative OrderIndex are left out of the queue.
            if (wp.FleetEntityId == fleetEntityId && wp.OrderIndex >= 0)
            {
                entries.Add((wpId, wp));
            }
        });

        // Sort by OrderIndex, then by entity ID as a tiebreaker
        var sorted = entries.OrderBy(e => e.wp.OrderIndex).ThenBy(e => e.wpId.Id).ToList();

        var result = new List<OrderQueueEntry>();

        for (int i = 0; i < sorted.Count; i++)
        {
            var (wpEntityId, wp) = sorted[i];

            string destinationName = ResolveDestinationName(world, wp);
            // The action lookups make two full passes over all actions for every waypoint.
            string actionName = ResolveActionName(world, wpEntityId);
            string parameters = BuildParametersString(world, wpEntityId);

            // isActive compares the position in the sorted list, not OrderIndex, so with gaps in
            // OrderIndex (for example 0, 2, 5) an activeWaypointIndex of 1 flags the order whose
            // OrderIndex is 2.
            result.Add(new OrderQueueEntry(
                SequenceIndex: wp.OrderIndex,
                WaypointId: wpEntityId.Id,
                DestinationName: destinationName,
                ActionName: actionName,
                Parameters: parameters,
                IsActive: i == activeWaypointIndex
            ));
        }

        return result;
    }

    /// <summary>
    /// Resolves the display name of the waypoint destination.
    /// </summary>
    private static string ResolveDestinationName(IWorld world, FleetWaypoint wp)
    {
        // An id of zero or less means no body, so the coordinates are shown instead.
        if (wp.SystemBodyEntityId > 0)
        {
            var bodyEntity = new EntityId(wp.SystemBodyEntityId, 0);
            var entity = world.GetEntity(bodyEntity);

            if (entity is not null && entity.Has<MetadataComponent>())
            {
                var meta = entity.Get<MetadataComponent>();
                string name = meta.Name.ToString().Trim();
                if (!string.IsNullOrWhiteSpace(name))
                {
                    return name;
                }
            }
        }

        // Coordinates are rounded to whole numbers, so X = 1234.6 and Y = -12.4 give "(1235,
        // -12)".
        return $"({wp.X:F0}, {wp.Y:F0})";
    }

    /// <summary>
    /// Resolves the display name of the first action attached to a waypoint.
    /// </summary>
    private static string ResolveActionName(IWorld world, EntityId waypointId)
    {
        int firstActionType = 0;

        world.ForEach<FleetWaypointAction>((EntityId actionId, ref FleetWaypointAction action) =>
        {
            // Action type 0 means nothing has been found yet. "First" follows ForEach iteration
            // order, and the scan still visits every action.
            if (firstActionType == 0 && action.WaypointEntityId == waypointId.Id)
            {
                firstActionType = action.ActionType;
            }
        });

        if (firstActionType != 0)
        {
            return ActionDefinition.GetActionDisplayName(firstActionType);
        }

        // A waypoint with no nonzero action shows as a plain move.
        return "Move";
    }

    /// <summary>
    /// Builds a parameters string from all actions on a waypoint.
    /// </summary>
    private static string BuildParametersString(IWorld world, EntityId waypointId)
    {
        var actionNames = new List<string>();

        world.ForEach<FleetWaypointAction>((EntityId actionId, ref FleetWaypointAction action) =>
        {
            if (action.WaypointEntityId == waypointId.Id && action.ActionType != 0)
            {
                actionNames.Add(ActionDefinition.GetActionDisplayName(action.ActionType));
            }
        });

        // This is empty when the waypoint has no nonzero actions.
        return string.Join(", ", actionNames);
    }
}

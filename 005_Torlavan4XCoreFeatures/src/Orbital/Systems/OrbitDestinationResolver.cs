using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Systems;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.SystemView;

namespace Torlavan4X.Core.Features.Orbital.Systems;

/// <summary>
/// Where a movement order leads, read as FleetMovementSystem steers: a followed entity, the body
/// the order names, or else the order's stored X/Y.
/// </summary>
internal static class OrbitDestinationResolver
{
    /// <summary>
    /// A routed position: the node the fleet steers for next on its way to the order's target.
    /// </summary>
    internal readonly record struct RoutedPosition(PositionComponent Node);

    /// <summary>
    /// False when the order names an entity that no longer exists.
    /// </summary>
    internal static bool TryResolveTargetPosition(IWorld world, FleetWaypoint waypoint, out PositionComponent position)
    {
        position = new PositionComponent { X = (float)waypoint.X, Y = (float)waypoint.Y };
        if (waypoint.TargetEntityId == 0)
            return true;

        var target = world.GetEntity(new EntityId(waypoint.TargetEntityId, 0));
        if (target is null)
            return false;

        // A fleet gives its exact coordinates, a contact its last seen position; an entity with
        // neither and no position is aimed at by the stored X/Y, as the movement system does.
        if (target.Has<FleetComponent>())
        {
            var fleet = target.Get<FleetComponent>();
            position = new PositionComponent { X = (float)fleet.X, Y = (float)fleet.Y };
        }
        else if (target.Has<SensorContact>())
        {
            var contact = target.Get<SensorContact>();
            position = new PositionComponent { X = (float)contact.PositionX, Y = (float)contact.PositionY };
        }
        else if (target.Has<PositionComponent>())
        {
            position = target.Get<PositionComponent>();
        }

        return true;
    }

    internal static PositionComponent? ResolveTargetPosition(IWorld world, FleetWaypoint waypoint)
        => TryResolveTargetPosition(world, waypoint, out var position) ? position : null;

    /// <summary>
    /// The target's position <paramref name="secondsAhead"/> seconds from now: a followed fleet is
    /// led along its heading, anything else is where it is. With <paramref name="sameSystemOnly"/>
    /// a target outside the fleet's system gives no node, since the route to it is not direct.
    /// </summary>
    internal static bool TryResolveTargetPositionAt(IWorld world, FleetWaypoint waypoint, float secondsAhead, bool sameSystemOnly, out RoutedPosition? routedPosition)
    {
        routedPosition = null;
        if (!TryResolveTargetPosition(world, waypoint, out var position))
            return false;

        var target = waypoint.TargetEntityId == 0 ? null : world.GetEntity(new EntityId(waypoint.TargetEntityId, 0));
        if (sameSystemOnly && target is not null && target.Has<FleetComponent>()
            && world.GetEntity(new EntityId(waypoint.FleetEntityId, 0)) is { } fleetEntity && fleetEntity.Has<FleetComponent>()
            && target.Get<FleetComponent>().SystemEntityId != fleetEntity.Get<FleetComponent>().SystemEntityId)
            return false;

        if (target is not null && target.Has<FleetComponent>() && secondsAhead > 0f)
        {
            var followed = target.Get<FleetComponent>();
            FleetMovementSystem.ResolveHeadingVelocity(followed.X, followed.Y, followed.LastMoveX, followed.LastMoveY, followed.Speed, out var vx, out var vy);
            position.X += (float)(vx * secondsAhead);
            position.Y += (float)(vy * secondsAhead);
        }

        routedPosition = new RoutedPosition(position);
        return true;
    }

    /// <summary>
    /// The jump point the order heads for, when it names one.
    /// </summary>
    internal static bool TryResolveJumpPosition(IWorld world, FleetWaypoint waypoint, out PositionComponent jumpPosition)
    {
        jumpPosition = default;
        var target = waypoint.SystemBodyEntityId == 0 ? null : world.GetEntity(new EntityId(waypoint.SystemBodyEntityId, 0));
        if (target is null || !target.Has<JumpPointComponent>())
            return false;

        var jumpPoint = target.Get<JumpPointComponent>();
        jumpPosition = new PositionComponent { X = (float)jumpPoint.X, Y = (float)jumpPoint.Y };
        return true;
    }

    /// <summary>
    /// The destination as the movement list names it: a body or jump point by name, a deep-space
    /// point by its coordinates.
    /// </summary>
    internal static string ResolveLocationDisplayText(IWorld world, FleetWaypoint waypoint)
        => NavalOrganizationQueries.ResolveMovementDestinationLabel(world, new EntityId(waypoint.TargetEntityId, 0), waypoint.X, waypoint.Y);

    /// <summary>
    /// The arrival actions queued at the order, described as the movement list describes them;
    /// false when the order is a plain move. The order is found by its fleet and its place in the
    /// fleet's queue, which no two queued orders share.
    /// </summary>
    internal static bool TryResolveBodyAction(IWorld world, FleetWaypoint waypoint, out string actionText)
    {
        actionText = string.Empty;
        var waypointId = 0L;
        world.ForEach((EntityId id, ref FleetWaypoint candidate) =>
        {
            if (candidate.FleetEntityId == waypoint.FleetEntityId && candidate.OrderIndex == waypoint.OrderIndex)
                waypointId = id.Id;
        });
        if (waypointId == 0)
            return false;

        var details = new List<(int actionType, string itemName, int quantity, int minQuantity)>();
        world.ForEach((EntityId _, ref FleetWaypointAction action) =>
        {
            if (action.WaypointEntityId == waypointId)
                details.Add((action.ActionType, action.GetItemName(), action.Quantity, action.MinQuantity));
        });

        actionText = NavalOrganizationWaypoint.DescribeWaypointActions(details);
        return actionText != "Move";
    }
}

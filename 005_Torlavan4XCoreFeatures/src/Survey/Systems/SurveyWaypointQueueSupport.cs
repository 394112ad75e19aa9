/*
 * Manages a fleet's queue of survey waypoints, each stored as a FleetWaypoint entity plus a
 * FleetWaypointAction entity that points back to it by raw id. A waypoint counts as a survey
 * waypoint only when an action marks it geological or gravitational, and CollectSurveyWaypointIds
 * rebuilds that set from the world on each call. Activation sorts the fleet's survey waypoints,
 * turns the first usable one into an ActiveSurveyOrderComponent on the fleet, and destroys
 * unusable ones along the way. Entity destruction happens only after ForEach scans finish, and
 * actions are always removed before their waypoint.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Survey.Components;

namespace Torlavan4X.Core.Features.Survey.Systems;

internal static class SurveyWaypointQueueSupport
{
    /// <summary>
    /// Values written into SurveyType: 1 when the target has GeoSurveyStateComponent, 2 when it is
    /// a SurveyLocationComponent target.
    /// </summary>
    private const byte GeoSurveyType = 1;
    private const byte GravSurveyType = 2;

    /// <summary>
    /// Creates the waypoint and its action as two entities linked by the waypoint's raw id. A
    /// target that has SurveyLocationComponent gets a gravitational action; any other target,
    /// including one that no longer exists, gets a geological one.
    /// </summary>
    public static void CreateSurveyWaypoint(
        IWorld world,
        EntityId fleetId,
        int orderIndex,
        EntityId targetId,
        double x,
        double y)
    {
        var waypoint = world.CreateEntity();
        waypoint.Set(new FleetWaypoint
        {
            FleetEntityId = fleetId.Id,
            OrderIndex = orderIndex,
            SystemBodyEntityId = targetId.Id,
            X = x,
            Y = y,
        });

        world.CreateEntity().Set(new FleetWaypointAction
        {
            WaypointEntityId = waypoint.Id.Id,
            ActionType = world.GetEntity(targetId)?.Has<SurveyLocationComponent>() == true ? FleetWaypointActionType.GravitationalSurvey : FleetWaypointActionType.GeologicalSurvey,
        });
    }

    /// <summary>
    /// Matches any waypoint of the fleet with a non-negative order index, survey or not. The flag
    /// makes later matches no-ops, but the scan still visits every waypoint.
    /// </summary>
    public static bool HasWaypoint(IWorld world, EntityId fleetId)
    {
        bool hasWaypoint = false;
        world.ForEach((EntityId _, ref FleetWaypoint waypoint) =>
        {
            if (!hasWaypoint && waypoint.FleetEntityId == fleetId.Id && waypoint.OrderIndex >= 0)
                hasWaypoint = true;
        });
        return hasWaypoint;
    }

    /// <summary>
    /// Returns one past the highest order index among the fleet's waypoints, or 0 if it has none.
    /// For example, indexes 0 and 2 give 3, and a lone -1 gives 0.
    /// </summary>
    public static int ResolveNextWaypointOrderIndex(IWorld world, EntityId fleetId)
    {
        int nextOrderIndex = 0;
        world.ForEach((EntityId _, ref FleetWaypoint waypoint) =>
        {
            if (waypoint.FleetEntityId == fleetId.Id)
                nextOrderIndex = Math.Max(nextOrderIndex, waypoint.OrderIndex + 1);
        });
        return nextOrderIndex;
    }

    /// <summary>
    /// Removes only waypoints that belong to the fleet and are referenced by a survey action. Ids
    /// are gathered first and destroyed after the scan, and the method returns how many waypoints
    /// were destroyed.
    /// </summary>
    public static int RemoveAllSurveyWaypoints(IWorld world, EntityId fleetId)
    {
        var surveyWaypointIds = CollectSurveyWaypointIds(world);
        var waypointIdsToDestroy = new List<EntityId>();
        world.ForEach((EntityId waypointId, ref FleetWaypoint waypoint) =>
        {
            if (waypoint.FleetEntityId == fleetId.Id && surveyWaypointIds.Contains(waypointId.Id))
                waypointIdsToDestroy.Add(NormalizeEntityId(waypointId));
        });

        foreach (var waypointId in waypointIdsToDestroy)
            DestroyWaypointWithActions(world, waypointId);

        return waypointIdsToDestroy.Count;
    }

    /// <summary>
    /// Uses the same two-phase removal, narrowed to waypoints aimed at one target.
    /// </summary>
    public static void RemoveSurveyWaypointsForTarget(IWorld world, EntityId fleetId, EntityId targetId)
    {
        var surveyWaypointIds = CollectSurveyWaypointIds(world);
        var waypointIdsToDestroy = new List<EntityId>();
        world.ForEach((EntityId waypointId, ref FleetWaypoint waypoint) =>
        {
            if (waypoint.FleetEntityId != fleetId.Id || waypoint.SystemBodyEntityId != targetId.Id)
                return;
            if (!surveyWaypointIds.Contains(waypointId.Id))
                return;
            waypointIdsToDestroy.Add(NormalizeEntityId(waypointId));
        });

        foreach (var waypointId in waypointIdsToDestroy)
            DestroyWaypointWithActions(world, waypointId);
    }

    /// <summary>
    /// The chosen waypoint stays in place; only waypoints whose target can no longer produce an
    /// order are destroyed. Returns false when no usable waypoint remains.
    /// </summary>
    public static bool TryActivateNextQueuedSurveyWaypoint(
        IWorld world,
        IEntityRef fleetEntity,
        EntityId fleetId,
        IReadOnlyDictionary<long, int> fleetMaxSpeeds)
    {
        var surveyWaypointIds = CollectSurveyWaypointIds(world);
        var queuedWaypoints = new List<QueuedSurveyWaypoint>();
        world.ForEach((EntityId waypointId, ref FleetWaypoint waypoint) =>
        {
            if (waypoint.FleetEntityId != fleetId.Id || !surveyWaypointIds.Contains(waypointId.Id))
                return;

            queuedWaypoints.Add(new QueuedSurveyWaypoint(NormalizeEntityId(waypointId), waypoint.OrderIndex, waypoint));
        });

        // Sorts by order index first, with the waypoint id as tie-breaker, so equal indexes still
        // resolve deterministically.
        queuedWaypoints.Sort((left, right) =>
        {
            var orderComparison = left.OrderIndex.CompareTo(right.OrderIndex);
            if (orderComparison != 0)
                return orderComparison;
            return left.WaypointId.Id.CompareTo(right.WaypointId.Id);
        });

        foreach (var queuedWaypoint in queuedWaypoints)
        {
            if (!TryBuildSurveyOrder(world, queuedWaypoint.Waypoint, out var surveyOrder))
            {
                DestroyWaypointWithActions(world, queuedWaypoint.WaypointId);
                continue;
            }

            fleetEntity.Set(surveyOrder);
            ref var fleetComponent = ref fleetEntity.Get<FleetComponent>();
            // A fleet at speed zero or below gets its max speed from fleetMaxSpeeds, keyed by raw
            // fleet id. A missing or non-positive entry leaves the speed unchanged.
            if (fleetComponent.Speed <= 0 && fleetMaxSpeeds.TryGetValue(fleetId.Id, out var maxSpeedKmS) && maxSpeedKmS > 0)
                fleetComponent.Speed = maxSpeedKmS;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Works like TryBuildSurveyOrder but starts from a target id and also reports where to travel:
    /// the PositionComponent of a geological target (0,0 if it has none) or a survey location's own
    /// X and Y. Geological state wins when a target has both components.
    /// </summary>
    public static bool TryBuildSurveyOrderForTarget(
        IWorld world,
        EntityId targetId,
        out ActiveSurveyOrderComponent surveyOrder,
        out double x,
        out double y)
    {
        surveyOrder = default;
        x = 0;
        y = 0;

        var normalizedTargetId = NormalizeEntityId(targetId);
        if (normalizedTargetId == EntityId.Invalid)
            return false;

        var target = world.GetEntity(normalizedTargetId);
        if (target is null)
            return false;

        if (target.Has<GeoSurveyStateComponent>())
        {
            if (target.Has<PositionComponent>())
            {
                var position = target.Get<PositionComponent>();
                x = position.X;
                y = position.Y;
            }

            surveyOrder = new ActiveSurveyOrderComponent
            {
                SurveyType = GeoSurveyType,
                TargetEntityId = normalizedTargetId.Id,
                PointsRequired = target.Get<GeoSurveyStateComponent>().PointsRequired,
            };
            return true;
        }

        if (!target.Has<SurveyLocationComponent>())
            return false;

        var surveyLocation = target.Get<SurveyLocationComponent>();
        x = surveyLocation.X;
        y = surveyLocation.Y;
        surveyOrder = new ActiveSurveyOrderComponent
        {
            SurveyType = GravSurveyType,
            TargetEntityId = normalizedTargetId.Id,
            PointsRequired = CalculateGravPointsRequired(world, NormalizeEntityId(surveyLocation.SystemEntityId)),
        };
        return true;
    }

    /// <summary>
    /// Raw waypoint ids referenced by any geological or gravitational action; membership in this
    /// set is what makes a FleetWaypoint a survey waypoint.
    /// </summary>
    private static HashSet<long> CollectSurveyWaypointIds(IWorld world)
    {
        var surveyWaypointIds = new HashSet<long>();
        world.ForEach((EntityId _, ref FleetWaypointAction action) =>
        {
            if (action.ActionType is FleetWaypointActionType.GeologicalSurvey or FleetWaypointActionType.GravitationalSurvey)
                surveyWaypointIds.Add(action.WaypointEntityId);
        });
        return surveyWaypointIds;
    }

    /// <summary>
    /// Reads the target from the waypoint's stored body id. Returns false when that id is
    /// non-positive, the entity is gone, or the entity has neither survey component.
    /// </summary>
    private static bool TryBuildSurveyOrder(
        IWorld world,
        in FleetWaypoint waypoint,
        out ActiveSurveyOrderComponent surveyOrder)
    {
        surveyOrder = default;
        var targetId = NormalizeEntityId(waypoint.SystemBodyEntityId);
        if (targetId == EntityId.Invalid)
            return false;

        var target = world.GetEntity(targetId);
        if (target is null)
            return false;

        if (target.Has<GeoSurveyStateComponent>())
        {
            surveyOrder = new ActiveSurveyOrderComponent
            {
                SurveyType = GeoSurveyType,
                TargetEntityId = targetId.Id,
                PointsRequired = target.Get<GeoSurveyStateComponent>().PointsRequired,
            };
            return true;
        }

        if (!target.Has<SurveyLocationComponent>())
            return false;

        var surveyLocation = target.Get<SurveyLocationComponent>();
        surveyOrder = new ActiveSurveyOrderComponent
        {
            SurveyType = GravSurveyType,
            TargetEntityId = targetId.Id,
            PointsRequired = CalculateGravPointsRequired(world, NormalizeEntityId(surveyLocation.SystemEntityId)),
        };
        return true;
    }

    /// <summary>
    /// Falls back to 400 points when the system entity is missing or has no CelestialBodyComponent.
    /// Otherwise it scales 400 by the mass function of the normalized star mass, truncates, and
    /// keeps at least 1. For example, a mass function of 0.755 gives 302, while 0.001 gives 0.4,
    /// which truncates to 0 and is raised to 1.
    /// </summary>
    private static double CalculateGravPointsRequired(IWorld world, EntityId systemId)
    {
        var system = world.GetEntity(systemId);
        if (system is null || !system.Has<CelestialBodyComponent>())
            return 400.0;

        var massValue = SurveyLocationGenerationSystem.NormalizeStarMass(system.Get<CelestialBodyComponent>().Mass);
        var massFunction = SurveyLocationGenerationSystem.MassFunction(massValue);
        return Math.Max(1.0, Math.Truncate(massFunction * 400.0));
    }

    /// <summary>
    /// Collects every action whose WaypointEntityId equals this waypoint's raw id, destroys those,
    /// then destroys the waypoint.
    /// </summary>
    private static void DestroyWaypointWithActions(IWorld world, EntityId waypointId)
    {
        var actionIdsToDestroy = new List<EntityId>();
        world.ForEach((EntityId actionId, ref FleetWaypointAction action) =>
        {
            if (action.WaypointEntityId == waypointId.Id)
                actionIdsToDestroy.Add(NormalizeEntityId(actionId));
        });

        foreach (var actionId in actionIdsToDestroy)
            world.DestroyEntity(actionId);

        world.DestroyEntity(waypointId);
    }

    /// <summary>
    /// Rebuilds a valid id with its second constructor value set to 0; Invalid stays Invalid.
    /// </summary>
    private static EntityId NormalizeEntityId(EntityId entityId)
        => entityId == EntityId.Invalid ? EntityId.Invalid : new EntityId(entityId.Id, 0);

    /// <summary>
    /// Raw ids of 0 or below, such as unset fields, map to Invalid.
    /// </summary>
    private static EntityId NormalizeEntityId(long rawEntityId)
        => rawEntityId <= 0 ? EntityId.Invalid : new EntityId(rawEntityId, 0);

    /// <summary>
    /// Copies the waypoint out of the ForEach callback's ref parameter so it can be sorted and read
    /// after the scan.
    /// </summary>
    private readonly record struct QueuedSurveyWaypoint(
        EntityId WaypointId,
        int OrderIndex,
        FleetWaypoint Waypoint);
}

/*
 * Resolves what the system view shows for a fleet's route: the ordered waypoints, whether each
 * lies in the fleet's system, target coordinates and destination label, action label, leg length
 * and survey target names. CollectFleetWaypointsWithIds returns two index-aligned lists.
 * ResolveWaypointPresentation calls ResolveWaypointActionLabel with a waypoint's entity id, then
 * picks coordinates according to which components the target entity carries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Systems;

internal static class SystemViewWaypointPresentation
{
    /// <summary>
    /// Sorts indexes rather than either list, so position i in both results still refers to the
    /// same waypoint. OrderBy is stable, so waypoints with equal OrderIndex keep ForEach order.
    /// </summary>
    internal static (List<FleetWaypoint> waypoints, List<EntityId> waypointIds) CollectFleetWaypointsWithIds(IWorld world, EntityId fleetId)
    {
        var waypoints = new List<FleetWaypoint>();
        var waypointIds = new List<EntityId>();
        var fleetEntityId = fleetId.Id;

        world.ForEach<FleetWaypoint>((EntityId candidateId, ref FleetWaypoint candidate) =>
        {
            // Matches on the raw id only, and drops waypoints with a negative OrderIndex.
            if (candidate.FleetEntityId != fleetEntityId || candidate.OrderIndex < 0)
            {
                return;
            }

            waypoints.Add(candidate);
            waypointIds.Add(candidateId);
        });

        var ordered = Enumerable.Range(0, waypoints.Count)
            .OrderBy(i => waypoints[i].OrderIndex)
            .ToList();

        var orderedWaypoints = ordered.Select(i => waypoints[i]).ToList();
        var orderedWaypointIds = ordered.Select(i => waypointIds[i]).ToList();
        return (orderedWaypoints, orderedWaypointIds);
    }

    /// <summary>
    /// Returns false only when the target is a jump point whose SystemEntityId differs from the
    /// fleet's, for example a jump point in system 5 with the fleet in system 9. No target, a
    /// missing entity, or any non-jump-point target all count as in-system.
    /// </summary>
    internal static bool IsWaypointInFleetSystem(IWorld world, in FleetWaypoint waypoint, long fleetSystemId)
    {
        var targetId = SystemViewPresentationSystem.NormalizeLongId(waypoint.SystemBodyEntityId);
        if (targetId == EntityId.Invalid)
        {
            return true;
        }

        var target = world.GetEntity(targetId);
        if (target == null || !target.Has<Features.Survey.Components.JumpPointComponent>())
        {
            return true;
        }

        return target.Get<Features.Survey.Components.JumpPointComponent>().SystemEntityId == fleetSystemId;
    }

    /// <summary>
    /// True only when the target entity itself carries both FleetWaypoint and FleetWaypointDetails.
    /// An invalid or missing target gives false.
    /// </summary>
    internal static bool IsStandaloneWaypointTarget(IWorld world, in FleetWaypoint waypoint)
    {
        var targetId = SystemViewPresentationSystem.NormalizeLongId(waypoint.SystemBodyEntityId);
        if (targetId == EntityId.Invalid)
        {
            return false;
        }

        var target = world.GetEntity(targetId);
        return target != null
            && target.Has<FleetWaypoint>()
            && target.Has<FleetWaypointDetails>();
    }

    /// <summary>
    /// Starts from the waypoint's stored X and Y, then replaces them with the target's live
    /// position. The first matching target kind wins, checked in order: another waypoint, a fleet,
    /// a sensor contact, a positioned body. The destination reads "Name: action".
    /// </summary>
    internal static void ResolveWaypointPresentation(
        IWorld world,
        in FleetWaypoint waypoint,
        EntityId waypointEntityId,
        out double targetX,
        out double targetY,
        out string destination)
    {
        targetX = waypoint.X;
        targetY = waypoint.Y;

        var action = ResolveWaypointActionLabel(world, waypointEntityId);
        var targetId = SystemViewPresentationSystem.NormalizeLongId(waypoint.SystemBodyEntityId);
        if (targetId == EntityId.Invalid)
        {
            destination = $"Deep-space waypoint: {action}";
            return;
        }

        var target = world.GetEntity(targetId);
        // A target id with no entity keeps the stored coordinates and a label with the raw id and
        // no action.
        if (target == null)
        {
            destination = $"Body {targetId.Id}";
            return;
        }

        if (target.Has<FleetWaypoint>())
        {
            var targetWaypoint = target.Get<FleetWaypoint>();
            targetX = targetWaypoint.X;
            targetY = targetWaypoint.Y;
            var waypointName = target.Has<FleetWaypointDetails>()
                ? target.Get<FleetWaypointDetails>().Name.ToString()
                : "Fleet Waypoint";
            destination = $"{waypointName}: {action}";
            return;
        }

        if (target.Has<FleetComponent>())
        {
            var targetFleet = target.Get<FleetComponent>();
            targetX = targetFleet.X;
            targetY = targetFleet.Y;
            var fleetName = target.Has<MetadataComponent>()
                ? target.Get<MetadataComponent>().Name.ToString()
                : $"Fleet {targetId.Id}";
            destination = $"{fleetName}: {action}";
            return;
        }

        if (target.Has<Features.Sensors.Components.SensorContact>())
        {
            var contact = target.Get<Features.Sensors.Components.SensorContact>();
            targetX = contact.PositionX;
            targetY = contact.PositionY;
            destination = $"Contact: {action}";
            return;
        }

        // A target without PositionComponent keeps the waypoint's stored coordinates but still
        // gets a name label.
        if (target.Has<PositionComponent>())
        {
            var position = target.Get<PositionComponent>();
            targetX = position.X;
            targetY = position.Y;
        }

        var targetName = target.Has<MetadataComponent>()
            ? target.Get<MetadataComponent>().Name.ToString()
            : $"Body {targetId.Id}";
        destination = $"{targetName}: {action}";
    }

    /// <summary>
    /// Scans every action component and keeps the ActionType of the first one, in iteration order,
    /// that belongs to this waypoint. Because 0 doubles as "not found", an action of type 0 does
    /// not stop the scan. Unlisted or missing types fall back to "Move to Location".
    /// </summary>
    internal static string ResolveWaypointActionLabel(IWorld world, EntityId waypointEntityId)
    {
        var firstAction = 0;
        world.ForEach<FleetWaypointAction>((EntityId _, ref FleetWaypointAction action) =>
        {
            if (firstAction == 0 && action.WaypointEntityId == waypointEntityId.Id)
            {
                firstAction = action.ActionType;
            }
        });

        return firstAction switch
        {
            70 => "Standard Transit",
            71 => "Squadron Transit",
            4 => "Stabilize Jump Point",
            80 => "Geological Survey",
            81 => "Gravitational Survey",
            72 => "Intra-System Jump",
            122 => "Follow",
            120 => "Join Fleet",
            121 => "Divide Fleet",
            123 => "Absorb Fleet",
            124 => "Begin Overhaul",
            125 => "Join & Refuel",
            126 => "Join & Overhaul",
            129 => "Deploy Escorts",
            131 => "Detach Tankers",
            132 => "Detach Colliers",
            100 => "Refuel",
            102 => "Resupply",
            104 => "Refuel & Resupply",
            6 => "Load Colonists",
            7 => "Unload Colonists",
            90 => "Load Minerals",
            91 => "Unload Minerals",
            94 => "Load Installations",
            95 => "Unload Installations",
            54 => "Unload All Installations",
            110 => "Load Ordnance",
            111 => "Unload Ordnance",
            160 => "Activate Shields",
            161 => "Deactivate Shields",
            162 => "Active Sensors On",
            163 => "Active Sensors Off",
            130 => "Create Fleet WP",
            _ => "Move to Location"
        };
    }

    /// <summary>
    /// Straight-line Euclidean distance, so (0,0) to (3,4) gives 5.
    /// </summary>
    internal static double CalculateDistance(double startX, double startY, double endX, double endY)
    {
        var dx = endX - startX;
        var dy = endY - startY;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    /// <summary>
    /// Prefers the metadata name, then a one-based survey location label, so LocationIndex 2 gives
    /// "Survey Location #3". Anything else, including a missing entity, gives "unknown body".
    /// </summary>
    internal static string ResolveSurveyTargetName(IWorld world, long targetEntityId)
    {
        var target = world.GetEntity(new EntityId(targetEntityId, 0));
        if (target == null)
        {
            return "unknown body";
        }

        if (target.Has<MetadataComponent>())
        {
            return target.Get<MetadataComponent>().Name.ToString();
        }

        if (target.Has<Features.Survey.Components.SurveyLocationComponent>())
        {
            var location = target.Get<Features.Survey.Components.SurveyLocationComponent>();
            return FormattableString.Invariant(
                $"Survey Location #{location.LocationIndex + 1}");
        }

        return "unknown body";
    }
}

/*
 * Turns system-view commands and snapshot data into fleet waypoint entities and the text shown for
 * them. The command handlers read ids and coordinates from a loose payload, quietly return when a
 * field is missing, and pass the rest to NavalOrganizationService. The entity helpers create
 * waypoints, their actions and cleanups directly in the world. A waypoint with OrderIndex -1 is a
 * free fleet waypoint; zero and above are movement orders in queue order. The snapshot readers
 * sort those orders and build labels, and TryAddWaypointActionOrder chains them to queue a
 * jump-point order with a single action.
 */
using Torlavan.Api;
using Torlavan.Api.State;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Ship.Systems;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torlavan4X.Core.Features.SystemView;

internal static class NavalOrganizationWaypoint
{
    internal static NavalOrganizationMutationResult? CreateFleetWaypoint(IWorld world, NavalOrganizationSessionState session)
    {
        // Null means there was no selected node, so nothing was attempted and there is no result
        // to report.
        if (!session.SelectedNode.HasValue) return null;
        return NavalOrganizationService.TryCreateFleetWaypoint(world, session.SelectedNode);
    }

    internal static NavalOrganizationMutationResult? CreateFleetWaypointAt(IWorld world, NavalOrganizationSessionState session, object? payload)
    {
        if (!session.SelectedNode.HasValue) return null;
        // A missing, zero or negative fleet id ends the command with null. Fractional ids are
        // truncated by the cast below, so 12.7 becomes fleet 12.
        if (!NavalOrganizationPayloadReader.TryGetDouble(payload, "fleetEntityId", out var fleetId) || fleetId <= 0)
            return null;
        if (!NavalOrganizationPayloadReader.TryGetDouble(payload, "x", out var x) ||
            !NavalOrganizationPayloadReader.TryGetDouble(payload, "y", out var y))
            return null;
        return NavalOrganizationService.TryCreateFleetWaypointAt(world, (long)fleetId, x, y);
    }

    internal static void RenameFleetWaypoint(IWorld world, object? payload)
    {
        if (!TryParseWaypointEntityId(payload, out var wpId)) return;
        // A missing name is passed on as an empty string rather than skipping the rename.
        var name = NavalOrganizationPayloadReader.TryGetString(payload, "name") ?? string.Empty;
        NavalOrganizationService.TryRenameFleetWaypoint(world, wpId, name);
    }

    internal static void MoveFleetWaypoint(IWorld world, object? payload)
    {
        if (!TryParseWaypointEntityId(payload, out var wpId)) return;
        if (!NavalOrganizationPayloadReader.TryGetDouble(payload, "x", out var x) ||
            !NavalOrganizationPayloadReader.TryGetDouble(payload, "y", out var y))
            return;
        NavalOrganizationService.TryMoveFleetWaypoint(world, wpId, x, y);
    }

    internal static void RemoveFleetWaypoint(IWorld world, object? payload)
    {
        if (!TryParseWaypointEntityId(payload, out var wpId)) return;
        NavalOrganizationService.TryRemoveFleetWaypoint(world, wpId);
    }

    internal static void RemoveMovementWaypoint(IWorld world, object? payload)
    {
        if (!TryParseWaypointEntityId(payload, out var wpId)) return;
        NavalOrganizationService.TryRemoveMovementWaypoint(world, wpId);
    }

    /// <summary>
    /// Accepts the id in three forms, in this order: a positive number under "waypointEntityId",
    /// then a numeric string under that key, then a numeric string under "entityId". The id is
    /// built with a second field of 0. For a payload with only entityId "42" the first two checks
    /// fail and the result is id 42.
    /// </summary>
    private static bool TryParseWaypointEntityId(object? payload, out EntityId waypointId)
    {
        waypointId = default;

        if (NavalOrganizationPayloadReader.TryGetDouble(payload, "waypointEntityId", out var idNum) && idNum > 0)
        {
            waypointId = new EntityId((long)idNum, 0);
            return true;
        }

        var idStr = NavalOrganizationPayloadReader.TryGetString(payload, "waypointEntityId")
            ?? NavalOrganizationPayloadReader.TryGetString(payload, "entityId") ?? string.Empty;
        // Strings go through int.TryParse, so text that is not an integer or is not above zero
        // makes the whole lookup fail.
        if (int.TryParse(idStr, out var parsedId) && parsedId > 0)
        {
            waypointId = new EntityId(parsedId, 0);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Each action is its own entity linked to the waypoint by WaypointEntityId; GetWaypointActions
    /// finds them again by scanning for that id. Item name and id are only set when non-empty.
    /// </summary>
    internal static void AddWaypointAction(IWorld world, EntityId waypointId, int actionType, string? itemName = null, string? itemId = null, int quantity = 0, int minQuantity = 0)
    {
        var action = new FleetWaypointAction
        {
            WaypointEntityId = waypointId.Id,
            ActionType = actionType,
            Quantity = quantity,
            MinQuantity = minQuantity,
        };
        if (!string.IsNullOrEmpty(itemName)) action.SetItemName(itemName);
        if (!string.IsNullOrEmpty(itemId)) action.SetItemId(itemId);
        world.CreateEntity().Set(action);
    }

    /// <summary>
    /// Picks the lowest free number among this fleet's free waypoints (OrderIndex -1). If "Alpha WP
    /// 1" and "Alpha WP 3" exist, the loop stops at 2 and returns "Alpha WP 2". Comparison is
    /// ordinal, so case must match exactly.
    /// </summary>
    internal static string BuildWaypointName(IWorld world, long fleetId, string fleetName)
    {
        var existing = GetFleetWaypointEntries(world, new EntityId(fleetId, 0))
            .Where(w => w.Item2.OrderIndex == -1)
            .Select(w =>
            {
                var e = world.GetEntity(w.Item1);
                // Waypoints without a details component count as an empty name, which never
                // collides with a generated one.
                return e is not null && e.Has<FleetWaypointDetails>() ? e.Get<FleetWaypointDetails>().Name.ToString() : string.Empty;
            })
            .ToHashSet(StringComparer.Ordinal);

        var n = 1;
        while (existing.Contains($"{fleetName} WP {n}")) n++;
        return $"{fleetName} WP {n}";
    }

    /// <summary>
    /// Sums straight-line legs starting from the fleet's own position, in list order. Fleet at
    /// (0,0) with waypoints (3,4) then (3,10) gives 5 + 6 = 11. An empty list gives 0.
    /// </summary>
    internal static double CalculateTotalWaypointDistance(FleetComponent fleet, List<FleetWaypoint> waypoints)
    {
        var total = 0.0;
        var prevX = fleet.X;
        var prevY = fleet.Y;
        foreach (var wp in waypoints)
        {
            var dx = wp.X - prevX;
            var dy = wp.Y - prevY;
            total += Math.Sqrt((dx * dx) + (dy * dy));
            prevX = wp.X;
            prevY = wp.Y;
        }
        return total;
    }

    internal static void CleanupFleetWaypoints(IWorld world, EntityId fleetId)
    {
        var waypointsToRemove = new List<EntityId>();
        // Only entities carrying FleetWaypointDetails are visited, so this removes the named
        // waypoints of the fleet, not plain movement orders without details.
        world.ForEach((EntityId wpId, ref FleetWaypointDetails _) =>
        {
            var wpEntity = world.GetEntity(wpId);
            if (wpEntity is not null && wpEntity.Has<FleetWaypoint>() &&
                wpEntity.Get<FleetWaypoint>().FleetEntityId == fleetId.Id)
            {
                waypointsToRemove.Add(wpId);
            }
        });

        // Ids are collected first and destroyed afterwards, so no entity is destroyed inside the
        // ForEach callback.
        foreach (var wpId in waypointsToRemove)
            world.DestroyEntity(wpId);
    }

    /// <summary>
    /// Always reports success. Coordinates in the message use F0, so (1234.6, -5.2) reads "(1235,
    /// -5)". The OrderIndex of -1 keeps this waypoint out of the ordered-waypoint lists.
    /// </summary>
    internal static NavalOrganizationMutationResult CreateFleetWaypointEntity(IWorld world, long fleetId, long raceId, string name, double x, double y)
    {
        var waypoint = world.CreateEntity();
        waypoint.Set(new ReplicationGroup { GroupId = 0 });
        waypoint.Set(new FleetWaypoint
        {
            FleetEntityId = fleetId,
            OrderIndex = -1,
            SystemBodyEntityId = 0,
            X = x,
            Y = y,
        });
        waypoint.Set(new FleetWaypointDetails
        {
            Name = name,
            RaceId = raceId,
        });
        return new NavalOrganizationMutationResult(true, $"Fleet waypoint created at ({x:F0}, {y:F0}).");
    }

    /// <summary>
    /// Creates a queued order. An invalid destination is stored as body id 0, which
    /// ResolveWaypointDestinationName shows as "Location". The delay countdown starts at its full
    /// value.
    /// </summary>
    internal static EntityId CreateWaypoint(IWorld world, EntityId fleetId, int orderIndex, EntityId destinationId, double x, double y, double minDistance = 0, int orderDelay = 0)
    {
        var wp = world.CreateEntity();
        wp.Set(new FleetWaypoint
        {
            FleetEntityId = fleetId.Id,
            OrderIndex = orderIndex,
            SystemBodyEntityId = destinationId == EntityId.Invalid ? 0 : destinationId.Id,
            X = x,
            Y = y,
            MinDistance = minDistance,
            OrderDelay = orderDelay,
            OrderDelayRemaining = orderDelay,
        });
        // The fleet's order revision is bumped after the waypoint component is set.
        WaypointCreationSupport.BumpFleetOrderRevision(world, fleetId);
        return wp.Id;
    }

    /// <summary>
    /// Builds e.g. "&lt;action name&gt; - Duranium x3 (Min 5,000)". A quantity of 0 or 1 adds
    /// nothing, and the minimum is formatted with N0 under the current culture.
    /// </summary>
    internal static string DescribeWaypointAction(int actionType, string? itemName = "", int quantity = 0, int minQuantity = 0)
    {
        var action = ActionDefinition.GetActionDisplayName(actionType);
        var item = string.IsNullOrEmpty(itemName) ? string.Empty : " - " + itemName;
        var qty = quantity > 1 ? $" x{quantity}" : string.Empty;
        var min = minQuantity > 0 ? $" (Min {minQuantity:N0})" : string.Empty;
        return action + item + qty + min;
    }

    /// <summary>
    /// Type 0 entries are dropped. An empty list or one with only type 0 reads "Move". Identical
    /// descriptions appear once, so two equal load actions give a single entry joined by " + ".
    /// </summary>
    internal static string DescribeWaypointActions(IReadOnlyCollection<(int actionType, string itemName, int quantity, int minQuantity)> actionDetails)
    {
        if (actionDetails.Count == 0 || actionDetails.All(d => d.actionType == 0))
            return "Move";

        var describedActions = actionDetails
            .Where(d => d.actionType != 0)
            .Select(d => DescribeWaypointAction(d.actionType, d.itemName, d.quantity, d.minQuantity))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        if (describedActions.Count > 0)
            return string.Join(" + ", describedActions);

        return "Move";
    }

    internal static List<(EntityId, FleetWaypoint)> GetFleetWaypointEntries(IWorld world, EntityId fleetId)
    {
        // The fleet id is normalized before comparing, and only its Id part is matched against
        // FleetEntityId. Both free waypoints and queued orders are returned, unsorted.
        var normalizedFleetId = NavalOrganizationService.NormalizeEntityId(fleetId);
        var waypoints = new List<(EntityId, FleetWaypoint)>();
        world.ForEach((EntityId waypointId, ref FleetWaypoint waypoint) =>
        {
            if (waypoint.FleetEntityId == normalizedFleetId.Id)
                waypoints.Add((waypointId, waypoint));
        });
        return waypoints;
    }

    internal static List<long> GetOrderedWaypointIds(NavalOrganizationSnapshot snapshot, long fleetId)
    {
        if (!snapshot.WaypointIdsByFleet.TryGetValue(fleetId, out var ids)) return [];
        var ordered = new List<(long Id, int OrderIndex)>();
        foreach (var id in ids)
        {
            if (snapshot.Waypoints.TryGetValue(id.Id, out var wp) && wp.OrderIndex >= 0)
                ordered.Add((id.Id, wp.OrderIndex));
        }
        // Free fleet waypoints (-1) are no orders and are left out, as are ids missing from the
        // Waypoints map.
        ordered.Sort((a, b) => a.OrderIndex.CompareTo(b.OrderIndex));
        return ordered.Select(x => x.Id).ToList();
    }

    internal static List<FleetWaypoint> GetOrderedWaypoints(NavalOrganizationSnapshot snapshot, long fleetId)
    {
        // Same filtering as GetOrderedWaypointIds, but returns the waypoint values sorted by
        // OrderIndex. An unknown fleet gives an empty list.
        if (!snapshot.WaypointIdsByFleet.TryGetValue(fleetId, out var ids)) return [];
        var waypoints = new List<FleetWaypoint>();
        foreach (var id in ids)
        {
            if (snapshot.Waypoints.TryGetValue(id.Id, out var wp) && wp.OrderIndex >= 0)
                waypoints.Add(wp);
        }
        waypoints.Sort((a, b) => a.OrderIndex.CompareTo(b.OrderIndex));
        return waypoints;
    }

    internal static List<int> GetWaypointActionTypes(IWorld world, EntityId waypointId)
        => GetWaypointActions(world, waypointId).Select(action => action.ActionType).ToList();

    internal static List<FleetWaypointAction> GetWaypointActions(IWorld world, EntityId waypointId)
    {
        // Scans every action entity in the world and keeps those whose WaypointEntityId equals the
        // normalized id. The result is in world iteration order.
        var normalizedWaypointId = NavalOrganizationService.NormalizeEntityId(waypointId);
        var actions = new List<FleetWaypointAction>();
        world.ForEach((EntityId _, ref FleetWaypointAction action) =>
        {
            if (action.WaypointEntityId == normalizedWaypointId.Id)
                actions.Add(action);
        });
        return actions;
    }

    internal static string ResolveWaypointActionLabel(NavalOrganizationSnapshot snapshot, long waypointEntityId)
    {
        // Only the first action in the snapshot list sets the label. No actions, or a code not
        // listed below, gives "Move to Location".
        if (snapshot.WaypointActionsByWaypoint.TryGetValue(waypointEntityId, out var actions) && actions.Count > 0)
        {
            return actions[0] switch
            {
                70 => "Standard Transit",
                71 => "Squadron Transit",
                4 => "Stabilize Jump Point",
                80 => "Geological Survey",
                81 => "Gravitational Survey",
                72 => "Intra-System Jump",
                64 => "Transit and Divide Fleet",
                6 => "Load Colonists",
                7 => "Unload Colonists",
                54 => "Unload All Installations",
                90 => "Load Minerals",
                91 => "Unload Minerals",
                92 => "Load Mineral Type",
                93 => "Unload Mineral Type",
                94 => "Load Installations",
                95 => "Unload Installations",
                96 => "Load Trade Goods",
                97 => "Unload Trade Goods",
                155 => "Load Ship Component",
                156 => "Unload Ship Component",
                100 => "Refuel from Colony",
                101 => "Refuel from Tankers",
                102 => "Resupply from Colony",
                103 => "Resupply from Supply Ships",
                104 => "Refuel and Resupply from Colony",
                105 => "Transfer Fuel to Colony",
                106 => "Transfer Maint Supplies to Colony",
                110 => "Load Ordnance",
                111 => "Unload Ordnance",
                112 => "Replace Ordnance",
                141 => "Refuel, Resupply and Load Ordnance",
                120 => "Join Fleet",
                121 => "Divide Fleet",
                122 => "Follow",
                123 => "Absorb Fleet",
                124 => "Begin Overhaul",
                125 => "Join & Refuel Target Fleet",
                126 => "Join and Begin Overhaul",
                127 => "Equalise Maint Supplies",
                128 => "Detach Non-Survey Ships",
                129 => "Deploy Escorts",
                131 => "Detach Tankers",
                132 => "Detach Colliers",
                140 => "Join & Resupply Target Fleet",
                142 => "Join, Refuel and Resupply",
                130 => "Create Fleet Waypoint",
                133 => "Send Message",
                160 => "Activate Shields",
                161 => "Deactivate Shields",
                162 => "Active Sensors On",
                163 => "Active Sensors Off",
                164 => "Activate Transponder - Friendly",
                165 => "Deactivate Transponder",
                166 => "Activate Transponder - All",
                65 => "Move to Wreck",
                66 => "Move to Mineral Site",
                63 => "Extended Orbit",
                146 => "Load/Unload Minerals to Reserve",
                150 => "Load Mineral When X Available",
                151 => "Load All Minerals Until Full",
                152 => "Transfer All Installations",
                153 => "Transfer All Minerals",
                143 => "Refuel from Stationary Tankers",
                144 => "Resupply from Stationary Supply Ship",
                145 => "Add Replacement Crew",
                _ => "Move to Location",
            };
        }
        return "Move to Location";
    }

    internal static string ResolveWaypointDestinationName(NavalOrganizationSnapshot snapshot, FleetWaypoint wp)
    {
        // A body id of 0 or a body missing from MetadataNames falls back to the generic
        // "Location".
        if (wp.SystemBodyEntityId > 0 && snapshot.MetadataNames.TryGetValue(wp.SystemBodyEntityId, out var name))
            return name;
        return "Location";
    }

    /// <summary>
    /// Queues a transit-style order: resolve the selected fleet, resolve its destination, insist
    /// that it is a jump point, append a waypoint at the end of the queue, attach one action, then
    /// restore fleet speed. Each failure returns a message with the selection unchanged, and
    /// nothing is created before all checks pass.
    /// </summary>
    internal static NavalOrganizationMutationResult TryAddWaypointActionOrder(
        IWorld world,
        NavalOrganizationSelection? selection,
        EntityId jumpPointId,
        int actionType,
        string successPrefix)
    {
        if (!NavalOrganizationQueries.TryResolveSelectedFleetForOrders(
            world,
            selection,
            out var fleetEntity,
            out var fleet))
        {
            return new NavalOrganizationMutationResult(false, "Select a fleet before adding a movement order.", selection);
        }

        var normalizedJumpPointId = NavalOrganizationService.NormalizeEntityId(jumpPointId);
        if (!NavalOrganizationQueries.TryResolveMovementDestination(
            world,
            in fleet,
            normalizedJumpPointId,
            NavalOrganizationService.NormalizeLongId(fleet.RaceEntityId),
            out var destinationX,
            out var destinationY,
            out var destinationName,
            out var hasJumpPointDestination,
            out var error))
        {
            return new NavalOrganizationMutationResult(false, error, selection);
        }
        // A destination that resolved but is not a jump point is rejected here, before any entity
        // is created.
        if (!hasJumpPointDestination)
        {
            return new NavalOrganizationMutationResult(false, "Transit and stabilization orders require a jump point destination.", selection);
        }

        // The selection is non-null here because fleet resolution succeeded above.
        var existingWaypoints = GetFleetWaypointEntries(world, selection!.Value.EntityId);
        // Free waypoints take part in the Max, but their -1 still yields 0. Indices -1, 0 and 2
        // give 3, and a fleet with no waypoints gets DefaultIfEmpty(-1) + 1 = 0.
        var nextOrderIndex = existingWaypoints.Select(entry => entry.Item2.OrderIndex).DefaultIfEmpty(-1).Max() + 1;
        var waypointEntityId = CreateWaypoint(world, selection.Value.EntityId, nextOrderIndex, normalizedJumpPointId, destinationX, destinationY);

        AddWaypointAction(world, waypointEntityId, actionType);
        NavalOrganizationService.RestoreFleetSpeedIfStopped(world, fleetEntity!, fleet);

        return new NavalOrganizationMutationResult(true, $"{successPrefix} to {destinationName}.", selection);
    }
}

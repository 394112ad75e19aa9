using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Ship.Systems;

/// <summary>
/// Shared helpers for adding and removing fleet waypoints and their attached
/// actions.
/// </summary>
internal static class WaypointCreationSupport
{
    /// <summary>
    /// True when at least one waypoint already exists for the given fleet.
    /// </summary>
    public static bool HasWaypoint(IWorld world, EntityId fleetId)
    {
        // Same test as WaypointActionQueries.HasWaypoint; only non-negative order indexes count.
        bool hasWaypoint = false;

        world.ForEach((EntityId _, ref FleetWaypoint waypoint) =>
        {
            if (!hasWaypoint
                && waypoint.FleetEntityId == fleetId.Id
                && waypoint.OrderIndex >= 0)
            {
                hasWaypoint = true;
            }
        });

        return hasWaypoint;
    }

    /// <summary>
    /// Returns the next free order index for the given fleet (i.e. one
    /// greater than the largest existing waypoint's <see cref="FleetWaypoint.OrderIndex"/>).
    /// </summary>
    public static int ResolveNextWaypointOrderIndex(IWorld world, EntityId fleetId)
    {
        // Starting at 0 makes the first waypoint get index 0. For example, existing indexes 0, 1
        // and 3 give 4. Negative indexes never raise the result above 0.
        int maxIndex = 0;

        world.ForEach((EntityId _, ref FleetWaypoint waypoint) =>
        {
            if (waypoint.FleetEntityId == fleetId.Id)
                maxIndex = Math.Max(maxIndex, waypoint.OrderIndex + 1);
        });

        return maxIndex;
    }

    /// <summary>
    /// Creates a new <see cref="FleetWaypoint"/> entity attached to the given
    /// fleet. Returns the normalized waypoint entity id.
    /// </summary>
    public static EntityId CreateWaypoint(
        IWorld world,
        EntityId fleetId,
        int orderIndex,
        long targetBodyId,
        double x,
        double y)
    {
        // The order index is not checked for duplicates. Callers are expected to pass
        // ResolveNextWaypointOrderIndex or an index they manage.
        IEntityRef waypointEntity = world.CreateEntity();
        waypointEntity.Set(new FleetWaypoint
        {
            FleetEntityId = fleetId.Id,
            OrderIndex = orderIndex,
            SystemBodyEntityId = targetBodyId,
            X = x,
            Y = y,
        });
        // The revision is bumped after the waypoint exists, so anything that sees the new revision
        // can also see the new waypoint.
        BumpFleetOrderRevision(world, fleetId);
        return NormalizeEntityId(waypointEntity.Id);
    }

    /// <summary>
    /// Increments <see cref="FleetComponent.OrderRevision"/> on the fleet
    /// entity so any later consumer of the cursor can detect that the queue
    /// has been rewritten out from under it. No-op when the fleet entity is
    /// missing or doesn't carry a FleetComponent.
    /// </summary>
    internal static void BumpFleetOrderRevision(IWorld world, EntityId fleetId)
    {
        // A fleet id with a generation is passed straight to GetEntity, unlike the raw-id
        // comparisons used elsewhere.
        IEntityRef? fleetEntity = world.GetEntity(fleetId);
        if (fleetEntity == null || !fleetEntity.Has<FleetComponent>())
            return;

        // Get returns a copy, so the incremented value only takes effect once it is written back
        // with Set.
        FleetComponent fleet = fleetEntity.Get<FleetComponent>();
        fleet.OrderRevision++;
        // Without this write-back the increment would be lost.
        fleetEntity.Set(fleet);
    }

    /// <summary>
    /// Attaches a <see cref="FleetWaypointAction"/> to an existing waypoint.
    /// Optional quantity/itemId encode the action's payload. Each action
    /// lives on its own entity (one component per entity).
    /// </summary>
    public static void AttachAction(
        IWorld world,
        EntityId waypointId,
        int actionType,
        int quantity = 0,
        string? itemId = null)
    {
        // Action entities link to their waypoint only by raw id. Nothing here checks that the
        // waypoint exists.
        IEntityRef actionEntity = world.CreateEntity();
        FleetWaypointAction action = new()
        {
            WaypointEntityId = waypointId.Id,
            ActionType = actionType,
            Quantity = quantity,
        };

        // A null itemId leaves the item id unset, while an empty string is passed through to
        // SetItemId.
        if (itemId != null)
            action.SetItemId(itemId);

        actionEntity.Set(action);
    }

    /// <summary>
    /// Removes a single waypoint and every <see cref="FleetWaypointAction"/>
    /// entity that references it, without leaving orphaned action data.
    /// </summary>
    public static void DestroyWaypointWithActions(IWorld world, EntityId waypointId)
    {
        // Ids are collected first and destroyed afterwards so that no entities are removed while
        // ForEach is still iterating.
        List<EntityId> actionIdsToDestroy = new();

        world.ForEach((EntityId actionId, ref FleetWaypointAction action) =>
        {
            if (action.WaypointEntityId == waypointId.Id)
                actionIdsToDestroy.Add(NormalizeEntityId(actionId));
        });

        for (int i = 0; i < actionIdsToDestroy.Count; i++)
            world.DestroyEntity(actionIdsToDestroy[i]);

        // Actions are destroyed before the waypoint itself. The waypoint id is passed as given,
        // without normalizing.
        world.DestroyEntity(waypointId);
    }

    /// <summary>
    /// Strips the generation off an entity id (generation=0).
    /// Invalid ids stay invalid.
    /// </summary>
    public static EntityId NormalizeEntityId(EntityId entityId)
    {
        // Two ids with the same Id but different generations normalize to the same value.
        return entityId == EntityId.Invalid ? EntityId.Invalid : new EntityId(entityId.Id, 0);
    }

    /// <summary>
    /// Creates an entity id for a raw long with generation stripped, in
    /// parity with <see cref="NormalizeEntityId(EntityId)"/>. Non-positive
    /// ids give <see cref="EntityId.Invalid"/>.
    /// </summary>
    public static EntityId NormalizeEntityId(long rawEntityId)
    {
        // 0 and negative raw ids both map to Invalid. This matches the 0 that
        // ResolveWaypointBodyId returns for a missing waypoint.
        return rawEntityId <= 0 ? EntityId.Invalid : new EntityId(rawEntityId, 0);
    }
}

/*
 * Answers read-only questions about fleet waypoints, the actions attached to them, and colony
 * stockpiles. Most queries scan every component of one type with IWorld.ForEach and match raw ids,
 * so the generation part of an EntityId never takes part. Each scan captures a local flag or value
 * in its lambda. Action categories come from ActionDefinition, and fuel orders from
 * FleetOrderRegistry.
 */
using System;
using Torlavan.Api;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;

namespace Torlavan4X.Core.Features.Ship.Systems;

internal static class WaypointActionQueries
{
    /// <summary>
    /// Only waypoints whose OrderIndex is zero or greater count, so an entry with a negative index
    /// is treated as absent.
    /// </summary>
    internal static bool HasWaypoint(IWorld world, EntityId fleetId)
    {
        bool found = false;
        long fleetEntityId = fleetId.Id;

        // The lambda cannot stop ForEach early, so the found flag only skips further checks after
        // a match, and every waypoint is still visited.
        world.ForEach((EntityId _, ref FleetWaypoint waypoint) =>
        {
            if (!found && waypoint.FleetEntityId == fleetEntityId && waypoint.OrderIndex >= 0)
            {
                found = true;
            }
        });

        return found;
    }

    /// <summary>
    /// True when the waypoint carries a survey action: 80 (geological) or 81 (gravitational).
    /// </summary>
    internal static bool HasSurveyStopAction(IWorld world, EntityId waypointId)
    {
        bool hasSurveyStopAction = false;

        // Actions are tied to their waypoint through WaypointEntityId, which is compared with the
        // waypoint's raw Id.
        world.ForEach((EntityId _, ref FleetWaypointAction action) =>
        {
            if (!hasSurveyStopAction
                && action.WaypointEntityId == waypointId.Id
                && action.ActionType is 80 or 81) // Geological or Gravitational Survey
            {
                hasSurveyStopAction = true;
            }
        });

        return hasSurveyStopAction;
    }

    internal static bool HasFuelOrderAction(IWorld world, EntityId waypointId)
    {
        bool hasFuelOrderAction = false;

        world.ForEach((EntityId _, ref FleetWaypointAction action) =>
        {
            // Whether an action is a fuel order is decided by FleetOrderRegistry, not by the Fuel
            // category in ActionDefinition.
            if (!hasFuelOrderAction
                && action.WaypointEntityId == waypointId.Id
                && FleetOrderRegistry.IsFuelOrderAction(action.ActionType))
            {
                hasFuelOrderAction = true;
            }
        });

        return hasFuelOrderAction;
    }

    internal static bool HasDeferredTransitAction(IWorld world, EntityId waypointId)
    {
        bool hasDeferredTransitAction = false;

        world.ForEach((EntityId _, ref FleetWaypointAction action) =>
        {
            // Stabilize Jump Point, Standard Transit, Squadron Transit
            if (!hasDeferredTransitAction
                && action.WaypointEntityId == waypointId.Id
                && action.ActionType is 4 or 70 or 71)
            {
                hasDeferredTransitAction = true;
            }
        });

        return hasDeferredTransitAction;
    }

    internal static bool HasCargoAction(IWorld world, EntityId waypointId)
    {
        bool found = false;

        world.ForEach((EntityId _, ref FleetWaypointAction action) =>
        {
            // An action whose WaypointEntityId does not match is skipped before any category
            // lookup is done.
            if (found || action.WaypointEntityId != waypointId.Id)
                return;

            // Colony actions 6 and 7 also count as cargo here. An action type with no entry in
            // ActionDefinition's categories falls back to Movement and is never counted.
            var category = ActionDefinition.GetCategory(action.ActionType);
            if (category == ActionCategory.Cargo || category == ActionCategory.Colony)
                found = true;
        });

        return found;
    }

    internal static bool HasFollowAction(IWorld world, EntityId waypointId)
    {
        bool found = false;

        world.ForEach((EntityId _, ref FleetWaypointAction action) =>
        {
            if (!found
                && action.WaypointEntityId == waypointId.Id
                && action.ActionType == 122) // Follow
            {
                found = true;
            }
        });

        return found;
    }

    internal static bool HasInterceptAction(IWorld world, EntityId waypointId)
    {
        bool found = false;

        world.ForEach((EntityId _, ref FleetWaypointAction action) =>
        {
            if (!found
                && action.WaypointEntityId == waypointId.Id
                && action.ActionType == 167) // Intercept
            {
                found = true;
            }
        });

        return found;
    }

    internal static bool HasAction(IWorld world, EntityId waypointId, int actionType)
    {
        bool found = false;

        world.ForEach((EntityId _, ref FleetWaypointAction action) =>
        {
            if (!found
                && action.WaypointEntityId == waypointId.Id
                && action.ActionType == actionType)
            {
                found = true;
            }
        });

        return found;
    }

    /// <summary>
    /// Reads the item id of the first matching waypoint action for
    /// <paramref name="actionType"/>. Returns false if no matching action
    /// exists or its item id is not set.
    /// </summary>
    internal static bool TryGetActionItemId(IWorld world, EntityId waypointId, int actionType, out string itemId)
    {
        // Only the first matching action's item id is read. If that id is empty, the method
        // returns false, even when a later action of the same type carries an id. The out value is
        // still set, and it is empty when nothing matched.
        string capturedId = string.Empty;
        bool found = false;

        world.ForEach((EntityId _, ref FleetWaypointAction action) =>
        {
            if (!found
                && action.WaypointEntityId == waypointId.Id
                && action.ActionType == actionType)
            {
                capturedId = action.GetItemId();
                found = true;
            }
        });

        itemId = capturedId;
        return found && !string.IsNullOrEmpty(itemId);
    }

    /// <summary>
    /// Reads the quantity of the first matching waypoint action for
    /// <paramref name="actionType"/>. Returns 0 when no matching action
    /// exists (or when the matching action has zero quantity).
    /// </summary>
    internal static int TryGetActionQuantity(IWorld world, EntityId waypointId, int actionType)
    {
        int quantity = 0;

        world.ForEach((EntityId _, ref FleetWaypointAction action) =>
        {
            // Zero doubles as the "not yet found" marker. A matching action with quantity 0
            // therefore does not end the search, and a later match can still supply the value: two
            // type-92 actions holding 0 and 500 yield 500.
            if (quantity == 0
                && action.WaypointEntityId == waypointId.Id
                && action.ActionType == actionType)
            {
                quantity = action.Quantity;
            }
        });

        return quantity;
    }

    /// <summary>
    /// Reads the MinQuantity of the first matching waypoint action for
    /// <paramref name="actionType"/>. Returns 0 when no matching action
    /// exists.
    /// </summary>
    internal static int TryGetActionMinQuantity(IWorld world, EntityId waypointId, int actionType)
    {
        int minQuantity = 0;

        world.ForEach((EntityId _, ref FleetWaypointAction action) =>
        {
            // Like the quantity query, the first non-zero MinQuantity among matching actions wins,
            // and zero means none was found.
            if (minQuantity == 0
                && action.WaypointEntityId == waypointId.Id
                && action.ActionType == actionType)
            {
                minQuantity = action.MinQuantity;
            }
        });

        return minQuantity;
    }

    /// <summary>
    /// A negative resourceHandle matches any resource, so the first stockpile seen at that colony
    /// decides the result. Availability is Amount minus Reserve, floored at zero. For example,
    /// Amount 300, Reserve 100 and threshold 150 give 200, which is at least 150, so the result is
    /// true. With no stockpile found the result is false, even for a threshold of 0.
    /// </summary>
    internal static bool IsColonyMineralAboveThreshold(
        IWorld world,
        EntityId bodyId,
        int resourceHandle,
        int threshold)
    {
        bool found = false;
        double available = 0d;
        long normalizedBodyId = bodyId.Id;

        world.ForEach((EntityId _, ref ColonyStockpileComponent stockpile) =>
        {
            if (found) return;
            // The stockpile's ColonyId is compared with the raw id of the body passed in.
            if (stockpile.ColonyId.Id != normalizedBodyId) return;
            if (resourceHandle >= 0 && stockpile.ResourceHandle != resourceHandle) return;
            available = Math.Max(0d, stockpile.Amount - stockpile.Reserve);
            found = true;
        });

        return found && available >= threshold;
    }

    /// <summary>
    /// Resolves the system-body entity id on a waypoint in raw form.
    /// Returns 0 when the waypoint is missing.
    /// </summary>
    internal static long ResolveWaypointBodyId(IWorld world, EntityId waypointId)
    {
        // Zero is returned both when the entity is missing and when it has no FleetWaypoint. A
        // stored SystemBodyEntityId of 0 looks the same to callers.
        IEntityRef? entity = world.GetEntity(waypointId);
        if (entity == null) return 0;
        if (!entity.Has<FleetWaypoint>()) return 0;
        return entity.Get<FleetWaypoint>().SystemBodyEntityId;
    }
}

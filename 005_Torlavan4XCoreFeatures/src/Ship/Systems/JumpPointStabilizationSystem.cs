/*
 * Lets a fleet stabilize a jump point by working through a timed order, and then removes that
 * order from the fleet's route. Each tick with a positive time step, Update picks each fleet's
 * first waypoint. If that waypoint carries action type 4, the fleet is processed. Stabilization
 * progress is dropped from every other fleet. The per-fleet step checks that the fleet is at the
 * jump point, then counts time down on a StabilizationProgress component. On success it sets the
 * gate strength; on a failed check it rejects the order. Both paths destroy the waypoint, renumber
 * the remaining waypoints, reset fleet speed and publish an event if a bus was given.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.SystemView;

namespace Torlavan4X.Core.Features.Ship.Systems;

/// <summary>
/// Scratch lists and sets are held as fields and cleared before each use, so one instance handles
/// one Update at a time.
/// </summary>
[ModSystem(SystemGroup.Frame)]
[RunPhase(SystemRunPhase.Simulation)]
[RunOrder(2)]
public sealed class JumpPointStabilizationSystem : ISystem
{
    private readonly IEventBus _eventBus;
    private readonly IGameLogger _logger;
    /// <summary>
    /// Fleets chosen this tick, gathered during iteration and processed after it, because
    /// processing destroys entities and adds or removes components.
    /// </summary>
    private readonly List<PendingStabilization> _pendingStabilizations = new();
    private readonly List<EntityId> _actionIdsToDestroy = new();
    private readonly List<(EntityId WaypointId, int OrderIndex)> _waypointsToNormalize = new();
    private readonly List<EntityId> _progressFleetIdsToClear = new();
    /// <summary>
    /// Raw ids of fleets with a live stabilization order this tick; ClearStaleProgress reads it to
    /// decide whose progress survives.
    /// </summary>
    private readonly HashSet<long> _activeFleetIds = new();

    /// <summary>
    /// Both dependencies are optional: without an event bus no events are published, and without a
    /// logger the completion debug line is skipped.
    /// </summary>
    internal JumpPointStabilizationSystem(
        IEventBus? eventBus = null,
        IGameLogger? logger = null)
    {
        _eventBus = eventBus;
        _logger = logger;
    }

    public void Update(IWorld world, GameTime time)
    {
        // A zero or negative step returns before any work, so progress is neither advanced nor
        // cleared on such ticks.
        if (time.DeltaTime <= 0.0)
        {
            return;
        }

        _pendingStabilizations.Clear();
        _activeFleetIds.Clear();
        // Only the lowest-ordered waypoint of each fleet counts, so a stabilization order further
        // down the route has no effect until earlier waypoints are gone.
        world.ForEach(
            (EntityId fleetId, ref FleetComponent _) =>
            {
                if (!TryFindCurrentWaypoint(world, fleetId, out var waypointId, out var waypoint))
                {
                    return;
                }

                if (!HasStabilizationAction(world, waypointId))
                {
                    return;
                }

                _activeFleetIds.Add(fleetId.Id);
                _pendingStabilizations.Add(new PendingStabilization(fleetId, waypointId, waypoint));
            });

        // Runs before processing, so a fleet whose first waypoint is no longer a stabilization
        // order loses its accumulated time; a fleet still travelling to the jump point keeps it.
        ClearStaleProgress(world);

        for (var i = 0; i < _pendingStabilizations.Count; i++)
        {
            ProcessPendingStabilization(world, _pendingStabilizations[i], time);
        }
    }

    private void ClearStaleProgress(IWorld world)
    {
        _progressFleetIdsToClear.Clear();
        // Ids are collected first and components removed afterwards, keeping structural changes
        // out of the ForEach callback.
        world.ForEach(
            (EntityId fleetId, ref StabilizationProgress _) =>
            {
                if (!_activeFleetIds.Contains(fleetId.Id))
                {
                    _progressFleetIdsToClear.Add(fleetId);
                }
            });

        for (var i = 0; i < _progressFleetIdsToClear.Count; i++)
        {
            var fleetEntity = world.GetEntity(_progressFleetIdsToClear[i]);
            if (fleetEntity is not null && fleetEntity.Has<StabilizationProgress>())
            {
                fleetEntity.Remove<StabilizationProgress>();
            }
        }
    }

    private void ProcessPendingStabilization(
        IWorld world,
        PendingStabilization pending,
        GameTime time)
    {
        // SystemBodyEntityId is a raw id; zero or negative becomes Invalid, which rejects the
        // order at once.
        var jumpPointId = NormalizeEntityId(pending.Waypoint.SystemBodyEntityId);
        if (jumpPointId == EntityId.Invalid)
        {
            RejectOrder(world, pending, "Stabilization waypoint does not reference a jump point", time);
            return;
        }

        var fleetEntity = world.GetEntity(pending.FleetId);
        var jumpPointEntity = world.GetEntity(jumpPointId);
        if (fleetEntity is null ||
            !fleetEntity.Has<FleetComponent>() ||
            jumpPointEntity is null ||
            !jumpPointEntity.Has<JumpPointComponent>())
        {
            RejectOrder(world, pending, "Jump point could not be resolved", time);
            return;
        }

        ref var fleet = ref fleetEntity.Get<FleetComponent>();
        var jumpPoint = jumpPointEntity.Get<JumpPointComponent>();
        // A fleet not yet within range simply waits: nothing is rejected, and any existing
        // progress stays untouched until it arrives.
        if (!IsFleetAtJumpPoint(in fleet, in jumpPoint))
        {
            return;
        }

        // Strength 1000 is the value CompleteStabilization writes, so a point already at or above
        // it rejects the order and discards any progress.
        if (jumpPoint.JumpGateStrength >= 1000)
        {
            if (fleetEntity.Has<StabilizationProgress>())
            {
                fleetEntity.Remove<StabilizationProgress>();
            }

            RejectOrder(world, pending, "Jump point is already stabilized", time);
            return;
        }

        // The required time is re-resolved every tick from the ships currently in the fleet, so
        // adding or losing a capable ship changes it.
        if (!TryResolveBestStabilizationSeconds(world, pending.FleetId, out var totalSecondsRequired))
        {
            if (fleetEntity.Has<StabilizationProgress>())
            {
                fleetEntity.Remove<StabilizationProgress>();
            }

            RejectOrder(world, pending, "Fleet lacks jump point stabilization capability", time);
            return;
        }

        var progressStarted = false;
        if (fleetEntity.Has<StabilizationProgress>())
        {
            ref var progress = ref fleetEntity.Get<StabilizationProgress>();
            // Progress recorded for a different jump point is restarted from the full time, and a
            // started event is published for the new target.
            if (progress.JumpPointEntityId != jumpPointId.Id)
            {
                progress.JumpPointEntityId = jumpPointId.Id;
                progress.TotalSecondsRequired = totalSecondsRequired;
                progress.RemainingSeconds = totalSecondsRequired;
                progressStarted = true;
            }
            else if (Math.Abs(progress.TotalSecondsRequired - totalSecondsRequired) > 0.001)
            {
                // A non-positive stored total would divide by zero, so it counts as nothing done.
                var completedFraction = progress.TotalSecondsRequired <= 0.0
                    ? 0.0
                    : Math.Clamp((progress.TotalSecondsRequired - progress.RemainingSeconds) / progress.TotalSecondsRequired, 0.0, 1.0);
                progress.TotalSecondsRequired = totalSecondsRequired;
                progress.RemainingSeconds = Math.Max(0.0, totalSecondsRequired * (1.0 - completedFraction));
            }

            // Remaining time never goes below zero, so a large step finishes the work in the same
            // tick instead of going negative.
            progress.RemainingSeconds = Math.Max(0.0, progress.RemainingSeconds - time.DeltaTime);
            if (progressStarted)
            {
                PublishStartedEvent(
                    world,
                    pending.FleetId,
                    NormalizeEntityId(fleet.RaceEntityId),
                    NormalizeEntityId(jumpPoint.SystemEntityId),
                    jumpPointId,
                    in jumpPoint,
                    time.TotalTime);
            }
            if (progress.RemainingSeconds <= 0.0)
            {
                CompleteStabilization(world, pending, fleetEntity, ref fleet, jumpPointEntity, jumpPointId, time.TotalTime);
            }

            return;
        }

        // A fleet with no progress starts fresh. The same tick's step is subtracted right after,
        // so the first tick counts toward the work.
        fleetEntity.Set(new StabilizationProgress
        {
            JumpPointEntityId = jumpPointId.Id,
            TotalSecondsRequired = totalSecondsRequired,
            RemainingSeconds = totalSecondsRequired
        });
        PublishStartedEvent(
            world,
            pending.FleetId,
            NormalizeEntityId(fleet.RaceEntityId),
            NormalizeEntityId(jumpPoint.SystemEntityId),
            jumpPointId,
            in jumpPoint,
            time.TotalTime);

        // The component is fetched again by ref after Set, so the subtraction changes the stored
        // value.
        ref var initialProgress = ref fleetEntity.Get<StabilizationProgress>();
        initialProgress.RemainingSeconds = Math.Max(0.0, initialProgress.RemainingSeconds - time.DeltaTime);
        // A step at least as long as the whole requirement completes stabilization on the same
        // tick it starts.
        if (initialProgress.RemainingSeconds <= 0.0)
        {
            CompleteStabilization(world, pending, fleetEntity, ref fleet, jumpPointEntity, jumpPointId, time.TotalTime);
        }
    }

    /// <summary>
    /// Marks the gate stabilized and credits the fleet's race, then tears down the order.
    /// Destroying the waypoint must come before renumbering and speed reset, because both scan the
    /// fleet's remaining waypoints.
    /// </summary>
    private void CompleteStabilization(
        IWorld world,
        PendingStabilization pending,
        IEntityRef fleetEntity,
        ref FleetComponent fleet,
        IEntityRef jumpPointEntity,
        EntityId jumpPointId,
        double totalTime)
    {
        ref var jumpPoint = ref jumpPointEntity.Get<JumpPointComponent>();
        jumpPoint.JumpGateStrength = 1000;
        // The fleet's raw race id is stored as is, while event fields use the normalized form.
        jumpPoint.JumpGateBuilderFactionId = fleet.RaceEntityId;

        if (fleetEntity.Has<StabilizationProgress>())
        {
            fleetEntity.Remove<StabilizationProgress>();
        }

        DestroyWaypointWithActions(world, pending.WaypointId);
        NormalizeFleetWaypointOrderIndices(world, pending.FleetId);
        RestoreFleetSpeed(world, pending.FleetId, ref fleet);
        PublishCompletedEvent(
            world,
            pending.FleetId,
            NormalizeEntityId(fleet.RaceEntityId),
            NormalizeEntityId(jumpPoint.SystemEntityId),
            jumpPointId,
            in jumpPoint,
            totalTime);
        _logger?.Debug(
            "JumpPointStabilization",
            $"Fleet {pending.FleetId.Id} stabilized jump point {jumpPointId.Id}.");
    }

    /// <summary>
    /// If the fleet entity is gone or lacks FleetComponent, nothing happens and the waypoint with
    /// its actions is left in place.
    /// </summary>
    private void RejectOrder(
        IWorld world,
        PendingStabilization pending,
        string reason,
        GameTime time)
    {
        var fleetEntity = world.GetEntity(pending.FleetId);
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
        {
            return;
        }

        ref var fleet = ref fleetEntity.Get<FleetComponent>();
        PublishFailedEvent(world, pending, ref fleet, reason, time.TotalTime);
        DestroyWaypointWithActions(world, pending.WaypointId);
        NormalizeFleetWaypointOrderIndices(world, pending.FleetId);
        RestoreFleetSpeed(world, pending.FleetId, ref fleet);
    }

    /// <summary>
    /// Reports whether any ship assigned to the fleet has a class with HasJumpStabilization. After
    /// the first match, the callback still runs for every ship but returns at once.
    /// </summary>
    internal static bool FleetHasStabilizationCapability(IWorld world, EntityId fleetId)
    {
        var found = false;
        world.ForEach(
            (EntityId shipId, ref ShipFleetRef shipFleetRef) =>
            {
                if (found)
                {
                    return;
                }

                if (shipFleetRef.FleetEntityId != fleetId.Id)
                {
                    return;
                }

                var shipEntity = world.GetEntity(shipId);
                if (shipEntity is null || !shipEntity.Has<ShipClassRef>())
                {
                    return;
                }

                var classEntityId = NormalizeEntityId(shipEntity.Get<ShipClassRef>().ClassEntityId);
                var classEntity = world.GetEntity(classEntityId);
                if (classEntity is null || !classEntity.Has<ShipClassStats>())
                {
                    return;
                }

                var classStats = classEntity.Get<ShipClassStats>();
                if (classStats.HasJumpStabilization)
                {
                    found = true;
                }
            });

        return found;
    }

    /// <summary>
    /// Picks the fastest capable ship: the lowest day count among ships whose class has the flag. A
    /// non-positive day value counts as 180 days. Example: ships with 120 and 0 days give min(120,
    /// 180) = 120 days, which is 10,368,000 seconds.
    /// </summary>
    private static bool TryResolveBestStabilizationSeconds(IWorld world, EntityId fleetId, out double totalSecondsRequired)
    {
        var capabilityFound = false;
        var bestDays = double.MaxValue;
        world.ForEach(
            (EntityId shipId, ref ShipFleetRef shipFleetRef) =>
            {
                if (shipFleetRef.FleetEntityId != fleetId.Id)
                {
                    return;
                }

                var shipEntity = world.GetEntity(shipId);
                if (shipEntity is null || !shipEntity.Has<ShipClassRef>())
                {
                    return;
                }

                var classEntityId = NormalizeEntityId(shipEntity.Get<ShipClassRef>().ClassEntityId);
                var classEntity = world.GetEntity(classEntityId);
                if (classEntity is null || !classEntity.Has<ShipClassStats>())
                {
                    return;
                }

                var classStats = classEntity.Get<ShipClassStats>();
                if (!classStats.HasJumpStabilization)
                {
                    return;
                }

                capabilityFound = true;
                var days = classStats.JumpStabilizationDays > 0.0
                    ? classStats.JumpStabilizationDays
                    : 180.0;
                if (days < bestDays)
                {
                    bestDays = days;
                }
            });

        // With no capable ship the out value is 0 and the caller rejects the order.
        if (!capabilityFound)
        {
            totalSecondsRequired = 0.0;
            return false;
        }

        // Days convert to seconds at 86,400 per day, matching the seconds in GameTime.DeltaTime
        // that progress is reduced by.
        totalSecondsRequired = bestDays * 86_400.0;
        return true;
    }

    private void PublishStartedEvent(
        IWorld world,
        EntityId fleetId,
        EntityId raceId,
        EntityId systemId,
        EntityId jumpPointId,
        in JumpPointComponent jumpPoint,
        double totalTime)
    {
        // Names come from MetadataComponent when present and not blank, otherwise from text built
        // from the raw id.
        if (_eventBus is null)
        {
            return;
        }

        var fleetName = ResolveEntityName(world, fleetId, $"Fleet {fleetId.Id}");
        var jumpPointName = ResolveEntityName(world, jumpPointId, $"jump point {jumpPointId.Id}");
        // The toast action embeds the jump point position with two decimals in invariant culture,
        // so X = 3.14159 is written as 3.14 whatever the locale.
        _eventBus.Publish(new GameEventOccurred
        {
            EventTypeId = 117,
            Message = StabilizationEventTypes.BuildStartMessage(fleetName, jumpPointName),
            RaceId = raceId,
            SystemId = systemId,
            PopulationId = EntityId.Invalid,
            CommanderId = EntityId.Invalid,
            FleetId = fleetId,
            Category = EventCategory.JumpPoint,
            X = jumpPoint.X,
            Y = jumpPoint.Y,
            Timestamp = totalTime,
            ToastAction = FormattableString.Invariant($"core.goto_system:x:{jumpPoint.X:F2}:y:{jumpPoint.Y:F2}"),
            Persistent = false,
            NotificationLevel = "toast",
            EventDescription = "Jump Point Stabilization Started",
            DefaultBgColor = "#18211a",
            DefaultFgColor = "#91d29f"
        });
    }

    private void PublishCompletedEvent(
        IWorld world,
        EntityId fleetId,
        EntityId raceId,
        EntityId systemId,
        EntityId jumpPointId,
        in JumpPointComponent jumpPoint,
        double totalTime)
    {
        if (_eventBus is null)
        {
            return;
        }

        var fleetName = ResolveEntityName(world, fleetId, $"Fleet {fleetId.Id}");
        var jumpPointName = ResolveEntityName(world, jumpPointId, $"jump point {jumpPointId.Id}");
        _eventBus.Publish(new GameEventOccurred
        {
            EventTypeId = 118,
            Message = StabilizationEventTypes.BuildCompletionMessage(fleetName, jumpPointName),
            RaceId = raceId,
            SystemId = systemId,
            PopulationId = EntityId.Invalid,
            CommanderId = EntityId.Invalid,
            FleetId = fleetId,
            Category = EventCategory.JumpPoint,
            X = jumpPoint.X,
            Y = jumpPoint.Y,
            Timestamp = totalTime,
            ToastAction = FormattableString.Invariant($"core.goto_system:x:{jumpPoint.X:F2}:y:{jumpPoint.Y:F2}"),
            Persistent = false,
            NotificationLevel = "toast_success",
            EventDescription = "Jump Point Stabilization Completed",
            DefaultBgColor = "#11251f",
            DefaultFgColor = "#86e6c5"
        });
    }

    /// <summary>
    /// Works even when the jump point cannot be resolved. The system and position then come from
    /// the fleet, no toast action is attached, and the reason text goes into the message. With a
    /// resolved jump point the message is built without the reason.
    /// </summary>
    private void PublishFailedEvent(
        IWorld world,
        PendingStabilization pending,
        ref FleetComponent fleet,
        string reason,
        double totalTime)
    {
        if (_eventBus is null)
        {
            return;
        }

        var jumpPointId = NormalizeEntityId(pending.Waypoint.SystemBodyEntityId);
        var jumpPointEntity = world.GetEntity(jumpPointId);
        var hasJumpPoint = jumpPointEntity is not null && jumpPointEntity.Has<JumpPointComponent>();
        // The jump point is read by value here; a failure event never changes the component.
        var jumpPoint = hasJumpPoint ? jumpPointEntity!.Get<JumpPointComponent>() : default;
        var systemId = hasJumpPoint ? NormalizeEntityId(jumpPoint.SystemEntityId) : NormalizeEntityId(fleet.SystemEntityId);
        var fleetName = ResolveEntityName(world, pending.FleetId, $"Fleet {pending.FleetId.Id}");
        var jumpPointName = hasJumpPoint ? ResolveEntityName(world, jumpPointId, $"jump point {jumpPointId.Id}") : "its destination";
        var message = hasJumpPoint
            ? StabilizationEventTypes.BuildFailureMessage(fleetName, jumpPointName)
            : $"{fleetName} could not stabilize its destination: {reason}.";
        _eventBus.Publish(new GameEventOccurred
        {
            EventTypeId = 119,
            Message = message,
            RaceId = NormalizeEntityId(fleet.RaceEntityId),
            SystemId = systemId,
            PopulationId = EntityId.Invalid,
            CommanderId = EntityId.Invalid,
            FleetId = pending.FleetId,
            Category = EventCategory.JumpPoint,
            X = hasJumpPoint ? jumpPoint.X : fleet.X,
            Y = hasJumpPoint ? jumpPoint.Y : fleet.Y,
            Timestamp = totalTime,
            ToastAction = hasJumpPoint ? FormattableString.Invariant($"core.goto_system:x:{jumpPoint.X:F2}:y:{jumpPoint.Y:F2}") : null,
            Persistent = false,
            NotificationLevel = "toast_warning",
            EventDescription = "Jump Point Stabilization Failed",
            DefaultBgColor = "#2a1414",
            DefaultFgColor = "#e69a9a"
        });
    }

    /// <summary>
    /// Picks the fleet's waypoint with the lowest non-negative OrderIndex, breaking ties by the
    /// smaller raw entity id. Example: indexes 0 (id 9) and 0 (id 4) select id 4. Negative indexes
    /// are never chosen.
    /// </summary>
    private static bool TryFindCurrentWaypoint(
        IWorld world,
        EntityId fleetId,
        out EntityId waypointId,
        out FleetWaypoint waypoint)
    {
        var found = false;
        var bestOrderIndex = int.MaxValue;
        var bestWaypointId = long.MaxValue;
        var bestEntityId = EntityId.Invalid;
        var bestWaypoint = default(FleetWaypoint);
        world.ForEach(
            (EntityId candidateId, ref FleetWaypoint candidate) =>
            {
                // Waypoints with negative order indexes are skipped here and in the renumbering
                // and HasWaypoint checks.
                if (candidate.FleetEntityId != fleetId.Id || candidate.OrderIndex < 0)
                {
                    return;
                }

                if (!found ||
                    candidate.OrderIndex < bestOrderIndex ||
                    (candidate.OrderIndex == bestOrderIndex && candidateId.Id < bestWaypointId))
                {
                    found = true;
                    bestOrderIndex = candidate.OrderIndex;
                    bestWaypointId = candidateId.Id;
                    bestEntityId = NormalizeEntityId(candidateId);
                    bestWaypoint = candidate;
                }
            });

        waypointId = bestEntityId;
        waypoint = bestWaypoint;
        return found;
    }

    /// <summary>
    /// True as soon as any action attached to the waypoint has type 4; later callbacks return
    /// early.
    /// </summary>
    private static bool HasStabilizationAction(IWorld world, EntityId waypointId)
    {
        var found = false;
        world.ForEach(
            (EntityId _, ref FleetWaypointAction action) =>
            {
                if (found)
                {
                    return;
                }

                if (action.WaypointEntityId == waypointId.Id &&
                    action.ActionType == 4)
                {
                    found = true;
                }
            });

        return found;
    }

    /// <summary>
    /// Destroys every action attached to the waypoint, then the waypoint itself. Action ids are
    /// gathered first so no entity is destroyed while the ForEach runs.
    /// </summary>
    private void DestroyWaypointWithActions(IWorld world, EntityId waypointId)
    {
        _actionIdsToDestroy.Clear();
        world.ForEach(
            (EntityId actionId, ref FleetWaypointAction action) =>
            {
                if (action.WaypointEntityId == waypointId.Id)
                {
                    _actionIdsToDestroy.Add(actionId);
                }
            });

        for (var i = 0; i < _actionIdsToDestroy.Count; i++)
        {
            world.DestroyEntity(_actionIdsToDestroy[i]);
        }

        world.DestroyEntity(waypointId);
    }

    /// <summary>
    /// Renumbers the fleet's waypoints with non-negative indexes to 0..n-1, keeping their order.
    /// Ties are broken by raw id. Example: indexes 2, 5, 5 (ids 7, 3, 8) become 0, 1 (id 3), 2 (id
    /// 8). Negative indexes are left alone.
    /// </summary>
    private void NormalizeFleetWaypointOrderIndices(IWorld world, EntityId fleetId)
    {
        _waypointsToNormalize.Clear();
        world.ForEach(
            (EntityId waypointId, ref FleetWaypoint waypoint) =>
            {
                if (waypoint.FleetEntityId == fleetId.Id && waypoint.OrderIndex >= 0)
                {
                    _waypointsToNormalize.Add((waypointId, waypoint.OrderIndex));
                }
            });

        _waypointsToNormalize.Sort((left, right) =>
        {
            var orderComparison = left.OrderIndex.CompareTo(right.OrderIndex);
            return orderComparison != 0 ? orderComparison : left.WaypointId.Id.CompareTo(right.WaypointId.Id);
        });

        // Entries are checked again before writing, in case an entity was destroyed after the
        // scan.
        for (var i = 0; i < _waypointsToNormalize.Count; i++)
        {
            var waypointEntity = world.GetEntity(_waypointsToNormalize[i].WaypointId);
            if (waypointEntity is not null && waypointEntity.Has<FleetWaypoint>())
            {
                waypointEntity.Get<FleetWaypoint>().OrderIndex = i;
            }
        }
    }

    private void RestoreFleetSpeed(IWorld world, EntityId fleetId, ref FleetComponent fleet)
    {
        // With no waypoint left the fleet is stopped.
        if (!HasWaypoint(world, fleetId))
        {
            fleet.Speed = 0;
            return;
        }

        // Otherwise speed is reset to the fleet maximum from NavalOrganizationService, and a
        // non-positive result becomes 0.
        var fleetMaxSpeed = NavalOrganizationService.ResolveFleetMaxSpeed(world, fleetId);
        fleet.Speed = fleetMaxSpeed > 0 ? fleetMaxSpeed : 0;
    }

    private static bool HasWaypoint(IWorld world, EntityId fleetId)
    {
        var found = false;
        world.ForEach(
            (EntityId _, ref FleetWaypoint waypoint) =>
            {
                if (!found && waypoint.FleetEntityId == fleetId.Id && waypoint.OrderIndex >= 0)
                {
                    found = true;
                }
            });

        return found;
    }

    private static bool IsFleetAtJumpPoint(in FleetComponent fleet, in JumpPointComponent jumpPoint)
    {
        // Raw system ids are compared directly, so fleets in another system never count as
        // present.
        if (fleet.SystemEntityId != jumpPoint.SystemEntityId)
        {
            return false;
        }

        var dx = jumpPoint.X - fleet.X;
        var dy = jumpPoint.Y - fleet.Y;
        // Range is a Euclidean distance of at most 1.0, inclusive: dx = 0.6 and dy = 0.8 gives
        // exactly 1.0 and counts as arrived.
        return Math.Sqrt((dx * dx) + (dy * dy)) <= 1.0;
    }

    private static string ResolveEntityName(IWorld world, EntityId entityId, string fallback)
    {
        var entity = world.GetEntity(entityId);
        if (entity is not null && entity.Has<MetadataComponent>())
        {
            var name = entity.Get<MetadataComponent>().Name.ToString();
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }
        }

        return fallback;
    }

    private static EntityId NormalizeEntityId(EntityId entityId)
    {
        // Any valid id is rebuilt with 0 as its second constructor argument, so ids read from
        // different sources compare equal by raw id.
        return entityId == EntityId.Invalid ? EntityId.Invalid : new EntityId(entityId.Id, 0);
    }

    private static EntityId NormalizeEntityId(long rawEntityId)
    {
        // Raw ids of zero or below map to Invalid, which callers treat as an unresolved reference.
        return rawEntityId > 0 ? new EntityId(rawEntityId, 0) : EntityId.Invalid;
    }

    /// <summary>
    /// One fleet picked this tick: the fleet, its first waypoint's id, and the waypoint value read
    /// during collection, which the rejection path reads to find the jump point.
    /// </summary>
    private readonly record struct PendingStabilization(
        EntityId FleetId,
        EntityId WaypointId,
        FleetWaypoint Waypoint);
}

/*
 * Advances gravitational survey orders on each update. For each fleet whose active survey order
 * has the grav type, it adds points to a progress entity keyed by race and location, but only
 * while the fleet is within range of the location. When the points meet the requirement, the
 * location is marked done, counted in a per-race system state, and may chart jump points. Update
 * first builds per-tick snapshots (summed survey points and slowest ship speed per fleet, existing
 * progress and system-state entities, charted jump points); each ProcessSurveyOrder call reads and
 * extends them, so one fleet's result is visible to later fleets in the same tick. A finished
 * fleet then gets its next target from queued survey waypoints, or else from a standing order.
 */
namespace Torlavan4X.Core.Features.Survey.Systems
{
    using System;
    using System.Collections.Generic;
    using Torlavan4X.Core.Components;
    using Torlavan.Api;
    using Torlavan.Api.Modding;
    using Torlavan4X.Core.Features.EventLog.Components;
    using Torlavan4X.Core.Features.ClassDesign.Components;
    using Torlavan4X.Core.Features.Ship.Components;
    using Torlavan4X.Core.Features.Ship.Data;
    using Torlavan4X.Core.Features.Survey.Components;

    [ModSystem(SystemGroup.PostFrame)]
    [RunPhase(SystemRunPhase.Intelligence)]
    [RunOrder(11)]
    public sealed class GravSurveySystem : ISystem
    {
        /// <summary>
        /// Value of ActiveSurveyOrderComponent.SurveyType that marks an order as a grav survey. It
        /// is used both to filter collected orders and to stamp follow-up orders.
        /// </summary>
        private const byte GravSurveyType = 2;
        /// <summary>
        /// Reference survey speed. The settings' SurveySpeed is divided by this, so a setting of
        /// 100 gives the base rate and 200 doubles it. It is also written into newly created
        /// settings.
        /// </summary>
        private const double DefaultSurveySpeed = 100.0;
        /// <summary>
        /// A fleet gains points only while its straight-line distance to the location's X/Y is at
        /// most this value. Farther away, the order stays in place and nothing accrues.
        /// </summary>
        private const double LocationProximityKm = 500000.0;
        /// <summary>
        /// Slack added before comparing accumulated points to the requirement, so that
        /// floating-point sums that fall just short still complete.
        /// </summary>
        private const double CompletionTolerance = 0.000001;

        private readonly IEventBus? _eventBus;
        private readonly IGameLogger? _logger;

        /// <summary>
        /// Both dependencies are optional. Without an event bus, no completion or discovery events
        /// are published. Without a logger, the missing-capability warning is silently skipped.
        /// </summary>
        public GravSurveySystem(IEventBus? eventBus = null, IGameLogger? logger = null)
        {
            _eventBus = eventBus;
            _logger = logger;
        }

        /// <summary>
        /// Per-frame entry point. Every snapshot is built once here and then shared by all orders
        /// in this tick.
        /// </summary>
        public void Update(IWorld world, GameTime time)
        {
            // A zero or negative step adds no points and completes nothing, so the whole update is
            // skipped.
            if (time.DeltaTime <= 0)
            {
                return;
            }

            // This runs before the empty-order check, so the first update with a positive step
            // creates a settings entity if none exists, even when no fleet is surveying.
            var surveySpeed = ResolveSurveySpeed(world);
            var orders = CollectGravSurveyOrders(world);
            if (orders.Count == 0)
            {
                return;
            }

            // These lookups are built only when at least one grav order exists. ProcessSurveyOrder
            // and CompleteSurveyOrder mutate the progress, system-state and reveal snapshots as
            // they go.
            var fleetGravPoints = BuildFleetGravSurveyPoints(world);
            var fleetMaxSpeeds = BuildFleetMaximumSpeeds(world);
            var progressState = CollectProgressState(world);
            var systemStateCollection = CollectSystemState(world);
            var revealState = CollectJumpPointRevealState(world);

            foreach (var orderEntry in orders)
            {
                ProcessSurveyOrder(
                    world,
                    time,
                    surveySpeed,
                    orderEntry,
                    fleetGravPoints,
                    fleetMaxSpeeds,
                    progressState,
                    systemStateCollection,
                    revealState);
            }
        }

        /// <summary>
        /// Handles one fleet's order for this tick. It validates the fleet and target, accrues
        /// points while in range, and on completion updates progress and system state, publishes
        /// events, reveals jump points and chains the next order. Most failed checks simply return
        /// and leave the order in place. Only a missing or invalid target removes it.
        /// </summary>
        private void ProcessSurveyOrder(
            IWorld world,
            GameTime time,
            double surveySpeed,
            GravSurveyOrderEntry orderEntry,
            IReadOnlyDictionary<long, double> fleetGravPoints,
            IReadOnlyDictionary<long, int> fleetMaxSpeeds,
            ProgressState progressState,
            SystemStateCollection systemStateCollection,
            JumpPointRevealState revealState)
        {
            // The order list was collected before any processing, so this check confirms the fleet
            // still exists and still holds an order when its turn comes.
            var fleetEntity = world.GetEntity(orderEntry.FleetId);
            if (fleetEntity is null ||
                !fleetEntity.Has<ActiveSurveyOrderComponent>())
            {
                return;
            }

            // Target ids are rebuilt from the raw long. A value of zero or below becomes
            // EntityId.Invalid, which takes the removal branch below.
            var targetEntityId = NormalizeEntityId(orderEntry.Order.TargetEntityId);
            var locationEntity = world.GetEntity(targetEntityId);
            if (targetEntityId == EntityId.Invalid ||
                locationEntity is null ||
                !locationEntity.Has<SurveyLocationComponent>())
            {
                // A target that is gone or has no survey location can never complete, so the order
                // is dropped. No follow-up order is chained in this case.
                fleetEntity.Remove<ActiveSurveyOrderComponent>();
                return;
            }

            var raceId = NormalizeEntityId(orderEntry.Fleet.RaceEntityId);
            // The fleet keeps its order when it has no grav capability, so this warning repeats on
            // every update until the order or the fleet's ships change.
            if (!fleetGravPoints.TryGetValue(orderEntry.FleetId.Id, out var surveyPointsPerHour) ||
                surveyPointsPerHour <= 0)
            {
                _logger?.Warn("GravSurveySystem", $"Fleet {orderEntry.FleetId.Id} has an active grav survey order but no grav survey capability.");
                return;
            }

            var location = locationEntity.Get<SurveyLocationComponent>();
            // Uses the fleet position from the snapshot taken at collection time. Example: a fleet
            // 600,000 away gains nothing this tick, while one at 400,000 accrues.
            if (GetDistance(orderEntry.Fleet.X, orderEntry.Fleet.Y, location.X, location.Y) > LocationProximityKm)
            {
                return;
            }

            // Progress is shared per race and location, not per fleet. Two fleets of the same race
            // surveying one location add to the same total.
            var progressKey = new ProgressKey(raceId.Id, targetEntityId.Id);
            var progressEntity = GetOrCreateProgressEntity(world, progressState, progressKey);
            if (progressEntity is null)
            {
                return;
            }

            var systemId = NormalizeEntityId(location.SystemEntityId);
            var systemEntity = GetOrCreateSystemStateEntity(world, systemStateCollection, raceId, systemId);
            if (systemEntity is null)
            {
                return;
            }

            ref var progress = ref progressEntity.Get<GravSurveyProgressComponent>();
            // Another fleet, or an earlier tick, already finished this location. This fleet gains
            // nothing and moves straight on to its next target.
            if (progress.Completed)
            {
                CompleteSurveyOrder(world, fleetEntity, orderEntry, targetEntityId, raceId, location, fleetMaxSpeeds, progressState.CompletedLocations);
                return;
            }

            // An order created by CompleteSurveyOrder carries a precomputed requirement. An order
            // with zero or less falls back to the value derived from the system's star mass.
            var pointsRequired = orderEntry.Order.PointsRequired > 0
                ? orderEntry.Order.PointsRequired
                : CalculatePointsRequired(world, systemId);
            // Worked example: 20 points per hour, SurveySpeed 150 and a 1800-unit step give 20 ×
            // 1.5 × 1800 / 3600 = 15 points. A non-positive SurveySpeed yields zero or less and
            // returns below.
            var pointGain = surveyPointsPerHour * (surveySpeed / DefaultSurveySpeed) * time.DeltaTime / 3600.0;
            if (pointGain <= 0)
            {
                return;
            }

            progress.PointsAccumulated += pointGain;
            // Example: 399.9999995 accumulated against 400 required passes, because 399.9999995 +
            // 0.000001 ≥ 400.
            if (progress.PointsAccumulated + CompletionTolerance < pointsRequired)
            {
                return;
            }

            // Raises the stored total to at least the requirement, so a value accepted only
            // through the tolerance is stored as exactly 400 in the example above.
            progress.PointsAccumulated = Math.Max(progress.PointsAccumulated, pointsRequired);
            progress.Completed = true;
            // Adding the key here lets FindNextSurveyLocation skip this location for any fleet
            // processed later in the same tick.
            progressState.CompletedLocations.Add(progressKey);

            ref var systemState = ref systemEntity.Get<GravSurveySystemStateComponent>();
            // Incremented once per location, because later visits take the Completed branch above
            // and never reach this line.
            systemState.LocationsSurveyed++;

            PublishLocationCompletionEvent(time.TotalTime, orderEntry, raceId, systemId, location);
            // Runs after the location event so that a location's completion event comes before any
            // jump point discoveries it causes.
            RevealJumpPointsForLocation(world, time.TotalTime, orderEntry, raceId, systemId, targetEntityId, location, revealState);

            // The SurveyComplete flag makes the system event fire only once per race and system,
            // even if the count later rises further.
            if (!systemState.SurveyComplete &&
                systemState.LocationsSurveyed >= ResolveSurveyLocationCount(world, systemId))
            {
                systemState.SurveyComplete = true;
                PublishSystemCompletionEvent(world, time.TotalTime, orderEntry, raceId, systemId, location);
            }

            CompleteSurveyOrder(world, fleetEntity, orderEntry, targetEntityId, raceId, location, fleetMaxSpeeds, progressState.CompletedLocations);
        }

        /// <summary>
        /// Ends the fleet's current order and tries to give it another one. Queued survey waypoints
        /// take priority. Otherwise the lowest-indexed continuous grav standing order selects the
        /// nearest unfinished location in the fleet's current system. If neither yields a target,
        /// the fleet is left without an active survey order.
        /// </summary>
        private void CompleteSurveyOrder(
            IWorld world,
            IEntityRef fleetEntity,
            GravSurveyOrderEntry orderEntry,
            EntityId completedLocationId,
            EntityId raceId,
            SurveyLocationComponent completedLocation,
            IReadOnlyDictionary<long, int> fleetMaxSpeeds,
            ISet<ProgressKey> completedLocations)
        {
            fleetEntity.Remove<ActiveSurveyOrderComponent>();
            // Drops every waypoint aimed at the finished location before looking at the queue, so
            // that a stale waypoint for the same target cannot be activated next.
            SurveyWaypointQueueSupport.RemoveSurveyWaypointsForTarget(world, orderEntry.FleetId, completedLocationId);

            if (SurveyWaypointQueueSupport.TryActivateNextQueuedSurveyWaypoint(world, fleetEntity, orderEntry.FleetId, fleetMaxSpeeds))
            {
                return;
            }

            if (!TryResolveStandingSurveyOrder(world, orderEntry.FleetId, out var standingOrder))
            {
                return;
            }

            // The completed id is excluded explicitly, in addition to the completed set, because
            // the set holds only finished keys.
            var nextLocationId = FindNextSurveyLocation(
                world,
                orderEntry.Fleet,
                raceId,
                standingOrder,
                completedLocationId,
                completedLocations);

            if (nextLocationId == EntityId.Invalid)
            {
                return;
            }

            var nextLocationEntity = world.GetEntity(nextLocationId);
            if (nextLocationEntity is null || !nextLocationEntity.Has<SurveyLocationComponent>())
            {
                return;
            }

            var nextLocation = nextLocationEntity.Get<SurveyLocationComponent>();
            // The new waypoint is appended at the next free order index for this fleet, and its
            // position is the chosen location's X/Y.
            var nextIndex = SurveyWaypointQueueSupport.ResolveNextWaypointOrderIndex(world, orderEntry.FleetId);
            SurveyWaypointQueueSupport.CreateSurveyWaypoint(
                world,
                orderEntry.FleetId,
                nextIndex,
                nextLocationId,
                nextLocation.X,
                nextLocation.Y);

            // Replaces the order entirely. The requirement is computed now from the target's
            // system, so the next ProcessSurveyOrder call uses it directly.
            fleetEntity.Set(new ActiveSurveyOrderComponent
            {
                SurveyType = GravSurveyType,
                TargetEntityId = nextLocationId.Id,
                PointsRequired = CalculatePointsRequired(world, NormalizeEntityId(nextLocation.SystemEntityId)),
            });

            ref var fleet = ref fleetEntity.Get<FleetComponent>();
            // A fleet stopped at zero speed is restarted at the rounded speed of its slowest ship.
            // A fleet that is already moving keeps its current speed.
            if (fleet.Speed <= 0 &&
                fleetMaxSpeeds.TryGetValue(orderEntry.FleetId.Id, out var resumedSpeed) &&
                resumedSpeed > 0)
            {
                fleet.Speed = resumedSpeed;
            }
        }

        /// <summary>
        /// Charts jump points in the surveyed location's system for this race. A jump point is
        /// revealed by exactly one location: the one, among locations farther from the system
        /// centre than the jump point, that lies closest to it. Example: with the centre at (0,0)
        /// and a jump point at (300,0), a location at (200,0) is too far inside. A location at
        /// (400,0), 100 away, beats one at (0,500), about 583 away, so only surveying (400,0)
        /// reveals it.
        /// </summary>
        private void RevealJumpPointsForLocation(
            IWorld world,
            double timestamp,
            GravSurveyOrderEntry orderEntry,
            EntityId raceId,
            EntityId systemId,
            EntityId surveyedLocationId,
            SurveyLocationComponent surveyedLocation,
            JumpPointRevealState revealState)
        {
            var systemEntity = world.GetEntity(systemId);
            // Without a PositionComponent on the system entity there is no centre to measure radii
            // from, so nothing is revealed.
            if (systemEntity is null || !TryResolveTargetPosition(systemEntity, out var systemX, out var systemY))
            {
                return;
            }

            var locationX = surveyedLocation.X;
            var locationY = surveyedLocation.Y;
            // Shifted up by one here and shifted back in PublishJumpPointDiscoveryEvent, so the
            // message receives the location's own LocationIndex.
            var locationIndex = surveyedLocation.LocationIndex + 1;
            var surveyedLocationRadius = GetDistance(locationX, locationY, systemX, systemY);
            var revealsToCreate = new List<PendingJumpPointReveal>();

            world.ForEach(
                (EntityId jumpPointId, ref JumpPointComponent jumpPoint) =>
                {
                    if (jumpPoint.SystemEntityId != systemId.Id)
                    {
                        return;
                    }

                    var normalizedJumpPointId = NormalizeEntityId(jumpPointId);
                    var key = new JumpPointRevealKey(raceId.Id, normalizedJumpPointId.Id);
                    // Skips jump points this race already has charted or explored, including any
                    // revealed earlier in this tick by another fleet.
                    if (revealState.RevealedJumpPoints.Contains(key))
                    {
                        return;
                    }

                    var jumpPointRadius = GetDistance(jumpPoint.X, jumpPoint.Y, systemX, systemY);
                    // The surveyed location must lie strictly farther from the centre than the
                    // jump point. A location at the same radius does not qualify.
                    if (surveyedLocationRadius <= jumpPointRadius)
                    {
                        return;
                    }

                    var closestLocationId = FindClosestFartherLocation(
                        world,
                        systemId,
                        systemX,
                        systemY,
                        jumpPoint,
                        jumpPointRadius);
                    // If there is no qualifying location at all, the result is Invalid and never
                    // equals a real location id, so nothing is revealed.
                    if (closestLocationId != surveyedLocationId)
                    {
                        return;
                    }

                    revealsToCreate.Add(new PendingJumpPointReveal(key, jumpPoint));
                });

            // Entities are created only after ForEach returns, so the iteration over jump points
            // never adds entities.
            for (var i = 0; i < revealsToCreate.Count; i++)
            {
                var reveal = revealsToCreate[i];
                var surveyStateEntity = world.CreateEntity();
                // Each reveal is a new entity marked charted but not explored.
                // CollectJumpPointRevealState reads these on later ticks.
                surveyStateEntity.Set(new JumpPointSurveyState
                {
                    FactionEntityId = reveal.Key.FactionId,
                    JumpPointEntityId = reveal.Key.JumpPointId,
                    Charted = true,
                    Explored = false,
                });

                // The snapshot is updated together with the entity, so later orders in this tick
                // see the jump point as already revealed.
                revealState.RevealedJumpPoints.Add(reveal.Key);
                PublishJumpPointDiscoveryEvent(
                    world,
                    timestamp,
                    orderEntry,
                    raceId,
                    systemId,
                    reveal.JumpPoint,
                    locationIndex);
            }
        }

        /// <summary>
        /// Announces that one location is finished. The population id is filled with the location's
        /// system id, and the toast action embeds the location coordinates to two decimals with
        /// invariant formatting.
        /// </summary>
        private void PublishLocationCompletionEvent(
            double timestamp,
            GravSurveyOrderEntry orderEntry,
            EntityId raceId,
            EntityId systemId,
            SurveyLocationComponent location)
        {
            if (_eventBus is null)
            {
                return;
            }

            _eventBus.Publish(new GameEventOccurred
            {
                EventTypeId = 105,
                Message = SurveyEventTypes.BuildGravSurveyLocationCompletionMessage(location.LocationIndex),
                RaceId = raceId,
                SystemId = systemId,
                PopulationId = NormalizeEntityId(location.SystemEntityId),
                CommanderId = EntityId.Invalid,
                FleetId = orderEntry.FleetId,
                Category = EventCategory.System,
                X = location.X,
                Y = location.Y,
                Timestamp = timestamp,
                ToastAction = FormattableString.Invariant($"core.goto_system:x:{location.X:F2}:y:{location.Y:F2}"),
                Persistent = false,
                NotificationLevel = "toast_if_paused",
                EventDescription = "Gravitational Survey Location Complete",
                DefaultBgColor = "#12202b",
                DefaultFgColor = "#8ed0ff",
            });
        }

        /// <summary>
        /// Announces a newly charted jump point, positioned at the jump point itself. The system
        /// name comes from metadata, or falls back to the system id.
        /// </summary>
        private void PublishJumpPointDiscoveryEvent(
            IWorld world,
            double timestamp,
            GravSurveyOrderEntry orderEntry,
            EntityId raceId,
            EntityId systemId,
            JumpPointComponent jumpPoint,
            int locationIndex)
        {
            if (_eventBus is null)
            {
                return;
            }

            var systemName = ResolveEntityName(systemId, world);
            _eventBus.Publish(new GameEventOccurred
            {
                EventTypeId = 106,
                Message = SurveyEventTypes.BuildJumpPointDiscoveryMessage(locationIndex - 1, systemName),
                RaceId = raceId,
                SystemId = systemId,
                PopulationId = EntityId.Invalid,
                CommanderId = EntityId.Invalid,
                FleetId = orderEntry.FleetId,
                Category = EventCategory.JumpPoint,
                X = jumpPoint.X,
                Y = jumpPoint.Y,
                Timestamp = timestamp,
                ToastAction = FormattableString.Invariant($"core.goto_system:x:{jumpPoint.X:F2}:y:{jumpPoint.Y:F2}"),
                Persistent = false,
                NotificationLevel = "toast",
                EventDescription = "Jump Point Discovered",
                DefaultBgColor = "#1a0f2e",
                DefaultFgColor = "#b78cff",
            });
        }

        /// <summary>
        /// Announces that every survey location in the system has been completed for this race,
        /// positioned at the location that finished it.
        /// </summary>
        private void PublishSystemCompletionEvent(
            IWorld world,
            double timestamp,
            GravSurveyOrderEntry orderEntry,
            EntityId raceId,
            EntityId systemId,
            SurveyLocationComponent location)
        {
            if (_eventBus is null)
            {
                return;
            }

            var systemName = ResolveEntityName(systemId, world);
            _eventBus.Publish(new GameEventOccurred
            {
                EventTypeId = 107,
                Message = SurveyEventTypes.BuildSystemGravSurveyCompletionMessage(systemName),
                RaceId = raceId,
                SystemId = systemId,
                PopulationId = EntityId.Invalid,
                CommanderId = EntityId.Invalid,
                FleetId = orderEntry.FleetId,
                Category = EventCategory.System,
                X = location.X,
                Y = location.Y,
                Timestamp = timestamp,
                ToastAction = FormattableString.Invariant($"core.goto_system:x:{location.X:F2}:y:{location.Y:F2}"),
                Persistent = false,
                NotificationLevel = "toast_success",
                EventDescription = "System Gravitational Survey Complete",
                DefaultBgColor = "#0f2018",
                DefaultFgColor = "#54b27f",
            });
        }

        /// <summary>
        /// Gathers every fleet that has an active order of the grav type, with the fleet id
        /// normalized.
        /// </summary>
        private static List<GravSurveyOrderEntry> CollectGravSurveyOrders(IWorld world)
        {
            var orders = new List<GravSurveyOrderEntry>();
            world.ForEach((EntityId fleetId, ref FleetComponent fleet) =>
            {
                var fleetEntity = world.GetEntity(fleetId);
                if (fleetEntity is null || !fleetEntity.Has<ActiveSurveyOrderComponent>())
                {
                    return;
                }

                var order = fleetEntity.Get<ActiveSurveyOrderComponent>();
                if (order.SurveyType != GravSurveyType)
                {
                    return;
                }

                orders.Add(new GravSurveyOrderEntry(NormalizeEntityId(fleetId), fleet, order));
            });
            return orders;
        }

        /// <summary>
        /// Sums the class GravSurveyPoints over every ship that references a fleet. Example: ships
        /// of 10 and 15 points in one fleet give 25. Ships whose class is missing or has no points
        /// add nothing, so a fleet made only of such ships has no entry.
        /// </summary>
        private static Dictionary<long, double> BuildFleetGravSurveyPoints(IWorld world)
        {
            var pointsByFleet = new Dictionary<long, double>();
            world.ForEach((EntityId _, ref ShipFleetRef fleetRef, ref ShipClassRef shipClassRef) =>
            {
                var classEntity = world.GetEntity(NormalizeEntityId(shipClassRef.ClassEntityId));
                if (classEntity is null || !classEntity.Has<ShipClassStats>())
                {
                    return;
                }

                var surveyPoints = classEntity.Get<ShipClassStats>().GravSurveyPoints;
                if (surveyPoints <= 0)
                {
                    return;
                }

                pointsByFleet[fleetRef.FleetEntityId] = pointsByFleet.TryGetValue(fleetRef.FleetEntityId, out var existing)
                    ? existing + surveyPoints
                    : surveyPoints;
            });
            return pointsByFleet;
        }

        /// <summary>
        /// Takes each fleet's slowest positive class speed and rounds it away from zero, with a
        /// floor of 1. Example: speeds 1250.4 and 980.5 give 981. A single ship at 0.3 gives 1.
        /// </summary>
        private static Dictionary<long, int> BuildFleetMaximumSpeeds(IWorld world)
        {
            var speedByFleet = new Dictionary<long, double>();
            world.ForEach((EntityId _, ref ShipFleetRef fleetRef, ref ShipClassRef shipClassRef) =>
            {
                var classEntity = world.GetEntity(NormalizeEntityId(shipClassRef.ClassEntityId));
                if (classEntity is null || !classEntity.Has<ShipClassStats>())
                {
                    return;
                }

                var speed = classEntity.Get<ShipClassStats>().Speed;
                if (speed <= 0)
                {
                    return;
                }

                if (!speedByFleet.TryGetValue(fleetRef.FleetEntityId, out var existing) || speed < existing)
                {
                    speedByFleet[fleetRef.FleetEntityId] = speed;
                }
            });

            var result = new Dictionary<long, int>(speedByFleet.Count);
            foreach (var kvp in speedByFleet)
            {
                result[kvp.Key] = Math.Max(1, (int)Math.Round(kvp.Value, MidpointRounding.AwayFromZero));
            }

            return result;
        }

        /// <summary>
        /// Maps each race and location pair to its progress entity and records which pairs are
        /// completed. If two entities share a key, the last one visited wins the map entry.
        /// </summary>
        private static ProgressState CollectProgressState(IWorld world)
        {
            var entities = new Dictionary<ProgressKey, EntityId>();
            var completedLocations = new HashSet<ProgressKey>();

            world.ForEach((EntityId progressId, ref GravSurveyProgressComponent progress) =>
            {
                var key = new ProgressKey(progress.FactionEntityId, progress.LocationEntityId);
                entities[key] = NormalizeEntityId(progressId);
                if (progress.Completed)
                {
                    completedLocations.Add(key);
                }
            });

            return new ProgressState(entities, completedLocations);
        }

        /// <summary>
        /// Indexes existing per-race system-state entities by race and system. As above, duplicates
        /// resolve to the last one visited.
        /// </summary>
        private static SystemStateCollection CollectSystemState(IWorld world)
        {
            var entities = new Dictionary<SystemStateKey, EntityId>();
            world.ForEach((EntityId stateId, ref GravSurveySystemStateComponent state) =>
            {
                entities[new SystemStateKey(state.FactionEntityId, state.SystemEntityId)] = NormalizeEntityId(stateId);
            });

            return new SystemStateCollection(entities);
        }

        /// <summary>
        /// Entries that are neither charted nor explored are ignored, so such jump points can still
        /// be revealed again.
        /// </summary>
        private static JumpPointRevealState CollectJumpPointRevealState(IWorld world)
        {
            var revealed = new HashSet<JumpPointRevealKey>();
            world.ForEach((EntityId _, ref JumpPointSurveyState reveal) =>
            {
                if (!reveal.Charted && !reveal.Explored)
                {
                    return;
                }

                revealed.Add(new JumpPointRevealKey(reveal.FactionEntityId, reveal.JumpPointEntityId));
            });

            return new JumpPointRevealState(revealed);
        }

        /// <summary>
        /// Returns the known progress entity, or creates a zeroed one and registers it in the
        /// snapshot, so later orders for the same key this tick reuse it. This can return null only
        /// when the stored id no longer resolves.
        /// </summary>
        private static IEntityRef? GetOrCreateProgressEntity(IWorld world, ProgressState progressState, ProgressKey key)
        {
            if (progressState.Entities.TryGetValue(key, out var progressId))
            {
                return world.GetEntity(progressId);
            }

            var progressEntity = world.CreateEntity();
            progressEntity.Set(new GravSurveyProgressComponent
            {
                FactionEntityId = key.FactionId,
                LocationEntityId = key.TargetId,
                PointsAccumulated = 0,
                Completed = false,
            });
            progressState.Entities[key] = NormalizeEntityId(progressEntity.Id);
            return progressEntity;
        }

        /// <summary>
        /// Same get-or-create pattern for the race and system counter. Registering the new entity
        /// keeps one state per pair within a tick.
        /// </summary>
        private static IEntityRef? GetOrCreateSystemStateEntity(IWorld world, SystemStateCollection stateCollection, EntityId raceId, EntityId systemId)
        {
            var key = new SystemStateKey(raceId.Id, systemId.Id);
            if (stateCollection.Entities.TryGetValue(key, out var stateId))
            {
                return world.GetEntity(stateId);
            }

            var stateEntity = world.CreateEntity();
            stateEntity.Set(new GravSurveySystemStateComponent
            {
                FactionEntityId = raceId.Id,
                SystemEntityId = systemId.Id,
                LocationsSurveyed = 0,
                SurveyComplete = false,
            });
            stateCollection.Entities[key] = NormalizeEntityId(stateEntity.Id);
            return stateEntity;
        }

        /// <summary>
        /// Chooses, among this fleet's standing orders that count as continuous grav surveying, the
        /// one with the lowest OrderIndex. It returns false when the fleet has none.
        /// </summary>
        private static bool TryResolveStandingSurveyOrder(IWorld world, EntityId fleetId, out AuroraStandingOrder standingOrder)
        {
            var bestOrderIndex = int.MaxValue;
            var resolvedOrder = AuroraStandingOrder.NoOrder;

            world.ForEach((EntityId _, ref FleetStandingOrder order) =>
            {
                if (order.FleetEntityId != fleetId.Id)
                {
                    return;
                }

                var orderType = (AuroraStandingOrder)order.StandingOrderType;
                if (!IsContinuousGravStandingOrder(orderType))
                {
                    return;
                }

                // The comparison is strict, so when two orders share an index, the first one
                // visited is kept.
                if (order.OrderIndex >= bestOrderIndex)
                {
                    return;
                }

                bestOrderIndex = order.OrderIndex;
                resolvedOrder = orderType;
            });

            standingOrder = resolvedOrder;
            return standingOrder != AuroraStandingOrder.NoOrder;
        }

        /// <summary>
        /// Returns the nearest survey location in the fleet's current system that this race has not
        /// completed, excluding the location just finished. It returns Invalid when none remain.
        /// Distances use the fleet position from the start of the tick, and ties keep the first
        /// location visited.
        /// </summary>
        private static EntityId FindNextSurveyLocation(
            IWorld world,
            in FleetComponent fleet,
            EntityId raceId,
            AuroraStandingOrder standingOrder,
            EntityId completedLocationId,
            ISet<ProgressKey> completedLocations)
        {
            var bestLocationId = EntityId.Invalid;
            var bestDistanceSquared = double.MaxValue;
            var fleetX = fleet.X;
            var fleetY = fleet.Y;
            var fleetSystemId = NormalizeEntityId(fleet.SystemEntityId);

            world.ForEach((EntityId locationId, ref SurveyLocationComponent location) =>
            {
                if (!MatchesStandingOrder(standingOrder))
                {
                    return;
                }

                var normalizedLocationId = NormalizeEntityId(locationId);
                if (normalizedLocationId == completedLocationId)
                {
                    return;
                }

                if (NormalizeEntityId(location.SystemEntityId) != fleetSystemId)
                {
                    return;
                }

                var progressKey = new ProgressKey(raceId.Id, normalizedLocationId.Id);
                if (completedLocations.Contains(progressKey))
                {
                    return;
                }

                // Squared distances give the same ordering as real distances without the square
                // root.
                var distanceSquared = GetDistanceSquared(fleetX, fleetY, location.X, location.Y);
                if (distanceSquared >= bestDistanceSquared)
                {
                    return;
                }

                bestDistanceSquared = distanceSquared;
                bestLocationId = normalizedLocationId;
            });

            return bestLocationId;
        }

        /// <summary>
        /// Among locations in the system that are strictly farther from the centre than the jump
        /// point, returns the one closest to the jump point. It returns Invalid if no location is
        /// that far out.
        /// </summary>
        private static EntityId FindClosestFartherLocation(
            IWorld world,
            EntityId systemId,
            double systemX,
            double systemY,
            JumpPointComponent jumpPoint,
            double jumpPointRadius)
        {
            var closestLocationId = EntityId.Invalid;
            var closestDistanceSquared = double.MaxValue;

            world.ForEach((EntityId locationId, ref SurveyLocationComponent location) =>
            {
                if (location.SystemEntityId != systemId.Id)
                {
                    return;
                }

                var locationDistanceFromSystem = GetDistance(location.X, location.Y, systemX, systemY);
                if (locationDistanceFromSystem <= jumpPointRadius)
                {
                    return;
                }

                var distanceSquared = GetDistanceSquared(location.X, location.Y, jumpPoint.X, jumpPoint.Y);
                if (distanceSquared >= closestDistanceSquared)
                {
                    return;
                }

                closestDistanceSquared = distanceSquared;
                closestLocationId = NormalizeEntityId(locationId);
            });

            return closestLocationId;
        }

        private static bool MatchesStandingOrder(AuroraStandingOrder standingOrder)
        {
            return standingOrder == AuroraStandingOrder.SurveyNearestSurveyLocation;
        }

        private static bool IsContinuousGravStandingOrder(AuroraStandingOrder standingOrder)
        {
            return standingOrder == AuroraStandingOrder.SurveyNearestSurveyLocation;
        }

        /// <summary>
        /// Counts the survey locations in the system, with a minimum of 1, so a system with no
        /// locations needs a single completed location to count as fully surveyed.
        /// </summary>
        private static int ResolveSurveyLocationCount(IWorld world, EntityId systemId)
        {
            var count = 0;
            world.ForEach((EntityId _, ref SurveyLocationComponent location) =>
            {
                if (location.SystemEntityId == systemId.Id)
                {
                    count++;
                }
            });

            return Math.Max(1, count);
        }

        /// <summary>
        /// Example: a mass-function value of 1.23 gives truncate(492.0) = 492 points. A value of
        /// 0.001 truncates to 0 and is raised to 1. A system entity that is missing or has no
        /// celestial body gets 400.
        /// </summary>
        private static double CalculatePointsRequired(IWorld world, EntityId systemId)
        {
            var systemEntity = world.GetEntity(systemId);
            if (systemEntity is null || !systemEntity.Has<CelestialBodyComponent>())
            {
                return 400;
            }

            var normalizedMass = SurveyLocationGenerationSystem.NormalizeStarMass(systemEntity.Get<CelestialBodyComponent>().Mass);
            var massFunction = SurveyLocationGenerationSystem.MassFunction(normalizedMass);
            return Math.Max(1, Math.Truncate(massFunction * 400.0));
        }

        /// <summary>
        /// Uses the first settings component visited. If none exists, it creates one from the
        /// default settings with SurveySpeed set to 100, so later calls find it.
        /// </summary>
        private static double ResolveSurveySpeed(IWorld world)
        {
            GameSettingsComponent? settings = null;
            world.ForEach((EntityId _, ref GameSettingsComponent candidate) =>
            {
                if (settings is null)
                {
                    settings = candidate;
                }
            });

            if (settings is not null)
            {
                return settings.Value.SurveySpeed;
            }

            var entity = world.CreateEntity();
            var defaults = GameSettingsComponent.AuroraDefaults;
            defaults.SurveySpeed = DefaultSurveySpeed;
            entity.Set(defaults);
            return DefaultSurveySpeed;
        }

        private static bool TryResolveTargetPosition(IEntityRef entity, out double x, out double y)
        {
            if (entity.Has<PositionComponent>())
            {
                var position = entity.Get<PositionComponent>();
                x = position.X;
                y = position.Y;
                return true;
            }

            x = 0;
            y = 0;
            return false;
        }

        /// <summary>
        /// Falls back to "System" followed by the numeric id when there is no metadata or the name
        /// is blank.
        /// </summary>
        private static string ResolveEntityName(EntityId entityId, IWorld world)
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

            return $"System {entityId.Id}";
        }

        private static double GetDistance(double sourceX, double sourceY, double targetX, double targetY)
        {
            return Math.Sqrt(GetDistanceSquared(sourceX, sourceY, targetX, targetY));
        }

        private static double GetDistanceSquared(double sourceX, double sourceY, double targetX, double targetY)
        {
            var dx = targetX - sourceX;
            var dy = targetY - sourceY;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Rebuilds the id with only its numeric part and 0 as the second constructor argument, so
        /// ids from different sources compare equal in the dictionaries and sets above.
        /// </summary>
        private static EntityId NormalizeEntityId(EntityId entityId)
        {
            return entityId == EntityId.Invalid ? EntityId.Invalid : new EntityId(entityId.Id, 0);
        }

        /// <summary>
        /// Raw ids of zero or below map to Invalid.
        /// </summary>
        private static EntityId NormalizeEntityId(long rawEntityId)
        {
            return rawEntityId > 0 ? new EntityId(rawEntityId, 0) : EntityId.Invalid;
        }

        /// <summary>
        /// Per-order snapshot of the fleet id, fleet component and order, as read when orders were
        /// collected.
        /// </summary>
        private readonly record struct GravSurveyOrderEntry(
            EntityId FleetId,
            FleetComponent Fleet,
            ActiveSurveyOrderComponent Order);

        private readonly record struct ProgressKey(long FactionId, long TargetId);

        private readonly record struct SystemStateKey(long FactionId, long SystemId);

        private readonly record struct JumpPointRevealKey(long FactionId, long JumpPointId);

        /// <summary>
        /// Per-tick progress snapshot. The Entities map grows as progress entities are created, and
        /// CompletedLocations grows as locations finish. Both are shared across all orders in one
        /// Update.
        /// </summary>
        private sealed class ProgressState
        {
            public ProgressState(Dictionary<ProgressKey, EntityId> entities, HashSet<ProgressKey> completedLocations)
            {
                Entities = entities;
                CompletedLocations = completedLocations;
            }

            public Dictionary<ProgressKey, EntityId> Entities { get; }

            public HashSet<ProgressKey> CompletedLocations { get; }
        }

        private sealed class SystemStateCollection
        {
            public SystemStateCollection(Dictionary<SystemStateKey, EntityId> entities)
            {
                Entities = entities;
            }

            public Dictionary<SystemStateKey, EntityId> Entities { get; }
        }

        /// <summary>
        /// Per-tick set of jump points that each race has charted or explored. It grows as reveals
        /// are created.
        /// </summary>
        private sealed class JumpPointRevealState
        {
            public JumpPointRevealState(HashSet<JumpPointRevealKey> revealedJumpPoints)
            {
                RevealedJumpPoints = revealedJumpPoints;
            }

            public HashSet<JumpPointRevealKey> RevealedJumpPoints { get; }
        }

        /// <summary>
        /// Reveal found during the jump point scan and applied once the scan has finished.
        /// </summary>
        private readonly record struct PendingJumpPointReveal(
            JumpPointRevealKey Key,
            JumpPointComponent JumpPoint);
    }
}

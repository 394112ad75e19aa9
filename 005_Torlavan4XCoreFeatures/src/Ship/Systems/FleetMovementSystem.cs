/*
 * Advances fleets along their queued waypoints each movement step and carries out the orders
 * attached to a waypoint when the fleet gets there. Update walks the fleets once, spending each
 * fleet's share of the step on order delays, cargo delays and one or more legs toward the
 * lowest-ordered waypoint. A waypoint's target can be a fixed point, a body's current position, or
 * a chased entity's position or intercept point. Cargo transfers and fleet join or split orders
 * are only queued during that walk and run after it, because they change cargo and fleets. A last
 * pass snaps fleets held at a body or carrier to that entity's position.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Colony;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Ruins.Components;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.AutoPause;

namespace Torlavan4X.Core.Features.Ship.Systems
{
    [Torlavan.Api.Modding.ModSystem(Torlavan.Api.Modding.SystemGroup.Core)]
    [RunPhase(SystemRunPhase.Movement)]
    [RunOrder(0)]
    [MaxStepDt(3600.0)]
    public sealed class FleetMovementSystem : ISystem
    {
        /// <summary>
        /// Distance under which a fleet counts as already at its target. ResolveHeadingVelocity and
        /// ComputeInterceptPoint compare it against a squared length, so there it stands for a
        /// distance of 0.001.
        /// </summary>
        private const double PositionEpsilon = 0.000001;
        /// <summary>
        /// Event type ids passed to PublishDiscoveryEvent, once for each race, for the first ruin
        /// find and the first construct find on a body.
        /// </summary>
        private const int RuinsLocatedEventTypeId = 44;
        private const int AncientConstructEventTypeId = 260;
        /// <summary>
        /// May be null. Every publishing method then returns early or publishes nothing, and
        /// ExecuteInstantWaypointActions returns before it reads any action, so tractor and fleet
        /// reorganization orders are not queued either.
        /// </summary>
        private readonly IEventBus? _eventBus;

        /// <summary>
        /// Result of ResolveWaypointTarget. Skip means the waypoint's body no longer exists or lies
        /// outside the fleet's system, and the caller discards the waypoint.
        /// </summary>
        private enum WaypointTargetStatus
        {
            Resolved,
            Skip
        }

        /// <summary>
        /// Reused buffer for DestroyWaypointWithActions. Action ids are gathered during the ForEach
        /// and destroyed only after it ends, so the iteration never removes entities.
        /// </summary>
        private readonly List<EntityId> _actionIdsToDestroy = new();
        /// <summary>
        /// Filled by TryExecuteColonyWaypointAction while fleets are iterated. It is cleared at the
        /// start of each Update and drained after the fleet loop, so a transfer runs in the same
        /// update that queued it.
        /// </summary>
        private readonly List<PendingCargoTransfer> _pendingCargoTransfers = new();
        /// <summary>
        /// Join/Absorb (120, 123) and divide/detach (121, 128, 131, 132) orders queued while fleets
        /// are iterated, with the waypoint's target fleet. They make or remove fleets, so they run
        /// only after the fleet loop, as the cargo transfers do.
        /// </summary>
        private readonly List<(EntityId FleetId, int ActionType, long TargetFleetId)> _pendingFleetReorganizations = new();
        /// <summary>The game time of the current update, which dates the order events it reports.</summary>
        private double _updateTotalTime;

        /// <summary>
        /// The bus is optional. Without it the movement still happens, but no events are published.
        /// </summary>
        public FleetMovementSystem(IEventBus? eventBus = null)
        {
            _eventBus = eventBus;
        }

        public void Update(IWorld world, GameTime time)
        {
            // A zero or negative step does nothing at all, not even the closing carrier snap.
            if (time.DeltaTime <= 0.0)
            {
                return;
            }

            // Both queues are cleared here rather than after draining them, so each Update starts
            // with empty queues.
            _pendingCargoTransfers.Clear();
            _pendingFleetReorganizations.Clear();
            // Stored so the helpers that have no time parameter can stamp their events with this
            // update's time.
            _updateTotalTime = time.TotalTime;
            // The fleet component is passed by ref, so every assignment to fleet.X, fleet.Speed or
            // fleet.OrbitBodyId writes straight into the stored component.
            world.ForEach((EntityId fleetId, ref FleetComponent fleet) =>
            {
                // A fleet with no speed or no positive system id does not move this step. Only a
                // stopped fleet that is in a system gets its current waypoint's delays counted
                // down.
                if (fleet.Speed <= 0 || fleet.SystemEntityId <= 0)
                {
                    // Early arrival: stationary fleet within DeltaTime can complete a pending cargo action.
                    if (fleet.Speed <= 0 && fleet.SystemEntityId > 0 && time.DeltaTime > 0.0)
                    {
                        // Only the current waypoint's delays count down here. The fleet stays put,
                        // and any time left after a delay ends is not spent on travel.
                        if (TryFindCurrentWaypoint(world, fleetId, out EntityId wpId, out FleetWaypoint wp))
                        {
                            IEntityRef? wpEntity = world.GetEntity(wpId);
                            // A cargo delay takes priority over an order delay on the same
                            // waypoint. For example, with DelayRemaining 50 and DeltaTime 3600 the
                            // delay ends in this step; with DelayRemaining 5000 it drops to 1400.
                            if (wpEntity is not null && wpEntity.Has<CargoDelayState>())
                            {
                                ref CargoDelayState delayState = ref wpEntity.Get<CargoDelayState>();
                                if (delayState.DelayRemaining <= time.DeltaTime)
                                {
                                    // The delay component is removed before the colony action
                                    // runs, so the action is not held up a second time.
                                    wpEntity.Remove<CargoDelayState>();
                                    // The action has been carried out. Unless the action already
                                    // consumed or kept the waypoint, the waypoint goes, and the
                                    // remaining indices are packed back to 0..n-1 before speed is
                                    // restored.
                                    if (!TryExecuteColonyWaypointAction(world, time.TotalTime, fleetId, ref fleet, wpId, in wp))
                                    {
                                        // Only when TryExecuteColonyWaypointAction did nothing.
                                        // When it returns true, it has either removed the waypoint
                                        // itself or deliberately kept it because a mineral
                                        // threshold was not met.
                                        DestroyWaypointWithActions(world, wpId);
                                        NormalizeFleetWaypointOrderIndices(world, fleetId);
                                    }
                                    // Giving the fleet speed again sends it into the moving branch
                                    // on the next step, where its next waypoint is picked up.
                                    RestoreSpeedIfStoppedWithWaypoints(world, fleetId, ref fleet);
                                }
                                else
                                {
                                    delayState.DelayRemaining -= time.DeltaTime;
                                }
                            }
                            else if (wpEntity is not null && wp.OrderDelayRemaining > 0)
                            {
                                ref FleetWaypoint wpRef = ref wpEntity.Get<FleetWaypoint>();
                                if (wp.OrderDelayRemaining <= time.DeltaTime)
                                {
                                    // Set to exactly 0 so that no negative remainder is left on
                                    // the waypoint.
                                    wpRef.OrderDelayRemaining = 0;
                                    RestoreSpeedIfStoppedWithWaypoints(world, fleetId, ref fleet);
                                }
                                else
                                {
                                    wpRef.OrderDelayRemaining -= time.DeltaTime;
                                }
                            }
                        }
                    }

                    // This covers stationary fleets that have queued waypoints but no pending
                    // wait, so they start moving again. A fleet under an active survey order keeps
                    // its stopped speed here too, until the survey system sends it on.
                    if (fleet.Speed <= 0 && fleet.SystemEntityId > 0 && world.GetEntity(fleetId)?.Has<ActiveSurveyOrderComponent>() != true)
                    {
                        RestoreSpeedIfStoppedWithWaypoints(world, fleetId, ref fleet);
                    }
                    // Stopped fleets leave here, so they never touch LastMoveTime, the
                    // PositionComponent or the ship distance totals in this step.
                    return;
                }

                IEntityRef? fleetEntity = world.GetEntity(fleetId);
                if (fleetEntity is null)
                {
                    return;
                }

                // The step's time is a budget spent leg by leg. For example, at speed 100 with
                // DeltaTime 10, a waypoint 300 away uses 3 units, and the 7 left carry the fleet
                // 500 to the next waypoint with 2 still unspent.
                double time_remaining = time.DeltaTime;
                bool posChanged = false;
                // Marks a cargo delay that finished earlier in this same pass, so that
                // InitiateCargoDelay does not start a second delay when the fleet arrives. It is
                // reset at the top of each pass.
                bool cargoDelayCompleted = false;
                double distanceMoved = 0.0;

                while (time_remaining > 0.0)
                {
                    cargoDelayCompleted = false;
                    // With no waypoint left, the loop ends and any remaining time is dropped.
                    if (!TryFindCurrentWaypoint(world, fleetId, out EntityId waypointId, out FleetWaypoint waypoint))
                    {
                        break;
                    }

                    // Follow intercept: if this waypoint targets a moving entity, redirect to intercept its path.
                    if (waypoint.FollowTargetEntityId != 0)
                    {
                        // The raw follow id is rebuilt with NormalizeEntityId, so the lookup uses
                        // only its Id value.
                        EntityId targetEntityId = NormalizeEntityId(new EntityId(waypoint.FollowTargetEntityId, 0));
                        IEntityRef? targetEntity = world.GetEntity(targetEntityId);
                        // The chased entity is gone, so its waypoint is dropped and the indices
                        // are repacked. Either way the loop stops for this step: a remaining
                        // waypoint is taken up on the next step, and with none left the fleet
                        // halts.
                        if (targetEntity is null)
                        {
                            DestroyWaypointWithActions(world, waypointId);
                            NormalizeFleetWaypointOrderIndices(world, fleetId);
                            if (WaypointActionQueries.HasWaypoint(world, fleetId))
                            {
                                break;
                            }
                            fleet.Speed = 0;
                            break;
                        }

                        // If the target is neither a fleet nor a sensor contact, the waypoint's
                        // stored point is used with zero velocity, so interception aims straight
                        // at that point.
                        double tgtX = waypoint.X;
                        double tgtY = waypoint.Y;
                        double tgtVelX = 0.0;
                        double tgtVelY = 0.0;
                        if (targetEntity.Has<FleetComponent>())
                        {
                            FleetComponent tgtFleet = targetEntity.Get<FleetComponent>();
                            tgtX = tgtFleet.X;
                            tgtY = tgtFleet.Y;
                            // A fleet target's velocity is estimated from its last leg, which runs
                            // from LastMoveX/Y to its current X/Y, scaled to its speed.
                            ResolveHeadingVelocity(tgtFleet.X, tgtFleet.Y, tgtFleet.LastMoveX, tgtFleet.LastMoveY, tgtFleet.Speed, out tgtVelX, out tgtVelY);
                        }
                        else if (targetEntity.Has<SensorContact>())
                        {
                            var contact = targetEntity.Get<SensorContact>();
                            tgtX = contact.PositionX;
                            tgtY = contact.PositionY;
                            // A sensor contact's velocity is estimated from its previous and
                            // current reported positions.
                            ResolveHeadingVelocity(contact.PositionX, contact.PositionY, contact.PreviousPositionX, contact.PreviousPositionY, contact.Speed, out tgtVelX, out tgtVelY);
                        }

                        // Apply intercept logic if flag is set
                        double waypointX = tgtX;
                        double waypointY = tgtY;
                        // Without an intercept action, the fleet aims at the target's current
                        // position and so trails behind a moving target.
                        if (WaypointActionQueries.HasInterceptAction(world, waypointId))
                        {
                            // The pursuer's speed for the intercept is the same effective speed
                            // used for the leg below, so the aim point matches how far the fleet
                            // will actually travel.
                            double pursuerSpeed = ResolveEffectiveSpeed(world, fleetEntity, in fleet);
                            ComputeInterceptPoint(fleet.X, fleet.Y, pursuerSpeed, tgtX, tgtY, tgtVelX, tgtVelY, out waypointX, out waypointY);
                        }

                        // Update the waypoint's X/Y so the unified movement loop uses the redirect target
                        IEntityRef? waypointRef = world.GetEntity(waypointId);
                        // The redirect is written both to the stored waypoint and to the local
                        // copy. ResolveWaypointTarget reads the local copy in this pass, and later
                        // steps and other systems read the stored one.
                        if (waypointRef is not null)
                        {
                            ref FleetWaypoint wp = ref waypointRef.Get<FleetWaypoint>();
                            wp.X = waypointX;
                            wp.Y = waypointY;
                            waypoint.X = waypointX;
                            waypoint.Y = waypointY;
                        }
                    }

                    // Process cargo operation delay before transit begins
                    IEntityRef? cargoDelayWp = world.GetEntity(waypointId);
                    // A cargo delay is checked before the order delay and before any travel, so a
                    // fleet loading cargo cannot leave early.
                    if (cargoDelayWp is not null && cargoDelayWp.Has<CargoDelayState>())
                    {
                        // Hold the fleet at the waypoint body while the cargo is handled.
                        EntityId snapBodyId = NormalizeEntityId(waypoint.SystemBodyEntityId);
                        IEntityRef? snapBodyEntity = world.GetEntity(snapBodyId);
                        if (snapBodyEntity is not null && snapBodyEntity.Has<PositionComponent>())
                        {
                            PositionComponent bodyPos = snapBodyEntity.Get<PositionComponent>();
                            fleet.X = bodyPos.X;
                            fleet.Y = bodyPos.Y;
                            fleet.OrbitBodyId = snapBodyId == EntityId.Invalid ? 0 : snapBodyId.Id;
                        }
                        
                        ref CargoDelayState delayState = ref cargoDelayWp.Get<CargoDelayState>();
                        // For example, with 40 left on the delay and 100 left in the step, 60
                        // remains and this same pass goes on to the arrival handling with
                        // cargoDelayCompleted set.
                        if (delayState.DelayRemaining <= time_remaining)
                        {
                            // Delay elapsed; proceed to transit
                            time_remaining -= delayState.DelayRemaining;
                            cargoDelayWp.Remove<CargoDelayState>();
                            posChanged = true;
                            cargoDelayCompleted = true;
                        }
                        else
                        {
                            // Delay not yet complete; count down and stop
                            delayState.DelayRemaining -= time_remaining;
                            // The delay outlasts the step, so the whole step is used up.
                            // posChanged is set so that the pinned position is written to the
                            // PositionComponent below.
                            time_remaining = 0;
                            posChanged = true;
                            break;
                        }
                    }

                    // The comparisons read the local copy of the waypoint, while the countdown is
                    // written through the entity so that it persists.
                    if (waypoint.OrderDelayRemaining > 0)
                    {
                        IEntityRef? wp = world.GetEntity(waypointId);
                        if (wp is not null)
                        {
                            if (waypoint.OrderDelayRemaining > time_remaining)
                            {
                                // For example, with 30 left on the order delay and a step of 10,
                                // 20 remains and the step is used up. The zero speed set here is
                                // raised again after the loop by
                                // RestoreSpeedIfStoppedWithWaypoints when the fleet is not
                                // surveying.
                                fleet.Speed = 0;
                                wp.Get<FleetWaypoint>().OrderDelayRemaining -= time_remaining;
                                time_remaining = 0;
                                posChanged = true;
                                break;
                            }
                            // The delay ends inside this step, and the time left after it goes on
                            // to travel in the same pass.
                            time_remaining -= waypoint.OrderDelayRemaining;
                            wp.Get<FleetWaypoint>().OrderDelayRemaining = 0;
                            if (time_remaining <= 0) { posChanged = true; break; }
                        }
                    }

                    // Resolves where this leg ends: the waypoint's point, a body's current
                    // position, or a point short of the body by MinDistance.
                    if (ResolveWaypointTarget(world, in fleet, in waypoint, out double targetX, out double targetY) == WaypointTargetStatus.Skip)
                    {
                        // Waypoint target no longer valid (e.g. body moved to different system/port);
                        // discard waypoint and its associated actions, then continue processing.
                        DestroyWaypointWithActions(world, waypointId);
                        NormalizeFleetWaypointOrderIndices(world, fleetId);
                        if (WaypointActionQueries.HasWaypoint(world, fleetId))
                        {
                            continue;
                        }

                        // Nothing valid is left to travel to, so the fleet halts where it stands.
                        fleet.Speed = 0;
                        break;
                    }

                    // LastMoveX/Y record the position before this leg. Another fleet that chases
                    // this one reads them in ResolveHeadingVelocity as the previous position.
                    fleet.LastMoveX = fleet.X;
                    fleet.LastMoveY = fleet.Y;
                    // Leaving orbit clears the orbit link, so the carrier snap at the end of
                    // Update does not pull the fleet back.
                    fleet.OrbitBodyId = 0;

                    double dx = targetX - fleet.X;
                    double dy = targetY - fleet.Y;
                    double dist = Math.Sqrt(dx * dx + dy * dy);

                    // Already at the target, so arrival is handled without spending time. This
                    // mirrors the arrival branch below but records no distance and sets no
                    // posChanged.
                    if (dist <= PositionEpsilon)
                    {
                        // These flags are read before any action runs, because the waypoint's
                        // action entities are destroyed further down.
                        bool hasSurveyStop = WaypointActionQueries.HasSurveyStopAction(world, waypointId);
                        bool hasFuelOrder = WaypointActionQueries.HasFuelOrderAction(world, waypointId);
                        bool hasDeferredTransit = WaypointActionQueries.HasDeferredTransitAction(world, waypointId);
                        bool isChase = WaypointActionQueries.HasFollowAction(world, waypointId)
                            || WaypointActionQueries.HasInterceptAction(world, waypointId);

                        fleet.X = targetX;
                        fleet.Y = targetY;

                        // Chase orders never finish.
                        if (isChase)
                        {
                            break;
                        }

                        // A fuel or deferred-transit waypoint is kept after arrival. The fuel case
                        // stops the fleet as StopFleetInOrbit does, and the deferred case halts
                        // the fleet in open space.
                        if (hasFuelOrder)
                        {
                            StopFleetInOrbit(world, fleetId, ref fleet, NormalizeEntityId(waypoint.SystemBodyEntityId), time.TotalTime, waypoint.MinDistance);
                            break;
                        }
                        else if (hasDeferredTransit)
                        {
                            fleet.Speed = 0;
                            fleet.OrbitBodyId = 0;
                            break;
                        }
                        else
                        {
                            // Instant actions run first. Then, unless a cargo delay just ended, a
                            // delay may start; if it does, the || short-circuits, the colony
                            // action waits, and the waypoint is kept. Otherwise
                            // TryExecuteColonyWaypointAction runs and, when it returns true, has
                            // already dealt with the waypoint itself.
                            ExecuteInstantWaypointActions(world, fleetId, ref fleet, waypointId);
                            if ((!cargoDelayCompleted && InitiateCargoDelay(world, fleetId, ref fleet, waypointId, in waypoint, ref time_remaining, time.TotalTime, ref posChanged))
                                || TryExecuteColonyWaypointAction(world, time.TotalTime, fleetId, ref fleet, waypointId, in waypoint))
                            {
                                break;
                            }
                        }

                        // The waypoint is removed and the indices are repacked before cycling, so
                        // that TryCycleCompletedOrder places its copy after a packed 0..n-1 range.
                        DestroyWaypointWithActions(world, waypointId);
                        NormalizeFleetWaypointOrderIndices(world, fleetId);

                        // The local waypoint copy is still valid after its entity has been
                        // destroyed, and it is what the cycle copies.
                        TryCycleCompletedOrder(world, fleetEntity, fleetId, ref fleet, in waypoint, time.TotalTime);

                        // A survey stop halts the fleet at the body after the waypoint has been
                        // consumed, even when more waypoints are queued.
                        if (hasSurveyStop)
                        {
                            StopFleetInOrbit(world, fleetId, ref fleet, NormalizeEntityId(waypoint.SystemBodyEntityId), time.TotalTime, waypoint.MinDistance);
                            break;
                        }

                        // Any leftover step time goes into the next waypoint in the same tick,
                        // except for a cycling fleet, which resumes on the next tick.
                        if (WaypointActionQueries.HasWaypoint(world, fleetId))
                        {
                            // A cycling fleet drops its leftover time after each waypoint and
                            // moves on at the next step.
                            if (fleetEntity.Has<CycleOrders>())
                            {
                                break;
                            }
                            continue;
                        }

                        // Last waypoint consumed, so the arrival is reported before the fleet
                        // stops, and StopFleetInOrbit may report discoveries at the body.
                        PublishFleetArrived(world, in fleet, time.TotalTime);
                        StopFleetInOrbit(world, fleetId, ref fleet, NormalizeEntityId(waypoint.SystemBodyEntityId), time.TotalTime, waypoint.MinDistance);
                        break;
                    }

                    // Travel is speed times the time left. For example, at speed 100 with 7 time
                    // units left the fleet can cover 700.
                    double speed = ResolveEffectiveSpeed(world, fleetEntity, in fleet);
                    double travel = speed * time_remaining;
                    // The target is within reach this step, so the fleet lands on it exactly and
                    // the arrival handling below matches the branch above.
                    if (travel >= dist)
                    {
                        bool hasSurveyStop = WaypointActionQueries.HasSurveyStopAction(world, waypointId);
                        bool hasFuelOrder = WaypointActionQueries.HasFuelOrderAction(world, waypointId);
                        bool hasDeferredTransit = WaypointActionQueries.HasDeferredTransitAction(world, waypointId);
                        bool isChase = WaypointActionQueries.HasFollowAction(world, waypointId)
                            || WaypointActionQueries.HasInterceptAction(world, waypointId);

                        fleet.X = targetX;
                        fleet.Y = targetY;
                        posChanged = true;
                        distanceMoved += dist;
                        // The time spent is the distance divided by speed. For example, 300 at
                        // speed 100 costs 3, and the rest of the step stays available for later
                        // waypoints.
                        time_remaining -= (dist / speed);

                        // Chase orders never finish.
                        if (isChase)
                        {
                            break;
                        }

                        if (hasFuelOrder)
                        {
                            StopFleetInOrbit(world, fleetId, ref fleet, NormalizeEntityId(waypoint.SystemBodyEntityId), time.TotalTime, waypoint.MinDistance);
                            break;
                        }
                        else if (hasDeferredTransit)
                        {
                            fleet.Speed = 0;
                            fleet.OrbitBodyId = 0;
                            break;
                        }
                        else
                        {
                            ExecuteInstantWaypointActions(world, fleetId, ref fleet, waypointId);
                            if ((!cargoDelayCompleted && InitiateCargoDelay(world, fleetId, ref fleet, waypointId, in waypoint, ref time_remaining, time.TotalTime, ref posChanged))
                                || TryExecuteColonyWaypointAction(world, time.TotalTime, fleetId, ref fleet, waypointId, in waypoint))
                            {
                                break;
                            }
                        }

                        DestroyWaypointWithActions(world, waypointId);
                        NormalizeFleetWaypointOrderIndices(world, fleetId);

                        TryCycleCompletedOrder(world, fleetEntity, fleetId, ref fleet, in waypoint, time.TotalTime);

                        if (hasSurveyStop)
                        {
                            StopFleetInOrbit(world, fleetId, ref fleet, NormalizeEntityId(waypoint.SystemBodyEntityId), time.TotalTime, waypoint.MinDistance);
                            break;
                        }

                        if (WaypointActionQueries.HasWaypoint(world, fleetId))
                        {
                            continue;
                        }

                        PublishFleetArrived(world, in fleet, time.TotalTime);
                        StopFleetInOrbit(world, fleetId, ref fleet, NormalizeEntityId(waypoint.SystemBodyEntityId), time.TotalTime, waypoint.MinDistance);
                        break;
                    }

                    // The target is out of reach, so the fleet moves along the line by the
                    // fraction it can cover. For example, with travel 250 and distance 1000 the
                    // ratio is 0.25, giving a quarter of dx and dy, and the step is used up.
                    double ratio = travel / dist;
                    fleet.X += (dx * ratio);
                    fleet.Y += (dy * ratio);
                    posChanged = true;
                    distanceMoved += travel;
                    time_remaining = 0;
                }

                if (!fleetEntity.Has<ActiveSurveyOrderComponent>())
                {
                    // Any zero speed set by a delay or arrival above is raised to the fleet's
                    // maximum while waypoints remain. Surveying fleets are left stopped.
                    RestoreSpeedIfStoppedWithWaypoints(world, fleetId, ref fleet);
                }

                // Nothing moved and no delay ticked, so neither LastMoveTime nor the position
                // component is touched.
                if (!posChanged)
                {
                    return;
                }

                fleet.LastMoveTime = time.TotalTime;
                if (fleetEntity.Has<PositionComponent>())
                {
                    ref PositionComponent position = ref fleetEntity.Get<PositionComponent>();
                    // The position component holds floats, while the fleet keeps double precision
                    // for the movement math.
                    position.X = (float)fleet.X;
                    position.Y = (float)fleet.Y;
                }

                // Accumulate distance travelled for ships in this fleet.
                double moveDist = distanceMoved;
                // Only distance actually travelled counts. Time spent in delays or on arrival at a
                // point already reached adds nothing.
                if (moveDist > 0.0)
                {
                    AccumulateShipDistance(world, fleetId, moveDist);
                }
            });

            // Run the cargo transfers queued by arriving fleets and report their outcome.
            for (int index = 0; index < _pendingCargoTransfers.Count; index++)
            {
                PendingCargoTransfer transfer = _pendingCargoTransfers[index];
                bool success;
                string? message;
                switch (transfer.ActionType)
                {
                    // Types 90 and 151 both use the plain mineral load, with no item or quantity
                    // passed.
                    case 90:
                    case 151:
                    {
                        CargoTransferResult result = CargoOperationService.TryLoadFleetMinerals(world, transfer.FleetId, transfer.BodyId);
                        success = result.Success;
                        message = result.Message;
                        break;
                    }
                    case 91:
                    {
                        CargoTransferResult result = CargoOperationService.TryUnloadFleetMinerals(world, transfer.FleetId, transfer.BodyId);
                        success = result.Success;
                        message = result.Message;
                        break;
                    }
                    case 94:
                    {
                        // A ResourceHandle below 0 or a Quantity of 0 or less means none was
                        // given, and the service receives null for it.
                        InstallationType? installationType = transfer.ResourceHandle < 0 ? null : (InstallationType)transfer.ResourceHandle;
                        int? installationQuantity = transfer.Quantity <= 0 ? null : transfer.Quantity;
                        InstallationTransferResult result = InstallationCargoOperationService.TryLoadFleetInstallations(world, transfer.FleetId, transfer.BodyId, installationType, installationQuantity);
                        success = result.Success;
                        message = result.Message;
                        break;
                    }
                    // TryExecuteColonyWaypointAction queues type 54 whether the waypoint carried
                    // 54 or 95, and both types unload all installations.
                    case 54:
                    case 95:
                    {
                        InstallationTransferResult result = InstallationCargoOperationService.TryUnloadFleetInstallations(world, transfer.FleetId, transfer.BodyId);
                        success = result.Success;
                        message = result.Message;
                        break;
                    }
                    case 110:
                    case 141:
                    {
                        OrdnanceTransferResult result = OrdnanceCargoOperationService.TryLoadFleetOrdnance(world, transfer.FleetId, transfer.BodyId);
                        success = result.Success;
                        message = result.Message;
                        break;
                    }
                    case 111:
                    case 112:
                    {
                        OrdnanceTransferResult result = OrdnanceCargoOperationService.TryUnloadFleetOrdnance(world, transfer.FleetId, transfer.BodyId);
                        success = result.Success;
                        message = result.Message;
                        break;
                    }
                    // Types 92 and 150 load one mineral, when a handle is given, with an optional
                    // quantity. A minimum-threshold order reaches this point only after the
                    // threshold was met at queue time.
                    case 92:
                    case 150:
                    {
                        int? mineralHandle = transfer.ResourceHandle < 0 ? null : transfer.ResourceHandle;
                        double? mineralQuantity = transfer.Quantity <= 0 ? null : transfer.Quantity;
                        CargoTransferResult result = CargoOperationService.TryLoadFleetMinerals(world, transfer.FleetId, transfer.BodyId, mineralHandle, mineralQuantity);
                        success = result.Success;
                        message = result.Message;
                        break;
                    }
                    case 93:
                    {
                        int? mineralHandle = transfer.ResourceHandle < 0 ? null : transfer.ResourceHandle;
                        CargoTransferResult result = CargoOperationService.TryUnloadFleetMinerals(world, transfer.FleetId, transfer.BodyId, mineralHandle);
                        success = result.Success;
                        message = result.Message;
                        break;
                    }
                    case 155:
                    {
                        int? componentHandle = transfer.ResourceHandle < 0 ? null : transfer.ResourceHandle;
                        ComponentTransferResult result = ComponentCargoOperationService.TryLoadFleetComponents(world, transfer.FleetId, transfer.BodyId, componentHandle);
                        success = result.Success;
                        message = result.Message;
                        break;
                    }
                    case 156:
                    {
                        int? componentHandle = transfer.ResourceHandle < 0 ? null : transfer.ResourceHandle;
                        ComponentTransferResult result = ComponentCargoOperationService.TryUnloadFleetComponents(world, transfer.FleetId, transfer.BodyId, componentHandle);
                        success = result.Success;
                        message = result.Message;
                        break;
                    }
                    case 146:
                    {
                        CargoTransferResult result = CargoOperationService.TryLoadFleetMineralsToReserveLevel(world, transfer.FleetId, transfer.BodyId);
                        success = result.Success;
                        message = result.Message;
                        break;
                    }
                    // An unrecognised action type is skipped without any event.
                    default:
                        continue;
                }

                PublishColonyEvent(world, transfer.FleetId, transfer.RaceId, transfer.SystemId, transfer.BodyId, transfer.TotalTime, success, message);
            }

            // Reorganizations run after the cargo transfers. Each one first looks its fleet up
            // again and quietly does nothing if an earlier merge in this list has already removed
            // that fleet.
            foreach (var (pendingFleetId, actionType, targetFleetId) in _pendingFleetReorganizations)
            {
                // Types 120 and 123 merge fleets, and every other queued type splits one.
                if (actionType is 120 or 123)
                    ExecuteFleetMergeOrder(world, pendingFleetId, actionType, targetFleetId);
                else
                    ExecuteFleetDetachOrder(world, pendingFleetId, actionType);
            }

            // Fix up carried fleets: snap X/Y to their carrier's current position.
            world.ForEach((EntityId fleetId, ref FleetComponent fleet) =>
            {
                if (fleet.OrbitBodyId <= 0)
                {
                    return;
                }

                // The orbit target may be any entity with a position, such as a body or a carrier.
                // If it is missing or has no position, the fleet keeps its own coordinates.
                IEntityRef? carrier = world.GetEntity(NormalizeEntityId(fleet.OrbitBodyId));
                if (carrier is null || !carrier.Has<PositionComponent>())
                {
                    return;
                }

                PositionComponent carrierPos = carrier.Get<PositionComponent>();
                fleet.X = carrierPos.X;
                fleet.Y = carrierPos.Y;

                // Keep the ECS position component in sync for the renderer.
                IEntityRef? fleetEntity = world.GetEntity(fleetId);
                if (fleetEntity is not null && fleetEntity.Has<PositionComponent>())
                {
                    ref PositionComponent pos = ref fleetEntity.Get<PositionComponent>();
                    pos.X = carrierPos.X;
                    pos.Y = carrierPos.Y;
                }
            });
        }

        /// <summary>
        /// Returns the fleet's waypoint with the lowest OrderIndex, breaking ties by the smaller
        /// entity id, and ignores negative indices. For example, waypoints at index 2 (id 40),
        /// index 0 (id 55) and index 0 (id 31) give id 31. Each call scans every waypoint in the
        /// world.
        /// </summary>
        internal static bool TryFindCurrentWaypoint(IWorld world, EntityId fleetId, out EntityId waypointId, out FleetWaypoint waypoint)
        {
            bool found = false;
            int bestOrderIndex = int.MaxValue;
            long bestWaypointId = long.MaxValue;
            EntityId bestEntityId = EntityId.Invalid;
            FleetWaypoint bestWaypoint = default;

            long fleetEntityId = fleetId.Id;
            world.ForEach((EntityId candidateId, ref FleetWaypoint candidate) =>
            {
                if (candidate.FleetEntityId != fleetEntityId || candidate.OrderIndex < 0)
                {
                    return;
                }

                // The first match is always taken. After that a candidate wins only with a lower
                // index, or an equal index and a lower id.
                if (!found
                    || candidate.OrderIndex < bestOrderIndex
                    || (candidate.OrderIndex == bestOrderIndex && candidateId.Id < bestWaypointId))
                {
                    found = true;
                    bestOrderIndex = candidate.OrderIndex;
                    bestWaypointId = candidateId.Id;
                    bestEntityId = candidateId;
                    bestWaypoint = candidate;
                }
            });

            waypointId = bestEntityId;
            waypoint = bestWaypoint;
            return found;
        }

        /// <summary>
        /// The waypoint's stored X/Y is the default target. A celestial body replaces it with the
        /// body's current position, and MinDistance then shortens the leg.
        /// </summary>
        private WaypointTargetStatus ResolveWaypointTarget(
            IWorld world,
            in FleetComponent fleet,
            in FleetWaypoint waypoint,
            out double targetX,
            out double targetY)
        {
            targetX = waypoint.X;
            targetY = waypoint.Y;

            EntityId bodyId = NormalizeEntityId(waypoint.SystemBodyEntityId);
            // A waypoint with no body is a plain point in space.
            if (bodyId == EntityId.Invalid)
            {
                return WaypointTargetStatus.Resolved;
            }

            IEntityRef? bodyEntity = world.GetEntity(bodyId);
            // The body id no longer resolves to an entity, so the waypoint is discarded by the
            // caller.
            if (bodyEntity is null)
            {
                return WaypointTargetStatus.Skip;
            }

            // An entity that is not a celestial body keeps the stored X/Y and skips the system
            // check.
            if (!bodyEntity.Has<CelestialBodyComponent>())
            {
                return WaypointTargetStatus.Resolved;
            }

            EntityId fleetSystemId = NormalizeEntityId(fleet.SystemEntityId);
            // A fleet with no system skips this check. Otherwise a body outside the fleet's system
            // makes the waypoint unusable.
            if (fleetSystemId != EntityId.Invalid && !IsBodyInFleetSystem(world, bodyId, fleetSystemId))
            {
                return WaypointTargetStatus.Skip;
            }

            if (bodyEntity.Has<PositionComponent>())
            {
                PositionComponent bodyPosition = bodyEntity.Get<PositionComponent>();
                targetX = bodyPosition.X;
                targetY = bodyPosition.Y;
            }

            // Stop at minimum distance from the destination instead of going all the way in.
            if (waypoint.MinDistance > 0.0)
            {
                double dx = targetX - fleet.X;
                double dy = targetY - fleet.Y;
                double dist = Math.Sqrt(dx * dx + dy * dy);
                if (dist > waypoint.MinDistance)
                {
                    double scale = (dist - waypoint.MinDistance) / dist;
                    targetX = fleet.X + dx * scale;
                    targetY = fleet.Y + dy * scale;
                }
            }

            return WaypointTargetStatus.Resolved;
        }

        /// <summary>
        /// Turns the last movement direction into a velocity whose length is the given speed. For
        /// example, prev (0,0), cur (3,4) and speed 10 give (6,8). A stopped target, or a move
        /// shorter than 0.001, gives zero velocity.
        /// </summary>
        internal static void ResolveHeadingVelocity(double curX, double curY, double prevX, double prevY, int speed, out double vx, out double vy)
        {
            vx = 0.0;
            vy = 0.0;

            if (speed <= 0)
            {
                return;
            }

            double dx = curX - prevX;
            double dy = curY - prevY;
            double lenSquared = dx * dx + dy * dy;
            if (lenSquared <= PositionEpsilon)
            {
                return;
            }

            double normalize = speed / Math.Sqrt(lenSquared);
            vx = dx * normalize;
            vy = dy * normalize;
        }

        /// <summary>
        /// Solves first-order intercept: given a pursuer at a known position with a known effective
        /// speed, and a target at a known position moving with a known velocity, returns the aim
        /// point (outX, outY) where the pursuer must steer so it arrives simultaneously with the
        /// target (assuming the pursuer's waypoint position is updated each tick as the target moves).
        ///
        /// If no positive real-valued intercept time exists (target outruns pursuer), returns the
        /// target's current position and the pursuer moves straight at it.
        /// </summary>
        internal static void ComputeInterceptPoint(
            double pursuerX, double pursuerY, double pursuerSpeed,
            double targetX, double targetY, double targetVelX, double targetVelY,
            out double outX, out double outY)
        {
            // Falls back to the target's current position whenever no positive intercept time is
            // found, or when the pursuer cannot move or already sits on the target.
            outX = targetX;
            outY = targetY;

            if (pursuerSpeed <= 0.0)
            {
                return;
            }

            double rx = targetX - pursuerX;
            double ry = targetY - pursuerY;
            double rDist2 = rx * rx + ry * ry;
            if (rDist2 <= PositionEpsilon)
            {
                return;
            }

            // These are the coefficients of |r + v·t| = s·t, squared to give (v·v − s²)t² +
            // 2(r·v)t + |r|² = 0. For example, a pursuer at the origin with speed 5 and a target
            // at (30,0) moving (0,4) give a=−9, b=0 and c=900.
            double a = targetVelX * targetVelX + targetVelY * targetVelY - pursuerSpeed * pursuerSpeed;
            double b = 2.0 * (rx * targetVelX + ry * targetVelY);
            double c = rDist2;

            double t;
            // When the speeds are equal the equation is linear, b·t + c = 0. A positive time then
            // exists only when b is negative, that is, when the target is closing on the pursuer.
            if (Math.Abs(a) < 1e-9)
            {
                if (b >= 0.0)
                {
                    return;
                }

                t = -c / b;
            }
            else
            {
                // A negative discriminant means the target outruns the pursuer along every
                // heading.
                double disc = b * b - 4.0 * a * c;
                if (disc < 0.0)
                {
                    return;
                }

                double sqrtDisc = Math.Sqrt(disc);
                double t1 = (-b - sqrtDisc) / (2.0 * a);
                double t2 = (-b + sqrtDisc) / (2.0 * a);
                // The earliest positive root is used. In the example above the discriminant is
                // 32400, its root 180, and t1 = 10, t2 = −10, so t = 10 and the aim point is
                // (30,40), which is 50 away, that is 5·10.
                if (t1 > 0.0 && t2 > 0.0)
                {
                    t = Math.Min(t1, t2);
                }
                else if (t1 > 0.0)
                {
                    t = t1;
                }
                else if (t2 > 0.0)
                {
                    t = t2;
                }
                else
                {
                    return;
                }
            }

            if (t <= 0.0)
            {
                return;
            }

            outX = targetX + targetVelX * t;
            outY = targetY + targetVelY * t;
        }

        /// <summary>
        /// Returns true only when a delay has been started that outlasts the time left, and the
        /// caller then keeps the waypoint. For example, a delay of 30 with 10 left stores 20 and
        /// uses up the step. A delay of 5 with 10 left leaves 5 and returns false, so the action
        /// runs at once.
        /// </summary>
        private bool InitiateCargoDelay(IWorld world, EntityId fleetId, ref FleetComponent fleet, EntityId waypointId,
            in FleetWaypoint waypoint, ref double remainingTime, double totalTime, ref bool moved)
        {
            if (!WaypointActionQueries.HasCargoAction(world, waypointId))
            {
                return false;
            }

            // CargoDelayCalculator decides the length of the delay from the fleet, the waypoint
            // and its body. A result of 0 or less means no wait.
            double delay = CargoDelayCalculator.ComputeDelay(
                world, fleetId, waypointId, waypoint.SystemBodyEntityId);

            if (delay <= 0)
            {
                return false;
            }

            if (delay <= remainingTime)
            {
                remainingTime -= delay;
                return false;
            }

            IEntityRef? wp = world.GetEntity(waypointId);
            if (wp is not null)
            {
                // The stored remainder is counted down later by the CargoDelayState checks in
                // Update, whether the fleet is stopped or moving.
                wp.Set(new CargoDelayState { DelayRemaining = delay - remainingTime });
            }
            remainingTime = 0;
            moved = true;
            return true;
        }

        /// <summary>
        /// Carries out at most one colony or cargo action per waypoint, chosen by the fixed order
        /// of the if blocks below. It returns true when it has handled the waypoint, and false,
        /// leaving the waypoint untouched, when none of these actions is present.
        /// </summary>
        private bool TryExecuteColonyWaypointAction(IWorld world, double totalTime, EntityId fleetId, ref FleetComponent fleet, EntityId waypointId, in FleetWaypoint waypoint)
        {
            bool hasColonize = WaypointActionQueries.HasAction(world, waypointId, 6);
            bool hasEstablishColony = WaypointActionQueries.HasAction(world, waypointId, 7);
            // A quantity of 0 or less becomes a null amount when it is passed to the colonist
            // transfer.
            int colonizeAmount = hasColonize ? WaypointActionQueries.TryGetActionQuantity(world, waypointId, 6) : 0;
            int establishColonyAmount = hasEstablishColony ? WaypointActionQueries.TryGetActionQuantity(world, waypointId, 7) : 0;
            bool loadMinerals = WaypointActionQueries.HasAction(world, waypointId, 90);
            bool unloadMinerals = WaypointActionQueries.HasAction(world, waypointId, 91);
            bool loadInstallations = WaypointActionQueries.HasAction(world, waypointId, 94);
            bool unloadInstallations = WaypointActionQueries.HasAction(world, waypointId, 95) || WaypointActionQueries.HasAction(world, waypointId, 54);
            bool loadOrdnance = WaypointActionQueries.HasAction(world, waypointId, 110) || WaypointActionQueries.HasAction(world, waypointId, 141);
            bool unloadOrdnance = WaypointActionQueries.HasAction(world, waypointId, 111) || WaypointActionQueries.HasAction(world, waypointId, 112);
            bool loadMineral = WaypointActionQueries.HasAction(world, waypointId, 92);
            bool unloadMineral = WaypointActionQueries.HasAction(world, waypointId, 93);
            bool loadComponents = WaypointActionQueries.HasAction(world, waypointId, 155);
            bool unloadComponents = WaypointActionQueries.HasAction(world, waypointId, 156);
            bool loadReserveLevel = WaypointActionQueries.HasAction(world, waypointId, 146);
            bool loadMineralMinThreshold = WaypointActionQueries.HasAction(world, waypointId, 150);
            bool loadMineralLevel = WaypointActionQueries.HasAction(world, waypointId, 151);

            int mineralHandle = -1;
            int mineralQuantity = 0;
            if (loadMineral && WaypointActionQueries.TryGetActionItemId(world, waypointId, 92, out string? mineralItemId))
            {
                // When the item id is found but does not parse, int.TryParse writes 0 into the
                // handle. The value −1 for none survives only when the item id lookup itself
                // fails.
                int.TryParse(mineralItemId, out mineralHandle);
                mineralQuantity = WaypointActionQueries.TryGetActionQuantity(world, waypointId, 92);
            }

            int unloadMineralHandle = -1;
            if (unloadMineral && WaypointActionQueries.TryGetActionItemId(world, waypointId, 93, out string? unloadMineralItemId))
            {
                int.TryParse(unloadMineralItemId, out unloadMineralHandle);
            }

            int loadComponentsHandle = -1;
            if (loadComponents && WaypointActionQueries.TryGetActionItemId(world, waypointId, 155, out string? loadComponentsItemId))
            {
                int.TryParse(loadComponentsItemId, out loadComponentsHandle);
            }

            int unloadComponentsHandle = -1;
            if (unloadComponents && WaypointActionQueries.TryGetActionItemId(world, waypointId, 156, out string? unloadComponentsItemId))
            {
                int.TryParse(unloadComponentsItemId, out unloadComponentsHandle);
            }


            int loadInstallationsHandle = -1;
            int loadInstallationsQuantity = 0;
            if (loadInstallations && WaypointActionQueries.TryGetActionItemId(world, waypointId, 94, out string? loadInstallationsItemId))
            {
                int.TryParse(loadInstallationsItemId, out loadInstallationsHandle);
            }
            // The installation quantity is read even when no item id was found, so a quantity can
            // go with the "any installation" choice.
            if (loadInstallations)
            {
                loadInstallationsQuantity = WaypointActionQueries.TryGetActionQuantity(world, waypointId, 94);
            }

            int loadMineralMinThresholdHandle = -1;
            int loadMineralMinThresholdQuantity = 0;
            int loadMineralMinThresholdMinQuantity = 0;
            if (loadMineralMinThreshold)
            {
                if (WaypointActionQueries.TryGetActionItemId(world, waypointId, 150, out string? mineralMinItemId))
                {
                    int.TryParse(mineralMinItemId, out loadMineralMinThresholdHandle);
                }
                loadMineralMinThresholdQuantity = WaypointActionQueries.TryGetActionQuantity(world, waypointId, 150);
                loadMineralMinThresholdMinQuantity = WaypointActionQueries.TryGetActionMinQuantity(world, waypointId, 150);
            }

            // None of the handled actions is present, so the caller goes on to remove the waypoint
            // itself.
            if (!hasColonize && !hasEstablishColony && !loadMinerals && !unloadMinerals && !loadInstallations && !unloadInstallations && !loadOrdnance && !unloadOrdnance && !loadMineral && !unloadMineral && !loadComponents && !unloadComponents && !loadReserveLevel && !loadMineralMinThreshold && !loadMineralLevel)
            {
                return false;
            }

            EntityId raceId = NormalizeEntityId(fleet.RaceEntityId);
            EntityId bodyId = NormalizeEntityId(waypoint.SystemBodyEntityId);

            // A minimum-threshold load waits while the colony's stock of that mineral is not above
            // the minimum. The fleet halts at the body, the waypoint stays, and the check is
            // repeated when the waypoint is processed again.
            if (loadMineralMinThreshold && loadMineralMinThresholdMinQuantity > 0)
            {
                bool thresholdMet = WaypointActionQueries.IsColonyMineralAboveThreshold(
                    world, bodyId, loadMineralMinThresholdHandle, loadMineralMinThresholdMinQuantity);
                if (!thresholdMet)
                {
                    StopFleetInOrbit(world, fleetId, ref fleet, bodyId, totalTime);
                    return true;
                }
            }

            // From here the waypoint is consumed and the fleet halts in orbit before the action
            // itself runs or is queued, so a failed transfer still ends the order.
            DestroyWaypointWithActions(world, waypointId);
            NormalizeFleetWaypointOrderIndices(world, fleetId);
            StopFleetInOrbit(world, fleetId, ref fleet, bodyId, totalTime);

            if (hasColonize)
            {
                // Colonist transfers run at once rather than being queued, and they are reported
                // right away.
                long? amount = colonizeAmount <= 0 ? null : colonizeAmount;
                ColonistTransferResult result = ColonistTransferCommand.TryLoadColonists(world, fleetId, bodyId, amount);
                PublishColonyEvent(
                    world,
                    fleetId,
                    raceId,
                    NormalizeEntityId(fleet.SystemEntityId),
                    bodyId,
                    totalTime,
                    result.Success,
                    result.Message);
                return true;
            }

            if (loadMinerals)
            {
                // Cargo loads and unloads are only queued here. Update runs them after the fleet
                // loop and reports their results there.
                _pendingCargoTransfers.Add(new PendingCargoTransfer(fleetId, raceId, NormalizeEntityId(fleet.SystemEntityId), bodyId, totalTime, 90));
                return true;
            }

            if (loadInstallations)
            {
                _pendingCargoTransfers.Add(new PendingCargoTransfer(fleetId, raceId, NormalizeEntityId(fleet.SystemEntityId), bodyId, totalTime, 94, loadInstallationsHandle, loadInstallationsQuantity));
                return true;
            }
            if (loadOrdnance)
            {
                // When both ordnance load types are present, 141 is queued in preference to 110.
                int loadOrdnanceActionType = WaypointActionQueries.HasAction(world, waypointId, 141) ? 141 : 110;
                _pendingCargoTransfers.Add(new PendingCargoTransfer(fleetId, raceId, NormalizeEntityId(fleet.SystemEntityId), bodyId, totalTime, loadOrdnanceActionType));
                return true;
            }

            if (hasEstablishColony)
            {
                long? amount = establishColonyAmount <= 0 ? null : establishColonyAmount;
                ColonistTransferResult result = ColonistTransferCommand.TryUnloadColonists(world, fleetId, bodyId, amount);
                PublishColonyEvent(
                    world,
                    fleetId,
                    raceId,
                    NormalizeEntityId(fleet.SystemEntityId),
                    bodyId,
                    totalTime,
                    result.Success,
                    result.Message);
                return true;
            }

            if (unloadMinerals)
            {
                _pendingCargoTransfers.Add(new PendingCargoTransfer(fleetId, raceId, NormalizeEntityId(fleet.SystemEntityId), bodyId, totalTime, 91));
                return true;
            }

            if (unloadInstallations)
            {
                // Always queued as type 54, whichever installation unload type was on the
                // waypoint.
                _pendingCargoTransfers.Add(new PendingCargoTransfer(fleetId, raceId, NormalizeEntityId(fleet.SystemEntityId), bodyId, totalTime, 54));
                return true;
            }
            if (unloadOrdnance)
            {
                // When both ordnance unload types are present, 112 is queued in preference to 111.
                int unloadOrdnanceActionType = WaypointActionQueries.HasAction(world, waypointId, 112) ? 112 : 111;
                _pendingCargoTransfers.Add(new PendingCargoTransfer(fleetId, raceId, NormalizeEntityId(fleet.SystemEntityId), bodyId, totalTime, unloadOrdnanceActionType));
                return true;
            }
            if (loadMineral)
            {
                _pendingCargoTransfers.Add(new PendingCargoTransfer(fleetId, raceId, NormalizeEntityId(fleet.SystemEntityId), bodyId, totalTime, 92, mineralHandle, mineralQuantity));
                return true;
            }

            if (unloadMineral)
            {
                _pendingCargoTransfers.Add(new PendingCargoTransfer(fleetId, raceId, NormalizeEntityId(fleet.SystemEntityId), bodyId, totalTime, 93, unloadMineralHandle));
                return true;
            }

            if (loadComponents)
            {
                _pendingCargoTransfers.Add(new PendingCargoTransfer(fleetId, raceId, NormalizeEntityId(fleet.SystemEntityId), bodyId, totalTime, 155, loadComponentsHandle));
                return true;
            }

            if (unloadComponents)
            {
                _pendingCargoTransfers.Add(new PendingCargoTransfer(fleetId, raceId, NormalizeEntityId(fleet.SystemEntityId), bodyId, totalTime, 156, unloadComponentsHandle));
                return true;
            }

            if (loadReserveLevel)
            {
                _pendingCargoTransfers.Add(new PendingCargoTransfer(fleetId, raceId, NormalizeEntityId(fleet.SystemEntityId), bodyId, totalTime, 146));
                return true;
            }

            if (loadMineralMinThreshold)
            {
                _pendingCargoTransfers.Add(new PendingCargoTransfer(fleetId, raceId, NormalizeEntityId(fleet.SystemEntityId), bodyId, totalTime, 150, loadMineralMinThresholdHandle, loadMineralMinThresholdQuantity));
                return true;
            }

            if (loadMineralLevel)
            {
                _pendingCargoTransfers.Add(new PendingCargoTransfer(fleetId, raceId, NormalizeEntityId(fleet.SystemEntityId), bodyId, totalTime, 151));
                return true;
            }

            return false;
        }

        /// <summary>
        /// One queued transfer. A ResourceHandle of −1 and a Quantity of 0 mean none was given, and
        /// Update turns them into null arguments.
        /// </summary>
        private readonly record struct PendingCargoTransfer(
            EntityId FleetId,
            EntityId RaceId,
            EntityId SystemId,
            EntityId BodyId,
            double TotalTime,
            int ActionType,
            int ResourceHandle = -1,
            int Quantity = 0);

        /// <summary>
        /// Handles the waypoint's combat and sensor, special and fleet-management actions as it
        /// arrives. Tractor orders call TractorOrderService at once, join and split orders are
        /// queued for after the fleet loop, and each remaining action publishes an event.
        /// </summary>
        private void ExecuteInstantWaypointActions(IWorld world, EntityId fleetId, ref FleetComponent fleet, EntityId waypointId)
        {
            if (_eventBus is null)
            {
                return;
            }

            // These values are copied out first because a ref parameter such as fleet cannot be
            // captured by the lambda below.
            EntityId raceId = NormalizeEntityId(fleet.RaceEntityId);
            long fleetRaceEntityId = fleet.RaceEntityId;
            EntityId systemId = NormalizeEntityId(fleet.SystemEntityId);
            double fleetX = fleet.X;
            double fleetY = fleet.Y;
            string fleetName = fleet.Name.ToString();

            world.ForEach((EntityId actionId, ref FleetWaypointAction action) =>
            {
                if (action.WaypointEntityId != waypointId.Id)
                {
                    return;
                }

                ActionCategory category = ActionDefinition.GetCategory(action.ActionType);

                // Only combat/sensor, special and fleet management actions execute instantly here.
                if (category != ActionCategory.CombatSensors && category != ActionCategory.Special && category != ActionCategory.FleetManagement)
                {
                    return;
                }

                // Tractor-specific actions execute real tractor logic.
                if (action.ActionType == 170)
                {
                    long targetId = 0L;
                    // An item id that does not parse leaves the target id at 0.
                    if (long.TryParse(action.GetItemId(), out long parsed)) targetId = parsed;
                    var result = TractorOrderService.TryTractorShip(world, fleetId.Id, targetId, fleetName);
                    PublishTractorResult(result, raceId, systemId, fleetId, fleetX, fleetY);
                    return;
                }
                if (action.ActionType == 174)
                {
                    var result = TractorOrderService.TryTractorAnyShip(world, fleetId.Id, fleetName);
                    PublishTractorResult(result, raceId, systemId, fleetId, fleetX, fleetY);
                    return;
                }
                if (action.ActionType == 172)
                {
                    var result = TractorOrderService.TryReleaseShips(world, fleetId.Id, fleetName);
                    PublishTractorResult(result, raceId, systemId, fleetId, fleetX, fleetY);
                    return;
                }
                if (action.ActionType == 171)
                {
                    long targetId = 0L;
                    if (long.TryParse(action.GetItemId(), out long parsed)) targetId = parsed;
                    var result = TractorOrderService.TryTractorShipyard(world, fleetId.Id, targetId, fleetName);
                    PublishTractorResult(result, raceId, systemId, fleetId, fleetX, fleetY);
                    return;
                }
                if (action.ActionType == 173)
                {
                    // The release is tied to the body that the waypoint resolves to.
                    long bodyId = WaypointActionQueries.ResolveWaypointBodyId(world, waypointId);
                    var result = TractorOrderService.TryReleaseShipyards(world, fleetId.Id, bodyId, fleetRaceEntityId, fleetName);
                    PublishTractorResult(result, raceId, systemId, fleetId, fleetX, fleetY);
                    return;
                }

                // Join and Absorb merge the fleets through the naval window's fleet-to-fleet move;
                // divide and detach orders split the fleet through its detach.
                if (action.ActionType is 120 or 123 or 121 or 128 or 131 or 132)
                {
                    IEntityRef? waypointEntity = world.GetEntity(waypointId);
                    // The target fleet is read from the waypoint's TargetEntityId, and is 0 when
                    // the waypoint entity is missing.
                    long targetFleetId = waypointEntity is not null && waypointEntity.Has<FleetWaypoint>() ? waypointEntity.Get<FleetWaypoint>().TargetEntityId : 0L;
                    _pendingFleetReorganizations.Add((fleetId, action.ActionType, targetFleetId));
                    return;
                }

                string actionName = ActionDefinition.GetActionDisplayName(action.ActionType);
                if (category == ActionCategory.FleetManagement)
                {
                    PublishFleetOrderFailure(actionName + " — not yet implemented.", raceId, systemId, fleetId, fleetX, fleetY);
                    return;
                }

                // Every combat, sensor or special action not handled above gets an "executed"
                // event stamped with this update's time and the fleet's position at arrival.
                _eventBus.Publish(new GameEventOccurred
                {
                    EventTypeId = 5401,
                    Timestamp = _updateTotalTime,
                    Message = fleetName + " executed " + actionName + ".",
                    RaceId = raceId,
                    SystemId = systemId,
                    FleetId = fleetId,
                    X = fleetX,
                    Y = fleetY
                });
            });
        }

        /// <summary>
        /// Divide Fleet into Single Ships (121) leaves the fleet its first ship and makes every
        /// other ship a fleet of its own. Detach Non-Survey Ships (128), Detach Tankers (131) and
        /// Detach Colliers (132) move the matching ships together into one new fleet; a fleet made
        /// up only of such ships is left as it is. The new fleets are made by the naval window's
        /// detach, at the fleet's place.
        /// </summary>
        private void ExecuteFleetDetachOrder(IWorld world, EntityId fleetId, int actionType)
        {
            // The fleet is looked up again because this runs after the fleet loop, so the fleet
            // may have been removed by an earlier queued order.
            IEntityRef? fleetEntity = world.GetEntity(fleetId);
            if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
            {
                return;
            }

            FleetComponent fleet = fleetEntity.Get<FleetComponent>();
            EntityId raceId = NormalizeEntityId(fleet.RaceEntityId);
            // A fresh organization snapshot for the fleet's race supplies the fleet's ships and
            // their class data.
            var snapshot = Torlavan4X.Core.Features.SystemView.NavalOrganizationReadModel.BuildSnapshot(world, null!, raceId);
            List<EntityId> shipIds = Torlavan4X.Core.Features.SystemView.NavalOrganizationHierarchy.GetFleetShipIds(snapshot, fleetId.Id);
            var selection = new Torlavan4X.Core.Features.SystemView.NavalOrganizationSelection(Torlavan4X.Core.Features.SystemView.NavalOrganizationNodeType.Fleet, fleetId);

            var groups = new List<List<EntityId>>();
            if (actionType == 121)
            {
                // Index 0 stays behind. For example, ships A, B and C give the groups [B] and [C],
                // leaving A alone in the fleet. A one-ship fleet gives no groups.
                for (int i = 1; i < shipIds.Count; i++)
                {
                    groups.Add(new List<EntityId> { shipIds[i] });
                }
            }
            else
            {
                var leaving = new List<EntityId>();
                foreach (EntityId shipId in shipIds)
                {
                    snapshot.ShipClassRefs.TryGetValue(shipId.Id, out var classRef);
                    snapshot.Classes.TryGetValue(classRef.ClassEntityId, out var shipClass);
                    snapshot.ClassStats.TryGetValue(classRef.ClassEntityId, out var stats);
                    bool leaves = actionType switch
                    {
                        128 => stats.GeoSurveyPoints <= 0 && stats.GravSurveyPoints <= 0,
                        131 => shipClass.Tanker,
                        _ => shipClass.Collier
                    };
                    if (leaves)
                    {
                        leaving.Add(shipId);
                    }
                }

                // The split happens only when some ships but not all match. For example, 2 tankers
                // out of 5 ships move together, while 0 or 5 tankers move nothing.
                if (leaving.Count > 0 && leaving.Count < shipIds.Count)
                {
                    groups.Add(leaving);
                }
            }

            foreach (List<EntityId> group in groups)
            {
                // Groups are detached one by one. The first failure is reported and ends the
                // order, and any groups already detached stay detached.
                var result = Torlavan4X.Core.Features.SystemView.NavalOrganizationService.TryDetachSelection(world, raceId, selection, group);
                if (!result.Success)
                {
                    PublishFleetOrderFailure(result.Message, raceId, NormalizeEntityId(fleet.SystemEntityId), fleetId, fleet.X, fleet.Y);
                    return;
                }
            }
        }

        /// <summary>
        /// Join Fleet (120) moves the ordering fleet's ships into the target fleet, and Absorb
        /// Fleet (123) moves the target fleet's ships into the ordering fleet, as the naval
        /// window's drag of one fleet onto another does: the fleet whose ships leave is removed.
        /// Both fleets must be of one race at one place.
        /// </summary>
        private void ExecuteFleetMergeOrder(IWorld world, EntityId fleetId, int actionType, long targetFleetId)
        {
            IEntityRef? fleetEntity = world.GetEntity(fleetId);
            if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
            {
                return;
            }

            FleetComponent fleet = fleetEntity.Get<FleetComponent>();
            var orderingFleet = new Torlavan4X.Core.Features.SystemView.NavalOrganizationSelection(Torlavan4X.Core.Features.SystemView.NavalOrganizationNodeType.Fleet, fleetId);
            var targetFleet = new Torlavan4X.Core.Features.SystemView.NavalOrganizationSelection(Torlavan4X.Core.Features.SystemView.NavalOrganizationNodeType.Fleet, NormalizeEntityId(new EntityId(targetFleetId, 0)));
            // Join passes the ordering fleet first and the target second, and Absorb swaps them,
            // so the fleet passed first is the one that gives up its ships.
            var result = actionType == 120
                ? Torlavan4X.Core.Features.SystemView.NavalOrganizationService.TryReorganizeNode(world, orderingFleet, targetFleet, false, Array.Empty<EntityId>())
                : Torlavan4X.Core.Features.SystemView.NavalOrganizationService.TryReorganizeNode(world, targetFleet, orderingFleet, false, Array.Empty<EntityId>());
            if (!result.Success)
            {
                PublishFleetOrderFailure(result.Message, NormalizeEntityId(fleet.RaceEntityId), NormalizeEntityId(fleet.SystemEntityId), fleetId, fleet.X, fleet.Y);
            }
        }

        private void PublishTractorResult(TractorOrderService.Result result, EntityId raceId, EntityId systemId, EntityId fleetId, double x, double y)
        {
            // Successful tractor orders and failures without a message publish nothing.
            if (result.Success || string.IsNullOrEmpty(result.Message))
            {
                return;
            }

            PublishFleetOrderFailure(result.Message, raceId, systemId, fleetId, x, y);
        }

        /// <summary>
        /// A fleet order that could not be carried out is reported with its reason (event 5402).
        /// </summary>
        private void PublishFleetOrderFailure(string message, EntityId raceId, EntityId systemId, EntityId fleetId, double x, double y)
        {
            _eventBus?.Publish(new GameEventOccurred
            {
                EventTypeId = 5402,
                Timestamp = _updateTotalTime,
                Message = message,
                RaceId = raceId,
                SystemId = systemId,
                FleetId = fleetId,
                X = x,
                Y = y
            });
        }

        /// <summary>
        /// The fleet has carried out its last order; its owner's player hears of the arrival.
        /// </summary>
        private void PublishFleetArrived(IWorld world, in FleetComponent fleet, double totalTime)
            => _eventBus?.Publish(new FleetArrivedEvent(
                AutoPauseTriggerSystem.ResolveFactionPlayerId(world, fleet.RaceEntityId),
                (long)(totalTime * 1000.0)));

        /// <summary>
        /// Reports both colonist moves and the drained cargo transfers. The event is placed at the
        /// body's position with a two-decimal jump action, and a success also raises
        /// PlanetColonizedEvent for the race's player.
        /// </summary>
        private void PublishColonyEvent(
            IWorld world,
            EntityId fleetId,
            EntityId raceId,
            EntityId systemId,
            EntityId bodyId,
            double totalTime,
            bool success,
            string? message)
        {
            if (_eventBus is null)
            {
                return;
            }

            double posX = 0.0;
            double posY = 0.0;
            // When there is no body, or it has no position, the event is placed at 0,0.
            IEntityRef? bodyEntity = bodyId == EntityId.Invalid ? null : world.GetEntity(bodyId);
            if (bodyEntity is not null && bodyEntity.Has<PositionComponent>())
            {
                PositionComponent bodyPos = bodyEntity.Get<PositionComponent>();
                posX = bodyPos.X;
                posY = bodyPos.Y;
            }

            _eventBus.Publish(new GameEventOccurred
            {
                EventTypeId = success ? 5401 : 5402,
                Message = message,
                RaceId = raceId,
                SystemId = systemId,
                PopulationId = bodyId,
                CommanderId = EntityId.Invalid,
                FleetId = fleetId,
                Category = EventCategory.PopSummary,
                X = posX,
                Y = posY,
                Timestamp = totalTime,
                ToastAction = FormattableString.Invariant($"core.goto_system:x:{posX:F2}:y:{posY:F2}"),
                Persistent = false,
                NotificationLevel = success ? "toast_success" : "toast_warning",
                EventDescription = success ? "Colony established" : "Colony establishment failed",
                DefaultBgColor = success ? "#163b2b" : "#4a2719",
                DefaultFgColor = "#f3efe5"
            });
            if (success)
            {
                _eventBus.Publish(new PlanetColonizedEvent(
                    AutoPauseTriggerSystem.ResolveFactionPlayerId(world, raceId.Id),
                    (long)(totalTime * 1000.0)));
            }
        }

        /// <summary>
        /// Always zeroes the speed. With MinDistance set the fleet stops short, so it is neither
        /// pinned to the body nor marked as orbiting it, and no discovery is reported. Otherwise
        /// OrbitBodyId is set, which is 0 for an invalid body, and the body is checked for
        /// discoveries.
        /// </summary>
        private void StopFleetInOrbit(IWorld world, EntityId fleetId, ref FleetComponent fleet, EntityId bodyId, double totalTime, double minDistance = 0.0)
        {
            fleet.Speed = 0;

            // When MinDistance is set the fleet is intentionally stopping short of the body surface;
            // do not clamp the position to the body centre or flag it as in-orbit.
            if (minDistance > 0.0)
            {
                return;
            }

            fleet.OrbitBodyId = bodyId == EntityId.Invalid ? 0 : bodyId.Id;

            if (bodyId == EntityId.Invalid)
            {
                return;
            }

            PublishRuinDiscoveryEvents(world, fleetId, NormalizeEntityId(fleet.RaceEntityId), NormalizeEntityId(fleet.SystemEntityId), bodyId, totalTime);
        }
        /// <summary>
        /// Only a stopped fleet with waypoints left is changed, and it gets the fleet's maximum
        /// speed. A maximum of 0 leaves it stopped.
        /// </summary>
        private static void RestoreSpeedIfStoppedWithWaypoints(IWorld world, EntityId fleetId, ref FleetComponent fleet)
        {
            if (fleet.Speed > 0 || !WaypointActionQueries.HasWaypoint(world, fleetId))
            {
                return;
            }

            int maxSpeed = Features.SystemView.NavalOrganizationService.ResolveFleetMaxSpeed(world, fleetId);
            if (maxSpeed > 0)
            {
                fleet.Speed = maxSpeed;
            }
        }

        /// <summary>
        /// Reports ruins and a construct on the body, each at most once for each race. Add on the
        /// discovery component returning true is taken as the first find, and a repeat arrival
        /// publishes nothing.
        /// </summary>
        private void PublishRuinDiscoveryEvents(IWorld world, EntityId fleetId, EntityId raceId, EntityId systemId, EntityId bodyId, double totalTime)
        {
            if (_eventBus is null || raceId == EntityId.Invalid)
            {
                return;
            }

            IEntityRef? bodyEntity = world.GetEntity(bodyId);
            if (bodyEntity is null)
            {
                return;
            }

            // Ruins count only while the body still has abandoned factories.
            if (bodyEntity.Has<RuinComponent>() && bodyEntity.Get<RuinComponent>().AbandonedFactories > 0)
            {
                if (!bodyEntity.Has<RuinDiscoveryComponent>())
                {
                    // The discovery record is created on the body at the first find.
                    bodyEntity.Set(new RuinDiscoveryComponent());
                }

                if (bodyEntity.Get<RuinDiscoveryComponent>().Add(raceId))
                {
                    PublishDiscoveryEvent(
                        world,
                        fleetId,
                        raceId,
                        systemId,
                        bodyId,
                        totalTime,
                        RuinsLocatedEventTypeId,
                        $"Ancient ruins have been located on {ResolveBodyName(bodyEntity)}.",
                        EventCategory.Fleet,
                        "toast_info",
                        "Ruins Located",
                        "#1d2238",
                        "#d8e2ff");
                }
            }

            if (!bodyEntity.Has<AncientConstructComponent>())
            {
                return;
            }

            if (!bodyEntity.Has<ConstructDiscoveryComponent>())
            {
                bodyEntity.Set(new ConstructDiscoveryComponent());
            }

            if (!bodyEntity.Get<ConstructDiscoveryComponent>().Add(raceId))
            {
                return;
            }

            PublishDiscoveryEvent(
                world,
                fleetId,
                raceId,
                systemId,
                bodyId,
                totalTime,
                AncientConstructEventTypeId,
                $"An ancient construct has been detected on {ResolveBodyName(bodyEntity)}.",
                EventCategory.Fleet,
                "toast_info",
                "Ancient Construct",
                "#1f2c14",
                "#e6f0c2");
        }

        /// <summary>
        /// Places the event at the body's position, or at 0,0 when the body has none, with a
        /// two-decimal jump action and the visual settings supplied by the caller.
        /// </summary>
        private void PublishDiscoveryEvent(
            IWorld world,
            EntityId fleetId,
            EntityId raceId,
            EntityId systemId,
            EntityId bodyId,
            double totalTime,
            int eventTypeId,
            string message,
            EventCategory category,
            string notificationLevel,
            string eventDescription,
            string defaultBgColor,
            string defaultFgColor)
        {
            if (_eventBus is null)
            {
                return;
            }

            double posX = 0.0;
            double posY = 0.0;
            IEntityRef? bodyEntity = world.GetEntity(bodyId);
            if (bodyEntity is not null && bodyEntity.Has<PositionComponent>())
            {
                PositionComponent bodyPos = bodyEntity.Get<PositionComponent>();
                posX = bodyPos.X;
                posY = bodyPos.Y;
            }

            _eventBus.Publish(new GameEventOccurred
            {
                EventTypeId = eventTypeId,
                Message = message,
                RaceId = raceId,
                SystemId = systemId,
                PopulationId = bodyId,
                CommanderId = EntityId.Invalid,
                FleetId = fleetId,
                Category = category,
                X = posX,
                Y = posY,
                Timestamp = totalTime,
                ToastAction = FormattableString.Invariant($"core.goto_system:x:{posX:F2}:y:{posY:F2}"),
                Persistent = false,
                NotificationLevel = notificationLevel,
                EventDescription = eventDescription,
                DefaultBgColor = defaultBgColor,
                DefaultFgColor = defaultFgColor
            });
        }

        /// <summary>
        /// Uses the trimmed metadata name, and falls back to "Body" followed by the entity id when
        /// the name is missing or blank.
        /// </summary>
        private static string ResolveBodyName(IEntityRef bodyEntity)
        {
            if (bodyEntity.Has<MetadataComponent>())
            {
                string candidate = bodyEntity.Get<MetadataComponent>().Name.ToString().Trim();
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    return candidate;
                }
            }

            return $"Body {bodyEntity.Id.Id}";
        }

        /// <summary>
        /// Destroys the waypoint's actions and then the waypoint itself. Callers repack the indices
        /// afterwards with NormalizeFleetWaypointOrderIndices.
        /// </summary>
        private void DestroyWaypointWithActions(IWorld world, EntityId waypointId)
        {
            _actionIdsToDestroy.Clear();
            world.ForEach((EntityId actionId, ref FleetWaypointAction action) =>
            {
                if (action.WaypointEntityId == waypointId.Id)
                {
                    _actionIdsToDestroy.Add(actionId);
                }
            });

            for (int i = 0; i < _actionIdsToDestroy.Count; i++)
            {
                world.DestroyEntity(_actionIdsToDestroy[i]);
            }

            world.DestroyEntity(waypointId);
        }

        /// <summary>
        /// Reused buffer of a fleet's waypoints and their old indices, filled while iterating and
        /// then sorted.
        /// </summary>
        private readonly List<(EntityId WaypointId, int OrderIndex)> _waypointsToNormalize = new();

        /// <summary>
        /// Repacks the fleet's non-negative indices to 0..n-1, keeping their order and breaking
        /// ties by entity id. For example, the indices 1, 3 (id 9) and 3 (id 4) become 0, 1 (id 4)
        /// and 2 (id 9). Negative indices are left as they are.
        /// </summary>
        private void NormalizeFleetWaypointOrderIndices(IWorld world, EntityId fleetId)
        {
            _waypointsToNormalize.Clear();
            long fleetEntityId = fleetId.Id;

            world.ForEach((EntityId waypointId, ref FleetWaypoint waypoint) =>
            {
                if (waypoint.FleetEntityId != fleetEntityId || waypoint.OrderIndex < 0)
                {
                    return;
                }

                _waypointsToNormalize.Add((waypointId, waypoint.OrderIndex));
            });

            // The same ordering as TryFindCurrentWaypoint, so the waypoint that was current stays
            // current after repacking.
            _waypointsToNormalize.Sort((left, right) =>
            {
                int byOrder = left.Item2.CompareTo(right.Item2);
                if (byOrder != 0)
                {
                    return byOrder;
                }

                return left.Item1.Id.CompareTo(right.Item1.Id);
            });

            for (int newIndex = 0; newIndex < _waypointsToNormalize.Count; newIndex++)
            {
                IEntityRef? waypointEntity = world.GetEntity(_waypointsToNormalize[newIndex].Item1);
                if (waypointEntity is null || !waypointEntity.Has<FleetWaypoint>())
                {
                    continue;
                }

                ref FleetWaypoint waypoint = ref waypointEntity.Get<FleetWaypoint>();
                waypoint.OrderIndex = newIndex;
            }
        }

        /// <summary>
        /// When a fleet has an active CycleOrders component, appends a copy of the just-completed
        /// waypoint to the end of its order list so the loop continues.
        /// When no waypoints remain, the cycle component is removed and an event is published.
        /// </summary>
        private void TryCycleCompletedOrder(IWorld world, IEntityRef fleetEntity, EntityId fleetId, ref FleetComponent fleet, in FleetWaypoint completedWaypoint, double totalTime)
        {
            // Appends a copy of the completed waypoint after the last queued one, so the route
            // repeats. Only the fields set below are copied; the completed waypoint's action
            // entities and follow or target ids are not recreated.
            if (!fleetEntity.Has<CycleOrders>())
            {
                return;
            }

            long bodyEntityId = completedWaypoint.SystemBodyEntityId;
            double destX = completedWaypoint.X;
            double destY = completedWaypoint.Y;

            // Count the waypoints still queued for this fleet.
            int waypointCount = 0;
            long fleetEntityId = fleetId.Id;
            // This count includes waypoints with a negative index.
            world.ForEach((EntityId _, ref FleetWaypoint wp) =>
            {
                if (wp.FleetEntityId == fleetEntityId) waypointCount++;
            });

            // The completed waypoint has already been destroyed, so a count of 0 means there is
            // nothing left to loop back through. The cycle is switched off and reported.
            if (waypointCount <= 0)
            {
                RemoveCycleOrdersAndNotify(world, fleetEntity, fleetId, ref fleet,
                    "Cycle Moves disabled: not enough orders to form a loop.");
                return;
            }

            // Find the maximum OrderIndex to place new waypoint at the end.
            int maxOrderIndex = -1;
            world.ForEach((EntityId _, ref FleetWaypoint wp) =>
            {
                if (wp.FleetEntityId == fleetEntityId && wp.OrderIndex > maxOrderIndex)
                {
                    maxOrderIndex = wp.OrderIndex;
                }
            });

            // For example, with the packed indices 0 and 1 remaining, the copy goes in at 2.
            int newOrderIndex = maxOrderIndex + 1;
            // The copy starts its order delay again in full.
            world.CreateEntity()
                .Set(new FleetWaypoint
                {
                    FleetEntityId = fleetEntityId,
                    OrderIndex = newOrderIndex,
                    SystemBodyEntityId = bodyEntityId,
                    X = destX,
                    Y = destY,
                    MinDistance = completedWaypoint.MinDistance,
                    OrderDelay = completedWaypoint.OrderDelay,
                    OrderDelayRemaining = completedWaypoint.OrderDelay
                });
        }

        /// <summary>
        /// Removes the cycle flag first, so the fleet stops cycling even when there is no bus to
        /// report it on.
        /// </summary>
        private void RemoveCycleOrdersAndNotify(IWorld world, IEntityRef fleetEntity, EntityId fleetId, ref FleetComponent fleet, string reason)
        {
            fleetEntity.Remove<CycleOrders>();

            if (_eventBus is null)
            {
                return;
            }

            _eventBus.Publish(new GameEventOccurred
            {
                EventTypeId = 5410,
                Message = reason,
                RaceId = NormalizeEntityId(fleet.RaceEntityId),
                SystemId = NormalizeEntityId(fleet.SystemEntityId),
                FleetId = fleetId,
                Category = EventCategory.Fleet,
                Timestamp = _updateTotalTime,
                NotificationLevel = "toast_info",
                EventDescription = "Cycle Moves Disabled",
                DefaultBgColor = "#1d2238",
                DefaultFgColor = "#d8e2ff"
            });
        }

        /// <summary>
        /// A fleet set to use maximum speed moves at its ships' current maximum. Otherwise it moves
        /// at its stored Speed.
        /// </summary>
        public static double ResolveEffectiveSpeed(IWorld world, IEntityRef fleetEntity, in FleetComponent fleet)
        {
            if (fleetEntity.Has<FleetMovementOptions>() && fleetEntity.Get<FleetMovementOptions>().UseMaximumSpeed)
            {
                return Features.SystemView.NavalOrganizationService.ResolveFleetMaxSpeed(world, fleetEntity.Id);
            }
            return fleet.Speed;
        }

        /// <summary>
        /// A body belongs to the system if FleetFactory resolves it there, or if walking up the
        /// OrbitComponent parents reaches the system id within 16 steps. A missing orbit or parent
        /// ends the walk with false.
        /// </summary>
        private static bool IsBodyInFleetSystem(IWorld world, EntityId bodyId, EntityId fleetSystemId)
        {
            EntityId normalizedBodyId = NormalizeEntityId(bodyId);
            EntityId normalizedSystemId = NormalizeEntityId(fleetSystemId);

            if (normalizedBodyId == EntityId.Invalid || normalizedSystemId == EntityId.Invalid)
            {
                return false;
            }

            if (FleetFactory.ResolveSystemEntityId(world, normalizedBodyId) == normalizedSystemId)
            {
                return true;
            }

            EntityId current = normalizedBodyId;
            for (int depth = 0; depth < 16; depth++)
            {
                if (current == normalizedSystemId)
                {
                    return true;
                }

                IEntityRef? candidate = world.GetEntity(current);
                if (candidate is null || !candidate.Has<OrbitComponent>())
                {
                    return false;
                }

                EntityId parentId = NormalizeEntityId(candidate.Get<OrbitComponent>().Parent);
                if (parentId == EntityId.Invalid)
                {
                    return false;
                }

                current = parentId;
            }

            return false;
        }

        /// <summary>
        /// A raw id of 0 or less means no entity and becomes Invalid. Any other id is rebuilt with
        /// 0 as the second constructor argument, so comparisons and lookups depend only on the Id
        /// value.
        /// </summary>
        private static EntityId NormalizeEntityId(long rawEntityId)
        {
            return rawEntityId > 0L ? new EntityId(rawEntityId, 0) : EntityId.Invalid;
        }

        private static EntityId NormalizeEntityId(EntityId entityId)
        {
            // Invalid stays Invalid, and any other id is rebuilt with 0 as its second part, so ids
            // from different sources compare equal.
            return entityId == EntityId.Invalid ? EntityId.Invalid : new EntityId(entityId.Id, 0);
        }

        /// <summary>
        /// Adds the same distance to each ship whose fleet reference points to this fleet, scanning
        /// every ship in the world.
        /// </summary>
        private static void AccumulateShipDistance(IWorld world, EntityId fleetId, double distance)
        {
            long fleetEntityId = fleetId.Id;
            world.ForEach((EntityId _, ref ShipInstance ship, ref ShipFleetRef fleetRef) =>
            {
                if (fleetRef.FleetEntityId == fleetEntityId)
                {
                    ship.DistanceTravelled += distance;
                }
            });
        }
    }
}

/*
 * Turns a standing order chosen for a fleet into immediate changes to the game world, picking a
 * handler by the order's group. Instant orders change shields, sensors, speed or the order list
 * right away. Logistics and move-to orders replace the fleet's waypoints with a new route, and
 * other orders are stored as a standing-order entity that carries the next order index. Many
 * handlers scan every entity of one component type and match on the fleet id. They collect the
 * matching ids first and act on them after the scan.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.State;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.SystemView;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Ship.Systems;
using Torlavan4X.Core.Features.Survey.Components;

namespace Torlavan4X.Core.Features.Ship.Systems
{
    /// <summary>
    /// Aurora-style conditional order dispatcher.
    /// </summary>
    internal static class ConditionalOrderDispatcher
    {
        public static void Dispatch(
            IWorld world,
            EntityId fleetId,
            AuroraStandingOrder orderType,
            bool createFleetWaypoint)
        {
            // A missing fleet, or an entity without a FleetComponent, makes the whole dispatch a
            // no-op, including the optional marker.
            var fleetRef = world.GetEntity(fleetId);
            if (fleetRef == null) return;
            if (!fleetRef.Has<FleetComponent>()) return;

            ref var fleet = ref fleetRef.Get<FleetComponent>();
            // Position, race and name are copied before the switch, so the marker records where
            // the fleet stood when the order was given.
            double fleetX = fleet.X;
            double fleetY = fleet.Y;
            long raceId = fleet.RaceEntityId;
            string fleetName = fleet.Name.ToString();

            // Orders whose group has no case of its own, including any new group, fall through to
            // the default branch.
            var group = FleetOrderRegistry.GetGroup(orderType);

            switch (group)
            {
                case AuroraStandingOrderGroup.InstantOrder:
                    ExecuteInstantAction(world, fleetId, orderType);
                    break;

                case AuroraStandingOrderGroup.Logistics:
                    CreateLogisticsWaypoint(world, fleetId, orderType);
                    break;

                case AuroraStandingOrderGroup.MoveTo:
                    ExecuteMoveToOrder(world, fleetId, orderType);
                    break;

                default:
                    CreateStandingOrderForNextTick(world, fleetId, orderType);
                    break;
            }

            // The marker is added after, and apart from, whatever the order did, so it is created
            // even when the handler changed nothing.
            if (createFleetWaypoint)
            {
                CreateFleetWaypointMarker(world, fleetId.Id, raceId, fleetName, fleetX, fleetY);
            }
        }

        private static void ExecuteInstantAction(IWorld world, EntityId fleetId, AuroraStandingOrder orderType)
        {
            // Order types in the instant group with no case here are silently ignored.
            switch (orderType)
            {
                case AuroraStandingOrder.ActivateShields:
                    SetShieldsForFleet(world, fleetId, true);
                    break;

                case AuroraStandingOrder.DeactivateShields:
                    SetShieldsForFleet(world, fleetId, false);
                    break;

                case AuroraStandingOrder.ActiveSensorsOn:
                    SetSensorsForFleet(world, fleetId, true);
                    break;

                case AuroraStandingOrder.ChangetoMaximumSpeed:
                    SetFleetMaxSpeed(world, fleetId);
                    break;

                case AuroraStandingOrder.ClearOrderList:
                    ClearOrderList(world, fleetId);
                    break;
            }
        }

        /// <summary>
        /// Affects only ships whose ShipFleetRef points at this fleet and that also carry a
        /// ShipShieldState. Other ships are skipped.
        /// </summary>
        private static void SetShieldsForFleet(IWorld world, EntityId fleetId, bool activate)
        {
            world.ForEach<ShipFleetRef>((shipId, ref fleetRef) =>
            {
                if (fleetRef.FleetEntityId != fleetId.Id) return;
                var shipRef = world.GetEntity(shipId);
                if (shipRef == null) return;
                if (!shipRef.Has<ShipShieldState>()) return;
                ref var state = ref shipRef.Get<ShipShieldState>();
                state.ShieldsRaised = activate;
                // Lowering shields also zeroes their strength, but raising them leaves the current
                // strength as it was.
                if (!activate)
                    state.CurrentStrength = 0;
            });
        }

        private static void SetSensorsForFleet(IWorld world, EntityId fleetId, bool active)
        {
            world.ForEach<ShipFleetRef>((shipId, ref fleetRef) =>
            {
                if (fleetRef.FleetEntityId != fleetId.Id) return;
                var shipRef = world.GetEntity(shipId);
                if (shipRef == null) return;
                // Ships without SensorSettings are left alone, so the flag is set only on ships
                // that have that component.
                if (!shipRef.Has<SensorSettings>()) return;
                shipRef.Get<SensorSettings>().ActiveSensorsOn = active;
            });
        }

        private static void SetFleetMaxSpeed(IWorld world, EntityId fleetId)
        {
            var fleetRef = world.GetEntity(fleetId);
            if (fleetRef == null) return;
            if (!fleetRef.Has<FleetComponent>()) return;

            // A result of zero or less is treated as unknown, and the fleet's current speed is
            // kept.
            int maxSpeed = NavalOrganizationService.ResolveFleetMaxSpeed(world, fleetId);
            if (maxSpeed > 0)
            {
                fleetRef.Get<FleetComponent>().Speed = maxSpeed;
            }
        }

        /// <summary>
        /// Removes both standing and conditional orders that belong to the fleet. Waypoints are not
        /// touched.
        /// </summary>
        private static void ClearOrderList(IWorld world, EntityId fleetId)
        {
            var toDestroy = new List<EntityId>();

            world.ForEach<FleetStandingOrder>((entityId, ref order) =>
            {
                if (order.FleetEntityId != fleetId.Id) return;
                toDestroy.Add(Normalize(entityId));
            });

            world.ForEach<FleetConditionalOrder>((entityId, ref order) =>
            {
                if (order.FleetEntityId != fleetId.Id) return;
                toDestroy.Add(Normalize(entityId));
            });

            // Entities are destroyed only after both scans finish, so nothing is removed while a
            // ForEach is running.
            for (int i = 0; i < toDestroy.Count; i++)
            {
                world.DestroyEntity(toDestroy[i]);
            }
        }

        private static void CreateLogisticsWaypoint(IWorld world, EntityId fleetId, AuroraStandingOrder orderType)
        {
            // Each logistics order maps to a waypoint action code. Both fuel-transfer orders share
            // one code, and both overhaul orders share another.
            int auroraActionType = orderType switch
            {
                AuroraStandingOrder.RefuelatColony => 100,
                AuroraStandingOrder.RefuelFromTanker => 143,
                AuroraStandingOrder.TransferFuelToColony => 105,
                AuroraStandingOrder.UnloadFuelatColonyandReturn => 105,
                AuroraStandingOrder.ResupplyatColony => 102,
                AuroraStandingOrder.ReplenishAtColony => 104,
                AuroraStandingOrder.OverhaulatColony => 124,
                AuroraStandingOrder.ReplenishOverhaul => 124,
                _ => -1
            };

            // Logistics orders not in the table above end here and change nothing.
            if (auroraActionType < 0) return;

            var fleetRef = world.GetEntity(fleetId);
            if (fleetRef == null) return;
            if (!fleetRef.Has<FleetComponent>()) return;
            ref var fleet = ref fleetRef.Get<FleetComponent>();

            var nearestColony = FindNearestColony(world, fleet.X, fleet.Y, fleet.RaceEntityId, fleet.SystemEntityId);
            // With no matching colony the method returns before any waypoints are removed, so the
            // fleet keeps its current route.
            if (nearestColony == null) return;

            var colonyPos = nearestColony.Get<PositionComponent>();
            var colonyId = nearestColony.Id;

            // The new colony waypoint replaces the whole route, and any active survey order is
            // dropped with it.
            RemoveAllWaypoints(world, fleetId);

            var waypointId = CreateWaypoint(world, fleetId, colonyId.Id, colonyPos.X, colonyPos.Y);
            AttachAction(world, waypointId, auroraActionType);

            // Replenish orders get a second action after the mapped one. ReplenishOverhaul, for
            // example, yields a waypoint with action 124 followed by 102.
            if (orderType == AuroraStandingOrder.ReplenishAtColony ||
                orderType == AuroraStandingOrder.ReplenishOverhaul)
            {
                AttachAction(world, waypointId, 102);
            }

            int maxSpeed = NavalOrganizationService.ResolveFleetMaxSpeed(world, fleetId);
            // Speed is set only for a stationary fleet (speed zero or less), so a fleet already
            // moving keeps its chosen speed.
            if (maxSpeed > 0 && fleet.Speed <= 0)
            {
                fleet.Speed = maxSpeed;
            }
        }

        /// <summary>
        /// Returns null when no colony passes the filters. Squared distances are compared, so no
        /// square root is needed. The strict less-than keeps the first colony found on a tie. From
        /// (0,0), a colony at (3,4) scores 25 and one at (6,0) scores 36, so the first is chosen.
        /// </summary>
        private static IEntityRef FindNearestColony(
            IWorld world,
            double fromX,
            double fromY,
            long raceEntityId,
            long systemEntityId)
        {
            IEntityRef nearest = null;
            double nearestDistSq = double.MaxValue;

            world.ForEach<ColonyComponent, PositionComponent>((colonyId, ref colony, ref pos) =>
            {
                // Only colonies of the fleet's own race in the fleet's system count, as positions
                // are kept per system. A fleet with no system id skips the system check.
                if (colony.OwnerRaceId.Id != raceEntityId) return;
                if (systemEntityId != 0 && FleetFactory.ResolveSystemEntityId(world, colonyId).Id != systemEntityId) return;

                double dx = pos.X - fromX;
                double dy = pos.Y - fromY;
                double distSq = dx * dx + dy * dy;
                if (distSq < nearestDistSq)
                {
                    nearestDistSq = distSq;
                    nearest = world.GetEntity(colonyId);
                }
            });

            return nearest;
        }

        /// <summary>
        /// Each matching waypoint is destroyed along with its attached actions, and the fleet's
        /// ActiveSurveyOrderComponent is removed if it has one.
        /// </summary>
        private static void RemoveAllWaypoints(IWorld world, EntityId fleetId)
        {
            var waypointIds = new List<EntityId>();
            world.ForEach<FleetWaypoint>((wpId, ref wp) =>
            {
                if (wp.FleetEntityId != fleetId.Id) return;
                waypointIds.Add(Normalize(wpId));
            });

            for (int i = 0; i < waypointIds.Count; i++)
            {
                WaypointCreationSupport.DestroyWaypointWithActions(world, waypointIds[i]);
            }

            var fleetRef = world.GetEntity(fleetId);
            if (fleetRef != null)
            {
                if (fleetRef.Has<ActiveSurveyOrderComponent>())
                {
                    fleetRef.Remove<ActiveSurveyOrderComponent>();
                }
            }
        }

        /// <summary>
        /// The move-to system first chooses targets. If it finds none, the method returns with the
        /// existing waypoints untouched.
        /// </summary>
        private static void ExecuteMoveToOrder(IWorld world, EntityId fleetId, AuroraStandingOrder orderType)
        {
            var fleetRef = world.GetEntity(fleetId);
            if (fleetRef == null) return;
            if (!fleetRef.Has<FleetComponent>()) return;

            ref var mutableFleet = ref fleetRef.Get<FleetComponent>();
            var command = new MoveToOrderExecutionSystem.Dispatch(fleetId, mutableFleet, orderType);
            var targets = MoveToOrderExecutionSystem.SelectTargets(world, command);
            if (targets.Count == 0) return;

            // Old waypoints are cleared only once targets are known, and before ProcessDispatch
            // builds the new route.
            RemoveAllWaypoints(world, fleetId);
            MoveToOrderExecutionSystem.ProcessDispatch(world, command);

            int maxSpeed = NavalOrganizationService.ResolveFleetMaxSpeed(world, fleetId);
            if (maxSpeed > 0 && mutableFleet.Speed <= 0)
            {
                mutableFleet.Speed = maxSpeed;
            }
        }

        /// <summary>
        /// The marker gets OrderIndex -1 and no body id, so it is a named point at the given
        /// coordinates rather than a step in the route.
        /// </summary>
        private static void CreateFleetWaypointMarker(
            IWorld world,
            long fleetId,
            long raceId,
            string fleetName,
            double x,
            double y)
        {
            // The name is picked before the entity is created, so the new marker is not counted
            // among the existing names.
            string waypointName = BuildUniqueWaypointName(world, fleetId, fleetName);

            var wpEntity = world.CreateEntity();
            wpEntity.Set(new ReplicationGroup { GroupId = 0 });
            wpEntity.Set(new FleetWaypoint
            {
                FleetEntityId = fleetId,
                OrderIndex = -1,
                SystemBodyEntityId = 0,
                X = x,
                Y = y
            });
            wpEntity.Set(new FleetWaypointDetails
            {
                Name = (FixedString128)waypointName,
                RaceId = raceId
            });
        }

        /// <summary>
        /// Only this fleet's waypoints with OrderIndex -1 are counted, so route waypoints never
        /// block a name. The result uses the lowest free counter from 1, which fills gaps. If
        /// "Alpha WP 1" and "Alpha WP 3" exist, the result is "Alpha WP 2".
        /// </summary>
        private static string BuildUniqueWaypointName(IWorld world, long fleetId, string fleetName)
        {
            var existingNames = new HashSet<string>();
            world.ForEach<FleetWaypoint, FleetWaypointDetails>((wpId, ref wp, ref details) =>
            {
                if (wp.FleetEntityId != fleetId) return;
                if (wp.OrderIndex != -1) return;
                existingNames.Add(details.Name.ToString());
            });

            int counter = 1;
            while (existingNames.Contains($"{fleetName} WP {counter}"))
            {
                counter++;
            }

            return $"{fleetName} WP {counter}";
        }

        /// <summary>
        /// The order is only recorded here, with the next free index, for later processing.
        /// </summary>
        private static void CreateStandingOrderForNextTick(IWorld world, EntityId fleetId, AuroraStandingOrder orderType)
        {
            var entity = world.CreateEntity();
            entity.Set(new FleetStandingOrder
            {
                FleetEntityId = fleetId.Id,
                OrderIndex = ResolveNextOrderIndex(world, fleetId),
                StandingOrderType = (int)orderType
            });
        }

        /// <summary>
        /// Returns one more than the highest index held by this fleet's standing orders, or 0 when
        /// it has none. Indices 0 and 4 give 5. Because the value starts at 0, negative indices
        /// never yield a negative result.
        /// </summary>
        private static int ResolveNextOrderIndex(IWorld world, EntityId fleetId)
        {
            int maxIndex = 0;
            world.ForEach<FleetStandingOrder>((entityId, ref order) =>
            {
                if (order.FleetEntityId != fleetId.Id) return;
                maxIndex = Math.Max(maxIndex, order.OrderIndex + 1);
            });

            return maxIndex;
        }

        private static EntityId CreateWaypoint(IWorld world, EntityId fleetId, long targetBodyId, double x, double y)
        {
            return WaypointCreationSupport.CreateWaypoint(world, fleetId, 0, targetBodyId, x, y);
        }

        private static void AttachAction(IWorld world, EntityId waypointId, int actionType)
        {
            WaypointCreationSupport.AttachAction(world, waypointId, actionType, 0, null);
        }

        /// <summary>
        /// Keeps the Id and replaces the second part with 0, while Invalid stays Invalid. Ids
        /// collected in the scans go through this before they are destroyed.
        /// </summary>
        private static EntityId Normalize(EntityId entityId)
        {
            return entityId == EntityId.Invalid ? EntityId.Invalid : new EntityId(entityId.Id, 0);
        }
    }
}

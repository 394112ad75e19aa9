/*
 * Turns logistics standing orders into actions for fleets that have no waypoint yet.
 * CollectStandingOrders picks, per fleet, the supported order with the lowest OrderIndex.
 * CollectPendingDispatches then keeps fleets that have FleetComponent, do not ignore standing
 * orders and have no waypoint. ProcessDispatch applies each one in one of two ways. The two
 * overhaul orders move idle ships' maintenance state directly; every other order creates a
 * waypoint at the fleet's current body and coordinates with one or two action codes. Nothing is
 * kept between updates.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;

namespace Torlavan4X.Core.Features.Ship.Systems
{
    /// <summary>
    /// Applies Aurora's logistics standing orders by writing action waypoints at the fleet's
    /// current location, or by starting maintenance right away for overhaul orders.
    /// </summary>
    [ModSystem(group: SystemGroup.Pipeline)]
    [RunPhase(SystemRunPhase.PreSim)]
    [RunOrder(6)]
    public sealed class LogisticsStandingOrderExecutionSystem : ISystem
    {
        /// <summary>
        /// Filter applied before the per-fleet lowest-index comparison. For example, an unsupported
        /// order at index 0 cannot hide a supported order at index 1.
        /// </summary>
        private static readonly AuroraStandingOrder[] SupportedOrders =
        {
            AuroraStandingOrder.ReplenishAtColony,
            AuroraStandingOrder.RefuelatColony,
            AuroraStandingOrder.RefuelFromTanker,
            AuroraStandingOrder.TransferFuelToColony,
            AuroraStandingOrder.UnloadFuelatColonyandReturn,
            AuroraStandingOrder.ResupplyatColony,
            AuroraStandingOrder.OverhaulatColony,
            AuroraStandingOrder.ReplenishOverhaul,
        };

        public void Update(IWorld world, GameTime time)
        {
            if (time.DeltaTime <= 0.0)
                return;

            // Fleet id mapped to the single order chosen for it this tick.
            Dictionary<long, AuroraStandingOrder> standingOrders = CollectStandingOrders(world);
            if (standingOrders.Count == 0)
                return;

            // Dispatches are gathered during the fleet scan and applied only after it ends, so
            // waypoints and maintenance changes are made outside that ForEach.
            List<(EntityId FleetId, FleetComponent Fleet, AuroraStandingOrder Order)> pending =
                CollectPendingDispatches(world, standingOrders);

            for (int p = 0; p < pending.Count; p++)
                ProcessDispatch(world, pending[p]);
        }

        private static Dictionary<long, AuroraStandingOrder> CollectStandingOrders(IWorld world)
        {
            // Tracks each fleet's lowest OrderIndex seen so far, next to the order it came from.
            // Example: orders RefuelatColony at index 2 and ResupplyatColony at index 0 leave
            // ResupplyatColony, whatever the visit order.
            Dictionary<long, int> bestByFleet = new Dictionary<long, int>();
            Dictionary<long, AuroraStandingOrder> ordersByFleet = new Dictionary<long, AuroraStandingOrder>();

            world.ForEach((EntityId _, ref FleetStandingOrder order) =>
            {
                AuroraStandingOrder mapped = (AuroraStandingOrder)order.StandingOrderType;
                if (!IsSupported(mapped))
                    return;

                int currentBest;
                // Equal indexes keep the earlier order.
                if (bestByFleet.TryGetValue(order.FleetEntityId, out currentBest)
                    && order.OrderIndex >= currentBest)
                    return;

                bestByFleet[order.FleetEntityId] = order.OrderIndex;
                ordersByFleet[order.FleetEntityId] = mapped;
            });

            return ordersByFleet;
        }

        /// <summary>
        /// Linear scan of the eight-entry SupportedOrders array.
        /// </summary>
        private static bool IsSupported(AuroraStandingOrder order)
        {
            for (int i = 0; i < SupportedOrders.Length; i++)
            {
                if (SupportedOrders[i] == order)
                    return true;
            }

            return false;
        }

        private static List<(EntityId FleetId, FleetComponent Fleet, AuroraStandingOrder Order)>
            CollectPendingDispatches(IWorld world, IReadOnlyDictionary<long, AuroraStandingOrder> standingOrders)
        {
            List<(EntityId FleetId, FleetComponent Fleet, AuroraStandingOrder Order)> pending =
                new List<(EntityId FleetId, FleetComponent Fleet, AuroraStandingOrder Order)>();

            world.ForEach((EntityId fleetId, ref FleetComponent fleet) =>
            {
                AuroraStandingOrder order;
                // Fleets with no chosen order are dropped here, and so are standing orders whose
                // fleet has no FleetComponent.
                if (!standingOrders.TryGetValue(fleetId.Id, out order))
                    return;

                if (fleet.IgnoreStandingOrders)
                    return;

                // If HasWaypoint reports a waypoint, the fleet is skipped, so a standing order
                // only produces a new waypoint once the fleet reports none. This also stops a new
                // waypoint being added every tick.
                if (WaypointCreationSupport.HasWaypoint(world, new EntityId(fleetId.Id)))
                    return;

                // The tuple holds the fleet's values as read during this scan;
                // CreateLogisticsWaypoint later takes its position from them.
                pending.Add((new EntityId(fleetId.Id), fleet, order));
            });

            return pending;
        }

        private static void ProcessDispatch(IWorld world, (EntityId FleetId, FleetComponent Fleet, AuroraStandingOrder Order) dispatch)
        {
            // Both overhaul orders bypass waypoint creation entirely, even though
            // ResolveLogisticsActionType has codes for them.
            if (dispatch.Order == AuroraStandingOrder.OverhaulatColony ||
                dispatch.Order == AuroraStandingOrder.ReplenishOverhaul)
            {
                ExecuteImmediateLogistics(world, dispatch.FleetId, dispatch.Order);
                return;
            }

            CreateLogisticsWaypoint(world, dispatch.FleetId, dispatch.Fleet, dispatch.Order);
        }

        private static void ExecuteImmediateLogistics(IWorld world, EntityId fleetId, AuroraStandingOrder order)
        {
            // Walks every ship in the world and acts only on those whose ShipFleetRef points at
            // this fleet.
            world.ForEach((EntityId shipId, ref ShipFleetRef fleetRef) =>
            {
                if (fleetRef.FleetEntityId != fleetId.Id)
                    return;

                IEntityRef shipRef = world.GetEntity(shipId);
                // Ships without ShipMaintenanceState are left alone.
                if (shipRef == null || !shipRef.Has<ShipMaintenanceState>())
                    return;

                ref ShipMaintenanceState maintenance = ref shipRef.Get<ShipMaintenanceState>();
                // Only ships in state 0 move to state 1; ships already in another state keep it,
                // so repeated dispatches do not reset them.
                if (maintenance.State != 0)
                    return;

                maintenance.State = 1;
            });
        }

        private static void CreateLogisticsWaypoint(IWorld world, EntityId fleetId, FleetComponent fleet, AuroraStandingOrder order)
        {
            // A negative result means the order has no action code, and nothing is created.
            int actionType = ResolveLogisticsActionType(order);
            if (actionType < 0)
                return;

            // The new waypoint takes the next order index after the fleet's existing ones,
            // positioned at the fleet's current orbit body and X/Y.
            int nextOrder = WaypointCreationSupport.ResolveNextWaypointOrderIndex(world, fleetId);
            EntityId waypointId = WaypointCreationSupport.CreateWaypoint(
                world,
                fleetId,
                nextOrder,
                fleet.OrbitBodyId,
                fleet.X,
                fleet.Y);

            WaypointCreationSupport.AttachAction(world, waypointId, actionType);

            // Replenish orders get a second action on the same waypoint, with the code that
            // ResupplyatColony maps to.
            if (order == AuroraStandingOrder.ReplenishAtColony ||
                order == AuroraStandingOrder.ReplenishOverhaul)
            {
                WaypointCreationSupport.AttachAction(
                    world,
                    waypointId,
                    102);
            }
        }

        private static int ResolveLogisticsActionType(AuroraStandingOrder order)
        {
            // Some orders share a code: TransferFuelToColony and UnloadFuelatColonyandReturn map
            // to 105, and both overhaul orders map to 124.
            switch (order)
            {
                case AuroraStandingOrder.RefuelatColony:
                    return 100;
                case AuroraStandingOrder.RefuelFromTanker:
                    return 143;
                case AuroraStandingOrder.TransferFuelToColony:
                    return 105;
                case AuroraStandingOrder.UnloadFuelatColonyandReturn:
                    return 105;
                case AuroraStandingOrder.ResupplyatColony:
                    return 102;
                case AuroraStandingOrder.ReplenishAtColony:
                    return 104;
                case AuroraStandingOrder.OverhaulatColony:
                    return 124;
                case AuroraStandingOrder.ReplenishOverhaul:
                    return 124;
                // Any order outside the switch yields -1, which CreateLogisticsWaypoint treats as
                // "create nothing".
                default:
                    return -1;
            }
        }
    }
}

/*
 * Each simulation tick, this turns fleet standing orders into one move waypoint for each fleet
 * that has none. Update first picks, for each fleet, the supported standing order with the lowest
 * OrderIndex. It then walks the fleets and queues a Dispatch for each one that has such an order,
 * has no waypoint and, when stabilising, can stabilise. Waypoints are created only after that pass
 * ends: ProcessDispatch asks SelectTargets for candidates, takes the first, and writes a waypoint
 * with an action from ResolveActionType.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Terraforming.Components;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Industry;

namespace Torlavan4X.Core.Features.Ship.Systems;

[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.Tick)]
[RunOrder(5)]
public sealed class MoveToOrderExecutionSystem : ISystem
{
    /// <summary>
    /// Standing orders of any other type are dropped in CollectStandingOrders, so a fleet whose
    /// only orders are unsupported never gets a dispatch here.
    /// </summary>
    private static readonly AuroraStandingOrder[] SupportedOrders =
    [
        AuroraStandingOrder.MovetoEntryJumpPoint,
        AuroraStandingOrder.StabiliseNearestJumpPoint,
        AuroraStandingOrder.MovetoGasGiantwithSorium,
        AuroraStandingOrder.MovetoGasGiantwithSorium10mPop,
        AuroraStandingOrder.TerraformColony,
        AuroraStandingOrder.MoveToFleetWaypoint
    ];

    public void Update(IWorld world, GameTime time)
    {
        // A zero or negative delta does nothing, so no waypoints are created on a tick with no
        // elapsed time.
        if (time.DeltaTime <= 0)
            return;

        var standingOrders = CollectStandingOrders(world);
        if (standingOrders.Count == 0)
            return;

        var pending = CollectPendingDispatches(world, standingOrders);

        for (var i = 0; i < pending.Count; i++)
            ProcessDispatch(world, pending[i]);
    }

    /// <summary>
    /// Returns one order per fleet id, keyed by the FleetEntityId stored on the order rather than
    /// by the order entity.
    /// </summary>
    private static Dictionary<long, AuroraStandingOrder> CollectStandingOrders(IWorld world)
    {
        var bestByFleet = new Dictionary<long, int>();
        var ordersByFleet = new Dictionary<long, AuroraStandingOrder>();

        world.ForEach((EntityId _, ref FleetStandingOrder order) =>
        {
            var type = (AuroraStandingOrder)order.StandingOrderType;
            if (!IsSupported(type)) return;

            // The strict comparison keeps the lowest OrderIndex whatever order entities are
            // visited in: orders at index 3 then 1 end with index 1. On an equal index the order
            // seen first stays.
            if (bestByFleet.TryGetValue(order.FleetEntityId, out var existingOrderIndex) &&
                order.OrderIndex >= existingOrderIndex)
                return;

            bestByFleet[order.FleetEntityId] = order.OrderIndex;
            ordersByFleet[order.FleetEntityId] = type;
        });

        return ordersByFleet;
    }

    private static bool IsSupported(AuroraStandingOrder order)
    {
        for (var i = 0; i < SupportedOrders.Length; i++)
        {
            if (SupportedOrders[i] == order)
                return true;
        }

        return false;
    }

    private static List<Dispatch> CollectPendingDispatches(
        IWorld world,
        IReadOnlyDictionary<long, AuroraStandingOrder> standingOrders)
    {
        var pending = new List<Dispatch>();

        world.ForEach((EntityId fleetId, ref FleetComponent fleet) =>
        {
            // The standing-order map is keyed by raw fleet id, so it is looked up with fleetId.Id.
            if (!standingOrders.TryGetValue(fleetId.Id, out var order))
                return;

            // A fleet that already has any waypoint is skipped. This keeps the order from adding a
            // new waypoint every tick; it acts again only once the fleet's waypoints are gone.
            if (WaypointCreationSupport.HasWaypoint(world, new EntityId(fleetId.Id, 0)))
                return;

            // Stabilisation orders are queued only for fleets that pass the stabilisation system's
            // capability check; other orders need no such check.
            if (order == AuroraStandingOrder.StabiliseNearestJumpPoint &&
                !JumpPointStabilizationSystem.FleetHasStabilizationCapability(world, new EntityId(fleetId.Id, 0)))
                return;

            // The dispatch carries the fleet component as read during this pass, and
            // ProcessDispatch uses its position, system, race and orbit from that.
            pending.Add(new Dispatch(new EntityId(fleetId.Id, 0), fleet, order));
        });

        return pending;
    }

    internal readonly record struct Dispatch(
        EntityId FleetId,
        FleetComponent Fleet,
        AuroraStandingOrder Order);

    /// <summary>
    /// Works on one dispatch at a time and leaves the world alone when no target is found. Because
    /// the fleet still has no waypoint, the same order is tried again next tick.
    /// </summary>
    internal static void ProcessDispatch(IWorld world, Dispatch dispatch)
    {
        var targets = SelectTargets(world, dispatch);
        if (targets.Count == 0) return;

        // Every list but the entry jump point one is sorted nearest first, so this is the closest
        // candidate; the entry jump point list holds at most one.
        var target = targets[0];
        // A fleet in orbit of that body is where the order sends it. A move there would take it out
        // of orbit to catch up with the body, for whole frames at 3600x and faster.
        if (dispatch.Fleet.OrbitBodyId > 0 && target.TargetBodyId == dispatch.Fleet.OrbitBodyId) return;
        // The new waypoint takes the next order index for this fleet, so it comes after any index
        // already in use.
        var nextOrderIndex = WaypointCreationSupport.ResolveNextWaypointOrderIndex(world, dispatch.FleetId);
        var waypointId = WaypointCreationSupport.CreateWaypoint(world, dispatch.FleetId, nextOrderIndex, target.TargetBodyId, target.X, target.Y);
        var actionType = ResolveActionType(dispatch.Order);
        // The action is attached after the waypoint exists, because it needs the waypoint's id.
        WaypointCreationSupport.AttachAction(world, waypointId, actionType, 0, null);
    }

    /// <summary>
    /// Only the two jump point orders get their own action types; the gas giant, terraform and
    /// fleet waypoint orders all map to 62.
    /// </summary>
    internal static int ResolveActionType(AuroraStandingOrder order) => order switch
    {
        AuroraStandingOrder.MovetoEntryJumpPoint => 70,
        AuroraStandingOrder.StabiliseNearestJumpPoint => 4,
        _ => 62
    };

    /// <summary>
    /// An order without a case yields an empty list, which ProcessDispatch treats as nothing to do.
    /// </summary>
    internal static List<Target> SelectTargets(IWorld world, Dispatch dispatch)
    {
        return dispatch.Order switch
        {
            AuroraStandingOrder.MovetoEntryJumpPoint => FindEntryJumpPoint(world, dispatch),
            AuroraStandingOrder.StabiliseNearestJumpPoint => FindUnstabilizedJumpPoints(world, dispatch),
            AuroraStandingOrder.MovetoGasGiantwithSorium => FindSoriumGasGiants(world, dispatch, 0),
            AuroraStandingOrder.MovetoGasGiantwithSorium10mPop => FindSoriumGasGiants(world, dispatch, 10_000_000L),
            AuroraStandingOrder.TerraformColony => FindTerraformColonies(world, dispatch),
            AuroraStandingOrder.MoveToFleetWaypoint => FindFleetWaypoints(world, dispatch),
            _ => new List<Target>()
        };
    }

    private static List<Target> FindEntryJumpPoint(IWorld world, Dispatch dispatch)
    {
        // An entry jump point id of zero or below means none is recorded, so there is no target.
        if (dispatch.Fleet.EntryJumpPointEntityId <= 0)
            return new List<Target>();

        var jpId = new EntityId(dispatch.Fleet.EntryJumpPointEntityId, 0);
        var entity = world.GetEntity(jpId);
        // A missing entity, or one without a jump point component, also gives no target rather
        // than an error.
        if (entity == null || !entity.Has<JumpPointComponent>())
            return new List<Target>();

        var jp = entity.Get<JumpPointComponent>();
        return new List<Target>(1)
        {
            new(jpId.Id, jp.X, jp.Y, GetDistanceSquared(dispatch.Fleet.X, dispatch.Fleet.Y, jp.X, jp.Y))
        };
    }

    private static List<Target> FindUnstabilizedJumpPoints(IWorld world, Dispatch dispatch)
    {
        var targets = new List<Target>();

        world.ForEach((EntityId jpId, ref JumpPointComponent jp) =>
        {
            // Only jump points in the fleet's own system count, and any with JumpGateStrength
            // above zero are left out.
            if (jp.SystemEntityId != dispatch.Fleet.SystemEntityId) return;
            if (jp.JumpGateStrength > 0) return;

            targets.Add(new Target(
                jpId.Id,
                jp.X,
                jp.Y,
                GetDistanceSquared(dispatch.Fleet.X, dispatch.Fleet.Y, jp.X, jp.Y)));
        });

        // Sorting on squared distance gives the same order as true distance: a point at (3,4) from
        // the fleet scores 25 and comes before one at (6,0), which scores 36.
        targets.Sort((a, b) => a.DistanceSquared.CompareTo(b.DistanceSquared));
        return targets;
    }

    private static List<Target> FindSoriumGasGiants(IWorld world, Dispatch dispatch, long minPopulation)
    {
        var targets = new List<Target>();
        // Sorium is found as the harvester finds it: deposits of the Sorium mineral alone.
        var soriumHandle = IndustryFeature.Templates?.GetResourceHandle("p4x.sorium") ?? -1;

        world.ForEach((EntityId bodyId, ref CelestialBodyComponent body, ref PositionComponent pos) =>
        {
            // Only gas giants and superjovians are candidates.
            if (body.Type != CelestialType.GasGiant && body.Type != CelestialType.Superjovian) return;
            // Only the fleet's system counts, as positions are kept per system; a fleet with no
            // system id skips the check.
            if (dispatch.Fleet.SystemEntityId != 0 && FleetFactory.ResolveSystemEntityId(world, bodyId).Id != dispatch.Fleet.SystemEntityId) return;

            var bid = bodyId;
            var hasSorium = false;
            // Every mineral deposit is scanned for each candidate body; one deposit of Sorium on
            // this body with a positive amount is enough.
            world.ForEach((EntityId _, ref MineralDepositComponent deposit) =>
            {
                if (deposit.BodyId.Id == bid.Id && deposit.MineralId == soriumHandle && deposit.CurrentAmount > 0)
                    hasSorium = true;
            });

            if (!hasSorium)
                return;

            // A minimum of zero skips the population check entirely; otherwise the gas giant
            // itself must hold that population.
            if (minPopulation > 0)
            {
                var hasPop = false;
                world.ForEach((EntityId popId, ref PopulationComponent pop) =>
                {
                    // The population must sit on the same entity id as the body, and it qualifies
                    // when its count is at or above the minimum.
                    if (popId.Id == bid.Id && pop.Count >= minPopulation)
                        hasPop = true;
                });

                if (!hasPop) return;
            }

            var x = pos.X;
            var y = pos.Y;
            targets.Add(new Target(bodyId.Id, x, y, GetDistanceSquared(dispatch.Fleet.X, dispatch.Fleet.Y, x, y)));
        });

        targets.Sort((a, b) => a.DistanceSquared.CompareTo(b.DistanceSquared));
        return targets;
    }

    private static List<Target> FindTerraformColonies(IWorld world, Dispatch dispatch)
    {
        var targets = new List<Target>();
        var fleetRaceId = dispatch.Fleet.RaceEntityId;

        world.ForEach((EntityId colonyId, ref ColonyComponent colony, ref TerraformTargetComponent terraformTarget, ref PositionComponent pos) =>
        {
            // Only colonies owned by the fleet's race in the fleet's system are candidates; a
            // fleet with no system id skips the system check.
            if (colony.OwnerRaceId.Id != fleetRaceId) return;
            if (dispatch.Fleet.SystemEntityId != 0 && FleetFactory.ResolveSystemEntityId(world, colonyId).Id != dispatch.Fleet.SystemEntityId) return;

            // A colony counts as a terraform target when it is set to auto-terraform or names a
            // target gas id above zero.
            var hasTarget = terraformTarget.AutoTerraform || terraformTarget.TargetGasId > 0;
            if (!hasTarget) return;

            var x = pos.X;
            var y = pos.Y;
            targets.Add(new Target(colonyId.Id, x, y, GetDistanceSquared(dispatch.Fleet.X, dispatch.Fleet.Y, x, y)));
        });

        targets.Sort((a, b) => a.DistanceSquared.CompareTo(b.DistanceSquared));
        return targets;
    }

    private static List<Target> FindFleetWaypoints(IWorld world, Dispatch dispatch)
    {
        var targets = new List<Target>();

        world.ForEach((EntityId wpId, ref FleetWaypointDetails details) =>
        {
            // Only waypoints of the fleet's own race are candidates.
            if (details.RaceId != dispatch.Fleet.RaceEntityId) return;

            var wpEntity = world.GetEntity(wpId);
            if (wpEntity == null || !wpEntity.Has<FleetWaypoint>())
                return;

            var wp = wpEntity.Get<FleetWaypoint>();
            // Waypoints belonging to the dispatching fleet are skipped, so the fleet is sent to
            // another fleet's waypoint.
            if (wp.FleetEntityId == dispatch.FleetId.Id) return;

            // The target takes the waypoint's system body id and coordinates, so the new waypoint
            // copies the other fleet's waypoint position.
            targets.Add(new Target(
                wp.SystemBodyEntityId,
                wp.X,
                wp.Y,
                GetDistanceSquared(dispatch.Fleet.X, dispatch.Fleet.Y, wp.X, wp.Y)));
        });

        targets.Sort((a, b) => a.DistanceSquared.CompareTo(b.DistanceSquared));
        return targets;
    }

    /// <summary>
    /// TargetBodyId is the id the new waypoint is given; DistanceSquared is used only to sort the
    /// candidates.
    /// </summary>
    internal readonly record struct Target(
        long TargetBodyId,
        double X,
        double Y,
        double DistanceSquared);

    /// <summary>
    /// Squared Euclidean distance, with no square root: a dx of 3 and a dy of 4 give 25. Since it
    /// only ranks targets, the missing root does not change their order.
    /// </summary>
    private static double GetDistanceSquared(double sx, double sy, double tx, double ty)
    {
        var dx = tx - sx;
        var dy = ty - sy;
        return dx * dx + dy * dy;
    }
}

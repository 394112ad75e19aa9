/*
 * Fires conditional fleet orders once per tick by checking each FleetConditionalOrder against the
 * state of its fleet. Update first builds a per-tick set of fleets that already hold a logistics
 * waypoint. It then filters each order, evaluates its condition through EvaluateCondition, and
 * queues each order that matches. The queued orders are handed to ConditionalOrderDispatcher only
 * after the scan ends. The evaluator methods only read the world; fuel and supply checks return
 * fleet-wide ratios, and the other checks return flags.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Colony.Data;
using Torlavan4X.Core.Features.Diplomacy.Components;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Industry.Data;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Race;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Ship.Systems;
using Torlavan4X.Core.Features.SystemView;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Ship.Systems;

/// <summary>
/// Evaluates all FleetConditionalOrder entities each real-time tick and fires
/// matching orders. Runs every tick (DeltaTime &gt; 0) with no Period throttle.
///
/// Runs at order 3, before FleetMovementSystem (4), so a conditional order can
/// insert movement waypoints that get processed in the same tick.
/// </summary>
[ModSystem(SystemGroup.Gameplay)]
[RunPhase(SystemRunPhase.Update)]
[RunOrder(3)]
public sealed class ConditionalOrderEvaluatorSystem : ISystem
{
    /// <summary>
    /// Works in four passes: waypoint actions, then waypoints, then conditional orders, then the
    /// queued dispatches. Nothing is kept between ticks, so a condition that stays true fires again
    /// on every later tick.
    /// </summary>
    public void Update(IWorld world, GameTime time)
    {
        // A zero or negative delta, such as while the game is paused, skips all evaluation, so no
        // order fires.
        if (time.DeltaTime <= 0)
            return;

        // Collect all (fleetId, actionType, createFleetWaypoint) to fire after iteration
        var pending = new List<(EntityId FleetId, AuroraStandingOrder OrderType, bool CreateFleetWaypoint)>();

        // The action type is stored on FleetWaypointAction and the owning fleet on FleetWaypoint.
        // Getting from a logistics action to its fleet therefore takes two passes, joined through
        // the waypoint entity id.
        var logisticsWaypointIds = new HashSet<long>();
        world.ForEach<FleetWaypointAction>((_, ref action) =>
        {
            if (IsLogisticsAction(action.ActionType))
                logisticsWaypointIds.Add(action.WaypointEntityId);
        });

        // Build fast lookup: fleet EntityIds that already have a logistics waypoint
        var fleetsWithLogisticsWaypoints = new HashSet<long>();
        // Any fleet whose waypoint has at least one matching action lands in this set.
        world.ForEach<FleetWaypoint>((wpId, ref wp) =>
        {
            if (logisticsWaypointIds.Contains(wpId.Id))
                fleetsWithLogisticsWaypoints.Add(wp.FleetEntityId);
        });

        // The cheap checks run before EvaluateCondition, which may scan every ship or sensor
        // contact in the world.
        world.ForEach<FleetConditionalOrder>((_, ref order) =>
        {
            if (order.ConditionType == 0) // None — never fires at runtime
                return;

            // An order whose fleet id no longer resolves to an entity with FleetComponent is
            // skipped. The order stays in the world and is skipped again on each tick.
            var fleetEntityRef = world.GetEntity(new EntityId(order.FleetEntityId));
            if (fleetEntityRef is null || !fleetEntityRef.Has<FleetComponent>())
                return;

            // Honor the per-fleet IgnoreConditionalOrders flag.
            if (fleetEntityRef.Get<FleetComponent>().IgnoreConditionalOrders)
                return;

            // Non-instant orders do not fire while the fleet already has a logistics waypoint
            if (FleetOrderRegistry.GetGroup((AuroraStandingOrder)order.StandingOrderType) != AuroraStandingOrderGroup.InstantOrder
                && fleetsWithLogisticsWaypoints.Contains(fleetEntityRef.Id.Id))
                return;

            // The fleet's own resolved id is passed on rather than rebuilding it from
            // order.FleetEntityId.
            if (!EvaluateCondition(
                    world,
                    fleetEntityRef.Id,
                    (AuroraFleetCondition)order.ConditionType,
                    time))
                return;

            pending.Add((fleetEntityRef.Id, (AuroraStandingOrder)order.StandingOrderType, order.CreateFleetWaypoint));
        });

        // Dispatch waits until the scan is over, so waypoints created here do not change the world
        // while ForEach runs. The logistics set is not rebuilt between dispatches. As a result,
        // two matching orders for one fleet can both fire in the same tick.
        for (int i = 0; i < pending.Count; i++)
            ExecuteAction(world, pending[i].FleetId, pending[i].OrderType, pending[i].CreateFleetWaypoint);
    }

    /// <summary>
    /// Maps a condition to its check; any condition not listed here, including future enum values,
    /// returns false. Thresholds are inclusive. A fleet at exactly 0.10 fuel therefore satisfies
    /// FuelLessThan10 as well as FuelLessThan20.
    /// </summary>
    internal static bool EvaluateCondition(
        IWorld world, EntityId fleetId, AuroraFleetCondition condition, GameTime time)
    {
        switch (condition)
        {
            case AuroraFleetCondition.FuelTanksFull:
                // This needs the summed fuel to reach the summed capacity, so one partly empty
                // ship can hold back the whole fleet.
                return EvaluateFuelLevel(world, fleetId) >= 1.0;

            case AuroraFleetCondition.FuelLessThan10:
                return EvaluateFuelLevel(world, fleetId) <= 0.10;

            case AuroraFleetCondition.FuelLessThan20:
                return EvaluateFuelLevel(world, fleetId) <= 0.20;

            case AuroraFleetCondition.FuelLessThan30:
                return EvaluateFuelLevel(world, fleetId) <= 0.30;

            case AuroraFleetCondition.FuelLessThan40:
                return EvaluateFuelLevel(world, fleetId) <= 0.40;

            case AuroraFleetCondition.FuelLessThan50:
                return EvaluateFuelLevel(world, fleetId) <= 0.50;

            // The supply ratio compares stored points with annual consumption. For example, 50
            // points against a yearly rate of 200 gives 0.25. That fires the LessThan30 condition
            // but not the LessThan20 one.
            case AuroraFleetCondition.SupplyPointsLessThan10:
                return EvaluateSupplyLevel(world, fleetId) <= 0.10;

            case AuroraFleetCondition.SupplyPointsLessThan20:
                return EvaluateSupplyLevel(world, fleetId) <= 0.20;

            case AuroraFleetCondition.SupplyPointsLessThan30:
                return EvaluateSupplyLevel(world, fleetId) <= 0.30;

            case AuroraFleetCondition.CurrentSpeedNotEqualtoMax:
                return EvaluateSpeedNotMax(world, fleetId);

            case AuroraFleetCondition.DeploymentExceeded:
                return EvaluateDeploymentExceeded(world, fleetId, time);

            case AuroraFleetCondition.HostileActiveShipContactinSystem:
                return EvaluateHostileContactInSystem(world, fleetId);

            default:
                return false;
        }
    }

    // ------------------------------------------------------------------ //
    // Condition evaluators                                                //
    // ------------------------------------------------------------------ //

    internal static double EvaluateFuelLevel(IWorld world, EntityId fleetId)
    {
        // Fuel and capacity are summed across all ships before dividing, so large tanks weigh more
        // than small ones. Ships that lack ShipResources or a resolvable fuel profile add nothing.
        double totalFuel = 0;
        double totalCapacity = 0;

        // Every ship in the world is visited, and ships belonging to other fleets are dropped by
        // the id check.
        world.ForEach<ShipInstance, ShipFleetRef>((shipId, ref _, ref fleetRef) =>
        {
            if (fleetRef.FleetEntityId != fleetId.Id)
                return;

            var entity = world.GetEntity(shipId);
            if (entity is null || !entity.Has<ShipResources>())
                return;

            if (!ShipFuelSupport.TryResolveFuelProfile(world, entity, out var fuelProfile))
                return;

            totalFuel += fuelProfile.Fuel;
            totalCapacity += fuelProfile.FuelCapacity;
        });

        // A fleet with no counted capacity, including one with no ships, reports 1.0. It then
        // counts as full and never as low on fuel.
        return totalCapacity > 0 ? totalFuel / totalCapacity : 1.0;
    }

    internal static double EvaluateSupplyLevel(IWorld world, EntityId fleetId)
    {
        double totalSupply = 0;
        double totalAnnualRate = 0;

        world.ForEach<ShipInstance, ShipFleetRef>((shipId, ref _, ref fleetRef) =>
        {
            if (fleetRef.FleetEntityId != fleetId.Id)
                return;

            var entity = world.GetEntity(shipId);
            if (entity is null)
                return;

            // Supply and rate are summed on their own. A ship that has only one of the two
            // components still moves only that total.
            if (entity.Has<ShipResources>())
                totalSupply += entity.Get<ShipResources>().MaintSupplyPoints;

            if (entity.Has<ShipMaintenanceState>())
                totalAnnualRate += entity.Get<ShipMaintenanceState>().ClassMspRate;
        });

        // With no rate at all, the result is 1.0, so no supply-low condition can fire.
        return totalAnnualRate > 0 ? totalSupply / totalAnnualRate : 1.0;
    }

    internal static bool EvaluateSpeedNotMax(IWorld world, EntityId fleetId)
    {
        var fleetRef = world.GetEntity(fleetId);
        if (fleetRef is null || !fleetRef.Has<FleetComponent>())
            return false;

        var fleet = fleetRef.Get<FleetComponent>();
        int fleetMax = NavalOrganizationService.ResolveFleetMaxSpeed(world, fleetId);
        // A resolved maximum of zero or less, such as a fleet that cannot move, never counts as
        // below maximum.
        return fleetMax > 0 && fleet.Speed != fleetMax;
    }

    /// <summary>
    /// One month in game seconds: 2,629,800 × 12 = 31,557,600 seconds per year.
    /// </summary>
    private const double GameSecondsPerMonth = 2_629_800.0;

    /// <summary>
    /// True as soon as one ship in the fleet has been out longer than its class's PlannedDeployment
    /// months, counted from LastLaunchGameTime.
    /// </summary>
    internal static bool EvaluateDeploymentExceeded(IWorld world, EntityId fleetId, GameTime time)
    {
        var fleetRef = world.GetEntity(fleetId);
        if (fleetRef is null || !fleetRef.Has<FleetComponent>())
            return false;

        bool anyExceeded = false;
        world.ForEach<ShipTimestamps, ShipFleetRef, ShipClassRef>((_, ref timestamps, ref fleetRef2, ref classRef) =>
        {
            // Once a ship has exceeded, ForEach still visits the rest, but each later call returns
            // at once.
            if (fleetRef2.FleetEntityId != fleetId.Id || anyExceeded)
                return;

            var classEntity = world.GetEntity(new EntityId(classRef.ClassEntityId));
            if (classEntity is null || !classEntity.Has<ShipClass>())
                return;

            double threshold = classEntity.Get<ShipClass>().PlannedDeployment;
            // A class with a planned deployment of zero or less has no limit, and its ships are
            // ignored.
            if (threshold <= 0)
                return;

            // Example: a 3-month plan gives 7,889,400 seconds. A ship launched at 1,000,000 is
            // over its limit once TotalTime passes 8,889,400.
            double thresholdSeconds = threshold * GameSecondsPerMonth;
            if (time.TotalTime - timestamps.LastLaunchGameTime > thresholdSeconds)
                anyExceeded = true;
        });

        return anyExceeded;
    }

    internal static bool EvaluateHostileContactInSystem(IWorld world, EntityId fleetId)
    {
        var fleetRef = world.GetEntity(fleetId);
        if (fleetRef is null || !fleetRef.Has<FleetComponent>())
            return false;

        var fleet = fleetRef.Get<FleetComponent>();
        // A fleet with no positive race id cannot have relations, so it never sees hostiles.
        if (fleet.RaceEntityId <= 0)
            return false;

        var raceId = new EntityId(fleet.RaceEntityId);
        var hostileFactions = new HashSet<long>();

        // Only relations viewed from this fleet's race with status War count. Other statuses, or
        // relations held only in the reverse direction, are left out.
        world.ForEach<DiplomaticRelation>((_, ref relation) =>
        {
            if (relation.ViewerRaceId.Id == raceId.Id && relation.DiplomaticStatus == DiplomaticStatus.War)
                hostileFactions.Add(relation.OtherRaceId.Id);
        });

        if (hostileFactions.Count == 0)
            return false;

        bool foundHostile = false;
        // A match needs both the same system id as the fleet and a faction that is in the war set.
        // The contact's own detecting side is not filtered on here.
        world.ForEach<SensorContact>((_, ref contact) =>
        {
            if (foundHostile)
                return;
            if (contact.SystemId != fleet.SystemEntityId)
                return;
            if (hostileFactions.Contains(contact.ContactFactionId))
                foundHostile = true;
        });

        return foundHostile;
    }

    // ------------------------------------------------------------------ //
    // Helpers                                                            //
    // ------------------------------------------------------------------ //

    private void ExecuteAction(IWorld world, EntityId fleetId, AuroraStandingOrder orderType, bool createFleetWaypoint)
    {
        // The waypoint flag is passed through unchanged.
        ConditionalOrderDispatcher.Dispatch(world, fleetId, orderType, createFleetWaypoint);
    }

    /// <summary>
    /// True for exactly these ten action codes. The order in which they are listed has no effect on
    /// the result.
    /// </summary>
    private static bool IsLogisticsAction(int actionType)
        => actionType is 100
            or 101
            or 143
            or 102
            or 103
            or 144
            or 104
            or 105
            or 106
            or 124;
}

/*
 * Carries out cargo standing orders for fleets that sit in orbit with nothing left to do. Each
 * tick it picks one cargo order per fleet: the one with the lowest OrderIndex. Fleets that orbit a
 * body, have no active waypoint and do not ignore standing orders are queued. Each queued entry is
 * then sent to the matching cargo, installation, component, ordnance or colonist transfer service.
 * No state survives between ticks, so an order is tried again each tick while the fleet stays
 * idle.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Colony;
using Torlavan4X.Core.Features.Colony.Data;
using Torlavan4X.Core.Features.Diplomacy.Components;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Industry.Data;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Ship.Systems;
using Torlavan4X.Core.Features.SystemView;
using System.Collections.Frozen;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Ship.Systems;

/// <summary>
/// Evaluates all FleetStandingOrder entities each real-time tick and fires
/// cargo transfer operations when a fleet is idle at a colony.
///
/// Runs after ConditionalOrderEvaluatorSystem (3) so conditional orders get
/// first priority on which action fires if both are present.
/// Fires every tick while DeltaTime &gt; 0.
/// </summary>
[ModSystem(SystemGroup.Gameplay)]
[RunPhase(SystemRunPhase.Update)]
[RunOrder(6)] // After FleetMovementSystem (4), so standing orders run after movement in the same tick.
public sealed class FleetCargoStandingOrderExecutionSystem : ISystem
{
    /// <summary>
    /// Filtering happens in one pass over fleets, and all transfers run afterwards from the queued
    /// list.
    /// </summary>
    public void Update(IWorld world, GameTime time)
    {
        if (time.DeltaTime <= 0)
            return;

        // --- Collect cargo standing orders (at most one per fleet via OrderIndex priority) ---
        var ordersByFleet = CollectStandingOrders(world);
        // With no cargo orders anywhere, the fleet scan is skipped entirely.
        if (ordersByFleet.Count == 0)
            return;

        // --- Process: fleet idle + order present ---
        var pendingActions = new List<(EntityId FleetId, EntityId ColonyId, AuroraStandingOrder OrderType, long RaceId)>();

        world.ForEach<FleetComponent>((fleetId, ref fleet) =>
        {
            // Fleets with no cargo standing order drop out here, before any waypoint scan is paid
            // for.
            if (!ordersByFleet.TryGetValue(fleetId.Id, out var orderType))
                return;

            // Fleet must be at a colony
            if (fleet.OrbitBodyId <= 0)
                return;

            // The orbit body id is used directly as the colony id; no colony lookup is done in
            // this method.
            var colonyId = new EntityId(fleet.OrbitBodyId);

            // Fleet must be idle (no waypoints)
            if (HasWaypoint(world, fleetId))
                return;

            // Honor the per-fleet IgnoreStandingOrders flag.
            if (fleet.IgnoreStandingOrders)
                return;

            // The race id is captured here for the capital and mine-delivery cases, which do not
            // use the orbit body.
            pendingActions.Add((fleetId, colonyId, orderType, fleet.RaceEntityId));
        });

        for (int i = 0; i < pendingActions.Count; i++)
        {
            var (fleetId, colonyId, orderType, raceId) = pendingActions[i];
            // The switch has no default branch, so an order type with no case does nothing. The
            // first three cases do nothing on purpose.
            switch (orderType)
            {
                // Not handled by this system.
                case AuroraStandingOrder.SurveyDeepSpaceToGateCan:
                case AuroraStandingOrder.InvestigateUnusualSignals:
                case AuroraStandingOrder.StabiliseNearestJumpPoint:
                    break;

                case AuroraStandingOrder.LoadMineralsAtColony:
                    CargoOperationService.TryLoadFleetMinerals(world, fleetId, colonyId);
                    break;

                case AuroraStandingOrder.UnloadMineralsAtColony:
                    CargoOperationService.TryUnloadFleetMinerals(world, fleetId, colonyId);
                    break;

                case AuroraStandingOrder.LoadInstallationsAtColony:
                    InstallationCargoOperationService.TryLoadFleetInstallations(world, fleetId, colonyId);
                    break;

                case AuroraStandingOrder.UnloadInstallationsAtColony:
                    InstallationCargoOperationService.TryUnloadFleetInstallations(world, fleetId, colonyId);
                    break;

                case AuroraStandingOrder.LoadComponentsAtColony:
                    ComponentCargoOperationService.TryLoadFleetComponents(world, fleetId, colonyId);
                    break;

                case AuroraStandingOrder.UnloadComponentsAtColony:
                    ComponentCargoOperationService.TryUnloadFleetComponents(world, fleetId, colonyId);
                    break;

                case AuroraStandingOrder.LoadOrdnanceAtColony:
                    OrdnanceCargoOperationService.TryLoadFleetOrdnance(world, fleetId, colonyId);
                    break;

                case AuroraStandingOrder.UnloadOrdnanceAtColony:
                    OrdnanceCargoOperationService.TryUnloadFleetOrdnance(world, fleetId, colonyId);
                    break;

                case AuroraStandingOrder.LoadToReserveLevelAtColony:
                    CargoOperationService.TryLoadFleetMineralsToReserveLevel(world, fleetId, colonyId);
                    break;

                case AuroraStandingOrder.LoadColonistsFromColonistSource:
                    ExecuteLoadColonists(world, fleetId, colonyId);
                    break;

                case AuroraStandingOrder.LoadColonistsatCapital:
                    // This loads from the race's capital, not from the queued orbit body id. If no
                    // capital is found, nothing happens.
                    ExecuteLoadColonistsAtCapital(world, fleetId, raceId);
                    break;

                case AuroraStandingOrder.UnloadColonists:
                    ColonistTransferCommand.TryUnloadColonists(world, fleetId, colonyId, null);
                    break;

                case AuroraStandingOrder.LoadAutomatedMineFromPopulatedColony:
                    ExecuteLoadAutomatedMines(world, fleetId, colonyId);
                    break;

                case AuroraStandingOrder.DeliverAutomatedMineToMiningColony:
                    // The orbit body is re-read from the fleet and normalised. The queued colony
                    // id is not used, and an invalid body ends the action.
                    ExecuteUnloadAutomatedMines(world, fleetId, raceId);
                    break;
            }
        }
    }

    private static void ExecuteLoadColonists(IWorld world, EntityId fleetId, EntityId colonyId)
    {
        ColonistTransferCommand.TryLoadColonists(world, fleetId, colonyId, null);
    }

    private static void ExecuteLoadColonistsAtCapital(IWorld world, EntityId fleetId, long raceId)
    {
        var capitalId = FindCapitalColony(world, raceId);
        if (capitalId == EntityId.Invalid)
            return;

        ColonistTransferCommand.TryLoadColonists(world, fleetId, capitalId, null);
    }

    private static void ExecuteLoadAutomatedMines(IWorld world, EntityId fleetId, EntityId colonyId)
    {
        InstallationCargoOperationService.TryLoadFleetInstallations(world, fleetId, colonyId);
    }

    private static void ExecuteUnloadAutomatedMines(IWorld world, EntityId fleetId, long raceId)
    {
        var fleetRef = world.GetEntity(fleetId);
        if (fleetRef is null || !fleetRef.Has<FleetComponent>())
            return;

        var fleet = fleetRef.Get<FleetComponent>();
        var bodyId = WaypointCreationSupport.NormalizeEntityId(fleet.OrbitBodyId);
        if (bodyId == EntityId.Invalid)
            return;

        InstallationCargoOperationService.TryUnloadFleetInstallations(world, fleetId, bodyId);
    }

    /// <summary>
    /// Returns the first capital colony of the race that ForEach reaches, or EntityId.Invalid if
    /// there is none. If several colonies are flagged as capital, iteration order decides which one
    /// is used.
    /// </summary>
    private static EntityId FindCapitalColony(IWorld world, long raceId)
    {
        var capitalId = EntityId.Invalid;
        world.ForEach<ColonyComponent>((entityId, ref colony) =>
        {
            // After a match, later calls return at once, although ForEach keeps going.
            if (capitalId != EntityId.Invalid)
                return;

            if (colony.OwnerRaceId.Id != raceId || !colony.IsCapital)
                return;

            capitalId = new EntityId(entityId.Id);
        });

        return capitalId;
    }

    /// <summary>
    /// Builds a FleetEntityId → highest-priority AuroraStandingOrder map.
    /// Priority = lowest OrderIndex among all actionable (cargo) standing orders.
    /// </summary>
    private static Dictionary<long, AuroraStandingOrder> CollectStandingOrders(IWorld world)
    {
        var bestIndexByFleet = new Dictionary<long, int>();
        var ordersByFleet = new Dictionary<long, AuroraStandingOrder>();

        // Non-cargo orders are dropped before ranking. Example: for one fleet, an unload order at
        // index 0 beats a load order at index 2, whatever order they are seen in.
        world.ForEach<FleetStandingOrder>((_, ref order) =>
        {
            var actionType = (AuroraStandingOrder)order.StandingOrderType;
            if (!FleetOrderRegistry.IsCargoStandingOrder(actionType))
                return;

            // A strict less-than is needed to replace the current pick. When two orders share an
            // index, the first one seen wins.
            if (bestIndexByFleet.TryGetValue(order.FleetEntityId, out int existingIndex) && order.OrderIndex >= existingIndex)
                return;

            bestIndexByFleet[order.FleetEntityId] = order.OrderIndex;
            ordersByFleet[order.FleetEntityId] = actionType;
        });

        return ordersByFleet;
    }

    /// <summary>
    /// Returns true if the fleet has any FleetWaypoint entities.
    /// A fleet with waypoints is mid-transit and must not execute cargo ops.
    /// </summary>
    private static bool HasWaypoint(IWorld world, EntityId fleetId)
    {
        bool found = false;
        long fleetEntityId = fleetId.Id;
        // Every waypoint in the world is scanned for each fleet with an order. Waypoints with a
        // negative OrderIndex do not count as active, so a fleet holding only those still counts
        // as idle.
        world.ForEach<FleetWaypoint>((_, ref waypoint) =>
        {
            if (!found && waypoint.FleetEntityId == fleetEntityId && waypoint.OrderIndex >= 0)
                found = true;
        });
        return found;
    }
}

/*
 * Moves civilian freighters and colony ships through a per-ship route state machine once per
 * movement-phase update, skipping liners. Each ship's state sits in a CivilianShipStateComponent,
 * and the route itself in a CivilianShipOrder (plus, for non-installation routes, a
 * CivilianSourceClaim). The cycle is Idle, MovingToSource, Loading, MovingToDestination,
 * Unloading, then back to Idle. Any missing order, invalid id or failed transfer calls ResetRoute,
 * which drops the route and returns the ship to Idle. Idle route selection is throttled per ship
 * through an instance dictionary of timestamps, and delivery revenue is reported through an
 * injectable callback.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.CivilianShipping.Components;
using Torlavan4X.Core.Features.Colony;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Systems;

namespace Torlavan4X.Core.Features.CivilianShipping.Systems;

/// <summary>
/// Runs civilian freighters and colony ships through an explicit route state machine.
/// </summary>
[ModSystem(SystemGroup.Movement)]
[RunPhase(SystemRunPhase.Move)]
[RunOrder(50)]
public sealed class CivilianShippingSystem : ISystem
{
    /// <summary>
    /// Revenue callback taking the world, shipping line, ship, source, destination, cargo type,
    /// amount, load tick, unload tick and a cargo-specific id. That id is the trade good id, the
    /// installation type id, or 0 for colonists.
    /// </summary>
    private readonly Action<IWorld, EntityId, EntityId, EntityId, EntityId, CivilianCargoType, double, int, int, int> _recordRevenue;

    /// <summary>
    /// Minimum game time between idle route searches for one ship: 3 * 24 * 3600 = 259200 seconds.
    /// </summary>
    private const double IdleReevalIntervalSeconds = 3 * 24 * 3600.0;
    /// <summary>
    /// Last idle re-evaluation time per ship id. It belongs to this system instance, so the
    /// throttle is shared by every Update call on the same instance.
    /// </summary>
    private readonly Dictionary<EntityId, double> _lastIdleReeval = new();

    public CivilianShippingSystem(
        Action<IWorld, EntityId, EntityId, EntityId, EntityId, CivilianCargoType, double, int, int, int>? recordRevenue = null)
    {
        // Falls back to CivilianRevenueService.RecordDelivery when no callback is passed, so only
        // tests or callers that inject one change how revenue is booked.
        _recordRevenue = recordRevenue ?? CivilianRevenueService.RecordDelivery;
    }

    public void Update(IWorld world, GameTime time)
    {
        // A single selection service is built per Update and shared by every ship handled in this
        // pass.
        var selectionService = new CivilianColonySelectionService(world);

        world.ForEach<CivilianShip, ShipFleetRef>((shipId, ref civilianShip, ref fleetRef) =>
        {
            // Liners are never driven by this state machine.
            if (civilianShip.Role == CivilianShipRole.Liner)
            {
                return;
            }

            var shipEntity = world.GetEntity(shipId);
            if (shipEntity == null)
            {
                return;
            }

            // The state component is read by ref on the next line, so it must exist first; ships
            // seen for the first time start in Idle.
            EnsureRoutingState(shipEntity);

            ref var routeState = ref shipEntity.Get<CivilianShipStateComponent>();
            // A fleet reference of zero or below normalizes to Invalid, and the ship is then
            // skipped without touching its state or order.
            var fleetId = NormalizeEntityId(fleetRef.FleetEntityId);
            if (fleetId == EntityId.Invalid)
            {
                return;
            }

            // Each case does at most one transition per update. A ship arriving at its source only
            // begins loading on the following update.
            switch (routeState.Value)
            {
                case CivilianShipState.Idle:
                    HandleIdleThrottled(world, time, selectionService, shipEntity, in civilianShip, fleetId);
                    break;

                case CivilianShipState.MovingToSource:
                    HandleMovingToSource(world, shipEntity, fleetId);
                    break;

                case CivilianShipState.Loading:
                    HandleLoading(world, time, shipEntity, in civilianShip, fleetId);
                    break;

                case CivilianShipState.MovingToDestination:
                    HandleMovingToDestination(world, shipEntity, fleetId);
                    break;

                case CivilianShipState.Unloading:
                    HandleUnloading(world, time, shipEntity, in civilianShip, fleetId, _recordRevenue);
                    break;
            }
        });
    }

    private void HandleIdleThrottled(
        IWorld world,
        GameTime time,
        CivilianColonySelectionService selectionService,
        IEntityRef shipEntity,
        in CivilianShip civilianShip,
        EntityId fleetId)
    {
        var now = time.TotalTime;
        // A ship with no entry is evaluated at once. Otherwise, with last = 100000 and now =
        // 300000, the gap of 200000 is under 259200 and the search is skipped; from now = 359200
        // it runs again.
        if (_lastIdleReeval.TryGetValue(shipEntity.Id, out var last) && now - last < IdleReevalIntervalSeconds)
            return;
        // The timestamp is stored before the search, so a search that finds no route still waits a
        // full interval before the next try.
        _lastIdleReeval[shipEntity.Id] = now;
        HandleIdle(world, selectionService, shipEntity, in civilianShip, fleetId);
    }

    private static void HandleIdle(
        IWorld world,
        CivilianColonySelectionService selectionService,
        IEntityRef shipEntity,
        in CivilianShip civilianShip,
        EntityId fleetId)
    {
        // A fleet that already has a waypoint is left alone while idle, so no route is chosen over
        // existing movement.
        if (CivilianWaypointSupport.HasWaypoint(world, fleetId))
        {
            return;
        }

        var raceEntityId = ResolveRaceEntityId(world, fleetId);
        if (raceEntityId == EntityId.Invalid)
        {
            return;
        }

        // Try trade-good route for freighters first.
        var tradeSource = EntityId.Invalid;
        var tradeDest = EntityId.Invalid;
        var tradeGoodId = 0;
        // Freighters try a trade-good route first, then an installation route, then the generic
        // source and destination selection. Colony ships only ever use the generic selection.
        var isTradeGoodRoute = civilianShip.Role == CivilianShipRole.Freighter &&
            selectionService.TrySelectTradeGoodRoute(shipEntity.Id, raceEntityId, out tradeSource, out tradeDest, out tradeGoodId);

        // Then try Installation-cargo route — after trade good.
        var instSource = EntityId.Invalid;
        var instDest = EntityId.Invalid;
        var instTypeId = 0;
        var instAmount = 0;
        var isInstallationRoute = !isTradeGoodRoute &&
            civilianShip.Role == CivilianShipRole.Freighter &&
            selectionService.TrySelectInstallationRoute(
                shipEntity.Id, raceEntityId, out instSource, out instDest, out instTypeId, out instAmount);

        // Source and destination come from the same branch, so a trade or installation route never
        // mixes with a generically chosen endpoint.
        var sourceId = isTradeGoodRoute
            ? tradeSource
            : isInstallationRoute
                ? instSource
                : selectionService.SelectSource(civilianShip.Role, shipEntity.Id, raceEntityId);
        if (sourceId == EntityId.Invalid)
        {
            return;
        }

        var destinationId = isTradeGoodRoute
            ? tradeDest
            : isInstallationRoute
                ? instDest
                : selectionService.SelectDestination(civilianShip.Role, shipEntity.Id, raceEntityId, sourceId);
        if (destinationId == EntityId.Invalid)
        {
            return;
        }

        // LoadTick stays 0 until loading succeeds. CargoAmount is preset only for installation
        // routes, where it holds the requested amount; trade-good amounts are filled in at pickup.
        shipEntity.Set(new CivilianShipOrder
        {
            SourceColonyEntityId = sourceId.Id,
            DestinationColonyEntityId = destinationId.Id,
            LoadTick = 0,
            TradeGoodId = isTradeGoodRoute ? tradeGoodId : 0,
            InstallationTypeId = isInstallationRoute ? instTypeId : 0,
            CargoAmount = isInstallationRoute ? instAmount : 0
        });

        // Installation routes do not use colony claims.
        if (!isInstallationRoute)
        {
            shipEntity.Set(new CivilianSourceClaim
            {
                ClaimedColonyEntityId = sourceId.Id
            });
        }

        // The old waypoints are cleared before the source waypoint is queued, so the fleet heads
        // straight to the source body.
        shipEntity.Set(new CivilianShipStateComponent { Value = CivilianShipState.MovingToSource });
        CivilianWaypointSupport.ClearFleetWaypoints(world, fleetId);
        CivilianWaypointSupport.QueueBodyWaypoint(world, fleetId, sourceId);
    }

    private static void HandleMovingToSource(IWorld world, IEntityRef shipEntity, EntityId fleetId)
    {
        if (!shipEntity.Has<CivilianShipOrder>())
        {
            ResetRoute(world, shipEntity, fleetId);
            return;
        }

        // The variable named order holds the normalized source colony id, not the order component.
        var order = NormalizeEntityId(shipEntity.Get<CivilianShipOrder>().SourceColonyEntityId);
        if (order == EntityId.Invalid)
        {
            ResetRoute(world, shipEntity, fleetId);
            return;
        }

        // The ship stays in MovingToSource on every update until the fleet is reported at the
        // source body.
        if (!CivilianWaypointSupport.IsFleetAtBody(world, fleetId, order))
        {
            return;
        }

        shipEntity.Set(new CivilianShipStateComponent { Value = CivilianShipState.Loading });
    }

    private static void HandleLoading(IWorld world, GameTime time, IEntityRef shipEntity, in CivilianShip civilianShip, EntityId fleetId)
    {
        if (!shipEntity.Has<CivilianShipOrder>())
        {
            ResetRoute(world, shipEntity, fleetId);
            return;
        }

        // The order is taken by ref, so the LoadTick set below and the CargoAmount written by
        // TryLoadFreighterCargo are kept in the stored component.
        ref var order = ref shipEntity.Get<CivilianShipOrder>();
        var sourceId = NormalizeEntityId(order.SourceColonyEntityId);
        var destinationId = NormalizeEntityId(order.DestinationColonyEntityId);
        if (sourceId == EntityId.Invalid || destinationId == EntityId.Invalid)
        {
            ResetRoute(world, shipEntity, fleetId);
            return;
        }

        bool loaded;
        if (civilianShip.Role == CivilianShipRole.ColonyShip)
        {
            var colonistLoadResult = ColonistTransferCommand.TryLoadColonists(world, fleetId, sourceId);
            loaded = colonistLoadResult.Success;
        }
        else // Freighter
        {
            loaded = TryLoadFreighterCargo(world, shipEntity, fleetId, sourceId);
        }

        // Any load failure, including an empty trade stockpile, abandons the whole route rather
        // than waiting for cargo.
        if (!loaded)
        {
            ResetRoute(world, shipEntity, fleetId);
            return;
        }

        // The load tick is the floor of the total game time, clamped at 0; a time of 12345.7 gives
        // 12345.
        order.LoadTick = Math.Max(0, (int)Math.Floor(time.TotalTime));
        shipEntity.Set(new CivilianShipStateComponent { Value = CivilianShipState.MovingToDestination });
        // Destination waypoint setup mirrors the source leg: clear first, then queue the single
        // target body.
        CivilianWaypointSupport.ClearFleetWaypoints(world, fleetId);
        CivilianWaypointSupport.QueueBodyWaypoint(world, fleetId, destinationId);
    }

    private static void HandleMovingToDestination(IWorld world, IEntityRef shipEntity, EntityId fleetId)
    {
        if (!shipEntity.Has<CivilianShipOrder>())
        {
            ResetRoute(world, shipEntity, fleetId);
            return;
        }

        var destinationId = NormalizeEntityId(shipEntity.Get<CivilianShipOrder>().DestinationColonyEntityId);
        if (destinationId == EntityId.Invalid)
        {
            ResetRoute(world, shipEntity, fleetId);
            return;
        }

        if (!CivilianWaypointSupport.IsFleetAtBody(world, fleetId, destinationId))
        {
            return;
        }

        shipEntity.Set(new CivilianShipStateComponent { Value = CivilianShipState.Unloading });
    }

    private static void HandleUnloading(
        IWorld world,
        GameTime time,
        IEntityRef shipEntity,
        in CivilianShip civilianShip,
        EntityId fleetId,
        Action<IWorld, EntityId, EntityId, EntityId, EntityId, CivilianCargoType, double, int, int, int> recordRevenue)
    {
        if (!shipEntity.Has<CivilianShipOrder>())
        {
            ResetRoute(world, shipEntity, fleetId);
            return;
        }

        // A copy is enough here because unloading never writes back to the order; it is removed on
        // success or by ResetRoute.
        var order = shipEntity.Get<CivilianShipOrder>();
        var sourceId = NormalizeEntityId(order.SourceColonyEntityId);
        var destinationId = NormalizeEntityId(order.DestinationColonyEntityId);
        // Only the destination is required to unload. An invalid source only suppresses colonist
        // revenue below.
        if (destinationId == EntityId.Invalid)
        {
            ResetRoute(world, shipEntity, fleetId);
            return;
        }

        var currentTick = Math.Max(0, (int)Math.Floor(time.TotalTime));
        // Stays default for freighters, whose revenue is recorded inside TryUnloadFreighterCargo.
        ColonistTransferResult colonistUnloadResult = default;
        bool unloaded;

        if (civilianShip.Role == CivilianShipRole.ColonyShip)
        {
            colonistUnloadResult = ColonistTransferCommand.TryUnloadColonists(world, fleetId, destinationId);
            unloaded = colonistUnloadResult.Success;
        }
        else // Freighter
        {
            unloaded = TryUnloadFreighterCargo(world, shipEntity, in civilianShip, in order, fleetId, destinationId, currentTick, recordRevenue);
        }

        if (!unloaded)
        {
            ResetRoute(world, shipEntity, fleetId);
            return;
        }

        // Record colonist revenue separately; minerals/trade-goods/installations already record above.
        if (civilianShip.Role == CivilianShipRole.ColonyShip)
        {
            var lineId = NormalizeEntityId(civilianShip.ShippingLineEntityId);
            // Colonist revenue needs both a shipping line and a valid source. The transferred
            // amount is reported with extra id 0 and the order's load tick.
            if (lineId != EntityId.Invalid && sourceId != EntityId.Invalid)
            {
                recordRevenue(world, lineId, shipEntity.Id, sourceId, destinationId, CivilianCargoType.Colonist,
                    (double)colonistUnloadResult.TransferAmount, order.LoadTick, currentTick, 0);
            }
        }

        // Unlike ResetRoute, a finished delivery leaves the fleet's waypoints as they are.
        shipEntity.Remove<CivilianShipOrder>();
        shipEntity.Remove<CivilianSourceClaim>();
        shipEntity.Set(new CivilianShipStateComponent { Value = CivilianShipState.Idle });
    }

    private static void EnsureRoutingState(IEntityRef shipEntity)
    {
        if (!shipEntity.Has<CivilianShipStateComponent>())
        {
            shipEntity.Set(new CivilianShipStateComponent { Value = CivilianShipState.Idle });
        }
    }

    /// <summary>
    /// Clears waypoints, drops the order and source claim, and sets Idle. The idle throttle entry
    /// is kept, so the next search still waits for its interval.
    /// </summary>
    private static void ResetRoute(IWorld world, IEntityRef shipEntity, EntityId fleetId)
    {
        CivilianWaypointSupport.ClearFleetWaypoints(world, fleetId);
        shipEntity.Remove<CivilianShipOrder>();
        shipEntity.Remove<CivilianSourceClaim>();
        shipEntity.Set(new CivilianShipStateComponent { Value = CivilianShipState.Idle });
    }

    private static EntityId ResolveRaceEntityId(IWorld world, EntityId fleetId)
    {
        var fleet = world.GetEntity(fleetId);
        if (fleet == null || !fleet.Has<FleetComponent>())
        {
            return EntityId.Invalid;
        }

        return NormalizeEntityId(fleet.Get<FleetComponent>().RaceEntityId);
    }

    private static EntityId NormalizeEntityId(long entityId)
    {
        // Positive raw ids become an EntityId with second component 0; zero and negative ids map
        // to Invalid.
        return entityId > 0 ? new EntityId(entityId, 0) : EntityId.Invalid;
    }

    private static bool TryLoadFreighterCargo(IWorld world, IEntityRef shipEntity, EntityId fleetId, EntityId sourceColonyId)
    {
        // Writes through this ref land in the same stored order that HandleLoading holds.
        ref var order = ref shipEntity.Get<CivilianShipOrder>();

        // Trade-good route: drain the whole available stockpile at pickup.
        if (order.TradeGoodId > 0)
        {
            var sourceColony = world.GetEntity(sourceColonyId);
            if (sourceColony == null || !sourceColony.Has<ColonyTradeBalance>())
            {
                return false;
            }

            ref var balance = ref sourceColony.Get<ColonyTradeBalance>();
            // The whole positive balance is taken: with 40.5 available, CargoAmount becomes 40.5
            // and 40.5 is subtracted from the colony's balance of that good.
            var available = balance.GetBalance(order.TradeGoodId);
            if (available <= 0.0)
            {
                return false;
            }

            order.CargoAmount = available;
            balance.AddBalance(order.TradeGoodId, -available);
            return true;
        }

        // Installation route: load the ordered installations onto the fleet.
        if (order.InstallationTypeId > 0)
        {
            // The requested amount is truncated to int for the load call. On success CargoAmount
            // is replaced by the amount actually transferred, which may differ from the request.
            var instResult = InstallationCargoOperationService.TryLoadFleetInstallations(
                world, fleetId, sourceColonyId,
                (InstallationType)order.InstallationTypeId,
                (int)order.CargoAmount);
            if (instResult.Success)
            {
                order.CargoAmount = instResult.TransferAmount;
            }
            return instResult.Success;
        }

        // Mineral cargo fallback: load minerals onto the fleet.
        var result = CargoOperationService.TryLoadFleetMinerals(world, fleetId, sourceColonyId);
        return result.Success;
    }

    private static bool TryUnloadFreighterCargo(
        IWorld world,
        IEntityRef shipEntity,
        in CivilianShip civilianShip,
        in CivilianShipOrder order,
        EntityId fleetId,
        EntityId destinationColonyId,
        int currentTick,
        Action<IWorld, EntityId, EntityId, EntityId, EntityId, CivilianCargoType, double, int, int, int> recordRevenue)
    {
        // Installation route: deposit all carried Installation cargo.
        if (order.InstallationTypeId > 0)
        {
            // All carried installation cargo is unloaded, whatever amount was ordered. Revenue
            // uses the transfer amount from this unload.
            var instResult = InstallationCargoOperationService.TryUnloadFleetInstallations(world, fleetId, destinationColonyId);
            if (!instResult.Success)
            {
                return false;
            }

            var lineIdInst = NormalizeEntityId(civilianShip.ShippingLineEntityId);
            var sourceIdInst = NormalizeEntityId(order.SourceColonyEntityId);
            // With no shipping line or source, the method reports failure even after the unload
            // has succeeded, so the caller resets the route.
            if (lineIdInst == EntityId.Invalid || sourceIdInst == EntityId.Invalid)
            {
                return false;
            }

            recordRevenue(world, lineIdInst, shipEntity.Id, sourceIdInst, destinationColonyId,
                CivilianCargoType.Installation, (double)instResult.TransferAmount, order.LoadTick, currentTick, order.InstallationTypeId);
            return true;
        }

        // Trade-good route: record revenue for the carried CargoAmount.
        if (order.TradeGoodId > 0)
        {
            // A trade-good order reaching the destination with no positive CargoAmount counts as a
            // failed delivery.
            if (order.CargoAmount <= 0.0)
            {
                return false;
            }

            var lineId = NormalizeEntityId(civilianShip.ShippingLineEntityId);
            var sourceId = NormalizeEntityId(order.SourceColonyEntityId);
            if (lineId == EntityId.Invalid || sourceId == EntityId.Invalid)
            {
                return false;
            }

            // This branch moves no goods into the destination; it only reports the carried
            // CargoAmount through the revenue callback.
            recordRevenue(world, lineId, shipEntity.Id, sourceId, destinationColonyId, CivilianCargoType.TradeGood, order.CargoAmount, order.LoadTick, currentTick, order.TradeGoodId);
            return true;
        }

        // Delegate to shared freighter cargo utility.
        var mineralResult = CargoOperationService.TryUnloadFleetMinerals(world, fleetId, destinationColonyId);
        return mineralResult.Success;
    }
}

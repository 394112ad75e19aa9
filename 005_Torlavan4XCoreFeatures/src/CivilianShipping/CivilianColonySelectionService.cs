/*
 * Picks colonies for civilian ships to travel between: sources and destinations for freighters and
 * colony ships, trade-good routes that can end at colonies of races with a trade treaty, and
 * routes for moving installations. Each selection first resolves the ship's fleet to get its star
 * system and position. It then scans every colony and keeps those that pass owner,
 * restriction-marker, same-system, position and role-specific tests, and ranks them by
 * straight-line distance. Source picks skip colonies claimed by other ships. A successful
 * installation pick lowers the stored supply and demand, so later calls see the reduced amounts.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.CivilianShipping.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Data;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Systems;

namespace Torlavan4X.Core.Features.CivilianShipping;

internal sealed class CivilianColonySelectionService
{
    /// <summary>
    /// Compared against total population divided by one million, so a colony needs at least
    /// 1,000,000 people to send colonists; exactly 1,000,000 qualifies.
    /// </summary>
    private const double SourcePopulationThresholdMillions = 1.0;
    /// <summary>
    /// A trade good counts as surplus only when its balance is strictly above this value, so a
    /// balance of exactly 1.0 is skipped.
    /// </summary>
    private const double MinimumTradeGoodBalance = 1.0;

    private readonly IWorld _world;
    /// <summary>
    /// Shared scratch list. Each method that ranks colonies clears it before filling it, so its
    /// contents are only meaningful until the next selection call.
    /// </summary>
    private readonly List<ColonyCandidate> _candidates = [];
    /// <summary>
    /// Colony ids claimed by ships other than the one asking. CollectClaims rebuilds it at the
    /// start of source and trade-route selection.
    /// </summary>
    private readonly HashSet<long> _claimedSourceIds = [];

    public CivilianColonySelectionService(IWorld world)
    {
        _world = world;
    }

    /// <summary>
    /// Returns the nearest eligible colony of the race in the fleet's system, or EntityId.Invalid
    /// when the ship context can't be resolved or nothing matches. Freighters need a mineral
    /// surplus and colony ships need a colonist source. Any other role matches nothing.
    /// </summary>
    public EntityId SelectSource(CivilianShipRole role, EntityId shipEntityId, EntityId raceEntityId)
    {
        if (!TryResolveShipContext(shipEntityId, out var fleet, out _, out var shipX, out var shipY))
            return EntityId.Invalid;

        // This must run before the scan so the claim filter below reflects current claims. The
        // requesting ship's own claim is left out, so it can pick its claimed colony again.
        CollectClaims(shipEntityId);

        _candidates.Clear();
        _world.ForEach<ColonyComponent>((colonyId, ref colony) =>
        {
            if (colony.OwnerRaceId != raceEntityId)
                return;

            if (IsRestricted(colonyId))
                return;

            if (_claimedSourceIds.Contains(colonyId.Id))
                return;

            if (!IsInFleetSystem(colonyId, fleet.SystemEntityId))
                return;

            if (!TryResolveBodyPosition(colonyId, out var targetX, out var targetY))
                return;

            // Distance is measured from the fleet position, not from any source, so this is purely
            // nearest-to-ship.
            var matchesRole = role switch
            {
                CivilianShipRole.Freighter => HasMineralSurplus(colonyId),
                CivilianShipRole.ColonyShip => IsColonistSource(colonyId),
                _ => false
            };

            if (!matchesRole)
                return;

            _candidates.Add(new ColonyCandidate(colonyId, ComputeDistance(shipX, shipY, targetX, targetY)));
        });

        return SelectNearestCandidate();
    }

    /// <summary>
    /// Mirrors SelectSource but applies destination tests and excludes the given source colony.
    /// Claims are not consulted here, so several ships may share one destination.
    /// </summary>
    public EntityId SelectDestination(
        CivilianShipRole role,
        EntityId shipEntityId,
        EntityId raceEntityId,
        EntityId sourceColonyId)
    {
        if (!TryResolveShipContext(shipEntityId, out var fleet, out _, out var shipX, out var shipY))
            return EntityId.Invalid;

        _candidates.Clear();
        _world.ForEach<ColonyComponent>((colonyId, ref colony) =>
        {
            if (colonyId == sourceColonyId)
                return;

            if (colony.OwnerRaceId != raceEntityId)
                return;

            if (IsRestricted(colonyId))
                return;

            if (!IsInFleetSystem(colonyId, fleet.SystemEntityId))
                return;

            if (!TryResolveBodyPosition(colonyId, out var targetX, out var targetY))
                return;

            var matchesRole = role switch
            {
                CivilianShipRole.Freighter => HasMineralDeficit(colonyId),
                CivilianShipRole.ColonyShip => IsColonistDestination(colonyId),
                _ => false
            };

            if (!matchesRole)
                return;

            _candidates.Add(new ColonyCandidate(colonyId, ComputeDistance(shipX, shipY, targetX, targetY)));
        });

        return SelectNearestCandidate();
    }

    /// <summary>
    /// Searches every source colony and trade good for the route with the smallest total length:
    /// ship to source plus source to destination. On failure all outputs stay Invalid or 0 and it
    /// returns false.
    /// </summary>
    public bool TrySelectTradeGoodRoute(
        EntityId shipEntityId,
        EntityId raceEntityId,
        out EntityId sourceColonyId,
        out EntityId destinationColonyId,
        out int tradeGoodId)
    {
        if (!TryResolveShipContext(shipEntityId, out var fleet, out _, out var shipX, out var shipY))
        {
            sourceColonyId = EntityId.Invalid;
            destinationColonyId = EntityId.Invalid;
            tradeGoodId = 0;
            return false;
        }

        CollectClaims(shipEntityId);

        var selectedSourceColonyId = EntityId.Invalid;
        var selectedDestinationColonyId = EntityId.Invalid;
        var selectedTradeGoodId = 0;
        // Shared across all sources and goods. The strict comparison below keeps the first route
        // found on a tie, so equal-length routes go to the earlier colony in iteration order.
        var bestDistance = double.MaxValue;
        _world.ForEach<ColonyComponent>((sourceId, ref source) =>
        {
            if (source.OwnerRaceId != raceEntityId)
                return;

            if (IsRestricted(sourceId))
                return;

            if (_claimedSourceIds.Contains(sourceId.Id))
                return;

            if (!IsInFleetSystem(sourceId, fleet.SystemEntityId))
                return;

            if (!TryResolveBodyPosition(sourceId, out var sourceX, out var sourceY))
                return;

            var sourceEntity = _world.GetEntity(NormalizeEntityId(sourceId));
            if (sourceEntity is null || !sourceEntity.Has<ColonyTradeBalance>())
                return;

            var tradeBalance = sourceEntity.Get<ColonyTradeBalance>();
            // The destination search never receives the trade good. Every qualifying good on one
            // source therefore yields the same destination and distance, and only the
            // lowest-numbered good over the threshold can win for that source.
            for (var tradeGoodId = 1; tradeGoodId <= 17; tradeGoodId++)
            {
                if (tradeBalance.GetBalance(tradeGoodId) <= MinimumTradeGoodBalance)
                    continue;

                // This clears and refills _candidates on each call. That is harmless here because
                // this scan doesn't use the list itself.
                var destinationId = SelectTradeGoodDestinationWithCrossEmpire(
                    fleet.SystemEntityId, raceEntityId, sourceId, shipX, shipY);

                if (destinationId == EntityId.Invalid)
                    continue;

                if (!TryResolveBodyPosition(destinationId, out var destinationX, out var destinationY))
                    continue;

                var totalDistance = ComputeDistance(shipX, shipY, sourceX, sourceY)
                                    + ComputeDistance(sourceX, sourceY, destinationX, destinationY);
                if (totalDistance >= bestDistance)
                    continue;

                bestDistance = totalDistance;
                selectedSourceColonyId = sourceId;
                selectedDestinationColonyId = destinationId;
                selectedTradeGoodId = tradeGoodId;
            }
        });

        sourceColonyId = selectedSourceColonyId;
        destinationColonyId = selectedDestinationColonyId;
        tradeGoodId = selectedTradeGoodId;
        return sourceColonyId != EntityId.Invalid
               && destinationColonyId != EntityId.Invalid
               && tradeGoodId > 0;
    }

    /// <summary>
    /// Finds the shortest supply-to-demand pair over installation types 1 to 25 and sizes the load.
    /// On success it deducts the load from both colonies before returning true. On failure the
    /// outputs stay Invalid or 0.
    /// </summary>
    public bool TrySelectInstallationRoute(
        EntityId shipEntityId,
        EntityId raceEntityId,
        out EntityId sourceColonyId,
        out EntityId destinationColonyId,
        out int installationTypeId,
        out int transportAmount)
    {
        sourceColonyId = EntityId.Invalid;
        destinationColonyId = EntityId.Invalid;
        installationTypeId = 0;
        transportAmount = 0;

        if (!TryResolveShipContext(shipEntityId, out var fleet, out _, out var shipX, out var shipY))
            return false;

        var selectedSourceId = EntityId.Invalid;
        var selectedDestinationId = EntityId.Invalid;
        var selectedTypeId = 0;
        var selectedAmount = 0;
        var bestDistance = double.MaxValue;

        _world.ForEach<ColonyComponent>((supplyColonyId, ref colony) =>
        {
            if (colony.OwnerRaceId != raceEntityId)
                return;

            if (IsRestricted(supplyColonyId))
                return;

            if (!IsInFleetSystem(supplyColonyId, fleet.SystemEntityId))
                return;

            if (!TryResolveBodyPosition(supplyColonyId, out var supplyX, out var supplyY))
                return;

            var supplyEntity = _world.GetEntity(NormalizeEntityId(supplyColonyId));
            if (supplyEntity is null || !supplyEntity.Has<ColonySupplyEntries>())
                return;

            var supply = supplyEntity.Get<ColonySupplyEntries>();

            for (var typeValue = 1; typeValue <= 25; typeValue++)
            {
                var installationType = (InstallationType)typeValue;
                var supplyAmount = supply.GetSupply(installationType);
                if (supplyAmount <= 0)
                    continue;

                // Types with no cargo size are skipped, which also keeps the division by
                // cargoPerItem below from dividing by zero.
                var cargoPerItem = InstallationCargoPointRegistry.GetCargoPoints(installationType);
                if (cargoPerItem <= 0)
                    continue;

                var localBest = bestDistance;
                // Only demand colonies whose route beats the best distance found so far are
                // returned. Invalid therefore means "no improvement", not necessarily "no demand
                // anywhere".
                var demandColonyId = FindDemandColony(
                    raceEntityId, fleet.SystemEntityId, typeValue,
                    supplyColonyId, shipX, shipY, supplyX, supplyY, localBest, out var newBest);

                if (demandColonyId == EntityId.Invalid)
                    continue;

                bestDistance = newBest;
                selectedSourceId = supplyColonyId;
                selectedDestinationId = demandColonyId;
                selectedTypeId = typeValue;

                var demandEntity = _world.GetEntity(NormalizeEntityId(demandColonyId));
                var demandAmount = demandEntity is not null && demandEntity.Has<ColonyDemandEntries>()
                    ? demandEntity.Get<ColonyDemandEntries>().GetDemand(installationType)
                    : 0;

                // Converts the ship's free cargo space into a whole item count by truncation, e.g.
                // 35 free points at 10 per item gives 3.
                var freeSpace = cargoPerItem > 0
                    ? (int)(CargoCapacityCalculator.FreeSpace(_world, shipEntityId) / cargoPerItem)
                    : 0;

                // The load is the smallest of supply, demand and capacity, with capacity floored
                // at 1. For example, supply 8, demand 5 and capacity 3 gives 3, and the same
                // colonies with capacity 0 give 1.
                selectedAmount = Math.Min(Math.Min(supplyAmount, demandAmount), Math.Max(freeSpace, 1));
            }
        });

        sourceColonyId = selectedSourceId;
        destinationColonyId = selectedDestinationId;
        installationTypeId = selectedTypeId;
        transportAmount = selectedAmount;

        // A zero amount, for example when the demand lookup returned 0, fails the selection
        // without touching supply or demand.
        if (sourceColonyId == EntityId.Invalid || transportAmount <= 0)
            return false;

        DeductSupplyAndDemand(sourceColonyId, destinationColonyId, installationTypeId, transportAmount);
        return true;
    }

    /// <summary>
    /// Scans colonies of the race in the fleet's system with positive demand for the type. It
    /// returns the first one, in iteration order, whose ship-to-supply-to-demand distance is below
    /// currentBest. After a hit, the remaining colonies are skipped. newBest is that route's
    /// distance, or currentBest when nothing improved.
    /// </summary>
    private EntityId FindDemandColony(
        EntityId raceEntityId,
        long fleetSystemEntityId,
        int installationTypeId,
        EntityId sourceColonyId,
        double shipX, double shipY,
        double supplyX, double supplyY,
        double currentBest,
        out double newBest)
    {
        var result = EntityId.Invalid;
        var localBest = currentBest;

        _world.ForEach<ColonyComponent>((candidateId, ref candidate) =>
        {
            if (result != EntityId.Invalid)
                return;

            if (candidateId == sourceColonyId)
                return;

            if (candidate.OwnerRaceId != raceEntityId)
                return;

            if (IsRestricted(candidateId))
                return;

            if (!IsInFleetSystem(candidateId, fleetSystemEntityId))
                return;

            if (!TryResolveBodyPosition(candidateId, out var demandX, out var demandY))
                return;

            var candidateEntity = _world.GetEntity(NormalizeEntityId(candidateId));
            if (candidateEntity is null || !candidateEntity.Has<ColonyDemandEntries>())
                return;

            var demand = candidateEntity.Get<ColonyDemandEntries>();
            if (demand.GetDemand((InstallationType)installationTypeId) <= 0)
                return;

            // The ship-to-supply leg is the same for every candidate, so only the supply-to-demand
            // leg changes the comparison here.
            var totalDistance = ComputeDistance(shipX, shipY, supplyX, supplyY)
                              + ComputeDistance(supplyX, supplyY, demandX, demandY);

            if (totalDistance >= localBest)
                return;

            localBest = totalDistance;
            result = candidateId;
        });

        newBest = localBest;
        return result;
    }

    /// <summary>
    /// Subtracts the transported amount from the source's supply and the destination's demand for
    /// the type. The component is written back with Set, since the value read from Get is modified
    /// separately. A colony lacking the component is left unchanged.
    /// </summary>
    private void DeductSupplyAndDemand(
        EntityId sourceColonyId, EntityId destinationColonyId, int installationTypeId, int amount)
    {
        var sourceEntity = _world.GetEntity(NormalizeEntityId(sourceColonyId));
        if (sourceEntity is not null && sourceEntity.Has<ColonySupplyEntries>())
        {
            var supply = sourceEntity.Get<ColonySupplyEntries>();
            supply.SetSupply((InstallationType)installationTypeId,
                supply.GetSupply((InstallationType)installationTypeId) - amount);
            sourceEntity.Set(supply);
        }

        var destinationEntity = _world.GetEntity(NormalizeEntityId(destinationColonyId));
        if (destinationEntity is not null && destinationEntity.Has<ColonyDemandEntries>())
        {
            var demand = destinationEntity.Get<ColonyDemandEntries>();
            demand.SetDemand((InstallationType)installationTypeId,
                demand.GetDemand((InstallationType)installationTypeId) - amount);
            destinationEntity.Set(demand);
        }
    }

    /// <summary>
    /// Pools two candidate sets into _candidates and returns the single nearest to the ship, ties
    /// going to the lower id: the race's own colonist-destination colonies and trade-treaty
    /// partners' colonies with a large overall shortfall.
    /// </summary>
    public EntityId SelectTradeGoodDestinationWithCrossEmpire(
        long fleetSystemEntityId,
        EntityId raceEntityId,
        EntityId sourceColonyId,
        double shipX,
        double shipY)
    {
        _candidates.Clear();

        CollectOwnRaceTradeGoodDestinations(fleetSystemEntityId, raceEntityId, sourceColonyId, shipX, shipY);
        CollectAlienRaceTradeGoodDestinations(fleetSystemEntityId, raceEntityId, sourceColonyId, shipX, shipY);

        return SelectNearestCandidate();
    }

    private void CollectOwnRaceTradeGoodDestinations(
        long fleetSystemEntityId,
        EntityId raceEntityId,
        EntityId sourceColonyId,
        double shipX,
        double shipY)
    {
        // Own-race colonies qualify here by the colonist destination setting (Destination or
        // Both), not by any trade balance.
        _world.ForEach<ColonyComponent>((colonyId, ref colony) =>
        {
            if (colonyId == sourceColonyId)
                return;

            if (colony.OwnerRaceId != raceEntityId)
                return;

            if (IsRestricted(colonyId))
                return;

            if (!IsInFleetSystem(colonyId, fleetSystemEntityId))
                return;

            if (!TryResolveBodyPosition(colonyId, out var targetX, out var targetY))
                return;

            var normalized = NormalizeEntityId(colonyId);
            var entity = _world.GetEntity(normalized);
            if (entity is null || !entity.Has<ColonistDestination>())
                return;

            var type = entity.Get<ColonistDestination>().Value;
            if (type is not (ColonistDestinationType.Destination or ColonistDestinationType.Both))
                return;

            var distance = ComputeDistance(shipX, shipY, targetX, targetY);
            _candidates.Add(new ColonyCandidate(colonyId, distance));
        });
    }

    private void CollectAlienRaceTradeGoodDestinations(
        long fleetSystemEntityId,
        EntityId raceEntityId,
        EntityId sourceColonyId,
        double shipX,
        double shipY)
    {
        // Only relations flagged with a trade treaty contribute. Each one triggers a full scan of
        // all colonies, so the cost grows with the number of treaty partners.
        var relations = Diplomacy.DiplomaticRelationRegistry.GetAllRelationsForRace(_world, raceEntityId);
        foreach (var (_, relation) in relations)
        {
            if (!relation.TradeTreaty)
                continue;

            var alienRaceId = relation.OtherRaceId;

            _world.ForEach<ColonyComponent>((colonyId, ref colony) =>
            {
                if (colony.OwnerRaceId != alienRaceId)
                    return;

                if (IsRestricted(colonyId))
                    return;

                if (!IsInFleetSystem(colonyId, fleetSystemEntityId))
                    return;

                if (!TryResolveBodyPosition(colonyId, out var targetX, out var targetY))
                    return;

                var normalized = NormalizeEntityId(colonyId);
                var entity = _world.GetEntity(normalized);
                if (entity is null || !entity.Has<ColonyTradeBalance>())
                    return;

                var tradeBalance = entity.Get<ColonyTradeBalance>();
                var totalShortfall = 0.0;
                // Negated sum of balances. For example, balances totalling -12 give a shortfall of
                // 12, which passes the check below.
                for (var good = 1; good <= 17; good++)
                    totalShortfall -= tradeBalance.GetBalance(good);

                // A partner colony qualifies only when its balances over goods 1 to 17 sum to less
                // than -10.0. Exactly -10.0 is rejected.
                if (totalShortfall <= 10.0)
                    return;

                var distance = ComputeDistance(shipX, shipY, targetX, targetY);
                _candidates.Add(new ColonyCandidate(colonyId, distance));
            });
        }
    }

    /// <summary>
    /// Fills _claimedSourceIds from every CivilianSourceClaim held by other ships. Claims with
    /// non-positive colony ids are ignored.
    /// </summary>
    private void CollectClaims(EntityId requestingShipId)
    {
        _claimedSourceIds.Clear();

        _world.ForEach<CivilianSourceClaim>((shipId, ref claim) =>
        {
            if (shipId == requestingShipId)
                return;

            if (claim.ClaimedColonyEntityId <= 0)
                return;

            _claimedSourceIds.Add(claim.ClaimedColonyEntityId);
        });
    }

    /// <summary>
    /// Resolves the ship to its fleet through ShipFleetRef. The reported position is the fleet's X
    /// and Y, and the fleet's SystemEntityId drives the system filter. Returns false if the ship,
    /// the reference or the fleet component is missing.
    /// </summary>
    private bool TryResolveShipContext(
        EntityId shipEntityId,
        out FleetComponent fleet,
        out EntityId fleetId,
        out double shipX,
        out double shipY)
    {
        fleet = default;
        fleetId = EntityId.Invalid;
        shipX = 0;
        shipY = 0;

        var ship = _world.GetEntity(NormalizeEntityId(shipEntityId));
        if (ship is null || !ship.Has<ShipFleetRef>())
            return false;

        fleetId = NormalizeEntityId(ship.Get<ShipFleetRef>().FleetEntityId);
        var fleetEntity = fleetId == EntityId.Invalid ? null : _world.GetEntity(fleetId);
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
            return false;

        fleet = fleetEntity.Get<FleetComponent>();
        shipX = fleet.X;
        shipY = fleet.Y;
        return true;
    }

    /// <summary>
    /// A colony is a colonist source when it has population, its colonist destination setting is
    /// Source or Both, and its population is at least the threshold. For example, 1,500,000 people
    /// gives 1.5, which passes.
    /// </summary>
    private bool IsColonistSource(EntityId colonyId)
    {
        var entity = _world.GetEntity(NormalizeEntityId(colonyId));
        if (entity is null)
            return false;

        if (!entity.Has<PopulationComponent>())
            return false;

        if (!entity.Has<ColonistDestination>())
            return false;

        var destinationType = entity.Get<ColonistDestination>().Value;
        if (destinationType is not (ColonistDestinationType.Source or ColonistDestinationType.Both))
            return false;

        return PopulationStatus.GetTotalPopulation(entity.Get<PopulationComponent>()) / 1_000_000.0 >= SourcePopulationThresholdMillions;
    }

    /// <summary>
    /// Accepts Destination or Both colonies whose colonization pressure is absent or below 10.0.
    /// Exactly 10.0 is rejected.
    /// </summary>
    private bool IsColonistDestination(EntityId colonyId)
    {
        var entity = _world.GetEntity(NormalizeEntityId(colonyId));
        if (entity is null || !entity.Has<ColonistDestination>())
            return false;

        var destinationType = entity.Get<ColonistDestination>().Value;
        if (destinationType is not (ColonistDestinationType.Destination or ColonistDestinationType.Both))
            return false;

        return !entity.Has<ColonizationPressure>()
               || entity.Get<ColonizationPressure>().PressureValue < 10.0;
    }

    /// <summary>
    /// Scans all stockpiles and reports true if any stockpile of this colony holds more than its
    /// reserve. Amount equal to reserve counts as neither surplus nor deficit.
    /// </summary>
    private bool HasMineralSurplus(EntityId colonyId)
    {
        var hasSurplus = false;

        _world.ForEach<ColonyStockpileComponent>((stockpileId, ref stockpile) =>
        {
            if (hasSurplus || stockpile.ColonyId != colonyId)
                return;

            if (stockpile.Amount > stockpile.Reserve)
                hasSurplus = true;
        });

        return hasSurplus;
    }

    /// <summary>
    /// Counterpart of HasMineralSurplus: true as soon as any stockpile of the colony is below its
    /// reserve.
    /// </summary>
    private bool HasMineralDeficit(EntityId colonyId)
    {
        var hasDeficit = false;

        _world.ForEach<ColonyStockpileComponent>((stockpileId, ref stockpile) =>
        {
            if (hasDeficit || stockpile.ColonyId != colonyId)
                return;

            if (stockpile.Amount < stockpile.Reserve)
                hasDeficit = true;
        });

        return hasDeficit;
    }

    private EntityId SelectTradeGoodDestination(
        long fleetSystemEntityId,
        EntityId raceEntityId,
        EntityId sourceColonyId,
        double shipX,
        double shipY)
    {
        _candidates.Clear();
        _world.ForEach<ColonyComponent>((colonyId, ref colony) =>
        {
            if (colonyId == sourceColonyId)
                return;

            if (colony.OwnerRaceId != raceEntityId)
                return;

            if (IsRestricted(colonyId))
                return;

            if (!IsInFleetSystem(colonyId, fleetSystemEntityId))
                return;

            if (!TryResolveBodyPosition(colonyId, out var targetX, out var targetY))
                return;

            var normalized = NormalizeEntityId(colonyId);
            var entity = _world.GetEntity(normalized);
            if (entity is null || !entity.Has<ColonistDestination>())
                return;

            var type = entity.Get<ColonistDestination>().Value;
            if (type is not (ColonistDestinationType.Destination or ColonistDestinationType.Both))
                return;

            var distance = ComputeDistance(shipX, shipY, targetX, targetY);
            _candidates.Add(new ColonyCandidate(colonyId, distance));
        });

        return SelectNearestCandidate();
    }

    /// <summary>
    /// A colony carrying the MilitaryRestrictedColony marker is excluded from every civilian
    /// selection. A missing entity counts as unrestricted.
    /// </summary>
    private bool IsRestricted(EntityId colonyId)
    {
        var entity = _world.GetEntity(NormalizeEntityId(colonyId));
        return entity is not null && entity.Has<MilitaryRestrictedColony>();
    }

    /// <summary>
    /// A non-positive fleet system id never matches, so a fleet with no system gets no candidates
    /// at all.
    /// </summary>
    private bool IsInFleetSystem(EntityId colonyId, long fleetSystemEntityId)
    {
        var normalizedSystem = NormalizeEntityId(fleetSystemEntityId);
        if (normalizedSystem == EntityId.Invalid)
            return false;

        return FleetFactory.ResolveSystemEntityId(_world, colonyId) == normalizedSystem;
    }

    private bool TryResolveBodyPosition(EntityId entityId, out double x, out double y)
    {
        x = 0;
        y = 0;

        var entity = _world.GetEntity(NormalizeEntityId(entityId));
        if (entity is null || !entity.Has<PositionComponent>())
            return false;

        var position = entity.Get<PositionComponent>();
        x = position.X;
        y = position.Y;
        return true;
    }

    /// <summary>
    /// Sorts by distance and then by colony id, so results are deterministic. For example, two
    /// colonies at distance 5 with ids 7 and 3 yield id 3.
    /// </summary>
    private EntityId SelectNearestCandidate()
    {
        if (_candidates.Count == 0)
            return EntityId.Invalid;

        _candidates.Sort((left, right) =>
        {
            var distanceComparison = left.Distance.CompareTo(right.Distance);
            if (distanceComparison != 0)
                return distanceComparison;

            return left.ColonyId.Id.CompareTo(right.ColonyId.Id);
        });

        return _candidates[0].ColonyId;
    }

    /// <summary>
    /// Plain 2D Euclidean distance. For example, from (0,0) to (3,4) gives 5.
    /// </summary>
    private static double ComputeDistance(double sourceX, double sourceY, double targetX, double targetY)
    {
        var deltaX = targetX - sourceX;
        var deltaY = targetY - sourceY;
        return Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
    }

    /// <summary>
    /// Rebuilds the id with only its Id and 0 as the second argument before every entity lookup.
    /// Invalid passes through unchanged.
    /// </summary>
    private static EntityId NormalizeEntityId(EntityId entityId) =>
        entityId == EntityId.Invalid ? EntityId.Invalid : new EntityId(entityId.Id, 0);

    /// <summary>
    /// Non-positive raw ids map to EntityId.Invalid, which the callers treat as "not found".
    /// </summary>
    private static EntityId NormalizeEntityId(long entityId) =>
        entityId > 0 ? new EntityId(entityId, 0) : EntityId.Invalid;

    /// <summary>
    /// Candidate colony paired with its precomputed distance from the ship, used only for ranking.
    /// </summary>
    private readonly record struct ColonyCandidate(EntityId ColonyId, double Distance);
}

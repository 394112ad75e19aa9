/*
 * Transfers fuel from tanker ships to other ships in the same fleet on each simulation tick.
 * Update drops non-positive ticks, lets the profile cache flush when due, indexes every ship by
 * fleet, and skips fleets that have a waypoint. Each remaining fleet's cached profiles go to
 * ExecuteFleetTransfer. There, each eligible tanker gathers the targets its refuel mode and size
 * limit allow, sorts them by priority, and pours fuel into them. It stops when its budget for the
 * tick or its fuel above the minimum runs out. A ship served by one tanker is not offered as a
 * target to a later tanker in the same pass.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Ship.Systems;

/// <summary>
/// Runs after fleet orders and movement so a refuelling tanker has already
/// arrived at the same-cell fleet it is assisting.
/// </summary>
[ModSystem]
[RunPhase(SystemRunPhase.Simulation)]
[RunOrder(3)]
public sealed class TankerRefuelingSystem : ISystem
{
    /// <summary>
    /// Converts the engine's DeltaTime, given in seconds, into hours, the unit RefuellingRate is
    /// measured in.
    /// </summary>
    private const double SecondsPerHour = 3600.0;
    /// <summary>
    /// A tanker whose RefuellingRate reaches this value may refuel ships of any size; slower
    /// tankers are held to SmallTankerSizeLimit.
    /// </summary>
    private const double LargeTankerRateThreshold = 20000.0;
    private const double SmallTankerSizeLimit = 20.0;

    /// <summary>
    /// Scratch buffers reused across fleets and ticks; each fleet overwrites them, so no contents
    /// carry from one fleet to the next.
    /// </summary>
    private readonly List<ShipFuelProfile> _fleetShips = new();
    private readonly List<ShipFuelProfile> _eligibleTargets = new();
    private readonly HashSet<long> _servedTargetIds = new();
    /// <summary>
    /// Maps a fleet entity id to the ships whose ShipFleetRef points at it; rebuilt from scratch on
    /// every Update.
    /// </summary>
    private readonly Dictionary<long, List<EntityId>> _shipsByFleet = new();
    private readonly ShipFuelProfileCache _profileCache = new(864000.0);

    public void Update(IWorld world, GameTime time)
    {
        if (time.DeltaTime <= 0.0)
            return;

        // Example: a 1800-second tick gives 0.5 hours, so a tanker rated 10000 per hour can give
        // out at most 5000 fuel this tick.
        var deltaHours = time.DeltaTime / SecondsPerHour;
        if (deltaHours <= 0.0)
            return;

        // The cache receives total game time so it can decide for itself whether to discard
        // profiles before this tick's lookups.
        _profileCache.MaybeFlush(time.TotalTime);
        // The index is built once per tick, before the fleet loop, so each fleet finds its ships
        // by lookup instead of another full scan.
        BuildShipIndex(world);
        world.ForEach((EntityId fleetId, ref FleetComponent _) =>
        {
            // Fleets with a waypoint get no transfers this tick.
            if (ShipFuelSupport.HasWaypoint(world, fleetId))
                return;

            PopulateFleetShips(world, fleetId.Id);
            // collect is false because _fleetShips was just filled from the cache; true would
            // refill it through CollectFleetShipProfiles instead.
            ExecuteFleetTransfer(
                world,
                fleetId,
                deltaHours,
                _fleetShips,
                _eligibleTargets,
                _servedTargetIds,
                collect: false);
        });
    }

    private void BuildShipIndex(IWorld world)
    {
        // Clear drops every entry, so each fleet gets a new list each tick and ships that left a
        // fleet are not carried over.
        _shipsByFleet.Clear();
        world.ForEach((EntityId shipId, ref ShipFleetRef shipFleet) =>
        {
            if (!_shipsByFleet.TryGetValue(shipFleet.FleetEntityId, out var ships))
            {
                ships = new List<EntityId>();
                _shipsByFleet[shipFleet.FleetEntityId] = ships;
            }

            ships.Add(shipId);
        });
    }

    private void PopulateFleetShips(IWorld world, long fleetId)
    {
        _fleetShips.Clear();

        // A fleet with no indexed ships leaves _fleetShips empty, which ExecuteFleetTransfer
        // treats as nothing to do.
        if (!_shipsByFleet.TryGetValue(fleetId, out var shipIds))
            return;

        for (var i = 0; i < shipIds.Count; i++)
        {
            // Ships the cache cannot resolve are left out, so they neither give nor receive fuel.
            if (_profileCache.TryGetOrResolve(world, shipIds[i].Id, out var profile))
                _fleetShips.Add(profile);
        }
    }

    /// <summary>
    /// Returns true if any fuel moved. The lists and the set are buffers owned by the caller and
    /// are cleared or refilled here. The exception is fleetShips when collect is false: it must
    /// already hold the fleet's profiles.
    /// </summary>
    internal static bool ExecuteFleetTransfer(
        IWorld world,
        EntityId fleetId,
        double deltaHours,
        List<ShipFuelProfile> fleetShips,
        List<ShipFuelProfile> eligibleTargets,
        HashSet<long> servedTargetIds,
        bool collect = true)
    {
        if (deltaHours <= 0.0)
            return false;

        if (collect)
            ShipFuelSupport.CollectFleetShipProfiles(world, fleetId, fleetShips);

        if (fleetShips.Count == 0)
            return false;

        // Cleared on each call, so the served set only covers the tankers of this one pass.
        servedTargetIds.Clear();
        var transferred = false;

        for (var i = 0; i < fleetShips.Count; i++)
        {
            var tanker = fleetShips[i];
            if (!IsEligibleTanker(tanker))
                continue;

            // Profiles may come from the cache, but fuel is read and written live through refs to
            // ShipResources, so changes land on the entities.
            var tankerEntity = world.GetEntity(tanker.ShipId);
            if (tankerEntity is null || !tankerEntity.Has<ShipResources>())
                continue;

            ref var tankerResources = ref tankerEntity.Get<ShipResources>();

            // The budget is the smaller of rate times hours and fuel above the tanker's minimum.
            // Example: rate 10000, 0.5 hours, fuel 8000 and minimum 5000 give min(5000, 3000) =
            // 3000.
            var remainingCapacity = Math.Min(
                tanker.RefuellingRate * deltaHours,
                tankerResources.Fuel - tanker.MinimumFuel);
            if (remainingCapacity <= 0.0)
                continue;

            CollectEligibleTargets(world, tanker, fleetShips, servedTargetIds, eligibleTargets);
            if (eligibleTargets.Count == 0)
                continue;
            // Sorts in ascending order: lower ship priority values first, then class priority,
            // then smaller fuel capacity. The ship id is the final tiebreak, so the order is
            // deterministic.
            eligibleTargets.Sort((left, right) => CompareTargets(in left, in right));

            // The loop ends once the budget is spent; targets left over are not marked served and
            // may still get fuel from a later tanker.
            for (var targetIndex = 0; targetIndex < eligibleTargets.Count && remainingCapacity > 0.0; targetIndex++)
            {
                var target = eligibleTargets[targetIndex];
                var targetEntity = world.GetEntity(target.ShipId);
                if (targetEntity is null || !targetEntity.Has<ShipResources>())
                    continue;

                ref var targetResources = ref targetEntity.Get<ShipResources>();

                var needed = target.FuelCapacity - targetResources.Fuel;
                if (needed <= 0.0)
                    continue;

                // recheck reserve using current tanker fuel (may have been depleted by other targets)
                var reserve = tankerResources.Fuel - tanker.MinimumFuel;
                // This breaks rather than continues, because with no reserve no later target could
                // receive fuel either.
                if (reserve <= 0.0) break;

                // Example: a target needing 1200, with 3000 budget and 2500 reserve left, receives
                // 1200, leaving a budget of 1800.
                var transfer = Math.Min(needed, Math.Min(remainingCapacity, reserve));
                if (transfer <= 0.0)
                    continue;

                tankerResources.Fuel -= transfer;
                targetResources.Fuel = Math.Min(target.FuelCapacity, targetResources.Fuel + transfer);
                remainingCapacity -= transfer;
                // Ships are marked only when fuel actually moved to them.
                servedTargetIds.Add(target.ShipId.Id);
                transferred = true;
            }
        }

        return transferred;
    }

    /// <summary>
    /// A ship gives fuel only if it has the tanker flag, a refuel mode other than None and a
    /// positive rate.
    /// </summary>
    private static bool IsEligibleTanker(in ShipFuelProfile tanker)
    {
        return tanker.Tanker
               && tanker.AutoRefuelMode != AutoRefuelModeKind.None
               && tanker.RefuellingRate > 0.0;
    }

    private static int CompareTargets(in ShipFuelProfile left, in ShipFuelProfile right)
    {
        var shipComparison = left.ShipRefuelPriority.CompareTo(right.ShipRefuelPriority);
        if (shipComparison != 0)
            return shipComparison;

        var classComparison = left.ClassRefuelPriority.CompareTo(right.ClassRefuelPriority);
        if (classComparison != 0)
            return classComparison;

        var capacityComparison = left.FuelCapacity.CompareTo(right.FuelCapacity);
        if (capacityComparison != 0)
            return capacityComparison;

        return left.ShipId.Id.CompareTo(right.ShipId.Id);
    }

    private static void CollectEligibleTargets(
        IWorld world,
        in ShipFuelProfile tanker,
        List<ShipFuelProfile> fleetShips,
        HashSet<long> servedTargetIds,
        List<ShipFuelProfile> eligibleTargets)
    {
        eligibleTargets.Clear();
        // Example: a tanker rated 15000 skips a candidate with TotalSize 25, while one rated 20000
        // accepts it.
        var allowsLargeShips = tanker.RefuellingRate >= LargeTankerRateThreshold;

        for (var tanker_i = 0; tanker_i < fleetShips.Count; tanker_i++)
        {
            var candidate = fleetShips[tanker_i];
            // The tanker itself, ships already served and ships with no fuel capacity are never
            // targets.
            if (candidate.ShipId == tanker.ShipId
                || servedTargetIds.Contains(candidate.ShipId.Id)
                || candidate.FuelCapacity <= 0.0)
            {
                continue;
            }

            if (!allowsLargeShips && candidate.TotalSize > SmallTankerSizeLimit)
                continue;

            if (!IsModeEligible(tanker, candidate))
                continue;

            var candidateEntity = world.GetEntity(candidate.ShipId);
            if (candidateEntity is null || !candidateEntity.Has<ShipResources>())
                continue;

            // Full ships are dropped here, so sorting and the transfer loop only see ships that
            // need fuel.
            if (candidateEntity.Get<ShipResources>().Fuel >= candidate.FuelCapacity)
                continue;

            eligibleTargets.Add(candidate);
        }
    }

    /// <summary>
    /// Fleet mode serves every non-tanker, SubFleet only non-tankers in the tanker's own sub-fleet,
    /// and FleetTankers only other tankers. Any other mode yields no targets.
    /// </summary>
    private static bool IsModeEligible(in ShipFuelProfile tanker, in ShipFuelProfile candidate)
    {
        return tanker.AutoRefuelMode switch
        {
            AutoRefuelModeKind.Fleet => !candidate.Tanker,
            AutoRefuelModeKind.SubFleet => !candidate.Tanker
                                           && candidate.SubFleetEntityId == tanker.SubFleetEntityId,
            AutoRefuelModeKind.FleetTankers => candidate.Tanker,
            _ => false
        };
    }
}

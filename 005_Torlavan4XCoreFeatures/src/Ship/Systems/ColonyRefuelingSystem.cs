/*
 * Moves fuel and maintenance supply points (MSP) between colonies and the ships of orbiting
 * fleets. It serves explicit waypoint orders and also tops up fleets that have no orders. Each
 * update rebuilds per-fleet indexes of ships and waypoints, then takes each fleet's lowest-order
 * waypoint and finds the fuel-order action attached to it. If the fleet orbits that waypoint's
 * body, the matching handler runs; when it returns true, the waypoint is destroyed, the remaining
 * ones are renumbered, and the fleet either stops or resumes moving. The waypoint index is then
 * rebuilt, and fleets left without waypoints that orbit a colony are refilled. The handlers share
 * the _fleetShips scratch list, which PopulateFleetShips reloads for one fleet at a time from the
 * profile cache.
 */
using System.Collections.Concurrent;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.SystemView;

namespace Torlavan4X.Core.Features.Ship.Systems;

/// <summary>
/// Resolves at-colony fuel top-ups for ships while their order queue is paused
/// on a Refuel/Resupply waypoint.
///
/// Fuel transfer orders pause at the destination colony.
/// This system then transfers fuel from colony reserves at the max-refuelling-rate
/// per hour, capped by the colony's reserves and each ship's remaining tank room.
/// Orders complete once every ship in the fleet is full.
/// It runs in the same sub-steps as FleetMovementSystem, after it, so a fleet that reaches the
/// colony in a sub-step is served in orbit there at any game speed.
/// </summary>
[ModSystem(SystemGroup.Gameplay)]
[RunPhase(SystemRunPhase.SimulationUpdate)]
[RunOrder(OrderRefuelingRun)]
[MaxStepDt(3600.0)]
public sealed class ColonyRefuelingSystem : ISystem
{
    /// <summary>
    /// Divides GameTime.DeltaTime to get the hours that the per-hour refuelling rate is multiplied
    /// by.
    /// </summary>
    private const double SecondsPerHour = 3600.0;
    /// <summary>
    /// Applied to X and Y separately, so a colony matches when it lies inside a square of this
    /// half-width around the target, not a circle.
    /// </summary>
    private const double PositionToleranceKm = 0.01;
    /// <summary>
    /// Scratch list holding the profiles of whichever fleet was loaded last; handlers overwrite it,
    /// so it must be refilled before each use for a new fleet.
    /// </summary>
    private readonly List<ShipFuelProfile> _fleetShips = new();
    /// <summary>
    /// Passed to TankerRefuelingSystem.ExecuteFleetTransfer as a reusable buffer; this class never
    /// reads it itself.
    /// </summary>
    private readonly List<ShipFuelProfile> _eligibleTargets = new();
    /// <summary>
    /// Also handed to ExecuteFleetTransfer as a reusable buffer and not read here.
    /// </summary>
    private readonly HashSet<long> _servedTargetIds = new();
    /// <summary>
    /// Reused scratch of (waypoint, old index) pairs for renumbering, cleared at the start of each
    /// renumbering.
    /// </summary>
    private readonly List<(EntityId Id, int OrderIndex)> _waypointsToNormalize = new();
    /// <summary>
    /// Reused scratch of action ids gathered before any entity is destroyed.
    /// </summary>
    private readonly List<EntityId> _actionIdsToDestroy = new();
    /// <summary>
    /// Keyed by the raw fleet entity id, and it only holds waypoints with a non-negative
    /// OrderIndex; rebuilt from scratch by BuildWaypointIndex.
    /// </summary>
    private readonly Dictionary<long, List<(EntityId Id, FleetWaypoint Value)>> _waypointsByFleet = new();
    /// <summary>
    /// Keyed by ShipFleetRef.FleetEntityId and rebuilt once per update, so ships that change fleet
    /// mid-update are seen in their old fleet until the next update.
    /// </summary>
    private readonly Dictionary<long, List<EntityId>> _shipsByFleet = new();
    /// <summary>
    /// Resolves a ShipFuelProfile per ship id; MaybeFlush is called with total game time at the
    /// start of each update.
    /// </summary>
    private readonly ShipFuelProfileCache _profileCache = new(864000.0);

    public void Update(IWorld world, GameTime time)
    {
        // Zero or negative steps return before anything runs, so neither index is rebuilt and no
        // fuel moves.
        if (time.DeltaTime <= 0f) return;
        // For example, a 1800 s step gives 0.5 hours.
        var deltaHours = time.DeltaTime / SecondsPerHour;
        if (deltaHours <= 0) return;
        // The flush runs before the indexes are built, so profiles read later in this update come
        // after any flush.
        _profileCache.MaybeFlush(time.TotalTime);
        BuildShipIndex(world);
        BuildWaypointIndex(world);

        // --- Explicit waypoint order execution (pending waypoints) ---
        world.ForEach<FleetComponent>((fleetId, ref fleet) =>
        {
            // Fleets with no indexed waypoint are left to the automatic pass below.
            if (!TryGetCurrentWaypoint(fleetId.Id, out var waypointId, out var waypoint)) return;
            // A waypoint whose actions are not fuel-order actions is ignored here, and the fleet
            // keeps its order.
            if (!TryResolveSupplyOrderAction(world, waypointId, out var actionType)) return;
            var bodyId = waypoint.SystemBodyEntityId;
            // The fleet must already be in orbit of the waypoint's body; a fleet still on its way
            // keeps the waypoint until a later step, when FleetMovementSystem has put it in orbit.
            if (bodyId <= 0L || fleet.OrbitBodyId != bodyId) return;

            // FleetComponent is re-checked on the entity reference, because CompleteWaypointAction
            // later writes to it through this reference.
            var fleetEntity = world.GetEntity(fleetId);
            if (fleetEntity is null || !fleetEntity.Has<FleetComponent>()) return;

            bool done;
            switch (actionType)
            {
                // The numeric action codes are routed exactly as listed; any code not matched here
                // or by the two helpers leaves done false, so the waypoint stays paused.
                case 100:
                    done = ExecuteColonyRefuel(world, fleetId, in waypoint, deltaHours);
                    break;
                case 104:
                    done = ExecuteColonyRefuelAndResupply(world, fleetId, in waypoint, deltaHours);
                    break;
                case 102:
                    done = ExecuteColonyMspResupply(world, fleetId, in waypoint);
                    break;
                case 106:
                    done = ExecuteMspTransferToColony(world, fleetId, in waypoint);
                    break;
                default:
                    if (IsTankerAction(actionType))
                    {
                        done = ExecuteTankerRefuelOrder(world, fleetId, deltaHours);
                    }
                    else if (IsTransferFuelAction(actionType))
                    {
                        done = ExecuteFuelTransferToColony(world, fleetId, in waypoint);
                    }
                    else
                    {
                        done = false;
                    }
                    break;
            }

            // Only a finished handler removes the waypoint; otherwise the same waypoint is served
            // again next step with a new deltaHours.
            if (done)
            {
                CompleteWaypointAction(
                    world,
                    fleetEntity,
                    waypointId,
                    waypoint.SystemBodyEntityId);
            }
        });

        // The index is rebuilt because completed waypoints were just destroyed, so a fleet whose
        // last order finished this step counts as order-free and can be auto-refuelled in the same
        // update.
        BuildWaypointIndex(world);

        // --- Auto-refuel: fleets with no active waypoint whose position matches a colony ---
        ExecuteAutoColonyRefuel(world, deltaHours);
    }

    /// <summary>
    /// Builds a per-fleet waypoint index for O(fleets) lookups.
    /// </summary>
    private void BuildWaypointIndex(IWorld world)
    {
        // Waypoints with a negative OrderIndex are left out, so they never count as current and
        // never block auto-refuel.
        _waypointsByFleet.Clear();
        world.ForEach<FleetWaypoint>((wpId, ref wp) =>
        {
            if (wp.OrderIndex < 0) return;
            if (!_waypointsByFleet.TryGetValue(wp.FleetEntityId, out var list))
            {
                list = [];
                _waypointsByFleet[wp.FleetEntityId] = list;
            }
            list.Add((wpId, wp));
        });
    }

    /// <summary>Builds a per-fleet ship index for O(fleets) ship lookups.</summary>
    private void BuildShipIndex(IWorld world)
    {
        // Each ShipFleetRef entity is listed under its fleet id; ships without that component
        // belong to no fleet here.
        _shipsByFleet.Clear();
        world.ForEach<ShipFleetRef>((shipId, ref shipFleet) =>
        {
            if (!_shipsByFleet.TryGetValue(shipFleet.FleetEntityId, out var list))
            {
                list = [];
                _shipsByFleet[shipFleet.FleetEntityId] = list;
            }
            list.Add(shipId);
        });
    }

    /// <summary>
    /// A key exists only once a waypoint has been added to its list, so presence means at least one
    /// waypoint with a non-negative index.
    /// </summary>
    private bool FleetHasWaypoint(long fleetId) => _waypointsByFleet.ContainsKey(fleetId);

    /// <summary>
    /// Returns the active waypoint for a fleet (OrderIndex is the execution index; lowest wins).
    /// </summary>
    private bool TryGetCurrentWaypoint(long fleetId, out EntityId waypointId, out FleetWaypoint waypoint)
    {
        waypointId = EntityId.Invalid;
        waypoint = default;
        // An absent or empty list returns false with waypointId set to EntityId.Invalid.
        if (!_waypointsByFleet.TryGetValue(fleetId, out var list) || list.Count == 0) return false;

        var bestOrder = int.MaxValue;
        var bestId = long.MaxValue;
        var found = false;
        for (var i = 0; i < list.Count; i++)
        {
            var (id, value) = list[i];
            // Lowest OrderIndex wins, and ties go to the smaller entity id; for example (2, id 9),
            // (0, id 7), (0, id 3) selects id 3, the same tie rule
            // NormalizeFleetWaypointOrderIndices sorts by.
            if (!found || value.OrderIndex < bestOrder ||
                (value.OrderIndex == bestOrder && id.Id < bestId))
            {
                found = true;
                bestOrder = value.OrderIndex;
                bestId = id.Id;
                waypointId = id;
                waypoint = value;
            }
        }

        return found;
    }

    /// <summary>
    /// Collects all ships assigned to <paramref name="fleetId"/> into
    /// <see cref="_fleetShips"/>, respecting the profile cache.
    /// </summary>
    private void PopulateFleetShips(IWorld world, long fleetId)
    {
        // The list is cleared first, so a fleet with no ships leaves it empty, and the all-full
        // checks then return true.
        _fleetShips.Clear();
        if (!_shipsByFleet.TryGetValue(fleetId, out var entityIds)) return;

        for (var i = 0; i < entityIds.Count; i++)
        {
            // Ships whose profile cannot be resolved are skipped, so they are neither refuelled
            // nor counted by the all-full checks.
            if (!_profileCache.TryGetOrResolve(world, entityIds[i].Id, out var profile))
                continue;
            _fleetShips.Add(profile);
        }
    }

    /// <summary>
    /// Transfers fuel from colony reserves to all ships in the fleet at the
    /// max refuelling rate per hour. Each ship gets up to its remaining
    /// tank room (FuelCapacity - ShipResources.Fuel). Returns true when all
    /// ships are full or colony reserves are exhausted.
    /// </summary>
    private bool ExecuteColonyRefuel(
        IWorld world,
        EntityId fleetId,
        in FleetWaypoint waypoint,
        double deltaHours)
    {
        // A missing colony, missing components, no spaceport and no refuelling station, empty
        // reserves or a zero rate all complete the order at once rather than leaving the fleet
        // paused.
        if (!TryResolveColonyAtWaypoint(world, in waypoint, out var colonyEntity))
            return true;

        if (!colonyEntity.Has<ColonyIndustryCapacityComponent>() ||
            !colonyEntity.Has<ColonyFuelReserves>())
            return true;

        var colonyCapacity = colonyEntity.Get<ColonyIndustryCapacityComponent>();
        if (colonyCapacity.SpaceportCount <= 0 && colonyCapacity.RefuellingStationCount <= 0)
            return true;

        ref var reserves = ref colonyEntity.Get<ColonyFuelReserves>();
        if (reserves.FuelAmount <= 0.0)
        {
            // Clamps a negative reserve back to zero before completing.
            reserves.FuelAmount = 0.0;
            return true;
        }

        var rates = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colonyEntity);
        // The rate comes from the colony's race rates or their defaults; for example, a rate of
        // 10000 per hour over 0.5 hours gives 5000.
        var maxTransfer = rates.MaxRefuellingRate * deltaHours;
        if (maxTransfer <= 0.0) return true;

        PopulateFleetShips(world, fleetId.Id);

        var anyTransferred = false;
        // maxTransfer is not reduced as ships are served, so it caps each ship separately; the
        // total is bounded only by the reserves.
        for (int i = 0; i < _fleetShips.Count; i++)
        {
            if (reserves.FuelAmount <= 0.0)
            {
                reserves.FuelAmount = 0.0;
                break;
            }

            var targetProfile = _fleetShips[i];
            var targetEntity = world.GetEntity(targetProfile.ShipId);
            if (targetEntity is null || !targetEntity.Has<ShipResources>()) continue;

            ref var targetResources = ref targetEntity.Get<ShipResources>();
            var available = targetProfile.FuelCapacity - targetResources.Fuel;
            if (available <= 0.0) continue;

            // Example: reserves 8000, maxTransfer 5000, rooms 6000 and 4000; the first ship gets
            // 5000 (reserves 3000), and the second gets min(4000, 5000, 3000) = 3000, emptying the
            // reserves.
            var transfer = Math.Min(available, Math.Min(maxTransfer, reserves.FuelAmount));
            if (transfer <= 0.0) continue;

            targetResources.Fuel = Math.Min(targetProfile.FuelCapacity, targetResources.Fuel + transfer);
            reserves.FuelAmount = Math.Max(0.0, reserves.FuelAmount - transfer);
            anyTransferred = true;
        }

        // Completes when nothing moved this step (for example, every ship was already full), the
        // reserves ran dry, or every ship with a tank is now full.
        return !anyTransferred || reserves.FuelAmount <= 0.0 || AreAllShipsFull(world, _fleetShips);
    }

    /// <summary>
    /// Runs a dedicated tanker refuelling order while the fleet is paused at the
    /// tanker's own position. Uses <see cref="TankerRefuelingSystem.ExecuteFleetTransfer"/>
    /// to move fuel from the tanker cargo hold directly to other ships in the same
    /// fleet. Completes when the tanker hold is exhausted, other ships are full, or
    /// the tanker can no longer transfer fuel.
    /// </summary>
    private bool ExecuteTankerRefuelOrder(
        IWorld world,
        EntityId fleetId,
        double deltaHours)
    {
        // The scratch buffers are passed through so the transfer can reuse them; the completion
        // checks below read _fleetShips as the call leaves it.
        var transferred = TankerRefuelingSystem.ExecuteFleetTransfer(
            world,
            fleetId,
            deltaHours,
            _fleetShips,
            _eligibleTargets,
            _servedTargetIds,
            true);

        // A step in which the tanker moved nothing ends the order.
        if (!transferred)
            return true;

        // Complete when all non-tanker ships are full or all tankers are at minimum.
        return AreAllNonTankersFull(world, _fleetShips) ||
               AreAllTankersAtMinimum(world, _fleetShips);
    }

    /// <summary>
    /// Transfers excess fuel from fleet tankers into colony reserves.
    /// Each tanker may spare fuel above its minimum reserve
    /// (<see cref="ShipFuelProfile.MinimumFuel"/>). Completes
    /// when no more excess fuel can be transferred (all tankers at minimum).
    /// </summary>
    private bool ExecuteFuelTransferToColony(
        IWorld world,
        EntityId fleetId,
        in FleetWaypoint waypoint)
    {
        if (!TryResolveColonyAtWaypoint(world, in waypoint, out var colonyEntity))
            return true; // no colony here — complete immediately

        if (!colonyEntity.Has<ColonyFuelReserves>())
            return true; // no fuel capacity at colony

        ref var reserves = ref colonyEntity.Get<ColonyFuelReserves>();

        PopulateFleetShips(world, fleetId.Id);

        // Only tankers give fuel here, with no hourly rate cap and no storage limit on the colony
        // side.
        for (int i = 0; i < _fleetShips.Count; i++)
        {
            var profile = _fleetShips[i];
            if (!profile.Tanker) continue;

            var shipEntity = world.GetEntity(profile.ShipId);
            if (shipEntity is null || !shipEntity.Has<ShipResources>()) continue;

            ref var resources = ref shipEntity.Get<ShipResources>();
            // Example: Fuel 50000 with MinimumFuel 10000 moves 40000 into the reserves and leaves
            // the tanker at exactly 10000.
            var excess = resources.Fuel - profile.MinimumFuel;
            if (excess <= 0.0) continue;

            resources.Fuel -= excess;
            reserves.FuelAmount += excess;
        }

        return true; // always complete after one pass
    }

    /// <summary>Resupplies MSP from the destination colony's stockpile.</summary>
    private bool ExecuteColonyMspResupply(
        IWorld world,
        EntityId fleetId,
        in FleetWaypoint waypoint)
    {
        if (!TryResolveColonyAtWaypoint(world, in waypoint, out var colonyEntity))
            return true;

        return ExecuteMspTransferFromColony(world, fleetId, colonyEntity);
    }

    /// <summary>Refuels from colony reserves, then resupplies MSP from the colony stockpile.</summary>
    private bool ExecuteColonyRefuelAndResupply(
        IWorld world,
        EntityId fleetId,
        in FleetWaypoint waypoint,
        double deltaHours)
    {
        // Refuel runs first, and the MSP step below reloads _fleetShips for the same fleet.
        var refuelDone = ExecuteColonyRefuel(world, fleetId, in waypoint, deltaHours);
        // The colony is resolved again because ExecuteColonyRefuel does not return it; without a
        // colony the refuel result is already true.
        if (!TryResolveColonyAtWaypoint(world, in waypoint, out var colonyEntity))
            return refuelDone;

        var mspDone = ExecuteMspTransferFromColony(world, fleetId, colonyEntity);
        // Both parts must be finished, so a fleet with full tanks still waits while MSP is being
        // filled, and the reverse.
        return refuelDone && mspDone;
    }

    /// <summary>
    /// Transfers MSP from a colony's stockpile to ship max from ShipClassStats.
    /// One pass per ship (completes on arrival).
    /// </summary>
    private bool ExecuteMspTransferFromColony(
        IWorld world,
        EntityId fleetId,
        IEntityRef colonyEntity)
    {
        if (!colonyEntity.Has<ColonyMSPStockpile>()) return true;

        ref var stockpile = ref colonyEntity.Get<ColonyMSPStockpile>();
        // An empty stockpile counts as done, so the order does not wait for MSP to arrive.
        if (stockpile.MSPAmount <= 0.0) return true;

        PopulateFleetShips(world, fleetId.Id);

        var anyTransferred = false;
        for (int i = 0; i < _fleetShips.Count; i++)
        {
            if (stockpile.MSPAmount <= 0.0)
            {
                stockpile.MSPAmount = 0.0;
                break;
            }

            var profile = _fleetShips[i];
            var shipEntity = world.GetEntity(profile.ShipId);
            if (shipEntity is null || !shipEntity.Has<ShipResources>() || !shipEntity.Has<ShipClassRef>())
                continue;

            var classRef = shipEntity.Get<ShipClassRef>();
            // The class entity is looked up with generation 0 built from ClassEntityId.
            var classEntity = world.GetEntity(new EntityId(classRef.ClassEntityId, 0));
            if (classEntity is null || !classEntity.Has<ShipClassStats>())
                continue;

            var mspMax = classEntity.Get<ShipClassStats>().MSPStored;
            // Classes with no MSP storage are skipped, and the all-full check treats them as full
            // too.
            if (mspMax <= 0.0) continue;

            ref var resources = ref shipEntity.Get<ShipResources>();
            var available = mspMax - resources.MaintSupplyPoints;
            if (available <= 0.0) continue;

            // There is no per-hour cap, so one step fills as far as the stockpile allows; for
            // example, a stockpile of 300 with rooms 200 and 150 gives 200 to the first ship and
            // the remaining 100 to the second.
            var transfer = Math.Min(available, stockpile.MSPAmount);
            resources.MaintSupplyPoints = Math.Min(mspMax, resources.MaintSupplyPoints + transfer);
            stockpile.MSPAmount = Math.Max(0.0, stockpile.MSPAmount - transfer);
            anyTransferred = true;
        }

        // Same completion rule as fuel: nothing moved, an empty stockpile, or every ship with MSP
        // storage full.
        return !anyTransferred || stockpile.MSPAmount <= 0.0 || AreAllShipsMspFull(world, _fleetShips);
    }

    /// <summary>Transfers MSP from all ships at a colony into its stockpile.</summary>
    private bool ExecuteMspTransferToColony(
        IWorld world,
        EntityId fleetId,
        in FleetWaypoint waypoint)
    {
        if (!TryResolveColonyAtWaypoint(world, in waypoint, out var colonyEntity) ||
            !colonyEntity.Has<ColonyMSPStockpile>())
            return true;

        ref var stockpile = ref colonyEntity.Get<ColonyMSPStockpile>();
        PopulateFleetShips(world, fleetId.Id);

        // Every ship in the fleet is emptied, not only tankers, and the stockpile has no upper
        // limit, so this always finishes in one pass.
        for (int i = 0; i < _fleetShips.Count; i++)
        {
            var profile = _fleetShips[i];
            var shipEntity = world.GetEntity(profile.ShipId);
            if (shipEntity is null || !shipEntity.Has<ShipResources>()) continue;

            ref var resources = ref shipEntity.Get<ShipResources>();
            if (resources.MaintSupplyPoints <= 0.0) continue;

            stockpile.MSPAmount += resources.MaintSupplyPoints;
            resources.MaintSupplyPoints = 0.0;
        }

        return true;
    }

    /// <summary>
    /// Ships lacking resources, class data or MSP storage are skipped and so count as full; an
    /// empty list returns true.
    /// </summary>
    private static bool AreAllShipsMspFull(IWorld world, List<ShipFuelProfile> fleetShips)
    {
        for (int i = 0; i < fleetShips.Count; i++)
        {
            var profile = fleetShips[i];
            var shipEntity = world.GetEntity(profile.ShipId);
            if (shipEntity is null || !shipEntity.Has<ShipResources>() || !shipEntity.Has<ShipClassRef>())
                continue;

            var classRef = shipEntity.Get<ShipClassRef>();
            var classEntity = world.GetEntity(new EntityId(classRef.ClassEntityId, 0));
            if (classEntity is null || !classEntity.Has<ShipClassStats>())
                continue;

            var mspMax = classEntity.Get<ShipClassStats>().MSPStored;
            if (mspMax <= 0.0) continue;

            if (shipEntity.Get<ShipResources>().MaintSupplyPoints < mspMax)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Ships with zero fuel capacity or without ShipResources are skipped, so a fleet made only of
    /// such ships counts as full.
    /// </summary>
    private static bool AreAllShipsFull(IWorld world, List<ShipFuelProfile> fleetShips)
    {
        for (int i = 0; i < fleetShips.Count; i++)
        {
            var profile = fleetShips[i];
            if (profile.FuelCapacity <= 0.0) continue;

            var shipEntity = world.GetEntity(profile.ShipId);
            if (shipEntity is null || !shipEntity.Has<ShipResources>()) continue;

            if (shipEntity.Get<ShipResources>().Fuel < profile.FuelCapacity)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Tankers are excluded, so a tanker order can finish while the tankers' own tanks are not
    /// full.
    /// </summary>
    private static bool AreAllNonTankersFull(IWorld world, List<ShipFuelProfile> fleetShips)
    {
        for (int i = 0; i < fleetShips.Count; i++)
        {
            var profile = fleetShips[i];
            if (profile.Tanker || profile.FuelCapacity <= 0.0) continue;

            var shipEntity = world.GetEntity(profile.ShipId);
            if (shipEntity is null || !shipEntity.Has<ShipResources>()) continue;

            if (shipEntity.Get<ShipResources>().Fuel < profile.FuelCapacity)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Uses &gt; rather than &gt;=, so a tanker exactly at MinimumFuel, or below it, counts as
    /// being at minimum.
    /// </summary>
    private static bool AreAllTankersAtMinimum(IWorld world, List<ShipFuelProfile> fleetShips)
    {
        for (int i = 0; i < fleetShips.Count; i++)
        {
            var profile = fleetShips[i];
            if (!profile.Tanker) continue;

            var shipEntity = world.GetEntity(profile.ShipId);
            if (shipEntity is null || !shipEntity.Has<ShipResources>()) continue;

            if (shipEntity.Get<ShipResources>().Fuel > profile.MinimumFuel)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Scans every FleetWaypointAction in the world for each fleet that has a waypoint, and keeps
    /// the first fuel-order action found for this waypoint in iteration order.
    /// </summary>
    private static bool TryResolveSupplyOrderAction(
        IWorld world,
        EntityId waypointId,
        out int actionType)
    {
        var resolved = 0;
        var found = false;
        world.ForEach<FleetWaypointAction>((_, ref action) =>
        {
            // After a match the remaining callbacks return early, because ForEach cannot be
            // stopped from inside the lambda.
            if (found || action.WaypointEntityId != waypointId.Id) return;
            if (!FleetOrderRegistry.IsFuelOrderAction(action.ActionType)) return;
            resolved = action.ActionType;
            found = true;
        });
        actionType = resolved;
        return found;
    }

    /// <summary>
    /// These action codes are routed to ExecuteTankerRefuelOrder.
    /// </summary>
    private static bool IsTankerAction(int actionType) =>
        actionType == 55 ||
        actionType == 143 ||
        actionType == 144;

    /// <summary>
    /// This code is routed to ExecuteFuelTransferToColony.
    /// </summary>
    private static bool IsTransferFuelAction(int actionType) =>
        actionType == 105;

    /// <summary>
    /// Resolves a colony at the given fleet waypoint (position and optional system body).
    /// </summary>
    private static bool TryResolveColonyAtWaypoint(
        IWorld world,
        in FleetWaypoint waypoint,
        out IEntityRef? colonyEntity)
    {
        colonyEntity = null;
        var targetX = waypoint.X;
        var targetY = waypoint.Y;

        // When the waypoint names a body with a position, that position replaces the waypoint's
        // stored X and Y; otherwise the waypoint coordinates are used.
        var waypointBodyId = ShipFuelSupport.NormalizeEntityId(waypoint.SystemBodyEntityId);
        if (waypointBodyId != EntityId.Invalid)
        {
            var bodyEntity = world.GetEntity(waypointBodyId);
            if (bodyEntity is not null && bodyEntity.Has<PositionComponent>())
            {
                var bodyPosition = bodyEntity.Get<PositionComponent>();
                targetX = bodyPosition.X;
                targetY = bodyPosition.Y;
            }
        }

        IEntityRef? match = null;
        world.ForEach<ColonyComponent, PositionComponent>((colonyId, ref _, ref position) =>
        {
            // The first colony within tolerance on both axes wins; for example, offsets of 0.005
            // and 0.02 fail because Y exceeds 0.01.
            if (match is null &&
                Math.Abs(position.X - targetX) <= PositionToleranceKm &&
                Math.Abs(position.Y - targetY) <= PositionToleranceKm)
            {
                match = world.GetEntity(colonyId);
            }
        });

        colonyEntity = match;
        return match is not null;
    }

    /// <summary>
    /// Auto-fill fleets with no active waypoint order that are positioned at a colony.
    /// This implements the "starts automatically when a fleet with fuel is positioned
    /// at a world in a system with a refuelling facility" requirement.
    /// </summary>
    private void ExecuteAutoColonyRefuel(IWorld world, double deltaHours)
    {
        world.ForEach<FleetComponent>((fleetId, ref fleet) =>
        {
            // Skip fleets that have explicit waypoints — they use order execution above.
            if (FleetHasWaypoint(fleetId.Id)) return;

            // Fleets not in orbit of a body get no automatic service.
            var fleetBodyId = ShipFuelSupport.NormalizeEntityId(fleet.OrbitBodyId);
            if (fleetBodyId == EntityId.Invalid) return;

            // Find colony at the fleet's orbit body position.
            var bodyEntity = world.GetEntity(fleetBodyId);
            if (bodyEntity is null || !bodyEntity.Has<PositionComponent>()) return;

            var bodyPos = bodyEntity.Get<PositionComponent>();
            // The colony is matched by the orbited body's position, using the same square
            // tolerance as for waypoints.
            if (!TryResolveColonyAtPosition(world, bodyPos.X, bodyPos.Y, out var colonyEntity)) return;

            // Both auto methods below read this one loaded list, so the fleet is loaded once and
            // gets fuel and MSP in the same step.
            PopulateFleetShips(world, fleetId.Id);

            AutoRefuelFromColony(world, colonyEntity, deltaHours);
            AutoResupplyMspFromColony(world, colonyEntity);
        });
    }

    /// <summary>
    /// Auto-refuel fleet ships from a colony's fuel reserves at the max
    /// refuelling rate per hour. No waypoint order required.
    /// </summary>
    private void AutoRefuelFromColony(IWorld world, IEntityRef colonyEntity, double deltaHours)
    {
        // Uses the same gates and per-ship cap as ExecuteColonyRefuel, but because there is no
        // order to finish, every failure just returns.
        if (!colonyEntity.Has<ColonyIndustryCapacityComponent>() ||
            !colonyEntity.Has<ColonyFuelReserves>())
            return;

        var colonyCapacity = colonyEntity.Get<ColonyIndustryCapacityComponent>();
        if (colonyCapacity.SpaceportCount <= 0 && colonyCapacity.RefuellingStationCount <= 0)
            return;

        ref var reserves = ref colonyEntity.Get<ColonyFuelReserves>();
        if (reserves.FuelAmount <= 0.0)
            return;

        var autoRates = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colonyEntity);
        var maxTransfer = autoRates.MaxRefuellingRate * deltaHours;
        if (maxTransfer <= 0.0) return;

        // As in the waypoint path, maxTransfer caps each ship rather than the whole fleet.
        for (int i = 0; i < _fleetShips.Count; i++)
        {
            if (reserves.FuelAmount <= 0.0)
            {
                reserves.FuelAmount = 0.0;
                return;
            }

            var targetProfile = _fleetShips[i];
            var targetEntity = world.GetEntity(targetProfile.ShipId);
            if (targetEntity is null || !targetEntity.Has<ShipResources>()) continue;

            ref var targetResources = ref targetEntity.Get<ShipResources>();
            var available = targetProfile.FuelCapacity - targetResources.Fuel;
            if (available <= 0.0) continue;

            var transfer = Math.Min(available, Math.Min(maxTransfer, reserves.FuelAmount));
            if (transfer <= 0.0) continue;

            targetResources.Fuel = Math.Min(targetProfile.FuelCapacity, targetResources.Fuel + transfer);
            reserves.FuelAmount = Math.Max(0.0, reserves.FuelAmount - transfer);
        }
    }

    /// <summary>
    /// Auto-resupply fleet ships from a colony's MSP stockpile.
    /// Fills each ship up to its ship-class max MSP. No waypoint order required.
    /// </summary>
    private void AutoResupplyMspFromColony(IWorld world, IEntityRef colonyEntity)
    {
        if (!colonyEntity.Has<ColonyMSPStockpile>()) return;

        ref var stockpile = ref colonyEntity.Get<ColonyMSPStockpile>();
        if (stockpile.MSPAmount <= 0.0) return;

        // No rate cap applies: MSP fills as far as the stockpile allows in a single step.
        for (int i = 0; i < _fleetShips.Count; i++)
        {
            if (stockpile.MSPAmount <= 0.0)
            {
                stockpile.MSPAmount = 0.0;
                return;
            }

            var profile = _fleetShips[i];
            var shipEntity = world.GetEntity(profile.ShipId);
            if (shipEntity is null || !shipEntity.Has<ShipResources>() || !shipEntity.Has<ShipClassRef>())
                continue;

            var classRef = shipEntity.Get<ShipClassRef>();
            var classEntity = world.GetEntity(new EntityId(classRef.ClassEntityId, 0));
            if (classEntity is null || !classEntity.Has<ShipClassStats>())
                continue;

            var mspMax = classEntity.Get<ShipClassStats>().MSPStored;
            if (mspMax <= 0.0) continue;

            ref var resources = ref shipEntity.Get<ShipResources>();
            var available = mspMax - resources.MaintSupplyPoints;
            if (available <= 0.0) continue;

            var transfer = Math.Min(available, stockpile.MSPAmount);
            resources.MaintSupplyPoints = Math.Min(mspMax, resources.MaintSupplyPoints + transfer);
            stockpile.MSPAmount = Math.Max(0.0, stockpile.MSPAmount - transfer);
        }
    }

    /// <summary>
    /// Same square-tolerance scan as TryResolveColonyAtWaypoint, but for a given float position
    /// with no body lookup.
    /// </summary>
    private static bool TryResolveColonyAtPosition(
        IWorld world,
        float targetX,
        float targetY,
        out IEntityRef? colonyEntity)
    {
        colonyEntity = null;

        IEntityRef? match = null;
        world.ForEach<ColonyComponent, PositionComponent>((colonyId, ref _, ref position) =>
        {
            if (match is null &&
                Math.Abs(position.X - targetX) <= PositionToleranceKm &&
                Math.Abs(position.Y - targetY) <= PositionToleranceKm)
            {
                match = world.GetEntity(colonyId);
            }
        });

        colonyEntity = match;
        return match is not null;
    }

    /// <summary>
    /// Called when all ships in a fleet are fueled/resupplied. Destroys the
    /// waypoint and renormalizes remaining order indices so execution can continue
    /// along a multi-step route.
    /// </summary>
    private void CompleteWaypointAction(
        IWorld world,
        IEntityRef fleetEntity,
        EntityId waypointId,
        long orbitBodyId)
    {
        // The waypoint is destroyed before renumbering, so it takes no index and the next waypoint
        // becomes 0.
        DestroyWaypointWithActions(world, waypointId);
        NormalizeFleetWaypointOrderIndices(world, fleetEntity.Id);

        ref var fleet = ref fleetEntity.Get<FleetComponent>();
        // With no waypoint left, as reported by ShipFuelSupport.HasWaypoint, the fleet stops and
        // stays in orbit of the body it was served at.
        if (!ShipFuelSupport.HasWaypoint(world, fleetEntity.Id))
        {
            fleet.Speed = 0;
            fleet.OrbitBodyId = orbitBodyId;
            return;
        }

        // Clearing the orbit lets the fleet leave for its next waypoint.
        fleet.OrbitBodyId = 0L;
        if (fleet.Speed <= 0)
        {
            // A stopped fleet is given its resolved maximum speed; a non-positive result leaves
            // the speed at 0.
            var resumeSpeed = NavalOrganizationService.ResolveFleetMaxSpeed(world, fleetEntity.Id);
            if (resumeSpeed > 0)
                fleet.Speed = resumeSpeed;
        }
    }

    private void DestroyWaypointWithActions(IWorld world, EntityId waypointId)
    {
        _actionIdsToDestroy.Clear();
        // Ids are gathered first and destroyed afterwards, so no entity is destroyed while ForEach
        // is still walking the actions.
        world.ForEach<FleetWaypointAction>((actionId, ref action) =>
        {
            if (action.WaypointEntityId == waypointId.Id)
                _actionIdsToDestroy.Add(actionId);
        });

        for (var i = 0; i < _actionIdsToDestroy.Count; i++)
        {
            world.DestroyEntity(_actionIdsToDestroy[i]);
        }

        world.DestroyEntity(waypointId);
    }

    private void NormalizeFleetWaypointOrderIndices(IWorld world, EntityId fleetId)
    {
        _waypointsToNormalize.Clear();
        world.ForEach<FleetWaypoint>((waypointId, ref waypoint) =>
        {
            if (waypoint.FleetEntityId != fleetId.Id || waypoint.OrderIndex < 0)
                return;

            _waypointsToNormalize.Add((waypointId, waypoint.OrderIndex));
        });

        // Sorted by old index, then by entity id, matching TryGetCurrentWaypoint; for example,
        // (index 1, id 8), (3, id 5), (3, id 2) become 0, 1 and 2 for ids 8, 2 and 5.
        _waypointsToNormalize.Sort((left, right) =>
        {
            var compare = left.OrderIndex.CompareTo(right.OrderIndex);
            return compare != 0 ? compare : left.Id.Id.CompareTo(right.Id.Id);
        });

        for (var i = 0; i < _waypointsToNormalize.Count; i++)
        {
            var entry = world.GetEntity(_waypointsToNormalize[i].Id);
            if (entry is null || !entry.Has<FleetWaypoint>()) continue;

            ref var waypoint = ref entry.Get<FleetWaypoint>();
            // Writes the dense position back, so indices always run 0..n-1 without gaps after a
            // completion.
            waypoint.OrderIndex = i;
        }
    }

    /// <summary>
    /// Supplies the value for the RunOrder attribute on this class.
    /// </summary>
    private const int OrderRefuelingRun = 4;
}

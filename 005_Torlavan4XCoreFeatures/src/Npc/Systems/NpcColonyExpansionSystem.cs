/*
 * Drives the built-in expansion of non-player races: it finishes colonist deliveries already under
 * way and, on a sim-time interval, picks a new planet to settle and sends a colony fleet there.
 * Each Update with a positive delta first rebuilds two shared fleet sets, one for fleets with
 * queued waypoints and one for fleets owning colonist-cargo ships. It then visits every entity
 * with NpcDesignPhilosophyComponent and either hands the decision to an expansion brain from the
 * registry or runs ProcessExpansionForNpr. That method settles finished missions, resolves and
 * caches a source colony, stages an idle fleet at that colony, then gates on a colony cap and the
 * interval before scoring candidates and assigning a mission. A mission lives as
 * NpcColonizationMissionComponent on the fleet, and later ticks read it to route the fleet one hop
 * at a time and unload colonists in time-scaled chunks.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Colony;
using Torlavan4X.Core.Features.Npc.Data;

namespace Torlavan4X.Core.Features.Npc.Systems;

/// <summary>
/// Core NPC expansion executor. Handles delivery missions for issued colonization
/// orders, and periodically evaluates colony candidates for race-owned
/// colonist-cargo fleets.
/// Overridable by mod systems advertising torlavan4x.ai.npr capability.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.PreSimulation)]
[RunOrder(69)]
[OverridableByCapability("torlavan4x.ai.npr")]
public sealed class NpcColonyExpansionSystem : ISystem
{
    /// <summary>
    /// Used as the starting population when a colony is founded by a fleet with no cargo aboard. It
    /// is also used as a floor when a finished unload leaves the body's total population at zero or
    /// below.
    /// </summary>
    private const long NprExpansionColonySeedPopulation = 120L;
    /// <summary>
    /// The number of colonists moved per game day. ComputeColonistUnloadChunk scales it by the tick
    /// length in seconds.
    /// </summary>
    private const double ColonistUnloadPerDay = 2_500d;
    /// <summary>
    /// A non-null brain returned from this registry replaces the built-in logic for every race.
    /// With the parameterless constructor it stays null, so the built-in path always runs.
    /// </summary>
    private INpcBrainRegistry? _brainRegistry;

    public NpcColonyExpansionSystem() { }

    public NpcColonyExpansionSystem(INpcBrainRegistry? brainRegistry)
    {
        _brainRegistry = brainRegistry;
    }

    /// <summary>
    /// Holds the ids of fleets that have at least one FleetWaypoint. These fleets count as
    /// travelling, so they are neither picked as idle ships nor handled as arrived missions.
    /// </summary>
    private readonly HashSet<long> _busyFleetIds = new();
    /// <summary>
    /// Holds the ids of fleets that own at least one ship carrying ColonistCargoComponent. Only
    /// these fleets can be chosen as colony ships.
    /// </summary>
    private readonly HashSet<long> _cargoCapableFleetIds = new();

    public void Update(IWorld world, GameTime time)
    {
        // A zero or negative delta leaves all expansion state untouched: no mission advances and
        // no colonists unload.
        if (time.DeltaTime <= 0)
            return;

        var expansionBrain = _brainRegistry?.Get<INpcExpansionBrain>();

        // Both sets are rebuilt from scratch so that fleets whose waypoints ran out since the last
        // tick count as free again.
        _busyFleetIds.Clear();
        world.ForEach<FleetWaypoint>((_, ref waypoint) =>
        {
            _busyFleetIds.Add(waypoint.FleetEntityId);
        });

        _cargoCapableFleetIds.Clear();
        world.ForEach<ShipFleetRef, ColonistCargoComponent>((EntityId _, ref ShipFleetRef fleetRef, ref ColonistCargoComponent _) =>
        {
            _cargoCapableFleetIds.Add(fleetRef.FleetEntityId);
        });

        // Both sets are built once before this loop and shared by every race. Waypoints created
        // while handling one race are not added to them within the same tick.
        world.ForEach<NpcDesignPhilosophyComponent>((raceId, ref philosophy) =>
        {
            if (expansionBrain != null)
            {
                expansionBrain.DecideExpansion(raceId, world, time);
                return;
            }

            ProcessExpansionForNpr(world, raceId, philosophy, time, _busyFleetIds, _cargoCapableFleetIds);
        });
    }

    /// <summary>
    /// The steps run in a fixed order: finish missions, resolve the source, stage an idle ship,
    /// then apply the cap and interval gates and choose a target. Because of the early returns, a
    /// tick that sends a ship toward the source never issues a new order.
    /// </summary>
    private static void ProcessExpansionForNpr(
        IWorld world,
        EntityId raceId,
        in NpcDesignPhilosophyComponent philosophy,
        GameTime time,
        HashSet<long> busyFleetIds,
        HashSet<long> cargoCapableFleetIds)
    {
        var raceEntity = world.GetEntity(raceId);
        if (raceEntity is null) return;

        // This default is set the first time a race is seen. The interval is two years of sim
        // seconds (2×365×24×3600 = 63,072,000). LastExpansionTime 0 lets the first cycle run once
        // TotalTime reaches that interval, and MaxColonies 0 turns the colony cap off.
        if (!raceEntity.Has<NpcColonyExpansionStateComponent>())
        {
            raceEntity.Set(new NpcColonyExpansionStateComponent
            {
                LastExpansionTime = 0d,
                ExpansionIntervalSeconds = 2.0 * 365.0 * 24.0 * 60.0 * 60.0,
                MaxColonies = 0,
            });
        }

        // The component is taken by ref, so the cached source colony and LastExpansionTime written
        // below are stored back on the race.
        ref var state = ref raceEntity.Get<NpcColonyExpansionStateComponent>();

        // This runs ahead of every gate, so deliveries keep unloading on each tick whatever the
        // interval or colony cap.
        CompleteArrivedColonizationMissions(world, raceId, time, busyFleetIds);

        // Resolve source colony first — deterministic world scan.
        var sourceColonyBodyId = ResolveSourceColonyEntity(world, raceId, ref state);
        var colonyShipFleetId = FindIdleColonyShip(world, raceId, busyFleetIds, cargoCapableFleetIds);

        // Move an idle colony ship to the source colony before applying new-order gates.
        if (colonyShipFleetId != EntityId.Invalid
            && sourceColonyBodyId != EntityId.Invalid
            && !IsFleetAtBody(world, colonyShipFleetId, sourceColonyBodyId))
        {
            // The staging trip's waypoint puts the fleet in the busy set, so it is skipped on the
            // following ticks. Once it orbits the source colony it passes this check and may take
            // an order.
            CreateTransitWaypoint(world, colonyShipFleetId, sourceColonyBodyId);
            return;
        }

        // Counting scans every colony, so it is skipped when no cap is set. With MaxColonies 0 the
        // cap test below can never fire.
        var coloniesNow = state.MaxColonies > 0 ? CountNprColonies(world, raceId) : 0;
        if (state.MaxColonies > 0 && coloniesNow >= state.MaxColonies)
            return;

        // Throttle new expansion decisions by sim time (not NPC-local elapsed counters).
        var secondsSinceLastCycle = time.TotalTime - state.LastExpansionTime;
        // For example, with the default 63,072,000 s interval and a directive multiplier of 0.5,
        // cycles come 31,536,000 s apart.
        var expansionMultiplier = ReadExpansionIntervalMultiplier(world, raceId);
        var effectiveInterval = state.ExpansionIntervalSeconds * expansionMultiplier;
        if (secondsSinceLastCycle < effectiveInterval)
            return;

        // Returning here records no cycle: LastExpansionTime stays unchanged and the gates are
        // checked again next tick.
        if (!raceEntity.Has<NpcExplorationStateComponent>()) return;
        var explorationState = raceEntity.Get<NpcExplorationStateComponent>();
        var rules = GetRules(explorationState);
        if (rules is null) return;

        var candidates = FindColonizationCandidates(world, raceId, raceEntity, explorationState, rules);
        // The time is stamped after the search but before the fleet check. A cycle that finds no
        // candidate, or has no idle ship, therefore still waits a full interval before trying
        // again.
        state.LastExpansionTime = time.TotalTime;

        if (candidates.Count == 0)
        {
            // No candidates found. Skip to next cycle.
            return;
        }

        // The StrategicDirectiveComponent flag switches the sort to rank mineral score ahead of
        // colony cost.
        var preferMinerals = raceEntity.Has<StrategicDirectiveComponent>()
            && raceEntity.Get<StrategicDirectiveComponent>().PreferMineralRichExpansion;

        SortCandidates(candidates, preferMinerals);

        // List.Sort is not stable, so among candidates that compare equal the order picked is not
        // fixed.
        var chosen = candidates[0];

        var fleetId = colonyShipFleetId;
        var sourceColony = sourceColonyBodyId;

        if (fleetId == EntityId.Invalid)
        {
            // No colony ships available. Still record the cycle.
            return;
        }

        // The result is ignored. If the fleet is empty and cannot load colonists, nothing is
        // issued and this interval is already used up.
        AssignColonizationMission(world, raceId, fleetId, sourceColony, chosen.BodyId);
    }

    /// <summary>
    /// Handles this race's mission fleets that have no queued waypoint. A fleet orbiting its target
    /// unloads; any other fleet is given a fresh waypoint toward the target. Missions are gathered
    /// into a list first, so creating waypoints and removing components happen outside the ForEach
    /// callback.
    /// </summary>
    private static void CompleteArrivedColonizationMissions(IWorld world, EntityId raceId, GameTime time, HashSet<long> busyFleetIds)
    {
        var pending = new List<(EntityId FleetId, NpcColonizationMissionComponent Mission)>();
        world.ForEach<NpcColonizationMissionComponent>((fleetId, ref mission) =>
        {
            if (mission.RaceEntityId != raceId.Id) return;
            // A fleet still working through waypoints is mid-route and waits until its queue is
            // empty.
            if (busyFleetIds.Contains(fleetId.Id)) return;
            pending.Add((fleetId, mission));
        });

        foreach (var (fleetId, mission) in pending)
        {
            var fleetEntity = world.GetEntity(fleetId);
            if (fleetEntity is null || !fleetEntity.Has<FleetComponent>()) continue;

            var targetBodyId = new EntityId(mission.TargetBodyId);
            ref var fleet = ref fleetEntity.Get<FleetComponent>();
            if (fleet.OrbitBodyId == targetBodyId.Id)
            {
                // A fleet that orbits the target body counts as arrived, whatever system it
                // reports.
                ProcessColonyShipAtBody(world, raceId, fleetId, fleetEntity, targetBodyId, time);
                continue;
            }

            // Same-system assignments should exit jump-point transit at the exact target body.
            var fleetSystemId = new EntityId(fleet.SystemEntityId);
            var targetSystemId = FindSystemForBody(world, targetBodyId);
            if (targetSystemId != EntityId.Invalid && fleetSystemId == targetSystemId)
            {
                // Each later call queues only one more jump-point hop, so a trip across several
                // jumps is rebuilt hop by hop over many ticks.
                CreateDirectBodyWaypoint(world, fleetId, targetBodyId);
                continue;
            }

            CreateTransitWaypoint(world, fleetId, targetBodyId);
        }
    }

    /// <summary>
    /// This is called on every tick the fleet orbits its target with no waypoints. Each call
    /// unloads one time-scaled chunk, so a delivery spans several ticks and the mission marker
    /// stays until the cargo is empty.
    /// </summary>
    private static void ProcessColonyShipAtBody(
        IWorld world,
        EntityId raceId,
        EntityId fleetId,
        IEntityRef fleetEntity,
        EntityId targetBodyId,
        GameTime time)
    {
        var targetBody = world.GetEntity(targetBodyId);
        if (targetBody is null) return;

        var analysis = ColonistTransferCommand.AnalyzeFleetCargo(world, fleetId);

        // Establish the target colony before dropping colonists so growth can start on the next sim tick.
        if (!targetBody.Has<ColonyComponent>())
        {
            // A fleet carrying colonists founds the colony at zero population and fills it through
            // the unload below. An empty fleet founds it with the 120 seed instead.
            var seedPopulation = analysis.CurrentLoad > 0 ? 0L : NprExpansionColonySeedPopulation;
            EstablishExpansionColony(world, raceId, targetBodyId, time, seedPopulation);
        }

        // A colony held by another race takes no colonists; the fleet keeps its load and
        // returns to the idle pool.
        if (targetBody.Has<ColonyComponent>() && targetBody.Get<ColonyComponent>().OwnerRaceId != raceId)
        {
            fleetEntity.Remove<NpcColonizationMissionComponent>();
            return;
        }

        // The cargo is read again here; the first reading only decided the seed population.
        analysis = ColonistTransferCommand.AnalyzeFleetCargo(world, fleetId);
        if (analysis.CurrentLoad > 0)
        {
            // For example, a 3,600 s tick gives ceil(2,500 × 3,600 / 86,400) = ceil(104.17) = 105
            // colonists, capped at the fleet's current load.
            var unloadChunk = ComputeColonistUnloadChunk(time.DeltaTime);
            UnloadColonistChunk(world, fleetId, targetBodyId, Math.Min(analysis.CurrentLoad, unloadChunk));
        }

        // Cleanup mission marker when cargo is empty
        if (ColonistTransferCommand.AnalyzeFleetCargo(world, fleetId).CurrentLoad <= 0)
        {
            if (targetBody.Has<PopulationComponent>()
                && PopulationStatus.GetTotalPopulation(targetBody.Get<PopulationComponent>()) <= 0)
            {
                // Count is overwritten with the seed, so a colony whose total population is zero
                // or below after delivery is not left empty.
                targetBody.Get<PopulationComponent>().Count = NprExpansionColonySeedPopulation;
            }

            // Removing the marker returns the fleet to the idle pool for FindIdleColonyShip.
            fleetEntity.Remove<NpcColonizationMissionComponent>();
        }
    }

    /// <summary>
    /// Takes up to chunk colonists from the fleet's cargo ships in ForEach order, emptying each
    /// ship before moving to the next. The total is then added to the body in a single step. If the
    /// body lacks PopulationComponent, the method returns before any cargo is touched.
    /// </summary>
    private static void UnloadColonistChunk(IWorld world, EntityId fleetId, EntityId colonyBodyId, long chunk)
    {
        if (chunk <= 0)
            return;

        var bodyEntity = world.GetEntity(colonyBodyId);
        if (bodyEntity is null || !bodyEntity.Has<PopulationComponent>())
            return;

        long transferred = 0;
        world.ForEach<ShipFleetRef, ColonistCargoComponent>((_, ref fleetRef, ref cargo) =>
        {
            if (transferred >= chunk)
                return;
            if (cargo.CurrentLoad <= 0)
                return;
            if (fleetRef.FleetEntityId != fleetId.Id)
                return;

            // For example, a chunk of 105 with ships holding 60 and 80 takes all 60 from the first
            // and 45 from the second, which keeps 35.
            var pull = (int)Math.Min(cargo.CurrentLoad, chunk - transferred);
            cargo.CurrentLoad -= pull;
            transferred += pull;

            if (cargo.CurrentLoad <= 0)
            {
                // An emptied ship has its source and species cleared, so it no longer carries a
                // stale origin.
                cargo.SourceColonyId = EntityId.Invalid;
                cargo.SpeciesId = EntityId.Invalid;
            }
        });

        if (transferred > 0)
            bodyEntity.Get<PopulationComponent>().Count += transferred;
    }

    /// <summary>
    /// Returns at least 1 per call, even for a tiny or non-positive delta, so a delivery always
    /// makes progress. For example, a 60 s tick gives 2,500 × 60 / 86,400 = 1.74, which rounds up
    /// to 2.
    /// </summary>
    private static long ComputeColonistUnloadChunk(double deltaTimeSeconds)
    {
        if (deltaTimeSeconds <= 0)
            return 1;

        var fractionalDays = deltaTimeSeconds / 86_400d;
        return Math.Max(1, (long)Math.Ceiling(ColonistUnloadPerDay * fractionalDays));
    }

    /// <summary>
    /// Returns 1 when the race or its directive is missing or the multiplier is zero or negative.
    /// The base interval therefore holds unless a positive multiplier is set.
    /// </summary>
    private static float ReadExpansionIntervalMultiplier(IWorld world, EntityId raceId)
    {
        var raceEntity = world.GetEntity(raceId);
        if (raceEntity is null || !raceEntity.Has<StrategicDirectiveComponent>())
            return 1f;

        var multiplier = raceEntity.Get<StrategicDirectiveComponent>().ExpansionIntervalMultiplier;
        return multiplier > 0f ? multiplier : 1f;
    }

    /// <summary>
    /// The cached source colony is kept while it still exists, is owned by this race and has a
    /// positive Count. Otherwise the world is scanned again and the result, possibly Invalid,
    /// replaces the cache.
    /// </summary>
    private static EntityId ResolveSourceColonyEntity(IWorld world, EntityId raceId, ref NpcColonyExpansionStateComponent state)
    {
        if (state.CachedSourceColonyEntityId != 0)
        {
            var cached = world.GetEntity(new EntityId(state.CachedSourceColonyEntityId));
            if (cached is not null
                && cached.Has<ColonyComponent>()
                && cached.Has<PopulationComponent>()
                && cached.Get<ColonyComponent>().OwnerRaceId == raceId
                && cached.Get<PopulationComponent>().Count > 0)
            {
                return new EntityId(state.CachedSourceColonyEntityId);
            }
        }

        var source = FindSourceColonyEntity(world, raceId);
        state.CachedSourceColonyEntityId = source.Id;
        return source;
    }

    /// <summary>Returns the EntityId of a race-owned colony with population &gt; 0, or Invalid.</summary>
    private static EntityId FindSourceColonyEntity(IWorld world, EntityId raceId)
    {
        // The first match in ForEach order wins; the early return makes the scan ignore every
        // later colony.
        EntityId found = EntityId.Invalid;
        world.ForEach<ColonyComponent, PopulationComponent>((colonyId, ref colony, ref pop) =>
        {
            if (found != EntityId.Invalid) return;
            if (colony.OwnerRaceId != raceId) return;
            if (pop.Count <= 0) return;
            found = colonyId;
        });
        return found;
    }

    /// <summary>Returns the EntityId of an idle colony-related transport fleet, or Invalid.</summary>
    private static EntityId FindIdleColonyShip(
        IWorld world,
        EntityId raceId,
        HashSet<long> busyFleetIds,
        HashSet<long> cargoCapableFleetIds)
    {
        // Picks the first fleet of this race that is placed in a system and has no waypoints and
        // no mission. It must also own a colonist-cargo ship and report at least one cargo ship in
        // the cargo analysis. Fleets with SystemEntityId of zero or below are skipped.
        EntityId found = EntityId.Invalid;
        world.ForEach<FleetComponent>((fleetId, ref fleet) =>
        {
            if (found != EntityId.Invalid) return;
            if (fleet.RaceEntityId != raceId.Id) return;
            if (fleet.SystemEntityId <= 0) return;

            // Direct fail-fast: fleet already has a pending waypoint queue.
            if (busyFleetIds.Contains(fleetId.Id)) return;

            var fleetEntity = world.GetEntity(fleetId);
            if (fleetEntity is null) return;

            // Fail fast: delivery mission already assigned and in flight.
            if (fleetEntity.Has<NpcColonizationMissionComponent>()) return;
            if (!cargoCapableFleetIds.Contains(fleetId.Id)) return;

            var analysis = ColonistTransferCommand.AnalyzeFleetCargo(world, fleetId);
            if (analysis.CargoShipCount <= 0) return;

            found = fleetId;
        });
        return found;
    }

    /// <summary>
    /// A fleet that already holds colonists leaves with them as they are. An empty fleet must load
    /// from the source first, and a failed or zero load returns false before any waypoint or marker
    /// is made.
    /// </summary>
    private static bool AssignColonizationMission(IWorld world, EntityId raceId, EntityId fleetId, EntityId sourceColonyBodyId, EntityId targetBodyId)
    {
        var analysis = ColonistTransferCommand.AnalyzeFleetCargo(world, fleetId);
        if (analysis.CurrentLoad <= 0)
        {
            var loadResult = ColonistTransferCommand.TryLoadColonists(world, fleetId, sourceColonyBodyId);
            if (!loadResult.Success || loadResult.TransferAmount <= 0)
                return false;
        }

        CreateTransitWaypoint(world, fleetId, targetBodyId);

        var fleetEntity = world.GetEntity(fleetId);
        if (fleetEntity is null) return false;

        // CompleteArrivedColonizationMissions reads this marker on later ticks, matching
        // RaceEntityId to the race being processed.
        fleetEntity.Set(new NpcColonizationMissionComponent
        {
            TargetBodyId = targetBodyId.Id,
            SourceColonyId = sourceColonyBodyId.Id,
            RaceEntityId = raceId.Id,
        });

        return true;
    }

    /// <summary>
    /// Queues exactly one waypoint. It is a direct move to the body when the fleet is missing, is
    /// already in the target system, or no target system, route or jump point can be found.
    /// Otherwise it is a standard transit to the jump point leading to the next system on the
    /// route.
    /// </summary>
    private static void CreateTransitWaypoint(IWorld world, EntityId fleetId, EntityId targetBodyId)
    {
        var fleetEntity = world.GetEntity(fleetId);
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
        {
            CreateDirectBodyWaypoint(world, fleetId, targetBodyId);
            return;
        }

        var fleet = fleetEntity.Get<FleetComponent>();
        var targetSystemId = FindSystemForBody(world, targetBodyId);
        var fleetSystemId = new EntityId(fleet.SystemEntityId);

        if (targetSystemId == EntityId.Invalid || fleetSystemId == targetSystemId)
        {
            CreateDirectBodyWaypoint(world, fleetId, targetBodyId);
            return;
        }

        // If no path exists, check for unlinked jump points in the current system and resolve them.
        var route = AutorouteService.FindPath(world, fleetSystemId.Id, targetSystemId.Id, fleetId);
        // A usable route needs at least two entries, because the entry at index 1 is taken as the
        // next system.
        if (route is null || route.Count < 2)
        {
            // Resolves one unlinked jump point in the current system and searches again, since the
            // new link may open a route.
            var unlinkedJp = FindAndResolveUnlinkedJumpPointInSystem(world, fleetSystemId);
            if (unlinkedJp != EntityId.Invalid)
            {
                route = AutorouteService.FindPath(world, fleetSystemId.Id, targetSystemId.Id, fleetId);
            }
        }

        if (route is null || route.Count < 2)
        {
            CreateDirectBodyWaypoint(world, fleetId, targetBodyId);
            return;
        }

        var nextSystemId = route[1];

        var jpEntityId = AutorouteService.FindJumpPoint(world, fleetSystemId.Id, nextSystemId);
        if (jpEntityId is null)
        {
            CreateDirectBodyWaypoint(world, fleetId, targetBodyId);
            return;
        }

        var jpEntityRef = world.GetEntity(jpEntityId.Value);
        // If the jump point entity lacks JumpPointComponent, the waypoint still targets it but at
        // coordinates (0, 0).
        double jpX = 0, jpY = 0;
        if (jpEntityRef is not null && jpEntityRef.Has<Survey.Components.JumpPointComponent>())
        {
            var jp = jpEntityRef.Get<Survey.Components.JumpPointComponent>();
            jpX = jp.X;
            jpY = jp.Y;
        }

        var waypointId = Ship.Systems.WaypointCreationSupport.CreateWaypoint(
            world, fleetId, 0, jpEntityId.Value.Id, jpX, jpY);
        Ship.Systems.WaypointCreationSupport.AttachAction(
            world, waypointId, Ship.Data.FleetWaypointActionType.StandardTransit, 0, null);
    }

    /// <summary>
    /// Finds the first jump point in this system with no linked destination (LinkedSystemEntityId
    /// 0) and asks JumpPointLinkResolver to resolve it. Returns Invalid when there is no such point
    /// or resolution fails.
    /// </summary>
    private static EntityId FindAndResolveUnlinkedJumpPointInSystem(IWorld world, EntityId systemId)
    {
        EntityId foundJp = EntityId.Invalid;
        world.ForEach<Survey.Components.JumpPointComponent>((jpId, ref jp) =>
        {
            var matchesEither = jp.SystemEntityId == systemId.Id || jp.LinkedSystemEntityId == systemId.Id;
            if (!matchesEither) return;
            if (jp.LinkedSystemEntityId != 0) return;
            if (jp.SystemEntityId != systemId.Id) return;
            if (foundJp != EntityId.Invalid) return;
            foundJp = jpId;
        });
        if (foundJp == EntityId.Invalid) return EntityId.Invalid;
        if (!SystemGeneration.JumpPointLinkResolver.ResolveUnexploredDestination(world, foundJp))
            return EntityId.Invalid;
        return foundJp;
    }

    private static void CreateDirectBodyWaypoint(IWorld world, EntityId fleetId, EntityId targetBodyId)
    {
        var bodyEntity = world.GetEntity(targetBodyId);
        double wx = 0, wy = 0;
        // A body without PositionComponent gets a waypoint at (0, 0).
        if (bodyEntity is not null && bodyEntity.Has<PositionComponent>())
        {
            var pos = bodyEntity.Get<PositionComponent>();
            wx = pos.X;
            wy = pos.Y;
        }

        var waypointId = Ship.Systems.WaypointCreationSupport.CreateWaypoint(
            world, fleetId, 0, targetBodyId.Id, wx, wy);
        Ship.Systems.WaypointCreationSupport.AttachAction(
            world, waypointId, Ship.Data.FleetWaypointActionType.MoveToSystemBody, 0, null);
    }

    /// <summary>
    /// Only an orbit match counts as being at the body. A missing fleet, or one without
    /// FleetComponent, returns false.
    /// </summary>
    private static bool IsFleetAtBody(IWorld world, EntityId fleetId, EntityId bodyId)
    {
        var fleetEntity = world.GetEntity(fleetId);
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>()) return false;
        return fleetEntity.Get<FleetComponent>().OrbitBodyId == bodyId.Id;
    }

    /// <summary>Count NPR-owned colonies for a race.</summary>
    internal static int CountNprColonies(IWorld world, EntityId raceId)
    {
        // Counts every colony owned by the race, including ones with zero population.
        int count = 0;
        world.ForEach<ColonyComponent>((_, ref colony) =>
        {
            if (colony.OwnerRaceId == raceId) count++;
        });
        return count;
    }

    /// <summary>Build a list of uncolonized planet bodies in explored systems with worthiness scores.</summary>
    internal static List<ColonizationCandidate> FindColonizationCandidates(
        IWorld world,
        EntityId raceId,
        IEntityRef raceEntity,
        in NpcExplorationStateComponent explorationState,
        NpcExplorationRulesDefinition rules)
    {
        // A race without SpeciesComponent is scored with a default species, and one without
        // RaceComponent with colonization skill 1.0.
        var speciesResult = raceEntity.Has<Features.Economy.Components.SpeciesComponent>()
            ? raceEntity.Get<Features.Economy.Components.SpeciesComponent>()
            : default;
        var species = speciesResult;

        double colonizationSkill = 1.0;
        if (raceEntity.Has<RaceComponent>())
        {
            colonizationSkill = raceEntity.Get<RaceComponent>().ColonizationSkill;
        }

        // Walk the jump network from the home system, bounded by ExploredSystemCount.
        var exploredSystems = GetExploredSystemIdsFromState(world, explorationState.HomeSystemEntityId, explorationState.ExploredSystemCount);

        var candidates = new List<ColonizationCandidate>();

        world.ForEach<CelestialBodyComponent, BodyEnvironmentComponent, OrbitComponent>(
            (bodyId, ref body, ref env, ref orbit) =>
            {
                // Asteroid belts, gas bodies, giants and system roots are excluded; only the other
                // body types are considered.
                if (body.Type is CelestialType.System or CelestialType.AsteroidBelt
                    or CelestialType.Gas or CelestialType.GasGiant or CelestialType.IceGiant) return;

                var systemId = FindSystemForBody(world, bodyId);
                // Bodies whose orbit chain reaches no system, or whose system lies outside the
                // explored set, are dropped.
                if (systemId == EntityId.Invalid || !exploredSystems.Contains(systemId.Id)) return;

                var bodyEntity = world.GetEntity(bodyId);
                // An existing colony of any race rules the body out.
                if (bodyEntity is null || bodyEntity.Has<ColonyComponent>()) return;

                // Require a completed geo-survey when the rules demand it
                if (rules.SurveyBeforeColonize && !IsGeoSurveyComplete(world, raceId, bodyId)) return;

                var colonyCost = Features.Economy.PopulationGrowthRules.ComputeColonyCost(
                    world, bodyEntity, env, species, colonizationSkill);

                if (colonyCost >= 10_000.0) return; // Uninhabitable

                // For example, a cost of 2.5 gives worthiness 7.5. A cost of 12 clamps to 0 and
                // passes only if the threshold is 0 or below.
                var worthiness = Math.Max(0.0, 10.0 - colonyCost);
                if (worthiness < rules.ColonyWorthinessThreshold) return;

                // The mineral score is computed only for bodies that passed every earlier filter.
                var mineralScore = ComputeMineralScore(world, bodyId);

                candidates.Add(new ColonizationCandidate
                {
                    BodyId = bodyId,
                    ColonyCost = colonyCost,
                    MineralScore = mineralScore,
                    Worthiness = worthiness,
                });
            });

        return candidates;
    }

    /// <summary>Establish a new NPR colony on the given body with seeded population.</summary>
    private static bool EstablishExpansionColony(IWorld world, EntityId raceId, EntityId bodyId, GameTime time, long seedPopulation)
    {
        var bodyEntity = world.GetEntity(bodyId);
        if (bodyEntity is null || bodyEntity.Has<ColonyComponent>()) return false;

        bodyEntity.Set(new ColonyComponent
        {
            OwnerRaceId = raceId,
            FighterDestFleetEntityId = EntityId.Invalid,
            IsCapital = false,
        });
        ColonyPoliticalDefaults.EnsurePoliticalState(bodyEntity, isCapital: false);

        bodyEntity.Set(new Academy.Components.ColonyAcademyComponent
        {
            TrainingLevel = Academy.Components.CrewTrainingLevel.Level1,
        });

        bodyEntity.Set(new PopulationComponent { Count = seedPopulation, GrowthAccumulator = 0.0 });
        bodyEntity.Set(new Features.Industry.Components.ColonyStartupIndustrySeedRequestComponent
        {
            FactoryCount = 0,
            MineCount = 0,
            AcademyCount = 0,
            ResearchLabCount = 0,
            BpPerFactoryPerSecond = 12.0,
        });
        Features.Industry.Systems.ColonyStartupIndustrySeedingSystem.ApplyIfMissing(world, bodyEntity);

        // Cost and capacity are recomputed here from the species resolved for the race, rather
        // than reusing the candidate's score.
        var species = world.GetEntity(raceId);
        if (species is not null)
        {
            var speciesResult = Features.Economy.PopulationGrowthRules.ResolveSpeciesOrDefault(world, species, out var resolvedSpeciesId);
            var colonizationSkill = Features.Economy.PopulationGrowthRules.ResolveColonizationSkill(world, raceId);
            var colonyCost = 0.0;
            // A body without BodyEnvironmentComponent is recorded with colony cost 0.
            if (bodyEntity.Has<BodyEnvironmentComponent>())
            {
                colonyCost = Features.Economy.PopulationGrowthRules.ComputeColonyCost(
                    world, bodyEntity, bodyEntity.Get<BodyEnvironmentComponent>(), speciesResult, colonizationSkill);
            }
            var diameter = ResolveDiameterInKm(bodyEntity);
            bodyEntity.Set(new Features.Economy.Components.ColonyCostComponent
            {
                ColonyCost = colonyCost,
                PopulationCapacity = Features.Economy.PopulationGrowthRules.ComputePopulationCapacity(diameter, colonyCost),
                OwnerSpeciesId = resolvedSpeciesId == EntityId.Invalid ? raceId : resolvedSpeciesId,
            });
        }

        if (bodyEntity.Has<Features.Industry.Components.ColonyIndustryCapacityComponent>())
        {
            ref var cap = ref bodyEntity.Get<Features.Industry.Components.ColonyIndustryCapacityComponent>();
            // Infrastructure is reset to zero only if the capacity component is already present;
            // none is added otherwise.
            cap.InfrastructureCount = 0;
        }

        // These components are added only when missing, so existing ones are kept.
        if (!bodyEntity.Has<Torlavan.Api.State.ReplicationGroup>())
            bodyEntity.Set(new Torlavan.Api.State.ReplicationGroup { GroupId = 0 });

        if (!bodyEntity.Has<Features.Sensors.Components.ColonySignature>())
            bodyEntity.Set(new Features.Sensors.Components.ColonySignature());

        // The tracker starts at the current time with a five-day cycle (5×24×3600 = 432,000 s).
        bodyEntity.Set(new NpcColonyCycleTrackerComponent
        {
            LastDecisionTime = time.TotalTime,
            CycleIntervalSeconds = 5.0 * 24.0 * 60.0 * 60.0,
        });

        bodyEntity.Set(new Features.Industry.Components.ColonyFuelReserves
        {
            FuelAmount = 0.0,
            FuelProductionEnabled = true,
        });

        Features.Ship.Systems.AdminCommandSeedingSystem.EnsureRootAdminCommand(world, raceId, bodyId);

        // Refresh economy snapshots without advancing the sim tick.
        var recalcTime = new GameTime(time.TotalTime, 0, 0);
        // Fresh system instances run in this order: colony cost, then population capacity, then
        // infrastructure status.
        new Features.Economy.Systems.ColonyCostSystem().Update(world, recalcTime);
        new Features.Economy.Systems.PopulationCapacitySystem().Update(world, recalcTime);
        new Features.Economy.Systems.InfrastructureStatusSystem().Update(world, recalcTime);

        return true;
    }

    /// <summary>Check if a body has a completed geo-survey progress for the given race.</summary>
    internal static bool IsGeoSurveyComplete(IWorld world, EntityId raceId, EntityId bodyId)
    {
        // Scans every progress record and returns true if any of them matches this race and body
        // and is marked completed.
        bool found = false;
        world.ForEach<Survey.Components.GeoSurveyProgressComponent>((_, ref progress) =>
        {
            if (progress.FactionEntityId == raceId.Id
                && progress.BodyEntityId == bodyId.Id
                && progress.Completed)
                found = true;
        });
        return found;
    }

    /// <summary>Compute a weighted mineral score for a body from its surveyed deposits.</summary>
    internal static double ComputeMineralScore(IWorld world, EntityId bodyId)
    {
        // For example, accessibility 0.5 with 10,000 remaining adds 0.5 × 100 = 50. The square
        // root damps large deposits, so several medium deposits can outrank one huge one. Empty
        // deposits add nothing.
        double score = 0;
        world.ForEach<Mining.Components.MineralDepositComponent>((_, ref deposit) =>
        {
            if (deposit.BodyId != bodyId) return;
            if (deposit.CurrentAmount <= 0) return;
            score += deposit.Accessibility * Math.Sqrt(deposit.CurrentAmount);
        });
        return score;
    }

    // ── Private helpers ──

    private static NpcExplorationRulesDefinition? GetRules(in NpcExplorationStateComponent state)
    {
        // An empty rule-set name falls back to "default". The lookup's result is returned even
        // when it fails, and the caller stops when it is null.
        var ruleSet = state.ExplorationRuleSet.ToString();
        if (string.IsNullOrEmpty(ruleSet)) ruleSet = "default";
        NpcExplorationRulesRegistry.TryGetByRuleSet(ruleSet, out var result);
        return result;
    }

    /// <summary>
    /// Walks up orbit parents for at most 16 levels and stops at a generated-system marker or a
    /// System-type body. A missing entity, a missing orbit, an Invalid parent or a deeper chain
    /// gives Invalid.
    /// </summary>
    private static EntityId FindSystemForBody(IWorld world, EntityId bodyId)
    {
        var current = bodyId;
        for (var i = 0; i < 16; i++)
        {
            var entity = world.GetEntity(current);
            if (entity is null) return EntityId.Invalid;
            if (entity.Has<SystemGeneration.Components.GeneratedSystemComponent>()) return current;
            if (entity.Has<CelestialBodyComponent>() && entity.Get<CelestialBodyComponent>().Type == CelestialType.System)
                return current;
            if (!entity.Has<OrbitComponent>()) return EntityId.Invalid;
            var parent = entity.Get<OrbitComponent>().Parent;
            if (parent == EntityId.Invalid) return EntityId.Invalid;
            current = new EntityId(parent.Id);
        }

        return EntityId.Invalid;
    }

    /// <summary>BFS from home system, bounded by explored system count.</summary>
    private static HashSet<long> GetExploredSystemIdsFromState(IWorld world, long homeSystemEntityId, int exploredSystemCount)
    {
        var result = new HashSet<long>();
        if (homeSystemEntityId != 0) result.Add(homeSystemEntityId);

        var queue = new Queue<long>();
        if (homeSystemEntityId != 0) queue.Enqueue(homeSystemEntityId);

        while (queue.Count > 0 && result.Count < exploredSystemCount)
        {
            var currentSystem = queue.Dequeue();
            world.ForEach<Survey.Components.JumpPointComponent>((_, ref jp) =>
            {
                if (jp.SystemEntityId != currentSystem) return;
                if (jp.LinkedSystemEntityId == 0) return;
                if (result.Contains(jp.LinkedSystemEntityId)) return;
                if (result.Count >= exploredSystemCount) return;
                result.Add(jp.LinkedSystemEntityId);
                queue.Enqueue(jp.LinkedSystemEntityId);
            });
        }

        return result;
    }

    /// <summary>
    /// Prefers DimensionsComponent, then twice the celestial radius, otherwise 0. Negative values
    /// are clamped to 0.
    /// </summary>
    private static double ResolveDiameterInKm(IEntityRef bodyEntity)
    {
        if (bodyEntity.Has<DimensionsComponent>())
            return Math.Max(0.0, bodyEntity.Get<DimensionsComponent>().DiameterInKm);

        if (bodyEntity.Has<CelestialBodyComponent>())
            return Math.Max(0.0, bodyEntity.Get<CelestialBodyComponent>().Radius * 2.0);

        return 0.0;
    }

    /// <summary>Sort candidates by preference heuristics.</summary>
    internal static void SortCandidates(List<ColonizationCandidate> candidates, bool preferMinerals)
    {
        // For example, take A(mineral 40, cost 3), B(mineral 40, cost 1) and C(mineral 10, cost
        // 0). Preferring minerals orders them B, A, C; the default orders them C, B, A.
        candidates.Sort((a, b) =>
        {
            if (preferMinerals)
            {
                var cmp = b.MineralScore.CompareTo(a.MineralScore);
                if (cmp != 0) return cmp;
                return a.ColonyCost.CompareTo(b.ColonyCost);
            }

            // Default: lowest colony cost first, then highest mineral score
            var costCmp = a.ColonyCost.CompareTo(b.ColonyCost);
            if (costCmp != 0) return costCmp;
            return b.MineralScore.CompareTo(a.MineralScore);
        });
    }
}

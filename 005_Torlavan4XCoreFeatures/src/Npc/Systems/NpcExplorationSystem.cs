/*
 * Each update runs exploration for every entity that carries an NpcDesignPhilosophyComponent,
 * treating that entity as the race. If a registered exploration brain exists, the brain handles
 * exploration for that race; otherwise a rule-set fallback keeps a count of explored systems in
 * the race's NpcExplorationStateComponent. On the fallback path the state is created from the
 * race's home system, and geo surveys are completed for bodies in systems derived as explored. A
 * one-time batch of base transits then runs from home, followed by timed rounds that explore more
 * jump points, ordered by the race's strategic bias. The explored set itself is never stored:
 * GetExploredSystemIds rebuilds it each time by a breadth-first walk over jump-point links from
 * home, capped at the stored count.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Npc.Data;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.SystemGeneration;
using Torlavan4X.Core.Features.SystemGeneration.Components;

namespace Torlavan4X.Core.Features.Npc.Systems;

/// <summary>
/// Owns hidden NPC exploration counts used only for propagation discovery gating.
/// </summary>
[ModSystem(SystemGroup.Update)]
[RunPhase(SystemRunPhase.SystemPlanning)]
[RunOrder(68)]
[OverridableByCapability("torlavan4x.ai.npr")]
public sealed class NpcExplorationSystem : ISystem
{
    /// <summary>
    /// Converts rule intervals given in years into the units of time.TotalTime, since the two are
    /// compared directly: 365 × 86,400 = 31,536,000.
    /// </summary>
    private const double SecondsPerYear = 3.1536e7; // 365 days

    /// <summary>
    /// Null when the parameterless constructor is used; in that case, or when no exploration brain
    /// is registered, every race takes the fallback path.
    /// </summary>
    private INpcBrainRegistry? _brainRegistry;

    public NpcExplorationSystem()
    {
    }

    public NpcExplorationSystem(INpcBrainRegistry? brainRegistry)
    {
        _brainRegistry = brainRegistry;
    }

    public void Update(IWorld world, GameTime time)
    {
        // A zero or negative delta, as when paused, skips all work, including calls to the brain.
        if (time.DeltaTime <= 0)
            return;

        // Resolved once per update, so in one tick either every race goes to the brain or every
        // race uses the fallback.
        var explorationBrain = _brainRegistry?.Get<INpcExplorationBrain>();

        world.ForEach(
            (EntityId raceId, ref NpcDesignPhilosophyComponent philosophy) =>
            {
                var entity = world.GetEntity(raceId);
                if (entity == null)
                    return;

                // When a brain is present it takes over completely: no state is created, and this
                // system completes no surveys.
                if (explorationBrain != null)
                {
                    explorationBrain.DecideExploration(raceId, world, time);
                    return;
                }

                // Fallback: run the legacy ruleset path when no brain is registered.
                if (!entity.Has<NpcExplorationStateComponent>())
                    InitializeExplorationState(world, raceId, in philosophy);

                // Taken by ref so that changes to the count, the flag and the timestamp in the
                // steps below are written back to the stored component.
                ref var state = ref entity.Get<NpcExplorationStateComponent>();
                // Runs every tick before any transits, so bodies in the home system and in systems
                // reached by earlier rounds get completed surveys.
                CompleteGeoSurveysForExploredSystems(world, raceId, ref state);

                // Base transits happen once per race; ApplyBaseTransits sets the flag even when
                // there is nothing it can do.
                if (!state.BaseTransitsApplied)
                    ApplyBaseTransits(world, raceId, ref state, in philosophy);

                ApplyPeriodicExpansion(world, raceId, ref state, in philosophy, time);
            });
    }

    private static void InitializeExplorationState(IWorld world, EntityId raceId, in NpcDesignPhilosophyComponent philosophy)
    {
        var entity = world.GetEntity(raceId);
        if (entity == null)
            return;

        // Zero means no home was found. Entity ids are kept as the raw long, and the generation is
        // dropped.
        long homeSystemId = 0;
        world.ForEach(
            (EntityId colonyId, ref ColonyComponent colony) =>
            {
                // The lambda cannot break out of ForEach, so once a home is found the later
                // callbacks return early; the first owned colony in iteration order that resolves
                // to a system wins.
                if (homeSystemId != 0)
                    return;
                if (colony.OwnerRaceId != raceId)
                    return;

                var systemId = FindSystemForColony(world, colonyId);
                if (systemId != EntityId.Invalid)
                    homeSystemId = systemId.Id;
            });

        // The philosophy id, as a string, is used directly as the rule-set name.
        var ruleSet = ResolveRuleSet(philosophy.PhilosophyId.ToString());

        // With LastExpansionTime at 0, the first periodic round fires once TotalTime reaches one
        // full interval.
        var exploration = new NpcExplorationStateComponent
        {
            ExploredSystemCount = homeSystemId != 0 ? 1 : 0, // home counts as explored
            LastExpansionTime = 0,
            HomeSystemEntityId = homeSystemId,
            ExplorationRuleSet = ruleSet,
            BaseTransitsApplied = false
        };
        entity.Set(exploration);
    }

    private static string ResolveRuleSet(string philosophyId)
    {
        NpcExplorationRulesRegistry.Initialize();
        // A philosophy with a rule set of the same name keeps it; for example, a philosophy with
        // no registered rules gets "default".
        if (NpcExplorationRulesRegistry.TryGetByRuleSet(philosophyId, out _))
            return philosophyId;
        return "default";
    }

    private static void ApplyBaseTransits(IWorld world, EntityId raceId, ref NpcExplorationStateComponent state, in NpcDesignPhilosophyComponent philosophy)
    {
        // If the rule set is not registered, the flag stays false, so this is retried every tick
        // and periodic expansion never starts.
        var rules = GetRules(in state);
        if (rules == null)
            return;

        // Simulate a few jumps from home system for quick propagation start
        int baseTransits = rules.BaseExploredTransits;
        // With no transits configured or no home system, the step is marked done anyway so
        // periodic expansion can proceed.
        if (baseTransits <= 0 || state.HomeSystemEntityId == 0)
        {
            state.BaseTransitsApplied = true;
            return;
        }

        // The stored raw id is turned back into an EntityId with generation 0.
        var homeSysId = new EntityId(state.HomeSystemEntityId, 0);
        var unexploredJumpPoints = FindUnexploredJumpPointsFromSystem(world, raceId, homeSysId);
        // Takes the first candidates in world iteration order; for example, 3 base transits with 2
        // unexplored jump points explores 2. MaxSystems is not checked here.
        var count = Math.Min(baseTransits, unexploredJumpPoints.Count);

        for (int i = 0; i < count; i++)
            ExploreJumpPoint(world, raceId, ref state, unexploredJumpPoints[i]);

        state.BaseTransitsApplied = true;
    }

    private static void ApplyPeriodicExpansion(IWorld world, EntityId raceId, ref NpcExplorationStateComponent state, in NpcDesignPhilosophyComponent philosophy, GameTime time)
    {
        // Periodic rounds wait until the base transits have been applied.
        if (!state.BaseTransitsApplied)
            return;

        var rules = GetRules(in state);
        if (rules == null)
            return;

        // A MaxSystems of zero or less means there is no cap.
        if (rules.MaxSystems > 0 && state.ExploredSystemCount >= rules.MaxSystems)
            return;

        int randomTransits = rules.RandomExploredTransits;
        if (randomTransits <= 0)
            return;

        // For example, 0.5 years gives 15,768,000 seconds, and a directive multiplier of 2 doubles
        // that to 31,536,000.
        var intervalSeconds = rules.ExpansionIntervalYears * SecondsPerYear;

        // Apply directive expansion pace multiplier if available
        intervalSeconds *= ReadExplorationIntervalMultiplier(world, raceId);

        // Measured from the end of the last completed round, or from 0 before the first one.
        var elapsed = time.TotalTime - state.LastExpansionTime;
        if (elapsed < intervalSeconds)
            return;

        // Candidates are jump points located in any explored system whose destination is unknown
        // or not yet explored.
        var unexploredJumpPoints = FindAllUnexploredJumpPoints(world, raceId, ref state);
        if (unexploredJumpPoints.Count == 0)
            return;

        // Reorder candidate targets per the strategic exploration bias
        // (foreign-military presence proxy, or distance-from-home frontier).
        var bias = ReadExplorationBias(world, raceId);
        // Ordering only changes which candidates the first count entries pick up; any other bias
        // value keeps world order.
        if (bias == NpcExplorationBias.TowardThreats)
        {
            var foreignMilitaryBySystem = BuildForeignMilitaryBySystem(world, raceId.Id);
            OrderTargetsByThreat(unexploredJumpPoints, foreignMilitaryBySystem);
        }
        else if (bias == NpcExplorationBias.OutwardFrontier && state.HomeSystemEntityId != 0)
        {
            // The frontier order needs a home position, so without a home the world order is kept.
            var distanceByFrom = BuildDistanceFromHome(world, state.HomeSystemEntityId, unexploredJumpPoints);
            OrderTargetsByFrontier(unexploredJumpPoints, distanceByFrom);
        }

        // For example, 2 random transits with 5 candidates explores the first 2 after ordering.
        var count = Math.Min(randomTransits, unexploredJumpPoints.Count);
        for (int i = 0; i < count; i++)
        {
            // Checked again on every pass because each exploration raises the count.
            if (rules.MaxSystems > 0 && state.ExploredSystemCount >= rules.MaxSystems)
                break;

            ExploreJumpPoint(world, raceId, ref state, unexploredJumpPoints[i]);
        }

        // Only reached when a round actually ran. Earlier returns, such as having no candidates,
        // leave the timestamp alone, so the round is retried on the next tick.
        state.LastExpansionTime = time.TotalTime;
    }

    private static NpcExplorationRulesDefinition? GetRules(in NpcExplorationStateComponent state)
    {
        // An empty rule-set name falls back to "default"; a failed lookup yields the out value,
        // which callers treat as null, meaning no rules.
        var ruleSet = state.ExplorationRuleSet.ToString();
        if (string.IsNullOrEmpty(ruleSet))
            ruleSet = "default";
        NpcExplorationRulesRegistry.TryGetByRuleSet(ruleSet, out var rules);
        return rules;
    }

    /// <summary>Exploration interval multiplier from the race's StrategicDirectiveComponent.
    /// Returns 1.0 if no directive exists.</summary>
    private static float ReadExplorationIntervalMultiplier(IWorld world, EntityId raceId)
    {
        var raceEntity = world.GetEntity(raceId);
        if (raceEntity == null || !raceEntity.Has<StrategicDirectiveComponent>())
            return 1f;
        var multiplier = raceEntity.Get<StrategicDirectiveComponent>().ExplorationIntervalMultiplier;
        // A zero or negative multiplier is treated as 1, so the interval can never shrink to zero
        // or flip sign.
        return multiplier > 0f ? multiplier : 1f;
    }

    /// <summary>The race's current <see cref="NpcExplorationBias"/> read from its
    /// StrategicDirectiveComponent (one-tick-delayed reader of the directive brain's output).
    /// Returns <see cref="NpcExplorationBias.Default"/> if there is no directive.</summary>
    private static NpcExplorationBias ReadExplorationBias(IWorld world, EntityId raceId)
    {
        var raceEntity = world.GetEntity(raceId);
        if (raceEntity == null || !raceEntity.Has<StrategicDirectiveComponent>())
            return NpcExplorationBias.Default;
        return raceEntity.Get<StrategicDirectiveComponent>().ExplorationBias;
    }

    /// <summary>Count foreign <b>military</b> ship classes (Commercial=false) per system for fleets
    /// that are NOT owned by <paramref name="raceId"/>. A presence proxy: a system
    /// already carrying foreign military is a "threat" target to probe.
    ///
    /// <para>Diplomacy/hostility is not consulted here.</para></summary>
    internal static Dictionary<long, int> BuildForeignMilitaryBySystem(IWorld world, long raceId)
    {
        // Maps a system id to the total number of non-commercial ships in foreign fleets present
        // in that system.
        var bySystem = new Dictionary<long, int>();
        world.ForEach(
            (EntityId fleetId, ref FleetComponent fleet) =>
            {
                // Skips the race's own fleets and fleets whose SystemEntityId is 0, meaning they
                // are not in a system.
                if (fleet.RaceEntityId == raceId)
                    return;
                if (fleet.SystemEntityId == 0)
                    return;

                int mil = 0;
                // Scans every ShipFleetRef once for each foreign fleet, so the cost grows with
                // fleets times ships.
                world.ForEach(
                    (EntityId shipId, ref ShipFleetRef fr) =>
                    {
                        if (fr.FleetEntityId != fleetId.Id)
                            return;
                        var shipEntity = world.GetEntity(shipId);
                        if (shipEntity == null || !shipEntity.Has<ShipClassRef>())
                            return;
                        // The class is referenced by a raw long and rebuilt with generation 0;
                        // ships without a resolvable ShipClass are not counted.
                        var classEntity = world.GetEntity(new EntityId(shipEntity.Get<ShipClassRef>().ClassEntityId, 0));
                        if (classEntity == null || !classEntity.Has<ShipClass>())
                            return;
                        if (!classEntity.Get<ShipClass>().Commercial)
                            mil++;
                    });

                if (mil <= 0)
                    return;
                // Several fleets in one system add up; fleets with 2 and 3 military ships give 5.
                bySystem.TryGetValue(fleet.SystemEntityId, out var existing);
                bySystem[fleet.SystemEntityId] = existing + mil;
            });
        return bySystem;
    }

    /// <summary>Sorts candidate targets by descending foreign-military presence at the
    /// originating system ("probe into threats"). Stable: ties keep world jump-point-entity order.</summary>
    internal static void OrderTargetsByThreat(List<JumpPointTarget> targets, IReadOnlyDictionary<long, int> foreignMilitaryBySystem)
    {
        // OrderByDescending is a stable sort. A system missing from the map counts as 0 and sorts
        // last; for example, targets from A (5), B (absent) and C (2) end up ordered A, C, B.
        var ordered = targets
            .OrderByDescending(t => foreignMilitaryBySystem.TryGetValue(t.FromSystemEntityId, out var v) ? v : 0)
            .ToList();
        // The caller's list is rewritten in place, so the caller sees the new order without a
        // return value.
        targets.Clear();
        targets.AddRange(ordered);
    }

    /// <summary>2-D galactic distance of each candidate's originating system from the home system.
    /// Computed once per originating system.</summary>
    internal static Dictionary<long, double> BuildDistanceFromHome(IWorld world, long homeSystemId, List<JumpPointTarget> targets)
    {
        var (hx, hy) = GalacticPosition.Get(world.GetEntity(new EntityId(homeSystemId, 0)));
        var distance = new Dictionary<long, double>();
        foreach (var t in targets)
        {
            // Each originating system is measured only once, even when several candidates start
            // from it.
            if (distance.ContainsKey(t.FromSystemEntityId))
                continue;
            var (x, y) = GalacticPosition.Get(world.GetEntity(new EntityId(t.FromSystemEntityId, 0)));
            var dx = x - hx;
            var dy = y - hy;
            // Plain Euclidean distance; a system at (3, 4) with home at (0, 0) gets 5.
            distance[t.FromSystemEntityId] = Math.Sqrt(dx * dx + dy * dy);
        }
        return distance;
    }

    /// <summary>Sorts candidate targets by descending distance from home
    /// ("expand outward toward the frontier"). Stable.</summary>
    internal static void OrderTargetsByFrontier(List<JumpPointTarget> targets, IReadOnlyDictionary<long, double> distanceFromHomeBySystem)
    {
        // A system missing from the map gets 0 and so sorts after every measured one.
        var ordered = targets
            .OrderByDescending(t => distanceFromHomeBySystem.TryGetValue(t.FromSystemEntityId, out var v) ? v : 0d)
            .ToList();
        targets.Clear();
        targets.AddRange(ordered);
    }

    /// <summary>
    /// One candidate jump point. LinkedSystemEntityId is 0 while the destination is unresolved, and
    /// FromSystemEntityId is the key used by both bias orderings.
    /// </summary>
    internal struct JumpPointTarget
    {
        public long JumpPointEntityId;
        public long LinkedSystemEntityId; // 0 if unknown (unexplored destination)
        public long FromSystemEntityId;   // the system this JP is IN
    }

    private static void ExploreJumpPoint(IWorld world, EntityId raceId, ref NpcExplorationStateComponent state, JumpPointTarget jpTarget)
    {
        long destSystemId = jpTarget.LinkedSystemEntityId;

        // For an unknown destination, JumpPointLinkResolver is asked to resolve it; only on
        // success is the jump point's LinkedSystemEntityId read back.
        if (destSystemId == 0)
        {
            var jumpPointId = new EntityId(jpTarget.JumpPointEntityId, 0);
            if (JumpPointLinkResolver.ResolveUnexploredDestination(world, jumpPointId))
            {
                var jp = world.GetEntity(jumpPointId);
                if (jp != null && jp.Has<JumpPointComponent>())
                    destSystemId = jp.Get<JumpPointComponent>().LinkedSystemEntityId;
            }
        }

        // The count rises even when the destination stays 0. In that case the count can exceed the
        // systems GetExploredSystemIds can reach, and its walk ends when its queue empties.
        state.ExploredSystemCount++;

        if (destSystemId != 0)
        {
            // Bodies in the newly reached system get completed surveys at once, without waiting
            // for the next tick's sweep.
            CompleteGeoSurveysForSystem(world, raceId, new EntityId(destSystemId, 0));
        }
    }

    private static void CompleteGeoSurveysForExploredSystems(IWorld world, EntityId raceId, ref NpcExplorationStateComponent state)
    {
        // Derived from the home system, the count and the jump-point links, not from a stored
        // list.
        var exploredSystems = GetExploredSystemIds(world, raceId);
        if (exploredSystems.Count == 0)
            return;

        var raceIdLong = raceId.Id;

        // Bodies this race has already completed are skipped, so repeated ticks do not create
        // duplicate records.
        var alreadySurveyed = new HashSet<long>();
        world.ForEach(
            (EntityId _, ref GeoSurveyProgressComponent p) =>
            {
                if (p.FactionEntityId == raceIdLong && p.Completed)
                    alreadySurveyed.Add(p.BodyEntityId);
            });

        // Matching bodies are gathered in one pass, and records are created in a separate loop
        // afterward.
        var toComplete = new List<EntityId>();
        world.ForEach(
            (EntityId bodyId, ref GeoSurveyStateComponent _) =>
            {
                if (alreadySurveyed.Contains(bodyId.Id))
                    return;
                var systemId = FindSystemForBody(world, bodyId);
                if (systemId == EntityId.Invalid)
                    return;
                if (exploredSystems.Contains(systemId.Id))
                    toComplete.Add(bodyId);
            });

        foreach (var bodyId in toComplete)
        {
            var bodyEntity = world.GetEntity(bodyId);
            if (bodyEntity == null || !bodyEntity.Has<GeoSurveyStateComponent>())
                continue;

            // A copy of the component; only PointsRequired is read from it.
            var stateComp = bodyEntity.Get<GeoSurveyStateComponent>();
            double required = stateComp.PointsRequired;

            var progressEntity = world.CreateEntity();
            // PointsAccumulated is at least 1, so a body requiring 0 points still records 1.0.
            progressEntity.Set(new GeoSurveyProgressComponent
            {
                FactionEntityId = raceIdLong,
                BodyEntityId = bodyId.Id,
                PointsAccumulated = Math.Max(1, required),
                Completed = true
            });

            // Each completed survey is paired with a SurveyedBodyRecordComponent for the same race
            // and body.
            var mineralEntity = world.CreateEntity();
            mineralEntity.Set(new SurveyedBodyRecordComponent
            {
                FactionEntityId = raceIdLong,
                BodyEntityId = bodyId.Id
            });
        }
    }

    /// <summary>
    /// Same record creation as the sweep above, limited to the bodies of one system.
    /// </summary>
    private static void CompleteGeoSurveysForSystem(IWorld world, EntityId raceId, EntityId systemEntityId)
    {
        var raceIdLong = raceId.Id;
        var alreadySurveyed = new HashSet<long>();
        world.ForEach(
            (EntityId _, ref GeoSurveyProgressComponent p) =>
            {
                if (p.FactionEntityId == raceIdLong && p.Completed)
                    alreadySurveyed.Add(p.BodyEntityId);
            });

        world.ForEach(
            (EntityId bodyId, ref GeoSurveyStateComponent state) =>
            {
                // Walks the orbit chain for every surveyable body in the world to find the ones in
                // the target system.
                var bodySystem = FindSystemForBody(world, bodyId);
                if (bodySystem != systemEntityId)
                    return;

                if (alreadySurveyed.Contains(bodyId.Id))
                    return;

                var progressEntity = world.CreateEntity();
                progressEntity.Set(new GeoSurveyProgressComponent
                {
                    FactionEntityId = raceIdLong,
                    BodyEntityId = bodyId.Id,
                    PointsAccumulated = Math.Max(1, state.PointsRequired),
                    Completed = true
                });

                var mineralEntity = world.CreateEntity();
                mineralEntity.Set(new SurveyedBodyRecordComponent
                {
                    FactionEntityId = raceIdLong,
                    BodyEntityId = bodyId.Id
                });
            });
    }

    /// <summary>
    /// Climbs orbit parents until it finds an entity with GeneratedSystemComponent or a celestial
    /// body of type System; a moon orbiting a planet orbiting a star reaches the system in three
    /// parent steps. Returns Invalid on a missing entity, a missing orbit, an invalid parent, or
    /// after 16 levels.
    /// </summary>
    private static EntityId FindSystemForBody(IWorld world, EntityId bodyId)
    {
        var current = bodyId;
        for (int depth = 0; depth < 16; depth++)
        {
            var entity = world.GetEntity(current);
            if (entity == null)
                return EntityId.Invalid;

            if (entity.Has<GeneratedSystemComponent>())
                return current;

            if (entity.Has<CelestialBodyComponent>() && entity.Get<CelestialBodyComponent>().Type == CelestialType.System)
                return current;

            if (!entity.Has<OrbitComponent>())
                return EntityId.Invalid;

            var parent = entity.Get<OrbitComponent>().Parent;
            if (parent == EntityId.Invalid)
                return EntityId.Invalid;

            // The parent is rebuilt with generation 0, like every other id lookup in this system.
            current = new EntityId(parent.Id, 0);
        }

        return EntityId.Invalid;
    }

    /// <summary>
    /// Returns jump points in the given system whose destination is unresolved (0) or not in the
    /// race's explored set.
    /// </summary>
    private static List<JumpPointTarget> FindUnexploredJumpPointsFromSystem(IWorld world, EntityId raceId, EntityId systemId)
    {
        var exploredSystems = GetExploredSystemIds(world, raceId);
        var targets = new List<JumpPointTarget>();

        world.ForEach(
            (EntityId jpId, ref JumpPointComponent jp) =>
            {
                if (jp.SystemEntityId != systemId.Id)
                    return;
                if (jp.LinkedSystemEntityId != 0 && exploredSystems.Contains(jp.LinkedSystemEntityId))
                    return;
                // Record the originating system for bias ordering.
                targets.Add(new JumpPointTarget
                {
                    JumpPointEntityId = jpId.Id,
                    LinkedSystemEntityId = jp.LinkedSystemEntityId,
                    FromSystemEntityId = jp.SystemEntityId,
                });
            });

        return targets;
    }

    private static List<JumpPointTarget> FindAllUnexploredJumpPoints(IWorld world, EntityId raceId, ref NpcExplorationStateComponent state)
    {
        var exploredSystems = GetExploredSystemIds(world, raceId);
        var targets = new List<JumpPointTarget>();

        world.ForEach(
            (EntityId jpId, ref JumpPointComponent jp) =>
            {
                // Only jump points that start in an already explored system can be candidates.
                if (!exploredSystems.Contains(jp.SystemEntityId))
                    return;
                if (jp.LinkedSystemEntityId != 0 && exploredSystems.Contains(jp.LinkedSystemEntityId))
                    return;
                // Record the originating system for bias ordering.
                targets.Add(new JumpPointTarget
                {
                    JumpPointEntityId = jpId.Id,
                    LinkedSystemEntityId = jp.LinkedSystemEntityId,
                    FromSystemEntityId = jp.SystemEntityId,
                });
            });

        return targets;
    }

    /// <summary>
    /// Breadth-first walk from home over resolved jump-point links that stops once the set reaches
    /// ExploredSystemCount. With a count of 3 and home H linking to A, B and C, the result is H
    /// plus the first two found in world order. An empty set comes back when there is no
    /// exploration state.
    /// </summary>
    internal static HashSet<long> GetExploredSystemIds(IWorld world, EntityId raceId)
    {
        var result = new HashSet<long>();

        var raceEntity = world.GetEntity(raceId);
        if (raceEntity == null || !raceEntity.Has<NpcExplorationStateComponent>())
            return result;

        // Reads the stored component, so increments a caller made through its ref earlier in the
        // same tick are already counted.
        var state = raceEntity.Get<NpcExplorationStateComponent>();
        if (state.HomeSystemEntityId != 0)
            result.Add(state.HomeSystemEntityId);

        var queue = new Queue<long>();
        if (state.HomeSystemEntityId != 0)
        {
            queue.Enqueue(state.HomeSystemEntityId);
        }

        // Ends when the cap is reached or when no more linked systems can be reached.
        while (queue.Count > 0 && result.Count < state.ExploredSystemCount)
        {
            var currentSystem = queue.Dequeue();
            world.ForEach(
                (EntityId _, ref JumpPointComponent jp) =>
                {
                    if (jp.SystemEntityId != currentSystem)
                        return;
                    if (jp.LinkedSystemEntityId == 0)
                        return;
                    if (result.Contains(jp.LinkedSystemEntityId))
                        return;
                    // Checked inside the inner loop as well, since one system's jump points can
                    // add several systems in a single pass.
                    if (result.Count < state.ExploredSystemCount)
                    {
                        result.Add(jp.LinkedSystemEntityId);
                        queue.Enqueue(jp.LinkedSystemEntityId);
                    }
                });
        }

        return result;
    }

    /// <summary>
    /// Same orbit-parent walk as FindSystemForBody, starting from a colony entity.
    /// </summary>
    private static EntityId FindSystemForColony(IWorld world, EntityId colonyId)
    {
        var current = colonyId;
        for (int depth = 0; depth < 16; depth++)
        {
            var entity = world.GetEntity(current);
            if (entity == null)
                return EntityId.Invalid;

            if (entity.Has<GeneratedSystemComponent>())
                return current;

            if (entity.Has<CelestialBodyComponent>() && entity.Get<CelestialBodyComponent>().Type == CelestialType.System)
                return current;

            if (!entity.Has<OrbitComponent>())
                return EntityId.Invalid;

            var parent = entity.Get<OrbitComponent>().Parent;
            if (parent == EntityId.Invalid)
                return EntityId.Invalid;

            current = new EntityId(parent.Id, 0);
        }

        return EntityId.Invalid;
    }
}

/*
 * For each race entity carrying an NPC design philosophy, this system decides on each run what
 * that race researches next. It first finds a research colony: the race's homeworld, or else its
 * first colony with labs. If the race already has a running project, it only re-picks that
 * project's scientist. Otherwise it picks a tech from an injected research brain, or from the
 * merged NPC progression list, or from the cheapest available registry tech. It then creates a
 * project entity, assigns the best-fitting scientist and writes the target into the race's
 * progression state. Choosing from the progression list can grant missing prerequisites outright
 * and charge their cost to the race's bonus pool.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Colony;
using Torlavan4X.Core.Features.Leaders;
using Torlavan4X.Core.Features.Npc.Data;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.Npc.Systems;

[ModSystem(SystemGroup.AIPlan)]
[RunOrder(45)]
[RunInterval(2_592_000)]
[OverridableByCapability("torlavan4x.ai.npr")]
public sealed class NpcResearchDecisionSystem : ISystem
{
    /// <summary>
    /// Optional registry: when null, the progression path skips its availability filter and the
    /// cheapest-available fallback never runs.
    /// </summary>
    private readonly IGameRegistry? _registry;
    private readonly IGameLogger? _logger;
    /// <summary>
    /// Optional source of an NPC research brain; when null or holding no research brain, selection
    /// uses the progression and cheapest-tech paths instead.
    /// </summary>
    private readonly INpcBrainRegistry? _brainRegistry;

    public NpcResearchDecisionSystem(
        IGameRegistry? registry = null,
        IGameLogger? logger = null,
        INpcBrainRegistry? brainRegistry = null)
    {
        _registry = registry;
        _logger = logger;
        _brainRegistry = brainRegistry;
    }

    public void Update(IWorld world, GameTime time)
    {
        // Resolved once per run and shared by every race visited below.
        var researchBrain = _brainRegistry?.Get<INpcResearchBrain>();
        // The entity that holds the philosophy component is treated as the race itself, and its id
        // is matched against project and colony owner ids.
        world.ForEach<NpcDesignPhilosophyComponent>((raceId, ref philosophy) =>
        {
            var completed = GetCompletedTechs(raceId, world);
            var active = GetActiveTechIds(raceId, world);
            // A homeworld is returned even when it has no labs, and the lab check below then stops
            // this race for the run without trying another colony.
            var colonyId = FindPrimaryResearchColony(world, raceId);
            if (colonyId == EntityId.Invalid)
                return;
            var colonyEntity = world.GetEntity(colonyId);
            if (colonyEntity == null || !colonyEntity.Has<ColonyResearchComponent>())
                return;
            ref var research = ref colonyEntity.Get<ColonyResearchComponent>();
            if (research.LabCount <= 0)
                return;

            // Only one running project per race is kept: if one exists, no new one is created, and
            // its scientist is re-chosen so new or freed scientists are picked up.
            var existingProject = FindActiveProjectForRace(world, raceId);
            if (existingProject != EntityId.Invalid)
            {
                RefreshScientistAssignment(world, raceId, existingProject);
                return;
            }

            NextTechSelection? selection;
            if (researchBrain != null)
            {
                // When a brain is present, its answer is final for this run: a null or empty
                // choice creates nothing and does not fall back to the progression list.
                var researchDecision = researchBrain.SelectNextResearch(raceId, world, _registry);
                if (researchDecision != null && !string.IsNullOrEmpty(researchDecision.TechId))
                    CreateResearchProject(world, raceId, colonyId, research, researchDecision.TechId, researchDecision.Cost, researchDecision.Field);
            }
            else
            {
                // The progression list has priority; the cheapest-available search runs only if
                // the list yields nothing and a registry exists.
                selection = SelectNextTechFromProgression(completed, active, _registry, world, raceId)
                            ?? (_registry != null ? SelectNextTechDynamic(world, _registry, raceId, active) : null);
                if (selection != null && !string.IsNullOrEmpty(selection.TechId))
                    CreateResearchProject(world, raceId, colonyId, research, selection.TechId, selection.Cost, selection.Field);
            }
        });
    }

    /// <summary>
    /// Only LabCount is read from the colony research data, and it is copied onto the new project.
    /// </summary>
    private static void CreateResearchProject(IWorld world, EntityId raceId, EntityId colonyId, ColonyResearchComponent research, string techId, int cost, FixedString32 field)
    {
        // A cost of zero or less is replaced by 3600 RP, so a project never starts with a
        // non-positive total.
        var costRp = cost > 0 ? cost : 3600;
        var projectEntity = world.CreateEntity();
        // A new project starts active, unpaused and at zero progress, with the full cost
        // remaining.
        projectEntity.Set(new ResearchProjectAssignment
        {
            TechnologyId = (FixedString128)techId,
            Field = field,
            ColonyId = colonyId,
            RaceId = (int)raceId.Id,
            LabCount = research.LabCount,
            TotalCostRP = costRp,
            ProgressRP = 0,
            ProgressRPFraction = 0d,
            IsActive = true,
            IsPaused = false,
            AssignNew = false,
            QueueIndex = 0,
            AnnualRP = 0,
            RPRemaining = costRp
        });
        // The assignment component must already be set here, because AssignBestScientist returns
        // early on an entity without it.
        AssignBestScientist(world, raceId, projectEntity);
        UpdateProgressionState(world, raceId, techId, costRp);
    }

    /// <summary>
    /// Search runs in two passes: any tagged homeworld owned by the race wins regardless of labs,
    /// and only then is the first owned colony with at least one lab taken. Both passes keep the
    /// first match in world iteration order.
    /// </summary>
    private static EntityId FindPrimaryResearchColony(IWorld world, EntityId raceId)
    {
        var homeworld = EntityId.Invalid;
        var fallback = EntityId.Invalid;
        world.ForEach<HomeworldTag, ColonyComponent>((id, ref tag, ref colony) =>
        {
            if (homeworld == EntityId.Invalid && colony.OwnerRaceId == raceId)
                homeworld = id;
        });
        if (homeworld != EntityId.Invalid)
            return homeworld;
        world.ForEach<ColonyComponent, ColonyResearchComponent>((id, ref colony, ref research) =>
        {
            if (fallback != EntityId.Invalid)
                return;
            if (colony.OwnerRaceId == raceId && research.LabCount > 0)
                fallback = id;
        });
        return fallback;
    }

    /// <summary>
    /// Among available techs not already being researched, picks the one with the lowest
    /// development cost, counting a non-positive cost as 3600. For example, with costs 0, 2000 and
    /// 5000 the 2000 tech is chosen, and on equal costs the first one seen is kept.
    /// </summary>
    internal static NextTechSelection? SelectNextTechDynamic(
        IWorld world,
        IGameRegistry registry,
        EntityId raceId,
        HashSet<string> activeTechIds)
    {
        // Check unlock chain: only techs that the race has been granted can be developed
        var unlocked = TechnologyUnlockState.GetEffectiveUnlockedTechnologies(world, registry, (int)raceId.Id);
        // Available handles come from the race's effective unlocked set; an empty result means
        // nothing can be started, so null is returned.
        var availableHandles = TechnologyRegistry.GetAvailableTechnologies(
            registry, unlocked, 0, 0);
        if (availableHandles.Length == 0)
            return null;

        int bestHandle = -1;
        int bestCost = int.MaxValue;
        foreach (var h in availableHandles)
        {
            var techId = TechnologyRegistry.GetTechId(registry, h);
            // Handles with no tech id are skipped along with techs already active for this race.
            if (string.IsNullOrEmpty(techId) || activeTechIds.Contains(techId))
                continue;
            var devCost = TechnologyRegistry.GetTechDevelopCost(registry, h);
            if (devCost <= 0)
                devCost = 3600;
            if (devCost < bestCost)
            {
                bestCost = devCost;
                bestHandle = h;
            }
        }

        // Stays at -1 when every candidate was skipped.
        if (bestHandle < 0)
            return null;

        var bestTechId = TechnologyRegistry.GetTechId(registry, bestHandle);
        var bestField = ResolveTechFieldToken(registry, bestHandle);
        return new NextTechSelection(bestTechId, bestCost, bestField);
    }

    /// <summary>
    /// Walks the merged progression list in order and returns the first entry that is neither
    /// completed nor active and, when a registry is given, is available to the race. List order is
    /// therefore the priority order. Without a registry no availability check happens, and the
    /// first unfinished entry is returned with its estimated cost.
    /// </summary>
    internal static NextTechSelection? SelectNextTechFromProgression(
        HashSet<string> completedTechIds,
        HashSet<string> activeTechIds,
        IGameRegistry? registry,
        IWorld world,
        EntityId raceId)
    {
        var progressionTypes = NpcTechProgressionRegistry.GetProgressionTypes();
        if (progressionTypes.Count == 0)
            return null;
        // Progressions from all registered types are merged into one ordered list, and an empty
        // result means no choice.
        var progressionList = NpcTechProgressionRegistry.GetMergedProgression(progressionTypes);
        if (progressionList.Count == 0)
            return null;

        // If registry is available, only consider techs that are actually available (unlocked + prereqs + implemented)
        HashSet<int>? availableHandles = null;
        if (registry != null)
        {
            var unlocked = TechnologyUnlockState.GetEffectiveUnlockedTechnologies(world, registry, (int)raceId.Id);
            var available = TechnologyRegistry.GetAvailableTechnologies(
                registry, unlocked, 0, 0);
            availableHandles = new HashSet<int>(available);
        }

        foreach (var tech in progressionList)
        {
            if (string.IsNullOrEmpty(tech.TechId) || completedTechIds.Contains(tech.TechId) || activeTechIds.Contains(tech.TechId))
                continue;

            // Check against available (unlocked/prereqs/implemented) techs
            if (availableHandles != null && registry != null)
            {
                var handle = TechnologyRegistry.GetTechHandle(registry, tech.TechId);
                // A negative handle means the tech is not in the registry; granting then does
                // nothing and the re-check below skips the entry.
                if (handle < 0 || !availableHandles.Contains(handle))
                {
                    // Prerequisites are granted first so an entry blocked only by them can become
                    // available within the same run.
                    AutoGrantPrerequisites(world, registry, handle, (int)raceId.Id);

                    // Re-check after grants
                    var unlocked2 = TechnologyUnlockState.GetEffectiveUnlockedTechnologies(world, registry, (int)raceId.Id);
                    var available2 = TechnologyRegistry.GetAvailableTechnologies(
                        registry, unlocked2, 0, 0);
                    var availableHandles2 = new HashSet<int>(available2);
                    if (!availableHandles2.Contains(handle))
                        continue; // Not yet unlocked/prereqs/implemented — skip
                }
            }

            // Cost precedence: a positive registry cost, then the list's estimate, then 3600. For
            // example, an estimate of 5000 with registry cost 0 gives 5000, and a registry cost of
            // 8000 overrides it.
            var actualCost = tech.EstimatedRp;
            // The list's numeric field gives the default token, and a non-empty registry field id
            // replaces it.
            var field = GetFieldForTech(tech);

            if (registry != null)
            {
                var registryHandle = TechnologyRegistry.GetTechHandle(registry, tech.TechId);
                if (registryHandle >= 0)
                {
                    var registryCost = TechnologyRegistry.GetTechDevelopCost(registry, registryHandle);
                    if (registryCost > 0)
                        actualCost = registryCost;
                    var fieldHandle = TechnologyRegistry.GetTechFieldHandle(registry, registryHandle);
                    if (fieldHandle >= 0)
                    {
                        var fieldId = ResearchRegistry.GetFieldId(registry, fieldHandle);
                        if (!string.IsNullOrEmpty(fieldId))
                            field = (FixedString32)fieldId;
                    }
                }
            }

            if (actualCost <= 0)
                actualCost = 3600;

            return new NextTechSelection(tech.TechId, actualCost, field);
        }
        return null;
    }

    /// <summary>
    /// Returns the registry field id of the tech, or "Core:PowerAndPropulsion" when the tech has no
    /// field or the id is blank.
    /// </summary>
    private static FixedString32 ResolveTechFieldToken(IGameRegistry registry, int techHandle)
    {
        var fieldHandle = TechnologyRegistry.GetTechFieldHandle(registry, techHandle);
        if (fieldHandle >= 0)
        {
            var fieldId = ResearchRegistry.GetFieldId(registry, fieldHandle);
            if (!string.IsNullOrWhiteSpace(fieldId))
                return (FixedString32)fieldId;
        }

        return (FixedString32)"Core:PowerAndPropulsion";
    }

    /// <summary>
    /// A project counts as running only when it is active, unpaused and its progress is below its
    /// total cost; the first such project in iteration order is returned.
    /// </summary>
    private static EntityId FindActiveProjectForRace(IWorld world, EntityId raceId)
    {
        var found = EntityId.Invalid;
        world.ForEach<ResearchProjectAssignment>((id, ref project) =>
        {
            if (found != EntityId.Invalid)
                return;
            if (project.RaceId == raceId.Id && project.IsActive && !project.IsPaused && project.ProgressRP < project.TotalCostRP)
                found = id;
        });
        return found;
    }

    private static void RefreshScientistAssignment(IWorld world, EntityId raceId, EntityId projectId)
    {
        var projectEntity = world.GetEntity(projectId);
        if (projectEntity == null)
            return;

        AssignBestScientist(world, raceId, projectEntity);
    }

    /// <summary>
    /// Scientists are active leaders of scientist type whose homeworld colony belongs to the race.
    /// Two bests are tracked: the highest raw score over everyone and the highest adjusted score
    /// among field matches. A field match wins when one exists; otherwise the overall best is used.
    /// With no scientist at all, Invalid is written.
    /// </summary>
    private static void AssignBestScientist(IWorld world, EntityId raceId, IEntityRef projectEntity)
    {
        if (!projectEntity.Has<ResearchProjectAssignment>())
            return;

        var field = projectEntity.Get<ResearchProjectAssignment>().Field.ToString();
        var registry = ResolveRegistry(world);
        var bestMatching = EntityId.Invalid;
        var bestMatchingScore = double.MinValue;
        var bestAny = EntityId.Invalid;
        var bestAnyScore = double.MinValue;

        world.ForEach<LeaderComponent, ResearchSpecializationComponent>((scientistId, ref leader, ref spec) =>
        {
            if (!leader.IsActive || leader.Type != LeaderType.Scientist)
                return;
            if (!IsScientistOfRace(world, scientistId, raceId))
                return;

            var score = GetScientistBonusScore(world, registry, scientistId, field);
            // Adjusted score is score times 4 minus 3: a raw 4.0 becomes 13.0 and a raw 1.0 stays
            // 1.0.
            var effectiveScore = (score * 4.0) - 3.0;
            if (score > bestAnyScore)
            {
                bestAnyScore = score;
                bestAny = scientistId;
            }

            var leaderField = spec.Field.ToString();
            // Fields match when the tokens are equal ignoring case, or when a registry reports
            // them as equivalent.
            var isMatching = string.Equals(leaderField, field, StringComparison.OrdinalIgnoreCase)
                             || (registry != null
                                 && ResearchRegistry.AreEquivalentFieldTokens(registry, leaderField, field));
            if (isMatching && effectiveScore > bestMatchingScore)
            {
                bestMatchingScore = effectiveScore;
                bestMatching = scientistId;
            }
        });

        var assigned = bestMatching != EntityId.Invalid ? bestMatching : bestAny;
        // Taken by ref so the write lands in the stored component, not in a copy.
        ref var project = ref projectEntity.Get<ResearchProjectAssignment>();
        project.AssignedScientist = assigned;
    }

    /// <summary>
    /// Race membership is derived from the leader's homeworld colony owner, so a scientist follows
    /// that colony if it changes hands. A missing leader profile, homeworld or colony component
    /// gives false.
    /// </summary>
    internal static bool IsScientistOfRace(IWorld world, EntityId scientistId, EntityId raceId)
    {
        var scientistEntity = world.GetEntity(scientistId);
        if (scientistEntity == null)
            return false;
        if (!scientistEntity.Has<LeaderProfileComponent>())
            return false;
        var homeworldId = scientistEntity.Get<LeaderProfileComponent>().HomeworldId;
        if (homeworldId == EntityId.Invalid)
            return false;
        var homeworldEntity = world.GetEntity(homeworldId);
        if (homeworldEntity == null || !homeworldEntity.Has<ColonyComponent>())
            return false;
        return homeworldEntity.Get<ColonyComponent>().OwnerRaceId == raceId;
    }

    /// <summary>
    /// Scores 1.0 for a missing scientist or one with no specialization. Without a bonuses
    /// component, a field match scores 4.0 and a mismatch 1.0. With one, a match gives bonus times
    /// 4 minus 3, so a bonus of 1.25 yields 2.0, and a mismatch gives the bonus itself.
    /// </summary>
    private static double GetScientistBonusScore(IWorld world, IGameRegistry? registry, EntityId scientistId, string projectField)
    {
        if (scientistId == EntityId.Invalid)
            return 1.0;
        var scientistEntity = world.GetEntity(scientistId);
        if (scientistEntity == null || !scientistEntity.Has<ResearchSpecializationComponent>())
            return 1.0;

        var leaderField = scientistEntity.Get<ResearchSpecializationComponent>().Field.ToString();
        var isMatchingField = string.Equals(leaderField, projectField, StringComparison.OrdinalIgnoreCase)
                              || (registry != null
                                  && ResearchRegistry.AreEquivalentFieldTokens(registry, leaderField, projectField));

        if (!scientistEntity.Has<LeaderBonusesComponent>())
            return isMatchingField ? 4.0 : 1.0;

        var bonus = LeaderBonusLookup.GetBonus(world, scientistId, 3);
        return isMatchingField ? bonus * 4.0 - 3.0 : bonus;
    }

    private static IGameRegistry? ResolveRegistry(IWorld world)
    {
        // Registry is injected via constructor
        return null;
    }

    // Helper methods for NPC research decision
    internal static HashSet<string> GetCompletedTechs(EntityId raceId, IWorld world)
    {
        // Completion is taken from recorded completed-tech components and also from projects whose
        // progress has reached their cost; the set removes duplicates between the two.
        var completed = new HashSet<string>();
        world.ForEach<CompletedTechnologyComponent>((_, ref tech) =>
        {
            if (tech.RaceId == raceId.Id)
                completed.Add(tech.TechnologyId.ToString());
        });
        world.ForEach<ResearchProjectAssignment>((_, ref project) =>
        {
            if (project.RaceId == raceId.Id && project.ProgressRP >= project.TotalCostRP)
                completed.Add(project.TechnologyId.ToString());
        });
        return completed;
    }

    internal static HashSet<string> GetActiveTechIds(EntityId raceId, IWorld world)
    {
        // Paused projects are left out, while finished projects that are still flagged active are
        // included.
        var active = new HashSet<string>();
        world.ForEach<ResearchProjectAssignment>((_, ref project) =>
        {
            if (project.RaceId == raceId.Id && project.IsActive && !project.IsPaused)
                active.Add(project.TechnologyId.ToString());
        });
        return active;
    }

    /// <summary>
    /// Walks the prerequisites of a target tech and grants all of them
    /// (excluding starting techs), deducting newly unlocked ones from the race's bonus pool.
    /// </summary>
    internal static void AutoGrantPrerequisites(
        IWorld world,
        IGameRegistry registry,
        int targetHandle,
        int raceId)
    {
        // A negative handle means no registry entry, so nothing is granted.
        if (targetHandle < 0)
            return;

        // Snapshot taken before any grant, so each prerequisite is judged as new or not against
        // the state at entry.
        var unlocked = TechnologyUnlockState.GetEffectiveUnlockedTechnologies(world, registry, raceId);
        // The race entity is looked up from the int id with generation 0.
        var raceEntity = world.GetEntity(new EntityId((long)raceId, 0));
        bool hasBonusPool = raceEntity != null
                            && raceEntity.Has<ResearchBonusPool>();

        // Depth-first walk over up to two prerequisites per tech. Visited stops a tech's
        // prerequisites from being expanded twice, and granted stops a shared prerequisite from
        // being recorded or charged twice. The target itself is never granted, only its
        // prerequisites.
        var visited = new HashSet<int>();
        var granted = new HashSet<int>();
        var stack = new Stack<int>();
        stack.Push(targetHandle);

        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (!visited.Add(current))
                continue;

            var prereq1Handle = TechnologyRegistry.GetPrerequisite1Handle(registry, current);
            var prereq2Handle = TechnologyRegistry.GetPrerequisite2Handle(registry, current);

            foreach (var prereqHandle in new[] { prereq1Handle, prereq2Handle })
            {
                if (prereqHandle < 0)
                    continue;
                // Starting-system prerequisites are neither granted nor pushed, so their own
                // prerequisites are not walked.
                if (TechnologyRegistry.IsStartingSystem(registry, prereqHandle))
                    continue;

                var prereqTechId = TechnologyRegistry.GetTechId(registry, prereqHandle);
                if (string.IsNullOrEmpty(prereqTechId))
                    continue;
                if (!granted.Add(prereqHandle))
                    continue;

                // Remember whether this prereq was already unlocked before recording it
                bool isNewUnlock = !unlocked.Contains(prereqHandle);
                TechnologyUnlockState.RecordCompletedTechnology(world, prereqTechId, raceId);

                // Pool deduction only for new unlocks. Already-unlocked prereqs are free.
                if (isNewUnlock && hasBonusPool)
                {
                    var devCost = TechnologyRegistry.GetTechDevelopCost(registry, prereqHandle);
                    if (devCost > 0)
                    {
                        ref var bonusPool = ref raceEntity!.Get<ResearchBonusPool>();
                        bonusPool.Remaining -= devCost;
                    }
                }

                stack.Push(prereqHandle);
            }
        }
    }

    /// <summary>
    /// Values 1 and 2 map to the same token, as do 3 and 5; any value outside 1 to 8 falls back to
    /// "Core:PowerAndPropulsion".
    /// </summary>
    private static FixedString32 GetFieldForTech(NpcTechProgressionDefinition tech)
    {
        return tech.ResearchField switch
        {
            1 => (FixedString32)"Core:PowerAndPropulsion",
            2 => (FixedString32)"Core:PowerAndPropulsion",
            3 => (FixedString32)"Core:DirectFireWeapons",
            4 => (FixedString32)"Core:Missiles",
            5 => (FixedString32)"Core:DirectFireWeapons",
            6 => (FixedString32)"Core:DefensiveSystems",
            7 => (FixedString32)"Core:SensorsAndControlSystems",
            8 => (FixedString32)"Core:Logistics",
            _ => (FixedString32)"Core:PowerAndPropulsion"
        };
    }

    /// <summary>
    /// Races without a progression-state component are left unchanged. Otherwise the active target
    /// is replaced and its accumulated RP reset to zero.
    /// </summary>
    private static void UpdateProgressionState(IWorld world, EntityId raceId, string techId, double rpCost)
    {
        var raceEntity = world.GetEntity(raceId);
        if (raceEntity == null || !raceEntity.Has<NpcTechProgressionStateComponent>())
            return;

        ref var progressionState = ref raceEntity.Get<NpcTechProgressionStateComponent>();
        progressionState.ActiveTechId = (FixedString128)techId;
        progressionState.TargetRp = rpCost;
        progressionState.AccumulatedRp = 0;
    }

    /// <summary>
    /// The chosen tech id, its cost in RP after defaults are applied, and its field token.
    /// </summary>
    internal sealed record NextTechSelection(string TechId, int Cost, FixedString32 Field);
}

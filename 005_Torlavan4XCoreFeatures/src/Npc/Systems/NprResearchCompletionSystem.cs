/*
 * Runs each simulation update for every race that has both an NpcDesignPhilosophyComponent and a
 * RaceResearchAccumulator. It does nothing when no registry was passed to the constructor. For
 * each such race it takes the first active, unpaused project, pays its cost out of the accumulated
 * RP, records and logs the technology, then points the same project entity at the next pick. This
 * repeats while RP covers the new cost, capped at the number of technologies available when the
 * race's turn began. If there is no next pick, the project entity is destroyed.
 */
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.EventLog;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.Research.Systems;

namespace Torlavan4X.Core.Features.Npc.Systems;

/// <summary>
/// NPR research completion pipeline. Once an NPR race has accumulated enough RP to
/// complete its current technology, the simulation completes it, records it as
/// researched, transitions linked component designs, and immediately selects the
/// next technology via the existing NpcResearchDecisionSystem selection helpers.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.Update)]
[RunOrder(10)]
public sealed class NprResearchCompletionSystem : ISystem
{
    private readonly IGameRegistry? _registry;

    public NprResearchCompletionSystem(IGameRegistry? registry = null)
    {
        _registry = registry;
    }

    public void Update(IWorld world, GameTime time)
    {
        if (_registry == null)
        {
            return;
        }

        // Race ids are collected first, so the project edits and destruction below happen after
        // the ForEach over philosophy components has finished.
        var nprRaces = new List<EntityId>();
        world.ForEach<NpcDesignPhilosophyComponent>((raceId, ref _) => nprRaces.Add(raceId));

        foreach (var raceId in nprRaces)
        {
            var raceEntity = world.GetEntity(raceId);
            if (raceEntity == null || !raceEntity.Has<RaceResearchAccumulator>())
            {
                continue;
            }

            ProcessRaceCompletion(world, _registry, in time, raceId);
        }
    }

    private static void ProcessRaceCompletion(
        IWorld world,
        IGameRegistry registry,
        in GameTime time,
        EntityId raceId)
    {
        var projectId = FindActiveNprProject(world, raceId);
        if (projectId == EntityId.Invalid)
        {
            return;
        }

        var availableHandles = TechnologyUnlockState.GetEffectiveUnlockedTechnologies(
            world,
            registry,
            (int)raceId.Id,
            0);
        var availableCount = TechnologyRegistry.GetAvailableTechnologies(
            registry,
            availableHandles,
            0,
            0,
            true,
            true).Length;

        // This caps how many techs complete in one update. If no technologies are available,
        // remainingAdvances starts at 0 and nothing completes, even with enough RP.
        var remainingAdvances = availableCount;
        while (remainingAdvances > 0)
        {
            var activeProject = world.GetEntity(projectId);
            if (activeProject == null || !activeProject.Has<ResearchProjectAssignment>())
            {
                break;
            }

            ref var project = ref activeProject.Get<ResearchProjectAssignment>();
            // A project whose cost is zero or less is never completed here. A race that has lost
            // its accumulator also stops the loop.
            if (project.TotalCostRP <= 0 || !HasEnoughRp(world, raceId, project.TotalCostRP))
            {
                break;
            }

            // The cost is saved before the project is re-targeted, because project is a ref and
            // its TotalCostRP is overwritten below. For example, with 500 RP and a cost of 200,
            // the accumulator drops to 300. A next tech costing 250 leaves 50, and a next tech
            // costing 400 then ends the loop.
            var defaultCost = project.TotalCostRP;
            CompleteCurrentTech(world, registry, in time, raceId, projectId, in project);
            AddToAccumulator(world, raceId, -defaultCost);

            remainingAdvances--;

            // Select the next technology via the existing NPC selection helpers
            // (progression-path selection takes priority over dynamic selection).
            // Completion can have unlocked prerequisite chains, so re-read the
            // completed/active sets.
            var completedTechs = NpcResearchDecisionSystem.GetCompletedTechs(raceId, world);
            var activeTechIds = NpcResearchDecisionSystem.GetActiveTechIds(raceId, world);
            var nextTech =
                NpcResearchDecisionSystem.SelectNextTechFromProgression(completedTechs, activeTechIds, registry, world, raceId)
                ?? NpcResearchDecisionSystem.SelectNextTechDynamic(world, registry, raceId, activeTechIds);

            // Destroying the project here ends this race's processing for the update.
            if (nextTech == null || string.IsNullOrEmpty(nextTech.TechId))
            {
                // Nothing left to research: destroy the old project.
                world.DestroyEntity(projectId);
                return;
            }

            // Re-target the existing project entity at the next technology so
            // the facility assignments are reused.
            project.TechnologyId = (FixedString128)nextTech.TechId;
            project.TotalCostRP = nextTech.Cost;
            project.Field = nextTech.Field;
            project.ProgressRP = 0;
            project.ProgressRPFraction = 0d;
            project.RPRemaining = nextTech.Cost;
        }
    }

    private static bool HasEnoughRp(IWorld world, EntityId raceId, int cost)
    {
        var raceEntity = world.GetEntity(raceId);
        if (raceEntity == null || !raceEntity.Has<RaceResearchAccumulator>())
        {
            return false;
        }

        // A missing accumulator counts as not enough RP.
        return raceEntity.Get<RaceResearchAccumulator>().AccumulatedRP >= cost;
    }

    private static void AddToAccumulator(IWorld world, EntityId raceId, double delta)
    {
        var raceEntity = world.GetEntity(raceId);
        if (raceEntity == null || !raceEntity.Has<RaceResearchAccumulator>())
        {
            return;
        }

        // A negative delta subtracts RP. Any RP left over after completions stays for later
        // updates.
        raceEntity.Get<RaceResearchAccumulator>().AccumulatedRP += delta;
    }

    private static void CompleteCurrentTech(
        IWorld world,
        IGameRegistry registry,
        in GameTime time,
        EntityId raceId,
        EntityId projectId,
        in ResearchProjectAssignment project)
    {
        var techId = project.TechnologyId.ToString();
        TechnologyUnlockState.RecordCompletedTechnology(
            world,
            techId,
            (int)raceId.Id,
            project.GameId);

        var handle = TechnologyRegistry.GetTechHandle(registry, techId);
        // The event falls back to the raw tech id when the handle is negative or the registry has
        // no name for it.
        var techName = handle >= 0
            ? TechnologyRegistry.GetTechName(registry, handle) ?? techId
            : techId;

        // Because of the null-conditional call, no event is written when EventLogFeature.System is
        // null. The completion is still recorded.
        EventLogFeature.System?.WriteEvent(
            (int)Features.EventLog.Components.EventType.ResearchCompleted,
            $"Research completed: {techName}",
            new EntityId((int)raceId.Id, 0),
            systemId: EntityId.Invalid,
            populationId: EntityId.Invalid,
            commanderId: project.AssignedScientist,
            x: 0,
            y: 0,
            Features.EventLog.Components.EventCategory.PopResearch,
            isSmOnly: false,
            time.TotalTime,
            fleetId: default);

        ResearchQueueSystem.TransitionLinkedComponentDesigns(world, projectId);
    }

    private static EntityId FindActiveNprProject(IWorld world, EntityId raceId)
    {
        var found = EntityId.Invalid;
        world.ForEach<ResearchProjectAssignment>((id, ref project) =>
        {
            // The first matching project in iteration order wins, and later matches are ignored.
            // So at most one project per race is advanced in each update.
            if (found != EntityId.Invalid)
            {
                return;
            }

            if (project.RaceId == raceId.Id && project.IsActive && !project.IsPaused)
            {
                found = id;
            }
        });

        return found;
    }
}

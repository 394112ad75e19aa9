/*
 * Each update pairs every race that has an NPC design philosophy with the colonies it owns. For
 * each colony whose decision interval has run out, it asks a colony brain for a construction
 * template and queues one construction item for it. A tracker component on the colony holds the
 * last decision time. That time is written only after the brain returns a template, so a null
 * answer leaves the colony eligible again on the next update.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using System.Collections.Concurrent;

namespace Torlavan4X.Core.Features.Npc.Systems;

/// <summary>
/// NPC behavioral system: on each colony's decision cycle (432,000 game seconds by default, 5d),
/// let the brain pick the next construction project for each AI-controlled colony and queue it.
/// </summary>
[ModSystem(SystemGroup.Logic)]
[RunOrder(50)]
[OverridableByCapability("torlavan4x.ai.npr")]
public sealed class NpcColonyDecisionSystem : ISystem
{
    private INpcColonyBrain? _brain;
    private INpcBrainRegistry? _brainRegistry;
    private readonly IndustryTemplateProvider? _templates;

    public NpcColonyDecisionSystem() { }

    public NpcColonyDecisionSystem(IndustryTemplateProvider templates)
    {
        _templates = templates;
    }

    public NpcColonyDecisionSystem(INpcColonyBrain brain)
    {
        _brain = brain;
    }

    public NpcColonyDecisionSystem(INpcColonyBrain brain, IndustryTemplateProvider templates)
    {
        _brain = brain;
        _templates = templates;
    }

    public NpcColonyDecisionSystem(INpcBrainRegistry brainRegistry, IndustryTemplateProvider templates)
    {
        _brainRegistry = brainRegistry;
        _templates = templates;
    }

    public void Update(IWorld world, GameTime time)
    {
        // The brain is resolved again on every Update, trying the registry first, then the
        // injected brain. If neither supplies one, a new default brain is created for that call.
        var brain = _brainRegistry?.Get<INpcColonyBrain>() ?? _brain ?? new DefaultNpcColonyBrain();
        var templates = _templates ?? IndustryFeature.Templates;

        world.ForEach<NpcDesignPhilosophyComponent>((raceId, ref philosophy) =>
        {
            // This inner scan runs once per race over all colonies, so the cost grows with races
            // times colonies. The capacity component is only required here as a filter and is
            // never read.
            world.ForEach<ColonyComponent, ColonyIndustryCapacityComponent>((colonyId, ref colony, ref _) =>
            {
                if (colony.OwnerRaceId != raceId)
                    return;

                var colonyEntity = world.GetEntity(colonyId);
                if (colonyEntity is null || !ShouldMakeDecision(colonyEntity, time))
                    return;

                var projectTemplateId = brain.SelectNextConstructionProject(
                    colonyId, raceId, world, templates);

                if (projectTemplateId is null)
                    return;

                CreateConstructionQueueItem(world, colonyId, projectTemplateId);
                // This also runs when the queue step skipped a duplicate, so the colony still
                // waits a full cycle before deciding again.
                UpdateCycleTracker(colonyEntity, time);
            });
        });
    }

    private static bool ShouldMakeDecision(IEntityRef colonyEntity, GameTime time)
    {
        // A colony with no tracker has never decided, so it is eligible at once.
        if (!colonyEntity.Has<NpcColonyCycleTrackerComponent>())
            return true;

        var tracker = colonyEntity.Get<NpcColonyCycleTrackerComponent>();
        // For example, with a last decision at 100,000 and an interval of 432,000, the colony
        // becomes eligible once TotalTime reaches 532,000.
        return (time.TotalTime - tracker.LastDecisionTime) >= tracker.CycleIntervalSeconds;
    }

    private static void UpdateCycleTracker(IEntityRef colonyEntity, GameTime time)
    {
        if (colonyEntity.Has<NpcColonyCycleTrackerComponent>())
        {
            ref var tracker = ref colonyEntity.Get<NpcColonyCycleTrackerComponent>();
            tracker.LastDecisionTime = time.TotalTime;
        }
        else
        {
            // The first decision attaches a tracker with the default 432,000-second interval. An
            // existing tracker keeps whatever interval it already has.
            colonyEntity.Set(new NpcColonyCycleTrackerComponent
            {
                LastDecisionTime = time.TotalTime,
                CycleIntervalSeconds = 432000.0
            });
        }
    }

    private static void CreateConstructionQueueItem(IWorld world, EntityId colonyId, string templateId)
    {
        // Check if there's already an active (non-completed) queue item for this template at this colony
        bool alreadyQueued = false;
        world.ForEach<IndustryQueueItemComponent>((id, ref item) =>
        {
            // A match needs the same colony and template text, an unpaused item and a positive
            // Amount. A paused item for the same template does not block a new one.
            if (item.ColonyId == colonyId && item.TemplateId.ToString() == templateId && !item.IsPaused && item.Amount > 0)
            {
                alreadyQueued = true;
            }
        });

        if (alreadyQueued)
            return;

        var entity = world.CreateEntity();
        entity.Set(new IndustryQueueItemComponent
        {
            ColonyId = colonyId,
            TemplateId = templateId,
            ProductionCategory = ProductionCategory.Construction,
            Amount = 1,
            CapPercent = 100.0,
            ProgressBp = 0.0,
            IsPaused = false,
            LastBpApplied = 0.0,
            LastProdRate = 0.0,
            EstimatedCompletionTotalTime = 0.0,
            QueueIndex = GetNextQueueIndex(world, colonyId)
        });
    }

    private static int GetNextQueueIndex(IWorld world, EntityId colonyId)
    {
        // Starting at -1 gives a colony with no items index 0. Indices 0 and 2 give 3. Paused
        // items count toward the maximum as well.
        int maxIndex = -1;
        world.ForEach<IndustryQueueItemComponent>((id, ref item) =>
        {
            if (item.ColonyId == colonyId && item.QueueIndex > maxIndex)
            {
                maxIndex = item.QueueIndex;
            }
        });
        return maxIndex + 1;
    }
}

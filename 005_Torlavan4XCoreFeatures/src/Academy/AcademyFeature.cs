/*
 * Registers the academy feature's systems and components, and provides a player command that
 * copies the selected colony's academy state onto the UI-state entity. OnEnable gives four systems
 * and three component ids to the feature context, and OnDisable does nothing. The command first
 * finds the UI-state entity and reads its selected colony. It then collects the academy count,
 * crew and leader totals, the production accumulators and where the academy item sits in the
 * colony's industry queue. It writes all of these as one E2EAcademyProbeComponent through Set on
 * the UI-state entity.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.Academy.Components;
using Torlavan4X.Core.Features.Academy.Systems;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Academy;

[Feature("torlavan4x.core.academy")]
[FeatureDependency(typeof(CoreFeature))]
public sealed class AcademyFeature : IFeature
{
    /// <summary>Registers sim systems and components for this feature.</summary>  
    public void OnEnable(IFeatureContext context)
    {
        context.RegisterSystem(new AcademyInitializationSystem());
        context.RegisterSystem(new E2EAcademyProbeSystem());
        context.RegisterSystem(new LeaderTrainingSystem(events: context.Events));
        context.RegisterSystem(new CrewTrainingSystem());

        // Register components
        context.RegisterComponent<ColonyAcademyComponent>("torlavan4x.core.colony_academy");
        context.RegisterComponent<CrewPoolComponent>("torlavan4x.core.crew_pool");
        context.RegisterComponent<E2EAcademyProbeComponent>("core.e2e_academy_probe");
    }

    public void OnDisable()
    {
    }

    /// <summary>
    /// Writes E2E snapshot fields onto Real-space ECS for UI. Uses <see cref="ColonyManagementUiStateAccessor.EnsureEntityId"/>,
    /// <c>GetEntity</c>, <see cref="IndustryUiController"/>, and <c>Get</c> on colony / academy components.
    /// </summary>
    [ModCommand("core.e2e_academy_probe_update", PlayerRole.Player)]
    private void E2EUpdateAcademyProbe(
        IFeatureContext featureContext,
        CommandContext ctx,
        object? payload)
    {
        var world = featureContext.World;
        EntityId uiStateId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        var uiState = world.GetEntity(uiStateId);
        // The command returns silently when the UI-state entity or its
        // ColonyManagementUiStateComponent is missing, and no probe is written.
        if (uiState is null || !uiState.Has<ColonyManagementUiStateComponent>())
        {
            return;
        }

        var selectedColonyId = uiState.Get<ColonyManagementUiStateComponent>().SelectedColonyId;
        // With no colony selected there is nothing to copy, and any probe already on the entity is
        // left unchanged.
        if (selectedColonyId == EntityId.Invalid)
        {
            return;
        }

        var colony = world.GetEntity(selectedColonyId);
        // When the stored id matches no live entity, the lookup is tried again with generation 0.
        // For example, id 17 with generation 3 is missing, so 17 with generation 0 is tried.
        // selectedColonyId keeps the rewritten id for the queue lookup below.
        if (colony is null && selectedColonyId.Generation != 0)
        {
            selectedColonyId = new EntityId(selectedColonyId.Id, Generation: 0);
            colony = world.GetEntity(selectedColonyId);
        }
        // These defaults are written when the colony or a component is missing: counts of 0, and a
        // queue index of -1 meaning no academy item was found.
        int academyCount = 0;
        int academyQueueIndex = -1;
        int crewTotal = 0;

        if (colony is not null)
        {
            if (colony.Has<ColonyIndustryCapacityComponent>())
            {
                ref var capacity = ref colony.Get<ColonyIndustryCapacityComponent>();
                // Math.Max turns negative stored values into 0, so the probe never reports a
                // negative count.
                academyCount = Math.Max(0, capacity.AcademyCount);
            }

            if (colony.Has<ColonyAcademyComponent>())
            {
                ref var academy = ref colony.Get<ColonyAcademyComponent>();
                crewTotal = Math.Max(0, academy.TotalCrewGenerated);
            }

            if (colony.Has<ColonyComponent>())
            {
                ref var colonyComponent = ref colony.Get<ColonyComponent>();
                world.GetEntity(colonyComponent.OwnerRaceId);
            }
        }

        // Find academy in industry queue (try selected colony first, then fallback)
        var academyQueueEntries = IndustryUiController.GetIndustryQueueItemsForColony(
            world,
            selectedColonyId);

        // When the possibly rewritten id gives no queue items, the id still stored in the UI state
        // is tried. This lookup differs from the first one only when the generation-0 retry above
        // changed the id.
        if (academyQueueEntries.Count == 0)
        {
            var currentUiState = uiState.Get<ColonyManagementUiStateComponent>();
            if (currentUiState.SelectedColonyId != EntityId.Invalid)
            {
                academyQueueEntries = IndustryUiController.GetIndustryQueueItemsForColony(
                    world,
                    currentUiState.SelectedColonyId);
            }
        }

        // The index is the position, among the colony's queue items, of the first entry whose
        // template id matches the academy template, ignoring case. Any later academy entries are
        // not counted.
        for (int i = 0; i < academyQueueEntries.Count; i++)
        {
            var q = academyQueueEntries[i].Item2;
            if (string.Equals(q.TemplateId.ToString(), "p4x.construction.academy", StringComparison.OrdinalIgnoreCase))
            {
                academyQueueIndex = i;
                break;
            }
        }

        int leaderTotalGenerated = 0;
        if (colony is not null && colony.Has<ColonyAcademyComponent>())
        {
            ref var academyForLeaders = ref colony.Get<ColonyAcademyComponent>();
            leaderTotalGenerated = Math.Max(0, academyForLeaders.TotalLeadersGenerated);
        }

        // The accumulators hold fractional crew and leader progress that has not yet become whole
        // units. They fall back to 0.0 when the colony has no academy component.
        var probeComp = new E2EAcademyProbeComponent
        {
            AcademyCount = academyCount,
            AcademyQueueIndex = academyQueueIndex,
            CrewTotal = crewTotal,
            LeaderCount = leaderTotalGenerated,
            HasAcademyComponent = colony is not null && colony.Has<ColonyAcademyComponent>() ? 1 : 0,
            LastDtSeconds = 0,
            LastSpeedFactor = 0,
            CrewAccumulator = colony is not null && colony.Has<ColonyAcademyComponent>()
                ? colony.Get<ColonyAcademyComponent>().CrewProductionAccumulator
                : 0.0,
            LeaderAccumulator = colony is not null && colony.Has<ColonyAcademyComponent>()
                ? colony.Get<ColonyAcademyComponent>().LeaderGenerationAccumulator
                : 0.0
        };

        // The snapshot is stored on the UI-state entity, not on the colony.
        uiState.Set(probeComp);
    }
}

/*
 * Each simulation update, reads the colony selected in the colony-management UI state and collects
 * its academy building count, its academy totals and accumulators, and the position of the first
 * academy construction item in its industry queue. It then writes all of these, with the frame's
 * delta time and speed factor, into a probe component on the UI state entity. When that entity,
 * its UI component or its selection is missing, no probe is written that update.
 */
using System;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Academy.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.Academy.Systems;

[ModSystem(SystemGroup.Simulation)]
public sealed class E2EAcademyProbeSystem : ISystem
{
    public void Update(IWorld world, GameTime time)
    {
        var selectedColonyId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        var selectedColonyRef = world.GetEntity(selectedColonyId);
        if (selectedColonyRef is null || !selectedColonyRef.Has<ColonyManagementUiStateComponent>())
            return;

        EntityId colonyId = selectedColonyRef.Get<ColonyManagementUiStateComponent>().SelectedColonyId;
        if (colonyId == EntityId.Invalid)
            return;

        var colonyRef = world.GetEntity(colonyId);
        // A lookup that misses with a non-zero generation is retried with the same Id at
        // generation 0, and colonyId keeps that replacement for the queue lookup below.
        if (colonyRef is null && colonyId.Generation != 0)
        {
            colonyId = new EntityId(colonyId.Id, 0);
            colonyRef = world.GetEntity(colonyId);
        }

        // When the colony entity or one of its components is missing, these defaults reach the
        // probe unchanged: counts and flag 0, queue index -1.
        int academyCount = 0;
        int queueIndex = -1;
        int crewTotal = 0;
        int leaderCount = 0;
        int hasAcademy = 0;
        double crewAccumulator = 0d;
        double leaderAccumulator = 0d;

        if (colonyRef is not null)
        {
            if (colonyRef.Has<ColonyIndustryCapacityComponent>())
            {
                ref readonly var capacity = ref colonyRef.Get<ColonyIndustryCapacityComponent>();
                // Negative stored counts are clamped to 0.
                academyCount = Math.Max(0, capacity.AcademyCount);
            }

            if (colonyRef.Has<ColonyAcademyComponent>())
            {
                ref readonly var academy = ref colonyRef.Get<ColonyAcademyComponent>();
                hasAcademy = 1;
                leaderCount = Math.Max(0, academy.TotalLeadersGenerated);
                crewTotal = Math.Max(0, academy.TotalCrewGenerated);
                crewAccumulator = academy.CrewProductionAccumulator;
                leaderAccumulator = academy.LeaderGenerationAccumulator;
            }
        }

        var queueItems = Industry.IndustryUiController.GetIndustryQueueItemsForColony(world, colonyId);
        // An empty queue is looked up again with the id exactly as stored in the UI state. That id
        // differs from colonyId only after the generation-0 fallback above.
        if (queueItems.Count == 0)
        {
            EntityId primaryColonyId = selectedColonyRef.Get<ColonyManagementUiStateComponent>().SelectedColonyId;
            if (primaryColonyId != EntityId.Invalid)
            {
                queueItems = Industry.IndustryUiController.GetIndustryQueueItemsForColony(world, primaryColonyId);
            }
        }

        for (int i = 0; i < queueItems.Count; i++)
        {
            (EntityId queueId, Industry.Components.IndustryQueueItemComponent queueItem) = queueItems[i];
            // Template ids are compared without regard to case. The first match sets the index and
            // stops the scan, so the index stays -1 when no item matches.
            if (string.Equals(queueItem.TemplateId.ToString(), "p4x.construction.academy", StringComparison.OrdinalIgnoreCase))
            {
                queueIndex = i;
                break;
            }
        }

        // Set replaces the whole probe on the UI state entity, not on the colony.
        selectedColonyRef.Set(new Components.E2EAcademyProbeComponent
        {
            AcademyCount = academyCount,
            AcademyQueueIndex = queueIndex,
            CrewTotal = crewTotal,
            LeaderCount = leaderCount,
            HasAcademyComponent = hasAcademy,
            LastDtSeconds = time.DeltaTime,
            LastSpeedFactor = time.SpeedFactor,
            CrewAccumulator = crewAccumulator,
            LeaderAccumulator = leaderAccumulator
        });
    }
}

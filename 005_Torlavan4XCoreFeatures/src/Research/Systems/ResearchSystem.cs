/*
 * Each tick, refreshes the research component of every colony that has colony, industry capacity
 * and research components. The lab count is copied from industry capacity. Available labs and
 * allocated RP are recomputed from the active, unpaused projects at that colony. Total research
 * output is then set using the same rate rule as ResearchCalculationSystem: a positive explicit
 * colony rate, otherwise labs × race rate × research multiplier. Output is zero when the colony
 * reports no population.
 */
using System;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Research.Components;

namespace Torlavan4X.Core.Features.Research.Systems;

/// <summary>
/// Synchronizes each colony's research lab count, available labs, allocated research points and
/// total research output from its industry capacity.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.PostSimulate)]
public sealed class ResearchSystem : ISystem
{
    public void Update(IWorld world, GameTime time)
    {
        world.ForEach<ColonyComponent, ColonyIndustryCapacityComponent>((EntityId colonyId, ref ColonyComponent colony, ref ColonyIndustryCapacityComponent industryCap) =>
        {
            var colonyEntity = world.GetEntity(colonyId);
            if (colonyEntity == null) return;
            if (!colonyEntity.Has<ColonyResearchComponent>()) return;

            // Stack-local: read/write the research component in place — no copy-out/copy-back.
            ref var researchComponent = ref colonyEntity.Get<ColonyResearchComponent>();

            // Negative industry lab counts are stored as 0.
            researchComponent.LabCount = Math.Max(0, industryCap.ResearchLabCount);
            RecalculateAvailableLabs(world, colonyId, ref researchComponent);

            // A colony without a PopulationComponent is treated as populated.
            bool hasPopulation = !colonyEntity.Has<PopulationComponent>()
                || PopulationStatus.HasPopulation(in colonyEntity.Get<PopulationComponent>());
            researchComponent.TotalResearchOutput = GetTotalResearchOutput(
                world,
                colonyEntity,
                researchComponent.LabCount,
                hasPopulation);
        });

        world.ForEach<ResearchProjectAssignment>((EntityId projectId, ref ResearchProjectAssignment project) =>
        {
            var isPaused = project.IsPaused;
            _ = isPaused;
        });
    }

    /// <summary>
    /// Scans every assignment for each colony, matching ColonyId exactly. Example: 10 labs with
    /// active projects holding 4 and 3 leaves 3 available; over-allocation clamps to 0 instead of
    /// going negative.
    /// </summary>
    private static void RecalculateAvailableLabs(IWorld world, EntityId colonyId, ref ColonyResearchComponent research)
    {
        var totalAllocatedLabs = 0;
        var totalAllocatedRP = 0;
        world.ForEach<ResearchProjectAssignment>((EntityId _, ref ResearchProjectAssignment project) =>
        {
            if (project.ColonyId != colonyId || !project.IsActive || project.IsPaused)
            {
                return;
            }

            totalAllocatedLabs += project.LabCount;
            // Negative AnnualRP values add nothing to the allocated total.
            totalAllocatedRP += Math.Max(0, project.AnnualRP);
        });

        research.AvailableLabs = Math.Max(0, research.LabCount - totalAllocatedLabs);
        research.AllocatedRP = totalAllocatedRP;
    }

    private static int GetTotalResearchOutput(IWorld world, IEntityRef colonyEntity, int labCount, bool hasPopulation)
    {
        if (!hasPopulation)
        {
            return 0;
        }

        var colonyRates = ColonyProductionRates.FromEntity(colonyEntity);
        if (colonyRates.ResearchRate > 0.0f)
        {
            // The explicit rate is truncated, e.g. 12.9 becomes 12.
            return (int)colonyRates.ResearchRate;
        }

        RaceProductionRates raceRates = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colonyEntity);
        var modifiers = ColonyProductionModifiers.FromEntity(colonyEntity);
        return (int)(Math.Max(0, labCount) * raceRates.ResearchRate * modifiers.GetResearchMultiplier());
    }
}

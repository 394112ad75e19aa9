/*
 * Each update totals the labs of active, unpaused research projects per colony and clamps each
 * such project's labs to its scientist's MaxLabs. It then writes the totals onto every
 * ColonyResearchComponent. A colony with no counted projects gets 0 allocated and all its labs
 * free.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Research.Components;

namespace Torlavan4X.Core.Features.Research.Systems;

/// <summary>
/// Validates scientist lab limits and refreshes colony-facing allocation summaries
/// for active research projects.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.Update)]
public sealed class LabAllocationSystem : ISystem
{
    public void Update(IWorld world, GameTime time)
    {
        var colonyAllocations = new Dictionary<EntityId, int>();
        world.ForEach((EntityId id, ref ResearchProjectAssignment project) =>
        {
            if (!project.IsActive || project.IsPaused)
            {
                return;
            }

            if (!colonyAllocations.ContainsKey(project.ColonyId))
            {
                colonyAllocations[project.ColonyId] = 0;
            }

            // The sum is taken before ValidateScientistLabLimit lowers the count, so this update's
            // total uses the unclamped value: 4 labs with MaxLabs 2 adds 4.
            colonyAllocations[project.ColonyId] += project.LabCount;
            ValidateScientistLabLimit(world, ref project);
        });

        world.ForEach((
            EntityId colonyId,
            ref ColonyResearchComponent research) =>
        {
            var allocated = colonyAllocations.TryGetValue(colonyId, out var value) ? value : 0;
            // AllocatedRP receives the lab total. Free labs floor at 0, so 3 labs with 5 allocated
            // gives 0.
            research.AllocatedRP = allocated;
            research.AvailableLabs = Math.Max(0, research.LabCount - allocated);
        });
    }

    /// <summary>
    /// Only ever lowers LabCount. No assigned scientist, a missing entity, or one without
    /// ResearchSpecializationComponent leaves it unchanged.
    /// </summary>
    private static void ValidateScientistLabLimit(IWorld world, ref ResearchProjectAssignment project)
    {
        if (project.AssignedScientist == EntityId.Invalid)
        {
            return;
        }

        var scientist = world.GetEntity(project.AssignedScientist);
        if (scientist == null || !scientist.Has<ResearchSpecializationComponent>())
        {
            return;
        }

        ref var specialization = ref scientist.Get<ResearchSpecializationComponent>();
        if (project.LabCount > specialization.MaxLabs)
        {
            project.LabCount = specialization.MaxLabs;
        }
    }
}

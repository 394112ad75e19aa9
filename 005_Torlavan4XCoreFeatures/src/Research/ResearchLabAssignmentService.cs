/*
 * Lab-assignment helpers for research: they detect a technology already assigned at a colony, cap
 * lab counts by the colony's free labs and the scientist's MaxLabs, return surplus labs to the
 * colony pool, and recompute a project's annual RP. A result of int.MaxValue from
 * GetScientistMaxLabs means no scientist limit, so clamping against it leaves counts unchanged.
 * The surplus returned by ClampProjectLabsToScientistLimit is the amount RefundLabsToColony adds
 * back to the colony.
 */
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.Research.Systems;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.Research;

internal static class ResearchLabAssignmentService
{
    internal static bool ColonyAlreadyHasTechnologyAssigned(IWorld world, EntityId colonyId, string technologyId)
    {
        // An invalid colony or an empty technology id returns false without building the assigned
        // set.
        if (colonyId == EntityId.Invalid || string.IsNullOrEmpty(technologyId))
        {
            return false;
        }

        return ResearchUiController.GetAssignedTechnologyIdsForColony(world, colonyId).Contains(technologyId);
    }

    internal static int GetScientistMaxLabs(IWorld world, EntityId scientistId)
    {
        if (scientistId == EntityId.Invalid)
        {
            // With no scientist, or none carrying a specialization, the limit is int.MaxValue,
            // which means unlimited.
            return int.MaxValue;
        }

        IEntityRef? scientist = world.GetEntity(scientistId);
        if (scientist is null || !scientist.Has<ResearchSpecializationComponent>())
        {
            return int.MaxValue;
        }

        ref readonly ResearchSpecializationComponent spec = ref scientist.Get<ResearchSpecializationComponent>();
        // A negative MaxLabs is floored to 0, which blocks every lab.
        return Math.Max(0, spec.MaxLabs);
    }

    internal static int ClampRequestedLabCount(IWorld world, EntityId scientistId, int requestedLabCount, int availableLabs)
    {
        // Example: request 5 with 3 free labs and a scientist max of 2 gives min(5, 3) = 3, then
        // min(3, 2) = 2; a negative request is not raised to zero.
        int maxByColony = Math.Min(requestedLabCount, Math.Max(0, availableLabs));
        int maxByScientist = GetScientistMaxLabs(world, scientistId);
        return Math.Min(maxByColony, maxByScientist);
    }

    internal static int ClampProjectLabsToScientistLimit(IWorld world, ref ResearchProjectAssignment project)
    {
        int maxByScientist = GetScientistMaxLabs(world, project.AssignedScientist);
        // When there is no limit, or the project is already within it, the project is left
        // unchanged and 0 labs are released.
        if (maxByScientist == int.MaxValue || project.LabCount <= maxByScientist)
        {
            return 0;
        }

        // Example: 6 labs with a max of 4 release 2 labs, and LabCount drops to 4.
        int released = project.LabCount - maxByScientist;
        project.LabCount = maxByScientist;
        return released;
    }

    internal static void RefundLabsToColony(IWorld world, EntityId colonyId, int releasedLabs)
    {
        // Zero or negative amounts are ignored; if the colony or its research component is
        // missing, the released labs are not added anywhere.
        if (releasedLabs <= 0)
        {
            return;
        }

        IEntityRef? colony = world.GetEntity(colonyId);
        if (colony is null || !colony.Has<ColonyResearchComponent>())
        {
            return;
        }

        ref ColonyResearchComponent research = ref colony.Get<ColonyResearchComponent>();
        research.AvailableLabs += releasedLabs;
    }

    internal static void RecalculateAnnualRp(IWorld world, IGameRegistry registry, ref ResearchProjectAssignment project)
    {
        // Overwrites AnnualRP with the value computed from the project's current fields, so it
        // should run after LabCount or the scientist changes.
        project.AnnualRP = ResearchCalculationSystem.CalculateAnnualRP(world, registry, in project);
    }
}

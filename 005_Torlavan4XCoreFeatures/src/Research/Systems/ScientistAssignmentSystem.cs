using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Research.Components;

namespace Torlavan4X.Core.Features.Research.Systems;

/// <summary>
/// Puts scientists in charge of research projects and takes them off again. A scientist leads at
/// most one project; the project's labs are cut to the scientist's lab limit, the cut labs go back
/// to the colony, and the project's yearly RP is worked out anew.
/// </summary>
public static class ScientistAssignmentSystem
{
    /// <summary>
    /// False, with the reason, when the leader is not an active scientist, the project is not an
    /// active research project, or the project is already led by this or another scientist.
    /// </summary>
    public static bool CanAssignScientist(IWorld world, EntityId scientistId, EntityId projectId, out string? reason)
    {
        IEntityRef? scientist = world.GetEntity(scientistId);
        if (scientist is null || !scientist.Has<LeaderComponent>())
        {
            reason = "Leader not found.";
            return false;
        }

        LeaderComponent leader = scientist.Get<LeaderComponent>();
        if (leader.Type != LeaderType.Scientist)
        {
            reason = "Only scientists can lead research projects.";
            return false;
        }

        if (!leader.IsActive)
        {
            reason = "The scientist is not active.";
            return false;
        }

        IEntityRef? projectEntity = world.GetEntity(projectId);
        if (projectEntity is null || !projectEntity.Has<ResearchProjectAssignment>())
        {
            reason = "Research project not found.";
            return false;
        }

        ResearchProjectAssignment project = projectEntity.Get<ResearchProjectAssignment>();
        if (!project.IsActive)
        {
            reason = "The research project is not active.";
            return false;
        }

        if (SameEntity(project.AssignedScientist, scientistId))
        {
            reason = "The scientist already leads this project.";
            return false;
        }

        if (project.AssignedScientist != EntityId.Invalid && project.AssignedScientist.Id != 0)
        {
            reason = "The project is already led by another scientist.";
            return false;
        }

        reason = null;
        return true;
    }

    /// <summary>
    /// Moves the scientist to the project, leaving any project the scientist led before without a
    /// scientist. Returns false, changing nothing, when CanAssignScientist refuses.
    /// </summary>
    public static bool AssignScientist(IWorld world, EntityId scientistId, EntityId projectId, IGameRegistry registry)
    {
        if (!CanAssignScientist(world, scientistId, projectId, out _))
        {
            return false;
        }

        // Earlier projects are collected first and changed after the walk.
        var previousProjects = new List<EntityId>();
        world.ForEach<ResearchProjectAssignment>((EntityId id, ref ResearchProjectAssignment project) =>
        {
            if (SameEntity(project.AssignedScientist, scientistId))
            {
                previousProjects.Add(id);
            }
        });

        foreach (EntityId previousProjectId in previousProjects)
        {
            UnassignScientist(world, previousProjectId, registry);
        }

        ref ResearchProjectAssignment target = ref world.GetEntity(projectId)!.Get<ResearchProjectAssignment>();
        target.AssignedScientist = scientistId;
        int released = ResearchLabAssignmentService.ClampProjectLabsToScientistLimit(world, ref target);
        ResearchLabAssignmentService.RefundLabsToColony(world, target.ColonyId, released);
        ResearchLabAssignmentService.RecalculateAnnualRp(world, registry, ref target);
        return true;
    }

    /// <summary>
    /// Leaves the project without a scientist. With a registry the project's yearly RP is worked
    /// out anew; without one it is left for the next research tick.
    /// </summary>
    public static void UnassignScientist(IWorld world, EntityId projectId, IGameRegistry? registry = null)
    {
        IEntityRef? projectEntity = world.GetEntity(projectId);
        if (projectEntity is null || !projectEntity.Has<ResearchProjectAssignment>())
        {
            return;
        }

        ref ResearchProjectAssignment project = ref projectEntity.Get<ResearchProjectAssignment>();
        project.AssignedScientist = EntityId.Invalid;
        if (registry is not null)
        {
            ResearchLabAssignmentService.RecalculateAnnualRp(world, registry, ref project);
        }
    }

    private static bool SameEntity(EntityId left, EntityId right) =>
        left != EntityId.Invalid && left.Id != 0 && left.Id == right.Id;
}

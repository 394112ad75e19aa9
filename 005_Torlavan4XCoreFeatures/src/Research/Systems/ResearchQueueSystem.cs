/*
 * Each tick, finds active research projects whose progress has reached their cost, or whose cost
 * is not positive, and completes them one at a time. Completing a project records the technology
 * as completed, writes an event-log entry, publishes ResearchCompletedEvent when a bus was
 * supplied, and unlocks designs blocked on that project. It then activates the scientist's next
 * queued project and destroys the finished project entity. Finished projects are collected first
 * and handled after the ForEach, so entity activation and destruction happen outside the
 * iteration. A queued project is an inactive assignment for the same scientist with a positive
 * QueueIndex, and the lowest index goes next.
 */
using System.Collections.Generic;
using System;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.EventLog;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using Torlavan4X.Core.Features.TurretDesigner.Components;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.AutoPause;

namespace Torlavan4X.Core.Features.Research.Systems;

/// <summary>
/// Completes research projects whose accumulated progress has reached their total cost,
/// fires a research completion event, and advances the scientist queue if deferred projects remain.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.PostSimulate)]
[RunOrder(0)]
public sealed class ResearchQueueSystem : ISystem
{
    /// <summary>
    /// Used only to turn plain technology ids into display names.
    /// </summary>
    private readonly IGameRegistry _registry;
    /// <summary>
    /// Optional; when null, completion is still recorded and logged but no ResearchCompletedEvent
    /// is published.
    /// </summary>
    private readonly IEventBus? _events;

    public ResearchQueueSystem(IGameRegistry registry, IEventBus? events = null)
    {
        _registry = registry;
        _events = events;
    }

    public void Update(IWorld world, GameTime time)
    {
        // Each tuple holds a copy of the assignment taken during the scan, so the later steps read
        // that snapshot rather than the live component.
        var completedProjects = new System.Collections.Generic.List<(EntityId id, ResearchProjectAssignment project)>();

        world.ForEach<ResearchProjectAssignment>((EntityId id, ref ResearchProjectAssignment project) =>
        {
            if (!project.IsActive)
                return;

            // A cost of 0 or less counts as complete immediately, so such a project finishes on
            // the first tick it is active.
            if (project.TotalCostRP <= 0 || project.ProgressRP >= project.TotalCostRP)
                completedProjects.Add((id, project));
        });

        foreach (var done in completedProjects)
        {
            var projectId = done.id;
            var project = done.project;

            // Skips projects whose entity no longer exists by the time the list is processed.
            if (world.GetEntity(projectId) == null)
                continue;

            // The technology id is passed as a string together with the race and game ids.
            TechnologyUnlockState.RecordCompletedTechnology(world, project.TechnologyId.ToString(), project.RaceId, project.GameId);

            string techName = project.TechnologyId.ToString();
            string? projectName = ResolveResearchName(world, techName);

            var eventLog = EventLogFeature.System;
            // Nothing is written when no event log system is present. The entry is attributed to
            // the race entity (RaceId, 0), with the colony and scientist attached, and stamped
            // with the current game time.
            eventLog?.WriteEvent(
                60,
                $"Research completed: {projectName}",
                new EntityId(project.RaceId, 0),
                EntityId.Invalid,
                project.ColonyId,
                project.AssignedScientist,
                0.0,
                0.0,
                EventCategory.PopResearch,
                false,
                time.TotalTime);
            // The timestamp is game seconds converted to whole milliseconds, e.g. 12.5 s becomes
            // 12500.
            _events?.Publish(new ResearchCompletedEvent(
                AutoPauseTriggerSystem.ResolveFactionPlayerId(world, project.RaceId),
                (long)(time.TotalTime * 1000.0)));

            // Runs before the project entity is destroyed, matching designs by this project's Id.
            TransitionLinkedComponentDesigns(world, projectId);

            // Find the next deferred project for this scientist
            var scientistId = project.AssignedScientist;
            var nextProject = FindNextDeferredProject(world, scientistId);

            // Both branches destroy the finished project; when a queued project exists it is
            // activated first.
            if (nextProject == EntityId.Invalid)
            {
                world.DestroyEntity(projectId);
            }
            else
            {
                ActivateDeferredProject(world, nextProject);
                world.DestroyEntity(projectId);
            }
        }
    }

    /// <summary>
    /// Unlocks every component, ordnance, turret and ground unit design that is waiting in
    /// <see cref="DesignState.BlockedResearch"/> on the completed research project.
    /// </summary>
    internal static void TransitionLinkedComponentDesigns(IWorld world, EntityId completedProjectId)
    {
        // Only the Id part of the project's EntityId is compared, widened to long to match the
        // stored link field.
        long projectIdLong = completedProjectId.Id;
        world.ForEach<ComponentDesignStatus>((EntityId _, ref ComponentDesignStatus status) =>
        {
            if (status.State != DesignState.BlockedResearch)
            {
                return;
            }

            if (status.LinkedResearchProjectEntityId != projectIdLong)
            {
                return;
            }

            // Clearing the link to 0 leaves the design unattached to any project.
            status.State = DesignState.Available;
            status.LinkedResearchProjectEntityId = 0;
        });

        // Same rule for ordnance designs.
        world.ForEach<OrdnanceDesignStatus>((EntityId _, ref OrdnanceDesignStatus status) =>
        {
            if (status.State != DesignState.BlockedResearch)
            {
                return;
            }

            if (status.LinkedResearchProjectEntityId != projectIdLong)
            {
                return;
            }

            status.State = DesignState.Available;
            status.LinkedResearchProjectEntityId = 0;
        });

        // Same rule for turret designs.
        world.ForEach<TurretDesignStatus>((EntityId _, ref TurretDesignStatus status) =>
        {
            if (status.State != DesignState.BlockedResearch)
            {
                return;
            }

            if (status.LinkedResearchProjectEntityId != projectIdLong)
            {
                return;
            }

            status.State = DesignState.Available;
            status.LinkedResearchProjectEntityId = 0;
        });

        // Same rule for ground unit class designs.
        world.ForEach<GroundUnitClassDesignStatus>((EntityId _, ref GroundUnitClassDesignStatus status) =>
        {
            if (status.State != DesignState.BlockedResearch)
            {
                return;
            }

            if (status.LinkedResearchProjectEntityId != projectIdLong)
            {
                return;
            }

            status.State = DesignState.Available;
            status.LinkedResearchProjectEntityId = 0;
        });
    }

    /// <summary>
    /// Returns the inactive project for this scientist with the smallest positive QueueIndex, or
    /// EntityId.Invalid if none. On equal indexes, the first one met in iteration order wins.
    /// </summary>
    private EntityId FindNextDeferredProject(IWorld world, EntityId scientistId)
    {
        var result = EntityId.Invalid;
        var minQueueIndex = int.MaxValue;

        world.ForEach<ResearchProjectAssignment>((EntityId id, ref ResearchProjectAssignment project) =>
        {
            if(!project.IsActive && project.AssignedScientist == scientistId && project.QueueIndex > 0)
            {
                if(project.QueueIndex < minQueueIndex)
                {
                    minQueueIndex = project.QueueIndex;
                    result = id;
                }
            }
        });

        return result;
    }

    /// <summary>
    /// Does nothing if the entity or its assignment is gone. Setting QueueIndex to 0 means
    /// FindNextDeferredProject will not pick this project again.
    /// </summary>
    private void ActivateDeferredProject(IWorld world, EntityId projectId)
    {
        var projectEntity = world.GetEntity(projectId);
        if(projectEntity == null || !projectEntity.Has<ResearchProjectAssignment>())
        {
            return;
        }

        ref var project = ref projectEntity.Get<ResearchProjectAssignment>();
        project.IsActive = true;
        project.QueueIndex = 0;
    }

    /// <summary>
    /// Resolves a researchable work item id to its design's or technology's display name, falling back
    /// to the raw technology id.
    /// </summary>
    private string ResolveResearchName(IWorld world, string techId)
    {
        // Prefixed ids end in an entity number after the last colon, e.g. "component_design:42"
        // looks up entity (42, 0). The design's given name is preferred, then its auto
        // designation, then the raw id.
        if(techId.StartsWith("component_design:", StringComparison.OrdinalIgnoreCase))
        {
            int lastColon = techId.LastIndexOf(':');
            if(lastColon > 0 && int.TryParse(techId.AsSpan(lastColon + 1), out int designEntityId))
            {
                IEntityRef? designEntity = world.GetEntity(new EntityId(designEntityId, 0));
                if(designEntity is not null && designEntity.Has<ComponentDesigner.Components.ComponentDesign>())
                {
                    string? name = designEntity.Get<ComponentDesigner.Components.ComponentDesign>().ComponentName.ToString();
                    if(!string.IsNullOrWhiteSpace(name))
                        return name;
                    name = designEntity.Get<ComponentDesigner.Components.ComponentDesign>().AutoDesignation.ToString();
                    if(!string.IsNullOrWhiteSpace(name))
                        return name;
                }
            }

            return techId;
        }

        // Same pattern for ordnance designs, using DesignName before AutoDesignation.
        if(techId.StartsWith("ordnance_design:", StringComparison.OrdinalIgnoreCase))
        {
            int lastColon = techId.LastIndexOf(':');
            if(lastColon > 0 && int.TryParse(techId.AsSpan(lastColon + 1), out int designEntityId))
            {
                IEntityRef? designEntity = world.GetEntity(new EntityId(designEntityId, 0));
                if(designEntity is not null && designEntity.Has<OrdnanceDesigner.Components.OrdnanceDesign>())
                {
                    string? name = designEntity.Get<OrdnanceDesigner.Components.OrdnanceDesign>().DesignName.ToString();
                    if(!string.IsNullOrWhiteSpace(name))
                        return name;
                    name = designEntity.Get<OrdnanceDesigner.Components.OrdnanceDesign>().AutoDesignation.ToString();
                    if(!string.IsNullOrWhiteSpace(name))
                        return name;
                }
            }

            return techId;
        }

        // Same pattern for turret designs, using DesignName before AutoDesignation.
        if(techId.StartsWith("turret_design:", StringComparison.OrdinalIgnoreCase))
        {
            int lastColon = techId.LastIndexOf(':');
            if(lastColon > 0 && int.TryParse(techId.AsSpan(lastColon + 1), out int designEntityId))
            {
                IEntityRef? designEntity = world.GetEntity(new EntityId(designEntityId, 0));
                if(designEntity is not null && designEntity.Has<TurretDesigner.Components.TurretDesign>())
                {
                    string? name = designEntity.Get<TurretDesigner.Components.TurretDesign>().DesignName.ToString();
                    if(!string.IsNullOrWhiteSpace(name))
                        return name;
                    name = designEntity.Get<TurretDesigner.Components.TurretDesign>().AutoDesignation.ToString();
                    if(!string.IsNullOrWhiteSpace(name))
                        return name;
                }
            }

            return techId;
        }

        // A ground unit entity must carry both the class definition and metadata; its metadata
        // name is used, with no auto-designation fallback.
        if(techId.StartsWith("ground_unit_design:", StringComparison.OrdinalIgnoreCase))
        {
            int lastColon = techId.LastIndexOf(':');
            if(lastColon > 0 && int.TryParse(techId.AsSpan(lastColon + 1), out int designEntityId))
            {
                IEntityRef? designEntity = world.GetEntity(new EntityId(designEntityId, 0));
                if(designEntity is not null && designEntity.Has<GroundUnitClassDef>() && designEntity.Has<MetadataComponent>())
                {
                    string? name = designEntity.Get<MetadataComponent>().Name.ToString();
                    if(!string.IsNullOrWhiteSpace(name))
                        return name;
                }
            }

            return techId;
        }

        // Ids without a design prefix are looked up as technologies; a negative handle means the
        // registry does not know the id.
        int techHandle = TechnologyRegistry.GetTechHandle(_registry, techId);
        if(techHandle >= 0)
        {
            string techName = TechnologyRegistry.GetTechName(_registry, techHandle);
            if(!string.IsNullOrWhiteSpace(techName))
                return techName;
        }

        // Used when the id is unknown or its registered name is blank.
        return techId;
    }
}

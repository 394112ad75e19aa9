using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Systems;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.Research;

/// <summary>
/// High-level actions that mutate research project state: cancel, pause, assign scientist,
/// add/remove labs, and the 4X "tech double-click" shortcut that creates a project
/// (offering to enqueue when the chosen scientist is already busy).
/// </summary>
internal static class ResearchProjectWorkflow
{
    /// <summary>
    /// Cancels the selected research queue item. Refunds the project's lab allocation to its
    /// colony and destroys the project entity. Falls back to scanning projects by colony when no
    /// explicit entity was selected, preferring the active match and otherwise cancelling only if
    /// the search yields exactly one match.
    /// </summary>
    internal static void CancelProject(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        IWorld world = featureContext.World;
        EntityId uiEntityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        IEntityRef? uiEntity = world.GetEntity(uiEntityId);
        if (uiEntity == null)
            return;

        ref ColonyManagementUiStateComponent uiState = ref uiEntity.Get<ColonyManagementUiStateComponent>();
        EntityId? selectedIdFromPayload = ResearchPayloadReader.TryParseSelectedEntityIdFromDataGridPayload(payload);
        EntityId selectedItem = selectedIdFromPayload ?? uiState.SelectedResearchQueueItemId;

        // Fallback: if the tree state somehow lost the queue-item selection, find the single
        // queued research project for the selected colony.
        if (selectedItem == EntityId.Invalid)
        {
            // Colony ids are compared with the second EntityId field zeroed. A selection that
            // differs only in that field still matches the project's colony.
            EntityId normalizedColonyId = uiState.SelectedColonyId == EntityId.Invalid
                ? EntityId.Invalid
                : new EntityId(uiState.SelectedColonyId.Id, 0);
            if (normalizedColonyId != EntityId.Invalid)
            {
                EntityId onlyMatch = EntityId.Invalid;
                int matchCount = 0;
                EntityId activeMatch = EntityId.Invalid;

                world.ForEach<ResearchProjectAssignment>((id, ref proj) =>
                {
                    if (!ResearchPayloadReader.ColonyIdsMatch(proj.ColonyId, normalizedColonyId))
                        return;

                    matchCount++;
                    if (matchCount == 1)
                        onlyMatch = id;

                    // Only the first active match is kept. With several active projects for one
                    // colony, the one ForEach visits first is cancelled.
                    if (proj.IsActive && activeMatch == EntityId.Invalid)
                        activeMatch = id;
                });

                // Preference order: the first active project for the colony, else the sole match,
                // else nothing. Two queued, inactive projects for one colony cancel nothing rather
                // than guess.
                selectedItem = activeMatch != EntityId.Invalid
                    ? activeMatch
                    : matchCount == 1 ? onlyMatch : EntityId.Invalid;
            }
            else
            {
                // No colony selected — cancel only when there is exactly one queued project in
                // the whole world.
                EntityId onlyProject = EntityId.Invalid;
                int projectCount = 0;
                world.ForEach<ResearchProjectAssignment>((id, ref proj) =>
                {
                    projectCount++;
                    if (projectCount == 1)
                        onlyProject = id;
                });

                // Zero or two-plus projects world-wide leave selectedItem Invalid, so the method
                // returns below without touching anything.
                if (projectCount == 1)
                    selectedItem = onlyProject;
            }
        }

        if (selectedItem == EntityId.Invalid)
            return;

        ctx.Logger.Debug(
            "Research",
            $"Cancel requested for SelectedResearchQueueItemId={uiState.SelectedResearchQueueItemId} payloadId={selectedIdFromPayload?.ToString() ?? "<none>"}");

        // The selected id may be a grid row id rather than the project entity, so it is resolved
        // before lookup. Invalid here means nothing to cancel.
        EntityId resolvedProjectId = ResearchPayloadReader.ResolveResearchProjectEntityId(world, selectedItem);
        IEntityRef? projectEntity = resolvedProjectId != EntityId.Invalid
            ? world.GetEntity(resolvedProjectId)
            : null;

        // The refund happens before the component is removed because the lab count is read from
        // it; removing first would lose the labs. Negative LabCount is floored to 0 so a corrupt
        // value can never drain the colony's pool.
        if (projectEntity != null && projectEntity.Has<ResearchProjectAssignment>())
        {
            ref var project = ref projectEntity.Get<ResearchProjectAssignment>();
            ctx.Logger.Debug(
                "Research",
                $"Cancel targeting entity={projectEntity.Id} tech='{project.TechnologyId}' labs={project.LabCount} active={project.IsActive} colony={project.ColonyId}");
            IEntityRef? colonyEntity = world.GetEntity(project.ColonyId);
            if (colonyEntity != null && colonyEntity.Has<ColonyResearchComponent>())
                colonyEntity.Get<ColonyResearchComponent>().AvailableLabs += Math.Max(0, project.LabCount);
        }

        if (projectEntity != null && projectEntity.Has<ResearchProjectAssignment>())
            projectEntity.Remove<ResearchProjectAssignment>();

        // 4X: queued/active projects are standalone entities — destroy them outright.
        if (projectEntity != null)
        {
            // Destroying the whole entity, not just removing the component, is what takes the
            // project out of the queue.
            world.DestroyEntity(projectEntity.Id);
        }
        else if (resolvedProjectId != EntityId.Invalid)
        {
            // The resolved id did not yield an entity; still destroy by that id.
            world.DestroyEntity(resolvedProjectId);
        }
        else
        {
            // Benign no-op: the selected id no longer resolves to a project (e.g. already
            // cancelled), e.g. a stale Cancel on a row whose project was just destroyed.
            uiState.SelectedResearchQueueItemId = EntityId.Invalid;
            uiState.ResearchQueueItemSelected = false;
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        // Counting runs after the destroy, so the logged number excludes the cancelled project.
        int remainingActive = 0;
        world.ForEach<ResearchProjectAssignment>((_, ref proj) =>
        {
            if (proj.IsActive)
                remainingActive++;
        });
        ctx.Logger.Debug("Research", $"Cancel completed. Remaining active research projects={remainingActive}");

        // Clearing the selection after a successful cancel keeps Pause/Assign/Lab actions from
        // targeting a destroyed id.
        uiState.SelectedResearchQueueItemId = EntityId.Invalid;
        uiState.ResearchQueueItemSelected = false;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Toggles the selected project's paused flag. Pause preserves the project's lab allocation
    /// and scientist so it can be resumed exactly where it left off.
    /// </summary>
    internal static void PauseProject(IFeatureContext featureContext, CommandContext ctx)
    {
        IWorld world = featureContext.World;
        EntityId uiEntityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        IEntityRef? uiEntity = world.GetEntity(uiEntityId);
        if (uiEntity == null)
            return;

        ref ColonyManagementUiStateComponent uiState = ref uiEntity.Get<ColonyManagementUiStateComponent>();
        // Pause uses the tree selection only, unlike the lab actions it does not read a payload,
        // and the id is used without resolving.
        if (uiState.SelectedResearchQueueItemId == EntityId.Invalid)
            return;

        IEntityRef? projectEntity = world.GetEntity(uiState.SelectedResearchQueueItemId);
        if (projectEntity != null && projectEntity.Has<ResearchProjectAssignment>())
        {
            ref var project = ref projectEntity.Get<ResearchProjectAssignment>();
            // Only the flag flips; LabCount and AssignedScientist are untouched, so the colony's
            // AvailableLabs is not changed by pausing.
            project.IsPaused = !project.IsPaused;
        }

        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Assigns the currently selected available scientist to the selected project, replacing any
    /// previously-assigned scientist. Folds away labs that exceed the new scientist's limit and
    /// recalculates the project's annual RP using the new combined scientist + lab inputs.
    /// </summary>
    internal static void AssignNewScientist(IFeatureContext featureContext, CommandContext ctx)
    {
        IWorld world = featureContext.World;
        EntityId uiEntityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        IEntityRef? uiEntity = world.GetEntity(uiEntityId);
        if (uiEntity == null)
            return;

        ref ColonyManagementUiStateComponent uiState = ref uiEntity.Get<ColonyManagementUiStateComponent>();
        if (uiState.SelectedResearchQueueItemId == EntityId.Invalid)
            return;
        if (uiState.SelectedAvailableScientistId == EntityId.Invalid)
            return;

        IEntityRef? projectEntity = world.GetEntity(uiState.SelectedResearchQueueItemId);
        if (projectEntity == null || !projectEntity.Has<ResearchProjectAssignment>())
            return;

        ref var target = ref projectEntity.Get<ResearchProjectAssignment>();
        // The scientist is set before clamping because the clamp reads the new scientist's lab
        // limit from the project.
        target.AssignedScientist = uiState.SelectedAvailableScientistId;
        // The clamp returns how many labs were dropped; those go back to the colony so the total
        // of assigned plus available labs is preserved. Example: 5 labs, new limit 3, refund 2.
        int refund = ResearchLabAssignmentService.ClampProjectLabsToScientistLimit(world, ref target);
        ResearchLabAssignmentService.RefundLabsToColony(world, target.ColonyId, refund);
        // RP is recomputed last so it sees both the new scientist and the clamped lab count.
        ResearchLabAssignmentService.RecalculateAnnualRp(world, featureContext.Registry, ref target);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Increments the project's lab count by one if the colony has labs available and the
    /// scientist-attached limit is not exceeded. Recomputes annual RP after the change.
    /// </summary>
    internal static void AddLab(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        IWorld world = featureContext.World;
        EntityId uiEntityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        IEntityRef? uiEntity = world.GetEntity(uiEntityId);
        if (uiEntity == null)
            return;

        ref ColonyManagementUiStateComponent uiState = ref uiEntity.Get<ColonyManagementUiStateComponent>();
        EntityId? selectedIdFromPayload = ResearchPayloadReader.TryParseSelectedEntityIdFromDataGridPayload(payload);
        EntityId selectedItem = selectedIdFromPayload ?? uiState.SelectedResearchQueueItemId;
        if (selectedItem == EntityId.Invalid)
            return;

        EntityId resolvedProjectId = ResearchPayloadReader.ResolveResearchProjectEntityId(world, selectedItem);
        if (resolvedProjectId == EntityId.Invalid)
            return;

        IEntityRef? projectEntity = world.GetEntity(resolvedProjectId);
        if (projectEntity == null || !projectEntity.Has<ResearchProjectAssignment>())
            return;

        ref var project = ref projectEntity.Get<ResearchProjectAssignment>();
        IEntityRef? colonyEntity = world.GetEntity(project.ColonyId);
        if (colonyEntity == null || !colonyEntity.Has<ColonyResearchComponent>())
            return;

        ref var colony = ref colonyEntity.Get<ColonyResearchComponent>();
        // Both checks must pass before mutating; a lab is only moved when the colony has one spare
        // and the scientist's limit allows it. Example: limit 3, LabCount 3 means no change.
        if (colony.AvailableLabs <= 0)
            return;

        int maxLabs = ResearchLabAssignmentService.GetScientistMaxLabs(world, project.AssignedScientist);
        if (project.LabCount >= maxLabs)
            return;

        // LabCount and AvailableLabs change together so labs are neither created nor lost.
        project.LabCount++;
        colony.AvailableLabs--;
        ResearchLabAssignmentService.RecalculateAnnualRp(world, featureContext.Registry, ref project);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Decrements the project's lab count by one and returns the lab to the colony's available
    /// pool. Recomputes annual RP after the change.
    /// </summary>
    internal static void RemoveLab(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        IWorld world = featureContext.World;
        EntityId uiEntityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        IEntityRef? uiEntity = world.GetEntity(uiEntityId);
        if (uiEntity == null)
            return;

        ref ColonyManagementUiStateComponent uiState = ref uiEntity.Get<ColonyManagementUiStateComponent>();
        EntityId? selectedIdFromPayload = ResearchPayloadReader.TryParseSelectedEntityIdFromDataGridPayload(payload);
        EntityId selectedItem = selectedIdFromPayload ?? uiState.SelectedResearchQueueItemId;
        if (selectedItem == EntityId.Invalid)
            return;

        EntityId resolvedProjectId = ResearchPayloadReader.ResolveResearchProjectEntityId(world, selectedItem);
        if (resolvedProjectId == EntityId.Invalid)
            return;

        IEntityRef? projectEntity = world.GetEntity(resolvedProjectId);
        if (projectEntity == null || !projectEntity.Has<ResearchProjectAssignment>())
            return;

        ref var project = ref projectEntity.Get<ResearchProjectAssignment>();
        // A zero lab count stops here, so LabCount never goes negative and no lab is returned that
        // was never taken.
        if (project.LabCount <= 0)
            return;

        IEntityRef? colonyEntity = world.GetEntity(project.ColonyId);
        // Without the colony's research component the lab is not removed at all, because there
        // would be nowhere to return it.
        if (colonyEntity != null && colonyEntity.Has<ColonyResearchComponent>())
        {
            ref var colony = ref colonyEntity.Get<ColonyResearchComponent>();
            project.LabCount--;
            colony.AvailableLabs++;
            ResearchLabAssignmentService.RecalculateAnnualRp(world, featureContext.Registry, ref project);
        }

        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// 4X-style "tech double-click": applies the chosen tech to the UI state, then either
    /// enqueues (if the currently-selected scientist is busy) or starts a fresh project.
    /// </summary>
    internal static void TechDoubleClick(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        // The tech selection is written into UI state first because AddToQueue and CreateProject
        // read the chosen tech from that state.
        ApplyTechContextMenuSelection(featureContext.World, payload);

        IWorld world = featureContext.World;
        EntityId uiEntityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        IEntityRef? uiEntity = world.GetEntity(uiEntityId);
        if (uiEntity == null)
            return;

        ref ColonyManagementUiStateComponent uiState = ref uiEntity.Get<ColonyManagementUiStateComponent>();
        bool scientistHasActiveProject = false;
        // Without a selected scientist the check stays false and a new project is created.
        if (uiState.AvailableScientistSelected && uiState.SelectedAvailableScientistId != EntityId.Invalid)
        {
            EntityId captureScientistId = uiState.SelectedAvailableScientistId;
            world.ForEach<ResearchProjectAssignment>((_, ref rpa) =>
            {
                if (!scientistHasActiveProject
                    && rpa.IsActive
                    && rpa.AssignedScientist.Id == captureScientistId.Id)
                {
                    scientistHasActiveProject = true;
                }
            });
        }

        // A busy scientist gets the tech queued behind their active project instead of a second
        // active project.
        if (scientistHasActiveProject)
            ResearchQueueWorkflow.AddToQueue(featureContext, ctx);
        else
            ResearchProjectFactory.CreateProject(featureContext, ctx);
    }

    /// <summary>
    /// Applies a context-menu selection on the research project DataGrid to UI state.
    /// Thin wrapper around
    /// <see cref="ResearchUiStateMutations.ApplyContextMenuProjectSelection"/> that supplies the
    /// entity-id resolver.
    /// </summary>
    internal static void ApplyContextMenuProjectSelection(IFeatureContext featureContext, object payload)
    {
        IWorld world = featureContext.World;
        EntityId uiEntityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        IEntityRef? uiEntity = world.GetEntity(uiEntityId);
        if (uiEntity == null)
            return;

        ref ColonyManagementUiStateComponent uiSt = ref uiEntity.Get<ColonyManagementUiStateComponent>();
        // The resolver is passed in so a grid row id is mapped to the project entity the same way
        // the cancel and lab actions do.
        ResearchUiStateMutations.ApplyContextMenuProjectSelection(
            world,
            ref uiSt,
            payload,
            ResearchPayloadReader.ResolveResearchProjectEntityId);
    }

    /// <summary>
    /// Applies a context-menu selection on the Science Progress tech list to UI state.
    /// Thin wrapper around <see cref="ResearchUiStateMutations.ApplyTechSelection"/> for callers
    /// that already have the world (e.g. <see cref="TechDoubleClick"/>).
    /// </summary>
    internal static void ApplyTechContextMenuSelection(IWorld world, object payload)
    {
        EntityId uiEntityId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        IEntityRef? uiEntity = world.GetEntity(uiEntityId);
        if (uiEntity == null)
            return;

        ref ColonyManagementUiStateComponent uiSt = ref uiEntity.Get<ColonyManagementUiStateComponent>();
        ResearchUiStateMutations.ApplyTechSelection(ref uiSt, payload);
    }
}

/*
 * Handles research-queue commands from the colony management UI. Each command reads the shared
 * ColonyManagementUiStateComponent found through ColonyManagementUiStateAccessor, changes
 * ResearchProjectAssignment entities, and, except for RemoveQueuedProject, ends by refreshing the
 * caller's session. AddToQueue creates an inactive project numbered after its scientist's existing
 * deferred items. The two reorder commands move one deferred item of the selected colony and
 * rewrite QueueIndex to 1..n, and the remove commands destroy one project and renumber the
 * scientist's remaining deferred items. Bad input ends a command early with no error, and only the
 * duplicate-technology case in AddToQueue logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.Research.Systems;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.Research;

internal static class ResearchQueueWorkflow {
    #region Public Methods
    /// <summary>
    /// Queues the selected available technology behind an active project. The scope project is the
    /// selected queue item if it is active; otherwise it is the first active project of the
    /// selected colony. The new entity copies that project's lab count and colony, and its
    /// scientist unless one is selected.
    /// </summary>
    internal static void AddToQueue(IFeatureContext featureContext, CommandContext ctx) {
        IWorld world = featureContext.World;
        IGameRegistry reg = featureContext.Registry;
        EntityId uiId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        IEntityRef? uiRef = world.GetEntity(uiId);
        if (uiRef is null) return;

        ref var state = ref uiRef.Get<ColonyManagementUiStateComponent>();
        if (state.SelectedAvailableProjectId == EntityId.Invalid) {
            return;
        }

        // The selected queue item may not be a project entity, so it is resolved first; Invalid
        // means nothing usable was selected.
        var activeProjectId = ResearchPayloadReader.ResolveResearchProjectEntityId(world, state.SelectedResearchQueueItemId);
        var normalizedColonyId = state.SelectedColonyId == EntityId.Invalid
            ? EntityId.Invalid
            : new EntityId(state.SelectedColonyId.Id);
        IEntityRef? activeProjectRef = activeProjectId == EntityId.Invalid ? null : world.GetEntity(activeProjectId);
        // A resolved entity that is missing the assignment or is not active is dropped here, so
        // the colony-wide search below runs in its place.
        if (activeProjectRef is not null
            && activeProjectRef.Has<ResearchProjectAssignment>()
            && activeProjectRef.Get<ResearchProjectAssignment>().IsActive) {
            // Keep the selected active project as the add-to-queue preview scope.
        } else {
            activeProjectId = EntityId.Invalid;
            activeProjectRef = null;
        }

        if (activeProjectId == EntityId.Invalid) {
            if (normalizedColonyId == EntityId.Invalid) {
                return;
            }

            // ForEach visits every assignment, but the guard above stops the search at the first
            // active match. If several projects are active for one colony, the enumeration order
            // decides which one is used.
            world.ForEach<ResearchProjectAssignment>((EntityId id, ref ResearchProjectAssignment project) => {
                if (activeProjectId != EntityId.Invalid) {
                    return;
                }

                if (!project.IsActive) {
                    return;
                }

                // Use colony as selection scope: one active project per colony.
                if (ResearchPayloadReader.ColonyIdsMatch(project.ColonyId, normalizedColonyId)) {
                    activeProjectId = id;
                }
            });

            activeProjectRef = activeProjectId == EntityId.Invalid ? null : world.GetEntity(activeProjectId);
        }

        // This is reached with no active project when neither the selected item nor the colony
        // search found one.
        if (activeProjectRef is null || !activeProjectRef.Has<ResearchProjectAssignment>()) return;

        ref var activeProject = ref activeProjectRef.Get<ResearchProjectAssignment>();
        if (!activeProject.IsActive) {
            return;
        }

        // The selected available id carries a technology handle, not an entity, so its Id is cast
        // to int for the registry lookups.
        int techId = (int)state.SelectedAvailableProjectId.Id;

        // Retrieve tech data from Registry
        string? techIdString = TechnologyRegistry.GetTechId(reg, techId);
        if (string.IsNullOrEmpty(techIdString)) {
            return;
        }

        var colonyId = new EntityId(activeProject.ColonyId.Id);
        // The duplicate check is per colony, so one technology can't be queued twice for the same
        // colony, even for different scientists.
        if (ResearchLabAssignmentService.ColonyAlreadyHasTechnologyAssigned(world, colonyId, techIdString)) {
            ctx.Logger.Debug("Research", $"AddToQueue aborted: technology '{techIdString}' is already assigned for colony {colonyId}.");
            return;
        }

        int totalRP = TechnologyRegistry.GetTechDevelopCost(reg, techId);
        int fieldHandle = TechnologyRegistry.GetTechFieldHandle(reg, techId);
        string fieldIdString = ResearchRegistry.GetFieldId(reg, fieldHandle);

        // An explicitly selected scientist overrides the scope project's scientist, and the
        // deferred numbering below follows that choice.
        var assignedScientist = state.SelectedAvailableScientistId != EntityId.Invalid
            ? state.SelectedAvailableScientistId
            : activeProject.AssignedScientist;

        var deferredItems = ResearchUiController.GetDeferredResearchItemsForScientist(world, assignedScientist);
        // The new item goes after the scientist's highest deferred index. For example, indices 1,
        // 2 and 4 give 5, and no deferred items give 1. Gaps are not closed here.
        int nextDeferredQueueIndex = deferredItems.Count > 0
            ? deferredItems.Max(p => p.Project.QueueIndex) + 1
            : 1;

        // From here on the colony comes from the active project, not from the UI selection, so the
        // colony search result is what gets stored.
        normalizedColonyId = colonyId;

        var newProject = new ResearchProjectAssignment {
            TechnologyId = techIdString,
            Field = fieldIdString,
            ProgressRP = 0,
            TotalCostRP = totalRP,
            AnnualRP = 0,
            LabCount = activeProject.LabCount,
            AssignedScientist = assignedScientist,
            ColonyId = normalizedColonyId,
            RaceId = ResearchInstantResearchService.ResolveColonyRaceId(world, normalizedColonyId),
            GameId = 0,
            IsPaused = false,
            IsActive = false,
            AssignNew = false,
            QueueIndex = nextDeferredQueueIndex
        };
        // AnnualRP is filled in only after every other field is set, because the calculation reads
        // the assignment it is given.
        newProject.AnnualRP = ResearchCalculationSystem.CalculateAnnualRP(world, reg, in newProject);

        // The entity gets its component in a single Set, after the assignment is complete.
        var newEntity = world.CreateEntity();
        newEntity.Set(newProject);

        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Moves one deferred item using positions in the combined list shown to the user. Those
    /// positions are 1-based, and the deferred items follow the colony's queue items.
    /// </summary>
    internal static void ReorderQueue(IFeatureContext featureContext, CommandContext ctx, object? payload) {
        IWorld world = featureContext.World;
        EntityId uiId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        IEntityRef? uiRef = world.GetEntity(uiId);
        if (uiRef is null) return;
        ref var state = ref uiRef.Get<ColonyManagementUiStateComponent>();

        // The payload must be a JSON object with numeric sourceIndex and targetIndex; anything
        // else is ignored.
        if (payload is not JsonElement json || json.ValueKind != JsonValueKind.Object) {
            return;
        }

        if (!json.TryGetProperty("sourceIndex", out JsonElement sourceIndexEl) || sourceIndexEl.ValueKind != JsonValueKind.Number) {
            return;
        }

        if (!json.TryGetProperty("targetIndex", out JsonElement targetIndexEl) || targetIndexEl.ValueKind != JsonValueKind.Number) {
            return;
        }

        int sourceIndex = sourceIndexEl.GetInt32();
        int targetIndex = targetIndexEl.GetInt32();

        if (state.SelectedColonyId == EntityId.Invalid) {
            return;
        }

        List<(EntityId Id, ResearchProjectAssignment Project)> deferredItems = ResearchUiController.GetDeferredResearchItemsForColony(world, state.SelectedColonyId);
        if (deferredItems.Count == 0) {
            return;
        }

        int activeQueueCount = ResearchUiController.GetResearchQueueItemsForColony(world, state.SelectedColonyId).Count;
        // For example, with 2 queue items the deferred items start at position 3, so sourceIndex 4
        // maps to list index 1. Positions that fall on queue items give negative list indices and
        // are rejected.
        int deferredStartQueueIndex = activeQueueCount + 1;

        int sourceListIndex = sourceIndex - deferredStartQueueIndex;
        int targetListIndex = targetIndex - deferredStartQueueIndex;
        if (sourceListIndex < 0 || sourceListIndex >= deferredItems.Count) {
            return;
        }
        if (targetListIndex < 0 || targetListIndex >= deferredItems.Count) {
            return;
        }

        // The target index applies to the list after removal. For example, [A, B, C] with source 0
        // and target 2 becomes [B, C, A].
        var moved = deferredItems[sourceListIndex];
        deferredItems.RemoveAt(sourceListIndex);
        deferredItems.Insert(targetListIndex, moved);

        // The tuples hold copies of the assignments, so the new 1-based order is written through
        // each entity's ref. Entities that have disappeared are skipped, and their numbers stay
        // unused.
        for (int i = 0; i < deferredItems.Count; i++) {
            IEntityRef? projectRef = world.GetEntity(deferredItems[i].Id);
            if (projectRef is not null && projectRef.Has<ResearchProjectAssignment>()) {
                projectRef.Get<ResearchProjectAssignment>().QueueIndex = i + 1;
            }
        }

        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Same move as ReorderQueue, but sourceIndex and targetIndex are already zero-based indices
    /// into the colony's deferred list, with no offset for queue items.
    /// </summary>
    internal static void ReorderDeferredQueue(IFeatureContext featureContext, CommandContext ctx, object? payload) {
        IWorld world = featureContext.World;
        EntityId uiId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        IEntityRef? uiRef = world.GetEntity(uiId);
        if (uiRef is null) return;
        ref var state = ref uiRef.Get<ColonyManagementUiStateComponent>();

        if (payload is not JsonElement json || json.ValueKind != JsonValueKind.Object) {
            return;
        }

        if (!json.TryGetProperty("sourceIndex", out JsonElement sourceIndexEl) || sourceIndexEl.ValueKind != JsonValueKind.Number) {
            return;
        }

        if (!json.TryGetProperty("targetIndex", out JsonElement targetIndexEl) || targetIndexEl.ValueKind != JsonValueKind.Number) {
            return;
        }

        int sourceIndex = sourceIndexEl.GetInt32();
        int targetIndex = targetIndexEl.GetInt32();

        if (state.SelectedColonyId == EntityId.Invalid) {
            return;
        }

        List<(EntityId Id, ResearchProjectAssignment Project)> deferredItems = ResearchUiController.GetDeferredResearchItemsForColony(world, state.SelectedColonyId);
        // An empty list fails these bounds checks, so no separate Count check is needed.
        if (sourceIndex < 0 || sourceIndex >= deferredItems.Count) {
            return;
        }
        if (targetIndex < 0 || targetIndex >= deferredItems.Count) {
            return;
        }

        var moved = deferredItems[sourceIndex];
        deferredItems.RemoveAt(sourceIndex);
        deferredItems.Insert(targetIndex, moved);

        for (int i = 0; i < deferredItems.Count; i++) {
            IEntityRef? projectRef = world.GetEntity(deferredItems[i].Id);
            if (projectRef is not null && projectRef.Has<ResearchProjectAssignment>()) {
                projectRef.Get<ResearchProjectAssignment>().QueueIndex = i + 1;
            }
        }

        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    internal static void RemoveFromQueue(IFeatureContext featureContext, CommandContext ctx) {
        IWorld world = featureContext.World;
        EntityId uiId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        IEntityRef? uiRef = world.GetEntity(uiId);
        if (uiRef is null) return;
        ref var state = ref uiRef.Get<ColonyManagementUiStateComponent>();

        if (state.SelectedResearchDeferredItemId == EntityId.Invalid) return;

        // The scientist is read before DestroyEntity, because the assignment can't be read after
        // the entity is gone.
        IEntityRef? projectRef = world.GetEntity(state.SelectedResearchDeferredItemId);
        EntityId assignedScientist = EntityId.Invalid;
        if (projectRef is not null && projectRef.Has<ResearchProjectAssignment>()) {
            assignedScientist = projectRef.Get<ResearchProjectAssignment>().AssignedScientist;
        }

        world.DestroyEntity(state.SelectedResearchDeferredItemId);
        // The selection is cleared so that later commands don't act on the destroyed id.
        state.SelectedResearchDeferredItemId = EntityId.Invalid;
        state.ResearchDeferredItemSelected = false;

        // The remaining deferred items of the same scientist are renumbered 1..n, which closes the
        // gap left by the removed item.
        if (assignedScientist != EntityId.Invalid) {
            List<(EntityId Id, ResearchProjectAssignment Project)> deferredItems = ResearchUiController.GetDeferredResearchItemsForScientist(world, assignedScientist);
            for (int i = 0; i < deferredItems.Count; i++) {
                IEntityRef? itemRef = world.GetEntity(deferredItems[i].Id);
                if (itemRef is not null && itemRef.Has<ResearchProjectAssignment>()) {
                    itemRef.Get<ResearchProjectAssignment>().QueueIndex = i + 1;
                }
            }
        }

        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Takes the UI state by ref, so clearing the selection changes the caller's component
    /// directly. It does not refresh the session, unlike the command methods above.
    /// </summary>
    internal static void RemoveQueuedProject(IWorld world, ref ColonyManagementUiStateComponent state) {
        var queueItemId = state.SelectedResearchQueueItemId;
        if (queueItemId == EntityId.Invalid) {
            return;
        }

        var projectId = ResearchPayloadReader.ResolveResearchProjectEntityIdStatic(world, queueItemId);
        if (projectId == EntityId.Invalid) {
            return;
        }

        IEntityRef? projectRef = world.GetEntity(projectId);
        var assignedScientist = EntityId.Invalid;
        if (projectRef is not null && projectRef.Has<ResearchProjectAssignment>()) {
            assignedScientist = projectRef.Get<ResearchProjectAssignment>().AssignedScientist;
            projectRef.Remove<ResearchProjectAssignment>();
        }

        // DestroyEntity runs even when the resolved entity had no assignment. The selection is
        // cleared in either case.
        world.DestroyEntity(projectId);
        state.SelectedResearchQueueItemId = EntityId.Invalid;
        state.ResearchQueueItemSelected = false;

        // Without a scientist there is no deferred list to renumber, so the method stops after the
        // removal.
        if (assignedScientist == EntityId.Invalid) {
            return;
        }

        // Only this scientist's deferred items are renumbered to 1..n, while ReorderQueue numbers
        // items per colony.
        List<(EntityId Id, ResearchProjectAssignment Project)> deferredItems = ResearchUiController.GetDeferredResearchItemsForScientist(world, assignedScientist);
        for (int i = 0; i < deferredItems.Count; i++) {
            IEntityRef? itemRef = world.GetEntity(deferredItems[i].Id);
            if (itemRef is not null && itemRef.Has<ResearchProjectAssignment>()) {
                itemRef.Get<ResearchProjectAssignment>().QueueIndex = i + 1;
            }
        }
    }
    #endregion

}

/*
 * Turns colony-management UI commands for ground unit training into changes to a shared UI state
 * component and to training entities. The commands cover choosing templates and tasks, creating,
 * deleting, renaming and reordering training tasks, clearing the queue, and instant builds. Nearly
 * every handler looks up the UI state entity, takes its ColonyManagementUiStateComponent by ref so
 * that writes land on the stored component, and returns silently if that entity or component is
 * missing. Create, cancel, rename and clear-queued are passed to GroundTrainingCommandSupport as
 * JSON payloads. Reordering and instant builds edit entities directly, and most paths end by
 * refreshing the caller's session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.UI;
using Torlavan4X.Core.Features.GroundCombat.Validation;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.GroundCombat.Commands;

/// <summary>
/// Holds no state of its own; everything that must survive between commands lives in pending fields
/// on the UI component, such as PendingGroundTrainingDeleteTaskId written by HandleOpenDelete and
/// read by HandleConfirmDelete, so the open and confirm handlers must agree on which fields they
/// use.
/// </summary>
internal static class GroundTrainingColonyCommandSupport
{
    /// <summary>
    /// Reads the chosen template id from a data-grid payload first, then falls back to a select
    /// value or a plain "value" property, and suggests a fresh formation name whenever the result
    /// is a valid id.
    /// </summary>
    internal static void HandleTemplateSelection(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        // The entity lookup and component check that follow still guard against the returned id
        // not resolving, so this pattern is repeated at the top of every handler.
        var state = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var entityRef = featureContext.World.GetEntity(state);
        if (entityRef is null || !entityRef.Has<ColonyManagementUiStateComponent>())
            return;

        ref var stateComp = ref entityRef.Get<ColonyManagementUiStateComponent>();
        // A null from the grid parser becomes EntityId.Invalid, which is exactly the signal that
        // triggers the select-control fallback below.
        stateComp.SelectedGroundTrainingTemplateId = UiPayloadParser.TryParseSelectedEntityIdFromDataGridPayload(payload) ?? EntityId.Invalid;
        if (stateComp.SelectedGroundTrainingTemplateId == EntityId.Invalid)
        {
            // Select controls may deliver the id as a string, either through the select parser or
            // as a raw "value" property.
            var selectValue = UiPayloadParser.TryParseSelectValue(payload) ?? UiPayloadParser.TryGetStringProperty(payload, "value");
            // Invariant culture keeps parsing independent of server locale; for example "42"
            // yields EntityId(42), while "abc" or a missing value yields EntityId.Invalid.
            stateComp.SelectedGroundTrainingTemplateId = long.TryParse(selectValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var templateIndex)
                ? new EntityId(templateIndex)
                : EntityId.Invalid;
        }

        // On an invalid selection the previous pending name is left as it was instead of being
        // rebuilt.
        if (stateComp.SelectedGroundTrainingTemplateId != EntityId.Invalid)
        {
            stateComp.PendingGroundTrainingFormationName = GroundTrainingSupport.BuildNextFormationName(
                featureContext.World,
                stateComp.SelectedGroundTrainingTemplateId,
                stateComp.GroundTrainingUseRoman);
        }

        // Refresh runs even when the selection ended up invalid, so the client sees the cleared
        // selection.
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Unlike template selection, only the data-grid payload is consulted, and any open delete
    /// confirmation is dropped so it cannot act on a task other than the one now selected.
    /// </summary>
    internal static void HandleTaskSelectionChanged(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var state = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var entityRef = featureContext.World.GetEntity(state);
        if (entityRef is null || !entityRef.Has<ColonyManagementUiStateComponent>())
            return;

        ref var stateComp = ref entityRef.Get<ColonyManagementUiStateComponent>();
        stateComp.SelectedGroundTrainingTaskId = UiPayloadParser.TryParseSelectedEntityIdFromDataGridPayload(payload) ?? EntityId.Invalid;
        // The boolean flag is derived from the id so that the two never disagree.
        stateComp.GroundTrainingTaskSelected = stateComp.SelectedGroundTrainingTaskId != EntityId.Invalid;
        // Without this reset, a confirmation opened for the previous task could still cancel that
        // task after the user moved on.
        stateComp.GroundTrainingDeleteConfirmVisible = false;
        stateComp.PendingGroundTrainingDeleteTaskId = EntityId.Invalid;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Needs both a colony and a template. It checks the colony with GroundTrainingValidation and
    /// shows a warning modal on failure. Otherwise it sends the pending percentage and name to
    /// GroundTrainingCommandSupport.HandleCreate and then rebuilds the suggested name.
    /// </summary>
    internal static void HandleCreate(IFeatureContext featureContext, CommandContext ctx)
    {
        var state = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var entityRef = featureContext.World.GetEntity(state);
        if (entityRef is null || !entityRef.Has<ColonyManagementUiStateComponent>())
            return;

        ref var stateComp = ref entityRef.Get<ColonyManagementUiStateComponent>();
        // A missing selection just refreshes, with no warning modal.
        if (stateComp.SelectedColonyId == EntityId.Invalid || stateComp.SelectedGroundTrainingTemplateId == EntityId.Invalid)
        {
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        var colonyRef = featureContext.World.GetEntity(stateComp.SelectedColonyId);
        var warnResult = GroundTrainingValidation.ValidateColonyForTraining(colonyRef);
        if (!warnResult.IsValid)
        {
            // The modal stays open until HandleDismissWarn clears both fields, and no create
            // payload is sent on this path.
            stateComp.GroundTrainingWarnModalVisible = true;
            stateComp.GroundTrainingWarnMessage = warnResult.FailureReason;
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        // The anonymous type's property names form the payload that
        // GroundTrainingCommandSupport.HandleCreate receives; ids are sent as their raw Id values
        // and the name is turned into a plain string.
        var payload = JsonSerializer.SerializeToElement(new
        {
            populationId = stateComp.SelectedColonyId.Id,
            templateEntityId = stateComp.SelectedGroundTrainingTemplateId.Id,
            taskPercentage = stateComp.PendingGroundTrainingTaskPercentage,
            formationName = stateComp.PendingGroundTrainingFormationName.ToString()
        });

        GroundTrainingCommandSupport.HandleCreate(featureContext, ctx, payload);

        // The suggestion is rebuilt after the create call, so it reflects the world as that call
        // left it.
        if (stateComp.SelectedGroundTrainingTemplateId != EntityId.Invalid)
        {
            stateComp.PendingGroundTrainingFormationName = GroundTrainingSupport.BuildNextFormationName(
                featureContext.World,
                stateComp.SelectedGroundTrainingTemplateId,
                stateComp.GroundTrainingUseRoman);
        }

        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Queued tasks are cancelled straight away, while a non-queued task (the active one) only
    /// opens a confirmation that HandleConfirmDelete later acts on. A selection whose task entity
    /// no longer exists is cleared instead.
    /// </summary>
    internal static void HandleDelete(IFeatureContext featureContext, CommandContext ctx)
    {
        var state = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var entityRef = featureContext.World.GetEntity(state);
        if (entityRef is null || !entityRef.Has<ColonyManagementUiStateComponent>())
            return;

        ref var stateComp = ref entityRef.Get<ColonyManagementUiStateComponent>();
        if (stateComp.SelectedGroundTrainingTaskId == EntityId.Invalid)
        {
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        var taskRef = featureContext.World.GetEntity(stateComp.SelectedGroundTrainingTaskId);
        // The selected id can outlive its task entity, so the stale selection is dropped instead
        // of sending a cancel for it.
        if (taskRef is null || !taskRef.Has<GroundTrainingTask>())
        {
            stateComp.SelectedGroundTrainingTaskId = EntityId.Invalid;
            stateComp.GroundTrainingTaskSelected = false;
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        ref var task = ref taskRef.Get<GroundTrainingTask>();
        // Non-queued means active here; the id is parked in PendingGroundTrainingDeleteTaskId and
        // nothing is cancelled until confirmation.
        if (!task.Queued)
        {
            stateComp.PendingGroundTrainingDeleteTaskId = stateComp.SelectedGroundTrainingTaskId;
            stateComp.GroundTrainingDeleteConfirmVisible = true;
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        // The payload carries only the task's raw id under taskEntityId, the key HandleCancel
        // receives.
        var payload = JsonSerializer.SerializeToElement(new
        {
            taskEntityId = stateComp.SelectedGroundTrainingTaskId.Id
        });

        GroundTrainingCommandSupport.HandleCancel(featureContext, ctx, payload);
        // Selection is cleared after cancelling so that later commands do not target the cancelled
        // task.
        stateComp.SelectedGroundTrainingTaskId = EntityId.Invalid;
        stateComp.GroundTrainingTaskSelected = false;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Cancels the parked task if there is one, then resets selection and every delete-dialog field
    /// in all cases, so confirming with no pending id simply closes the dialog.
    /// </summary>
    internal static void HandleConfirmDelete(IFeatureContext featureContext, CommandContext ctx)
    {
        var state = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var entityRef = featureContext.World.GetEntity(state);
        if (entityRef is null || !entityRef.Has<ColonyManagementUiStateComponent>())
            return;

        ref var stateComp = ref entityRef.Get<ColonyManagementUiStateComponent>();
        if (stateComp.PendingGroundTrainingDeleteTaskId != EntityId.Invalid)
        {
            var payload = JsonSerializer.SerializeToElement(new
            {
                taskEntityId = stateComp.PendingGroundTrainingDeleteTaskId.Id
            });

            GroundTrainingCommandSupport.HandleCancel(featureContext, ctx, payload);
        }

        // These resets run whether or not a cancel was sent.
        stateComp.SelectedGroundTrainingTaskId = EntityId.Invalid;
        stateComp.GroundTrainingTaskSelected = false;
        stateComp.GroundTrainingDeleteConfirmVisible = false;
        stateComp.PendingGroundTrainingDeleteTaskId = EntityId.Invalid;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Unlike HandleDelete, this always asks for confirmation, whether or not the task is queued,
    /// and does not check that the task entity still exists.
    /// </summary>
    internal static void HandleOpenDelete(IFeatureContext featureContext, CommandContext ctx)
    {
        var state = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var entityRef = featureContext.World.GetEntity(state);
        if (entityRef is null || !entityRef.Has<ColonyManagementUiStateComponent>())
            return;

        ref var stateComp = ref entityRef.Get<ColonyManagementUiStateComponent>();
        if (stateComp.SelectedGroundTrainingTaskId == EntityId.Invalid)
        {
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        stateComp.PendingGroundTrainingDeleteTaskId = stateComp.SelectedGroundTrainingTaskId;
        stateComp.GroundTrainingDeleteConfirmVisible = true;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Only closes the dialog and forgets the parked id; the task selection itself is kept.
    /// </summary>
    internal static void HandleCancelDelete(IFeatureContext featureContext, CommandContext ctx)
    {
        var state = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var entityRef = featureContext.World.GetEntity(state);
        if (entityRef is null || !entityRef.Has<ColonyManagementUiStateComponent>())
            return;

        ref var stateComp = ref entityRef.Get<ColonyManagementUiStateComponent>();
        stateComp.GroundTrainingDeleteConfirmVisible = false;
        stateComp.PendingGroundTrainingDeleteTaskId = EntityId.Invalid;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Opens the rename modal in task mode, pre-filled with the task's current FormationName. A
    /// selection whose task entity is gone is cleared, just as in HandleDelete.
    /// </summary>
    internal static void HandleOpenRename(IFeatureContext featureContext, CommandContext ctx)
    {
        var state = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var entityRef = featureContext.World.GetEntity(state);
        if (entityRef is null || !entityRef.Has<ColonyManagementUiStateComponent>())
            return;

        ref var stateComp = ref entityRef.Get<ColonyManagementUiStateComponent>();
        if (stateComp.SelectedGroundTrainingTaskId == EntityId.Invalid)
        {
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        var taskRef = featureContext.World.GetEntity(stateComp.SelectedGroundTrainingTaskId);
        if (taskRef is null || !taskRef.Has<GroundTrainingTask>())
        {
            stateComp.SelectedGroundTrainingTaskId = EntityId.Invalid;
            stateComp.GroundTrainingTaskSelected = false;
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        stateComp.GroundTrainingRenameModalVisible = true;
        // HandleConfirmRename branches on this flag, so it must be false for the task id below to
        // be used.
        stateComp.GroundTrainingRenameTemplateMode = false;
        stateComp.PendingGroundTrainingRenameTaskId = stateComp.SelectedGroundTrainingTaskId;
        stateComp.PendingGroundTrainingRenameTemplateId = EntityId.Invalid;
        // Pre-filling means confirming without typing keeps the current name, after trimming.
        stateComp.PendingGroundTrainingRenameName = taskRef.Get<GroundTrainingTask>().FormationName;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Opens the rename modal in template mode, pre-filled from the template's MetadataComponent,
    /// which is also where HandleConfirmRename writes the new name.
    /// </summary>
    internal static void HandleOpenRenameTemplate(IFeatureContext featureContext, CommandContext ctx)
    {
        var state = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var entityRef = featureContext.World.GetEntity(state);
        if (entityRef is null || !entityRef.Has<ColonyManagementUiStateComponent>())
            return;

        ref var stateComp = ref entityRef.Get<ColonyManagementUiStateComponent>();
        if (stateComp.SelectedGroundTrainingTemplateId == EntityId.Invalid)
        {
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        var templateRef = featureContext.World.GetEntity(stateComp.SelectedGroundTrainingTemplateId);
        // Unlike the task variant, a missing template leaves the template selection untouched and
        // only refreshes.
        if (templateRef is null || !templateRef.Has<MetadataComponent>())
        {
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        stateComp.GroundTrainingRenameModalVisible = true;
        stateComp.GroundTrainingRenameTemplateMode = true;
        stateComp.PendingGroundTrainingRenameTaskId = EntityId.Invalid;
        stateComp.PendingGroundTrainingRenameTemplateId = stateComp.SelectedGroundTrainingTemplateId;
        stateComp.PendingGroundTrainingRenameName = templateRef.Get<MetadataComponent>().Name.ToString();
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Stores every edit of the rename box untrimmed; trimming and blank checks happen only on
    /// confirm.
    /// </summary>
    internal static void HandleSetRenameName(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var state = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var entityRef = featureContext.World.GetEntity(state);
        if (entityRef is null || !entityRef.Has<ColonyManagementUiStateComponent>())
            return;

        ref var stateComp = ref entityRef.Get<ColonyManagementUiStateComponent>();
        // An unparseable payload yields null, and the cast turns the stored name into a string so
        // that the previous value is kept.
        stateComp.PendingGroundTrainingRenameName = UiPayloadParser.TryParseInputValue(payload) ?? (string)stateComp.PendingGroundTrainingRenameName;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Trims the pending name and rejects a blank result; for example "  Alpha  " becomes "Alpha",
    /// while "   " leaves the modal open. Template mode writes the name directly onto the template,
    /// and task mode forwards it to GroundTrainingCommandSupport.HandleRename.
    /// </summary>
    internal static void HandleConfirmRename(IFeatureContext featureContext, CommandContext ctx)
    {
        var state = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var entityRef = featureContext.World.GetEntity(state);
        if (entityRef is null || !entityRef.Has<ColonyManagementUiStateComponent>())
            return;

        ref var stateComp = ref entityRef.Get<ColonyManagementUiStateComponent>();
        var trimmedName = stateComp.PendingGroundTrainingRenameName.ToString().Trim();
        // Returning before the resets below keeps the modal visible, so the user can correct the
        // name.
        if (string.IsNullOrWhiteSpace(trimmedName))
        {
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        if (stateComp.GroundTrainingRenameTemplateMode)
        {
            // A missing template or MetadataComponent skips the write, but the modal is still
            // closed below.
            var templateRef = featureContext.World.GetEntity(stateComp.PendingGroundTrainingRenameTemplateId);
            if (templateRef is not null && templateRef.Has<MetadataComponent>())
                templateRef.Get<MetadataComponent>().Name = trimmedName;
        }
        else
        {
            var taskEntityId = stateComp.PendingGroundTrainingRenameTaskId;
            // In task mode with no task id, the early return leaves the modal open.
            if (taskEntityId == EntityId.Invalid)
            {
                ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
                return;
            }

            GroundTrainingCommandSupport.HandleRename(featureContext, ctx, JsonSerializer.SerializeToElement(new
            {
                taskEntityId = taskEntityId.Id,
                formationName = trimmedName
            }));
        }

        // This reset matches HandleCancelRename, so both exits leave the same clean rename state.
        stateComp.GroundTrainingRenameModalVisible = false;
        stateComp.GroundTrainingRenameTemplateMode = false;
        stateComp.PendingGroundTrainingRenameTaskId = EntityId.Invalid;
        stateComp.PendingGroundTrainingRenameTemplateId = EntityId.Invalid;
        stateComp.PendingGroundTrainingRenameName = string.Empty;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Discards the rename without touching any entity.
    /// </summary>
    internal static void HandleCancelRename(IFeatureContext featureContext, CommandContext ctx)
    {
        var state = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var entityRef = featureContext.World.GetEntity(state);
        if (entityRef is null || !entityRef.Has<ColonyManagementUiStateComponent>())
            return;

        ref var stateComp = ref entityRef.Get<ColonyManagementUiStateComponent>();
        stateComp.GroundTrainingRenameModalVisible = false;
        stateComp.GroundTrainingRenameTemplateMode = false;
        stateComp.PendingGroundTrainingRenameTaskId = EntityId.Invalid;
        stateComp.PendingGroundTrainingRenameTemplateId = EntityId.Invalid;
        stateComp.PendingGroundTrainingRenameName = string.Empty;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    // ── Reorder helpers ───────────────────────────────────────────────────────

    internal static void HandleMove(IFeatureContext featureContext, CommandContext ctx, int delta)
    {
        var state = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var entityRef = featureContext.World.GetEntity(state);
        if (entityRef is null || !entityRef.Has<ColonyManagementUiStateComponent>()) return;

        ref var stateComp = ref entityRef.Get<ColonyManagementUiStateComponent>();
        // HandleMove shifts the selected task by delta positions within the selected colony's task
        // list and needs both a colony and a task.
        var colonyId = stateComp.SelectedColonyId;
        var selectedTaskId = stateComp.SelectedGroundTrainingTaskId;
        if (colonyId == EntityId.Invalid || selectedTaskId == EntityId.Invalid)
        {
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        // The order of this list defines the indexes used here, and ApplyReorder rewrites
        // QueueIndex from it.
        var tasks = GroundTrainingColonyUiController.GetTaskEntries(featureContext.World, colonyId);
        // FindIndex returns -1 when the selected task is not among this colony's entries, and the
        // check below rejects that case.
        var sourceIndex = tasks.FindIndex(entry => entry.TaskId == selectedTaskId);
        // With three tasks and the selection at index 0, a delta of -1 gives -1 and is rejected,
        // while +1 gives 1 and is applied.
        var targetIndex = sourceIndex + delta;
        if (sourceIndex < 0 || targetIndex < 0 || targetIndex >= tasks.Count)
        {
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        // The selection keeps the same task id, so repeated move commands keep moving the same
        // task.
        ApplyReorder(featureContext.World, tasks, sourceIndex, targetIndex);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Reorders by indexes taken from a JSON object payload. A missing property leaves the index at
    /// -1, which is rejected, and equal indexes are treated as a no-op.
    /// </summary>
    internal static void HandleDragReorder(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var state = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var entityRef = featureContext.World.GetEntity(state);
        if (entityRef is null || !entityRef.Has<ColonyManagementUiStateComponent>()) return;

        ref var stateComp = ref entityRef.Get<ColonyManagementUiStateComponent>();
        if (stateComp.SelectedColonyId == EntityId.Invalid)
        {
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        // Only a JsonElement holding an object is accepted; any other payload shape just
        // refreshes.
        if (payload is not JsonElement el || el.ValueKind != JsonValueKind.Object)
        {
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        int sourceIndex = -1, targetIndex = -1;
        // GetInt32 needs a JSON number that fits in an int.
        if (el.TryGetProperty("sourceIndex", out var si))
            sourceIndex = si.GetInt32();
        if (el.TryGetProperty("targetIndex", out var ti))
            targetIndex = ti.GetInt32();

        if (sourceIndex < 0 || targetIndex < 0 || sourceIndex == targetIndex)
        {
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        var tasks = GroundTrainingColonyUiController.GetTaskEntries(featureContext.World, stateComp.SelectedColonyId);
        // Bounds are checked against the current list; with four tasks, a move from 3 to 0 is
        // valid, but a target of 4 is rejected.
        if (sourceIndex >= tasks.Count || targetIndex >= tasks.Count)
        {
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        ApplyReorder(featureContext.World, tasks, sourceIndex, targetIndex);
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Moves one entry and then renumbers the whole list. Position 0 becomes the active task
    /// (Queued false), and every later position is queued with QueueIndex equal to its position.
    /// The live component is fetched by id and edited by ref, so the tuple's Task values are never
    /// written back.
    /// </summary>
    private static void ApplyReorder(
        IWorld world,
        List<(EntityId TaskId, GroundTrainingTask Task)> tasks,
        int sourceIndex,
        int targetIndex)
    {
        // Remove-then-insert means targetIndex is a position in the shortened list; for example
        // [A,B,C,D] moving 0 to 2 gives [B,C,D] and then [B,C,A,D].
        var moving = tasks[sourceIndex];
        tasks.RemoveAt(sourceIndex);
        tasks.Insert(targetIndex, moving);

        for (var i = 0; i < tasks.Count; i++)
        {
            var taskRef = world.GetEntity(tasks[i].TaskId);
            // A vanished entity is skipped but still uses up its position, so QueueIndex values
            // can have a gap, and if position 0 is skipped no task becomes active in this pass.
            if (taskRef is null || !taskRef.Has<GroundTrainingTask>())
                continue;

            ref var task = ref taskRef.Get<GroundTrainingTask>();
            // The old status must be captured before Queued is overwritten, because the percentage
            // rule compares old and new.
            var wasActive = !task.Queued;
            task.Queued = i > 0;
            task.QueueIndex = i;

            // A task demoted from active to queued gets 0 percent, and a queued task promoted to
            // position 0 gets 100. For example, moving active A behind B sets A to 0 and B to 100,
            // and tasks whose status is unchanged keep their percentage.
            if (wasActive && task.Queued)
                task.TaskPercentage = 0f;
            else if (!wasActive && !task.Queued)
                task.TaskPercentage = 100f;
        }
    }

    /// <summary>
    /// Only shows the confirmation; nothing is checked until confirm.
    /// </summary>
    internal static void HandleOpenClearQueue(IFeatureContext featureContext, CommandContext ctx)
    {
        var state = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var entityRef = featureContext.World.GetEntity(state);
        if (entityRef is null || !entityRef.Has<ColonyManagementUiStateComponent>()) return;

        ref var stateComp = ref entityRef.Get<ColonyManagementUiStateComponent>();
        stateComp.GroundTrainingClearQueueConfirmVisible = true;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Asks GroundTrainingCommandSupport.HandleClearQueued to clear the colony's queued tasks,
    /// keyed by populationId. It then closes the dialog and clears the task selection even when no
    /// colony was selected.
    /// </summary>
    internal static void HandleConfirmClearQueue(IFeatureContext featureContext, CommandContext ctx)
    {
        var state = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var entityRef = featureContext.World.GetEntity(state);
        if (entityRef is null || !entityRef.Has<ColonyManagementUiStateComponent>()) return;

        ref var stateComp = ref entityRef.Get<ColonyManagementUiStateComponent>();
        if (stateComp.SelectedColonyId != EntityId.Invalid)
        {
            var payload = JsonSerializer.SerializeToElement(new { populationId = stateComp.SelectedColonyId.Id });
            GroundTrainingCommandSupport.HandleClearQueued(featureContext, ctx, payload);
        }

        // Clearing the selection avoids leaving it on a task the clear may have removed.
        stateComp.GroundTrainingClearQueueConfirmVisible = false;
        stateComp.SelectedGroundTrainingTaskId = EntityId.Invalid;
        stateComp.GroundTrainingTaskSelected = false;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Closes the confirmation without changing any task.
    /// </summary>
    internal static void HandleCancelClearQueue(IFeatureContext featureContext, CommandContext ctx)
    {
        var state = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var entityRef = featureContext.World.GetEntity(state);
        if (entityRef is null || !entityRef.Has<ColonyManagementUiStateComponent>()) return;

        ref var stateComp = ref entityRef.Get<ColonyManagementUiStateComponent>();
        stateComp.GroundTrainingClearQueueConfirmVisible = false;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Sets the percentage that HandleCreate later sends as taskPercentage, clamped to 1 through
    /// 100.
    /// </summary>
    internal static void HandleSetTaskPercentage(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var state = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var entityRef = featureContext.World.GetEntity(state);
        if (entityRef is null || !entityRef.Has<ColonyManagementUiStateComponent>()) return;

        ref var stateComp = ref entityRef.Get<ColonyManagementUiStateComponent>();
        var value = UiPayloadParser.TryParseInputValue(payload);
        // For example "150" becomes 100, "0" and "-5" become 1, and "12.5" fails to parse and
        // leaves the previous value.
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pct))
            stateComp.PendingGroundTrainingTaskPercentage = Math.Clamp(pct, 1, 100);

        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Stores a user-typed formation name; selecting a template, toggling Roman numbering or
    /// creating a task will overwrite it with a fresh suggestion.
    /// </summary>
    internal static void HandleSetFormationName(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var state = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var entityRef = featureContext.World.GetEntity(state);
        if (entityRef is null || !entityRef.Has<ColonyManagementUiStateComponent>()) return;

        ref var stateComp = ref entityRef.Get<ColonyManagementUiStateComponent>();
        stateComp.PendingGroundTrainingFormationName = UiPayloadParser.TryParseInputValue(payload) ?? (string)stateComp.PendingGroundTrainingFormationName;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Flips the numbering style passed to BuildNextFormationName and rebuilds the suggestion at
    /// once, replacing any custom name typed before.
    /// </summary>
    internal static void HandleToggleUseRoman(IFeatureContext featureContext, CommandContext ctx)
    {
        var state = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var entityRef = featureContext.World.GetEntity(state);
        if (entityRef is null || !entityRef.Has<ColonyManagementUiStateComponent>()) return;

        ref var stateComp = ref entityRef.Get<ColonyManagementUiStateComponent>();
        stateComp.GroundTrainingUseRoman = !stateComp.GroundTrainingUseRoman;
        if (stateComp.SelectedGroundTrainingTemplateId != EntityId.Invalid)
        {
            stateComp.PendingGroundTrainingFormationName = GroundTrainingSupport.BuildNextFormationName(
                featureContext.World,
                stateComp.SelectedGroundTrainingTemplateId,
                stateComp.GroundTrainingUseRoman);
        }

        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Only flips the flag on the UI state; no other field or entity is touched here.
    /// </summary>
    internal static void HandleToggleBuildReplacements(IFeatureContext featureContext, CommandContext ctx)
    {
        var state = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var entityRef = featureContext.World.GetEntity(state);
        if (entityRef is null || !entityRef.Has<ColonyManagementUiStateComponent>()) return;

        ref var stateComp = ref entityRef.Get<ColonyManagementUiStateComponent>();
        stateComp.GroundTrainingBuildReplacements = !stateComp.GroundTrainingBuildReplacements;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Creates a finished formation straight from the selected template, paid from the owning
    /// race's GroundCombatInstantBuildPoints instead of going through a training task. Each missing
    /// link in colony, race, resources or template ends in a silent refresh, and only a short
    /// balance produces a toast.
    /// </summary>
    internal static void HandleInstantBuild(IFeatureContext featureContext, CommandContext ctx)
    {
        var state = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var entityRef = featureContext.World.GetEntity(state);
        if (entityRef is null || !entityRef.Has<ColonyManagementUiStateComponent>()) return;

        ref var stateComp = ref entityRef.Get<ColonyManagementUiStateComponent>();
        if (stateComp.SelectedColonyId == EntityId.Invalid || stateComp.SelectedGroundTrainingTemplateId == EntityId.Invalid)
        {
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        var colonyRef = featureContext.World.GetEntity(stateComp.SelectedColonyId);
        if (colonyRef is null || !colonyRef.Has<ColonyComponent>())
        {
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        // The colony's OwnerRaceId both selects the resource pool to charge and becomes the new
        // formation's RaceEntityId.
        var ownerRace = colonyRef.Get<ColonyComponent>().OwnerRaceId;
        var raceRef = featureContext.World.GetEntity(ownerRace);
        if (raceRef is null || !raceRef.Has<RaceStartingResourcesComponent>())
        {
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        ref var raceResources = ref raceRef.Get<RaceStartingResourcesComponent>();
        // A zero or negative balance stops here without any message.
        if (raceResources.GroundCombatInstantBuildPoints <= 0)
        {
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        var templateId = stateComp.SelectedGroundTrainingTemplateId;
        var templateResolution = GroundTrainingSupport.ResolveTemplate(featureContext.World, templateId);
        // An invalid template or one with no elements produces nothing, since there would be no
        // elements to create.
        if (!templateResolution.IsValid || templateResolution.Elements.Count == 0)
        {
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        var totalBpCost = templateResolution.TotalBp;
        // The check is strict, so an exact balance is allowed; for example a cost of 120 against a
        // balance of 100 shows "Need 120 BP, have 100 BP" and creates nothing.
        if (totalBpCost > raceResources.GroundCombatInstantBuildPoints)
        {
            // The "N" GUID format appends 32 hex digits without hyphens, which gives every toast
            // its own id.
            featureContext.Network.SendToConnection(ctx.ConnectionId, "Toast.Show", new ToastDto
            {
                Id = $"gu_ib_insufficient_{Guid.NewGuid():N}",
                Severity = "warning",
                Title = "Instant Build",
                Message = $"Insufficient instant build points. Need {Math.Round(totalBpCost, 1)} BP, have {Math.Round(raceResources.GroundCombatInstantBuildPoints, 1)} BP.",
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        // Bypass training: create formation directly without adding BP to the training task pool.
        var templateRef0 = featureContext.World.GetEntity(templateId);
        // The trained counter is bumped only when the template entity carries a
        // GroundFormationTemplate.
        if (templateRef0 is not null && templateRef0.Has<GroundFormationTemplate>())
            templateRef0.Get<GroundFormationTemplate>().FormationsTrained++;

        var useRoman = stateComp.GroundTrainingUseRoman;
        var formationName = GroundTrainingSupport.BuildNextFormationName(featureContext.World, templateId, useRoman);
        var newFormation = featureContext.World.CreateEntity();
        // Rank and replacement settings are copied from the template when it has a
        // GroundFormationTemplate and are zero otherwise. UseForReplacements is true only if the
        // template names a valid replacement template.
        newFormation.Set(new GroundFormation
        {
            FormationTemplateId = (int)templateId.Id,
            RaceEntityId = ownerRace,
            PopulationId = (int)stateComp.SelectedColonyId.Id,
            ShipEntityId = EntityId.Invalid,
            ParentFormationId = 0,
            AssignedFormationId = 0,
            FieldPosition = GroundFieldPosition.FrontlineDefence,
            RequiredRank = templateRef0 is not null && templateRef0.Has<GroundFormationTemplate>() ? templateRef0.Get<GroundFormationTemplate>().RequiredRank : 0,
            ActiveSensorsOn = false,
            Civilian = false,
            DoNotRecover = false,
            ReplacementTemplateId = templateRef0 is not null && templateRef0.Has<GroundFormationTemplate>() ? (int)templateRef0.Get<GroundFormationTemplate>().ReplacementTemplateEntityId.Id : 0,
            UseForReplacements = templateRef0 is not null && templateRef0.Has<GroundFormationTemplate>() && templateRef0.Get<GroundFormationTemplate>().ReplacementTemplateEntityId != EntityId.Invalid,
            ReplacementPriority = templateRef0 is not null && templateRef0.Has<GroundFormationTemplate>() ? templateRef0.Get<GroundFormationTemplate>().ReplacementPriority : 0
        });
        // The name goes into MetadataComponent, the same component the template rename path reads
        // and writes on templates.
        newFormation.Set(new MetadataComponent { Name = formationName });

        // Creates one element entity per template element, linked back through FormationEntityId,
        // each starting at morale 100, fortification 1 and supply 10, with per-class default
        // targeting.
        foreach (var element in templateResolution.Elements)
        {
            var elementRef = featureContext.World.CreateEntity();
            elementRef.Set(new GroundFormationElement
            {
                FormationEntityId = newFormation.Id,
                UnitClassDefEntityId = element.UnitClassDefEntityId,
                UnitCount = element.Units,
                SpeciesEntityId = EntityId.Invalid,
                Morale = 100,
                FortificationLevel = 1f,
                CurrentSupply = 10,
                StoTargetSelection = GroundCombatSupport.DefaultStoTargetingForClass(featureContext.World, element.UnitClassDefEntityId)
            });
        }

        // Points are deducted only after every entity exists, and because raceResources is a ref
        // the new balance is stored; for example 100 minus 80 leaves 20.
        raceResources.GroundCombatInstantBuildPoints -= totalBpCost;

        // Advance pending name so repeated clicks create distinct names.
        if (stateComp.SelectedGroundTrainingTemplateId != EntityId.Invalid)
        {
            stateComp.PendingGroundTrainingFormationName = GroundTrainingSupport.BuildNextFormationName(
                featureContext.World, stateComp.SelectedGroundTrainingTemplateId, stateComp.GroundTrainingUseRoman);
        }

        // The success message reports the balance after deduction.
        featureContext.Network.SendToConnection(ctx.ConnectionId, "Toast.Show", new ToastDto
        {
            Id = $"gu_ib_{Guid.NewGuid():N}",
            Severity = "success",
            Title = "Instant Build",
            Message = $"'{formationName}' created. {Math.Round(raceResources.GroundCombatInstantBuildPoints, 1)} BP remaining.",
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });

        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Runs only for connections in Space Master mode, and others just get a refresh. It sets
    /// CompletedBP to TotalBP on the colony's non-queued training task and creates no formation
    /// itself.
    /// </summary>
    internal static void HandleSmInstantBuild(IFeatureContext featureContext, CommandContext ctx)
    {
        // Space Master instant build: complete the current training task's BP instantly.
        if (!SpaceMasterModeState.IsSpaceMasterMode(ctx.ConnectionId))
        {
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        // UI state is looked up only after the mode check, so a connection outside Space Master
        // mode never touches it.
        var state = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var entityRef = featureContext.World.GetEntity(state);
        if (entityRef is null || !entityRef.Has<ColonyManagementUiStateComponent>()) return;

        ref var stateComp = ref entityRef.Get<ColonyManagementUiStateComponent>();
        if (stateComp.SelectedColonyId == EntityId.Invalid)
        {
            ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
            return;
        }

        // Find active training task and instantly complete it.
        var colonyId = stateComp.SelectedColonyId;
        EntityId? activeTaskId = null;
        // Every GroundTrainingTask in the world is scanned, and if several non-queued tasks match
        // the colony, the last one visited is used.
        featureContext.World.ForEach<GroundTrainingTask>((EntityId taskId, ref GroundTrainingTask task) =>
        {
            if (task.PopulationId == colonyId.Id && !task.Queued)
                activeTaskId = taskId;
        });

        // The Invalid check guards against a matching task whose id compares equal to
        // EntityId.Invalid.
        if (activeTaskId.HasValue && activeTaskId.Value != EntityId.Invalid)
        {
            var taskRef = featureContext.World.GetEntity(activeTaskId.Value);
            if (taskRef is not null && taskRef.Has<GroundTrainingTask>())
            {
                ref var task = ref taskRef.Get<GroundTrainingTask>();
                task.CompletedBP = task.TotalBP;
            }
        }

        // The message depends only on whether a task id was found, and the toast is sent whether
        // or not anything was completed.
        featureContext.Network.SendToConnection(ctx.ConnectionId, "Toast.Show", new ToastDto
        {
            Id = $"gu_sm_instant_{Guid.NewGuid():N}",
            Severity = "warning",
            Title = "Space Master",
            Message = activeTaskId.HasValue ? "Instant build: training task completed." : "No active training task to complete.",
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });

        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Clears the warning modal that HandleCreate opens when colony validation fails.
    /// </summary>
    internal static void HandleDismissWarn(IFeatureContext featureContext, CommandContext ctx)
    {
        var state = ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var entityRef = featureContext.World.GetEntity(state);
        if (entityRef is null || !entityRef.Has<ColonyManagementUiStateComponent>()) return;

        ref var stateComp = ref entityRef.Get<ColonyManagementUiStateComponent>();
        stateComp.GroundTrainingWarnModalVisible = false;
        stateComp.GroundTrainingWarnMessage = string.Empty;
        ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }
}

/*
 * Fills the colony management screen's ground-training tab from world state for the colony
 * selected in the shared UI state component. With no valid colony, every label, grid, button and
 * the three main modals are reset to neutral values. Otherwise it validates the colony, builds
 * template and task entries and repairs the stored selections, then writes the summary labels, the
 * active task's progress and both grids. It then enables buttons from the selection and queue
 * position, and mirrors the modal visibility, titles and texts from the UI state.
 */
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Validation;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

internal static partial class GroundTrainingColonyUiController
{
    /// <summary>
    /// Aggregated stats of one template, produced by BuildTemplateEntries and formatted into grid
    /// cells by BuildTemplateRows.
    /// </summary>
    internal readonly record struct GroundTrainingTemplateRow(
        EntityId TemplateId,
        string Name,
        string Abbr,
        int Units,
        float Size,
        float Cost,
        float HitPoints,
        float SupplyCost,
        string Attributes);

    internal static void PopulateGroundTrainingTab(
        WidgetDefinition root,
        IWorld world,
        string connectionId)
    {
        // The state is held by reference so that the Normalize calls below write their repaired
        // selection back into the component.
        ref var state = ref ColonyManagementUiStateAccessor.EnsureState(world);
        var colonyId = state.SelectedColonyId;
        var colony = world.GetEntity(colonyId);
        if (colony is null || colonyId == EntityId.Invalid)
        {
            SetLabel(root, "lbl_ground_training_garrison", "Garrison: n/a");
            SetLabel(root, "lbl_ground_training_formations", "Formations: n/a");
            SetLabel(root, "lbl_ground_training_status", "Combat Status: n/a");
            SetLabel(root, "lbl_ground_training_capacity", "Training Capacity: n/a");
            SetLabel(root, "lbl_ground_training_active", "No colony selected.");
            SetLabel(root, "lbl_ground_training_hint", "Select a colony to inspect and queue ground training.");
            SetLabel(root, "lbl_ground_training_clear_queue_confirm_body", "Clear all queued training tasks for this colony?");
            SetLabel(root, "lbl_ground_training_delete_confirm_body", "Delete the selected training task?");
            SetProgress(root, "bar_ground_training_active", 0);
            SetRows(root, "ground_training_queue", []);
            SetRows(root, "ground_training_template_list", []);
            SetButtonEnabled(root, "btn_ground_training_create", false);
            SetButtonEnabled(root, "btn_ground_training_rename", false);
            SetButtonEnabled(root, "btn_ground_training_delete", false);
            SetButtonEnabled(root, "btn_ground_training_move_up", false);
            SetButtonEnabled(root, "btn_ground_training_move_down", false);
            SetButtonEnabled(root, "btn_ground_training_clear_queue", false);
            SetButtonEnabled(root, "btn_ground_training_rename_confirm", false);
            SetInputValue(root, "input_ground_training_rename_name", string.Empty);
            SetModalVisible(root, "modal_ground_training_rename", false);
            SetModalVisible(root, "modal_ground_training_clear_queue", false);
            SetModalVisible(root, "modal_ground_training_delete_confirm", false);
            return;
        }

        // A failed validation does not hide data. It only disables Create and swaps the
        // active-task and hint texts.
        var validation = GroundTrainingValidation.ValidateColonyForTraining(colony);
        var templateEntries = BuildTemplateEntries(
            world,
            colony.Get<ColonyComponent>().OwnerRaceId);
        // Normalizing must happen before the selected template and task ids are read further down,
        // or the buttons could act on rows that no longer exist.
        NormalizeSelectedTemplate(ref state, templateEntries.Select(entry => entry.TemplateId).ToList());

        var taskEntries = GetTaskEntries(world, colonyId);

        NormalizeSelectedTask(ref state, taskEntries);

        var garrisonSize = ResolveGarrisonSize(world, colonyId);
        var formationCount = ResolveFormationCount(world, colonyId);
        var combatActive = IsCombatActive(world, colonyId);
        var trainingCapacity = colony.Has<ColonyIndustryCapacityComponent>()
            ? colony.Get<ColonyIndustryCapacityComponent>().GroundTrainingCapacity
            : 0d;

        SetLabel(root, "lbl_ground_training_garrison", $"Garrison: {garrisonSize.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} size");
        SetLabel(root, "lbl_ground_training_formations", $"Formations: {formationCount.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        SetLabel(root, "lbl_ground_training_status", combatActive ? "Combat Status: Active" : "Combat Status: Standby");
        SetLabel(root, "lbl_ground_training_capacity", $"Training Capacity: {trainingCapacity.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} BP/yr");

        // GetTaskEntries sorts active tasks first, so this picks the active task with the lowest
        // entity Id.
        var active = taskEntries.FirstOrDefault(entry => !entry.Task.Queued);
        if (active.TaskId != EntityId.Invalid)
        {
            var templateName = ResolveTemplateName(world, active.Task.FormationTemplateEntityId);
            // This is the same clamped formula BuildTaskRows uses, so the bar and the queue row
            // agree.
            var progress = active.Task.TotalBP <= 0
                ? 0
                : System.Math.Clamp(active.Task.CompletedBP / active.Task.TotalBP * 100d, 0d, 100d);
            SetLabel(
                root,
                "lbl_ground_training_active",
                $"Active: {templateName} ({active.Task.CompletedBP.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} / {active.Task.TotalBP.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} BP, {progress.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}%)");
            SetProgress(root, "bar_ground_training_active", progress);
        }
        else
        {
            SetLabel(
                root,
                "lbl_ground_training_active",
                validation.IsValid ? "No active training task." : "Ground training unavailable.");
            SetProgress(root, "bar_ground_training_active", 0);
        }

        SetLabel(
            root,
            "lbl_ground_training_hint",
            validation.IsValid
                ? (taskEntries.Count == 0
                    ? "Queue a formation template to begin training ground forces on this colony."
                    : "Select a queue entry to rename it, delete it, or reorder queued tasks.")
                : validation.FailureReason);

        SetRows(root, "ground_training_queue", BuildTaskRows(world, taskEntries, (float)trainingCapacity, connectionId));
        SetRows(root, "ground_training_template_list", BuildTemplateRows(world, templateEntries, connectionId));

        var selectedTemplateId = state.SelectedGroundTrainingTemplateId;
        var selectedTaskId = state.SelectedGroundTrainingTaskId;
        var taskSelected = state.GroundTrainingTaskSelected;

        var selectedTask = taskEntries.FirstOrDefault(entry => entry.TaskId == selectedTaskId);
        // After normalization a selected template exists whenever templateEntries is non-empty, so
        // this mainly gates on validation.
        var canCreate = validation.IsValid && templateEntries.Count > 0 && selectedTemplateId != EntityId.Invalid;
        var canRenameDelete = taskSelected;
        var canMove = taskSelected && selectedTask.TaskId != EntityId.Invalid && selectedTask.Task.Queued;
        var queuedEntries = taskEntries.Where(entry => entry.Task.Queued).ToList();
        // The position counts queued tasks only. With queued A, B, C and B selected, the index is
        // 1, so both moves are enabled; with C selected, only up is.
        var selectedQueuedIndex = queuedEntries.FindIndex(entry => entry.TaskId == selectedTaskId);
        var canMoveUp = canMove && selectedQueuedIndex > 0;
        var canMoveDown = canMove && selectedQueuedIndex >= 0 && selectedQueuedIndex < queuedEntries.Count - 1;
        // Clearing the queue depends only on queued tasks existing, not on validation.
        var canClearQueue = queuedEntries.Count > 0;

        SetButtonEnabled(root, "btn_ground_training_create", canCreate);
        SetButtonEnabled(root, "btn_ground_training_rename", canRenameDelete);
        SetButtonEnabled(root, "btn_ground_training_delete", canRenameDelete);
        SetButtonEnabled(root, "btn_ground_training_move_up", canMoveUp);
        SetButtonEnabled(root, "btn_ground_training_move_down", canMoveDown);
        SetButtonEnabled(root, "btn_ground_training_clear_queue", canClearQueue);
        var pendingName = state.PendingGroundTrainingRenameName.ToString();
        SetInputValue(root, "input_ground_training_rename_name", pendingName);
        // Confirm stays disabled until the pending name has non-whitespace text.
        SetButtonEnabled(root, "btn_ground_training_rename_confirm", !string.IsNullOrWhiteSpace(pendingName));
        SetModalTitle(
            root,
            "modal_ground_training_rename",
            state.GroundTrainingRenameTemplateMode
                ? "Rename template"
                : "Rename training task");
        SetModalVisible(root, "modal_ground_training_rename", state.GroundTrainingRenameModalVisible);
        SetModalVisible(root, "modal_ground_training_clear_queue", state.GroundTrainingClearQueueConfirmVisible);
        SetModalVisible(root, "modal_ground_training_delete_confirm", state.GroundTrainingDeleteConfirmVisible);
        SetModalVisible(root, "modal_ground_training_warn", state.GroundTrainingWarnModalVisible);
        SetLabel(root, "lbl_ground_training_warn_body", state.GroundTrainingWarnMessage.ToString());
        SetLabel(root, "lbl_ground_training_clear_queue_confirm_body", "Clear all queued training tasks for this colony?");
        SetLabel(
            root,
            "lbl_ground_training_delete_confirm_body",
            selectedTask.TaskId != EntityId.Invalid
                ? $"Delete training task '{ResolveFormationName(world, selectedTask.Task)}'?"
                : "Delete the selected training task?");
    }
}

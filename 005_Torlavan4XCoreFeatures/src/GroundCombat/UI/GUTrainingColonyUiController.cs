/*
 * Fills the ground unit training tab for the colony chosen in the shared
 * ColonyManagementUiStateComponent. Queue rows, template rows, template entries and formation
 * names come from GroundTrainingColonyUiController. This class adds the free capacity labels, grid
 * selections and button states. It also drives the rename, delete, clear-queue and warning modals
 * and the instant build points panel. Every value shown is read from the UI state flags and from
 * the colony and race entities, so the tab changes only when that state or those entities change.
 */
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

internal static class GUTrainingColonyUiController
{
    internal static void PopulateGUTTrainingTab(WidgetDefinition root, IWorld world, string connectionId)
    {
        ref ColonyManagementUiStateComponent uiState = ref ColonyManagementUiStateAccessor.EnsureState(world);
        EntityId colonyId = uiState.SelectedColonyId;

        // With no colony selected, both grids are emptied and the five task buttons disabled.
        // Labels, modals and instant build widgets keep their previous values.
        if (colonyId == EntityId.Invalid)
        {
            SetRows(root, "gu_train_queue", []);
            SetRows(root, "gu_train_templates", []);
            SetButtonEnabled(root, "gu_train_btn_rename", false);
            SetButtonEnabled(root, "gu_train_btn_up", false);
            SetButtonEnabled(root, "gu_train_btn_down", false);
            SetButtonEnabled(root, "gu_train_btn_delete", false);
            SetButtonEnabled(root, "gu_train_btn_create", false);
            return;
        }

        // The same task list feeds the queue rows, the capacity sum and the index lookup for the
        // move buttons, so all three share one order.
        List<(EntityId tasksEntityId, GroundTrainingTask task)> taskEntries = GroundTrainingColonyUiController.GetTaskEntries(world, colonyId);
        float totalCapacity = 0f;
        IEntityRef? colonyEntity = world.GetEntity(colonyId);
        // A colony without industry capacity shows zero BP.
        if (colonyEntity is not null && colonyEntity.Has<ColonyIndustryCapacityComponent>())
            totalCapacity = (float)colonyEntity.Get<ColonyIndustryCapacityComponent>().GroundTrainingCapacity;

        SetRows(root, "gu_train_queue", GroundTrainingColonyUiController.BuildTaskRows(world, taskEntries, totalCapacity, connectionId));

        float usedCapacity = 0f;
        // Only tasks whose Queued flag is false use capacity, each taking its normalised
        // percentage of the total. With 200 BP total and active tasks at 30% and 20%, 100 BP is
        // used, leaving 100 BP and 50%.
        foreach ((EntityId, GroundTrainingTask) entry in taskEntries)
        {
            if (!entry.Item2.Queued)
                usedCapacity += totalCapacity * (GroundTrainingSupport.NormalizeTaskPercentage(entry.Item2.TaskPercentage, 100f) / 100f);
        }

        // Usage above the total is clamped to 0 BP available. With zero total capacity the percent
        // label shows 100% instead of dividing by zero.
        float availableCapacity = Math.Max(0f, totalCapacity - usedCapacity);
        int availablePercent = totalCapacity > 0f
            ? (int)Math.Round(availableCapacity / totalCapacity * 100f)
            : 100;

        SetLabel(root, "lbl_gu_train_capacity_bp", $"{Math.Round(availableCapacity, 1)} BP");
        SetLabel(root, "lbl_gu_train_capacity_pct", $"{availablePercent}%");

        // Templates are listed for the colony's owning race. Without a ColonyComponent the list is
        // empty, which also keeps the create button disabled.
        IReadOnlyList<GroundTrainingColonyUiController.GroundTrainingTemplateRow> templateEntries = colonyEntity is not null && colonyEntity.Has<ColonyComponent>()
            ? GroundTrainingColonyUiController.BuildTemplateEntries(world, colonyEntity.Get<ColonyComponent>().OwnerRaceId)
            : [];
        SetRows(root, "gu_train_templates", GroundTrainingColonyUiController.BuildTemplateRows(world, templateEntries, connectionId));

        // Stored selections are reapplied with the full Id-and-generation key so the grids keep
        // their highlight after a rebuild.
        if (uiState.SelectedGroundTrainingTaskId != EntityId.Invalid)
            SetSelectedKey(root, "gu_train_queue", EntityRowKey(uiState.SelectedGroundTrainingTaskId));
        if (uiState.SelectedGroundTrainingTemplateId != EntityId.Invalid)
            SetSelectedKey(root, "gu_train_templates", EntityRowKey(uiState.SelectedGroundTrainingTemplateId));

        bool taskSelected = uiState.GroundTrainingTaskSelected;
        EntityId selectedTaskId = uiState.SelectedGroundTrainingTaskId;

        // Gives the position of the selected task in queue order, or -1 when the stored id is not
        // in the list.
        int selectedTaskIndex = taskEntries.FindIndex(entry => entry.tasksEntityId == selectedTaskId);
        // Moving needs a selected task that is found and at least one other task. With three
        // tasks, index 0 enables only down, index 2 only up, and index 1 both.
        bool taskActionable = taskSelected
            && selectedTaskIndex >= 0
            && taskEntries.Count > 1;

        // Rename and delete follow only the GroundTrainingTaskSelected flag, not whether the task
        // was found in the list.
        SetButtonEnabled(root, "gu_train_btn_rename", taskSelected);
        SetButtonEnabled(root, "gu_train_btn_up", taskActionable && selectedTaskIndex > 0);
        SetButtonEnabled(root, "gu_train_btn_down", taskActionable && selectedTaskIndex >= 0 && selectedTaskIndex < taskEntries.Count - 1);
        SetButtonEnabled(root, "gu_train_btn_delete", taskSelected);

        bool canCreateTask = templateEntries.Count > 0 && uiState.SelectedGroundTrainingTemplateId != EntityId.Invalid;
        SetButtonEnabled(root, "gu_train_btn_create", canCreateTask);

        SetInputValue(root, "gu_train_input_name", uiState.PendingGroundTrainingFormationName.ToString());
        SetInputValue(root, "input_ground_training_rename_name", uiState.PendingGroundTrainingRenameName.ToString());
        // The rename confirm button stays disabled while the pending name is empty or whitespace.
        SetButtonEnabled(root, "btn_ground_training_rename_confirm", !string.IsNullOrWhiteSpace(uiState.PendingGroundTrainingRenameName.ToString()));
        // One modal serves both renames, and GroundTrainingRenameTemplateMode picks its title.
        SetModalTitle(root, "modal_ground_training_rename", uiState.GroundTrainingRenameTemplateMode ? "Rename template" : "Rename training task");
        SetModalVisible(root, "modal_ground_training_rename", uiState.GroundTrainingRenameModalVisible);

        (EntityId tasksEntityId, GroundTrainingTask task) deleteTarget = selectedTaskIndex >= 0
            ? taskEntries[selectedTaskIndex]
            : default;
        // When no task index was found, deleteTarget is the default tuple, and the body falls back
        // to the generic question if its id equals Invalid. Otherwise the body names the task's
        // formation.
        SetLabel(
            root,
            "lbl_ground_training_delete_confirm_body",
            deleteTarget.tasksEntityId != EntityId.Invalid
                ? $"Delete training task '{GroundTrainingColonyUiController.ResolveFormationName(world, deleteTarget.task)}'?"
                : "Delete the selected training task?");
        SetModalVisible(root, "modal_ground_training_delete_confirm", uiState.GroundTrainingDeleteConfirmVisible);
        SetModalVisible(root, "modal_ground_training_clear_queue", uiState.GroundTrainingClearQueueConfirmVisible);
        SetModalVisible(root, "modal_ground_training_warn", uiState.GroundTrainingWarnModalVisible);
        SetLabel(root, "lbl_ground_training_warn_body", uiState.GroundTrainingWarnMessage.ToString());

        // The panel also shows in space master mode with no points, while the instant build button
        // needs a positive GroundCombatInstantBuildPoints value on the colony's owning race.
        bool isSpaceMasterMode = SpaceMasterModeState.IsSpaceMasterMode(connectionId);
        double buildPoints = 0.0;
        if (colonyEntity is not null && colonyEntity.Has<ColonyComponent>())
        {
            EntityId ownerRaceId = colonyEntity.Get<ColonyComponent>().OwnerRaceId;
            IEntityRef? raceEntity = world.GetEntity(ownerRaceId);
            if (raceEntity is not null && raceEntity.Has<RaceStartingResourcesComponent>())
                buildPoints = raceEntity.Get<RaceStartingResourcesComponent>().GroundCombatInstantBuildPoints;
        }

        bool showInstantBuild = buildPoints > 0.0;
        SetPanelVisible(root, "gu_train_instant_build_points_panel", showInstantBuild || isSpaceMasterMode);
        SetLabel(root, "lbl_gu_train_instant_build_points", $"{Math.Round(buildPoints, 1)} BP");
        SetWidgetVisible(root, "gu_train_btn_instant_build", showInstantBuild);
    }

    /// <summary>
    /// These helpers find a widget by id and change it only if it has the expected widget type;
    /// otherwise they do nothing.
    /// </summary>
    private static void SetRows(WidgetDefinition root, string id, IReadOnlyList<Dictionary<string, object>> rows)
    {
        if (WidgetUtils.FindById(root, id) is DataGridDefinition grid)
            grid.Rows = [.. rows];
    }

    private static void SetButtonEnabled(WidgetDefinition root, string id, bool enabled)
    {
        if (WidgetUtils.FindById(root, id) is ButtonDefinition button)
            button.IsEnabled = enabled;
    }

    private static void SetSelectedKey(WidgetDefinition root, string id, string key)
    {
        if (WidgetUtils.FindById(root, id) is DataGridDefinition grid)
            grid.SelectedKey = key;
    }

    private static void SetInputValue(WidgetDefinition root, string id, string value)
    {
        if (WidgetUtils.FindById(root, id) is InputDefinition input)
            input.Value = value;
    }

    private static void SetModalVisible(WidgetDefinition root, string id, bool visible)
    {
        if (WidgetUtils.FindById(root, id) is ModalDefinition modal)
            modal.IsVisible = visible;
    }

    private static void SetModalTitle(WidgetDefinition root, string id, string title)
    {
        if (WidgetUtils.FindById(root, id) is ModalDefinition panel)
            panel.Title = title;
    }

    private static void SetLabel(WidgetDefinition root, string id, string text)
    {
        if (WidgetUtils.FindById(root, id) is LabelDefinition label)
            label.Text = text;
    }

    private static void SetPanelVisible(WidgetDefinition root, string id, bool visible)
    {
        if (WidgetUtils.FindById(root, id) is StackDefinition stack)
            stack.IsVisible = visible;
    }

    /// <summary>
    /// Only buttons are handled, so another widget type with this id keeps its visibility.
    /// </summary>
    private static void SetWidgetVisible(WidgetDefinition root, string id, bool visible)
    {
        if (WidgetUtils.FindById(root, id) is ButtonDefinition button)
            button.IsVisible = visible;
    }

    /// <summary>
    /// Builds selection keys such as "entity_7_2" for Id 7 with generation 2, and "entity_0_0" for
    /// Invalid.
    /// </summary>
    private static string EntityRowKey(EntityId entityId) =>
        entityId != EntityId.Invalid
            ? $"entity_{entityId.Id}_{entityId.Generation}"
            : "entity_0_0";
}

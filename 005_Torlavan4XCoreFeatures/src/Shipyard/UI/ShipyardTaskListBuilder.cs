/*
 * Keeps two shipyard task data grids in step with world state. Populate lists the tasks of the
 * selected colony from rows built by ShipyardUiController, and PopulateDetailTasks lists the tasks
 * of the selected shipyard by scanning ShipyardTask components directly. Both methods clear and
 * rebuild their grid's rows, then read the selection ids, flags and sort mode from the
 * ColonyManagementUiStateComponent passed by ref; the shown code never writes to that state. Each
 * row's id pair of Id and Generation is wrapped as the payload of its context menu commands.
 * Populate also sets the enabled state, payload and pause/resume label of the task toolbar buttons
 * from the current selection.
 */
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Features.EventLog;
using Torlavan4X.Core.Features.Shipyard.Systems;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Shipyard.UI;

/// <summary>
/// Builds and populates the shipyard task list grid with context menu items.
/// </summary>
internal sealed class ShipyardTaskListBuilder
{
    /// <summary>
    /// Each early return below exits the whole method, so the sort radio is the only widget that is
    /// always updated.
    /// </summary>
    public void Populate(WidgetDefinition root, IWorld world, ref ColonyManagementUiStateComponent state)
    {
        // The sort radio shows the mode the task list is sorted by.
        if (WidgetUtils.FindById(root, "radio_shipyard_task_sort") is RadioGroupDefinition sortRadio)
            sortRadio.SelectedValue = state.ShipyardTaskSortMode.ToString();

        // Without the grid nothing else is touched, including the toolbar buttons further down.
        var grid = WidgetUtils.FindById(root, "datagrid_shipyard_tasks") as DataGridDefinition;
        if (grid == null)
            return;

        (grid.Rows ??= []).Clear();

        // Rows are cleared before this check, so deselecting the colony empties the list. The
        // selected-task buttons keep their previous state on this return.
        if (state.SelectedColonyId == EntityId.Invalid)
            return;

        // Row order is whatever BuildTaskRows returns for the size-sort flag; this method does not
        // reorder the rows.
        var taskRows = ShipyardUiController.BuildTaskRows(world, ShipyardUiController.NormalizeEntityId(state.SelectedColonyId), state.ShipyardTaskSortBySize);
        // The current simulation time turns each absolute ETA into a remaining duration for
        // display.
        var currentTime = ShipyardUiStateSystem.GetCurrentSimulationTime(world);
        for (var i = 0; i < taskRows.Count; i++)
        {
            var task = taskRows[i];
            // Menu commands receive the id wrapped in a TaskId property, while the "id" cell holds
            // the bare Id/Generation pair.
            var rowId = new { TaskId = new { Id = task.TaskId.Id, Generation = task.TaskId.Generation } };
            // The ETA cell takes the first case that matches: paused, then inactive ("Queued"),
            // then a positive Eta shown as the time left from now with the absolute game time as
            // tooltip, and otherwise "N/A". progressValue is a whole percentage clamped to 0–100,
            // so 250 of 1000 BP gives 25. It is 0 when the task is paused or TotalBP is not
            // positive, which avoids a division by zero. IsSelected compares only Id, not
            // Generation.
            grid.Rows.Add(new Dictionary<string, object?>
            {
                ["id"] = new { Id = task.TaskId.Id, Generation = task.TaskId.Generation },
                ["shipyard"] = task.ShipyardName,
                ["task"] = task.TaskDescription,
                ["ship"] = task.UnitName,
                ["fleet"] = task.FleetName,
                ["eta"] = task.Task.Paused
                    ? new { Text = "Paused", Tooltip = (string?)null, Kind = "paused" }
                    : !task.IsActive
                        ? new { Text = "Queued", Tooltip = (string?)null, Kind = "queued" }
                    : task.Eta > 0.0
                        ? new
                        {
                            Text = ShipyardUiController.FormatRemainingDuration(task.Eta - currentTime),
                            Tooltip = (string?)EventLogFeature.FormatGameTime(world, task.Eta),
                            Kind = "progress"
                        }
                        : new { Text = "N/A", Tooltip = (string?)null, Kind = "progress" },
                ["progress"] = task.Task.Paused
                    ? "Paused"
                    : ShipyardUiController.FormatProgress(task.Task.CompletedBP, task.Task.TotalBP),
                ["progressValue"] = task.Task.Paused || task.Task.TotalBP <= 0.0
                    ? 0.0
                    : Math.Round((Math.Clamp(task.Task.CompletedBP / task.Task.TotalBP, 0.0, 1.0) * 100.0)),
                ["rate"] = task.Task.Paused || !task.IsActive ? "-" : ShipyardUiController.FormatWhole(task.BuildRate),
                ["IsSelected"] = state.SelectedShipyardTaskId != EntityId.Invalid
                    && state.SelectedShipyardTaskId.Id == task.TaskId.Id,
                ["ContextMenuItems"] = new List<MenuItemDefinition>
                {
                    new MenuItemDefinition
                    {
                        // Both labels send the same command and payload; only the text follows the
                        // paused flag.
                        Text = task.Task.Paused ? "Resume Task" : "Pause Task",
                        Command = "client.shipyard.pause_task",
                        CommandPayload = rowId
                    },
                    MenuItemDefinition.Separator(),
                    new MenuItemDefinition { Text = "Rename Ship...", Command = "client.shipyard.open_rename_task_ship", CommandPayload = rowId },
                    new MenuItemDefinition { Text = "Select Name...", Command = "core.shipyard.select_name", CommandPayload = rowId },
                    MenuItemDefinition.Separator(),
                    new MenuItemDefinition { Text = "Delete Task", Command = "core.shipyard.delete_task", CommandPayload = rowId, Style = "Warning" }
                }
            });
        }

        // Update selected task button states
        var selectedTaskPayload = state.SelectedShipyardTaskId != EntityId.Invalid
            ? new { TaskId = new { Id = state.SelectedShipyardTaskId.Id, Generation = state.SelectedShipyardTaskId.Generation } }
            : null;

        // Enabling follows the ShipyardTaskSelected flag. The payload is null whenever no task id
        // is set, so an enabled button can carry a null payload if the two disagree.
        if (WidgetUtils.FindById(root, "btn_shipyard_delete_task") is ButtonDefinition deleteButton)
        {
            deleteButton.IsEnabled = state.ShipyardTaskSelected;
            deleteButton.CommandPayload = selectedTaskPayload;
        }

        if (WidgetUtils.FindById(root, "btn_shipyard_rename_task_ship") is ButtonDefinition renameButtonEarly)
        {
            renameButtonEarly.IsEnabled = state.ShipyardTaskSelected;
            renameButtonEarly.CommandPayload = selectedTaskPayload;
        }

        if (WidgetUtils.FindById(root, "btn_shipyard_select_name") is ButtonDefinition selectNameButton)
        {
            selectNameButton.IsEnabled = state.ShipyardTaskSelected;
            selectNameButton.CommandPayload = selectedTaskPayload;
        }

        ButtonDefinition? pauseButton = null;

        // The pause button is looked up by id first. If that lookup does not return a button, it
        // is searched for among the direct children of the shipyard_task_buttons stack.
        if (WidgetUtils.FindById(root, "btn_shipyard_pause_task") is ButtonDefinition directPauseButton)
        {
            pauseButton = directPauseButton;
        }
        else if (WidgetUtils.FindById(root, "shipyard_task_buttons") is StackDefinition buttonRow)
        {
            pauseButton = buttonRow.Children
                .OfType<ButtonDefinition>()
                .FirstOrDefault(b => b.Id == "btn_shipyard_pause_task");
        }

        if (pauseButton != null)
        {
            pauseButton.IsEnabled = state.ShipyardTaskSelected;
            pauseButton.CommandPayload = selectedTaskPayload;

            // The label is read from the live ShipyardTask component of the selected entity. If
            // the entity is gone or lacks the component, the text stays as it was.
            if (state.ShipyardTaskSelected && state.SelectedShipyardTaskId != EntityId.Invalid)
            {
                IEntityRef? task = world.GetEntity(state.SelectedShipyardTaskId);
                if (task != null && task.Has<Torlavan4X.Core.Features.Shipyard.Components.ShipyardTask>())
                {
                    Torlavan4X.Core.Features.Shipyard.Components.ShipyardTask taskData = task.Get<Torlavan4X.Core.Features.Shipyard.Components.ShipyardTask>();
                    pauseButton.Text = taskData.Paused ? "Resume Task" : "Pause Task";
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the detail grid for one shipyard. It collects matching tasks with a computed rate
    /// and ETA, sorts them by priority, marks tasks active up to the shipyard's slipway count, and
    /// then sorts active tasks first.
    /// </summary>
    public void PopulateDetailTasks(WidgetDefinition root, IWorld world, ref ColonyManagementUiStateComponent state)
    {
        var grid = WidgetUtils.FindById(root, "datagrid_shipyard_detail_tasks") as DataGridDefinition;
        if (grid == null)
            return;

        (grid.Rows ??= []).Clear();

        // All three selections must be present; otherwise the grid stays empty and the empty alert
        // at the end is not updated.
        if (!state.ShipyardSelected || state.SelectedShipyardId == EntityId.Invalid || state.SelectedColonyId == EntityId.Invalid)
            return;

        var selectedColonyId = ShipyardUiController.NormalizeEntityId(state.SelectedColonyId);
        var selectedShipyardId = state.SelectedShipyardId;
        var currentTime = ShipyardUiStateSystem.GetCurrentSimulationTime(world);

        var tasks = new List<(EntityId taskId, ShipyardTask task, string description, string unitLabel, double rate, double eta, bool active)>();
        world.ForEach<ShipyardTask>((EntityId taskId, ref ShipyardTask task) =>
        {
            // The colony must match as a whole normalized id, while the shipyard match below
            // compares only Id and ignores Generation.
            if (ShipyardUiStateSystem.NormalizeEntityId(task.ColonyId) != selectedColonyId)
                return;
            if (ShipyardUiStateSystem.NormalizeEntityId(task.ShipyardId).Id != selectedShipyardId.Id)
                return;

            var taskEntity = world.GetEntity(taskId);
            var description = ShipyardUiStateSystem.DescribeTask(world, task);
            var unitLabel = taskEntity != null ? ShipyardUiController.ResolveEntityName(taskEntity) : "";
            var taskShipyardEntity = ShipyardUiController.ResolveSelectedShipyardEntity(world, selectedShipyardId);
            var rate = task.Paused ? 0.0 : ShipyardUiStateSystem.ComputeTaskBuildRate(world, taskShipyardEntity, task);
            var remaining = Math.Max(0.0, task.TotalBP - task.CompletedBP);
            // The rate is treated as BP per 365-day year, and the remaining years are converted to
            // seconds. For example, 500 BP left at a rate of 1000 gives 0.5 × 31,536,000 =
            // 15,768,000 seconds after now. The ETA is 0 (shown as "N/A") when the task is paused,
            // has no rate or is finished.
            var eta = !task.Paused && rate > 0.0 && remaining > 0.0
                ? currentTime + (remaining / rate * (365.0 * 24.0 * 60.0 * 60.0))
                : 0.0;

            // active starts false and is set only after the priority sort, since slipways go to
            // the lowest priority values first.
            tasks.Add((taskId, task, description, unitLabel, rate, eta, false));
        });

        // Ascending priority order decides which tasks get a slipway in the loop below.
        tasks.Sort((a, b) => a.task.Priority.CompareTo(b.task.Priority));

        // Determine active status based on shipyard slipways
        IEntityRef? shipyardEntity = ShipyardUiController.ResolveSelectedShipyardEntity(world, selectedShipyardId);
        // A missing entity or Shipyard component yields 0 slipways, so no task is marked active;
        // negative counts are clamped to 0.
        int slipways = shipyardEntity != null && shipyardEntity.Has<Torlavan4X.Core.Features.Shipyard.Components.Shipyard>()
            ? Math.Max(0, shipyardEntity.Get<Torlavan4X.Core.Features.Shipyard.Components.Shipyard>().Slipways) : 0;

        int activeCount = 0;
        for (int i = 0; i < tasks.Count; i++)
        {
            var t = tasks[i];
            // Paused tasks never take a slipway. With 2 slipways and tasks of priority 1 (paused),
            // 2, 3 and 4, the tasks of priority 2 and 3 become active and the task of priority 4
            // does not.
            t.active = !t.task.Paused && activeCount < slipways;
            if (t.active) activeCount++;
            // The tuple is a value copy, so the updated flag has to be written back into the list.
            tasks[i] = t;
        }

        // Active tasks come first, then priority; List.Sort is not stable, so tasks with equal
        // keys may swap.
        tasks.Sort((a, b) => {
            int c = b.active.CompareTo(a.active); // active first
            if (c != 0) return c;
            return a.task.Priority.CompareTo(b.task.Priority);
        });

        for (var i = 0; i < tasks.Count; i++)
        {
            var (taskId, task, description, unitLabel, rate, eta, active) = tasks[i];
            var rowId = new { TaskId = new { Id = taskId.Id, Generation = taskId.Generation } };
            // Unlike Populate, the percentage is not rounded. It stays 0 when TotalBP is not
            // positive and is replaced by -1 for paused tasks.
            double progressPct = 0.0;
            if (task.TotalBP > 0.0)
            {
                progressPct = Math.Clamp((task.CompletedBP / task.TotalBP) * 100.0, 0.0, 100.0);
            }

            // The row class marks paused tasks with a warning accent and active tasks with a
            // success accent; queued tasks get no class. This menu offers only pause/resume and
            // delete.
            grid.Rows.Add(new Dictionary<string, object?>
            {
                ["id"] = new { Id = taskId.Id, Generation = taskId.Generation },
                ["task_ship"] = description,
                ["subtitle"] = unitLabel,
                ["progress"] = task.Paused
                    ? "Paused"
                    : ShipyardUiController.FormatProgress(task.CompletedBP, task.TotalBP),
                ["progressValue"] = task.Paused ? -1.0 : progressPct,
                ["eta"] = task.Paused
                    ? new { Text = "Paused", Tooltip = (string?)null, Kind = "paused" }
                    : eta > 0.0
                        ? new
                        {
                            Text = ShipyardUiController.FormatRemainingDuration(eta - currentTime),
                            Tooltip = (string?)EventLogFeature.FormatGameTime(world, eta),
                            Kind = "progress"
                        }
                        : new { Text = "N/A", Tooltip = (string?)null, Kind = "progress" },
                ["IsSelected"] = state.SelectedShipyardTaskId != EntityId.Invalid
                    && state.SelectedShipyardTaskId.Id == taskId.Id,
                ["Classes"] = task.Paused ? new List<string> { "ps-grid-row--accent-warning" }
                            : active ? new List<string> { "ps-grid-row--accent-success" }
                            : null,
                ["ContextMenuItems"] = new List<MenuItemDefinition>
                {
                    new MenuItemDefinition
                    {
                        Text = task.Paused ? "Resume Task" : "Pause Task",
                        Command = "client.shipyard.pause_task",
                        CommandPayload = rowId
                    },
                    MenuItemDefinition.Separator(),
                    new MenuItemDefinition
                    {
                        Text = "Delete Task",
                        Command = "core.shipyard.delete_task",
                        CommandPayload = rowId,
                        Style = "Warning"
                    }
                }
            });
        }

        if (WidgetUtils.FindById(root, "sy_no_tasks_info") is AlertDefinition emptyAlert)
        {
            // The alert tracks the row count only when the method gets this far past the early
            // returns.
            emptyAlert.IsVisible = grid.Rows.Count == 0;
        }
    }
}

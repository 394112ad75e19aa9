/*
 * Fills a shipyard task-creation form in a widget tree from the colony management UI state, and is
 * meant to run again whenever that state changes. Populate reads the selected task type, shipyard,
 * class, ship and fleet from the state. It shows or hides the form sections, highlights the chosen
 * task button and fills the select options through ShipyardUiController. It then clears the cost
 * grid and rebuilds it through PopulateCostGrid, which scales a class's per-mineral build cost by
 * a multiplier that depends on the task type before AddSummaryRows appends build-point and
 * completion rows. Each widget is looked up by id, and any that is absent or of another type is
 * skipped.
 */
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Shipyard.Systems;

namespace Torlavan4X.Core.Features.Shipyard.UI;

internal sealed class ShipyardTaskCreationPanelBuilder
{
    public void Populate(
        WidgetDefinition root,
        IWorld world,
        IGameRegistry registry,
        ref ColonyManagementUiStateComponent state)
    {
        var shipyardEntity = ShipyardUiController.ResolveSelectedShipyardEntity(world, state.SelectedShipyardId);
        // The form counts as open only when the stored number is non-negative and matches a
        // defined ShipyardTaskType member, so -1 or any out-of-range number hides the whole form.
        var showTaskForm = state.SelectedTaskType >= 0 &&
                           Enum.IsDefined(typeof(ShipyardTaskType), state.SelectedTaskType);
        // When the form is hidden, taskType is null, so every comparison in the button calls below
        // is false and no task button gets the selected class.
        var taskType = showTaskForm
            ? (ShipyardTaskType?)(ShipyardTaskType)state.SelectedTaskType
            : null;

        if (WidgetUtils.FindById(root, "sy_task_form") is StackDefinition taskForm)
        {
            taskForm.IsVisible = showTaskForm;
        }

        SetTaskButtonActiveState(root, "btn_sy_task_build", taskType == ShipyardTaskType.Construction);
        SetTaskButtonActiveState(root, "btn_sy_task_repair", taskType == ShipyardTaskType.Repair);
        SetTaskButtonActiveState(root, "btn_sy_task_refit", taskType == ShipyardTaskType.Refit);
        SetTaskButtonActiveState(root, "btn_sy_task_scrap", taskType == ShipyardTaskType.Scrap);
        SetTaskButtonActiveState(root, "btn_sy_task_autorefit", taskType == ShipyardTaskType.AutoRefit);

        if (WidgetUtils.FindById(root, "sy_task_form_class") is StackDefinition taskClassForm)
        {
            taskClassForm.IsVisible = showTaskForm && state.ShowShipyardTaskClassSelect;
        }

        if (WidgetUtils.FindById(root, "sy_task_class_select") is SelectDefinition taskClassSelect)
        {
            // taskType always has a value when showTaskForm is true, so the null-forgiving access
            // only runs in that case; a hidden form gets an empty option list.
            taskClassSelect.Options = showTaskForm
                ? ShipyardUiController.BuildTaskClassOptions(world, shipyardEntity, taskType!.Value, state.SelectedTaskShipId)
                : [];
            // The class select uses null for "nothing chosen", while the ship and fleet selects
            // below use 0.
            taskClassSelect.Value = state.SelectedTaskClassId != Torlavan.Api.EntityId.Invalid ? (long?)state.SelectedTaskClassId.Id : null;
        }

        if (WidgetUtils.FindById(root, "sy_task_form_ship") is StackDefinition taskShipForm)
        {
            taskShipForm.IsVisible = showTaskForm && state.ShowShipyardTaskShipSelect;
        }

        if (WidgetUtils.FindById(root, "sy_task_ship_select") is SelectDefinition taskShipSelect)
        {
            taskShipSelect.Options = showTaskForm
                ? ShipyardUiController.BuildTaskShipOptions(world, state, taskType!.Value)
                : [];
            taskShipSelect.Value = state.SelectedTaskShipId != Torlavan.Api.EntityId.Invalid ? state.SelectedTaskShipId.Id : 0L;
        }

        if (WidgetUtils.FindById(root, "sy_task_form_name") is StackDefinition taskNameForm)
        {
            taskNameForm.IsVisible = showTaskForm && state.ShowShipyardTaskShipNameInput;
        }

        if (WidgetUtils.FindById(root, "sy_task_name_input") is InputDefinition taskNameInput)
        {
            taskNameInput.Value = state.TaskShipName.ToString();
        }

        if (WidgetUtils.FindById(root, "sy_task_form_fleet") is StackDefinition taskFleetForm)
        {
            taskFleetForm.IsVisible = showTaskForm && state.ShowShipyardTaskFleetSelect;
        }

        if (WidgetUtils.FindById(root, "sy_task_fleet_select") is SelectDefinition taskFleetSelect)
        {
            // Fleet options are rebuilt on every call, even when the form is hidden.
            taskFleetSelect.Options = ShipyardUiController.BuildTaskFleetOptions(world);
            taskFleetSelect.Value = state.SelectedTaskFleetId != Torlavan.Api.EntityId.Invalid ? state.SelectedTaskFleetId.Id : (long?)0L;
        }

        if (WidgetUtils.FindById(root, "sy_task_cost_grid") is DataGridDefinition costGrid)
        {
            // Rows are created if missing and always cleared first, so rows from an earlier
            // Populate never pile up; the grid stays empty while the form is hidden.
            costGrid.Rows ??= [];
            costGrid.Rows.Clear();
            if (showTaskForm)
            {
                PopulateCostGrid(costGrid, world, registry, ref state, shipyardEntity, taskType!.Value);
            }
        }

        var createButton = WidgetUtils.FindById(root, "btn_sy_task_form_create") as ButtonDefinition;
        if (createButton is not null)
        {
            createButton.IsVisible = showTaskForm;
            // The short-circuit means CanCreateTask is only called when taskType has a value.
            createButton.IsEnabled = showTaskForm && ShipyardUiController.CanCreateTask(world, shipyardEntity, ref state, taskType!.Value);
            // The payload nests the shipyard's id and generation under an "id" object, and it is
            // null when no shipyard is selected.
            createButton.CommandPayload = state.SelectedShipyardId != Torlavan.Api.EntityId.Invalid
                ? new
                {
                    id = new
                    {
                        id = state.SelectedShipyardId.Id,
                        generation = state.SelectedShipyardId.Generation
                    }
                }
                : null;
        }
    }

    private static void PopulateCostGrid(
        DataGridDefinition grid,
        IWorld world,
        IGameRegistry registry,
        ref ColonyManagementUiStateComponent state,
        IEntityRef? shipyardEntity,
        ShipyardTaskType taskType)
    {
        // With no positive task cost, or for Scrap, the grid gets no rows at all, not even the
        // summary rows.
        if (state.ShipyardTaskCost <= 0 || taskType == ShipyardTaskType.Scrap)
        {
            return;
        }

        var normalizedClassId = ShipyardUiStateSystem.NormalizeEntityId(state.SelectedTaskClassId);
        var normalizedShipId = ShipyardUiStateSystem.NormalizeEntityId(state.SelectedTaskShipId);
        Torlavan.Api.IEntityRef? classEntity = null;
        double multiplier = 0;

        switch (taskType)
        {
            // Construction charges the full class cost, so the multiplier is 1.0.
            case ShipyardTaskType.Construction:
                classEntity = ResolveEntity(world, normalizedClassId);
                multiplier = 1.0;
                break;
            case ShipyardTaskType.Repair:
            {
                var shipEntity = ResolveEntity(world, normalizedShipId);
                if (shipEntity is not null && shipEntity.Has<ShipClassRef>())
                {
                    var classRef = shipEntity.Get<ShipClassRef>();
                    // The ship's class reference holds only a raw id, so the lookup is made with
                    // generation 0.
                    classEntity = ResolveEntity(world, new Torlavan.Api.EntityId(classRef.ClassEntityId, 0));
                    var classBuildCost = classEntity is not null && classEntity.Has<ShipClassStats>()
                        ? classEntity.Get<ShipClassStats>().TotalBuildCost
                        : 0.0;
                    // Negative damage costs are clamped to 0, which gives a zero multiplier and
                    // leads to the summary-only path below.
                    var damageCost = shipEntity.Has<ShipMaintenanceState>()
                        ? Math.Max(0.0, shipEntity.Get<ShipMaintenanceState>().DamageCost)
                        : 0.0;
                    // Repair charges the share of the class cost that is damaged. For example, a
                    // damage cost of 250 on a class that costs 1000 gives 0.25, so each mineral is
                    // charged at a quarter of its build amount.
                    multiplier = classBuildCost > 0
                        ? damageCost / classBuildCost
                        : 0;
                }

                break;
            }

            case ShipyardTaskType.Refit:
            case ShipyardTaskType.AutoRefit:
            {
                classEntity = ResolveEntity(world, normalizedClassId);
                var classBuildCost = classEntity is not null && classEntity.Has<ShipClassStats>()
                    ? classEntity.Get<ShipClassStats>().TotalBuildCost
                    : 0.0;
                // Refit scales minerals by the ratio of the task cost to the class cost. For
                // example, a task cost of 300 on a class that costs 1200 gives 0.25; a class with
                // no stats or a zero cost gives 0.
                multiplier = classBuildCost > 0
                    ? state.ShipyardTaskCost / classBuildCost
                    : 0;
                break;
            }
        }

        // When no class resolves, the class has no ClassBuildCost, or the multiplier is not
        // positive, no mineral rows are added and only the summary rows appear.
        if (classEntity is null || !classEntity.Has<ClassBuildCost>() || multiplier <= 0)
        {
            AddSummaryRows(grid, ref state, world);
            return;
        }

        // The colony comes from the UI selection first, then from the shipyard's own ColonyId; if
        // neither is available it is Invalid, which leaves the stock lookup empty.
        var colonyId = state.SelectedColonyId != Torlavan.Api.EntityId.Invalid
            ? state.SelectedColonyId
            : shipyardEntity is not null && shipyardEntity.Has<Torlavan4X.Core.Features.Shipyard.Components.Shipyard>()
                ? Torlavan4X.Core.Features.Shipyard.Systems.ShipyardUiStateSystem.NormalizeEntityId(shipyardEntity.Get<Torlavan4X.Core.Features.Shipyard.Components.Shipyard>().ColonyId)
                : Torlavan.Api.EntityId.Invalid;

        var stockHandles = colonyId != Torlavan.Api.EntityId.Invalid
            ? ShipyardUiController.BuildStockByHandle(world, colonyId)
            : [];
        var allResources = registry.Get<GameResource>();
        var cost = classEntity.Get<ClassBuildCost>();

        // Mineral rows are added in this fixed order, each amount scaled by the same multiplier,
        // with stockHandles giving the colony's available amounts.
        ShipyardUiController.AddMineralRowByResourceId(grid, allResources, "p4x.duranium", cost.Duranium * multiplier, stockHandles);
        ShipyardUiController.AddMineralRowByResourceId(grid, allResources, "p4x.neutronium", cost.Neutronium * multiplier, stockHandles);
        ShipyardUiController.AddMineralRowByResourceId(grid, allResources, "p4x.corbomite", cost.Corbomite * multiplier, stockHandles);
        ShipyardUiController.AddMineralRowByResourceId(grid, allResources, "p4x.tritanium", cost.Tritanium * multiplier, stockHandles);
        ShipyardUiController.AddMineralRowByResourceId(grid, allResources, "p4x.boronide", cost.Boronide * multiplier, stockHandles);
        ShipyardUiController.AddMineralRowByResourceId(grid, allResources, "p4x.mercassium", cost.Mercassium * multiplier, stockHandles);
        ShipyardUiController.AddMineralRowByResourceId(grid, allResources, "p4x.vendarite", cost.Vendarite * multiplier, stockHandles);
        ShipyardUiController.AddMineralRowByResourceId(grid, allResources, "p4x.sorium", cost.Sorium * multiplier, stockHandles);
        ShipyardUiController.AddMineralRowByResourceId(grid, allResources, "p4x.uridium", cost.Uridium * multiplier, stockHandles);
        ShipyardUiController.AddMineralRowByResourceId(grid, allResources, "p4x.corundium", cost.Corundium * multiplier, stockHandles);
        ShipyardUiController.AddMineralRowByResourceId(grid, allResources, "p4x.gallicite", cost.Gallicite * multiplier, stockHandles);

        AddSummaryRows(grid, ref state, world);
    }

    private static void AddSummaryRows(DataGridDefinition grid, ref ColonyManagementUiStateComponent state, IWorld world)
    {
        // The build-point row always comes first and carries only the formatted required cost; its
        // availability and colour are left null.
        grid.Rows!.Add(new Dictionary<string, object?>
        {
            ["id"] = "bp",
            ["mineral"] = "bp",
            ["required"] = ShipyardUiController.FormatWhole(state.ShipyardTaskCost),
            ["available"] = null,
            ["color"] = null,
            ["rowType"] = "buildPoint"
        });

        // The completion row is added only when a positive completion time is stored. Its
        // remaining text is the completion time minus the current simulation time, shown next to
        // the formatted game date.
        if (state.ShipyardTaskCompletionDate > 0)
        {
            var remainingText = ShipyardUiController.FormatRemainingDuration(
                state.ShipyardTaskCompletionDate - ShipyardUiStateSystem.GetCurrentSimulationTime(world));
            var dateText = Torlavan4X.Core.Features.EventLog.EventLogFeature.FormatGameTime(world, state.ShipyardTaskCompletionDate);
            grid.Rows!.Add(new Dictionary<string, object?>
            {
                ["id"] = "eta",
                ["mineral"] = "completion",
                ["required"] = null,
                ["available"] = null,
                ["color"] = null,
                ["rowType"] = "eta",
                ["eta"] = remainingText,
                ["date"] = dateText
            });
        }
    }

    /// <summary>
    /// Returns null for Invalid or negative ids. Otherwise it looks the id up as given, and if that
    /// fails with a non-zero generation it retries with generation 0, so ids that carry a stale or
    /// unknown generation can still resolve.
    /// </summary>
    private static IEntityRef? ResolveEntity(IWorld world, EntityId id)
    {
        if (id == Torlavan.Api.EntityId.Invalid || id.Id < 0)
        {
            return null;
        }

        var entity = world.GetEntity(id);
        if (entity is null && id.Generation != 0)
        {
            entity = world.GetEntity(new Torlavan.Api.EntityId(id.Id, 0));
        }

        return entity;
    }

    private static void SetTaskButtonActiveState(WidgetDefinition root, string buttonId, bool isActive)
    {
        if (WidgetUtils.FindById(root, buttonId) is not ButtonDefinition button)
        {
            return;
        }

        // The class list is rebuilt from scratch on each call, so a button that is no longer
        // active loses its selected class while keeping the base "ps-option" class.
        button.Classes ??= [];
        button.Classes.Clear();
        button.Classes.Add("ps-option");
        if (isActive)
        {
            button.Classes.Add("ps-option--selected");
        }
    }
}

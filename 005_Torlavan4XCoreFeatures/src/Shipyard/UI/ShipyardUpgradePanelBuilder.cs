/*
 * Syncs the shipyard upgrade panel widgets with the selected shipyard and the upgrade choices held
 * in ColonyManagementUiStateComponent. It reads the selected entity's Shipyard component once and
 * treats any UpgradeType other than None as an upgrade in progress, which hides the input rows,
 * cost grid and apply button. Outside that case, each input section is shown by its own Show* flag
 * from state. Retool grid rows, colony stock and mineral cost rows come from ShipyardUiController,
 * and the apply button gets a payload assembled from the state's ids and amounts. Only widgets are
 * written; the state is only read.
 */
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Shipyard.UI;

/// <summary>
/// Builds and populates the shipyard upgrade panel: selection buttons, inputs, cost grid, and apply button.
/// </summary>
internal sealed class ShipyardUpgradePanelBuilder
{
    public void Populate(WidgetDefinition root, IWorld world, IGameRegistry registry, ref ColonyManagementUiStateComponent state)
    {
        // Get shipyard entity for upgrade state checks
        IEntityRef? shipyardEntity = ShipyardUiController.ResolveSelectedShipyardEntity(world, state.SelectedShipyardId);
        // Falls back to default when there is no entity or Shipyard component; later reads of
        // Capacity and TooledClassId then see that default.
        var shipyard = shipyardEntity != null && shipyardEntity.Has<Torlavan4X.Core.Features.Shipyard.Components.Shipyard>()
            ? shipyardEntity.Get<Torlavan4X.Core.Features.Shipyard.Components.Shipyard>()
            : default;
        bool upgradeInProgress = shipyardEntity != null &&
            shipyardEntity.Has<Torlavan4X.Core.Features.Shipyard.Components.Shipyard>() &&
            shipyardEntity.Get<Torlavan4X.Core.Features.Shipyard.Components.Shipyard>().UpgradeType != ShipyardUpgradeType.None;

        var shipyardPayload = state.SelectedShipyardId != EntityId.Invalid
            ? new { Id = state.SelectedShipyardId.Id, Generation = state.SelectedShipyardId.Generation }
            : null;
        var retoolClassPayload = state.SelectedRetoolClassId != EntityId.Invalid
            ? new { Id = state.SelectedRetoolClassId.Id, Generation = state.SelectedRetoolClassId.Generation }
            : null;
        // The stored int is cast to the enum; 0 is treated as "no selection" by the apply button
        // check.
        var selectedActivity = (ShipyardUpgradeType)state.SelectedUpgradeType;

        // At most one option button gets the selected style, matching the current upgrade type.
        SetButtonSelected(root, "sy_btn_slipway", selectedActivity == ShipyardUpgradeType.AddSlipway);
        SetButtonSelected(root, "sy_btn_expand", selectedActivity == ShipyardUpgradeType.CustomCapacity);
        SetButtonSelected(root, "sy_btn_retool", selectedActivity == ShipyardUpgradeType.Retool);
        SetButtonSelected(root, "sy_btn_continual", selectedActivity == ShipyardUpgradeType.Continual);

        if (WidgetUtils.FindById(root, "sy_capacity_row") is StackDefinition capacityRow)
        {
            capacityRow.IsVisible = !upgradeInProgress && state.ShowShipyardCapacityInput;
        }

        if (WidgetUtils.FindById(root, "sy_capacity_amount") is InputDefinition capacityInput)
        {
            // Amounts of 0 or less show an empty input. Invariant culture keeps the digits free of
            // locale separators.
            capacityInput.Value = state.SelectedCapacityAmount > 0
                ? state.SelectedCapacityAmount.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : string.Empty;
        }

        bool canShowRetoolOptions = !upgradeInProgress && state.ShowShipyardRetoolClassSelect;
        // Rows are built only when the retool section can show. A null result counts the same as
        // an empty list, meaning no classes are available.
        List<Dictionary<string, object?>>? retoolClassRows = canShowRetoolOptions && shipyardEntity != null
            ? ShipyardUiController.BuildRetoolGridRows(world, registry, shipyardEntity)
            : null;
        var noRetoolClassesAvailable = retoolClassRows == null || retoolClassRows.Count == 0;

        if (WidgetUtils.FindById(root, "sy_retool_class_grid") is DataGridDefinition retoolGrid)
        {
            // When no rows were built, the grid keeps its earlier rows but is hidden below.
            if (retoolClassRows != null)
            {
                retoolGrid.Rows = retoolClassRows;
                string? selectedKey = state.SelectedRetoolClassId != EntityId.Invalid
                    ? ShipyardUiController.CreateEntityRowKey(state.SelectedRetoolClassId)
                    : null;

                // A remembered class that is no longer among the rows' "id" values, compared as
                // strings, is not highlighted. The state's selection itself is left unchanged.
                if (selectedKey != null && !retoolClassRows.Any(r => r.TryGetValue("id", out var id) &&
                    id?.ToString() == selectedKey))
                {
                    selectedKey = null;
                }

                retoolGrid.SelectedKey = selectedKey;
            }

            retoolGrid.IsVisible = canShowRetoolOptions && !noRetoolClassesAvailable;
        }

        // An invalid TooledClassId means the shipyard has no class tooled, which drives the
        // retool-first hint.
        bool currentlyRetooling = shipyardEntity != null && shipyard.TooledClassId == EntityId.Invalid;

        if (WidgetUtils.FindById(root, "sy_retool_first_hint") is AlertDefinition retoolFirstHint)
        {
            retoolFirstHint.IsVisible = !upgradeInProgress && state.ShowShipyardRetoolClassSelect && currentlyRetooling && !noRetoolClassesAvailable;
        }

        if (WidgetUtils.FindById(root, "sy_retool_no_classes") is PanelDefinition noRetoolClassesPanel)
        {
            noRetoolClassesPanel.IsVisible = !upgradeInProgress && state.ShowShipyardRetoolClassSelect && noRetoolClassesAvailable;
        }

        if (WidgetUtils.FindById(root, "sy_continual_row") is StackDefinition continualRow)
        {
            continualRow.IsVisible = !upgradeInProgress && state.ShowShipyardContinualTargetInput;
        }

        if (WidgetUtils.FindById(root, "sy_continual_target") is InputDefinition continualTargetInput)
        {
            continualTargetInput.Value = state.ShowShipyardContinualTargetInput && state.ContinualTargetCapacity > 0
                ? state.ContinualTargetCapacity.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : string.Empty;
        }

        if (WidgetUtils.FindById(root, "sy_continual_hint") is LabelDefinition continualHint)
        {
            // The shown capacity is the same bound the apply check uses, where the target must be
            // strictly greater.
            continualHint.Text = $"Must be greater than {(shipyardEntity != null ? shipyard.Capacity : 0)}";
        }

        if (WidgetUtils.FindById(root, "sy_activity_cost_grid") is DataGridDefinition activityCostGrid)
        {
            (activityCostGrid.Rows ??= []).Clear();
            double totalCost = state.ShipyardUpgradeCost;
            bool costVisible = !upgradeInProgress && totalCost > 0 && shipyardEntity != null;
            activityCostGrid.IsVisible = costVisible;
            if (costVisible)
            {
                var mineralRegistry = registry.Get<GameResource>();
                mineralRegistry.GetIndex("p4x.duranium");
                mineralRegistry.GetIndex("p4x.neutronium");
                // The cost is split evenly between the two minerals, and the BP row shows the full
                // amount. For example, a total of 1200 gives rows of 600 duranium, 600 neutronium
                // and 1200 BP. Stock comes from the shipyard's colony and is empty when that id is
                // invalid.
                double halfCost = totalCost / 2.0;
                Dictionary<int, double> stockByHandle = shipyard.ColonyId != EntityId.Invalid
                    ? ShipyardUiController.BuildStockByHandle(world, shipyard.ColonyId)
                    : [];
                ShipyardUiController.AddMineralRowByResourceId(activityCostGrid, mineralRegistry, "p4x.duranium", halfCost, stockByHandle);
                ShipyardUiController.AddMineralRowByResourceId(activityCostGrid, mineralRegistry, "p4x.neutronium", halfCost, stockByHandle);
                activityCostGrid.Rows.Add(new Dictionary<string, object?>
                {
                    ["id"] = "bp",
                    ["mineral"] = "bp",
                    ["required"] = ShipyardUiController.FormatWhole(totalCost),
                    ["available"] = null,
                    ["color"] = null,
                    ["rowType"] = "buildPoint"
                });
            }
        }

        if (WidgetUtils.FindById(root, "btn_sy_activity_apply") is ButtonDefinition applyButton)
        {
            // Each input counts as valid while it is hidden. A visible capacity needs at least 1,
            // a continual target must exceed the current capacity (10 fails and 11 passes at
            // capacity 10), and retool needs a chosen class.
            bool hasActivitySelection = state.SelectedUpgradeType != 0;
            bool capacityInputValid = !state.ShowShipyardCapacityInput
                || state.SelectedCapacityAmount >= 1;
            bool continualInputValid = !state.ShowShipyardContinualTargetInput || state.ContinualTargetCapacity > shipyard.Capacity;
            bool retoolClassValid = !state.ShowShipyardRetoolClassSelect || state.SelectedRetoolClassId != EntityId.Invalid;

            applyButton.IsVisible = !upgradeInProgress && hasActivitySelection;
            applyButton.IsEnabled = state.ShipyardSelected
                && hasActivitySelection
                && capacityInputValid
                && continualInputValid
                && retoolClassValid;
            // There is no payload without a selected shipyard. Otherwise every field is sent, even
            // those not relevant to the chosen upgrade type.
            applyButton.CommandPayload = shipyardPayload == null
                ? null
                : new
                {
                    ShipyardId = shipyardPayload,
                    UpgradeType = state.SelectedUpgradeType,
                    RetoolClassId = retoolClassPayload,
                    ContinualTargetCapacity = state.ContinualTargetCapacity,
                    CapacityAmount = state.SelectedCapacityAmount
                };
        }
    }

    /// <summary>
    /// Resets the class list to the base option class on every refresh, so a stale selected style
    /// is removed; any other classes on the button are dropped as well.
    /// </summary>
    private static void SetButtonSelected(WidgetDefinition root, string buttonId, bool selected)
    {
        if (WidgetUtils.FindById(root, buttonId) is ButtonDefinition button)
        {
            (button.Classes ??= []).Clear();
            button.Classes.Add("ps-option");
            if (selected)
                button.Classes.Add("ps-option--selected");
        }
    }
}

/*
 * Fills the shipyard detail panel from the UI state and the selected shipyard's component.
 * Populate sets panel visibility, then resolves the selected shipyard and stops if nothing is
 * selected or the entity lacks a shipyard component. Only after that does it run the header pass
 * and then the activity pass, and both read the same component by reference. The header counts the
 * selected colony's tasks on this shipyard to derive free slipways. The activity pass switches
 * between the picker and progress regions, computes progress and a live completion estimate, and
 * puts command payloads on the pause and cancel buttons.
 */
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.EventLog;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Features.Shipyard.Calculations;
using Torlavan4X.Core.Features.Shipyard.Systems;
using ShipyardComponent = Torlavan4X.Core.Features.Shipyard.Components.Shipyard;

namespace Torlavan4X.Core.Features.Shipyard.UI;

// Populates the "Shipyard Details" side panel for the selected shipyard.
// Shows the shipyard header (name, type badge, capacity/slipway summary)
// and the currently assigned activity (upgrade progress, retool, continual).
// Idle shipyards have no assigned activity.
internal sealed class ShipyardDetailPanelBuilder
{
    public void Populate(WidgetDefinition root, IWorld world, IGameRegistry registry, ref ColonyManagementUiStateComponent state)
    {
        // Visibility is applied before the selection checks, so the panel still follows the state
        // flag even when the method returns early with nothing selected.
        var panel = WidgetUtils.FindById(root, "sy_detail_panel") as PanelDefinition;
        if (panel != null)
            panel.IsVisible = state.ShowShipyardDetailPanel;

        if (!state.ShipyardSelected || state.SelectedShipyardId == EntityId.Invalid)
            return;

        var shipyardEntity = ShipyardUiController.ResolveSelectedShipyardEntity(world, state.SelectedShipyardId);
        // A resolved entity without a shipyard component is handled like no selection: neither
        // pass runs, so the widgets keep whatever values they already had.
        if (shipyardEntity == null || !shipyardEntity.Has<ShipyardComponent>())
            return;

        PopulateHeader(root, world, shipyardEntity, ref state);
        PopulateActiveActivity(root, world, shipyardEntity);
    }

    private void PopulateHeader(WidgetDefinition root, IWorld world, IEntityRef shipyardEntity, ref ColonyManagementUiStateComponent state)
    {
        ref var shipyard = ref shipyardEntity.Get<ShipyardComponent>();

        var nameLabel = WidgetUtils.FindById(root, "sy_detail_name") as LabelDefinition;
        if (nameLabel != null)
            nameLabel.Text = ShipyardUiController.ResolveEntityName(shipyardEntity);

        var typeBadge = WidgetUtils.FindById(root, "sy_detail_type_badge") as LabelDefinition;
        if (typeBadge != null)
        {
            typeBadge.Text = ShipyardUiController.GetShipyardTypeLabel(shipyard.Type);
            // Each known shipyard type maps to its own badge colour; any other value falls back to
            // the default variant.
            var typeVariant = shipyard.Type switch
            {
                ShipyardType.Naval => "ps-badge--primary",
                ShipyardType.Commercial => "ps-badge--success",
                ShipyardType.Repair => "ps-badge--warning",
                _ => "ps-badge--default"
            };
            // The class list is rebuilt on every populate so variants from an earlier shipyard
            // type do not pile up; a null list is created first.
            typeBadge.Classes ??= new List<string>();
            typeBadge.Classes.Clear();
            typeBadge.Classes.Add("ps-badge");
            typeBadge.Classes.Add(typeVariant);
            typeBadge.Classes.Add("ps-sy-detail-type-badge");
        }

        var selectedColonyId = ShipyardUiController.NormalizeEntityId(state.SelectedColonyId);
        int taskCount = 0;
        // Counts tasks that belong to both the selected colony and this shipyard. Colony ids on
        // both sides pass through NormalizeEntityId, while the shipyard match compares only the Id
        // field and ignores the generation.
        world.ForEach<ShipyardTask>((_, ref task) =>
        {
            if (ShipyardUiController.NormalizeEntityId(task.ColonyId) != selectedColonyId)
                return;
            if (task.ShipyardId.Id != shipyardEntity.Id.Id)
                return;
            taskCount++;
        });
        // Free slipways are floored at zero: with 3 slipways and 4 matching tasks the result is 0,
        // not -1.
        int availableSlipways = Math.Max(0, shipyard.Slipways - taskCount);

        var capacityLabel = WidgetUtils.FindById(root, "sy_detail_stat_capacity") as LabelDefinition;
        if (capacityLabel != null)
            capacityLabel.Text = ShipyardUiController.FormatWhole(shipyard.Capacity);

        var slipwaysLabel = WidgetUtils.FindById(root, "sy_detail_stat_slipways") as LabelDefinition;
        if (slipwaysLabel != null)
            slipwaysLabel.Text = shipyard.Slipways.ToString();

        var availableLabel = WidgetUtils.FindById(root, "sy_detail_stat_available") as LabelDefinition;
        if (availableLabel != null)
            availableLabel.Text = availableSlipways.ToString();
    }

    private void PopulateActiveActivity(WidgetDefinition root, IWorld world, IEntityRef shipyardEntity)
    {
        ref var shipyard = ref shipyardEntity.Get<ShipyardComponent>();
        // Any upgrade type other than None counts as an active activity and selects the active
        // layout below.
        bool hasActiveActivity = shipyard.UpgradeType != ShipyardUpgradeType.None;

        // Toggle the two mutually-exclusive regions of sy_active_activity.
        var activityHost = WidgetUtils.FindById(root, "sy_active_activity") as StackDefinition;
        if (activityHost != null)
            activityHost.IsVisible = hasActiveActivity;

        if (!hasActiveActivity)
        {
            // Idle mode: the activity pickers are shown.
            var activitySelect = WidgetUtils.FindById(root, "sy_activity_select") as StackDefinition;
            if (activitySelect != null)
                activitySelect.IsVisible = true;
            var activityApply = WidgetUtils.FindById(root, "btn_sy_activity_apply") as ButtonDefinition;
            if (activityApply != null)
                activityApply.IsVisible = true;
        }

        if (hasActiveActivity)
        {
            // Active mode: the activity pickers (type dropdown, Apply) are not rendered.
            var activitySelect = WidgetUtils.FindById(root, "sy_activity_select") as StackDefinition;
            if (activitySelect != null)
                activitySelect.IsVisible = false;
            var activityApply = WidgetUtils.FindById(root, "btn_sy_activity_apply") as ButtonDefinition;
            if (activityApply != null)
                activityApply.IsVisible = false;

            // These configuration rows are hidden only in active mode; the idle branch above does
            // not touch them, so this method leaves their visibility unchanged there.
            var capacityRow = WidgetUtils.FindById(root, "sy_capacity_row") as StackDefinition;
            if (capacityRow != null)
                capacityRow.IsVisible = false;

            var retoolClassGrid = WidgetUtils.FindById(root, "sy_retool_class_grid") as DataGridDefinition;
            if (retoolClassGrid != null)
                retoolClassGrid.IsVisible = false;

            var retoolHint = WidgetUtils.FindById(root, "sy_retool_first_hint") as AlertDefinition;
            if (retoolHint != null)
                retoolHint.IsVisible = false;

            var continualRow = WidgetUtils.FindById(root, "sy_continual_row") as StackDefinition;
            if (continualRow != null)
                continualRow.IsVisible = false;

            var costGrid = WidgetUtils.FindById(root, "sy_activity_cost_grid") as DataGridDefinition;
            if (costGrid != null)
                costGrid.IsVisible = false;
        }

        // In idle mode the badge, progress bar, ETA and buttons below are not updated and keep
        // their previous contents.
        if (!hasActiveActivity)
            return;

        var badge = WidgetUtils.FindById(root, "sy_activity_badge") as LabelDefinition;
        if (badge != null)
        {
            badge.Text = ShipyardUiController.DescribeActivity(world, shipyard);
            // Retool and Continual each get their own colour; every other active type uses the
            // primary variant.
            var progressVariant = shipyard.UpgradeType switch
            {
                ShipyardUpgradeType.Retool => "ps-badge--warning",
                ShipyardUpgradeType.Continual => "ps-badge--accent",
                _ => "ps-badge--primary"
            };
            badge.Classes ??= new List<string>();
            badge.Classes.Clear();
            badge.Classes.Add("ps-badge");
            badge.Classes.Add(progressVariant);
        }

        var progressBar = WidgetUtils.FindById(root, "sy_activity_progress") as ProgressBarDefinition;
        if (progressBar != null)
        {
            // Continual progress is current capacity over target capacity, clamped to 0–100:
            // capacity 8000 with target 10000 gives 80. A target of zero or less yields 0.
            if (shipyard.UpgradeType == ShipyardUpgradeType.Continual)
            {
                progressBar.Value = shipyard.CapacityTarget > 0
                    ? Math.Clamp((double)shipyard.Capacity / (double)shipyard.CapacityTarget, 0.0, 1.0) * 100
                    : 0;
                progressBar.Variant = "success";
            }
            else if (shipyard.RequiredBP > 0)
            {
                // Other activities report completed over required build points, clamped so that
                // overshoot shows 100; a RequiredBP of zero or less falls through to the 0 branch.
                progressBar.Value = Math.Clamp(shipyard.CompletedBP / shipyard.RequiredBP, 0.0, 1.0) * 100;
                progressBar.Variant = "default";
            }
            else
            {
                progressBar.Value = 0;
                progressBar.Variant = "default";
            }
        }

        var etaLabel = WidgetUtils.FindById(root, "sy_activity_eta") as LabelDefinition;
        if (etaLabel != null)
        {
            if (shipyard.Paused)
            {
                etaLabel.Text = "Paused";
            }
            else
            {
                // Live estimate: divide remaining work by the assigned colony's
                // current shipbuilding output.
                const double SecondsPerYear = 365.0 * 86400.0;
                // Without a valid colony, the colony shipbuilding rate passed to
                // ComputeModificationRate is 0.
                var colonyEntity = shipyard.ColonyId == EntityId.Invalid ? null : world.GetEntity(shipyard.ColonyId);
                double colonyShipbuildingRate = colonyEntity != null
                    ? ShipyardUiStateSystem.ComputeColonyShipbuildingRate(world, colonyEntity)
                    : 0.0;
                double rate = ShipyardBuildRate.ComputeModificationRate(ref shipyard, colonyShipbuildingRate);
                // For Continual, the remaining work is the preview cost of reaching the current
                // capacity target rather than a build-point difference. Other types use required
                // minus completed, floored at 0.
                double remainingWork = shipyard.UpgradeType == ShipyardUpgradeType.Continual
                    ? ShipyardUiStateSystem.ComputeUpgradePreviewCost(world, shipyardEntity, shipyard.UpgradeType, shipyard.RetoolClassId, shipyard.CapacityTarget)
                    : Math.Max(0.0, shipyard.RequiredBP - shipyard.CompletedBP);
                var currentTime = ShipyardUiStateSystem.GetCurrentSimulationTime(world);
                // The rate is treated as work per year: 50 remaining at a rate of 100 gives 0.5
                // years, which is 15,768,000 seconds past the current time. A rate of zero or less
                // sets the ETA to 0, which shows "-" and clears the completion date.
                double etaSeconds = rate > 0.0 ? currentTime + (remainingWork / rate) * SecondsPerYear : 0.0;
                // The label shows a duration from now, so the current time is subtracted back out
                // of the absolute ETA.
                etaLabel.Text = etaSeconds <= 0 ? "-" : ShipyardUiController.FormatRemainingDuration(etaSeconds - currentTime);

                // The completion date is derived from the same live estimate.
                var dateTimeLabel = WidgetUtils.FindById(root, "sy_activity_datetime") as DateTimeDefinition;
                if (dateTimeLabel != null)
                    dateTimeLabel.Value = etaSeconds <= 0 ? null : EventLogFeature.FormatGameTime(world, etaSeconds);
            }
        }

        var pauseButton = WidgetUtils.FindById(root, "btn_sy_pause_activity") as ButtonDefinition;
        if (pauseButton != null)
        {
            pauseButton.Text = shipyard.Paused ? "Resume" : "Pause";
            // One button toggles both ways, and its text follows the paused flag. Its payload
            // carries Id and Generation directly, while the cancel payload below nests them under
            // ShipyardId.
            pauseButton.CommandPayload = new { Id = shipyardEntity.Id.Id, Generation = shipyardEntity.Id.Generation };
        }

        var cancelButton = WidgetUtils.FindById(root, "btn_sy_cancel_activity") as ButtonDefinition;
        if (cancelButton != null)
            cancelButton.CommandPayload = new { ShipyardId = new { Id = shipyardEntity.Id.Id, Generation = shipyardEntity.Id.Generation } };
    }
}

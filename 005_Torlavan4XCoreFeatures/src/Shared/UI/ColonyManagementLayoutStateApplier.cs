/*
 * Copies a stored colony-management UI state onto a layout tree. It sets the active tab, which tab
 * items are enabled, and the visibility of shipyard, industry, research, wealth, ground-training,
 * SpaceMaster and colony modals and controls. It also writes input values and the rename and
 * abandon prompt text. Every setter looks a widget up by id and writes only when one exists with
 * the expected widget type, so a missing id or a widget of another type is silently skipped. It
 * only writes to the layout and never reads back from it, so it can run after the tabs have been
 * populated.
 */
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Shared.UI
{
    internal static class ColonyManagementLayoutStateApplier
    {
        /// <summary>
        /// Each call overwrites every property it touches with the current state values, so a
        /// property never keeps a value left over from earlier state.
        /// </summary>
        internal static void ApplyStateToLayout(
            WidgetDefinition root,
            ColonyManagementUiStateComponent state)
        {
            if (WidgetUtils.FindById(root, "colony_tabs") is TabContainerDefinition tabs)
            {
                // The stored index is copied without a range check.
                tabs.ActiveIndex = state.SelectedTabIndex;
            }

            var hasSelection = state.SelectedColonyId != EntityId.Invalid;
            // Disable industry/mining/shipyards/research/etc. tab items when the
            // colony is abandoned. Summary stays enabled whenever a colony
            // is selected.
            var selectedAndOwned = hasSelection && !state.SelectedColonyIsAbandoned;
            // Only the listed tab items are toggled; any other tab item keeps whatever enablement
            // the layout already has.
            SetTabEnabled(root, "tabitem_colony_summary", hasSelection);
            // Example: a selected abandoned colony has hasSelection true and selectedAndOwned
            // false, so only the summary tab stays enabled.
            SetTabEnabled(root, "tabitem_colony_industry", selectedAndOwned);
            SetTabEnabled(root, "tabitem_colony_mining", selectedAndOwned);
            SetTabEnabled(root, "tabitem_colony_shipyards", selectedAndOwned);
            SetTabEnabled(root, "tabitem_colony_shipyard_tasks", selectedAndOwned);
            SetTabEnabled(root, "tabitem_colony_research", selectedAndOwned);
            SetTabEnabled(root, "tabitem_colony_gu_training", selectedAndOwned);
            SetTabEnabled(root, "tabitem_colony_wealth", selectedAndOwned);
            SetTabEnabled(root, "tabitem_colony_terraform", selectedAndOwned);
            SetTabEnabled(root, "tabitem_colony_ground_training", selectedAndOwned);
            SetTabEnabled(root, "tabitem_colony_civilian", selectedAndOwned);

            SetSelectVisibility(root, "select_shipyard_retool_class", state.ShowShipyardRetoolClassSelect);
            // Each label and its control share one flag, so a caption never shows without its
            // field.
            SetLabelVisibility(root, "label_shipyard_target_capacity", state.ShowShipyardContinualTargetInput);
            SetInputVisibility(root, "input_shipyard_target_capacity", state.ShowShipyardContinualTargetInput);
            SetLabelVisibility(root, "label_shipyard_task_class", state.ShowShipyardTaskClassSelect);
            SetSelectVisibility(root, "select_shipyard_task_class", state.ShowShipyardTaskClassSelect);
            SetLabelVisibility(root, "label_shipyard_task_name", state.ShowShipyardTaskShipNameInput);
            SetInputVisibility(root, "input_shipyard_task_name", state.ShowShipyardTaskShipNameInput);
            SetLabelVisibility(root, "label_shipyard_task_ship", state.ShowShipyardTaskShipSelect);
            SetSelectVisibility(root, "select_shipyard_task_ship", state.ShowShipyardTaskShipSelect);
            SetLabelVisibility(root, "label_shipyard_task_fleet", state.ShowShipyardTaskFleetSelect);
            SetSelectVisibility(root, "select_shipyard_task_fleet", state.ShowShipyardTaskFleetSelect);
            // The industry add controls appear once a template is selected;
            // the queue actions are always shown.
            SetGridVisibility(root, "industry_add_controls", state.IndustryTemplateSelected);
            // Forced visible on every apply, regardless of state.
            SetStackVisibility(root, "industry_queue_actions", true);
            SetModalVisibility(root, "industry_cancel_modal", state.IndustryCancelModalVisible);
            SetModalVisibility(root, "industry_modify_modal", state.IndustryModifyModalVisible);
            SetModalVisibility(root, "modal_wealth_creation_rate", state.WealthCreationRateModalVisible);
            SetModalVisibility(root, "modal_wealth_balance", state.WealthBalanceModalVisible);
            // The research action buttons show only while a queue item is selected in the research
            // sub-state.
            SetStackVisibility(root, "research_action_button_bar", state.Research.QueueItemSelected);
            // false hides the controls row, the tech/scientist grid and the description panel
            // together.
            SetResearchDisplayModeVisibility(root, state.ResearchIsNormalMode);
            // Each research flag drives two modal ids, so both ids stay in step.
            SetResearchModalVisibility(
                root,
                state.Research.CancelConfirmVisible,
                state.Research.RemoveQueueConfirmVisible);

            SetModalVisibility(root, "modal_ground_training_rename", state.GroundTrainingRenameModalVisible);
            SetModalVisibility(root, "modal_ground_training_clear_queue", state.GroundTrainingClearQueueConfirmVisible);
            SetModalVisibility(root, "modal_ground_training_delete_confirm", state.GroundTrainingDeleteConfirmVisible);

            SetModalVisibility(root, "modal_sm_create_shipyard", state.SmShipyardCreateModalVisible);
            SetModalVisibility(root, "modal_sm_edit_fuel", state.SmFuelEditModalVisible);
            SetModalVisibility(root, "modal_sm_edit_msp", state.SmMspEditModalVisible);
            SetModalVisibility(root, "modal_sm_terraform_set_atm", state.SmTerraformAtmModalVisible);
            SetModalVisibility(root, "modal_sm_terraform_set_hydro", state.SmTerraformHydroModalVisible);
            // Input values are rewritten from the state on every apply, so typed text persists
            // only if it is stored in the state component.
            SetInputValue(root, "input_sm_terraform_atm", state.SmTerraformAtmInput.ToString());
            SetInputValue(root, "input_sm_terraform_hydro", state.SmTerraformHydroInput.ToString());
            SetModalVisibility(root, "modal_sm_scrap_installation_confirm", state.SmCivilianScrapConfirmVisible);
            SetModalVisibility(root, "modal_sm_add_installation", state.SmCivilianAddInstallModalVisible);

            SetModalVisibility(root, "modal_rename_colony", state.RenameColonyModalVisible);
            SetModalVisibility(root, "modal_abandon_colony_confirm", state.AbandonColonyConfirmVisible);
            SetModalVisibility(root, "modal_abandon_colony_installations_confirm", state.AbandonColonyInstallationsConfirmVisible);
            // One name string fills all three prompts, keeping the rename and both abandon dialogs
            // consistent.
            var colonyName = state.SelectedColonyName.ToString();
            SetLabelText(root, "lbl_rename_colony_prompt", $"New name for {colonyName}:");
            SetInputValue(root, "input_rename_colony_name", state.PendingRenameColonyName.ToString());
            SetLabelText(root, "lbl_abandon_colony_confirm_body", $"Abandon {colonyName}? Its queues, projects and leader posts are cleared.");
            SetLabelText(
                root,
                "lbl_abandon_colony_installations_confirm_body",
                $"{colonyName} still has {state.PendingAbandonmentInstallationCount} installations. Abandon it with them?");
        }

        private static void SetLabelText(WidgetDefinition root, string targetId, string text)
        {
            if (WidgetUtils.FindById(root, targetId) is LabelDefinition labelDef)
            {
                labelDef.Text = text;
            }
        }

        private static void SetInputValue(WidgetDefinition root, string targetId, string value)
        {
            if (WidgetUtils.FindById(root, targetId) is InputDefinition inputDef)
            {
                inputDef.Value = value;
            }
        }

        /// <summary>
        /// The enabled flag is stored inverted, so true clears IsDisabled.
        /// </summary>
        private static void SetTabEnabled(WidgetDefinition root, string targetId, bool isEnabled)
        {
            if (WidgetUtils.FindById(root, targetId) is TabItemDefinition item)
            {
                item.IsDisabled = !isEnabled;
            }
        }

        /// <summary>
        /// This setter and the ones after it share one pattern: look up by id, check the concrete
        /// definition type, then set one property. An id that points to a different widget type is
        /// ignored without error.
        /// </summary>
        private static void SetSelectVisibility(WidgetDefinition root, string targetId, bool isVisible)
        {
            if (WidgetUtils.FindById(root, targetId) is SelectDefinition selectDef)
            {
                selectDef.IsVisible = isVisible;
            }
        }

        private static void SetLabelVisibility(WidgetDefinition root, string targetId, bool isVisible)
        {
            if (WidgetUtils.FindById(root, targetId) is LabelDefinition labelDef)
            {
                labelDef.IsVisible = isVisible;
            }
        }

        private static void SetInputVisibility(WidgetDefinition root, string targetId, bool isVisible)
        {
            if (WidgetUtils.FindById(root, targetId) is InputDefinition inputDef)
            {
                inputDef.IsVisible = isVisible;
            }
        }

        private static void SetGridVisibility(WidgetDefinition root, string targetId, bool isVisible)
        {
            if (WidgetUtils.FindById(root, targetId) is GridDefinition grid)
            {
                grid.IsVisible = isVisible;
            }
        }

        private static void SetStackVisibility(WidgetDefinition root, string targetId, bool isVisible)
        {
            if (WidgetUtils.FindById(root, targetId) is StackDefinition stack)
            {
                stack.IsVisible = isVisible;
            }
        }

        private static void SetModalVisibility(WidgetDefinition root, string targetId, bool isVisible)
        {
            if (WidgetUtils.FindById(root, targetId) is ModalDefinition modal)
            {
                modal.IsVisible = isVisible;
            }
        }

        /// <summary>
        /// Each flag controls two modal ids, so both always match.
        /// </summary>
        private static void SetResearchModalVisibility(
            WidgetDefinition root,
            bool researchCancelVisible,
            bool researchRemoveQueueVisible)
        {
            SetModalVisibility(root, "research_cancel_modal", researchCancelVisible);
            SetModalVisibility(root, "modal_research_cancel_confirm", researchCancelVisible);
            SetModalVisibility(root, "research_remove_queue_modal", researchRemoveQueueVisible);
            SetModalVisibility(root, "modal_research_remove_queue_confirm", researchRemoveQueueVisible);
        }

        /// <summary>
        /// Normal mode shows the research controls row, the tech/scientist grid and the description
        /// panel; any other mode hides all three.
        /// </summary>
        private static void SetResearchDisplayModeVisibility(WidgetDefinition root, bool isNormalMode)
        {
            SetGridVisibility(root, "research_controls_row", isNormalMode);
            SetGridVisibility(root, "research_tech_scientist_grid", isNormalMode);
            SetPanelVisibility(root, "research_project_description_panel", isNormalMode);
        }

        private static void SetPanelVisibility(WidgetDefinition root, string targetId, bool isVisible)
        {
            if (WidgetUtils.FindById(root, targetId) is PanelDefinition panel)
            {
                panel.IsVisible = isVisible;
            }
        }
    }
}

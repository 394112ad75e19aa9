/*
 * Turns the current colony management layout into a flat list of property updates, and sends only
 * the ones whose values changed since the previous call. BuildRefreshPatches looks up each known
 * widget by id. The small Add helpers each check that widget's runtime type and queue one
 * PatchEntry per property they read, so ids that are missing or bound to another widget type add
 * nothing. A few visibility flags, the matching-scientists filter and the research queue payload
 * come from the optional UI state component instead of the layout. FilterChangedPatches then
 * compares every candidate with the caller's cache, keyed by target id and property name. It emits
 * the changed entries in candidate order and writes their values back, so the same dictionary has
 * to be passed on every refresh for the diff to mean anything.
 */
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;

namespace Torlavan4X.Core.Features.Shared.UI;

/// <summary>
/// Builds a complete Widget_UpdateProperty list for the colony management widget
/// without dispatching nested widget commands.
/// </summary>
internal static partial class ColonyManagementPatchBuilder
{
    /// <summary>
    /// Returns one patch entry per widget property whose rendered value differs from the supplied cache.
    /// </summary>
    internal static List<object> BuildRefreshPatches(
        Torlavan.Api.UI.Serialization.WidgetDefinition layout,
        Torlavan4X.Core.Components.ColonyManagementUiStateComponent? maybeState,
        Dictionary<string, object> cache)
    {
        // Candidates keep the order in which they are added, and the result keeps that order. When
        // a target and property is queued twice, the second entry is compared against the value
        // the first entry has just written into the cache.
        List<PatchEntry> candidates = new List<PatchEntry>();

        // Tab container: sync ActiveIndex only when a colony is selected.
        bool colonySelected = maybeState.HasValue && maybeState.Value.SelectedColonyId != EntityId.Invalid;
        // The as cast yields null when the id is absent or names a widget that is not a tab
        // container, and every use of tabs below then either skips or falls back.
        var tabs = WidgetUtils.FindById(layout, "colony_tabs") as TabContainerDefinition;
        // ActiveIndex is queued only while a colony is selected. With no selection no entry exists
        // for this key, so the cache keeps the index it last sent and nothing goes out for it.
        if (tabs is not null && colonySelected)
        {
            candidates.Add(new PatchEntry("colony_tabs", "ActiveIndex", tabs.ActiveIndex));
        }

        // Content tab visibility.
        int activeTabIndex = tabs?.ActiveIndex ?? 0;
        // Each placeholder is visible only when no colony is selected and the active index equals
        // its fixed number. A missing tab container counts as index 0. Example: with no selection
        // and ActiveIndex 2, tab_mining_no_colony becomes true and every other placeholder in this
        // list becomes false. Once a colony is selected, all of them become false.
        candidates.Add(new PatchEntry("tab_summary_no_colony",     "IsVisible", !colonySelected && activeTabIndex == 0));
        candidates.Add(new PatchEntry("tab_industry_no_colony",    "IsVisible", !colonySelected && activeTabIndex == 1));
        candidates.Add(new PatchEntry("tab_mining_no_colony",      "IsVisible", !colonySelected && activeTabIndex == 2));
        candidates.Add(new PatchEntry("tab_research_no_colony",    "IsVisible", !colonySelected && activeTabIndex == 5));
        candidates.Add(new PatchEntry("tab_wealth_no_colony",      "IsVisible", !colonySelected && activeTabIndex == 7));
        candidates.Add(new PatchEntry("tab_terraform_no_colony",   "IsVisible", !colonySelected && activeTabIndex == 10));
        candidates.Add(new PatchEntry("tab_ground_training_no_colony", "IsVisible", !colonySelected && activeTabIndex == 9));
        candidates.Add(new PatchEntry("tab_civilian_no_colony",    "IsVisible", !colonySelected && activeTabIndex == 8));
        candidates.Add(new PatchEntry("tab_gu_training_no_colony", "IsVisible", !colonySelected && activeTabIndex == 6));
        candidates.Add(new PatchEntry("tab_gu_stockpile_no_colony", "IsVisible", !colonySelected && activeTabIndex == 9));
        candidates.Add(new PatchEntry("tab_governor_no_colony",    "IsVisible", !colonySelected && activeTabIndex == 11));
        // maybeState?.Flag == true is false both for a null state and for a false flag. So these
        // three content areas are hidden whenever no colony is selected, whatever the stored flags
        // say.
        candidates.Add(new PatchEntry("tab_shipyards_content",     "IsVisible", colonySelected && maybeState?.ShipyardTabVisible == true));
        candidates.Add(new PatchEntry("tab_sytasks_content",       "IsVisible", colonySelected && maybeState?.ShipyardTasksTabVisible == true));
        candidates.Add(new PatchEntry("sy_detail_panel",           "IsVisible", colonySelected && maybeState?.ShowShipyardDetailPanel == true));

        // colony_tree: Nodes and FilterText.
        var colonyTree = WidgetUtils.FindById(layout, "colony_tree") as TreeDefinition;
        // Nodes and FilterText are queued together only when the id resolves to a TreeDefinition.
        // Nodes is compared with Equals, so unless its type overrides Equals, a rebuilt collection
        // with identical contents still counts as changed.
        if (colonyTree is not null)
        {
            candidates.Add(new PatchEntry("colony_tree", "Nodes", colonyTree.Nodes));
            candidates.Add(new PatchEntry("colony_tree", "FilterText", colonyTree.FilterText));
        }

        // A null input value is sent as an empty string. The client therefore always receives a
        // string, and a cleared field compares equal to an earlier empty one instead of differing
        // from it as null would.
        var colonyTreeSearchInput = WidgetUtils.FindById(layout, "input_colony_tree_search") as InputDefinition;
        if (colonyTreeSearchInput is not null)
        {
            candidates.Add(new PatchEntry("input_colony_tree_search", "Value", colonyTreeSearchInput.Value ?? string.Empty));
        }

        // Path is taken as-is from the breadcrumbs widget, and only when that id is a
        // BreadcrumbsDefinition.
        var breadcrumbs = WidgetUtils.FindById(layout, "colony_breadcrumbs") as BreadcrumbsDefinition;
        if (breadcrumbs is not null)
        {
            candidates.Add(new PatchEntry("colony_breadcrumbs", "Path", breadcrumbs.Path));
        }

        // Tab disabled / warning / error / meta states.
        AddCheckboxStatePatch(layout, candidates, "checkbox_colony_show_abandoned");
        // Every tab item contributes four entries: IsDisabled, IsWarning, IsError and MetaText.
        // The twelve calls here can therefore queue up to forty-eight candidates.
        AddTabStatePatch(layout, candidates, "tabitem_colony_summary");
        AddTabStatePatch(layout, candidates, "tabitem_colony_industry");
        AddTabStatePatch(layout, candidates, "tabitem_colony_mining");
        AddTabStatePatch(layout, candidates, "tabitem_colony_shipyards");
        AddTabStatePatch(layout, candidates, "tabitem_colony_shipyard_tasks");
        AddTabStatePatch(layout, candidates, "tabitem_colony_research");
        AddTabStatePatch(layout, candidates, "tabitem_colony_gu_training");
        AddTabStatePatch(layout, candidates, "tabitem_colony_wealth");
        AddTabStatePatch(layout, candidates, "tabitem_colony_terraform");
        AddTabStatePatch(layout, candidates, "tabitem_colony_ground_training");
        AddTabStatePatch(layout, candidates, "tabitem_colony_gu_stockpile");
        AddTabStatePatch(layout, candidates, "tabitem_colony_civilian");

        // This is the same Nodes and FilterText pair as colony_tree, read from the industry tree,
        // with its search input handled the same way as the colony search box.
        var industryTree = WidgetUtils.FindById(layout, "industry_tree") as TreeDefinition;
        if (industryTree is not null)
        {
            candidates.Add(new PatchEntry("industry_tree", "Nodes", industryTree.Nodes));
            candidates.Add(new PatchEntry("industry_tree", "FilterText", industryTree.FilterText));
        }

        var industryTreeSearchInput = WidgetUtils.FindById(layout, "input_industry_tree_search") as InputDefinition;
        if (industryTreeSearchInput is not null)
        {
            candidates.Add(new PatchEntry("input_industry_tree_search", "Value", industryTreeSearchInput.Value ?? string.Empty));
        }

        // Each rate and count label sends only its Text, including a null Text, because
        // AddTextPatch does not normalize it the way input values are normalized.
        AddTextPatch(layout, candidates, "lbl_industry_construction_rate");
        AddTextPatch(layout, candidates, "lbl_industry_construction_count");
        AddTextPatch(layout, candidates, "lbl_industry_ordnance_rate");
        AddTextPatch(layout, candidates, "lbl_industry_ordnance_count");
        AddTextPatch(layout, candidates, "lbl_industry_fighter_rate");
        AddTextPatch(layout, candidates, "lbl_industry_fighter_count");
        AddTextPatch(layout, candidates, "lbl_industry_refinery_rate");
        AddTextPatch(layout, candidates, "lbl_industry_refinery_count");
        AddTextPatch(layout, candidates, "lbl_industry_maintenance_rate");
        AddTextPatch(layout, candidates, "lbl_industry_maintenance_count");
        // Each progress bar sends both Value and Variant, so a change in either one is detected
        // separately.
        AddProgressBarPatch(layout, candidates, "bar_industry_utilization_c");
        AddProgressBarPatch(layout, candidates, "bar_industry_utilization_o");
        AddProgressBarPatch(layout, candidates, "bar_industry_utilization_f");
        AddProgressBarPatch(layout, candidates, "bar_industry_utilization_r");
        AddProgressBarPatch(layout, candidates, "bar_industry_utilization_m");

        // HeaderActions is sent as a whole value for these two panels only. Like other reference
        // values, it is reported whenever Equals says the new value differs from the cached one.
        var refineryHeaderActions = WidgetUtils.FindById(layout, "cap_card_refinery") as PanelDefinition;
        if (refineryHeaderActions is not null)
        {
            candidates.Add(new PatchEntry("cap_card_refinery", "HeaderActions", refineryHeaderActions.HeaderActions));
        }

        var maintenanceHeaderActions = WidgetUtils.FindById(layout, "cap_card_maintenance") as PanelDefinition;
        if (maintenanceHeaderActions is not null)
        {
            candidates.Add(new PatchEntry("cap_card_maintenance", "HeaderActions", maintenanceHeaderActions.HeaderActions));
        }

        // These three ids are queued again near the end of the method. Both rounds read the same
        // widget, so the later entries match the values these ones just stored and add nothing to
        // the result.
        AddVisibilityPatch<GridDefinition>(layout, candidates, "industry_contextual_add_controls");
        AddInputValuePatch(layout, candidates, "input_industry_contextual_amount");
        // AddButtonStatePatch queues IsEnabled and CommandPayload. The later AddButtonEnabledPatch
        // for the same id repeats only IsEnabled.
        AddButtonStatePatch(layout, candidates, "btn_industry_queue_contextual");

        // Grids send Rows and SelectedKey. Their visibility is not queued because
        // includeVisibility keeps its default of false.
        AddRowsPatch(layout, candidates, "industry_queue_grid");

        // The fuel and MSP editors send button and modal visibility from the layout, then the
        // current input text and whether each apply button can be used.
        AddVisibilityPatch<ButtonDefinition>(layout, candidates, "btn_sm_edit_fuel");
        AddVisibilityPatch<ButtonDefinition>(layout, candidates, "btn_sm_edit_msp");
        AddVisibilityPatch<ModalDefinition>(layout, candidates, "modal_sm_edit_fuel");
        AddVisibilityPatch<ModalDefinition>(layout, candidates, "modal_sm_edit_msp");
        AddInputValuePatch(layout, candidates, "input_sm_fuel");
        AddInputValuePatch(layout, candidates, "input_sm_msp");
        AddButtonEnabledPatch(layout, candidates, "btn_sm_fuel_apply");
        AddButtonEnabledPatch(layout, candidates, "btn_sm_msp_apply");

        AddRowsPatch(layout, candidates, "mining_grid");
        // The radio group sends Items and SelectedValue but not IsVisible, unlike a radio id that
        // goes through AddSelectStatePatch.
        AddRadioGroupStatePatch(layout, candidates, "radio_civilian_mining_mode");
        AddTextPatch(layout, candidates, "label_cmc_annual_amount");
        AddRowsPatch(layout, candidates, "mining_modifiers_grid");

        AddRowsPatch(layout, candidates, "mineral_usage_grid");

        AddRowsPatch(layout, candidates, "research_queued_projects_grid");
        // Each panel's visibility is read from its own PanelDefinition, separately from the grid
        // whose rows are queued just before it.
        AddPanelVisibilityPatch(layout, candidates, "research_queued_projects_panel");
        AddRowsPatch(layout, candidates, "research_deferred_projects_grid");
        AddPanelVisibilityPatch(layout, candidates, "research_deferred_projects_panel");
        AddRowsPatch(layout, candidates, "research_projects_grid");
        AddRowsPatch(layout, candidates, "research_available_projects_grid");
        AddRowsPatch(layout, candidates, "research_available_scientists_grid");

        // A property grid sends its Sections as one value, so any change inside it is reported as
        // a change of the whole Sections property.
        AddSectionsPatch(layout, candidates, "wealth_summary_grid");
        AddRowsPatch(layout, candidates, "wealth_income_grid");
        AddRowsPatch(layout, candidates, "wealth_expenditure_grid");
        AddRowsPatch(layout, candidates, "wealth_history_grid");
        // For a SelectDefinition this sends Options, Value and IsVisible. For an id that is
        // instead a RadioGroupDefinition, it sends Items, SelectedValue and IsVisible.
        AddSelectStatePatch(layout, candidates, "select_wealth_time_range");
        // Both helpers run on the same button because they read different properties: one reads
        // IsVisible, the other reads IsEnabled and CommandPayload.
        AddVisibilityPatch<ButtonDefinition>(layout, candidates, "btn_wealth_edit_creation_rate");
        AddButtonStatePatch(layout, candidates, "btn_wealth_edit_creation_rate");
        AddVisibilityPatch<ButtonDefinition>(layout, candidates, "btn_wealth_sm_edit_balance");
        AddButtonStatePatch(layout, candidates, "btn_wealth_sm_edit_balance");
        AddVisibilityPatch<ModalDefinition>(layout, candidates, "modal_wealth_creation_rate");
        AddVisibilityPatch<ModalDefinition>(layout, candidates, "modal_wealth_balance");
        AddInputValuePatch(layout, candidates, "input_wealth_creation_rate");
        AddInputValuePatch(layout, candidates, "input_wealth_balance");
        AddButtonEnabledPatch(layout, candidates, "btn_wealth_creation_rate_apply");
        AddButtonEnabledPatch(layout, candidates, "btn_wealth_balance_apply");
        AddButtonStatePatch(layout, candidates, "btn_wealth_edit_tax_rate");
        AddVisibilityPatch<ModalDefinition>(layout, candidates, "modal_wealth_tax_rate");
        AddInputValuePatch(layout, candidates, "input_wealth_tax_rate");
        AddButtonEnabledPatch(layout, candidates, "btn_wealth_tax_rate_apply");
        AddRowsPatch(layout, candidates, "wealth_trade_goods_grid");

        // This is the same as AddVisibilityPatch with StackDefinition, written out inline.
        var researchActionButtonBar = WidgetUtils.FindById(layout, "research_action_button_bar") as StackDefinition;
        if (researchActionButtonBar is not null)
        {
            candidates.Add(new PatchEntry("research_action_button_bar", "IsVisible", researchActionButtonBar.IsVisible));
        }

        AddVisibilityPatch<ModalDefinition>(layout, candidates, "research_cancel_modal");
        AddVisibilityPatch<ModalDefinition>(layout, candidates, "research_remove_queue_modal");
        AddVisibilityPatch<ModalDefinition>(layout, candidates, "modal_research_cancel_confirm");
        AddVisibilityPatch<ModalDefinition>(layout, candidates, "modal_research_remove_queue_confirm");
        AddButtonEnabledPatch(layout, candidates, "btn_create_project");
        AddButtonEnabledPatch(layout, candidates, "btn_add_to_queue");
        AddVisibilityPatch<ButtonDefinition>(layout, candidates, "btn_research_sm_instant");
        AddButtonStatePatch(layout, candidates, "btn_research_sm_instant");

        AddVisibilityPatch<GridDefinition>(layout, candidates, "research_controls_row");
        AddVisibilityPatch<GridDefinition>(layout, candidates, "research_tech_scientist_grid");
        AddVisibilityPatch<PanelDefinition>(layout, candidates, "research_project_description_panel");
        // All three buttons receive the same payload, built from the UI state rather than from the
        // button definitions in the layout.
        AddResearchQueuePayloadPatch(candidates, maybeState, "btn_cancel_project");
        AddResearchQueuePayloadPatch(candidates, maybeState, "btn_add_rl");
        AddResearchQueuePayloadPatch(candidates, maybeState, "btn_remove_rl");

        // Options is queued before Value, the same order that AddSelectStatePatch uses for
        // selects.
        var researchSelect = WidgetUtils.FindById(layout, "select_research_category") as SelectDefinition;
        if (researchSelect is not null)
        {
            candidates.Add(new PatchEntry("select_research_category", "Options", researchSelect.Options));
            candidates.Add(new PatchEntry("select_research_category", "Value", researchSelect.Value));
        }

        // The filter value comes from the state, not the layout. With a null state no entry is
        // queued and the cached value stays as last sent.
        if (maybeState is { } researchState)
        {
            candidates.Add(new PatchEntry("radio_matching_scientists", "SelectedValue", researchState.MatchingScientistsFilter));
        }

        AddTextPatch(layout, candidates, "label_facilities_available");
        // Only Value is normalized to an empty string. Placeholder, Min, Max and Step are queued
        // exactly as read from the input.
        var assignFacilities = WidgetUtils.FindById(layout, "input_assign_facilities") as InputDefinition;
        if (assignFacilities is not null)
        {
            candidates.Add(new PatchEntry("input_assign_facilities", "Placeholder", assignFacilities.Placeholder));
            candidates.Add(new PatchEntry("input_assign_facilities", "Value", assignFacilities.Value ?? string.Empty));
            candidates.Add(new PatchEntry("input_assign_facilities", "Min", assignFacilities.Min));
            candidates.Add(new PatchEntry("input_assign_facilities", "Max", assignFacilities.Max));
            candidates.Add(new PatchEntry("input_assign_facilities", "Step", assignFacilities.Step));
        }
        AddTextPatch(layout, candidates, "label_project_description");

        // The three summary property grids each send their Sections as a single value.
        AddSectionsPatch(layout, candidates, "summary_metrics_grid");
        AddSectionsPatch(layout, candidates, "summary_industry_grid");
        AddSectionsPatch(layout, candidates, "summary_minerals_grid");

        // The ground training labels, bar, lists and buttons all come from the layout, so this
        // block only mirrors whatever the layout already holds.
        AddTextPatch(layout, candidates, "lbl_ground_training_garrison");
        AddTextPatch(layout, candidates, "lbl_ground_training_formations");
        AddTextPatch(layout, candidates, "lbl_ground_training_status");
        AddTextPatch(layout, candidates, "lbl_ground_training_capacity");
        AddTextPatch(layout, candidates, "lbl_ground_training_active");
        AddTextPatch(layout, candidates, "lbl_ground_training_hint");
        AddProgressBarPatch(layout, candidates, "bar_ground_training_active");
        AddRowsPatch(layout, candidates, "ground_training_queue");
        AddRowsPatch(layout, candidates, "ground_training_template_list");
        AddButtonStatePatch(layout, candidates, "btn_ground_training_create");
        AddButtonStatePatch(layout, candidates, "btn_ground_training_rename");
        AddButtonStatePatch(layout, candidates, "btn_ground_training_delete");
        AddButtonStatePatch(layout, candidates, "btn_ground_training_move_up");
        AddButtonStatePatch(layout, candidates, "btn_ground_training_move_down");
        AddButtonStatePatch(layout, candidates, "btn_ground_training_clear_queue");
        AddTextPatch(layout, candidates, "lbl_ground_training_clear_queue_confirm_body");
        AddTextPatch(layout, candidates, "lbl_ground_training_delete_confirm_body");
        AddVisibilityPatch<ModalDefinition>(layout, candidates, "modal_ground_training_rename");
        // This modal gets both its visibility and its Title, so a renamed target is picked up even
        // while the modal stays open.
        AddTitlePatch(layout, candidates, "modal_ground_training_rename");
        AddVisibilityPatch<ModalDefinition>(layout, candidates, "modal_ground_training_clear_queue");
        AddVisibilityPatch<ModalDefinition>(layout, candidates, "modal_ground_training_delete_confirm");
        AddTextPatch(layout, candidates, "lbl_ground_training_warn_body");
        AddVisibilityPatch<ModalDefinition>(layout, candidates, "modal_ground_training_warn");
        AddVisibilityPatch<ModalDefinition>(layout, candidates, "modal_military_restricted_confirm");
        AddInputValuePatch(layout, candidates, "input_ground_training_rename_name");
        AddButtonStatePatch(layout, candidates, "btn_ground_training_rename_confirm");

        // The training queue and template lists send rows and selection. The buttons send enabled
        // state and payload, but not text.
        AddRowsPatch(layout, candidates, "gu_train_queue");
        AddTextPatch(layout, candidates, "lbl_gu_train_capacity_bp");
        AddTextPatch(layout, candidates, "lbl_gu_train_capacity_pct");
        AddButtonStatePatch(layout, candidates, "gu_train_btn_rename");
        AddButtonStatePatch(layout, candidates, "gu_train_btn_up");
        AddButtonStatePatch(layout, candidates, "gu_train_btn_down");
        AddButtonStatePatch(layout, candidates, "gu_train_btn_delete");
        AddRowsPatch(layout, candidates, "gu_train_templates");
        AddButtonStatePatch(layout, candidates, "gu_train_btn_create");
        AddInputValuePatch(layout, candidates, "gu_train_input_percentage");
        AddInputValuePatch(layout, candidates, "gu_train_input_name");
        AddCheckboxStatePatch(layout, candidates, "gu_train_checkbox_roman");
        AddCheckboxStatePatch(layout, candidates, "gu_train_checkbox_build_replacements");
        AddVisibilityPatch<StackDefinition>(layout, candidates, "gu_train_instant_build_points_panel");
        AddTextPatch(layout, candidates, "lbl_gu_train_instant_build_points");
        AddButtonStatePatch(layout, candidates, "gu_train_btn_instant_build");
        AddButtonStatePatch(layout, candidates, "gu_train_btn_sm_instant");
        AddButtonStatePatch(layout, candidates, "gu_train_btn_rename_template");

        // Only Nodes is queued for this tree. Unlike the colony and industry trees, its FilterText
        // is not tracked.
        var stockpileTree = WidgetUtils.FindById(layout, "gu_stockpile_formations") as TreeDefinition;
        if (stockpileTree is not null)
        {
            candidates.Add(new PatchEntry("gu_stockpile_formations", "Nodes", stockpileTree.Nodes));
        }

        AddRowsPatch(layout, candidates, "gu_stockpile_ordnance");
        AddRowsPatch(layout, candidates, "gu_stockpile_components");
        AddCheckboxStatePatch(layout, candidates, "gu_stockpile_checkbox_sort_creation");
        AddButtonStatePatch(layout, candidates, "gu_stockpile_btn_scrap_ordnance");
        AddButtonStatePatch(layout, candidates, "gu_stockpile_btn_transfer_missile");
        AddButtonStatePatch(layout, candidates, "gu_stockpile_btn_transfer_component");
        AddButtonStatePatch(layout, candidates, "gu_stockpile_btn_scrap_component");
        AddButtonStatePatch(layout, candidates, "gu_stockpile_btn_disassemble_all");
        AddButtonStatePatch(layout, candidates, "gu_stockpile_btn_disassemble");

        // Terraform controls send the select state, the raw input text and the checkbox states,
        // then the visibility of the SM modals.
        AddSelectStatePatch(layout, candidates, "select_colony_terraform_gas");
        AddInputValuePatch(layout, candidates, "input_colony_terraform_target_atm");
        AddInputValuePatch(layout, candidates, "input_colony_terraform_hydro_extent");
        AddCheckboxStatePatch(layout, candidates, "checkbox_colony_terraform_auto");
        AddCheckboxStatePatch(layout, candidates, "checkbox_colony_terraform_mode");
        AddVisibilityPatch<ModalDefinition>(layout, candidates, "modal_sm_terraform_set_atm");
        AddVisibilityPatch<ModalDefinition>(layout, candidates, "modal_sm_terraform_set_hydro");
        AddInputValuePatch(layout, candidates, "input_sm_terraform_atm");
        AddInputValuePatch(layout, candidates, "input_sm_terraform_hydro");

        AddRadioGroupStatePatch(layout, candidates, "radio_colonist_destination");
        AddCheckboxStatePatch(layout, candidates, "checkbox_military_restricted");

        AddCheckboxStatePatch(layout, candidates, "checkbox_auto_refuel");
        AddRowsPatch(layout, candidates, "datagrid_sm_unified_installations");

        AddVisibilityPatch<ModalDefinition>(layout, candidates, "modal_sm_scrap_installation_confirm");
        AddInputValuePatch(layout, candidates, "input_sm_scrap_amount");
        // AddLabelTextPatch queues Text from a LabelDefinition exactly as AddTextPatch does.
        AddLabelTextPatch(layout, candidates, "lbl_sm_scrap_installation_name");
        AddVisibilityPatch<ModalDefinition>(layout, candidates, "modal_sm_add_installation");
        AddInputValuePatch(layout, candidates, "input_sm_add_install_amount");
        AddLabelTextPatch(layout, candidates, "lbl_sm_add_installation_name");

        // Each terraform grid sends Rows and SelectedKey. None of them sends visibility.
        AddRowsPatch(layout, candidates, "terraform_atmosphere_grid");
        AddRowsPatch(layout, candidates, "terraform_atmosphere_summary_grid");
        AddRowsPatch(layout, candidates, "terraform_temperature_summary_grid");
        AddRowsPatch(layout, candidates, "terraform_colony_cost_grid");
        AddRowsPatch(layout, candidates, "terraform_species_requirements_grid");
        AddRowsPatch(layout, candidates, "terraform_hydrographic_grid");
        AddRowsPatch(layout, candidates, "terraform_radiation_grid");
        AddRowsPatch(layout, candidates, "terraform_body_rate_grid");
        // AddValuePatch reads Value from a DataFormatterDefinition, not from a label, so these ids
        // only take effect when they are formatter widgets.
        AddValuePatch(layout, candidates, "lbl_terraform_installations_value");
        AddValuePatch(layout, candidates, "lbl_terraform_orbital_modules_value");
        AddValuePatch(layout, candidates, "lbl_terraform_capacity_value");
        AddValuePatch(layout, candidates, "lbl_terraform_ratio_value");

        AddSelectStatePatch(layout, candidates, "select_mass_driver_destination");

        AddSectionsPatch(layout, candidates, "governor_property_grid");
        AddRowsPatch(layout, candidates, "datagrid_governor_candidates");
        // This grid also sends Columns, so a change in the column set is detected, not just a
        // change in rows.
        AddColumnsPatch(layout, candidates, "datagrid_governor_candidates");
        // This id goes through AddSelectStatePatch. If it resolves to a RadioGroupDefinition, the
        // fallback branch queues Items, SelectedValue and IsVisible.
        AddSelectStatePatch(layout, candidates, "radio_governor_assignment");
        AddButtonStatePatch(layout, candidates, "btn_governor_assign");
        AddButtonStatePatch(layout, candidates, "btn_governor_unassign");
        AddSelectStatePatch(layout, candidates, "select_governor_bonus_one");
        AddSelectStatePatch(layout, candidates, "select_governor_bonus_two");
        AddSelectStatePatch(layout, candidates, "select_governor_bonus_three");
        AddRowsPatch(layout, candidates, "datagrid_commandant_candidates");
        AddButtonStatePatch(layout, candidates, "btn_commandant_assign");
        AddButtonStatePatch(layout, candidates, "btn_commandant_unassign");
        AddVisibilityPatch<TabContainerDefinition>(layout, candidates, "tabs_leader_assignment");
        AddInputValuePatch(layout, candidates, "input_governor_importance");
        AddRowsPatch(layout, candidates, "datagrid_pows");
        AddTabStatePatch(layout, candidates, "tabitem_colony_pows");
        AddTabStatePatch(layout, candidates, "tabitem_colony_governor");
        AddRadioGroupStatePatch(layout, candidates, "radio_pows_view");

        // FooterRows is queued only when non-null. If a grid's footer later becomes null, nothing
        // is queued and the cache keeps the old footer.
        AddRowsPatch(layout, candidates, "datagrid_empire_mining_production");
        AddFooterRowsPatch(layout, candidates, "datagrid_empire_mining_production");
        AddRowsPatch(layout, candidates, "datagrid_empire_mining_stockpiles");
        AddFooterRowsPatch(layout, candidates, "datagrid_empire_mining_stockpiles");
        AddSelectStatePatch(layout, candidates, "select_empire_mining_delta_range");
        AddTabStatePatch(layout, candidates, "tabitem_colony_empire_mining");

        AddRowsPatch(layout, candidates, "datagrid_ancient_constructs");

        // The warning thresholds send their input text, and radio_warning_mode goes through
        // AddSelectStatePatch with the same select-or-radio fallback.
        AddInputValuePatch(layout, candidates, "input_fuel_warning");
        AddInputValuePatch(layout, candidates, "input_msp_warning");
        AddSelectStatePatch(layout, candidates, "radio_warning_mode");

        // The rename button sends enabled state and payload, then its visibility, together with
        // the prompt, modal visibility and name input.
        AddButtonStatePatch(layout, candidates, "btn_summary_rename_colony");
        AddVisibilityPatch<ButtonDefinition>(layout, candidates, "btn_summary_rename_colony");
        AddTextPatch(layout, candidates, "lbl_rename_colony_prompt");
        AddVisibilityPatch<ModalDefinition>(layout, candidates, "modal_rename_colony");
        AddInputValuePatch(layout, candidates, "input_rename_colony_name");

        // The abandon flow has two confirmation modals, and each one's body text is queued
        // alongside its visibility.
        AddButtonStatePatch(layout, candidates, "btn_summary_abandon_colony");
        AddVisibilityPatch<ButtonDefinition>(layout, candidates, "btn_summary_abandon_colony");
        AddTextPatch(layout, candidates, "lbl_abandon_colony_confirm_body");
        AddTextPatch(layout, candidates, "lbl_abandon_colony_installations_confirm_body");
        AddVisibilityPatch<ModalDefinition>(layout, candidates, "modal_abandon_colony_confirm");
        AddVisibilityPatch<ModalDefinition>(layout, candidates, "modal_abandon_colony_installations_confirm");

        AddRowsPatch(layout, candidates, "datagrid_shipyards");

        AddVisibilityPatch<ButtonDefinition>(layout, candidates, "btn_sm_add_shipyard");
        AddVisibilityPatch<ModalDefinition>(layout, candidates, "modal_sm_create_shipyard");

        // sy_activity_cost_grid is handled by two helpers, one for rows and one for visibility,
        // because AddRowsPatch is called here without its visibility flag.
        AddRowsPatch(layout, candidates, "sy_task_cost_grid");
        AddRowsPatch(layout, candidates, "grid_shipyard_minerals");
        AddRowsPatch(layout, candidates, "sy_activity_cost_grid");
        AddVisibilityPatch<DataGridDefinition>(layout, candidates, "sy_activity_cost_grid");
        // sy_detail_panel IsVisible was already queued near the top from the state. This entry
        // reads the panel's own flag. If the two values differ, both are emitted and the panel's
        // flag is the one left in the cache.
        AddVisibilityPatch<PanelDefinition>(layout, candidates, "sy_detail_panel");

        AddTextPatch(layout, candidates, "sy_detail_name");
        AddTextPatch(layout, candidates, "sy_detail_type_badge");
        // The badge classes are queued only when the list is non-empty. See AddClassesPatch for
        // what that means when the classes are cleared.
        AddClassesPatch(layout, candidates, "sy_detail_type_badge");
        AddTextPatch(layout, candidates, "sy_detail_stat_capacity");
        AddTextPatch(layout, candidates, "sy_detail_stat_slipways");
        AddTextPatch(layout, candidates, "sy_detail_stat_available");

        AddVisibilityPatch<StackDefinition>(layout, candidates, "sy_active_activity");
        AddVisibilityPatch<StackDefinition>(layout, candidates, "sy_activity_select");
        AddVisibilityPatch<ButtonDefinition>(layout, candidates, "btn_sy_activity_apply");
        AddVisibilityPatch<StackDefinition>(layout, candidates, "sy_capacity_row");
        AddVisibilityPatch<DataGridDefinition>(layout, candidates, "sy_retool_class_grid");
        AddVisibilityPatch<StackDefinition>(layout, candidates, "sy_continual_row");

        AddTextPatch(layout, candidates, "sy_activity_badge");
        AddClassesPatch(layout, candidates, "sy_activity_badge");
        AddProgressBarPatch(layout, candidates, "sy_activity_progress");
        // A DateTimeDefinition sends Value and Eta as two separate entries.
        AddDateTimePatch(layout, candidates, "sy_activity_datetime");
        AddTextPatch(layout, candidates, "sy_activity_eta");
        // Passing true adds the button Text between IsEnabled and CommandPayload. In this method
        // only the two pause buttons do this.
        AddButtonStatePatch(layout, candidates, "btn_sy_pause_activity", true);
        AddButtonStatePatch(layout, candidates, "btn_sy_cancel_activity");

        // Option buttons always queue Classes, using an empty list when none are set, so these
        // buttons never skip the entry the way the badges can.
        AddOptionClassesPatch(layout, candidates, "sy_btn_slipway");
        AddOptionClassesPatch(layout, candidates, "sy_btn_expand");
        AddOptionClassesPatch(layout, candidates, "sy_btn_retool");
        AddOptionClassesPatch(layout, candidates, "sy_btn_continual");
        // AddInputStatePatch sends the normalized Value together with IsVisible.
        // AddInputValuePatch sends only the Value.
        AddInputStatePatch(layout, candidates, "sy_capacity_amount");
        AddRowsPatch(layout, candidates, "sy_retool_class_grid");
        AddVisibilityPatch<AlertDefinition>(layout, candidates, "sy_retool_first_hint");
        AddVisibilityPatch<PanelDefinition>(layout, candidates, "sy_retool_no_classes");
        AddInputStatePatch(layout, candidates, "sy_continual_target");
        AddButtonStatePatch(layout, candidates, "btn_sy_activity_apply");

        AddRowsPatch(layout, candidates, "datagrid_shipyard_detail_tasks");
        AddVisibilityPatch<AlertDefinition>(layout, candidates, "sy_no_tasks_info");

        AddOptionClassesPatch(layout, candidates, "btn_sy_task_build");
        AddOptionClassesPatch(layout, candidates, "btn_sy_task_repair");
        AddOptionClassesPatch(layout, candidates, "btn_sy_task_refit");
        AddOptionClassesPatch(layout, candidates, "btn_sy_task_scrap");
        AddOptionClassesPatch(layout, candidates, "btn_sy_task_autorefit");
        AddVisibilityPatch<StackDefinition>(layout, candidates, "sy_task_form");
        AddVisibilityPatch<StackDefinition>(layout, candidates, "sy_task_form_class");
        AddSelectStatePatch(layout, candidates, "sy_task_class_select");
        AddVisibilityPatch<StackDefinition>(layout, candidates, "sy_task_form_ship");
        AddSelectStatePatch(layout, candidates, "sy_task_ship_select");
        AddVisibilityPatch<StackDefinition>(layout, candidates, "sy_task_form_name");
        AddInputStatePatch(layout, candidates, "sy_task_name_input");
        AddVisibilityPatch<StackDefinition>(layout, candidates, "sy_task_form_fleet");
        AddSelectStatePatch(layout, candidates, "sy_task_fleet_select");
        // A ResourceDefinition contributes four entries: Value, Available, State and IsVisible.
        AddResourcePatch(layout, candidates, "sy_task_cost_bp");
        AddDateTimePatch(layout, candidates, "sy_task_eta");
        AddVisibilityPatch<ButtonDefinition>(layout, candidates, "btn_sy_task_form_create");
        // The create button sends its visibility through the generic helper and its enabled state
        // here. It sends no payload.
        AddButtonEnabledPatch(layout, candidates, "btn_sy_task_form_create");

        AddRowsPatch(layout, candidates, "datagrid_shipyard_tasks");

        AddButtonStatePatch(layout, candidates, "btn_shipyard_delete_task");
        AddButtonStatePatch(layout, candidates, "btn_shipyard_rename_task_ship");
        AddButtonStatePatch(layout, candidates, "btn_shipyard_select_name");
        AddButtonStatePatch(layout, candidates, "btn_shipyard_pause_task", true);
        // Only SelectedValue is queued for the task sort group. Its Items are not tracked.
        var taskRadioGroup = WidgetUtils.FindById(layout, "radio_shipyard_task_sort") as RadioGroupDefinition;
        if (taskRadioGroup is not null)
        {
            candidates.Add(new PatchEntry("radio_shipyard_task_sort", "SelectedValue", taskRadioGroup.SelectedValue));
        }

        // Text comes from AddTextPatch. The block below adds AllowHtml and the tooltip fields from
        // the same LabelDefinition.
        AddTextPatch(layout, candidates, "lbl_planetary_governor");
        var planetaryGovLabel = WidgetUtils.FindById(layout, "lbl_planetary_governor") as LabelDefinition;
        if (planetaryGovLabel is not null)
        {
            candidates.Add(new PatchEntry("lbl_planetary_governor", "AllowHtml", planetaryGovLabel.AllowHtml));
            // Each tooltip field is queued only when non-null. A tooltip that becomes null
            // therefore produces no entry, and the cache keeps the last value sent.
            if (planetaryGovLabel.Tooltip is not null)
            {
                candidates.Add(new PatchEntry("lbl_planetary_governor", "Tooltip", planetaryGovLabel.Tooltip));
            }

            if (planetaryGovLabel.TooltipChildren is not null)
            {
                candidates.Add(new PatchEntry("lbl_planetary_governor", "TooltipChildren", planetaryGovLabel.TooltipChildren));
            }

            if (planetaryGovLabel.TooltipSeverity is not null)
            {
                candidates.Add(new PatchEntry("lbl_planetary_governor", "TooltipSeverity", planetaryGovLabel.TooltipSeverity));
            }
        }

        // The sector governor label follows the same Text, AllowHtml and non-null tooltip pattern
        // as the planetary governor label.
        AddTextPatch(layout, candidates, "lbl_sector_governor");
        var sectorGovLabel = WidgetUtils.FindById(layout, "lbl_sector_governor") as LabelDefinition;
        if (sectorGovLabel is not null)
        {
            candidates.Add(new PatchEntry("lbl_sector_governor", "AllowHtml", sectorGovLabel.AllowHtml));
            if (sectorGovLabel.Tooltip is not null)
            {
                candidates.Add(new PatchEntry("lbl_sector_governor", "Tooltip", sectorGovLabel.Tooltip));
            }

            if (sectorGovLabel.TooltipChildren is not null)
            {
                candidates.Add(new PatchEntry("lbl_sector_governor", "TooltipChildren", sectorGovLabel.TooltipChildren));
            }

            if (sectorGovLabel.TooltipSeverity is not null)
            {
                candidates.Add(new PatchEntry("lbl_sector_governor", "TooltipSeverity", sectorGovLabel.TooltipSeverity));
            }
        }
        AddVisibilityPatch<StackDefinition>(layout, candidates, "industry_queue_actions");
        // The pause button's Text and IsEnabled are queued inline, without CommandPayload, unlike
        // AddButtonStatePatch.
        var queuePause = WidgetUtils.FindById(layout, "btn_industry_queue_pause") as ButtonDefinition;
        if (queuePause is not null)
        {
            candidates.Add(new PatchEntry("btn_industry_queue_pause", "Text", queuePause.Text));
            candidates.Add(new PatchEntry("btn_industry_queue_pause", "IsEnabled", queuePause.IsEnabled));
        }
        AddButtonEnabledPatch(layout, candidates, "btn_industry_queue_modify");
        AddButtonEnabledPatch(layout, candidates, "btn_industry_queue_cancel");
        // These three repeat ids already queued earlier. They are compared against the values just
        // stored for those keys, so they add nothing to the result.
        AddVisibilityPatch<GridDefinition>(layout, candidates, "industry_contextual_add_controls");
        AddInputValuePatch(layout, candidates, "input_industry_contextual_amount");
        AddButtonEnabledPatch(layout, candidates, "btn_industry_queue_contextual");
        AddVisibilityPatch<ModalDefinition>(layout, candidates, "industry_cancel_modal");
        AddVisibilityPatch<ModalDefinition>(layout, candidates, "industry_modify_modal");
        AddInputValuePatch(layout, candidates, "input_industry_modify_amount");
        AddInputValuePatch(layout, candidates, "input_industry_modify_cap");
        AddButtonEnabledPatch(layout, candidates, "btn_industry_modify_save");
        AddVisibilityPatch<ModalDefinition>(layout, candidates, "industry_add_modal");
        AddTextPatch(layout, candidates, "lbl_industry_add_modal_template");
        AddInputValuePatch(layout, candidates, "input_industry_add_modal_amount");
        AddInputValuePatch(layout, candidates, "input_industry_add_modal_cap");
        AddButtonEnabledPatch(layout, candidates, "btn_industry_add_modal_add");

        // Filtering happens once, after every candidate has been collected. That is why repeated
        // keys end up compared against values written earlier in the same refresh.
        return FilterChangedPatches(candidates, cache);
    }

    /// <summary>
    /// Emits each candidate whose key is not in the cache or whose value differs from the cached
    /// one, and records the new value under that key. Example: an empty cache sends every
    /// candidate. A second call with an unchanged layout sends only entries whose values compare
    /// unequal, such as rebuilt collections. The cache is changed in place and never pruned, so
    /// keys for widgets that leave the layout stay in it.
    /// </summary>
    private static List<object> FilterChangedPatches(List<PatchEntry> candidates, Dictionary<string, object> cache)
    {
        // The result can hold at most one entry per candidate, so the candidate count is used as
        // its capacity.
        List<object> result = new List<object>(candidates.Count);
        foreach (PatchEntry entry in candidates)
        {
            // The key joins target and property with a colon, for example colony_tabs:ActiveIndex.
            string key = $"{entry.TargetId}:{entry.Property}";
            // A missing key always counts as changed. This is how the first refresh with an empty
            // cache sends everything.
            if (!cache.TryGetValue(key, out object? previous) || !ValuesEqual(previous, entry.Value))
            {
                // Entries go out as anonymous objects with TargetId, Property and Value members
                // rather than as PatchEntry.
                result.Add(new { TargetId = entry.TargetId, Property = entry.Property, Value = entry.Value });
                // The null-forgiving operator only affects compiler analysis. A null value is
                // stored as null, and a later null then matches it through ReferenceEquals.
                cache[key] = entry.Value!;
            }
        }
        return result;
    }

    /// <summary>
    /// Two nulls count as equal, and a null against a non-null does not. Otherwise the first
    /// value's Equals decides: boxed bools, numbers and strings compare by value, anonymous objects
    /// compare member by member, and types without an Equals override compare by identity.
    /// </summary>
    private static bool ValuesEqual(object? a, object? b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a is null || b is null) return false;
        return a.Equals(b);
    }

    /// <summary>
    /// All four tab flags are queued whenever the id is a TabItemDefinition. MetaText is included
    /// even when it is null.
    /// </summary>
    private static void AddTabStatePatch(
        WidgetDefinition layout,
        List<PatchEntry> patches,
        string targetId)
    {
        if (WidgetUtils.FindById(layout, targetId) is TabItemDefinition tabItem)
        {
            patches.Add(new PatchEntry(targetId, "IsDisabled", tabItem.IsDisabled));
            patches.Add(new PatchEntry(targetId, "IsWarning", tabItem.IsWarning));
            patches.Add(new PatchEntry(targetId, "IsError", tabItem.IsError));
            patches.Add(new PatchEntry(targetId, "MetaText", tabItem.MetaText));
        }
    }

    /// <summary>
    /// Queues Rows and SelectedKey for a DataGridDefinition, and IsVisible too only when
    /// includeVisibility is true.
    /// </summary>
    private static void AddRowsPatch(
        WidgetDefinition layout,
        List<PatchEntry> patches,
        string targetId,
        bool includeVisibility = false)
    {
        if (WidgetUtils.FindById(layout, targetId) is not DataGridDefinition dataGrid)
        {
            return;
        }
        patches.Add(new PatchEntry(targetId, "Rows", dataGrid.Rows));
        patches.Add(new PatchEntry(targetId, "SelectedKey", dataGrid.SelectedKey));
        if (includeVisibility)
        {
            patches.Add(new PatchEntry(targetId, "IsVisible", dataGrid.IsVisible));
        }
    }

    /// <summary>
    /// Nothing is queued when FooterRows is null, so emptying the footer to null is never sent.
    /// </summary>
    private static void AddFooterRowsPatch(
        WidgetDefinition layout,
        List<PatchEntry> patches,
        string targetId)
    {
        if (WidgetUtils.FindById(layout, targetId) is not DataGridDefinition dataGrid)
        {
            return;
        }
        if (dataGrid.FooterRows is not null)
        {
            patches.Add(new PatchEntry(targetId, "FooterRows", dataGrid.FooterRows));
        }
    }

    /// <summary>
    /// Queues the grid's Columns. Ids that are not a DataGridDefinition add nothing.
    /// </summary>
    private static void AddColumnsPatch(
        WidgetDefinition layout,
        List<PatchEntry> patches,
        string targetId)
    {
        if (WidgetUtils.FindById(layout, targetId) is not DataGridDefinition dataGrid)
        {
            return;
        }
        patches.Add(new PatchEntry(targetId, "Columns", dataGrid.Columns));
    }

    /// <summary>
    /// Only a PropertyGridDefinition qualifies, and its Sections go out as one value.
    /// </summary>
    private static void AddSectionsPatch(
        WidgetDefinition layout,
        List<PatchEntry> patches,
        string targetId)
    {
        if (WidgetUtils.FindById(layout, targetId) is not PropertyGridDefinition grid)
        {
            return;
        }
        patches.Add(new PatchEntry(targetId, "Sections", grid.Sections));
    }

    /// <summary>
    /// Queues the label's Text exactly as read, null included.
    /// </summary>
    private static void AddTextPatch(
        WidgetDefinition layout,
        List<PatchEntry> patches,
        string targetId)
    {
        if (WidgetUtils.FindById(layout, targetId) is LabelDefinition label)
        {
            patches.Add(new PatchEntry(targetId, "Text", label.Text));
        }
    }

    /// <summary>
    /// Queues Value from a DataFormatterDefinition. Other widget types with the same id are
    /// ignored.
    /// </summary>
    private static void AddValuePatch(
        WidgetDefinition layout,
        List<PatchEntry> patches,
        string targetId)
    {
        if (WidgetUtils.FindById(layout, targetId) is DataFormatterDefinition formatter)
        {
            patches.Add(new PatchEntry(targetId, "Value", formatter.Value));
        }
    }

    /// <summary>
    /// Any widget type qualifies, but only a class list that is non-null and non-empty is queued.
    /// After classes have been sent once, clearing them leaves the old list in the cache and sends
    /// nothing.
    /// </summary>
    private static void AddClassesPatch(
        WidgetDefinition layout,
        List<PatchEntry> patches,
        string targetId)
    {
        if (WidgetUtils.FindById(layout, targetId) is { } widget && widget.Classes is { Count: > 0 })
        {
            patches.Add(new PatchEntry(targetId, "Classes", widget.Classes));
        }
    }

    /// <summary>
    /// Always queues Classes for a found widget. When Classes is null, a new empty List is built on
    /// every call, and ValuesEqual compares such lists by reference, so that key is reported as
    /// changed on every refresh.
    /// </summary>
    private static void AddOptionClassesPatch(
        WidgetDefinition layout,
        List<PatchEntry> patches,
        string targetId)
    {
        if (WidgetUtils.FindById(layout, targetId) is { } widget)
        {
            patches.Add(new PatchEntry(targetId, "Classes", widget.Classes ?? new List<string>()));
        }
    }

    /// <summary>
    /// Value and Eta are queued as separate entries, so a change to either one is detected on its
    /// own.
    /// </summary>
    private static void AddDateTimePatch(
        WidgetDefinition layout,
        List<PatchEntry> patches,
        string targetId)
    {
        if (WidgetUtils.FindById(layout, targetId) is not DateTimeDefinition dt)
        {
            return;
        }
        patches.Add(new PatchEntry(targetId, "Value", dt.Value));
        patches.Add(new PatchEntry(targetId, "Eta", dt.Eta));
    }

    /// <summary>
    /// All four resource properties are queued together whenever the id is a ResourceDefinition.
    /// </summary>
    private static void AddResourcePatch(
        WidgetDefinition layout,
        List<PatchEntry> patches,
        string targetId)
    {
        if (WidgetUtils.FindById(layout, targetId) is not ResourceDefinition resource)
        {
            return;
        }
        patches.Add(new PatchEntry(targetId, "Value", resource.Value));
        patches.Add(new PatchEntry(targetId, "Available", resource.Available));
        patches.Add(new PatchEntry(targetId, "State", resource.State));
        patches.Add(new PatchEntry(targetId, "IsVisible", resource.IsVisible));
    }

    /// <summary>
    /// This has the same effect as AddVisibilityPatch with PanelDefinition.
    /// </summary>
    private static void AddPanelVisibilityPatch(
        WidgetDefinition layout,
        List<PatchEntry> patches,
        string targetId)
    {
        if (WidgetUtils.FindById(layout, targetId) is PanelDefinition panel)
        {
            patches.Add(new PatchEntry(targetId, "IsVisible", panel.IsVisible));
        }
    }

    /// <summary>
    /// The visibility of the widget with this id, when it is of type <typeparamref name="T"/>.
    /// </summary>
    private static void AddVisibilityPatch<T>(
        WidgetDefinition layout,
        List<PatchEntry> patches,
        string targetId)
        where T : WidgetDefinition
    {
        // The pattern test against T does the type filtering. An id bound to another widget class
        // adds nothing, even though IsVisible can be read through the WidgetDefinition constraint.
        if (WidgetUtils.FindById(layout, targetId) is T widget)
        {
            patches.Add(new PatchEntry(targetId, "IsVisible", widget.IsVisible));
        }
    }

    /// <summary>
    /// Value and Variant are queued as a pair whenever the id is a ProgressBarDefinition.
    /// </summary>
    private static void AddProgressBarPatch(
        WidgetDefinition layout,
        List<PatchEntry> patches,
        string targetId)
    {
        if (WidgetUtils.FindById(layout, targetId) is ProgressBarDefinition progressBar)
        {
            patches.Add(new PatchEntry(targetId, "Value", progressBar.Value));
            patches.Add(new PatchEntry(targetId, "Variant", progressBar.Variant));
        }
    }

    /// <summary>
    /// Unlike the other helpers, this one ignores the layout and always queues an entry. The
    /// payload is null when there is no state or the selected queue item id is invalid. Otherwise
    /// it holds the selected id's Id and Generation.
    /// </summary>
    private static void AddResearchQueuePayloadPatch(List<PatchEntry> patches, Torlavan4X.Core.Components.ColonyManagementUiStateComponent? maybeState, string targetId)
    {
        object? payload = null;
        if (maybeState is { } state && state.Research.SelectedQueueItemId != EntityId.Invalid)
        {
            EntityId id = state.Research.SelectedQueueItemId;
            // Anonymous types compare by member values, so the same selected item builds an equal
            // payload and nothing is sent. A different Generation with the same Id counts as a
            // change.
            payload = new { Id = id.Id, Generation = id.Generation };
        }
        patches.Add(new PatchEntry(targetId, "CommandPayload", payload));
    }

    /// <summary>
    /// Queues IsEnabled, then Text when includeText is true, then CommandPayload. The payload is
    /// compared by its own Equals.
    /// </summary>
    private static void AddButtonStatePatch(
        WidgetDefinition layout,
        List<PatchEntry> patches,
        string targetId,
        bool includeText = false)
    {
        if (WidgetUtils.FindById(layout, targetId) is not ButtonDefinition btn)
        {
            return;
        }
        patches.Add(new PatchEntry(targetId, "IsEnabled", btn.IsEnabled));
        if (includeText)
        {
            patches.Add(new PatchEntry(targetId, "Text", btn.Text));
        }
        patches.Add(new PatchEntry(targetId, "CommandPayload", btn.CommandPayload));
    }

    /// <summary>
    /// Only IsEnabled is queued. Text and payload are left to AddButtonStatePatch.
    /// </summary>
    private static void AddButtonEnabledPatch(
        WidgetDefinition layout,
        List<PatchEntry> patches,
        string targetId)
    {
        if (WidgetUtils.FindById(layout, targetId) is ButtonDefinition button)
        {
            patches.Add(new PatchEntry(targetId, "IsEnabled", button.IsEnabled));
        }
    }

    /// <summary>
    /// A select returns early after its three entries, so the radio branch runs only for ids that
    /// are not a SelectDefinition.
    /// </summary>
    private static void AddSelectStatePatch(
        WidgetDefinition layout,
        List<PatchEntry> patches,
        string targetId)
    {
        if (WidgetUtils.FindById(layout, targetId) is SelectDefinition select)
        {
            patches.Add(new PatchEntry(targetId, "Options", select.Options));
            patches.Add(new PatchEntry(targetId, "Value", select.Value));
            patches.Add(new PatchEntry(targetId, "IsVisible", select.IsVisible));
            return;
        }

        // The layout is searched a second time here. A radio group sends Items, SelectedValue and
        // IsVisible.
        if (WidgetUtils.FindById(layout, targetId) is RadioGroupDefinition radioGroup)
        {
            patches.Add(new PatchEntry(targetId, "Items", radioGroup.Items));
            patches.Add(new PatchEntry(targetId, "SelectedValue", radioGroup.SelectedValue));
            patches.Add(new PatchEntry(targetId, "IsVisible", radioGroup.IsVisible));
        }
    }

    /// <summary>
    /// Value is normalized to an empty string and queued with IsVisible.
    /// </summary>
    private static void AddInputStatePatch(
        WidgetDefinition layout,
        List<PatchEntry> patches,
        string targetId)
    {
        if (WidgetUtils.FindById(layout, targetId) is not InputDefinition input)
        {
            return;
        }
        patches.Add(new PatchEntry(targetId, "Value", input.Value ?? string.Empty));
        patches.Add(new PatchEntry(targetId, "IsVisible", input.IsVisible));
    }

    /// <summary>
    /// Only the Value is queued, with null normalized to an empty string.
    /// </summary>
    private static void AddInputValuePatch(
        WidgetDefinition layout,
        List<PatchEntry> patches,
        string targetId)
    {
        if (WidgetUtils.FindById(layout, targetId) is InputDefinition input)
        {
            patches.Add(new PatchEntry(targetId, "Value", input.Value ?? string.Empty));
        }
    }

    /// <summary>
    /// Queues IsChecked for a CheckboxDefinition. Ids of other types add nothing.
    /// </summary>
    private static void AddCheckboxStatePatch(
        WidgetDefinition layout,
        List<PatchEntry> patches,
        string targetId)
    {
        if (WidgetUtils.FindById(layout, targetId) is CheckboxDefinition checkbox)
        {
            patches.Add(new PatchEntry(targetId, "IsChecked", checkbox.IsChecked));
        }
    }

    /// <summary>
    /// Queues the modal Title. Modal visibility is handled separately by AddVisibilityPatch.
    /// </summary>
    private static void AddTitlePatch(
        WidgetDefinition layout,
        List<PatchEntry> patches,
        string targetId)
    {
        if (WidgetUtils.FindById(layout, targetId) is ModalDefinition modal)
        {
            patches.Add(new PatchEntry(targetId, "Title", modal.Title));
        }
    }

    /// <summary>
    /// Queues Items and SelectedValue only. It does not queue IsVisible, which the radio branch of
    /// AddSelectStatePatch does.
    /// </summary>
    private static void AddRadioGroupStatePatch(
        WidgetDefinition layout,
        List<PatchEntry> patches,
        string targetId)
    {
        if (WidgetUtils.FindById(layout, targetId) is RadioGroupDefinition group)
        {
            patches.Add(new PatchEntry(targetId, "Items", group.Items));
            patches.Add(new PatchEntry(targetId, "SelectedValue", group.SelectedValue));
        }
    }

    /// <summary>
    /// Behaves exactly like AddTextPatch: it queues the label's Text as read.
    /// </summary>
    private static void AddLabelTextPatch(
        WidgetDefinition layout,
        List<PatchEntry> patches,
        string targetId)
    {
        if (WidgetUtils.FindById(layout, targetId) is LabelDefinition label)
        {
            patches.Add(new PatchEntry(targetId, "Text", label.Text));
        }
    }

    /// <summary>
    /// Value is typed object, so bools and numbers are boxed here and compared later by
    /// ValuesEqual. The record's own equality plays no part in change detection.
    /// </summary>
    private readonly record struct PatchEntry(string TargetId, string Property, object? Value);
}

/*
 * Turns the naval organisation read model into a flat list of widget id, property and value
 * bindings and delivers them in one of two ways: written straight into a WidgetDefinition tree by
 * reflection before the window opens, or serialised as one UI.Patch message to one connection. The
 * window path first builds the view model from the session and writes the settled race, node and
 * admin draft back into that session, so each call both reads and changes session state. Shared
 * view bindings come first and session-held values are appended after them. The side panel path
 * rewrites the view model's menus in place and returns its patch object to the caller instead of
 * sending it.
 */
using System.Globalization;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;

namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// Publishes the naval organisation view model to the client: into the layout before the window
/// is first shown, and as UI.Patch entries on every later refresh. The window's widgets carry the
/// prefix "naval_" and the system view's military side panel the prefix "sv_military_"; both use
/// the same names after it. A widget the layout lacks is skipped.
/// </summary>
internal static class NavalOrganizationPublication
{
    /// <summary>
    /// Prepended to every name bound for the main window, so "status" becomes the widget id
    /// "naval_status".
    /// </summary>
    private const string MainViewPrefix = "naval_";
    /// <summary>
    /// Prepended for the side panel; BuildViewBindings uses whichever prefix it is given, so "tree"
    /// becomes "sv_military_tree" here and "naval_tree" for the window.
    /// </summary>
    private const string SidePanelPrefix = "sv_military_";

    /// <summary>
    /// One property assignment: Id is the full prefixed widget id, Property the exact property name
    /// that ApplyBinding looks up by reflection and ToPatch sends unchanged, and Value the new
    /// value, which may be null.
    /// </summary>
    private readonly record struct Binding(string Id, string Property, object? Value);

    /// <summary>
    /// Runs the same binding list as RenderMainViewPatches, so it updates the session in the same
    /// way through BuildMainViewBindings.
    /// </summary>
    internal static void ApplyMainViewToLayout(
        IFeatureContext context,
        WidgetDefinition layout,
        string connectionId,
        NavalOrganizationSessionState session,
        List<SelectOptionDefinition> raceOptions)
    {
        // Bindings are applied one at a time in list order, so where two bindings target the same
        // widget and property, as the admin selects do, the later session value is the one left in
        // the layout.
        foreach (var binding in BuildMainViewBindings(context, session, raceOptions))
            ApplyBinding(layout, binding);
    }

    /// <summary>
    /// Rebuilds the whole binding list on each call and sends every value, not only those that
    /// changed since the last refresh.
    /// </summary>
    internal static void RenderMainViewPatches(
        IFeatureContext context,
        string connectionId,
        NavalOrganizationSessionState session,
        List<SelectOptionDefinition> raceOptions)
    {
        var patches = BuildMainViewBindings(context, session, raceOptions).Select(ToPatch).ToArray();
        // All patches go in one UI.Patch message whose payload is an object with a single patches
        // array, addressed to this one connection only.
        context.Network.SendToConnection(connectionId, "UI.Patch", new { patches });
    }

    /// <summary>
    /// The window's commands act on the window's node and show their result there, so the panel
    /// offers none of them: its tree's nodes and menus and its two node buttons send the panel's own
    /// commands with the node picked there, and its ship list and movement orders carry no row menu.
    /// Its layout holds only widgets that act on that node or show it; bindings for the window's
    /// other widgets are skipped like any the layout lacks. Show on Map is offered only on a node
    /// whose fleet the map can centre on.
    /// </summary>
    internal static object BuildSidePanelPatches(IWorld world, NavalOrganizationViewModel viewModel, string expansionStateToken)
    {
        // The view model is changed in place before bindings are built, so the tree binding below
        // carries the panel's commands and menus instead of the window's.
        SetSidePanelMenus(world, viewModel.TreeNodes);
        // Each row dictionary loses its ContextMenuItems entry; Remove on a row without that key
        // just returns false, so rows that never had a menu are left as they are.
        viewModel.ShipListRows.ForEach(row => row.Remove("ContextMenuItems"));
        // Movement rows are stripped the same way as ship list rows.
        viewModel.MovementRows.ForEach(row => row.Remove("ContextMenuItems"));
        // The panel gets the same view bindings as the window under its own prefix; the window's
        // status, tab indices, modals and other session values are not added here.
        var bindings = BuildViewBindings(viewModel, expansionStateToken, SidePanelPrefix);
        // Payload of the node picked in the panel, or null when nothing is selected, in which case
        // both buttons below get a null CommandPayload.
        var picked = viewModel.SelectedNode is { } node ? NavalOrganizationHierarchyProjection.BuildNodePayload(node.NodeType, node.EntityId.Id) : null;
        // Both panel buttons carry the picked node's payload, so the commands they send name the
        // panel's node rather than the window's.
        bindings.Add(new Binding(SidePanelPrefix + "btn_open_naval_org", "CommandPayload", picked));
        bindings.Add(new Binding(SidePanelPrefix + "btn_show_on_map", "CommandPayload", picked));
        // The button is enabled by the same flag that shows the window's Select on Map control.
        bindings.Add(new Binding(SidePanelPrefix + "btn_show_on_map", "IsEnabled", viewModel.ShowSelectOnMap));
        // Returned rather than sent, so the caller decides where to deliver it; the shape matches
        // the UI.Patch payload built in RenderMainViewPatches.
        return new { patches = bindings.Select(ToPatch).ToArray() };
    }

    /// <summary>
    /// Walks the tree depth first, giving each node the panel's select command and a freshly built
    /// menu; any menu the node had before is replaced, not extended.
    /// </summary>
    private static void SetSidePanelMenus(IWorld world, List<TreeNodeDefinition> nodes)
    {
        foreach (var node in nodes)
        {
            node.Command = "core.system_view.select_side_mil_node";
            // Every node's menu starts with Open in Naval Organization carrying the node's own
            // payload, so the command receives the node that was right-clicked.
            node.ContextMenuItems =
            [
                new() { Text = "Open in Naval Organization", Command = "core.system_view.side_mil_open_naval_org", CommandPayload = node.CommandPayload }
            ];
            // Show on Map is added as the second item only when the payload parses as a selection
            // and the world reports that selection can be focused on the map; a payload that fails
            // to parse gets just the first item.
            if (NavalOrganizationPayloadReader.TryParseSelection(node.CommandPayload, out var selection) && NavalOrganizationReadModel.SupportsMapFocus(world, selection))
                node.ContextMenuItems.Add(new() { Text = "Show on Map", Command = "core.system_view.side_mil_show_on_map", CommandPayload = node.CommandPayload });
            // Recurses into Children, so nodes at every depth are rewritten; recursion goes as
            // deep as the tree does.
            SetSidePanelMenus(world, node.Children);
        }
    }

    /// <summary>
    /// The view model may settle on another race or node than the session asked for, e.g. when the
    /// stored node no longer exists, so both are copied back and the session matches what is shown.
    /// </summary>
    private static List<Binding> BuildMainViewBindings(
        IFeatureContext context,
        NavalOrganizationSessionState session,
        List<SelectOptionDefinition> raceOptions)
    {
        // Every filter, sort and pending choice from the session goes into the read model, which
        // settles the race and node actually shown; raceOptions is passed through as the list the
        // user may pick from.
        var viewModel = NavalOrganizationReadModel.BuildViewModel(
            context.World, context.Registry, session.SelectedRaceId,
            requestedSelection: session.SelectedNode,
            reportFilters: session.ReportFilters,
            logisticsSort: session.LogisticsSort,
            selectedStandingOrderType: session.SelectedStandingCatalogOrderType,
            showCivilians: session.ShowCivilians,
            destinationFilters: session.DestinationFilters,
            destinationMode: session.DestinationMode,
            selectedDestinationType: session.SelectedDestinationType,
            selectedActionType: session.SelectedActionType,
            selectedLoadItemValue: session.SelectedLoadItemValue,
            selectedDestinationId: session.SelectedDestinationId,
            formationFilterCurrentContacts: session.FormationFilterCurrentContacts,
            formationFilterCurrentSystem: session.FormationFilterCurrentSystem,
            autoExpandSelection: session.AutoExpandSelection,
            selectableRaceOptions: raceOptions,
            specDisplay: session.SpecDisplay,
            selectedShipCombatFcId: session.ShipCombatSelectedFireControlId);
        // Copied back before anything below reads the session, so later bindings and the next call
        // start from the race actually shown.
        session.SelectedRaceId = viewModel.SelectedRaceId;
        // The first admin command, chosen when nothing usable is selected, opens on the Admin tab
        // as a click on it does.
        if (viewModel.SelectedNode is { NodeType: NavalOrganizationNodeType.AdminCommand } && session.SelectedNode != viewModel.SelectedNode)
            session.SelectedDetailTabIndex = NavalOrganizationController.AdminTabIndex;
        // Must come after the admin tab check, which compares the old requested node with the
        // chosen one; assigning first would make them equal and the Admin tab would never be
        // opened that way.
        session.SelectedNode = viewModel.SelectedNode;
        // The admin editor starts from the stored values of the admin it shows; its setters then
        // change this draft, which the editor shows and Update applies.
        if (session.AdminDraftTargetId != viewModel.AdminEditorAdminId)
        {
            // Runs only when the admin being edited changes, e.g. from one admin to another or
            // from none to one; while the same admin stays selected, unsaved edits in the draft
            // survive refreshes instead of being reset to stored values.
            session.AdminDraftTargetId = viewModel.AdminEditorAdminId;
            session.AdminTypeValue = viewModel.AdminTypeValue;
            session.AdminHomeColonyValue = viewModel.AdminHomeColonyValue;
            session.AdminPriorityValue = viewModel.AdminPriorityValue;
            session.AdminAutoAssignValue = viewModel.AdminAutoAssignValue;
            session.AdminRequiredBonusValue = viewModel.AdminRequiredBonusValue;
            session.AdminSecondaryBonusValue = viewModel.AdminSecondaryBonusValue;
            session.AdminTertiaryBonusValue = viewModel.AdminTertiaryBonusValue;
            session.AdminMinimumRankValue = viewModel.AdminMinimumRankValue;
        }

        // Shared view bindings come first; everything bound below is appended after them, so for
        // the admin selects and inputs, bound from the view model there and from the draft here,
        // the draft value comes later.
        var bindings = BuildViewBindings(viewModel, session.ExpansionStateToken, MainViewPrefix);
        // Local helper adding the window prefix; it appends to the same list BuildViewBindings
        // returned.
        void Bind(string name, string property, object? value) => bindings.Add(new Binding(MainViewPrefix + name, property, value));

        // Status text and the selected tab indices live only in the session, so they are bound
        // here and never for the side panel.
        Bind("status", "Text", session.StatusMessage);
        Bind("detail_tabs", "ActiveIndex", session.SelectedDetailTabIndex);
        Bind("fleet_sub_tabs", "ActiveIndex", session.SelectedFleetSubTabIndex);
        Bind("ship_overview_tabs", "ActiveIndex", session.SelectedShipOverviewTabIndex);
        Bind("show_civilians", "IsChecked", session.ShowCivilians);
        Bind("select_on_map_check", "IsChecked", session.SelectOnMap);

        // Each modal pairs a visibility flag with the pending input the session holds, so a
        // half-typed value is sent back unchanged on every refresh.
        Bind("name_modal", "IsVisible", session.NameModalOpen);
        Bind("name_input", "Value", session.PendingName);
        Bind("delete_modal", "IsVisible", session.DeleteModalOpen);
        // The prompt is built for the current node on every refresh, whether or not the delete
        // modal is open.
        Bind("delete_prompt", "Text", NavalOrganizationReadModel.BuildDeletePrompt(context.World, session.SelectedNode));
        Bind("speed_modal", "IsVisible", session.SpeedModalOpen);
        Bind("speed_input", "Value", session.PendingSpeed);
        Bind("transfer_modal", "IsVisible", session.TransferModalOpen);
        // The modal selects get their choices while open, from the lists their openers check.
        Bind("transfer_race_select", "Options", session.TransferModalOpen ? NavalOrganizationReadModel.GetTransferFleetRaceOptions(context.World, session.SelectedNode) : []);
        Bind("transfer_race_select", "Value", session.PendingTransferRaceValue);
        Bind("land_target_modal", "IsVisible", session.LandTargetModalOpen);
        Bind("land_target_select", "Options", session.LandTargetModalOpen ? NavalOrganizationReadModel.GetLandTargetCarrierOptions(context.World, session.SelectedNode) : []);
        Bind("land_target_select", "Value", session.PendingLandTargetValue);
        Bind("select_name_modal", "IsVisible", session.SelectNameModalOpen);
        // Available names come before recently used ones; Distinct drops a name found in both
        // lists so it is offered once, and each name serves as both label and value.
        Bind("ship_name_select", "Options", session.SelectNameModalOpen
            ? NavalOrganizationReadModel.GetShipAvailableNames(context.World, context.Registry, session.SelectedNode)
                .Concat(NavalOrganizationReadModel.GetShipRecentlyUsedNames(context.World, context.Registry, session.SelectedNode))
                .Distinct().Select(name => new SelectOptionDefinition { Label = name, Value = name }).ToList()
            : []);
        Bind("ship_name_select", "Value", session.PendingShipName);
        Bind("template_modal", "IsVisible", session.TemplateModalOpen);
        Bind("template_name_input", "Value", session.PendingTemplateName);
        Bind("delete_template_modal", "IsVisible", session.DeleteTemplateModalOpen);
        Bind("ship_transfer_modal", "IsVisible", session.ShipTransferModalOpen);
        // Unlike the other modal option lists, transfer targets are looked up from the selected
        // ships, not from the selected node.
        Bind("ship_transfer_select", "Options", session.ShipTransferModalOpen ? NavalOrganizationReadModel.GetShipTransferFleetOptions(context.World, session.SelectedShipIds) : []);
        Bind("ship_transfer_select", "Value", session.PendingShipTransferTargetValue);
        Bind("formation_distance_modal", "IsVisible", session.FormationDistanceModalOpen);
        Bind("formation_distance_input", "Value", session.PendingFormationDistance);
        Bind("formation_bearing_modal", "IsVisible", session.FormationBearingModalOpen);
        Bind("formation_bearing_input", "Value", session.PendingFormationBearing);
        Bind("formation_filter_current_contacts", "IsChecked", session.FormationFilterCurrentContacts);
        Bind("formation_filter_current_system", "IsChecked", session.FormationFilterCurrentSystem);

        // Option lists for these selects and inputs come from the view model in BuildViewBindings;
        // the chosen values are held in the session, so a pending choice survives a refresh.
        Bind("movement_location_select", "Value", session.PendingMovementLocationValue);
        Bind("movement_repeat_input", "Value", session.PendingMovementRepeatCount);
        Bind("param_min_distance_input", "Value", session.PendingMinDistance);
        Bind("param_order_delay_input", "Value", session.PendingOrderDelayValue);
        Bind("param_max_items_input", "Value", session.PendingMaxItems);
        Bind("param_orb_distance_input", "Value", session.PendingOrbDistance);
        Bind("param_min_available_input", "Value", session.PendingMinAvailable);
        Bind("param_load_sub_units", "IsChecked", session.LoadSubUnits);
        Bind("default_actions", "IsChecked", session.DefaultActions);
        Bind("check_danger", "IsChecked", session.CheckDanger);
        Bind("exclude_alien", "IsChecked", session.ExcludeAlien);
        Bind("assume_jump_capable", "IsChecked", session.AssumeJumpCapableFleet);

        Bind("standing_condition_select", "Value", session.PendingStandingConditionValue);
        Bind("standing_template_select", "Value", session.PendingStandingTemplateValue);
        Bind("standing_template_name_input", "Value", session.PendingStandingTemplateName);
        Bind("standing_create_waypoint", "IsChecked", session.StandingCreateFleetWaypoint);

        Bind("ship_overview_ordnance_colony_select", "Value", session.PendingOrdnanceColonyValue);
        Bind("ship_overview_ordnance_design_select", "Value", session.PendingOrdnanceDesignValue);
        Bind("ship_overview_ordnance_quantity_input", "Value", session.PendingOrdnanceQuantity);

        Bind("ship_combat_hostile_only", "IsChecked", session.ShipCombatHostileOnly);
        Bind("ship_combat_assign_all", "IsChecked", session.ShipCombatAssignAll);
        Bind("ship_combat_assign_num", "IsChecked", session.ShipCombatAssignNum);
        Bind("ship_combat_range_x2", "IsChecked", session.ShipCombatRangeX2);
        Bind("ship_combat_min_amm_range_modal", "IsVisible", session.ShipCombatMinAmmRangeModalOpen);
        Bind("ship_combat_min_amm_range_input", "Value", session.ShipCombatPendingMinAmmRange);
        Bind("ship_combat_decoy_threshold_modal", "IsVisible", session.ShipCombatDecoyThresholdModalOpen);
        Bind("ship_combat_decoy_threshold_input", "Value", session.ShipCombatPendingDecoyThreshold);
        Bind("ship_combat_status", "Text", session.ShipCombatStatusMessage);

        // These draft values follow the view model's own Value bindings for the same widgets, so
        // the editor shows the user's draft rather than the stored admin.
        Bind("admin_type_select", "Value", session.AdminTypeValue);
        Bind("admin_home_colony_select", "Value", session.AdminHomeColonyValue);
        Bind("admin_priority_input", "Value", session.AdminPriorityValue);
        Bind("admin_auto_assign", "IsChecked", session.AdminAutoAssignValue);
        Bind("admin_required_bonus_select", "Value", session.AdminRequiredBonusValue);
        Bind("admin_secondary_bonus_select", "Value", session.AdminSecondaryBonusValue);
        Bind("admin_tertiary_bonus_select", "Value", session.AdminTertiaryBonusValue);
        Bind("admin_minimum_rank_select", "Value", session.AdminMinimumRankValue);
        return bindings;
    }

    /// <summary>
    /// Everything the view model holds, for the window and the side panel alike.
    /// </summary>
    private static List<Binding> BuildViewBindings(NavalOrganizationViewModel viewModel, string expansionStateToken, string prefix)
    {
        // Built fresh on each call; both callers append their own bindings to the returned list.
        var bindings = new List<Binding>();
        void Bind(string name, string property, object? value) => bindings.Add(new Binding(prefix + name, property, value));
        // Binds a grid's rows and, when given, its left and right footer texts.
        void BindGrid(string name, List<Dictionary<string, object?>> rows, string? footerLeft = null, string? footerRight = null)
        {
            Bind(name, "Rows", rows);
            // A null footer adds no binding at all, so the widget keeps whatever footer it already
            // had rather than being cleared; e.g. history_grid never gets a right footer from
            // here.
            if (footerLeft is not null)
                Bind(name, "FooterLeftText", footerLeft);
            if (footerRight is not null)
                Bind(name, "FooterRightText", footerRight);
        }

        Bind("race_select", "Options", viewModel.RaceOptions);
        // The race id is formatted with the invariant culture, e.g. id 12 gives "12" whatever the
        // server's locale.
        Bind("race_select", "Value", viewModel.SelectedRaceId.Id.ToString(CultureInfo.InvariantCulture));
        Bind("tree", "Nodes", viewModel.TreeNodes);
        Bind("tree", "ExpansionStateToken", expansionStateToken);
        Bind("empty_message", "Text", viewModel.EmptyMessage);
        // The empty message is shown only when RaceOptions has zero entries, that is, when there
        // is no race to choose.
        Bind("empty_message", "IsVisible", viewModel.RaceOptions.Count == 0);

        BindGrid("detail_grid", viewModel.DetailRows);
        Bind("class_summary", "Text", viewModel.DetailClassSummary);
        Bind("fleet_summary", "IsVisible", viewModel.ShowFleetSummary);
        Bind("fleet_location", "Text", viewModel.FleetLocation);
        Bind("fleet_commander", "Text", viewModel.FleetCommander);
        Bind("fleet_speed", "Text", viewModel.FleetSpeed);
        Bind("fleet_capacity", "Text", viewModel.FleetCapacity);
        Bind("fleet_default_orders", "Text", viewModel.FleetDefaultOrders);
        Bind("survey_progress", "IsVisible", viewModel.ShowSurveyProgress);
        Bind("survey_progress_title", "Text", viewModel.SurveyProgressTitle);
        Bind("survey_progress_text", "Text", viewModel.SurveyProgressText);
        Bind("survey_progress_bar", "Value", viewModel.SurveyProgressPercent);
        Bind("survey_progress_eta", "Text", viewModel.SurveyProgressEtaText);

        // Visibility is bound separately from the rows, so a hidden ship list still receives its
        // rows and footers.
        BindGrid("ship_list_grid", viewModel.ShipListRows, viewModel.ShipListFooterLeft, viewModel.ShipListFooterRight);
        Bind("ship_list_grid", "IsVisible", viewModel.ShowShipList);
        BindGrid("history_grid", viewModel.HistoryRows, viewModel.HistoryFooterLeft);
        Bind("oob_text", "Text", viewModel.OobText);
        BindGrid("logistics_grid", viewModel.LogisticsRows, viewModel.LogisticsFooterLeft, viewModel.LogisticsFooterRight);
        BindGrid("fuel_grid", viewModel.FuelRows, viewModel.FuelFooterLeft, viewModel.FuelFooterRight);

        Bind("cycle_orders", "IsChecked", viewModel.CycleOrdersEnabled);
        Bind("max_speed", "IsChecked", viewModel.MaxSpeedEnabled);
        Bind("jump_capable", "IsChecked", viewModel.JumpCapableEnabled);
        Bind("movement_order_type_select", "Options", viewModel.MovementOrderTypeOptions);
        Bind("movement_location_select", "Options", viewModel.MovementLocationOptions);
        BindGrid("movement_grid", viewModel.MovementRows, viewModel.MovementFooterLeft, viewModel.MovementFooterRight);
        Bind("movement_filters", "IsVisible", viewModel.ShowMovementFilters);
        Bind("movement_actions", "IsVisible", viewModel.ShowMovementActions);
        Bind("movement_parameters", "IsVisible", viewModel.ShowMovementParameters);
        Bind("param_min_distance", "IsVisible", viewModel.ShowParamMinDistance);
        Bind("param_max_items", "IsVisible", viewModel.ShowParamMaxItems);
        Bind("param_orb_distance", "IsVisible", viewModel.ShowParamOrbDistance);
        Bind("param_load_sub_units", "IsVisible", viewModel.ShowParamLoadSubUnits);
        Bind("param_order_delay", "IsVisible", viewModel.ShowParamOrderDelay);
        Bind("param_min_available", "IsVisible", viewModel.ShowParamMinAvailable);
        BindGrid("loadable_items_grid", viewModel.LoadableItemRows);
        Bind("loadable_items_grid", "IsVisible", viewModel.ShowingLoadableItems);
        Bind("loadable_items_grid", "SelectedKey", viewModel.SelectedLoadItemId);

        BindGrid("standing_grid", viewModel.StandingRows, viewModel.StandingFooterLeft, viewModel.StandingFooterRight);
        Bind("standing_tree", "Nodes", viewModel.StandingTreeNodes);
        Bind("standing_condition_select", "Options", viewModel.StandingConditionOptions);
        Bind("standing_template_select", "Options", viewModel.StandingTemplateOptions);
        Bind("copy_standing_on_detach", "IsChecked", viewModel.CopyStandingOnDetach);
        Bind("copy_conditional_on_detach", "IsChecked", viewModel.CopyConditionalOnDetach);
        Bind("ignore_standing_orders", "IsChecked", viewModel.IgnoreStandingOrders);
        Bind("ignore_conditional_orders", "IsChecked", viewModel.IgnoreConditionalOrders);
        Bind("ship_combat_assignment_tree", "Nodes", viewModel.ShipCombatAssignmentTree);
        Bind("ship_combat_targets_tree", "Nodes", viewModel.ShipCombatTargetsTree);
        BindGrid("fleet_transported_grid", viewModel.FleetTransportedRows);

        BindGrid("ship_overview_crew_grid", viewModel.ShipOverviewCrewStatusRows);
        BindGrid("ship_overview_logistics_grid", viewModel.ShipOverviewLogisticsRows);
        BindGrid("ship_overview_ordnance_grid", viewModel.ShipOverviewOrdnanceRows);
        BindGrid("ship_overview_cargo_grid", viewModel.ShipOverviewCargoRows);
        Bind("ship_overview_ordnance_capacity", "Text", viewModel.ShipOverviewOrdnanceCapacityText);
        Bind("ship_overview_ordnance_capacity_bar", "Value", viewModel.ShipOverviewOrdnanceCapacityPercent);
        Bind("ship_overview_load_ordnance", "IsEnabled", viewModel.ShipOverviewCanLoadOrdnance);
        Bind("ship_overview_unload_ordnance", "IsEnabled", viewModel.ShipOverviewCanUnloadOrdnance);
        Bind("ship_overview_load_default_ordnance", "IsEnabled", viewModel.ShipOverviewCanLoadDefaultOrdnance);
        Bind("ship_overview_ordnance_colony_select", "Options", viewModel.ShipOverviewOrdnanceColonyOptions);
        Bind("ship_overview_ordnance_design_select", "Options", viewModel.ShipOverviewOrdnanceDesignOptions);
        Bind("ship_overview_armour", "Cells", viewModel.ShipOverviewArmourCells);
        Bind("ship_overview_armour", "ColumnCount", viewModel.ShipOverviewArmourColumnCount);
        Bind("ship_overview_armour", "ArmourRating", viewModel.ShipOverviewArmourRating);
        Bind("ship_overview_unsupported", "Text", viewModel.ShipOverviewUnsupportedText);
        Bind("ship_overview_class_design_text", "Text", viewModel.ShipOverviewClassDesignText);
        Bind("ship_overview_spec_text", "Text", viewModel.ShipOverviewSpecText);
        Bind("ship_overview_class_design", "Children", viewModel.ShipOverviewClassDesignChildren);
        Bind("ship_overview_spec", "Children", viewModel.ShipOverviewSpecChildren);

        BindGrid("admin_grid", viewModel.AdminRows);
        Bind("admin_hint", "Text", viewModel.AdminHintText);
        Bind("admin_editor", "IsVisible", viewModel.ShowAdminEditor);
        Bind("admin_type_select", "Options", viewModel.AdminTypeOptions);
        Bind("admin_type_select", "Value", viewModel.AdminTypeValue);
        Bind("admin_home_colony_select", "Options", viewModel.AdminHomeColonyOptions);
        Bind("admin_home_colony_select", "Value", viewModel.AdminHomeColonyValue);
        Bind("admin_priority_input", "Value", viewModel.AdminPriorityValue);
        Bind("admin_auto_assign", "IsChecked", viewModel.AdminAutoAssignValue);
        // The three bonus selects share one option list from the view model and differ only in
        // their values.
        Bind("admin_required_bonus_select", "Options", viewModel.AdminBonusOptions);
        Bind("admin_required_bonus_select", "Value", viewModel.AdminRequiredBonusValue);
        Bind("admin_secondary_bonus_select", "Options", viewModel.AdminBonusOptions);
        Bind("admin_secondary_bonus_select", "Value", viewModel.AdminSecondaryBonusValue);
        Bind("admin_tertiary_bonus_select", "Options", viewModel.AdminBonusOptions);
        Bind("admin_tertiary_bonus_select", "Value", viewModel.AdminTertiaryBonusValue);
        Bind("admin_minimum_rank_select", "Options", viewModel.AdminMinimumRankOptions);
        Bind("admin_minimum_rank_select", "Value", viewModel.AdminMinimumRankValue);
        BindGrid("shipping_summary_grid", viewModel.ShippingSummaryRows);
        BindGrid("shipping_transactions_grid", viewModel.ShippingTransactionRows);
        BindGrid("formation_settings_grid", viewModel.FormationSettingsRows);
        Bind("formation_anchor_tree", "Nodes", viewModel.FormationAnchorTreeNodes);
        Bind("formation_threat_tree", "Nodes", viewModel.FormationThreatTreeNodes);

        Bind("detail_tabs", "IsVisible", viewModel.ShowDetailTabs);
        Bind("select_on_map", "IsVisible", viewModel.ShowSelectOnMap);
        Bind("fleet_tab", "IsVisible", viewModel.ShowFleetTab);
        Bind("ship_list_tab", "IsVisible", viewModel.ShowShipListTab);
        Bind("oob_tab", "IsVisible", viewModel.ShowOobTab);
        Bind("logistics_tab", "IsVisible", viewModel.ShowLogisticsTab);
        Bind("fuel_tab", "IsVisible", viewModel.ShowFuelTab);
        Bind("ship_overview_tab", "IsVisible", viewModel.ShowShipOverviewTab);
        Bind("admin_tab", "IsVisible", viewModel.ShowAdminTab);
        Bind("shipping_tab", "IsVisible", viewModel.ShowShippingTab);
        Bind("civilian_fleet_notice", "IsVisible", viewModel.IsCivilianFleet);
        Bind("fleet_active_sensors", "IsChecked", viewModel.FleetActiveSensorsAnyOn);
        Bind("ship_active_sensors", "IsChecked", viewModel.ShipActiveSensorsOn);
        Bind("fleet_shields", "IsChecked", viewModel.FleetShieldsAllRaised);
        Bind("ship_shields", "IsChecked", viewModel.ShipShieldsRaised);

        // Each button's IsEnabled mirrors one flag of the view model's Actions, bound under
        // whichever prefix was given.
        var actions = viewModel.Actions;
        Bind("btn_create_admin", "IsEnabled", actions.CanCreateAdmin);
        Bind("btn_create_fleet", "IsEnabled", actions.CanCreateFleet);
        Bind("btn_create_sub_fleet", "IsEnabled", actions.CanCreateSubFleet);
        Bind("btn_create_squadron", "IsEnabled", actions.CanCreateSquadron);
        Bind("btn_set_speed", "IsEnabled", actions.CanSetSpeed);
        Bind("btn_transfer_fleet", "IsEnabled", actions.CanTransferFleet);
        Bind("btn_select_name", "IsEnabled", actions.CanSelectName);
        Bind("btn_rename", "IsEnabled", actions.CanRename);
        Bind("btn_delete", "IsEnabled", actions.CanDelete);
        Bind("btn_collapse_all", "IsEnabled", actions.CanCollapseAll);
        Bind("btn_toggle_active_sensors", "IsEnabled", actions.CanToggleActiveSensors);
        Bind("btn_toggle_shields", "IsEnabled", actions.CanToggleShields);
        Bind("btn_launch_all", "IsEnabled", actions.CanLaunchAll);
        Bind("btn_land_all", "IsEnabled", actions.CanLandAll);
        return bindings;
    }

    /// <summary>
    /// Sets the named property of the widget with the binding's id. A missing widget, a widget
    /// without that property, or a value of another type leaves the layout unchanged.
    /// </summary>
    private static void ApplyBinding(WidgetDefinition layout, Binding binding)
    {
        // Searches the layout for the prefixed id; a null result makes property null through the
        // null-conditional and ends the method at the next check.
        var widget = WidgetUtils.FindById(layout, binding.Id);
        // Looks up a public property by exact name on the widget's runtime type, so a subclass
        // property such as Rows or Options is found although layout is typed as WidgetDefinition.
        var property = widget?.GetType().GetProperty(binding.Property);
        // Read-only properties are skipped as well as missing ones.
        if (property is null || !property.CanWrite)
            return;
        // A non-null value must be an instance of the property's type, e.g. a
        // List<TreeNodeDefinition> for Nodes; null skips this check and is written as is.
        if (binding.Value is not null && !property.PropertyType.IsInstanceOfType(binding.Value))
            return;

        property.SetValue(widget, binding.Value);
    }

    /// <summary>
    /// The anonymous object's member names elementId, property and value are the field names each
    /// patch carries when serialised.
    /// </summary>
    private static object ToPatch(Binding binding)
        => new { elementId = binding.Id, property = binding.Property, value = binding.Value };
}

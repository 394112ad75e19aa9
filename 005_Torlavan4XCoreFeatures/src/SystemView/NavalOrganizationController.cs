/*
 * Turns naval organization UI commands from one client connection into changes to that
 * connection's session state or to the game world, then sends a refreshed view back to that
 * connection. RegisterCommands binds command names to handlers. Most handlers fetch the session
 * through GetOrCreateSession and read values from the payload. They then call hierarchy, movement,
 * standing-order, admin or formation helpers, whose results pass through ApplyMutationResult and,
 * for fleet changes, a fleet history event. Sessions live in a static dictionary keyed by
 * connection id, so pending text, open modals and selections carry from one command to the next.
 * PublishView and PublishSidePanelView reconcile the active race before they render, and that step
 * can wipe the selection and drafts; opening a modal usually closes the others through
 * CloseTransientModals.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.EventLog;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Commands;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Systems;

namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// Static, so all per-player state lives in Sessions rather than in instances. Handlers get the
/// feature context from the closure built in RegisterCommands and the per-call CommandContext from
/// the dispatcher, and they use ConnectionId as the session key.
/// </summary>
internal static class NavalOrganizationController
{
    // Child positions in naval_detail_tabs. Position 2 is the fleet's Ship List tab; a ship's combat
    // settings are the Combat sub-tab of Ship Overview.
    private const int FleetTabIndex = 0;
    /// <summary>
    /// Selecting a ship node switches to this tab. HandleSelectNode forces the switch only when
    /// another tab is showing, so a player already on it keeps their sub-tab.
    /// </summary>
    private const int ShipOverviewTabIndex = 1;
    private const int ShipCombatTabIndex = 2;
    private const int OobTabIndex = 3;
    private const int LogisticsTabIndex = 4;
    private const int FuelTabIndex = 5;
    /// <summary>
    /// Internal so other classes can open the Admin tab. HandleSelectNode also chooses it for
    /// AdminCommand nodes.
    /// </summary>
    internal const int AdminTabIndex = 6;
    /// <summary>
    /// The tab that HandleSelectNode picks for ShippingLine nodes.
    /// </summary>
    private const int ShippingTabIndex = 7;
    /// <summary>
    /// Upper bound for HandleSelectDetailTab's clamp. It equals ShippingTabIndex, so a requested
    /// index of 9 becomes 7 and one of -2 becomes 0 (FleetTabIndex).
    /// </summary>
    internal const int MaxDetailTabIndex = 7;
    /// <summary>
    /// Upper bound for fleet sub-tab indexes in HandleSelectFleetSubTab. A request for 9 is stored
    /// as 6.
    /// </summary>
    private const int MaxFleetSubTabIndex = 6;
    /// <summary>
    /// Upper bound for the Ship Overview sub-tab clamp in HandleSelectShipOverviewTab. It is
    /// internal so other classes can use the same range.
    /// </summary>
    internal const int MaxShipOverviewTabIndex = 7;
    /// <summary>
    /// One session per connection, created lazily by GetOrCreateSession. Ordinal comparison treats
    /// ids that differ only in letter case as separate sessions. In this class only Reset removes
    /// entries, so a session outlives window closes and stays until Reset runs.
    /// </summary>
    private static readonly Dictionary<string, NavalOrganizationSessionState> Sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Optional hook that PublishView invokes last, after the main view patches are sent. When it
    /// is null nothing extra runs. PublishSidePanelView does not invoke it.
    /// </summary>
    internal static Action<IFeatureContext, string>? AfterPublishView;

    /// <summary>
    /// Each lambda captures this feature context and passes along the dispatcher's per-call
    /// CommandContext and payload. Commands that come from a tree node's context menu first call
    /// SelectContextNode, so the action applies to the right-clicked node and not to whatever was
    /// selected before.
    /// </summary>
    public static void RegisterCommands(IFeatureContext context)
    {
        context.CommandDispatcher.Register("core.system_view.select_military_race", (ctx, payload) => HandleSelectRace(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.select_naval_node", (ctx, payload) => HandleSelectNode(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.select_naval_detail_tab", (ctx, payload) => HandleSelectDetailTab(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.toggle_naval_report_filter", (ctx, payload) => HandleToggleReportFilter(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.set_naval_logistics_sort", (ctx, payload) => HandleSetLogisticsSort(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.set_naval_movement_order_type", (ctx, payload) => HandleSetMovementOrderType(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.set_naval_movement_location", (ctx, payload) => HandleSetMovementLocation(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.set_naval_repeat_count", (ctx, payload) => HandleSetMovementRepeatCount(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.add_naval_movement_order", (ctx, _) => HandleAddMovementOrder(context, ctx));
        context.CommandDispatcher.Register("core.system_view.add_naval_movement_order_at", (ctx, payload) => HandleAddMovementOrderAt(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.set_naval_load_item", (ctx, payload) => HandleSetLoadItem(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.remove_naval_movement_last", (ctx, _) => HandleRemoveLastMovementOrder(context, ctx));
        context.CommandDispatcher.Register("core.system_view.remove_naval_movement_all", (ctx, payload) => HandleRemoveAllMovementOrders(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.repeat_naval_movement_orders", (ctx, _) => HandleRepeatMovementOrders(context, ctx));
        context.CommandDispatcher.Register("core.system_view.select_naval_standing_catalog_order", (ctx, payload) => HandleSelectStandingCatalogOrder(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.set_naval_standing_condition", (ctx, payload) => HandleSetStandingCondition(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.toggle_naval_standing_create_waypoint", (ctx, payload) => HandleToggleStandingCreateWaypoint(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.set_naval_standing_template", (ctx, payload) => HandleSetStandingTemplate(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.set_naval_standing_template_name", (ctx, payload) => HandleSetStandingTemplateName(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.select_naval_standing_rows", (ctx, payload) => HandleStandingOrderSelection(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.add_naval_standing_order", (ctx, _) => HandleAddStandingOrder(context, ctx));
        context.CommandDispatcher.Register("core.system_view.add_naval_conditional_order", (ctx, _) => HandleAddConditionalStandingOrder(context, ctx));
        context.CommandDispatcher.Register("core.system_view.move_naval_standing_order_up", (ctx, _) => HandleMoveStandingOrderUp(context, ctx));
        context.CommandDispatcher.Register("core.system_view.move_naval_standing_order_down", (ctx, _) => HandleMoveStandingOrderDown(context, ctx));
        context.CommandDispatcher.Register("core.system_view.reorder_naval_standing_orders", (ctx, payload) => HandleReorderStandingOrders(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.delete_naval_standing_order", (ctx, _) => HandleDeleteStandingOrder(context, ctx));
        context.CommandDispatcher.Register("core.system_view.delete_naval_standing_orders", (ctx, _) => HandleDeleteAllStandingOrders(context, ctx));
        context.CommandDispatcher.Register("core.system_view.save_naval_standing_template", (ctx, _) => HandleSaveStandingTemplate(context, ctx));
        context.CommandDispatcher.Register("core.system_view.load_naval_standing_template", (ctx, _) => HandleLoadStandingTemplate(context, ctx));
        context.CommandDispatcher.Register("core.system_view.delete_naval_standing_template", (ctx, _) => HandleDeleteStandingTemplate(context, ctx));
        context.CommandDispatcher.Register("core.system_view.select_naval_ship_overview_tab", (ctx, payload) => HandleSelectShipOverviewTab(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.select_naval_fleet_subtab", (ctx, payload) => HandleSelectFleetSubTab(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.set_naval_ordnance_colony", (ctx, payload) => HandleSetOrdnanceColonyValue(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.set_naval_ordnance_design", (ctx, payload) => HandleSetOrdnanceDesignValue(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.set_naval_ordnance_quantity", (ctx, payload) => HandleSetOrdnanceQuantity(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.load_naval_ordnance", (ctx, _) => HandleLoadOrdnance(context, ctx));
        context.CommandDispatcher.Register("core.system_view.unload_naval_ordnance", (ctx, _) => HandleUnloadOrdnance(context, ctx));
        context.CommandDispatcher.Register("core.system_view.load_naval_default_ordnance", (ctx, _) => HandleLoadDefaultOrdnance(context, ctx));
        context.CommandDispatcher.Register("core.system_view.toggle_naval_admin_expansion", (ctx, payload) => HandleToggleAdminExpansion(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.set_naval_admin_type", (ctx, payload) => HandleSetAdminType(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.set_naval_admin_home_colony", (ctx, payload) => HandleSetAdminHomeColony(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.set_naval_admin_priority", (ctx, payload) => HandleSetAdminPriority(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.set_naval_admin_auto_assign", (ctx, payload) => HandleSetAdminAutoAssign(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.set_naval_admin_required_bonus", (ctx, payload) => HandleSetAdminRequiredBonus(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.set_naval_admin_secondary_bonus", (ctx, payload) => HandleSetAdminSecondaryBonus(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.set_naval_admin_tertiary_bonus", (ctx, payload) => HandleSetAdminTertiaryBonus(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.set_naval_admin_minimum_rank", (ctx, payload) => HandleSetAdminMinimumRank(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.apply_naval_admin_update", (ctx, _) => HandleApplyAdminUpdate(context, ctx));
        context.CommandDispatcher.Register("core.system_view.assign_naval_admin_best", (ctx, _) => HandleAssignBestAdminCommander(context, ctx));
        context.CommandDispatcher.Register("core.system_view.assign_naval_admin_vacancies", (ctx, _) => HandleAssignAdminVacancies(context, ctx));
        context.CommandDispatcher.Register("core.system_view.reassign_naval_admins", (ctx, _) => HandleReassignAllAdmins(context, ctx));
        // Republishes the main view without changing any state. Because PublishView reconciles the
        // active race, a race switch made elsewhere becomes visible through this command.
        context.CommandDispatcher.Register("core.system_view.refresh_naval_tree", (ctx, _) => PublishView(context, ctx.ConnectionId));
        context.CommandDispatcher.Register("core.system_view.collapse_all_naval_nodes", (ctx, _) => HandleCollapseAll(context, ctx));
        // SelectContextNode runs before the open handler because HandleOpenSpeedModal checks
        // session.SelectedNode. Without that order, a right-click on a fleet while a ship is
        // selected would be refused with a status message.
        context.CommandDispatcher.Register("core.system_view.open_naval_speed_modal", (ctx, payload) => { SelectContextNode(ctx, payload); HandleOpenSpeedModal(context, ctx); });
        context.CommandDispatcher.Register("core.system_view.set_naval_speed_value", (ctx, payload) => HandleSetSpeedValue(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.cancel_naval_speed_modal", (ctx, _) => HandleCancelSpeedModal(context, ctx));
        context.CommandDispatcher.Register("core.system_view.confirm_naval_speed_modal", (ctx, _) => HandleConfirmSpeedModal(context, ctx));
        context.CommandDispatcher.Register("core.system_view.open_naval_transfer_modal", (ctx, payload) => { SelectContextNode(ctx, payload); HandleOpenTransferModal(context, ctx); });
        context.CommandDispatcher.Register("core.system_view.set_naval_transfer_race", (ctx, payload) => HandleSetTransferRaceValue(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.cancel_naval_transfer_modal", (ctx, _) => HandleCancelTransferModal(context, ctx));
        context.CommandDispatcher.Register("core.system_view.confirm_naval_transfer_modal", (ctx, _) => HandleConfirmTransferModal(context, ctx));
        context.CommandDispatcher.Register("core.system_view.open_naval_land_target_modal", (ctx, payload) => { SelectContextNode(ctx, payload); HandleOpenLandTargetModal(context, ctx); });
        context.CommandDispatcher.Register("core.system_view.set_naval_land_target", (ctx, payload) => HandleSetLandTargetValue(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.cancel_naval_land_target_modal", (ctx, _) => HandleCancelLandTargetModal(context, ctx));
        context.CommandDispatcher.Register("core.system_view.confirm_naval_land_target_modal", (ctx, _) => HandleConfirmLandTargetModal(context, ctx));
        context.CommandDispatcher.Register("core.system_view.naval_node_moved", (ctx, payload) => HandleNodeMoved(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.select_naval_ship_list_rows", (ctx, payload) => HandleShipListSelection(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.detach_naval_selection", (ctx, payload) => { SelectContextNode(ctx, payload); HandleDetachSelection(context, ctx); });
        context.CommandDispatcher.Register("core.naval_org.launch_all", (ctx, payload) => { SelectContextNode(ctx, payload); HandleLaunchAll(context, ctx); });
        context.CommandDispatcher.Register("core.naval_org.land_all", (ctx, payload) => { SelectContextNode(ctx, payload); HandleLandAll(context, ctx); });
        context.CommandDispatcher.Register("core.system_view.toggle_naval_show_civilians", (ctx, payload) => HandleToggleShowCivilians(context, ctx, payload));
        context.CommandDispatcher.Register("core.naval_org.toggle_cycle_orders", (ctx, _) => HandleToggleCycleOrders(context, ctx));
        context.CommandDispatcher.Register("core.naval_org.set_max_speed", (ctx, payload) => HandleSetMaxSpeed(context, ctx, payload));
        context.CommandDispatcher.Register("core.naval_org.set_assume_jump_capable", (ctx, payload) => HandleSetAssumeJumpCapable(context, ctx, payload));
        // These toggles change only session fields through the setter lambdas; the world is
        // untouched. Unlike set_assume_jump_capable two lines above, which writes to the fleet
        // entity, the _fleet variant stays in the session.
        context.CommandDispatcher.Register("core.naval_org.set_assume_jump_capable_fleet", (ctx, payload) => HandleToggleSessionBool(context, ctx, payload, (s, v) => s.AssumeJumpCapableFleet = v));
        context.CommandDispatcher.Register("core.naval_org.toggle_check_danger", (ctx, payload) => HandleToggleSessionBool(context, ctx, payload, (s, v) => s.CheckDanger = v));
        context.CommandDispatcher.Register("core.naval_org.toggle_exclude_alien", (ctx, payload) => HandleToggleSessionBool(context, ctx, payload, (s, v) => s.ExcludeAlien = v));
        context.CommandDispatcher.Register("core.naval_org.toggle_default_actions", (ctx, payload) => HandleToggleSessionBool(context, ctx, payload, (s, v) => s.DefaultActions = v));
        context.CommandDispatcher.Register("core.naval_org.toggle_load_sub_units", (ctx, payload) => HandleToggleSessionBool(context, ctx, payload, (s, v) => s.LoadSubUnits = v));
        // Raw text is stored as typed. None of these five values is parsed or range-checked here;
        // parsing is left to whatever later reads the session field.
        context.CommandDispatcher.Register("core.naval_org.set_min_distance", (ctx, payload) => HandleSetPendingString(context, ctx, payload, (s, v) => s.PendingMinDistance = v));
        context.CommandDispatcher.Register("core.naval_org.set_order_delay", (ctx, payload) => HandleSetPendingString(context, ctx, payload, (s, v) => s.PendingOrderDelayValue = v));
        context.CommandDispatcher.Register("core.naval_org.set_max_items", (ctx, payload) => HandleSetPendingString(context, ctx, payload, (s, v) => s.PendingMaxItems = v));
        context.CommandDispatcher.Register("core.naval_org.set_orb_distance", (ctx, payload) => HandleSetPendingString(context, ctx, payload, (s, v) => s.PendingOrbDistance = v));
        context.CommandDispatcher.Register("core.naval_org.set_min_available", (ctx, payload) => HandleSetPendingString(context, ctx, payload, (s, v) => s.PendingMinAvailable = v));
        context.CommandDispatcher.Register("core.naval_org.set_destination_type", (ctx, payload) => HandleSetDestinationType(context, ctx, payload));
        context.CommandDispatcher.Register("core.naval_org.set_destination", (ctx, payload) => HandleSetDestination(context, ctx, payload));
        context.CommandDispatcher.Register("core.naval_org.set_order_action", (ctx, payload) => HandleSetOrderAction(context, ctx, payload));
        context.CommandDispatcher.Register("core.naval_org.set_order_params", (ctx, payload) => HandleSetOrderParams(context, ctx, payload));
        context.CommandDispatcher.Register("core.naval_org.reorder_waypoint", (ctx, payload) => HandleReorderWaypoint(context, ctx, payload));
        context.CommandDispatcher.Register("core.naval_org.set_destination_filter", (ctx, payload) => HandleSetDestinationFilter(context, ctx, payload));
        context.CommandDispatcher.Register("core.naval_org.set_formation_filter", (ctx, payload) => HandleSetFormationFilter(context, ctx, payload));
        context.CommandDispatcher.Register("core.naval_org.select_formation_anchor", (ctx, payload) => HandleSelectFormationAnchor(context, ctx, payload));
        context.CommandDispatcher.Register("core.naval_org.select_formation_threat", (ctx, payload) => HandleSelectFormationThreat(context, ctx, payload));
        context.CommandDispatcher.Register("core.naval_org.set_destination_mode", (ctx, payload) => HandleSetDestinationMode(context, ctx, payload));
        // nameof passes the FleetComponent property name as a string.
        // TrySetFleetStandingOrderSettings picks the field to change from that string, so renaming
        // the property keeps the command working.
        context.CommandDispatcher.Register("core.system_view.toggle_naval_copy_standing_on_detach", (ctx, payload) => HandleToggleFleetStandingOrderSetting(context, ctx, payload, nameof(FleetComponent.CopyStandingOnDetach)));
        context.CommandDispatcher.Register("core.system_view.toggle_naval_copy_conditional_on_detach", (ctx, payload) => HandleToggleFleetStandingOrderSetting(context, ctx, payload, nameof(FleetComponent.CopyConditionalOnDetach)));
        context.CommandDispatcher.Register("core.system_view.toggle_naval_ignore_standing", (ctx, payload) => HandleToggleFleetStandingOrderSetting(context, ctx, payload, nameof(FleetComponent.IgnoreStandingOrders)));
        context.CommandDispatcher.Register("core.system_view.toggle_naval_ignore_conditional", (ctx, payload) => HandleToggleFleetStandingOrderSetting(context, ctx, payload, nameof(FleetComponent.IgnoreConditionalOrders)));
        context.CommandDispatcher.Register("core.naval_org.add_autoroute_order", (ctx, payload) => HandleAddAutorouteOrder(context, ctx, payload));
        context.CommandDispatcher.Register("core.naval_org.create_fleet_waypoint", (ctx, _) => HandleCreateFleetWaypoint(context, ctx));
        context.CommandDispatcher.Register("core.naval_org.save_order_template", (ctx, payload) => HandleSaveOrderTemplate(context, ctx, payload));
        context.CommandDispatcher.Register("core.naval_org.load_order_template", (ctx, payload) => HandleLoadOrderTemplate(context, ctx, payload));
        context.CommandDispatcher.Register("core.naval_org.delete_order_template", (ctx, payload) => HandleDeleteOrderTemplate(context, ctx, payload));
        // Shares the handler with set_naval_movement_order_type. Both commands set
        // SelectedActionType and clear the chosen load item.
        context.CommandDispatcher.Register("core.system_view.set_naval_movement_action", (ctx, payload) => HandleSetMovementOrderType(context, ctx, payload));
        // This command only republishes the main view; it changes no state.
        context.CommandDispatcher.Register("core.system_view.create_naval_colony", (ctx, _) => HandleStubCommand(context, ctx));
        context.CommandDispatcher.Register("core.system_view.open_naval_template_modal", (ctx, _) => HandleOpenTemplateModal(context, ctx));
        context.CommandDispatcher.Register("core.system_view.set_naval_template_name", (ctx, payload) => HandleSetTemplateName(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.cancel_naval_template_modal", (ctx, _) => HandleCancelTemplateModal(context, ctx));
        context.CommandDispatcher.Register("core.system_view.confirm_naval_template_modal", (ctx, _) => HandleConfirmTemplateModal(context, ctx));
        context.CommandDispatcher.Register("core.system_view.delete_movement_template", (ctx, _) => HandleRequestTemplateDelete(context, ctx));
        context.CommandDispatcher.Register("core.system_view.cancel_naval_template_delete", (ctx, _) => HandleCancelTemplateDelete(context, ctx));
        context.CommandDispatcher.Register("core.system_view.confirm_naval_template_delete", (ctx, _) => HandleConfirmTemplateDelete(context, ctx));
        // Registered under both the core.naval_org and core.system_view prefixes, and both names
        // reach the same handler.
        context.CommandDispatcher.Register("core.system_view.create_fleet_waypoint", (ctx, _) => HandleCreateFleetWaypoint(context, ctx));
        context.CommandDispatcher.Register("core.system_view.rename_fleet_waypoint", (ctx, payload) => HandleRenameFleetWaypoint(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.move_fleet_waypoint", (ctx, payload) => HandleMoveFleetWaypoint(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.remove_fleet_waypoint", (ctx, payload) => HandleRemoveFleetWaypoint(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.remove_movement_waypoint", (ctx, payload) => HandleRemoveMovementWaypoint(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.create_fleet_waypoint_at", (ctx, payload) => HandleCreateFleetWaypointAt(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.open_naval_create_modal", (ctx, payload) => HandleOpenCreateModal(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.open_naval_rename_modal", (ctx, payload) => { SelectContextNode(ctx, payload); HandleOpenRenameModal(context, ctx); });
        context.CommandDispatcher.Register("core.system_view.set_naval_modal_name", (ctx, payload) => HandleSetModalName(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.cancel_naval_name_modal", (ctx, _) => HandleCancelNameModal(context, ctx));
        context.CommandDispatcher.Register("core.system_view.confirm_naval_name_modal", (ctx, _) => HandleConfirmNameModal(context, ctx));
        context.CommandDispatcher.Register("core.system_view.open_naval_select_name_modal", (ctx, _) => HandleOpenSelectNameModal(context, ctx));
        context.CommandDispatcher.Register("core.system_view.set_naval_ship_name_option", (ctx, payload) => HandleSetShipNameOption(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.cancel_naval_select_name_modal", (ctx, _) => HandleCancelSelectNameModal(context, ctx));
        context.CommandDispatcher.Register("core.system_view.confirm_naval_select_name_modal", (ctx, _) => HandleConfirmSelectNameModal(context, ctx));
        context.CommandDispatcher.Register("core.system_view.request_naval_delete", (ctx, payload) => { SelectContextNode(ctx, payload); HandleRequestDelete(context, ctx); });
        context.CommandDispatcher.Register("core.system_view.cancel_naval_delete", (ctx, _) => HandleCancelDelete(context, ctx));
        context.CommandDispatcher.Register("core.system_view.confirm_naval_delete", (ctx, _) => HandleConfirmDelete(context, ctx));
        context.CommandDispatcher.Register("core.system_view.set_formation_anchor", (ctx, payload) => HandleSetFormationAnchor(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.clear_formation_anchor", (ctx, _) => HandleClearFormationAnchor(context, ctx));
        context.CommandDispatcher.Register("core.system_view.set_formation_threat", (ctx, payload) => HandleSetFormationThreat(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.clear_formation_threat", (ctx, _) => HandleClearFormationThreat(context, ctx));
        context.CommandDispatcher.Register("core.system_view.open_formation_distance_modal", (ctx, _) => HandleOpenFormationDistanceModal(context, ctx));
        context.CommandDispatcher.Register("core.system_view.cancel_formation_distance_modal", (ctx, _) => HandleCancelFormationDistanceModal(context, ctx));
        context.CommandDispatcher.Register("core.system_view.confirm_formation_distance_modal", (ctx, _) => HandleConfirmFormationDistanceModal(context, ctx));
        context.CommandDispatcher.Register("core.system_view.set_formation_distance_value", (ctx, payload) => HandleSetFormationDistanceValue(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.open_formation_bearing_modal", (ctx, _) => HandleOpenFormationBearingModal(context, ctx));
        context.CommandDispatcher.Register("core.system_view.cancel_formation_bearing_modal", (ctx, _) => HandleCancelFormationBearingModal(context, ctx));
        context.CommandDispatcher.Register("core.system_view.confirm_formation_bearing_modal", (ctx, _) => HandleConfirmFormationBearingModal(context, ctx));
        context.CommandDispatcher.Register("core.system_view.set_formation_bearing_value", (ctx, payload) => HandleSetFormationBearingValue(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.toggle_formation_guard_warship", (ctx, _) => HandleToggleFormationGuardWarship(context, ctx));
        context.CommandDispatcher.Register("core.system_view.toggle_formation_guard_contact", (ctx, _) => HandleToggleFormationGuardContact(context, ctx));
        context.CommandDispatcher.Register("core.system_view.toggle_formation_anchor_destination", (ctx, _) => HandleToggleFormationAnchorDestination(context, ctx));
        context.CommandDispatcher.Register("core.system_view.side_mil_show_on_map", (ctx, payload) => HandleSideMilShowOnMap(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.side_mil_open_naval_org", (ctx, payload) => HandleSideMilOpenNavalOrg(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.select_side_mil_node", (ctx, payload) => HandleSelectSideMilNode(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.create_side_mil_node", (ctx, payload) => HandleCreateSideMilNode(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.naval_org_show_on_map", (ctx, payload) => HandleNavalOrgShowOnMap(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.open_ship_transfer_modal", (ctx, _) => HandleOpenShipTransferModal(context, ctx));
        context.CommandDispatcher.Register("core.system_view.set_ship_transfer_target", (ctx, payload) => HandleSetShipTransferTarget(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.cancel_ship_transfer_modal", (ctx, _) => HandleCancelShipTransferModal(context, ctx));
        context.CommandDispatcher.Register("core.system_view.confirm_ship_transfer_modal", (ctx, _) => HandleConfirmShipTransferModal(context, ctx));
        // Ship combat commands are registered by a separate controller, after the commands in this
        // class.
        ShipCombatCommandController.RegisterShipCombatCommands(context);
    }

    /// <summary>
    /// Drops every connection's session. The next command from any connection starts from a new
    /// NavalOrganizationSessionState with its default values.
    /// </summary>
    public static void Reset() => Sessions.Clear();

    /// <summary>
    /// Returns a copy of the keys. A caller can loop over the result while commands add sessions
    /// without changing the list it holds.
    /// </summary>
    internal static List<string> GetOpenConnectionIds() => new(Sessions.Keys);

    /// <summary>
    /// Spec display is refreshed before publishing so the render sees it. IsSidePanelView is
    /// cleared so TryGetSelectedFleet reads the main window's selection instead of the side
    /// panel's.
    /// </summary>
    public static void PopulateMilitaryTab(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        NavalOrganizationUiFeature.RefreshSpecDisplay(session, ctx);
        session.IsSidePanelView = false;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Marks the side panel as the active surface. TryGetSelectedFleet then reports
    /// SidePanelSelectedNode until PopulateMilitaryTab or HandleSideMilOpenNavalOrg clears the
    /// flag.
    /// </summary>
    public static void PopulateMilitarySidePanel(IFeatureContext context, CommandContext ctx)
    {
        GetOrCreateSession(ctx.ConnectionId).IsSidePanelView = true;
        PublishSidePanelView(context, ctx.ConnectionId);
    }

    public static void RefreshView(IFeatureContext context, string connectionId) => PublishView(context, connectionId);
    public static void RefreshSidePanelView(IFeatureContext context, string connectionId) => PublishSidePanelView(context, connectionId);

    /// <summary>
    /// Unlike most entry points, this does not create a session. A connection that never opened
    /// either view is skipped, so no empty session gets made and no patches are sent. When a
    /// session exists, both the main view and the side panel are republished.
    /// </summary>
    public static void RefreshActiveView(IFeatureContext context, string connectionId)
    {
        if (!Sessions.TryGetValue(connectionId, out _))
            return;

        PublishView(context, connectionId);
        PublishSidePanelView(context, connectionId);
    }

    /// <summary>
    /// Reads the selection of whichever surface was shown last. Only a Fleet node counts: a
    /// selected ship or sub-fleet returns false with fleetId left Invalid, even though it belongs
    /// to a fleet.
    /// </summary>
    internal static bool TryGetSelectedFleet(string connectionId, out EntityId fleetId)
    {
        fleetId = EntityId.Invalid;
        if (!Sessions.TryGetValue(connectionId, out var session))
            return false;

        var node = session.IsSidePanelView ? session.SidePanelSelectedNode : session.SelectedNode;
        if (node is not { NodeType: NavalOrganizationNodeType.Fleet })
            return false;

        fleetId = node.Value.EntityId;
        return fleetId != EntityId.Invalid;
    }

    internal static void SelectFleetByEntityId(IFeatureContext context, string connectionId, EntityId fleetEntityId)
        => SelectFleetByEntityIdWithShip(context, connectionId, fleetEntityId, EntityId.Invalid);

    /// <summary>
    /// Used when another screen jumps here to a fleet, optionally with one of its ships selected.
    /// The fleet id is not stored when a ship is given; the ship node alone becomes the selection.
    /// </summary>
    internal static void SelectFleetByEntityIdWithShip(IFeatureContext context, string connectionId, EntityId fleetEntityId, EntityId preSelectShipId)
    {
        var session = GetOrCreateSession(connectionId);
        // The race is settled first: on a new session the first publish would otherwise take the
        // active race and drop this selection with the old race's.
        ReconcileActiveRace(context, connectionId);
        bool hasShip = preSelectShipId != EntityId.Invalid;
        session.SelectedNode = hasShip
            ? new NavalOrganizationSelection(NavalOrganizationNodeType.Ship, preSelectShipId)
            : new NavalOrganizationSelection(NavalOrganizationNodeType.Fleet, fleetEntityId);
        // AutoExpandSelection makes the next render expand the tree down to the new node. The new
        // token makes the client drop its own expand and collapse state.
        session.AutoExpandSelection = true;
        session.ExpansionStateToken = Guid.NewGuid().ToString("N");
        session.SelectedShipIds.Clear();
        session.StatusMessage = string.Empty;
        session.SelectedStandingOrderId = EntityId.Invalid;
        session.PendingMovementLocationValue = string.Empty;
        // A preselected ship opens the Ship Overview tab on its first sub-tab. A plain fleet opens
        // the Fleet tab on its first sub-tab.
        session.SelectedDetailTabIndex = hasShip ? ShipOverviewTabIndex : FleetTabIndex;
        session.SelectedFleetSubTabIndex = 0;
        if (hasShip)
            session.SelectedShipOverviewTabIndex = 0;
        // Any open modal was built for the old selection, so all of them close along with their
        // drafts before the jump.
        CloseTransientModals(session);
        // Clears body info that the system map was showing, so it does not sit beside the newly
        // focused fleet.
        SystemViewDisplayFeature.ClearBodyInfo(context, connectionId);
        PublishView(context, connectionId);
    }

    /// <summary>
    /// Fills the layout definition before it is first sent, instead of sending patches. The race is
    /// reconciled first so the layout shows the current race.
    /// </summary>
    internal static void PopulateInitialLayout(IFeatureContext context, string connectionId, WidgetDefinition layout)
    {
        var session = GetOrCreateSession(connectionId);
        ReconcileActiveRace(context, connectionId);
        var raceOptions = GetSelectableRaceOptions(context, connectionId);
        NavalOrganizationPublication.ApplyMainViewToLayout(context, layout, connectionId, session, raceOptions);
        // The initial layout has used the auto-expand request. Clearing it stops later publishes
        // from re-expanding the tree after the player collapses nodes.
        session.AutoExpandSelection = false;
    }

    /// <summary>
    /// An Invalid race id still clears the selection and the drafts. It only skips changing the
    /// connection's active race in the world. The window and the system map's military panel both
    /// send this command and show the same race, so both are republished.
    /// </summary>
    private static void HandleSelectRace(IFeatureContext context, CommandContext ctx, object payload)
    {
        var raceId = NavalOrganizationPayloadReader.ParseEntityId(payload, "value");
        if (raceId != EntityId.Invalid)
        {
            ActiveRace.ActiveRaceCommands.SetActiveRace(context.World, ctx.ConnectionId, raceId.Id, ctx.Logger);
        }
        var session = GetOrCreateSession(ctx.ConnectionId);
        // The parsed id is stored even when it is Invalid, replacing the session's previous race.
        session.SelectedRaceId = raceId;
        session.SelectedNode = null;
        session.SelectedShipIds.Clear();
        session.StatusMessage = string.Empty;
        CloseTransientModals(session);
        NavalOrganizationUiSupport.ClearAdminDraft(session);
        ClearFleetOrderDrafts(session);
        session.SelectedShipOverviewTabIndex = 0;
        // A new token resets the tree's expand state on the client, because node ids from the old
        // race no longer apply.
        session.ExpansionStateToken = Guid.NewGuid().ToString("N");
        PublishView(context, ctx.ConnectionId);
        PublishSidePanelView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Centres the map on the node picked in the side panel and starts tracking it. Neither session
    /// selection changes. A payload that does not parse as a selection does nothing.
    /// </summary>
    private static void HandleSideMilShowOnMap(IFeatureContext context, CommandContext ctx, object payload)
    {
        if (!NavalOrganizationPayloadReader.TryParseSelection(payload, out var selection))
            return;
        TrySendMapFocus(context, ctx.ConnectionId, selection, selectOnMap: true);
    }

    /// <summary>
    /// Switches from the side panel to the full screen. Fleet and ship selections open at the
    /// owning fleet, with the ship preselected. Any other node, or one whose fleet cannot be
    /// resolved, opens the screen selected as a click in its tree would, on the same tab.
    /// </summary>
    private static void HandleSideMilOpenNavalOrg(IFeatureContext context, CommandContext ctx, object payload)
    {
        if (!NavalOrganizationPayloadReader.TryParseSelection(payload, out var selection))
            return;

        var session = GetOrCreateSession(ctx.ConnectionId);
        // The flag is cleared before anything is published, so TryGetSelectedFleet reads the main
        // window's selection from now on.
        session.IsSidePanelView = false;
        // Resolves the fleet that contains the node. For a ship this is its parent fleet, and the
        // ship id is passed on separately for preselection.
        var fleetId = NavalOrganizationQueries.TryResolveSelectionFleetId(context.World, selection);
        var shipId = selection.NodeType == NavalOrganizationNodeType.Ship ? selection.EntityId : EntityId.Invalid;

        if (fleetId != EntityId.Invalid)
        {
            NavalOrganizationUiFeature.OpenFleetAtEntity(context, ctx.ConnectionId, fleetId, shipId);
        }
        else
        {
            // The fallback reuses the main tree's click handler with the same payload. It sets the
            // selection and tab and publishes before the screen opens.
            HandleSelectNode(context, ctx, payload);
            NavalOrganizationUiFeature.OpenNavalOrganization(context, ctx.ConnectionId);
        }
    }

    /// <summary>
    /// A tree node's context item names its node (nodeId) and acts on that node, which it selects
    /// as HandleOpenCreateModal does; the panel's buttons send no node id and act on the selection.
    /// </summary>
    internal static void SelectContextNode(CommandContext ctx, object? payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        // Returns without change when the payload has no nodeId or names the node already
        // selected. In the second case the ship-list multi-selection survives a context action on
        // the current fleet.
        if (!NavalOrganizationPayloadReader.TryParseSelectionFromNodeId(payload, out var selection) || session.SelectedNode == selection)
            return;
        session.SelectedNode = selection;
        // A new node makes the old ship rows meaningless, so they are cleared.
        session.SelectedShipIds.Clear();
    }

    /// <summary>
    /// Accepts either payload shape: an explicit selection first, then a nodeId. If neither parses,
    /// the selection and tabs stay as they were, and body info is still cleared and the view
    /// republished.
    /// </summary>
    private static void HandleSelectNode(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (NavalOrganizationPayloadReader.TryParseSelection(payload, out var selection)
            || NavalOrganizationPayloadReader.TryParseSelectionFromNodeId(payload, out selection))
        {
            session.SelectedNode = selection;
            session.AutoExpandSelection = true;
            session.SelectedShipIds.Clear();
            session.StatusMessage = string.Empty;
            // Per-node drafts are cleared: the selected standing order and the pending movement
            // location both refer to the previous node's orders.
            session.SelectedStandingOrderId = EntityId.Invalid;
            session.PendingMovementLocationValue = string.Empty;
            if (selection.NodeType == NavalOrganizationNodeType.Ship)
            {
                // Only force-snap on first entry from a non-ship tab. If already on the Ship tab,
                // stay where the player navigated (its Combat sub-tab included).
                if (session.SelectedDetailTabIndex != ShipOverviewTabIndex)
                {
                    session.SelectedDetailTabIndex = ShipOverviewTabIndex;
                    session.SelectedFleetSubTabIndex = 0;
                    session.SelectedShipOverviewTabIndex = 0;
                }
            }
            else
            {
                // Admin command nodes open the Admin tab, shipping lines the Shipping tab (the only
                // tab they show); all other nodes reset to the Fleet tab.
                session.SelectedDetailTabIndex = selection.NodeType == NavalOrganizationNodeType.AdminCommand ? AdminTabIndex
                    : selection.NodeType == NavalOrganizationNodeType.ShippingLine ? ShippingTabIndex : FleetTabIndex;
                session.SelectedFleetSubTabIndex = 0;
            }
            // All modals close, since each was opened for the previous node.
            CloseTransientModals(session);
        }

        SystemViewDisplayFeature.ClearBodyInfo(context, ctx.ConnectionId);
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Unlike HandleSelectNode, an unparseable payload returns at once with nothing published. Only
    /// SidePanelSelectedNode changes, so the main window's selection is unaffected.
    /// </summary>
    private static void HandleSelectSideMilNode(IFeatureContext context, CommandContext ctx, object payload)
    {
        if (!NavalOrganizationPayloadReader.TryParseSelection(payload, out var selection)
            && !NavalOrganizationPayloadReader.TryParseSelectionFromNodeId(payload, out selection))
            return;

        var session = GetOrCreateSession(ctx.ConnectionId);
        session.SidePanelSelectedNode = selection;
        SystemViewDisplayFeature.ClearBodyInfo(context, ctx.ConnectionId);
        PublishSidePanelView(context, ctx.ConnectionId);
        // The map is focused after the side panel is published, using the selection just stored. A
        // node without a resolvable map focus sends nothing.
        TrySendMapFocus(context, ctx.ConnectionId, session.SidePanelSelectedNode, selectOnMap: true);
    }

    /// <summary>
    /// The system map holds no name modal, so the side panel's create buttons create the node at
    /// once, with its suggested name, under the node picked in the side panel.
    /// </summary>
    private static void HandleCreateSideMilNode(IFeatureContext context, CommandContext ctx, object payload)
    {
        if (!NavalOrganizationPayloadReader.TryParseCreateType(payload, out var createType))
            return;

        var session = GetOrCreateSession(ctx.ConnectionId);
        // The name is suggested for the node picked in the side panel, not the main window's
        // selection, and the new node is created under that same side-panel node.
        var name = NavalOrganizationService.GetSuggestedCreateName(context.World, session.SelectedRaceId, createType, session.SidePanelSelectedNode);
        var result = NavalOrganizationHierarchy.CreateNode(context.World, session.SelectedRaceId, createType, session.SidePanelSelectedNode, name);
        if (result.Success)
        {
            // On success the new node becomes the side-panel selection. A failed create leaves the
            // selection as it was.
            session.SidePanelSelectedNode = result.SelectedNode;
            // History is written only when the created node resolves to a fleet context.
            if (NavalOrganizationService.TryResolveFleetHistoryContext(context.World, result.SelectedNode, out var historyContext))
                AppendNavalHistoryEntry(context, historyContext, result.Message);
        }
        else
        {
            // The panel has no status line, so a refusal is shown as a toast on the map.
            context.Network.SendToConnection(ctx.ConnectionId, "Toast.Show", new Torlavan.Api.Network.ToastDto
            {
                Id = $"naval_side_create_{Guid.NewGuid():N}",
                Severity = "warning",
                Title = "Military",
                Message = result.Message,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
        }

        PublishSidePanelView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Focuses the map first, then switches to the default world view and marks the naval
    /// organization window closed. The map commands are sent before navigation so that the world
    /// view shows the focused fleet.
    /// </summary>
    private static void HandleNavalOrgShowOnMap(IFeatureContext context, CommandContext ctx, object payload)
    {
        if (!NavalOrganizationPayloadReader.TryParseSelection(payload, out var selection))
            return;
        TrySendMapFocus(context, ctx.ConnectionId, selection, selectOnMap: true);
        StaticScreenNavigator.NavigateToDefaultWorldView(context, ctx);
        NavalOrganizationUiFeature.MarkClosed(ctx.ConnectionId);
    }

    /// <summary>
    /// An unparseable index keeps the current tab but the view is still republished. Example: a
    /// request for tab 12 is clamped to 7, Shipping.
    /// </summary>
    private static void HandleSelectDetailTab(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (NavalOrganizationPayloadReader.TryParseTabIndex(payload, out var tabIndex))
        {
            session.SelectedDetailTabIndex = Math.Clamp(tabIndex, FleetTabIndex, MaxDetailTabIndex);
        }

        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// A blank filter id or a missing isChecked value returns without republishing. The result of
    /// With is assigned back to ReportFilters, so the updated filter set replaces the old one.
    /// </summary>
    private static void HandleToggleReportFilter(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var filterId = NavalOrganizationPayloadReader.TryGetString(payload, "filterId");
        if (string.IsNullOrWhiteSpace(filterId) || !NavalOrganizationPayloadReader.TryParseBoolean(payload, "isChecked", out var isChecked))
        {
            return;
        }

        session.ReportFilters = session.ReportFilters.With(filterId, isChecked);
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The "value" key is read first, then the generic input value. A string that
    /// TryParseLogisticsSort rejects leaves the current sort as it is and sends nothing.
    /// </summary>
    private static void HandleSetLogisticsSort(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (!NavalOrganizationService.TryParseLogisticsSort(
                NavalOrganizationPayloadReader.TryGetString(payload, "value") ?? UiPayloadParser.TryParseInputValue(payload),
                out var sort))
        {
            return;
        }

        session.LogisticsSort = sort;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Expansion is stored on the commander in the world, not in the session. Both views therefore
    /// share it, and HandleCollapseAll can reset it. An Invalid commander id skips the world change
    /// but still republishes.
    /// </summary>
    private static void HandleToggleAdminExpansion(IFeatureContext context, CommandContext ctx, object payload)
    {
        if (!NavalOrganizationPayloadReader.TryParseBoolean(payload, "isExpanded", out var isExpanded))
            return;

        var commanderId = NavalOrganizationPayloadReader.ParseEntityId(payload, "entityId");
        if (commanderId != EntityId.Invalid)
            NavalOrganizationAdmin.ToggleExpansion(context.World, commanderId, isExpanded);
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Admin draft fields hold raw strings until HandleApplyAdminUpdate passes the whole session to
    /// NavalOrganizationAdmin. A payload with neither key stores an empty string.
    /// </summary>
    private static void HandleSetAdminType(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.AdminTypeValue = NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? UiPayloadParser.TryParseInputValue(payload)
            ?? string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleSetAdminHomeColony(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.AdminHomeColonyValue = NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? UiPayloadParser.TryParseInputValue(payload)
            ?? string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleSetAdminPriority(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        // This draft reads the input value before the "value" key, the opposite order from the
        // neighbouring admin setters. When a payload carries both, the input value wins.
        session.AdminPriorityValue = UiPayloadParser.TryParseInputValue(payload)
            ?? NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// A payload without isChecked returns before anything is published, so the checkbox keeps its
    /// last rendered state.
    /// </summary>
    private static void HandleSetAdminAutoAssign(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (!NavalOrganizationPayloadReader.TryParseBoolean(payload, "isChecked", out var isChecked))
            return;

        session.AdminAutoAssignValue = isChecked;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleSetAdminRequiredBonus(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.AdminRequiredBonusValue = NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? UiPayloadParser.TryParseInputValue(payload)
            ?? string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleSetAdminSecondaryBonus(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.AdminSecondaryBonusValue = NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? UiPayloadParser.TryParseInputValue(payload)
            ?? string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleSetAdminTertiaryBonus(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.AdminTertiaryBonusValue = NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? UiPayloadParser.TryParseInputValue(payload)
            ?? string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleSetAdminMinimumRank(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.AdminMinimumRankValue = NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? UiPayloadParser.TryParseInputValue(payload)
            ?? string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The admin operations read the draft values from the session. ApplyMutationResult shows their
    /// message and, on success, moves the selection to the node the result names.
    /// </summary>
    private static void HandleApplyAdminUpdate(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var result = NavalOrganizationAdmin.ApplyAdminUpdate(context.World, session);
        ApplyMutationResult(session, result);
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleAssignBestAdminCommander(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var result = NavalOrganizationAdmin.AssignBestCommander(context.World, session);
        ApplyMutationResult(session, result);
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleAssignAdminVacancies(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var result = NavalOrganizationAdmin.AssignVacancies(context.World, session);
        ApplyMutationResult(session, result);
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleReassignAllAdmins(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var result = NavalOrganizationAdmin.ReassignAll(context.World, session);
        ApplyMutationResult(session, result);
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Collapses the stored admin expansion for the selected race, then issues a new expansion
    /// token so the client drops its local expand state. The window and the system map's military
    /// panel share the race and the token, and both send this command, so both are republished.
    /// </summary>
    private static void HandleCollapseAll(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        // With no race selected there are no stored admin expansions to collapse, but the status
        // is still cleared and a new token still goes out.
        if (session.SelectedRaceId != EntityId.Invalid)
            NavalOrganizationService.CollapseAllAdmins(context.World, session.SelectedRaceId);
        session.StatusMessage = string.Empty;
        session.ExpansionStateToken = Guid.NewGuid().ToString("N");
        PublishView(context, ctx.ConnectionId);
        PublishSidePanelView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Speed applies only to a Fleet node, so other selections get a status message and no modal.
    /// Other modals close first, so only one is open at a time. The input is pre-filled with the
    /// fleet's current speed so confirming unchanged keeps it.
    /// </summary>
    private static void HandleOpenSpeedModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (session.SelectedNode is not { NodeType: NavalOrganizationNodeType.Fleet })
        {
            session.StatusMessage = "Select a fleet before changing speed.";
            PublishView(context, ctx.ConnectionId);
            return;
        }

        CloseTransientModals(session);
        session.PendingSpeed = NavalOrganizationReadModel.GetSelectedFleetSpeedValue(context.World, session.SelectedNode);
        session.SpeedModalOpen = true;
        session.StatusMessage = string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The typed text is stored as is; it is parsed only when the modal is confirmed.
    /// </summary>
    private static void HandleSetSpeedValue(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.PendingSpeed = UiPayloadParser.TryParseInputValue(payload)
            ?? NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleCancelSpeedModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.SpeedModalOpen = false;
        session.PendingSpeed = string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The pending text must parse as an int. For example "12.5" or "" sets an error status and
    /// leaves the modal open with the text intact, so the player can correct it.
    /// </summary>
    private static void HandleConfirmSpeedModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (!int.TryParse(session.PendingSpeed, out var speed))
        {
            session.StatusMessage = "Fleet speed must be a whole number.";
            PublishView(context, ctx.ConnectionId);
            return;
        }

        var selection = session.SelectedNode;
        // The history context is resolved from the selection before the speed change. The entry is
        // written only if both that resolution and the change succeed.
        var changedFleet = NavalOrganizationService.TryResolveFleetHistoryContext(context.World, selection, out var historyContext);
        var result = NavalOrganizationService.TrySetFleetSpeed(context.World, selection, speed);
        if (result.Success && changedFleet)
        {
            AppendNavalHistoryEntry(context, historyContext, result.Message);
        }

        ApplyMutationResult(session, result);
        // The modal stays open on failure so the player can change the value; on success it
        // closes.
        session.SpeedModalOpen = !result.Success;
        if (result.Success)
        {
            // After success the draft is refreshed from the world, so reopening shows the stored
            // speed rather than the typed text.
            session.PendingSpeed = NavalOrganizationReadModel.GetSelectedFleetSpeedValue(context.World, session.SelectedNode);
        }

        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Templates are saved from a fleet's orders, so a non-fleet selection gets a status message.
    /// The name field opens pre-filled with "New Template".
    /// </summary>
    private static void HandleOpenTemplateModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (session.SelectedNode is not { NodeType: NavalOrganizationNodeType.Fleet })
        {
            session.StatusMessage = "Select a fleet to save its orders as a template.";
            PublishView(context, ctx.ConnectionId);
            return;
        }

        CloseTransientModals(session);
        session.PendingTemplateName = "New Template";
        session.TemplateModalOpen = true;
        session.StatusMessage = string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleSetTemplateName(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.PendingTemplateName = UiPayloadParser.TryParseInputValue(payload)
            ?? NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleCancelTemplateModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.TemplateModalOpen = false;
        session.PendingTemplateName = string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Returns silently when nothing is selected or the selection is not a fleet entity. The name
    /// is trimmed, so "  " counts as empty and leaves the modal open with an error. The success
    /// flag of SaveTemplate is not read: the modal closes and its message is shown either way.
    /// </summary>
    private static void HandleConfirmTemplateModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (session.SelectedNode is not { } selection)
            return;

        var fleetId = selection.EntityId;
        var fleetEntity = context.World.GetEntity(fleetId);
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
            return;

        var templateName = session.PendingTemplateName.Trim();
        if (string.IsNullOrWhiteSpace(templateName))
        {
            session.StatusMessage = "Template name is required.";
            PublishView(context, ctx.ConnectionId);
            return;
        }

        var fleet = fleetEntity.Get<FleetComponent>();
        var (_, message) = OrderTemplateService.SaveTemplate(
            context.World, fleetId, templateName, fleet.RaceEntityId, fleet.SystemEntityId);
        session.TemplateModalOpen = false;
        session.PendingTemplateName = string.Empty;
        session.StatusMessage = message;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Three checks run in order: a fleet is selected, the destination list is in Order Templates
    /// mode, and a row is chosen. In that mode PendingMovementLocationValue holds the chosen
    /// template's id, which HandleConfirmTemplateDelete later parses.
    /// </summary>
    private static void HandleRequestTemplateDelete(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (session.SelectedNode is not { NodeType: NavalOrganizationNodeType.Fleet })
        {
            session.StatusMessage = "Select a fleet first.";
            PublishView(context, ctx.ConnectionId);
            return;
        }

        if (session.DestinationMode != DestinationMode.OrderTemplates)
        {
            session.StatusMessage = "Switch to Order Templates view to delete a template.";
            PublishView(context, ctx.ConnectionId);
            return;
        }

        if (string.IsNullOrWhiteSpace(session.PendingMovementLocationValue))
        {
            session.StatusMessage = "Select a template to delete.";
            PublishView(context, ctx.ConnectionId);
            return;
        }

        CloseTransientModals(session);
        session.DeleteTemplateModalOpen = true;
        session.StatusMessage = string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleCancelTemplateDelete(IFeatureContext context, CommandContext ctx)
    {
        GetOrCreateSession(ctx.ConnectionId).DeleteTemplateModalOpen = false;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Silent returns cover a missing selection, a non-fleet entity and a template id that is not a
    /// long. The template is deleted under the fleet owner's race. The modal closes whatever
    /// DeleteTemplate reports, and its message becomes the status.
    /// </summary>
    private static void HandleConfirmTemplateDelete(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (session.SelectedNode is not { } selection) return;

        var fleetEntity = context.World.GetEntity(selection.EntityId);
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>()) return;

        if (!long.TryParse(session.PendingMovementLocationValue, out var templateId)) return;

        var fleet = fleetEntity.Get<FleetComponent>();
        var (_, message) = OrderTemplateService.DeleteTemplate(context.World, templateId, fleet.RaceEntityId);
        session.DeleteTemplateModalOpen = false;
        session.PendingMovementLocationValue = string.Empty;
        session.StatusMessage = message;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The modal is refused when the selection is not a fleet or when no other races are offered.
    /// The earlier pending pick is normalised against the current options; if that leaves nothing,
    /// the first option is preselected so confirm has a value.
    /// </summary>
    private static void HandleOpenTransferModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (session.SelectedNode is not { NodeType: NavalOrganizationNodeType.Fleet })
        {
            session.StatusMessage = "Select a fleet before transferring it.";
            PublishView(context, ctx.ConnectionId);
            return;
        }

        var options = NavalOrganizationReadModel.GetTransferFleetRaceOptions(context.World, session.SelectedNode);
        if (options.Count == 0)
        {
            session.StatusMessage = "No other player-controlled races are available for fleet transfer.";
            PublishView(context, ctx.ConnectionId);
            return;
        }

        CloseTransientModals(session);
        session.PendingTransferRaceValue = NavalOrganizationUiSupport.NormalizeOptionValue(session.PendingTransferRaceValue, options);
        if (string.IsNullOrWhiteSpace(session.PendingTransferRaceValue))
        {
            session.PendingTransferRaceValue = NavalOrganizationUiSupport.SelectOptionValue(options[0]);
        }

        session.TransferModalOpen = true;
        session.StatusMessage = string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Raw option value from the dropdown; it is validated only on confirm.
    /// </summary>
    private static void HandleSetTransferRaceValue(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.PendingTransferRaceValue = NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? UiPayloadParser.TryParseInputValue(payload)
            ?? string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleCancelTransferModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.TransferModalOpen = false;
        session.PendingTransferRaceValue = string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The pending value must be a positive int: "0", "-3" or "abc" sets an error and keeps the
    /// modal open. On success the session follows the fleet to its new owner by switching
    /// SelectedRaceId to the target race.
    /// </summary>
    private static void HandleConfirmTransferModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (!int.TryParse(session.PendingTransferRaceValue, out var numericId) || numericId <= 0)
        {
            session.StatusMessage = "Select a valid player-controlled race before transferring the fleet.";
            PublishView(context, ctx.ConnectionId);
            return;
        }

        var targetRaceId = new EntityId(numericId);
        var result = NavalOrganizationService.TryTransferFleet(context.World, session.SelectedNode, targetRaceId);
        ApplyMutationResult(session, result);
        session.TransferModalOpen = !result.Success;
        if (result.Success)
        {
            session.SelectedRaceId = targetRaceId;
            session.PendingTransferRaceValue = string.Empty;
            // History is resolved after the transfer, from the selection that ApplyMutationResult
            // has just set.
            if (NavalOrganizationService.TryResolveFleetHistoryContext(context.World, session.SelectedNode, out var historyContext))
            {
                AppendNavalHistoryEntry(context, historyContext, result.Message);
            }
        }

        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Landing accepts a ship, fleet or sub-fleet. When no carrier options come back the modal is
    /// not opened. Otherwise the pending carrier is normalised and defaults to the first option.
    /// </summary>
    private static void HandleOpenLandTargetModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (session.SelectedNode is not ({ NodeType: NavalOrganizationNodeType.Ship or NavalOrganizationNodeType.Fleet or NavalOrganizationNodeType.SubFleet } ))
        {
            session.StatusMessage = "Select a ship, fleet, or sub-fleet before landing.";
            PublishView(context, ctx.ConnectionId);
            return;
        }

        var options = NavalOrganizationReadModel.GetLandTargetCarrierOptions(context.World, session.SelectedNode);
        if (options.Count == 0)
        {
            session.StatusMessage = "No co-located carriers available to land on.";
            PublishView(context, ctx.ConnectionId);
            return;
        }

        CloseTransientModals(session);
        session.PendingLandTargetValue = NavalOrganizationUiSupport.NormalizeOptionValue(session.PendingLandTargetValue, options);
        if (string.IsNullOrWhiteSpace(session.PendingLandTargetValue))
        {
            session.PendingLandTargetValue = NavalOrganizationUiSupport.SelectOptionValue(options[0]);
        }

        session.LandTargetModalOpen = true;
        session.StatusMessage = string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleSetLandTargetValue(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.PendingLandTargetValue = NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? UiPayloadParser.TryParseInputValue(payload)
            ?? string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleCancelLandTargetModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.LandTargetModalOpen = false;
        session.PendingLandTargetValue = string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The carrier value must be a positive int, like the race id in the transfer modal. The
    /// current race and selection are passed to DockOnCarrier.
    /// </summary>
    private static void HandleConfirmLandTargetModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (!int.TryParse(session.PendingLandTargetValue, out var numericId) || numericId <= 0)
        {
            session.StatusMessage = "Select a valid carrier before landing.";
            PublishView(context, ctx.ConnectionId);
            return;
        }

        var carrierId = new EntityId(numericId);
        var selectionSnapshot = session.SelectedNode;
        var result = NavalOrganizationHierarchy.DockOnCarrier(context.World, session.SelectedRaceId, session.SelectedNode, carrierId);
        ApplyMutationResult(session, result);
        session.LandTargetModalOpen = !result.Success;
        if (result.Success)
        {
            session.PendingLandTargetValue = string.Empty;
            // History entry uses the pre-dock selection so the fleet can still be resolved
            if (selectionSnapshot.HasValue && NavalOrganizationService.TryResolveFleetHistoryContext(context.World, selectionSnapshot, out var historyContext))
            {
                AppendNavalHistoryEntry(context, historyContext, result.Message);
            }
        }

        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Works on the rows picked in the fleet's Ship List, not on the tree selection. With no rows
    /// chosen, or no fleet to move them to, the modal stays closed and a status explains why.
    /// </summary>
    private static void HandleOpenShipTransferModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (session.SelectedShipIds.Count == 0)
        {
            session.StatusMessage = "Select one or more ships to transfer.";
            PublishView(context, ctx.ConnectionId);
            return;
        }

        var options = NavalOrganizationReadModel.GetShipTransferFleetOptions(context.World, session.SelectedShipIds);
        if (options.Count == 0)
        {
            session.StatusMessage = "No eligible fleets at the same location to transfer to.";
            PublishView(context, ctx.ConnectionId);
            return;
        }

        CloseTransientModals(session);
        session.PendingShipTransferTargetValue = NavalOrganizationUiSupport.NormalizeOptionValue(session.PendingShipTransferTargetValue, options);
        if (string.IsNullOrWhiteSpace(session.PendingShipTransferTargetValue))
        {
            session.PendingShipTransferTargetValue = NavalOrganizationUiSupport.SelectOptionValue(options[0]);
        }

        session.ShipTransferModalOpen = true;
        session.StatusMessage = string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleSetShipTransferTarget(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.PendingShipTransferTargetValue = NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? UiPayloadParser.TryParseInputValue(payload)
            ?? string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleCancelShipTransferModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.ShipTransferModalOpen = false;
        session.PendingShipTransferTargetValue = string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Requires a positive int fleet id. On success the ship-row selection is cleared, since those
    /// ships now belong to the target fleet; on failure the modal stays open.
    /// </summary>
    private static void HandleConfirmShipTransferModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (!int.TryParse(session.PendingShipTransferTargetValue, out var numericId) || numericId <= 0)
        {
            session.StatusMessage = "Select a valid target fleet.";
            PublishView(context, ctx.ConnectionId);
            return;
        }

        var result = NavalOrganizationService.TryTransferShipsToFleet(context.World, session.SelectedShipIds, new EntityId(numericId));
        ApplyMutationResult(session, result);
        session.ShipTransferModalOpen = !result.Success;
        if (result.Success)
        {
            session.SelectedShipIds.Clear();
            session.PendingShipTransferTargetValue = string.Empty;
        }

        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleNodeMoved(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        // Set before parsing, so even a malformed drag republishes with the tree expanded to the
        // current selection.
        session.AutoExpandSelection = true;
        if (!NavalOrganizationPayloadReader.TryParseNodeMove(payload, out var nodeToMove, out var dropTarget, out var mergeIntoTarget))
        {
            PublishView(context, ctx.ConnectionId);
            return;
        }

        // The history context comes from the dragged node, not from the session's selection, and
        // is resolved after the move has been applied.
        var selectionBeforeMove = nodeToMove;
        // The current ship-row selection is passed along with the dragged node and drop target.
        var result = NavalOrganizationHierarchy.ReorganizeNode(context.World, nodeToMove, dropTarget, mergeIntoTarget, session.SelectedShipIds);
        if (!result.Success)
        {
            // Rejected moves are logged with both node types and ids and the reason, and the
            // reason also becomes the status through ApplyMutationResult.
            context.Logger.Warn("NavalOrg", $"naval_node_moved REJECTED: {nodeToMove.NodeType}:{nodeToMove.EntityId.Id} -> {dropTarget.NodeType}:{dropTarget.EntityId.Id} :: {result.Message}");
        }
        if (result.Success && NavalOrganizationService.TryResolveFleetHistoryContext(context.World, selectionBeforeMove, out var historyContext))
        {
            AppendNavalHistoryEntry(context, historyContext, result.Message);
        }
        ApplyMutationResult(session, result);
        if (result.Success)
        {
            session.SelectedShipIds.Clear();
        }

        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The row selection is replaced wholesale by the payload's ids. An empty or unparseable
    /// payload clears it. The view is republished only when a fleet is selected; for any other node
    /// the ids are stored without a render.
    /// </summary>
    private static void HandleShipListSelection(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.SelectedShipIds.Clear();
        foreach (var shipId in NavalOrganizationPayloadReader.ParseSelectedShipIds(payload))
        {
            session.SelectedShipIds.Add(shipId);
        }

        if (session.SelectedNode is { NodeType: NavalOrganizationNodeType.Fleet })
        {
            PublishView(context, ctx.ConnectionId);
        }
    }

    /// <summary>
    /// Example: index 10 is stored as 7, MaxShipOverviewTabIndex. An unparseable payload keeps the
    /// current sub-tab but still republishes.
    /// </summary>
    private static void HandleSelectShipOverviewTab(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (NavalOrganizationPayloadReader.TryParseTabIndex(payload, out var tabIndex))
        {
            session.SelectedShipOverviewTabIndex = Math.Clamp(tabIndex, 0, MaxShipOverviewTabIndex);
        }

        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleSelectFleetSubTab(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        // Example: a request for sub-tab 2 on a civilian fleet stores 0. The same request on a
        // military fleet stores 2.
        if (NavalOrganizationPayloadReader.TryParseTabIndex(payload, out var tabIndex))
        {
            // Tabs 1-3 are hidden for civilian fleets; snap to the first tab.
            if (tabIndex is >= 1 and <= 3 && IsSelectedFleetCivilian(context, session))
                tabIndex = 0;
            session.SelectedFleetSubTabIndex = Math.Clamp(tabIndex, 0, MaxFleetSubTabIndex);
        }

        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Returns false for anything other than a Fleet node, and for a fleet entity that is missing
    /// or lacks SystemViewVisualsComponent. Such fleets therefore keep access to sub-tabs 1 to 3.
    /// </summary>
    private static bool IsSelectedFleetCivilian(IFeatureContext context, NavalOrganizationSessionState session)
    {
        if (session.SelectedNode is not { NodeType: NavalOrganizationNodeType.Fleet } node)
            return false;
        var fleetEntity = context.World.GetEntity(node.EntityId);
        return fleetEntity is not null
            && fleetEntity.Has<SystemViewVisualsComponent>()
            && fleetEntity.Get<SystemViewVisualsComponent>().FleetIsCivilian;
    }

    /// <summary>
    /// The ordnance draft fields hold raw strings. They are read by NavalOrganizationShipOverview's
    /// load and unload calls below.
    /// </summary>
    private static void HandleSetOrdnanceColonyValue(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.PendingOrdnanceColonyValue = NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? UiPayloadParser.TryParseInputValue(payload)
            ?? string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleSetOrdnanceDesignValue(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.PendingOrdnanceDesignValue = NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? UiPayloadParser.TryParseInputValue(payload)
            ?? string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleSetOrdnanceQuantity(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.PendingOrdnanceQuantity = NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? UiPayloadParser.TryParseInputValue(payload)
            ?? string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The ordnance operations return only a status string, so the selection never moves and no
    /// history entry is written.
    /// </summary>
    private static void HandleLoadOrdnance(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.StatusMessage = NavalOrganizationShipOverview.LoadOrdnance(context.World, session);
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleUnloadOrdnance(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.StatusMessage = NavalOrganizationShipOverview.UnloadOrdnance(context.World, session);
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleLoadDefaultOrdnance(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.StatusMessage = NavalOrganizationShipOverview.LoadDefaultOrdnance(context.World, session);
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Tries the "value", "id" and "selectedKey" keys, then the input value. If none parses as an
    /// int the old action stays. The load item is cleared in both cases, since a chosen item
    /// belongs to the action it was picked for.
    /// </summary>
    private static void HandleSetMovementOrderType(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (int.TryParse(NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? NavalOrganizationPayloadReader.TryGetString(payload, "id")
            ?? NavalOrganizationPayloadReader.TryGetString(payload, "selectedKey")
            ?? UiPayloadParser.TryParseInputValue(payload)
            ?? string.Empty, out var actionType))
        {
            session.SelectedActionType = actionType;
        }

        session.SelectedLoadItemValue = string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Item picks are ignored unless the current action needs one. Nothing is republished; the
    /// value waits in the session for AddMovementOrder to read.
    /// </summary>
    private static void HandleSetLoadItem(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (!ActionDefinition.NeedsItemSelection(session.SelectedActionType))
        {
            return;
        }

        var itemValue = NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? NavalOrganizationPayloadReader.TryGetString(payload, "id")
            ?? NavalOrganizationPayloadReader.TryGetString(payload, "selectedKey")
            ?? UiPayloadParser.TryParseInputValue(payload)
            ?? string.Empty;

        session.SelectedLoadItemValue = itemValue;
    }

    /// <summary>
    /// Stores the raw location first. A positive numeric id also becomes the destination, with its
    /// type resolved from the world or SystemBody when it cannot be resolved. It also clears the
    /// action and item, because the valid actions depend on the destination.
    /// </summary>
    private static void HandleSetMovementLocation(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var locationValue = NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? NavalOrganizationPayloadReader.TryGetString(payload, "id")
            ?? NavalOrganizationPayloadReader.TryGetString(payload, "selectedKey")
            ?? UiPayloadParser.TryParseInputValue(payload)
            ?? string.Empty;

        session.PendingMovementLocationValue = locationValue;

        if (long.TryParse(locationValue, out var numericId) && numericId > 0)
        {
            var selectedDestinationId = new EntityId(numericId);
            var resolvedDestinationType = NavalOrganizationService.ResolveDestinationType(context.World, selectedDestinationId);
            session.SelectedDestinationId = selectedDestinationId;
            session.SelectedDestinationType = resolvedDestinationType ?? DestinationType.SystemBody;
            session.SelectedActionType = 0;
            session.SelectedLoadItemValue = string.Empty;
        }

        // With no selection the action list is built for EntityId.Invalid.
        var actionNodeId = session.SelectedNode?.EntityId ?? EntityId.Invalid;
        // In Autoroute mode the action list is sent empty. Otherwise each option becomes a row
        // whose id joins value and label, for example "3_Move" for value 3 with label Move.
        var actionItems = session.DestinationMode == DestinationMode.Autoroute
            ? new List<Dictionary<string, object>>()
            : NavalOrganizationReadModel.BuildActionTypeOptions(context.World, actionNodeId, session.SelectedDestinationType)
                .Select(option => new Dictionary<string, object>
                {
                    ["id"] = $"{option.Value}_{option.Label}",
                    ["name"] = option.Label,
                    ["value"] = option.Value,
                })
                .ToList();
        // Only the actions list is patched; the full view is not republished. The second patch
        // sends a new 32-hex-digit key. It has no underscore, so it cannot equal any row id above.
        context.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new
        {
            patches = new object[]
            {
                new
                {
                    elementId = "sv_military_movement_actions",
                    property = "Rows",
                    value = actionItems,
                },
                new
                {
                    elementId = "sv_military_movement_actions",
                    property = "SelectedKeyOverride",
                    value = Guid.NewGuid().ToString("N"),
                },
            },
        });
    }

    /// <summary>
    /// Raw text, reset to "2" by ClearFleetOrderDrafts. Parsing happens in the movement helpers
    /// that read it.
    /// </summary>
    private static void HandleSetMovementRepeatCount(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.PendingMovementRepeatCount = UiPayloadParser.TryParseInputValue(payload)
            ?? NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// A payload without a checkbox state leaves the field as it was but still republishes.
    /// </summary>
    private static void HandleToggleSessionBool(IFeatureContext context, CommandContext ctx, object payload, Action<NavalOrganizationSessionState, bool> setter)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var value = UiPayloadParser.TryParseCheckboxIsChecked(payload);
        if (value.HasValue)
            setter(session, value.Value);
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The change is written to the selected fleet in the world. When the checkbox state is
    /// missing, nothing is written or published. A failure shows the service's message; success
    /// leaves the previous status line as it is.
    /// </summary>
    private static void HandleToggleFleetStandingOrderSetting(IFeatureContext context, CommandContext ctx, object payload, string fieldName)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var value = UiPayloadParser.TryParseCheckboxIsChecked(payload);
        if (!value.HasValue) return;

        var result = NavalOrganizationService.TrySetFleetStandingOrderSettings(context.World, session.SelectedNode, fieldName, value.Value);
        if (!result.Success) session.StatusMessage = result.Message;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Internal so other controllers can reuse it. The value is stored raw, with an empty string
    /// when neither the input value nor the "value" key is present.
    /// </summary>
    internal static void HandleSetPendingString(IFeatureContext context, CommandContext ctx, object payload, Action<NavalOrganizationSessionState, string> setter)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var value = UiPayloadParser.TryParseInputValue(payload)
            ?? NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? string.Empty;
        setter(session, value);
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleStubCommand(IFeatureContext context, CommandContext ctx)
    {
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// A null result means AddMovementOrder produced nothing to report, so neither status nor
    /// selection changes. The view is still republished.
    /// </summary>
    private static void HandleAddMovementOrder(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var mutationResult = NavalOrganizationMovement.AddMovementOrder(context.World, context.Registry, session);
        if (mutationResult.HasValue)
        {
            var result = mutationResult.Value;
            ApplyFleetHistoryMutation(context, session, result, session.SelectedNode);
        }

        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The movement helpers read the session's pending location, action and repeat count.
    /// ApplyFleetHistoryMutation logs their result to the fleet history and updates status and
    /// selection.
    /// </summary>
    private static void HandleAddMovementOrderAt(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var result = NavalOrganizationMovement.AddMovementOrderAt(context.World, session, payload);
        ApplyFleetHistoryMutation(context, session, result, session.SelectedNode);
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleRemoveLastMovementOrder(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var result = NavalOrganizationMovement.RemoveLastMovementOrder(context.World, session);
        ApplyFleetHistoryMutation(context, session, result, session.SelectedNode);
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleRemoveAllMovementOrders(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var result = NavalOrganizationMovement.RemoveAllMovementOrders(context.World, session, payload);
        ApplyFleetHistoryMutation(context, session, result, session.SelectedNode);
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleRepeatMovementOrders(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var result = NavalOrganizationMovement.RepeatMovementOrders(context.World, session);
        ApplyFleetHistoryMutation(context, session, result, session.SelectedNode);
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// An unparseable order type keeps the current pick but still republishes.
    /// </summary>
    private static void HandleSelectStandingCatalogOrder(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (NavalOrganizationPayloadReader.TryParseStandingOrderType(payload, out var orderType))
        {
            session.SelectedStandingCatalogOrderType = orderType;
            session.StatusMessage = string.Empty;
        }

        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleSetStandingCondition(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.PendingStandingConditionValue = NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? UiPayloadParser.TryParseInputValue(payload)
            ?? string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Without an isChecked value the flag keeps its value; the view is republished either way.
    /// </summary>
    private static void HandleToggleStandingCreateWaypoint(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (NavalOrganizationPayloadReader.TryParseBoolean(payload, "isChecked", out var isChecked))
        {
            session.StandingCreateFleetWaypoint = isChecked;
        }

        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleSetStandingTemplate(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.PendingStandingTemplateValue = NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? UiPayloadParser.TryParseInputValue(payload)
            ?? string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleSetStandingTemplateName(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.PendingStandingTemplateName = UiPayloadParser.TryParseInputValue(payload)
            ?? NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Selecting a standing order row stores just its id. The move, delete and reorder helpers read
    /// it from the session.
    /// </summary>
    private static void HandleStandingOrderSelection(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.SelectedStandingOrderId = NavalOrganizationPayloadReader.ParseSelectedEntityId(payload);
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Add, move, reorder, delete and load change the fleet's standing orders, so they go through
    /// ApplyFleetHistoryMutation. Saving and deleting a template below use ApplyMutationResult, so
    /// they write no fleet history.
    /// </summary>
    private static void HandleAddStandingOrder(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var result = NavalOrganizationStandingOrders.AddStandingOrder(context.World, session);
        ApplyFleetHistoryMutation(context, session, result, session.SelectedNode);
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleAddConditionalStandingOrder(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var result = NavalOrganizationStandingOrders.AddConditionalStandingOrder(context.World, session);
        ApplyFleetHistoryMutation(context, session, result, session.SelectedNode);
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleMoveStandingOrderUp(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var result = NavalOrganizationStandingOrders.MoveStandingOrderUp(context.World, session);
        ApplyFleetHistoryMutation(context, session, result, session.SelectedNode);
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleMoveStandingOrderDown(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var result = NavalOrganizationStandingOrders.MoveStandingOrderDown(context.World, session);
        ApplyFleetHistoryMutation(context, session, result, session.SelectedNode);
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleReorderStandingOrders(IFeatureContext context, CommandContext ctx, object payload)
    {
        // The indexes are read straight from the JSON object. Anything other than an object with
        // numeric sourceIndex and targetIndex returns before a session is created or anything is
        // published.
        if (payload is not JsonElement json || json.ValueKind != JsonValueKind.Object)
            return;

        if (!json.TryGetProperty("sourceIndex", out var srcEl) || srcEl.ValueKind != JsonValueKind.Number)
            return;
        if (!json.TryGetProperty("targetIndex", out var tgtEl) || tgtEl.ValueKind != JsonValueKind.Number)
            return;

        var session = GetOrCreateSession(ctx.ConnectionId);
        var result = NavalOrganizationStandingOrders.ReorderStandingOrders(context.World, session, srcEl.GetInt32(), tgtEl.GetInt32());
        ApplyFleetHistoryMutation(context, session, result, session.SelectedNode);
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleDeleteStandingOrder(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var result = NavalOrganizationStandingOrders.DeleteStandingOrder(context.World, session);
        ApplyFleetHistoryMutation(context, session, result, session.SelectedNode);
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleDeleteAllStandingOrders(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var result = NavalOrganizationStandingOrders.DeleteAllStandingOrders(context.World, session);
        ApplyFleetHistoryMutation(context, session, result, session.SelectedNode);
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleSaveStandingTemplate(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var result = NavalOrganizationStandingOrders.SaveStandingTemplate(context.World, session);
        ApplyMutationResult(session, result);
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleLoadStandingTemplate(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var result = NavalOrganizationStandingOrders.LoadStandingTemplate(context.World, session);
        ApplyFleetHistoryMutation(context, session, result, session.SelectedNode);
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleDeleteStandingTemplate(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var result = NavalOrganizationStandingOrders.DeleteStandingTemplate(context.World, session);
        ApplyMutationResult(session, result);
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The payload is not read. The anchor is the id stored earlier by HandleSelectFormationAnchor,
    /// and 0 or less means none was picked, so nothing happens. Non-fleet selections also return
    /// without publishing.
    /// </summary>
    private static void HandleSetFormationAnchor(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (!TryGetSelectedFleetId(session, out var fleetId)) return;
        var anchorId = session.SelectedAnchorFleetId;
        if (anchorId <= 0) return;
        var result = FormationOrderCommandSupport.SetFormationAnchor(context.World, fleetId, anchorId);
        // The formation helpers return their own result type. It is wrapped so history and status
        // follow the same path as other fleet mutations; the current selection is passed as the
        // selection to keep.
        ApplyFleetHistoryMutation(context, session, new NavalOrganizationMutationResult(result.Success, result.Message, session.SelectedNode), session.SelectedNode);
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleClearFormationAnchor(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (!TryGetSelectedFleetId(session, out var fleetId)) return;
        var result = FormationOrderCommandSupport.ClearFormationAnchor(context.World, fleetId);
        ApplyFleetHistoryMutation(context, session, new NavalOrganizationMutationResult(result.Success, result.Message, session.SelectedNode), session.SelectedNode);
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The threat works like the anchor above. It comes from SelectedThreatEntityId, set by
    /// HandleSelectFormationThreat, and 0 or less means nothing to set.
    /// </summary>
    private static void HandleSetFormationThreat(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (!TryGetSelectedFleetId(session, out var fleetId)) return;
        var threatId = session.SelectedThreatEntityId;
        if (threatId <= 0) return;
        var result = FormationOrderCommandSupport.SetFormationThreat(context.World, fleetId, threatId);
        ApplyFleetHistoryMutation(context, session, new NavalOrganizationMutationResult(result.Success, result.Message, session.SelectedNode), session.SelectedNode);
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleClearFormationThreat(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (!TryGetSelectedFleetId(session, out var fleetId)) return;
        var result = FormationOrderCommandSupport.ClearFormationThreat(context.World, fleetId);
        ApplyFleetHistoryMutation(context, session, new NavalOrganizationMutationResult(result.Success, result.Message, session.SelectedNode), session.SelectedNode);
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The distance modal always opens at "0", not at the fleet's current distance, and only for a
    /// selected fleet. Other selections return silently.
    /// </summary>
    private static void HandleOpenFormationDistanceModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (!TryGetSelectedFleetId(session, out _)) return;
        CloseTransientModals(session);
        session.PendingFormationDistance = "0";
        session.FormationDistanceModalOpen = true;
        session.StatusMessage = string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleCancelFormationDistanceModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.FormationDistanceModalOpen = false;
        session.PendingFormationDistance = "0";
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// An empty payload falls back to "0", matching the text the modal opens with.
    /// </summary>
    private static void HandleSetFormationDistanceValue(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.PendingFormationDistance = UiPayloadParser.TryParseInputValue(payload)
            ?? NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? "0";
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// If the fleet selection has gone, the modal just closes. Text that is not a whole number,
    /// such as "1.5", keeps the modal open with an error. A successful set closes it and resets the
    /// draft to "0".
    /// </summary>
    private static void HandleConfirmFormationDistanceModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (!TryGetSelectedFleetId(session, out var fleetId))
        {
            session.FormationDistanceModalOpen = false;
            PublishView(context, ctx.ConnectionId);
            return;
        }
        if (!int.TryParse(session.PendingFormationDistance, out var dist))
        {
            session.StatusMessage = "Distance must be a whole number.";
            PublishView(context, ctx.ConnectionId);
            return;
        }
        var result = FormationOrderCommandSupport.SetFormationDistance(context.World, fleetId, dist);
        ApplyFleetHistoryMutation(context, session, new NavalOrganizationMutationResult(result.Success, result.Message, session.SelectedNode), session.SelectedNode);
        session.FormationDistanceModalOpen = !result.Success;
        if (result.Success) { session.PendingFormationDistance = "0"; }
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Same open, edit and confirm cycle as the distance modal, with its own draft and flag.
    /// </summary>
    private static void HandleOpenFormationBearingModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (!TryGetSelectedFleetId(session, out _)) return;
        CloseTransientModals(session);
        session.PendingFormationBearing = "0";
        session.FormationBearingModalOpen = true;
        session.StatusMessage = string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleCancelFormationBearingModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.FormationBearingModalOpen = false;
        session.PendingFormationBearing = "0";
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleSetFormationBearingValue(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.PendingFormationBearing = UiPayloadParser.TryParseInputValue(payload)
            ?? NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? "0";
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleConfirmFormationBearingModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (!TryGetSelectedFleetId(session, out var fleetId))
        {
            session.FormationBearingModalOpen = false;
            PublishView(context, ctx.ConnectionId);
            return;
        }
        if (!int.TryParse(session.PendingFormationBearing, out var bearing))
        {
            session.StatusMessage = "Bearing must be a whole number.";
            PublishView(context, ctx.ConnectionId);
            return;
        }
        var result = FormationOrderCommandSupport.SetFormationBearing(context.World, fleetId, bearing);
        ApplyFleetHistoryMutation(context, session, new NavalOrganizationMutationResult(result.Success, result.Message, session.SelectedNode), session.SelectedNode);
        session.FormationBearingModalOpen = !result.Success;
        if (result.Success) { session.PendingFormationBearing = "0"; }
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The toggle helpers flip a setting on the selected fleet. Their wrapped result writes a
    /// history entry on success.
    /// </summary>
    private static void HandleToggleFormationGuardWarship(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (!TryGetSelectedFleetId(session, out var fleetId)) return;
        var result = FormationOrderCommandSupport.ToggleGuardWarship(context.World, fleetId);
        ApplyFleetHistoryMutation(context, session, new NavalOrganizationMutationResult(result.Success, result.Message, session.SelectedNode), session.SelectedNode);
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleToggleFormationGuardContact(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (!TryGetSelectedFleetId(session, out var fleetId)) return;
        var result = FormationOrderCommandSupport.ToggleGuardContact(context.World, fleetId);
        ApplyFleetHistoryMutation(context, session, new NavalOrganizationMutationResult(result.Success, result.Message, session.SelectedNode), session.SelectedNode);
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleToggleFormationAnchorDestination(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (!TryGetSelectedFleetId(session, out var fleetId)) return;
        var result = FormationOrderCommandSupport.ToggleAnchorDestination(context.World, fleetId);
        ApplyFleetHistoryMutation(context, session, new NavalOrganizationMutationResult(result.Success, result.Message, session.SelectedNode), session.SelectedNode);
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Returns the raw numeric id because the formation helpers take a long. fleetId is 0 whenever
    /// the selection is not a fleet.
    /// </summary>
    private static bool TryGetSelectedFleetId(NavalOrganizationSessionState session, out long fleetId)
    {
        fleetId = 0;
        if (session.SelectedNode is not { NodeType: NavalOrganizationNodeType.Fleet })
            return false;
        fleetId = session.SelectedNode!.Value.EntityId.Id;
        return true;
    }

    /// <summary>
    /// Launch and land act on the current race and selection. On success the tree expands toward
    /// the selection the result names, since the moved craft change where that node sits.
    /// </summary>
    private static void HandleLaunchAll(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var result = NavalOrganizationHierarchy.LaunchAll(context.World, session.SelectedRaceId, session.SelectedNode);
        ApplyMutationResult(session, result);
        if (result.Success) session.AutoExpandSelection = true;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleLandAll(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var result = NavalOrganizationHierarchy.LandAll(context.World, session.SelectedRaceId, session.SelectedNode);
        ApplyMutationResult(session, result);
        if (result.Success) session.AutoExpandSelection = true;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The history context is resolved from the pre-detach selection, after the detach. A detach
    /// can pass the selection to a new node, which is why the old one is kept.
    /// </summary>
    private static void HandleDetachSelection(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var selectionBeforeDetach = session.SelectedNode;
        var result = NavalOrganizationHierarchy.DetachSelection(context.World, session.SelectedRaceId, session.SelectedNode, session.SelectedShipIds);
        if (result.Success && selectionBeforeDetach.HasValue
            && NavalOrganizationService.TryResolveFleetHistoryContext(context.World, selectionBeforeDetach, out var historyContext))
        {
            AppendNavalHistoryEntry(context, historyContext, result.Message);
        }
        ApplyMutationResult(session, result);
        if (result.Success)
        {
            session.SelectedShipIds.Clear();
        }

        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Changes only the session's display flag; no world state is involved.
    /// </summary>
    private static void HandleToggleShowCivilians(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (!NavalOrganizationPayloadReader.TryParseBoolean(payload, "isChecked", out var isChecked))
            return;
        session.ShowCivilians = isChecked;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The CycleOrders component's presence is the setting, so the command adds or removes it. Any
    /// selected entity with a FleetComponent qualifies. It writes no history, and a missing or
    /// non-fleet selection returns without publishing.
    /// </summary>
    private static void HandleToggleCycleOrders(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (session.SelectedNode is not { } node) return;
        var fleetEntity = context.World.GetEntity(node.EntityId);
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>()) return;

        if (fleetEntity.Has<CycleOrders>())
        {
            fleetEntity.Remove<CycleOrders>();
            session.StatusMessage = "Cycle Moves disabled.";
        }
        else
        {
            fleetEntity.Set(new CycleOrders());
            session.StatusMessage = "Cycle Moves enabled.";
        }
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// FleetMovementOptions is added with default values the first time either flag is set. The
    /// flag is then set on the fleet's component.
    /// </summary>
    private static void HandleSetMaxSpeed(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (session.SelectedNode is not { } node) return;
        var fleetEntity = context.World.GetEntity(node.EntityId);
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>()) return;
        if (!NavalOrganizationPayloadReader.TryParseBoolean(payload, "isChecked", out var value)) return;
        if (!fleetEntity.Has<FleetMovementOptions>())
            fleetEntity.Set(new FleetMovementOptions());
        fleetEntity.Get<FleetMovementOptions>().UseMaximumSpeed = value;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleSetAssumeJumpCapable(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (session.SelectedNode is not { } node) return;
        var fleetEntity = context.World.GetEntity(node.EntityId);
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>()) return;
        if (!NavalOrganizationPayloadReader.TryParseBoolean(payload, "isChecked", out var value)) return;
        if (!fleetEntity.Has<FleetMovementOptions>())
            fleetEntity.Set(new FleetMovementOptions());
        fleetEntity.Get<FleetMovementOptions>().AssumeJumpCapable = value;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The value must be an int that names a defined DestinationType. Any other value leaves the
    /// type as it was.
    /// </summary>
    private static void HandleSetDestinationType(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (int.TryParse(NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? UiPayloadParser.TryParseInputValue(payload)
            ?? string.Empty, out var raw)
            && Enum.IsDefined(typeof(DestinationType), raw))
        {
            session.SelectedDestinationType = (DestinationType)raw;
        }
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// A positive id sets the destination and resolves its type, falling back to SystemBody. Any
    /// other value clears the destination to Invalid. The action is reset to 0 in both cases, since
    /// it may not fit the new destination.
    /// </summary>
    private static void HandleSetDestination(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (long.TryParse(NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? UiPayloadParser.TryParseInputValue(payload)
            ?? string.Empty, out var numericId) && numericId > 0)
        {
            session.SelectedDestinationId = new EntityId(numericId);
            var resolvedDestinationType = NavalOrganizationService.ResolveDestinationType(context.World, session.SelectedDestinationId);
            session.SelectedDestinationType = resolvedDestinationType ?? DestinationType.SystemBody;
            session.SelectedActionType = 0;
        }
        else
        {
            session.SelectedDestinationId = EntityId.Invalid;
            session.SelectedDestinationType = DestinationType.SystemBody;
            session.SelectedActionType = 0;
        }
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleSetOrderAction(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (int.TryParse(NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? UiPayloadParser.TryParseInputValue(payload)
            ?? string.Empty, out var actionType))
        {
            session.SelectedActionType = actionType;
        }
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Each parameter is optional and read separately. A delay of 2.9 is stored as 2, and a
    /// negative delay is ignored. Quantity and minimum distance are stored as given, with no range
    /// check here.
    /// </summary>
    private static void HandleSetOrderParams(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (NavalOrganizationPayloadReader.TryGetDouble(payload, "quantity", out var qty))
        {
            session.OrderQuantity = qty;
        }
        if (NavalOrganizationPayloadReader.TryGetDouble(payload, "delay", out var delay) && delay >= 0)
        {
            session.OrderDelay = (int)delay;
        }
        if (NavalOrganizationPayloadReader.TryGetDouble(payload, "minDistance", out var minDist))
        {
            session.OrderMinDistance = minDist;
        }
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The waypoint id must be a positive long and the new index a non-negative int. Either failure
    /// sets a status and republishes without calling the service.
    /// </summary>
    private static void HandleReorderWaypoint(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var waypointIdStr = NavalOrganizationPayloadReader.TryGetString(payload, "waypointId") ?? string.Empty;
        var newIndexStr = NavalOrganizationPayloadReader.TryGetString(payload, "newIndex") ?? string.Empty;

        if (!long.TryParse(waypointIdStr, out var waypointId) || waypointId <= 0)
        {
            session.StatusMessage = "Invalid waypoint ID.";
            PublishView(context, ctx.ConnectionId);
            return;
        }

        if (!int.TryParse(newIndexStr, out var newIndex) || newIndex < 0)
        {
            session.StatusMessage = "Invalid sequence index.";
            PublishView(context, ctx.ConnectionId);
            return;
        }

        var result = NavalOrganizationService.TryReorderWaypoint(context.World, session.SelectedNode, waypointId, newIndex);
        ApplyFleetHistoryMutation(context, session, result, session.SelectedNode);
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The category must match a DestinationFilterCategory name exactly in letter case, because
    /// TryParse is called without ignoreCase. Unknown categories are ignored.
    /// </summary>
    private static void HandleSetDestinationFilter(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var categoryStr = NavalOrganizationPayloadReader.TryGetString(payload, "category") ?? string.Empty;
        if (NavalOrganizationPayloadReader.TryParseBoolean(payload, "isChecked", out var isChecked)
            && Enum.TryParse<DestinationFilterCategory>(categoryStr, out var category))
        {
            session.DestinationFilters[category] = isChecked;
        }
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Only the names "contacts" and "system" are recognised, in any letter case; other values
    /// change nothing.
    /// </summary>
    private static void HandleSetFormationFilter(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var filter = NavalOrganizationPayloadReader.TryGetString(payload, "filter") ?? string.Empty;
        if (NavalOrganizationPayloadReader.TryParseBoolean(payload, "isChecked", out var isChecked))
        {
            if (string.Equals(filter, "contacts", StringComparison.OrdinalIgnoreCase))
                session.FormationFilterCurrentContacts = isChecked;
            else if (string.Equals(filter, "system", StringComparison.OrdinalIgnoreCase))
                session.FormationFilterCurrentSystem = isChecked;
        }
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Stores only the picked anchor for a later set_formation_anchor and does not republish. A
    /// missing or non-numeric nodeId stores 0, which HandleSetFormationAnchor treats as no pick.
    /// </summary>
    private static void HandleSelectFormationAnchor(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var nodeId = NavalOrganizationPayloadReader.TryGetString(payload, "nodeId");
        session.SelectedAnchorFleetId = long.TryParse(nodeId, out var id) ? id : 0;
    }

    private static void HandleSelectFormationThreat(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var nodeId = NavalOrganizationPayloadReader.TryGetString(payload, "nodeId");
        session.SelectedThreatEntityId = long.TryParse(nodeId, out var id) ? id : 0;
    }

    /// <summary>
    /// Accepts either a defined numeric value or an enum name in any letter case. A number that is
    /// not defined is then tried as a name, and that fails too, so the mode stays unchanged.
    /// </summary>
    private static void HandleSetDestinationMode(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var rawString = NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? UiPayloadParser.TryParseInputValue(payload)
            ?? string.Empty;
        if (int.TryParse(rawString, out var raw) && Enum.IsDefined(typeof(DestinationMode), raw))
            session.DestinationMode = (DestinationMode)raw;
        else if (Enum.TryParse<DestinationMode>(rawString, ignoreCase: true, out var parsed))
            session.DestinationMode = parsed;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// A target id that is not a long returns before any session is created. The outcome of
    /// AddAutorouteOrder is not read, so no status or history comes from this command.
    /// </summary>
    private static void HandleAddAutorouteOrder(IFeatureContext context, CommandContext ctx, object payload)
    {
        var targetSystemStr = NavalOrganizationPayloadReader.TryGetString(payload, "targetSystemId") ?? string.Empty;
        if (!long.TryParse(targetSystemStr, out var targetSystemId))
            return;

        var session = GetOrCreateSession(ctx.ConnectionId);
        NavalOrganizationMovement.AddAutorouteOrder(context.World, session, targetSystemId);
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The view is republished only when the helper returns a result.
    /// </summary>
    private static void HandleCreateFleetWaypoint(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var result = NavalOrganizationWaypoint.CreateFleetWaypoint(context.World, session);
        if (result.HasValue)
        {
            var value = result.Value;
            session.StatusMessage = value.Message;
            PublishView(context, ctx.ConnectionId);
        }
    }

    /// <summary>
    /// These waypoint edits go straight from the payload to the world; no session is touched and no
    /// view is published here.
    /// </summary>
    private static void HandleRenameFleetWaypoint(IFeatureContext context, CommandContext ctx, object payload)
    {
        NavalOrganizationWaypoint.RenameFleetWaypoint(context.World, payload);
    }

    private static void HandleMoveFleetWaypoint(IFeatureContext context, CommandContext ctx, object payload)
    {
        NavalOrganizationWaypoint.MoveFleetWaypoint(context.World, payload);
    }

    private static void HandleRemoveFleetWaypoint(IFeatureContext context, CommandContext ctx, object payload)
    {
        NavalOrganizationWaypoint.RemoveFleetWaypoint(context.World, payload);
    }

    private static void HandleRemoveMovementWaypoint(IFeatureContext context, CommandContext ctx, object payload)
    {
        NavalOrganizationWaypoint.RemoveMovementWaypoint(context.World, payload);
    }

    private static void HandleCreateFleetWaypointAt(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var result = NavalOrganizationWaypoint.CreateFleetWaypointAt(context.World, session, payload);
        if (result.HasValue)
        {
            var value = result.Value;
            session.StatusMessage = value.Message;
            PublishView(context, ctx.ConnectionId);
        }
    }

    /// <summary>
    /// The template helpers report whether anything changed, and the view is republished only when
    /// it did.
    /// </summary>
    private static void HandleSaveOrderTemplate(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (NavalOrganizationOrderTemplate.SaveOrderTemplate(context.World, session, payload))
        {
            PublishView(context, ctx.ConnectionId);
        }
    }

    private static void HandleLoadOrderTemplate(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (NavalOrganizationOrderTemplate.LoadOrderTemplate(context.World, session, payload))
        {
            PublishView(context, ctx.ConnectionId);
        }
    }

    private static void HandleDeleteOrderTemplate(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (NavalOrganizationOrderTemplate.DeleteOrderTemplate(context.World, session, payload))
        {
            PublishView(context, ctx.ConnectionId);
        }
    }

    /// <summary>
    /// An unknown create type only sets a status. A nodeId in the payload first makes that node the
    /// selection, so the new node is created under the clicked node. The name field opens with a
    /// suggested name for that parent.
    /// </summary>
    private static void HandleOpenCreateModal(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (!NavalOrganizationPayloadReader.TryParseCreateType(payload, out var createType))
        {
            session.StatusMessage = "Unsupported create action.";
            PublishView(context, ctx.ConnectionId);
            return;
        }

        CloseTransientModals(session);
        if (NavalOrganizationPayloadReader.TryParseSelectionFromNodeId(payload, out var selection))
        {
            session.SelectedNode = selection;
        }

        session.PendingCreateType = createType;
        session.PendingMode = NavalOrganizationPendingMode.Create;
        session.PendingName = NavalOrganizationService.GetSuggestedCreateName(context.World, session.SelectedRaceId, createType, session.SelectedNode);
        session.NameModalOpen = true;
        session.StatusMessage = string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The name field opens holding the node's current name, so confirming it unchanged renames the
    /// node to the same text.
    /// </summary>
    private static void HandleOpenRenameModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (session.SelectedNode is null)
        {
            session.StatusMessage = "Select a node before renaming.";
            PublishView(context, ctx.ConnectionId);
            return;
        }

        CloseTransientModals(session);
        session.PendingMode = NavalOrganizationPendingMode.Rename;
        session.PendingName = NavalOrganizationReadModel.GetSelectionName(context.World, session.SelectedNode);
        session.NameModalOpen = true;
        session.StatusMessage = string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleSetModalName(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        // Only the input value is read here, unlike most setters, which also try a "value" key.
        session.PendingName = UiPayloadParser.TryParseInputValue(payload) ?? string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleCancelNameModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.NameModalOpen = false;
        session.PendingMode = NavalOrganizationPendingMode.None;
        session.PendingCreateType = null;
        session.PendingName = string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Rename mode renames the selection. Create mode needs a pending create type. Any other state
    /// fails with a fixed message. The pending mode, type and name are cleared only on success, so
    /// a refused name keeps the modal and the typed text.
    /// </summary>
    private static void HandleConfirmNameModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var selectionBeforeMutation = session.SelectedNode;
        // Resolved before the mutation, for renames: the rename's history entry uses this context.
        // A create resolves its own context from the new node instead.
        var changedFleet = NavalOrganizationService.TryResolveFleetHistoryContext(context.World, selectionBeforeMutation, out var historyContext);
        var result = session.PendingMode == NavalOrganizationPendingMode.Rename
            ? NavalOrganizationHierarchy.RenameNode(context.World, session.SelectedNode, session.PendingName)
            : session.PendingMode == NavalOrganizationPendingMode.Create && session.PendingCreateType is not null
                ? NavalOrganizationHierarchy.CreateNode(context.World, session.SelectedRaceId, session.PendingCreateType.Value, session.SelectedNode, session.PendingName)
                : new NavalOrganizationMutationResult(false, "No pending action is available.", session.SelectedNode);

        ApplyMutationResult(session, result);
        session.NameModalOpen = !result.Success;
        if (result.Success)
        {
            if (session.PendingMode == NavalOrganizationPendingMode.Create)
            {
                if (NavalOrganizationService.TryResolveFleetHistoryContext(context.World, result.SelectedNode, out var createdHistoryContext))
                {
                    AppendNavalHistoryEntry(context, createdHistoryContext, result.Message);
                }

                // A newly created node may sit in a collapsed branch. Expanding toward it and
                // resetting the client expand state makes it visible.
                session.AutoExpandSelection = true;
                session.ExpansionStateToken = Guid.NewGuid().ToString("N");
            }
            else if (changedFleet)
            {
                AppendNavalHistoryEntry(context, historyContext, result.Message);
            }
            session.PendingMode = NavalOrganizationPendingMode.None;
            session.PendingCreateType = null;
            session.PendingName = string.Empty;
        }

        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Opens the confirmation only when a node is selected. It closes the speed, name, transfer and
    /// select-name modals with their drafts inline instead of calling CloseTransientModals.
    /// </summary>
    private static void HandleRequestDelete(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (session.SelectedNode is null)
        {
            session.StatusMessage = "Select a node before deleting.";
            PublishView(context, ctx.ConnectionId);
            return;
        }

        session.DeleteModalOpen = true;
        session.SpeedModalOpen = false;
        session.PendingSpeed = string.Empty;
        session.NameModalOpen = false;
        session.TransferModalOpen = false;
        session.PendingTransferRaceValue = string.Empty;
        session.SelectNameModalOpen = false;
        session.PendingShipName = string.Empty;
        session.StatusMessage = string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleCancelDelete(IFeatureContext context, CommandContext ctx)
    {
        GetOrCreateSession(ctx.ConnectionId).DeleteModalOpen = false;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleConfirmDelete(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        // Resolved before deletion, because once the node is gone its fleet can no longer be
        // found. The delete modal closes whether or not the delete succeeds, and the outcome is
        // shown in the status.
        var changedFleet = NavalOrganizationService.TryResolveFleetHistoryContext(context.World, session.SelectedNode, out var historyContext);
        var result = NavalOrganizationHierarchy.DeleteNode(context.World, session.SelectedRaceId, session.SelectedNode);
        if (result.Success && changedFleet)
        {
            AppendNavalHistoryEntry(context, historyContext, result.Message);
        }

        ApplyMutationResult(session, result);
        session.DeleteModalOpen = false;
        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Needs a selected ship whose theme yields a label and at least one available or recently used
    /// name. The pending pick starts from the ship's current name, normalised against those two
    /// lists.
    /// </summary>
    private static void HandleOpenSelectNameModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        if (session.SelectedNode is not { NodeType: NavalOrganizationNodeType.Ship })
        {
            session.StatusMessage = "Select a ship before choosing a themed name.";
            PublishView(context, ctx.ConnectionId);
            return;
        }

        var availableNames = NavalOrganizationReadModel.GetShipAvailableNames(context.World, context.Registry, session.SelectedNode);
        var recentlyUsedNames = NavalOrganizationReadModel.GetShipRecentlyUsedNames(context.World, context.Registry, session.SelectedNode);
        var themeLabel = NavalOrganizationReadModel.GetSelectedShipNameThemeLabel(context.World, context.Registry, session.SelectedNode);
        if ((availableNames.Count == 0 && recentlyUsedNames.Count == 0) || string.IsNullOrWhiteSpace(themeLabel))
        {
            session.StatusMessage = "The selected ship does not currently have themed name options available.";
            PublishView(context, ctx.ConnectionId);
            return;
        }

        CloseTransientModals(session);
        session.PendingShipName = NavalOrganizationUiSupport.NormalizeShipNameValue(
            NavalOrganizationReadModel.GetSelectedShipNameValue(context.World, session.SelectedNode),
            availableNames,
            recentlyUsedNames);
        session.SelectNameModalOpen = true;
        session.StatusMessage = string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleSetShipNameOption(IFeatureContext context, CommandContext ctx, object payload)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.PendingShipName = NavalOrganizationPayloadReader.TryGetString(payload, "value")
            ?? UiPayloadParser.TryParseInputValue(payload)
            ?? string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleCancelSelectNameModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        session.SelectNameModalOpen = false;
        session.PendingShipName = string.Empty;
        PublishView(context, ctx.ConnectionId);
    }

    private static void HandleConfirmSelectNameModal(IFeatureContext context, CommandContext ctx)
    {
        var session = GetOrCreateSession(ctx.ConnectionId);
        var selectionBeforeMutation = session.SelectedNode;
        var changedFleet = NavalOrganizationService.TryResolveFleetHistoryContext(context.World, selectionBeforeMutation, out var historyContext);
        // As with renames, the history context is resolved before the name is applied. On success
        // the draft is reloaded from the world and the modal closes; on failure it stays open.
        var result = NavalOrganizationHierarchy.ApplyShipName(context.World, context.Registry, session.SelectedNode, session.PendingShipName);

        if (result.Success && changedFleet)
        {
            AppendNavalHistoryEntry(context, historyContext, result.Message);
        }

        ApplyMutationResult(session, result);
        session.SelectNameModalOpen = !result.Success;
        if (result.Success)
        {
            session.PendingShipName = NavalOrganizationReadModel.GetSelectedShipNameValue(context.World, session.SelectedNode);
        }

        PublishView(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The status is replaced by the result's message even on success. The selection moves only on
    /// success, so a failed operation leaves the player where they were.
    /// </summary>
    private static void ApplyMutationResult(NavalOrganizationSessionState session, NavalOrganizationMutationResult result)
    {
        session.StatusMessage = result.Message;
        if (result.Success)
        {
            session.SelectedNode = result.SelectedNode;
        }
    }

    /// <summary>
    /// Applies a fleet-level orders mutation and appends a single contextual history
    /// entry, but only when the target fleet can actually be resolved.
    /// </summary>
    private static void ApplyFleetHistoryMutation(IFeatureContext context, NavalOrganizationSessionState session, NavalOrganizationMutationResult result, NavalOrganizationSelection? historySelection)
    {
        // History is written only on success and only when a fleet context resolves. A null
        // selection writes nothing. Status and selection are applied afterwards in either case.
        if (result.Success && historySelection.HasValue
            && NavalOrganizationService.TryResolveFleetHistoryContext(context.World, historySelection, out var historyContext))
        {
            AppendNavalHistoryEntry(context, historyContext, result.Message);
        }

        ApplyMutationResult(session, result);
    }

    /// <summary>
    /// When EventLogFeature.System is null the ?. operator skips the write entirely. Coordinates,
    /// race, system, commander and fleet come from the resolved context. The population id is
    /// default, and the entry is stamped with the current game time.
    /// </summary>
    private static void AppendNavalHistoryEntry(IFeatureContext context, NavalOrganizationFleetHistoryContext historyContext, string message)
    {
        EventLogFeature.System?.WriteEvent(
            eventTypeId: 230,
            message: message,
            raceId: historyContext.RaceId,
            systemId: historyContext.SystemId,
            populationId: default,
            commanderId: historyContext.CommanderId,
            x: historyContext.WorldX,
            y: historyContext.WorldY,
            category: Torlavan4X.Core.Features.EventLog.Components.EventCategory.Fleet,
            isSmOnly: false,
            gameTime: NavalOrganizationService.GetCurrentGameTime(context.World),
            fleetId: historyContext.FleetId);
    }

    /// <summary>
    /// Does nothing when selectOnMap is false or the selection has no resolvable map position.
    /// Otherwise it centres the map on the focus point, then starts tracking the same fleet.
    /// </summary>
    private static void TrySendMapFocus(IFeatureContext context, string connectionId, NavalOrganizationSelection? selection, bool selectOnMap)
    {
        if (!selectOnMap || !NavalOrganizationReadModel.TryResolveMapFocus(context.World, selection, out var focus))
        {
            return;
        }

        context.Network.SendToConnection(
            connectionId,
            "SystemView.CenterOn",
            new
            {
                x = focus.WorldX,
                y = focus.WorldY,
                fleetId = focus.FleetId.Id,
                source = "fleet"
            });

        context.Network.SendToConnection(
            connectionId,
            "SystemView.StartTracking",
            new
            {
                fleetId = focus.FleetId.Id
            });
    }

    /// <summary>
    /// Order matters: the session exists before reconciliation, reconciliation may wipe the
    /// selection before the race options and patches are built, and the hook runs only after the
    /// patches are rendered.
    /// </summary>
    internal static void PublishView(IFeatureContext context, string connectionId)
    {
        var session = GetOrCreateSession(connectionId);
        ReconcileActiveRace(context, connectionId);
        var raceOptions = GetSelectableRaceOptions(context, connectionId);
        NavalOrganizationPublication.RenderMainViewPatches(context, connectionId, session, raceOptions);
        AfterPublishView?.Invoke(context, connectionId);
    }

    private static void PublishSidePanelView(IFeatureContext context, string connectionId)
    {
        var session = GetOrCreateSession(connectionId);
        ReconcileActiveRace(context, connectionId);
        // The side panel builds its own view model, with no report filters, a fixed fuel-available
        // logistics sort, no standing-order type and the "card" spec display.
        var viewModel = NavalOrganizationReadModel.BuildViewModel(
            context.World, context.Registry, session.SelectedRaceId,
            requestedSelection: session.SidePanelSelectedNode,
            reportFilters: null,
            logisticsSort: NavalOrganizationLogisticsSortType.FuelAvailable,
            selectedStandingOrderType: null,
            selectableRaceOptions: GetSelectableRaceOptions(context, connectionId),
            specDisplay: "card");
        // The view model's resolved race and selection are written back. A stale or missing
        // side-panel node is thereby replaced by what the model chose, and both surfaces then
        // share the resolved race.
        session.SelectedRaceId = viewModel.SelectedRaceId;
        session.SidePanelSelectedNode = viewModel.SelectedNode;
        // The shared expansion token goes with the patches, so a collapse-all or race change
        // resets the side panel's tree as well.
        var payload = NavalOrganizationPublication.BuildSidePanelPatches(context.World, viewModel, session.ExpansionStateToken);
        context.Network.SendToConnection(connectionId, "UI.Patch", payload);
    }

    /// <summary>
    /// Resets the fleet-order drafts after a race change. The repeat count goes back to "2", not
    /// empty, so the repeat control keeps a usable default.
    /// </summary>
    private static void ClearFleetOrderDrafts(NavalOrganizationSessionState session)
    {
        session.PendingMovementLocationValue = string.Empty;
        session.PendingMovementRepeatCount = "2";
        session.SelectedStandingCatalogOrderType = null;
        session.PendingStandingConditionValue = string.Empty;
        session.PendingStandingTemplateValue = string.Empty;
        session.PendingStandingTemplateName = string.Empty;
        session.StandingCreateFleetWaypoint = false;
        session.SelectedStandingOrderId = EntityId.Invalid;
    }

    /// <summary>
    /// Closes every modal this class opens and clears its draft. The formation drafts reset to "0"
    /// rather than empty, matching the value their modals open with.
    /// </summary>
    private static void CloseTransientModals(NavalOrganizationSessionState session)
    {
        session.NameModalOpen = false;
        session.PendingMode = NavalOrganizationPendingMode.None;
        session.PendingCreateType = null;
        session.PendingName = string.Empty;
        session.DeleteModalOpen = false;
        session.SpeedModalOpen = false;
        session.PendingSpeed = string.Empty;
        session.FormationDistanceModalOpen = false;
        session.PendingFormationDistance = "0";
        session.FormationBearingModalOpen = false;
        session.PendingFormationBearing = "0";
        session.TransferModalOpen = false;
        session.PendingTransferRaceValue = string.Empty;
        session.SelectNameModalOpen = false;
        session.PendingShipName = string.Empty;
        session.TemplateModalOpen = false;
        session.PendingTemplateName = string.Empty;
        session.DeleteTemplateModalOpen = false;
        session.ShipTransferModalOpen = false;
        session.PendingShipTransferTargetValue = string.Empty;
        session.LandTargetModalOpen = false;
        session.PendingLandTargetValue = string.Empty;
    }

    /// <summary>
    /// NavalOrganizationHierarchy decides whether the connection's active race changed. Only then
    /// are both selections, ship rows, modals, admin and order drafts cleared, because they refer
    /// to the old race's entities.
    /// </summary>
    private static void ReconcileActiveRace(IFeatureContext context, string connectionId)
    {
        var session = GetOrCreateSession(connectionId);
        if (!NavalOrganizationHierarchy.ReconcileActiveRace(context.World, connectionId, session))
            return;

        session.SelectedNode = null;
        session.SidePanelSelectedNode = null;
        session.SelectedShipIds.Clear();
        session.StatusMessage = string.Empty;
        CloseTransientModals(session);
        NavalOrganizationUiSupport.ClearAdminDraft(session);
        ClearFleetOrderDrafts(session);
        session.SelectedShipOverviewTabIndex = 0;
        session.ExpansionStateToken = Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Race options depend on the connection, so each call site passes its own connection id.
    /// </summary>
    private static List<SelectOptionDefinition> GetSelectableRaceOptions(IFeatureContext context, string connectionId)
        => NavalOrganizationHierarchy.GetSelectableRaceOptions(context.World, connectionId);

    /// <summary>
    /// Lazily creates and stores a session on first use. Any command from an unseen connection
    /// therefore starts from a session with default values.
    /// </summary>
    internal static NavalOrganizationSessionState GetOrCreateSession(string connectionId)
    {
        if (!Sessions.TryGetValue(connectionId, out var session))
        {
            session = new NavalOrganizationSessionState();
            Sessions[connectionId] = session;
        }

        return session;
    }

    /// <summary>
    /// Creates a session if none exists. The selected ship is read from the session by
    /// NavalOrganizationShipOverview, not by this class.
    /// </summary>
    internal static bool TryGetSelectedShipForConnection(string connectionId, out EntityId shipId)
    {
        var session = GetOrCreateSession(connectionId);
        return NavalOrganizationShipOverview.TryGetSelectedShip(session, out shipId);
    }

}

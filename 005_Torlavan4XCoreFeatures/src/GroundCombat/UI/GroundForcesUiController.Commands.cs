/*
 * Connects the ground-forces window's commands to this controller by registering each string id
 * with the feature context's command dispatcher. Each id gets a lambda that forwards to a handler
 * on this partial class. Every lambda captures the registration-time IFeatureContext and passes it
 * on together with the per-call ctx from the dispatcher and, where the command takes one, the raw
 * payload. Many dialogs use an open, set, confirm and cancel sequence of ids, and only the set
 * step carries data. The method ends by subscribing to the hot-reload event through the same
 * captured context.
 */
using Torlavan.Api;
using Torlavan.Api.Events;
using Torlavan.Api.UI;
using System.Collections.Concurrent;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

internal sealed partial class GroundForcesUiController
{
    /// <summary>
    /// Handlers reach the context only through these closures, so each one uses the context passed
    /// here rather than one looked up when the command fires. Nothing here checks for an earlier
    /// registration, so the effect of calling this twice depends on the dispatcher's Register.
    /// </summary>
    internal void RegisterCommands(IFeatureContext context)
    {
        // Ids registered with a discard for the payload, like this one, throw away any data the UI
        // sends. The lambda must pass payload on before the handler can read it.
        context.CommandDispatcher.Register("ground.forces.toggle", (ctx, _) => Toggle(context, ctx));
        // Selection ids hand the payload over unparsed; reading and checking it is left to each
        // handler.
        context.CommandDispatcher.Register("ground.forces.select_race", (ctx, payload) => SelectRace(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.select_tab", (ctx, payload) => SelectTab(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.select_base_type", (ctx, payload) => SelectBaseType(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.select_armour", (ctx, payload) => SelectArmour(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.select_component", (ctx, payload) => SelectComponent(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.select_component_type", (ctx, payload) => SelectComponentType(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.select_sto_weapon", (ctx, payload) => SelectStoWeapon(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.toggle_capability", (ctx, payload) => ToggleCapability(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.select_capability", (ctx, payload) => SelectCapability(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.toggle_unit_flag", (ctx, payload) => ToggleUnitFlag(context, ctx, payload));
        // set_unit_name carries the name in its payload. create_unit_class and
        // sm_instant_unit_class take none, so they work from state built up by earlier commands or
        // from ctx.
        context.CommandDispatcher.Register("ground.forces.set_unit_name", (ctx, payload) => SetUnitName(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.create_unit_class", (ctx, _) => CreateUnitClass(context, ctx));
        context.CommandDispatcher.Register("ground.forces.sm_instant_unit_class", (ctx, _) => SmInstantUnitClass(context, ctx));
        context.CommandDispatcher.Register("ground.forces.dismiss_warn", (ctx, _) => DismissWarn(context, ctx));
        // Template ids start here. Selection and field edits carry a payload, while create, the
        // obsolete toggle and the dialog ids below take none and work on the template chosen
        // earlier.
        context.CommandDispatcher.Register("ground.forces.select_template", (ctx, payload) => SelectTemplate(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.select_unit_type", (ctx, payload) => SelectUnitType(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.select_template_element", (ctx, payload) => SelectTemplateElement(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.select_template_unit_class", (ctx, payload) => SelectTemplateUnitClass(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.set_template_field", (ctx, payload) => SetTemplateField(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.create_template", (ctx, _) => CreateTemplate(context, ctx));
        context.CommandDispatcher.Register("ground.forces.toggle_template_obsolete", (ctx, _) => ToggleTemplateObsolete(context, ctx));
        context.CommandDispatcher.Register("ground.forces.toggle_template_filter", (ctx, payload) => ToggleTemplateFilter(context, ctx, payload));
        // Rename-unit dialog: open, then set_rename_unit_name with the text, then confirm or
        // cancel. Confirm receives no payload, so the name it applies must come from what the set
        // step stored or from ctx.
        context.CommandDispatcher.Register("ground.forces.open_rename_unit", (ctx, _) => OpenRenameUnit(context, ctx));
        context.CommandDispatcher.Register("ground.forces.set_rename_unit_name", (ctx, payload) => SetRenameUnitName(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.confirm_rename_unit", (ctx, _) => ConfirmRenameUnit(context, ctx));
        context.CommandDispatcher.Register("ground.forces.cancel_rename_unit", (ctx, _) => CancelRenameUnit(context, ctx));
        context.CommandDispatcher.Register("ground.forces.add_template_element", (ctx, _) => AddTemplateElement(context, ctx));
        context.CommandDispatcher.Register("ground.forces.edit_template_element", (ctx, _) => EditTemplateElement(context, ctx));
        // The element editor follows the same pattern, with set_edit_element_units carrying the
        // value as payload. Add, edit and remove take nothing and act on the current template and
        // element selection.
        context.CommandDispatcher.Register("ground.forces.set_edit_element_units", (ctx, payload) => SetEditElementUnits(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.confirm_edit_element", (ctx, _) => ConfirmEditElement(context, ctx));
        context.CommandDispatcher.Register("ground.forces.cancel_edit_element", (ctx, _) => CancelEditElement(context, ctx));
        context.CommandDispatcher.Register("ground.forces.remove_template_element", (ctx, _) => RemoveTemplateElement(context, ctx));
        // Each of these operations has both a confirm id and a cancel id registered, so the UI can
        // route either outcome of its dialog to a handler.
        context.CommandDispatcher.Register("ground.forces.confirm_remove_element", (ctx, _) => ConfirmRemoveElement(context, ctx));
        context.CommandDispatcher.Register("ground.forces.cancel_remove_element", (ctx, _) => CancelRemoveElement(context, ctx));
        context.CommandDispatcher.Register("ground.forces.open_delete_template", (ctx, _) => OpenDeleteTemplate(context, ctx));
        context.CommandDispatcher.Register("ground.forces.confirm_delete_template", (ctx, _) => ConfirmDeleteTemplate(context, ctx));
        context.CommandDispatcher.Register("ground.forces.cancel_delete_template", (ctx, _) => CancelDeleteTemplate(context, ctx));
        context.CommandDispatcher.Register("ground.forces.template_as_text", (ctx, _) => TemplateAsText(context, ctx));
        context.CommandDispatcher.Register("ground.forces.close_template_text", (ctx, _) => CloseTemplateText(context, ctx));
        context.CommandDispatcher.Register("ground.forces.open_change_rank", (ctx, _) => OpenChangeRank(context, ctx));
        // set_rank is the only rank id with a payload, and confirm_change_rank and
        // cancel_change_rank take none.
        context.CommandDispatcher.Register("ground.forces.set_rank", (ctx, payload) => SetRank(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.confirm_change_rank", (ctx, _) => ConfirmChangeRank(context, ctx));
        context.CommandDispatcher.Register("ground.forces.cancel_change_rank", (ctx, _) => CancelChangeRank(context, ctx));
        // Create, rename and copy each register open, confirm and cancel ids with no payload. Any
        // name entered for them therefore reaches the controller through another command or
        // through ctx.
        context.CommandDispatcher.Register("ground.forces.open_create_template", (ctx, _) => OpenCreateTemplate(context, ctx));
        context.CommandDispatcher.Register("ground.forces.confirm_create_template", (ctx, _) => ConfirmCreateTemplate(context, ctx));
        context.CommandDispatcher.Register("ground.forces.cancel_create_template", (ctx, _) => CancelCreateTemplate(context, ctx));
        context.CommandDispatcher.Register("ground.forces.open_rename_template", (ctx, _) => OpenRenameTemplate(context, ctx));
        context.CommandDispatcher.Register("ground.forces.confirm_rename_template", (ctx, _) => ConfirmRenameTemplate(context, ctx));
        context.CommandDispatcher.Register("ground.forces.cancel_rename_template", (ctx, _) => CancelRenameTemplate(context, ctx));
        context.CommandDispatcher.Register("ground.forces.open_copy_template", (ctx, _) => OpenCopyTemplate(context, ctx));
        context.CommandDispatcher.Register("ground.forces.confirm_copy_template", (ctx, _) => ConfirmCopyTemplate(context, ctx));
        context.CommandDispatcher.Register("ground.forces.cancel_copy_template", (ctx, _) => CancelCopyTemplate(context, ctx));
        // copy_upgrade_template has no open or cancel id registered, so it runs as a single
        // command.
        context.CommandDispatcher.Register("ground.forces.copy_upgrade_template", (ctx, _) => CopyUpgradeTemplate(context, ctx));
        // Formation and oob ids: the select, set and toggle ids carry payloads, while the apply,
        // toggle and clear ids that follow take none and work on the current selection or ctx.
        context.CommandDispatcher.Register("ground.forces.select_formation", (ctx, payload) => SelectFormation(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.select_oob_location", (ctx, payload) => SelectOobLocation(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.set_oob_field", (ctx, payload) => SetOobField(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.toggle_oob_filter", (ctx, payload) => ToggleOobFilter(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.select_oob_element", (ctx, payload) => SelectOobElement(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.apply_field_position", (ctx, _) => ApplyFieldPosition(context, ctx));
        // The ids the UI sends do not always match the handler names: toggle_dnr calls
        // ToggleDoNotRecover, toggle_active calls ToggleActiveSensors and rename_formation calls
        // OpenRenameFormation. Renaming a method leaves its id unchanged, and renaming an id means
        // changing the sender as well.
        context.CommandDispatcher.Register("ground.forces.toggle_dnr", (ctx, _) => ToggleDoNotRecover(context, ctx));
        context.CommandDispatcher.Register("ground.forces.toggle_active", (ctx, _) => ToggleActiveSensors(context, ctx));
        // Parent and support each have separate apply and clear ids, so a link is set and removed
        // through different handlers.
        context.CommandDispatcher.Register("ground.forces.apply_parent", (ctx, _) => ApplyParent(context, ctx));
        context.CommandDispatcher.Register("ground.forces.clear_parent", (ctx, _) => ClearParent(context, ctx));
        context.CommandDispatcher.Register("ground.forces.apply_support", (ctx, _) => ApplySupport(context, ctx));
        context.CommandDispatcher.Register("ground.forces.clear_support", (ctx, _) => ClearSupport(context, ctx));
        context.CommandDispatcher.Register("ground.forces.rename_formation", (ctx, _) => OpenRenameFormation(context, ctx));
        context.CommandDispatcher.Register("ground.forces.set_rename_formation_name", (ctx, payload) => SetRenameFormationName(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.confirm_rename_formation", (ctx, _) => ConfirmRenameFormation(context, ctx));
        context.CommandDispatcher.Register("ground.forces.cancel_rename_formation", (ctx, _) => CancelRenameFormation(context, ctx));
        // delete_formation and scrap_formation go to separate handlers. Neither takes a payload,
        // and neither has a confirm id registered here.
        context.CommandDispatcher.Register("ground.forces.delete_formation", (ctx, _) => DeleteFormation(context, ctx));
        context.CommandDispatcher.Register("ground.forces.scrap_formation", (ctx, _) => ScrapFormation(context, ctx));
        // The STO ids pass the element choice, the targeting mode and the fire distribution as
        // payloads.
        context.CommandDispatcher.Register("ground.forces.select_sto_element", (ctx, payload) => SelectStoElement(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.set_sto_targeting_mode", (ctx, payload) => SetStoTargetingMode(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.set_sto_fire_distribution", (ctx, payload) => SetStoFireDistribution(context, ctx, payload));
        // Series ids: node and class selection, context add and remove, and field edits carry
        // payloads. Create, rename and delete each use an open, confirm and cancel trio with no
        // payload.
        context.CommandDispatcher.Register("ground.forces.select_series_node", (ctx, payload) => SelectSeriesNode(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.select_unassigned_class", (ctx, payload) => SelectUnassignedClass(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.series_context_add", (ctx, payload) => SeriesContextAdd(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.series_context_remove", (ctx, payload) => SeriesContextRemove(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.set_series_field", (ctx, payload) => SetSeriesField(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.open_create_series", (ctx, _) => OpenCreateSeries(context, ctx));
        context.CommandDispatcher.Register("ground.forces.confirm_create_series", (ctx, _) => ConfirmCreateSeries(context, ctx));
        context.CommandDispatcher.Register("ground.forces.cancel_create_series", (ctx, _) => CancelCreateSeries(context, ctx));
        context.CommandDispatcher.Register("ground.forces.open_rename_series", (ctx, _) => OpenRenameSeries(context, ctx));
        context.CommandDispatcher.Register("ground.forces.confirm_rename_series", (ctx, _) => ConfirmRenameSeries(context, ctx));
        context.CommandDispatcher.Register("ground.forces.cancel_rename_series", (ctx, _) => CancelRenameSeries(context, ctx));
        context.CommandDispatcher.Register("ground.forces.open_delete_series", (ctx, _) => OpenDeleteSeries(context, ctx));
        context.CommandDispatcher.Register("ground.forces.confirm_delete_series", (ctx, _) => ConfirmDeleteSeries(context, ctx));
        context.CommandDispatcher.Register("ground.forces.cancel_delete_series", (ctx, _) => CancelDeleteSeries(context, ctx));
        // series_assign_or_move and series_unassign take a payload, so the data they act on can
        // travel with the command rather than come only from the current selection.
        context.CommandDispatcher.Register("ground.forces.series_assign_or_move", (ctx, payload) => SeriesAssignOrMove(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.series_unassign", (ctx, payload) => SeriesUnassign(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.select_org_node", (ctx, payload) => SelectOrgNode(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.set_org_colony", (ctx, payload) => SetOrgColony(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.toggle_org_enter_names", (ctx, payload) => ToggleOrgEnterNames(context, ctx, payload));
        context.CommandDispatcher.Register("ground.forces.open_create_org", (ctx, _) => OpenCreateOrg(context, ctx));
        context.CommandDispatcher.Register("ground.forces.confirm_create_org", (ctx, _) => ConfirmCreateOrg(context, ctx));
        context.CommandDispatcher.Register("ground.forces.cancel_create_org", (ctx, _) => CancelCreateOrg(context, ctx));
        context.CommandDispatcher.Register("ground.forces.set_create_org_name", (ctx, payload) => SetCreateOrgName(context, ctx, payload));
        // Field-position dialog: the set id carries the value, and the three toggle ids below
        // carry payloads too. Open, confirm and cancel take none.
        context.CommandDispatcher.Register("ground.forces.open_org_field_position", (ctx, _) => OpenOrgFieldPosition(context, ctx));
        context.CommandDispatcher.Register("ground.forces.confirm_org_field_position", (ctx, _) => ConfirmOrgFieldPosition(context, ctx));
        context.CommandDispatcher.Register("ground.forces.cancel_org_field_position", (ctx, _) => CancelOrgFieldPosition(context, ctx));
        context.CommandDispatcher.Register("ground.forces.set_org_field_position_value", (ctx, payload) => SetOrgFieldPositionValue(context, ctx, payload));
        // The three flag toggles share one handler and differ only in the last argument: sub
        // passes 0, only_sub passes 1 and all passes 2. Adding a flag means a new id with its own
        // index, and ToggleOrgFieldPositionFlag's handling of each index must stay in step with
        // these ids.
        context.CommandDispatcher.Register("ground.forces.toggle_org_field_position_sub", (ctx, payload) => ToggleOrgFieldPositionFlag(context, ctx, payload, 0));
        context.CommandDispatcher.Register("ground.forces.toggle_org_field_position_only_sub", (ctx, payload) => ToggleOrgFieldPositionFlag(context, ctx, payload, 1));
        context.CommandDispatcher.Register("ground.forces.toggle_org_field_position_all", (ctx, payload) => ToggleOrgFieldPositionFlag(context, ctx, payload, 2));
        // delete_org_node, construct_org and instant_org take no payload and act on the current
        // org selection or ctx.
        context.CommandDispatcher.Register("ground.forces.delete_org_node", (ctx, _) => DeleteOrgNode(context, ctx));
        context.CommandDispatcher.Register("ground.forces.construct_org", (ctx, _) => ConstructOrg(context, ctx));
        context.CommandDispatcher.Register("ground.forces.instant_org", (ctx, _) => InstantOrg(context, ctx));
        // org_drop passes its payload straight to OrgDrop, which is where the drop data gets read.
        context.CommandDispatcher.Register("ground.forces.org_drop", (ctx, payload) => OrgDrop(context, ctx, payload));
        // The hot-reload hook is an event subscription, not a dispatcher entry. Its lambda gets no
        // ctx or payload and passes only the event with the captured context to OnHotReload.
        context.Events.Subscribe<HotReloadEvent>(evt => OnHotReload(context, evt));
    }
}

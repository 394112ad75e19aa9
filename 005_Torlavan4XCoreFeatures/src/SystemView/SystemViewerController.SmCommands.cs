/*
 * Maps each core.system_viewer.sm_* command name to a handler method through
 * context.CommandDispatcher.Register, and does nothing beyond that. Each registration is a lambda
 * that closes over the IFeatureContext given to RegisterSmCommands. It calls the handler with that
 * context, the dispatcher's per-call ctx and, where the handler takes one, the raw payload;
 * lambdas that name the payload `_` drop it. Several commands share one handler and differ only by
 * a fixed string or bool that the lambda adds, so that literal, not the command name, selects the
 * field, sort or scope. Dialogs are split into separate open, set, cancel and confirm keys, and
 * nothing here enforces the order in which those commands arrive.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.UI;

namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// SM menu commands for the Star System View.
/// Registers all sm_* commands with the feature's command dispatcher.
/// </summary>
internal sealed partial class SystemViewerController
{
    // ── Public registration ───────────────────────────────────────────────────

    internal void RegisterSmCommands(IFeatureContext context)
    {
        // Explore Jump Point
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_explore_jp",
            (ctx, payload) => HandleSmExploreJp(context, ctx, payload));

        // Enter Jump Point
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_enter_jp",
            (ctx, payload) => HandleSmEnterJp(context, ctx, payload));

        // Add Jump Point
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_jp",
            (ctx, _) => HandleSmAddJp(context, ctx));

        // Delete Jump Point
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_del_jp",
            (ctx, payload) => HandleSmDelJp(context, ctx, payload));

        // Change Jump Point Position — open panel (populate current values)
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_change_pos_open",
            (ctx, payload) => HandleSmChangePosOpen(context, ctx, payload));

        // Change Jump Point Position — cancel
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_change_pos_cancel",
            (ctx, _) => HandleSmChangePosCancel(context, ctx));

        // Set pending distance / bearing (do NOT commit yet)
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_change_pos_set_distance",
            (ctx, payload) => HandleSmChangePosSetField(context, ctx, payload, "distance"));

        // Shares HandleSmChangePosSetField with the distance command; the literal "bearing" is the
        // only difference. The payload is forwarded untouched, with no parsing or range check at
        // this level.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_change_pos_set_bearing",
            (ctx, payload) => HandleSmChangePosSetField(context, ctx, payload, "bearing"));

        // Change Jump Point Position — confirm (commit values to model)
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_change_pos",
            (ctx, _) => HandleSmChangePosConfirm(context, ctx));

        // Stabilize / Destabilize
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_stabilize_jp",
            (ctx, payload) => HandleSmStabilizeJp(context, ctx, payload));

        // Destabilize has its own handler rather than a flag on the stabilize handler, and both
        // forward the payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_destabilize_jp",
            (ctx, payload) => HandleSmDestabilizeJp(context, ctx, payload));

        // Survey Body
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_survey_body",
            (ctx, _) => HandleSmSurveyBody(context, ctx));

        // Create Ruins
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_create_ruins_open",
            (ctx, _) => HandleSmCreateRuinsOpen(context, ctx));

        // Of the four ruins commands this is the only one that forwards a payload; open, cancel
        // and confirm discard theirs.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_create_ruins_type_changed",
            (ctx, payload) => HandleSmCreateRuinsTypeChanged(context, ctx, payload));

        // Cancel and confirm receive only context and ctx, so any input they act on cannot come
        // from the message payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_create_ruins_cancel",
            (ctx, _) => HandleSmCreateRuinsCancel(context, ctx));

        // Confirm is a separate key from cancel; the two call different handlers with the same two
        // arguments.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_create_ruins_confirm",
            (ctx, _) => HandleSmCreateRuinsConfirm(context, ctx));

        // Minerals
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_hw_minerals",
            (ctx, _) => HandleSmHwMinerals(context, ctx));

        // Redo minerals is a three-key dialog (open, cancel, confirm), and none of its lambdas
        // forwards a payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_redo_minerals_open",
            (ctx, _) => HandleSmRedoMineralsOpen(context, ctx));

        // The cancel key for the redo dialog takes no payload, like its open key.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_redo_minerals_cancel",
            (ctx, _) => HandleSmRedoMineralsCancel(context, ctx));

        // The confirm key for the redo dialog also discards the payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_redo_minerals_confirm",
            (ctx, _) => HandleSmRedoMineralsConfirm(context, ctx));

        // Specify minerals adds an input key between open and confirm; only that input key carries
        // a payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_specify_minerals_open",
            (ctx, _) => HandleSmSpecifyMineralsOpen(context, ctx));

        // The payload reaches the handler raw, exactly as the dispatcher delivered it.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_specify_minerals_input",
            (ctx, payload) => HandleSmSpecifyMineralsInput(context, ctx, payload));

        // Cancel for the specify dialog, with no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_specify_minerals_cancel",
            (ctx, _) => HandleSmSpecifyMineralsCancel(context, ctx));

        // Confirm for the specify dialog gets no payload, so it cannot read the entered values
        // from this message.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_specify_minerals_confirm",
            (ctx, _) => HandleSmSpecifyMineralsConfirm(context, ctx));

        // Clear minerals is a single key with no dialog keys around it and no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_clear_minerals",
            (ctx, _) => HandleSmClearMinerals(context, ctx));

        // The key that shows minerals as text has no _open suffix, while its pair below ends in
        // _close. Keep both strings exactly as written, because callers must send the same text.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_min_as_text",
            (ctx, _) => HandleSmMinAsText(context, ctx));

        // Close for the text view, with no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_min_as_text_close",
            (ctx, _) => HandleSmMinAsTextClose(context, ctx));

        // Create Race
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_create_race",
            (ctx, _) => HandleSmCreateRace(context, ctx));

        // Separate close key paired with sm_create_race; neither of the two takes a payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_create_race_error_close",
            (ctx, _) => HandleSmCreateRaceErrorClose(context, ctx));

        // ── Create System ──────────────────────────────────────────────
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_create_system",
            (ctx, _) => HandleSmCreateSystem(context, ctx));

        // Cancel for create system, with no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_create_system_cancel",
            (ctx, _) => HandleSmCreateSystemCancel(context, ctx));

        // The three fixed sort keys share HandleSmCreateSystemSort and discard any payload. The
        // sort comes only from the literal, which here is "name".
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_create_system_sort_name",
            (ctx, _) => HandleSmCreateSystemSort(context, ctx, "name"));

        // Literal "sol", with the same handler and argument shape as the name sort above.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_create_system_sort_sol",
            (ctx, _) => HandleSmCreateSystemSort(context, ctx, "sol"));

        // Literal "selected". Another fixed sort would need a new key plus a new literal on this
        // same handler.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_create_system_sort_selected",
            (ctx, _) => HandleSmCreateSystemSort(context, ctx, "selected"));

        // The minimum mass value arrives in the payload and is forwarded unchanged.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_create_system_set_min_mass",
            (ctx, payload) => HandleSmCreateSystemSetMinMass(context, ctx, payload));

        // This toggle has no payload, so the message only signals that a toggle happened and
        // carries no value to set.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_create_system_toggle_existing",
            (ctx, _) => HandleSmCreateSystemToggleExisting(context, ctx));

        // Selection forwards the payload; this lambda does not inspect it.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_create_system_select",
            (ctx, payload) => HandleSmCreateSystemSelect(context, ctx, payload));

        // The page command forwards the payload; any page number or direction would be inside it.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_create_system_page",
            (ctx, payload) => HandleSmCreateSystemPage(context, ctx, payload));

        // The search text travels in the payload and is forwarded as-is.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_create_system_search",
            (ctx, payload) => HandleSmCreateSystemSearch(context, ctx, payload));

        // This is not the same path as the three fixed sort keys above. It forwards the payload to
        // HandleSmCreateSystemSortField, so two sort routes exist side by side and a sender picks
        // one by key.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_create_system_sort",
            (ctx, payload) => HandleSmCreateSystemSortField(context, ctx, payload));

        // Confirm for create system, with no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_create_system_confirm",
            (ctx, _) => HandleSmCreateSystemConfirm(context, ctx));

        // ── Add Star ──────────────────────────────────────────────────────
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_star",
            (ctx, _) => HandleSmAddStar(context, ctx));

        // Cancel for add star, with no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_star_cancel",
            (ctx, _) => HandleSmAddStarCancel(context, ctx));

        // The spectral choice arrives in the payload and is forwarded unchanged.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_star_spectral_changed",
            (ctx, payload) => HandleSmAddStarSpectralChanged(context, ctx, payload));

        // The four add-star set keys share HandleSmAddStarSetField. The literal, "orbit" here,
        // names the field, and the payload carries the value.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_star_set_orbit",
            (ctx, payload) => HandleSmAddStarSetField(context, ctx, payload, "orbit"));

        // Literal "bearing". The word also appears as a field literal for the change-position and
        // modify-body handlers, but those are different methods.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_star_set_bearing",
            (ctx, payload) => HandleSmAddStarSetField(context, ctx, payload, "bearing"));

        // Literal "eccentricity" on the same shared add-star handler.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_star_set_eccentricity",
            (ctx, payload) => HandleSmAddStarSetField(context, ctx, payload, "eccentricity"));

        // Literal "ecc_bearing". Field literals are written out by hand, not derived from the
        // command names, so renaming a key leaves the literal as it is.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_star_set_ecc_bearing",
            (ctx, payload) => HandleSmAddStarSetField(context, ctx, payload, "ecc_bearing"));

        // The orbit target is not one of the shared set fields. It has its own handler, and the
        // payload is forwarded.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_star_set_orbit_target",
            (ctx, payload) => HandleSmAddStarSetOrbitTarget(context, ctx, payload));

        // Confirm for add star, with no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_star_confirm",
            (ctx, _) => HandleSmAddStarConfirm(context, ctx));

        // ── Add Body ──────────────────────────────────────────────────────
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_body",
            (ctx, _) => HandleSmAddBody(context, ctx));

        // Cancel for add body, with no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_body_cancel",
            (ctx, _) => HandleSmAddBodyCancel(context, ctx));

        // The body type change forwards the payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_body_type_changed",
            (ctx, payload) => HandleSmAddBodyTypeChanged(context, ctx, payload));

        // Unlike add star, each add-body setter has its own handler instead of a shared one with a
        // field literal.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_body_set_orbit",
            (ctx, payload) => HandleSmAddBodySetOrbit(context, ctx, payload));

        // This moons toggle forwards its payload, unlike the create-system toggle above, which
        // drops it.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_body_toggle_moons",
            (ctx, payload) => HandleSmAddBodyToggleMoons(context, ctx, payload));

        // The moon count arrives in the payload and is passed on with no bounds check here.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_body_set_num_moons",
            (ctx, payload) => HandleSmAddBodySetNumMoons(context, ctx, payload));

        // Confirm for add body, with no payload; the trojan and belt setters registered after it
        // still belong to the same dialog.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_body_confirm",
            (ctx, _) => HandleSmAddBodyConfirm(context, ctx));

        // The trojans toggle forwards its payload, like the moons toggle.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_body_toggle_trojans",
            (ctx, payload) => HandleSmAddBodyToggleTrojans(context, ctx, payload));

        // The trojan count arrives in the payload, unvalidated at this level.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_body_set_num_trojans",
            (ctx, payload) => HandleSmAddBodySetNumTrojans(context, ctx, payload));

        // The comet start value is forwarded in the payload to a dedicated handler.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_body_set_comet_start",
            (ctx, payload) => HandleSmAddBodySetCometStart(context, ctx, payload));

        // The asteroid count arrives in the payload, unvalidated at this level.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_body_set_num_asteroids",
            (ctx, payload) => HandleSmAddBodySetNumAsteroids(context, ctx, payload));

        // The belt width arrives in the payload and is the last add-body setter registered.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_body_set_belt_width",
            (ctx, payload) => HandleSmAddBodySetBeltWidth(context, ctx, payload));

        // ── Add Moons only ───────────────────────────────────────────────
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_moons",
            (ctx, _) => HandleSmAddMoons(context, ctx));

        // Cancel for add moons, with no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_moons_cancel",
            (ctx, _) => HandleSmAddMoonsCancel(context, ctx));

        // The moon type change forwards the payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_moons_type_changed",
            (ctx, payload) => HandleSmAddMoonsTypeChanged(context, ctx, payload));

        // The distance change forwards the payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_moons_dist_changed",
            (ctx, payload) => HandleSmAddMoonsDistChanged(context, ctx, payload));

        // Confirm for add moons, with no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_moons_confirm",
            (ctx, _) => HandleSmAddMoonsConfirm(context, ctx));

        // ── Delete ──────────────────────────────────────────────────────
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_delete_star",
            (ctx, _) => HandleSmDeleteStar(context, ctx));

        // Delete asteroids is a single key with no cancel or confirm key, unlike delete body and
        // delete system below.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_delete_asteroids",
            (ctx, _) => HandleSmDeleteAsteroids(context, ctx));

        // ── Create Swarm / Habitable ─────────────────────────────────────
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_create_swarm",
            (ctx, _) => HandleSmCreateSwarm(context, ctx));

        // Create habitable is a single key with no payload, like create swarm.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_create_habitable",
            (ctx, _) => HandleSmCreateHabitable(context, ctx));

        // ── Modify ──────────────────────────────────────────────────────
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_modify_star",
            (ctx, _) => HandleSmModifyStar(context, ctx));

        // The modify body key discards its payload; its cancel, set, update and gas keys are
        // registered further down.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_modify_body",
            (ctx, _) => HandleSmModifyBody(context, ctx));

        // Add lagrange is a single key with no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_add_lagrange",
            (ctx, _) => HandleSmAddLagrange(context, ctx));

        // Delete body uses four keys: this one, cancel, confirm1 and confirm2. Each is an
        // independent registration, so this method does not require them to arrive in sequence.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_delete_body",
            (ctx, _) => HandleSmDeleteBody(context, ctx));

        // Cancel for delete body, with no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_delete_body_cancel",
            (ctx, _) => HandleSmDeleteBodyCancel(context, ctx));

        // First of the two confirm keys for delete body.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_delete_body_confirm1",
            (ctx, _) => HandleSmDeleteBodyConfirm1(context, ctx));

        // Second confirm key; it calls a different handler from confirm1.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_delete_body_confirm2",
            (ctx, _) => HandleSmDeleteBodyConfirm2(context, ctx));

        // Delete lagrange is a single step with no confirm key.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_delete_lagrange",
            (ctx, _) => HandleSmDeleteLagrange(context, ctx));

        // ── Modify Body ──────────────────────────────────────────────────
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_modify_body_cancel",
            (ctx, _) => HandleSmModifyBodyCancel(context, ctx));

        // Ten set keys share HandleSmModifyBodySetField, each passing its own field literal,
        // "distance" here, and forwarding the payload as the value.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_modify_body_set_distance",
            (ctx, payload) => HandleSmModifyBodySetField(context, ctx, payload, "distance"));

        // Literal "diameter" on the shared modify-body setter.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_modify_body_set_diameter",
            (ctx, payload) => HandleSmModifyBodySetField(context, ctx, payload, "diameter"));

        // Literal "hydro"; the literal is spelled independently of the key suffix.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_modify_body_set_hydro",
            (ctx, payload) => HandleSmModifyBodySetField(context, ctx, payload, "hydro"));

        // Literal "albedo".
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_modify_body_set_albedo",
            (ctx, payload) => HandleSmModifyBodySetField(context, ctx, payload, "albedo"));

        // Literal "density".
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_modify_body_set_density",
            (ctx, payload) => HandleSmModifyBodySetField(context, ctx, payload, "density"));

        // Literal "day_length"; it matches the key suffix here, but nothing requires that.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_modify_body_set_day_length",
            (ctx, payload) => HandleSmModifyBodySetField(context, ctx, payload, "day_length"));

        // Literal "bearing", scoped to this handler and separate from the add-star and
        // change-position bearing fields.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_modify_body_set_bearing",
            (ctx, payload) => HandleSmModifyBodySetField(context, ctx, payload, "bearing"));

        // Literal "radiation".
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_modify_body_set_radiation",
            (ctx, payload) => HandleSmModifyBodySetField(context, ctx, payload, "radiation"));

        // Literal "dust".
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_modify_body_set_dust",
            (ctx, payload) => HandleSmModifyBodySetField(context, ctx, payload, "dust"));

        // Literal "eccentricity", the last of the ten shared field setters.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_modify_body_set_eccentricity",
            (ctx, payload) => HandleSmModifyBodySetField(context, ctx, payload, "eccentricity"));

        // Update is a separate key from the set keys and takes no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_modify_body_update",
            (ctx, _) => HandleSmModifyBodyUpdate(context, ctx));

        // The terrain change forwards the payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_modify_body_terrain_changed",
            (ctx, payload) => HandleSmModifyBodyTerrainChanged(context, ctx, payload));

        // The gas change forwards the payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_modify_body_gas_changed",
            (ctx, payload) => HandleSmModifyBodyGasChanged(context, ctx, payload));

        // sm_modify_body_set_gas discards its payload, unlike gas_changed above it, and is not
        // routed through HandleSmModifyBodySetField despite its set_ prefix.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_modify_body_set_gas",
            (ctx, _) => HandleSmModifyBodySetGas(context, ctx));

        // ── Survey ───────────────────────────────────────────────────────
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_full_grav_survey",
            (ctx, _) => HandleSmFullGravSurvey(context, ctx));

        // The grav survey keys come in a full/no pair with separate handlers and no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_no_grav_survey",
            (ctx, _) => HandleSmNoGravSurvey(context, ctx));

        // The geo survey keys form the same kind of full/no pair.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_full_geo_survey",
            (ctx, _) => HandleSmFullGeoSurvey(context, ctx));

        // The no-geo key takes no payload, like the other three survey keys.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_no_geo_survey",
            (ctx, _) => HandleSmNoGeoSurvey(context, ctx));

        // ── Rename ───────────────────────────────────────────────────────
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_rename_system_open",
            (ctx, _) => HandleSmRenameSystemOpen(context, ctx));

        // Cancel for rename system, with no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_rename_system_cancel",
            (ctx, _) => HandleSmRenameSystemCancel(context, ctx));

        // All four rename dialogs share HandleSmRenameSetInput. The scope literal, "system" here,
        // separates them, and the payload is the input.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_rename_system_set_input",
            (ctx, payload) => HandleSmRenameSetInput(context, ctx, payload, "system"));

        // The system confirm takes no payload, so the text must already have come through the
        // set_input key.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_rename_system_confirm",
            (ctx, _) => HandleSmRenameSystemConfirm(context, ctx));

        // Open for rename body, with no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_rename_body_open",
            (ctx, _) => HandleSmRenameBodyOpen(context, ctx));

        // Cancel for rename body, with no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_rename_body_cancel",
            (ctx, _) => HandleSmRenameBodyCancel(context, ctx));

        // Scope literal "body" on the shared rename input handler.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_rename_body_set_input",
            (ctx, payload) => HandleSmRenameSetInput(context, ctx, payload, "body"));

        // Confirm for rename body, with no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_rename_body_confirm",
            (ctx, _) => HandleSmRenameBodyConfirm(context, ctx));

        // Open for the rename dialog keyed sys_all.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_rename_sys_all_open",
            (ctx, _) => HandleSmRenameSysAllOpen(context, ctx));

        // Cancel for the sys_all dialog, with no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_rename_sys_all_cancel",
            (ctx, _) => HandleSmRenameSysAllCancel(context, ctx));

        // Scope literal "sys_all"; it matches the key segment and is not checked against it.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_rename_sys_all_set_input",
            (ctx, payload) => HandleSmRenameSetInput(context, ctx, payload, "sys_all"));

        // Confirm for sys_all, with no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_rename_sys_all_confirm",
            (ctx, _) => HandleSmRenameSysAllConfirm(context, ctx));

        // Open for the rename dialog keyed body_all.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_rename_body_all_open",
            (ctx, _) => HandleSmRenameBodyAllOpen(context, ctx));

        // Cancel for body_all, with no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_rename_body_all_cancel",
            (ctx, _) => HandleSmRenameBodyAllCancel(context, ctx));

        // Scope literal "body_all", the fourth and last scope on the shared handler.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_rename_body_all_set_input",
            (ctx, payload) => HandleSmRenameSetInput(context, ctx, payload, "body_all"));

        // Confirm for body_all, with no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_rename_body_all_confirm",
            (ctx, _) => HandleSmRenameBodyAllConfirm(context, ctx));

        // ── Ban Body ─────────────────────────────────────────────────────
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_ban_body",
            (ctx, _) => HandleSmBanBody(context, ctx));

        // Cancel for ban body, with no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_ban_body_cancel",
            (ctx, _) => HandleSmBanBodyCancel(context, ctx));

        // Both ban confirm keys call HandleSmBanBodyConfirm. The named bool is the only difference
        // between them, and here it is false.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_ban_body_confirm_no_cascade",
            (ctx, _) => HandleSmBanBodyConfirm(context, ctx, cascade: false));

        // Here cascade is true; the named argument makes the two registrations easy to tell apart.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_ban_body_confirm_cascade",
            (ctx, _) => HandleSmBanBodyConfirm(context, ctx, cascade: true));

        // ── Restrict / Regenerate ────────────────────────────────────────
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_restrict_jp",
            (ctx, _) => HandleSmRestrictJpOpen(context, ctx));

        // The opening key is sm_restrict_jp with no _open suffix, yet it maps to
        // HandleSmRestrictJpOpen.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_restrict_jp_cancel",
            (ctx, _) => HandleSmRestrictJpCancel(context, ctx));

        // Confirm for restrict, with no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_restrict_jp_confirm",
            (ctx, _) => HandleSmRestrictJpConfirm(context, ctx));

        // Regenerate Jump Points
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_regen_jp_open",
            (ctx, _) => HandleSmRegenJpOpen(context, ctx));

        // Cancel for regenerate jump points, with no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_regen_jp_cancel",
            (ctx, _) => HandleSmRegenJpCancel(context, ctx));

        // The count arrives in the payload and is forwarded without a range check here.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_regen_jp_set_count",
            (ctx, payload) => HandleSmRegenJpSetCount(context, ctx, payload));

        // Confirm takes no payload, so the count is not repeated in this message.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_regen_jp_confirm",
            (ctx, _) => HandleSmRegenJpConfirm(context, ctx));

        // Regenerate Minerals
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_regen_min_open",
            (ctx, _) => HandleSmRegenMinOpen(context, ctx));

        // Cancel for regenerate minerals; unlike the jump point dialog, this one has no set key.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_regen_min_cancel",
            (ctx, _) => HandleSmRegenMinCancel(context, ctx));

        // Confirm for regenerate minerals, with no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_regen_min_confirm",
            (ctx, _) => HandleSmRegenMinConfirm(context, ctx));

        // ── Delete System ────────────────────────────────────────────────
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_delete_system_confirm1",
            (ctx, _) => HandleSmDeleteSystemConfirm1(context, ctx));

        // Delete system uses four keys (confirm1, cancel, confirm2 and execute) and has no open
        // key of its own.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_delete_system_cancel",
            (ctx, _) => HandleSmDeleteSystemCancel(context, ctx));

        // The second confirm key calls its own handler, separate from confirm1.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_delete_system_confirm2",
            (ctx, _) => HandleSmDeleteSystemConfirm2(context, ctx));

        // Execute is a fourth key, separate from both confirms; none of the four passes a payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_delete_system_execute",
            (ctx, _) => HandleSmDeleteSystemExecute(context, ctx));

        // ── Create Colony Bar ────────────────────────────────────────────
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_create_colony_bar",
            (ctx, _) => HandleSmCreateColonyBar(context, ctx));

        // ── Display Options ──────────────────────────────────────────────
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_all_system_view",
            (ctx, _) => HandleSmAllSystemView(context, ctx));

        // The normal view key is paired with the all-system view key, each with its own handler.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_normal_view",
            (ctx, _) => HandleSmNormalView(context, ctx));

        // The last registration is a single key with no payload.
        context.CommandDispatcher.Register(
            "core.system_viewer.sm_name_sol_bodies",
            (ctx, _) => HandleSmNameSolBodies(context, ctx));
    }
}

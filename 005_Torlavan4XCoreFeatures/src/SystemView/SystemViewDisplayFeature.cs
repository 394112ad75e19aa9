/*
 * Serves the system view side panel through per-connection UI commands. Each handler registered in
 * OnEnable parses a JSON payload, edits either the display settings on the player entity that
 * FindPlayerEntity picks or the player's persisted display presets, and answers with UI.Patch
 * messages addressed by element id. Display changes pass through ApplyToggle, which maps a field
 * name to one flag, and through BuildDisplayCheckGroupPatches, which renders the whole settings
 * value back into checkbox, master and counter patches. Most toggle handlers then call
 * SyncPresetStateAfterChange so the preset dropdown and save button follow the live flags.
 * Selected body, filters, search text and pending preset name live in static dictionaries keyed by
 * connection id, while the body info, all-bodies and minerals tabs rebuild survey and deposit
 * lookups on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan.Api.Network;
using Torlavan.Api.Server;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.Colony;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Survey;
using Torlavan4X.Core.Features.Survey.Components;

namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// Every member is static, so the connection maps and lookup tables are shared by whatever
/// instances the host creates. OnEnable binds command names to the static handlers, and OnDisable
/// drops the selection, tree filter and search state and resets the two controllers.
/// </summary>
[Feature("torlavan4x.core.system_view_display")]
[FeatureDependency(typeof(CoreFeature))]
[FeatureDependency(typeof(ColonyEstablishmentFeature))]
public sealed class SystemViewDisplayFeature : IFeature
{
    /// <summary>
    /// One overlay group of the display tab. Key is matched case-insensitively against the group
    /// payload of set_display_group. GroupId names the checkbox group whose SelectedValues carry
    /// the checked field names, and SectionId names the section that search shows or hides. Fields
    /// are the settings flags the group controls, and Labels are the only texts the search compares
    /// against.
    /// </summary>
    private sealed record DisplayGroupDef(
        string Key,
        string GroupId,
        string SectionId,
        string[] Fields,
        string[] Labels);
    /// <summary>Per-connection currently-selected body entity id.</summary>
    private static readonly Dictionary<string, EntityId> SelectedBodyByConnection = new();
    /// <summary>Filter text for All Bodies tree per connection.</summary>
    private static readonly Dictionary<string, string> BodyTreeFilterByConnection = new();
    /// <summary>Display settings search/filter text per connection.</summary>
    private static readonly Dictionary<string, string> DisplaySearchByConnection = new();

    /// <summary>
    /// Five groups holding 4, 3, 4, 5 and 12 flags, 28 in all, which is the same set as
    /// DisplayOverlayFields; a flag added to a group but not there is left out of the built-in
    /// presets. BuildDisplayCheckGroupPatches does not read this table, because its SelectedValues
    /// lists are written out per group by hand.
    /// </summary>
    private static readonly DisplayGroupDef[] DisplayGroups =
    {
        new("contacts", "sv_display_contacts_group", "sv_display_section_contacts",
            new[] { nameof(MapDisplaySettingsComponent.ShowActiveSensors),
                     nameof(MapDisplaySettingsComponent.ShowSensorRangeLabels),
                     nameof(MapDisplaySettingsComponent.ShowContactMarkers),
                     nameof(MapDisplaySettingsComponent.ShowStaleContacts) },
            new[] { "Active Sensors", "Sensor Range Labels", "Contact Markers", "Show Stale Contacts" }),
        new("combat", "sv_display_combat_group", "sv_display_section_combat",
            new[] { nameof(MapDisplaySettingsComponent.ShowFireControlRange),
                     nameof(MapDisplaySettingsComponent.ShowWeaponRanges),
                     nameof(MapDisplaySettingsComponent.ShowWeaponRangeLabels) },
            new[] { "Fire Control Range", "Weapon Ranges", "Weapon Range Labels" }),
        new("fleet", "sv_display_fleet_group", "sv_display_section_fleet",
            new[] { nameof(MapDisplaySettingsComponent.ShowMovementTail),
                     nameof(MapDisplaySettingsComponent.ShowFleetHeading),
                     nameof(MapDisplaySettingsComponent.ShowFleetOrders),
                     nameof(MapDisplaySettingsComponent.ShowWaypoints) },
            new[] { "Movement Trail", "Fleet Heading", "Fleet Orders", "Waypoints" }),
        new("survey", "sv_display_survey_group", "sv_display_section_survey",
            new[] { nameof(MapDisplaySettingsComponent.ShowGeoPoints),
                     nameof(MapDisplaySettingsComponent.ShowSurveyLocations),
                     nameof(MapDisplaySettingsComponent.ShowSurveyedBodies),
                     nameof(MapDisplaySettingsComponent.ShowCoordinates),
                     nameof(MapDisplaySettingsComponent.ShowMineralConc) },
            new[] { "Survey Points", "Survey Locations", "Surveyed Bodies", "Coordinates", "Mineral Concentrations" }),
        new("sensors", "sv_display_sensor_group", "sv_display_section_sensors",
            new[] { nameof(MapDisplaySettingsComponent.ShowPassiveThermal10),
                     nameof(MapDisplaySettingsComponent.ShowPassiveThermal100),
                     nameof(MapDisplaySettingsComponent.ShowPassiveThermal1000),
                     nameof(MapDisplaySettingsComponent.ShowPassiveThermal10000),
                     nameof(MapDisplaySettingsComponent.ShowPassiveEM10),
                     nameof(MapDisplaySettingsComponent.ShowPassiveEM100),
                     nameof(MapDisplaySettingsComponent.ShowPassiveEM1000),
                     nameof(MapDisplaySettingsComponent.ShowPassiveEM10000),
                     nameof(MapDisplaySettingsComponent.ShowPassiveELINT10),
                     nameof(MapDisplaySettingsComponent.ShowPassiveELINT100),
                     nameof(MapDisplaySettingsComponent.ShowPassiveELINT1000),
                     nameof(MapDisplaySettingsComponent.ShowPassiveELINT10000) },
            new[] { "Thermal 10", "Thermal 100", "Thermal 1,000", "Thermal 10,000", "EM 10", "EM 100", "EM 1,000", "EM 10,000", "ELINT 10", "ELINT 100", "ELINT 1,000", "ELINT 10,000" })
    };
    /// <summary>
    /// Flags rewritten by a built-in preset. Each one is set on when the chosen preset lists it and
    /// off otherwise, while body-type and map-element flags keep their values.
    /// </summary>
    private static readonly string[] DisplayOverlayFields =
    {
        nameof(MapDisplaySettingsComponent.ShowActiveSensors),
        nameof(MapDisplaySettingsComponent.ShowSensorRangeLabels),
        nameof(MapDisplaySettingsComponent.ShowContactMarkers),
        nameof(MapDisplaySettingsComponent.ShowStaleContacts),
        nameof(MapDisplaySettingsComponent.ShowFireControlRange),
        nameof(MapDisplaySettingsComponent.ShowWeaponRanges),
        nameof(MapDisplaySettingsComponent.ShowWeaponRangeLabels),
        nameof(MapDisplaySettingsComponent.ShowMovementTail),
        nameof(MapDisplaySettingsComponent.ShowGeoPoints),
        nameof(MapDisplaySettingsComponent.ShowSurveyLocations),
        nameof(MapDisplaySettingsComponent.ShowSurveyedBodies),
        nameof(MapDisplaySettingsComponent.ShowFleetHeading),
        nameof(MapDisplaySettingsComponent.ShowFleetOrders),
        nameof(MapDisplaySettingsComponent.ShowCoordinates),
        nameof(MapDisplaySettingsComponent.ShowMineralConc),
        nameof(MapDisplaySettingsComponent.ShowWaypoints),
        nameof(MapDisplaySettingsComponent.ShowPassiveThermal10),
        nameof(MapDisplaySettingsComponent.ShowPassiveThermal100),
        nameof(MapDisplaySettingsComponent.ShowPassiveThermal1000),
        nameof(MapDisplaySettingsComponent.ShowPassiveThermal10000),
        nameof(MapDisplaySettingsComponent.ShowPassiveEM10),
        nameof(MapDisplaySettingsComponent.ShowPassiveEM100),
        nameof(MapDisplaySettingsComponent.ShowPassiveEM1000),
        nameof(MapDisplaySettingsComponent.ShowPassiveEM10000),
        nameof(MapDisplaySettingsComponent.ShowPassiveELINT10),
        nameof(MapDisplaySettingsComponent.ShowPassiveELINT100),
        nameof(MapDisplaySettingsComponent.ShowPassiveELINT1000),
        nameof(MapDisplaySettingsComponent.ShowPassiveELINT10000)
    };
    /// <summary>
    /// Flags driven by one body-type master checkbox, looked up case-insensitively by the type
    /// payload of set_body_type. Star has no visibility flag, so its master covers only orbit and
    /// name: two fields, against three for every other type.
    /// </summary>
    private static readonly Dictionary<string, string[]> BodyTypeFields = new(StringComparer.OrdinalIgnoreCase)
    {
        ["star"] = new[] { nameof(MapDisplaySettingsComponent.ShowStarOrbits), nameof(MapDisplaySettingsComponent.ShowStarNames) },
        ["planet"] = new[] { nameof(MapDisplaySettingsComponent.ShowPlanets), nameof(MapDisplaySettingsComponent.ShowPlanetOrbits), nameof(MapDisplaySettingsComponent.ShowPlanetNames) },
        ["dwarf"] = new[] { nameof(MapDisplaySettingsComponent.ShowDwarfPlanets), nameof(MapDisplaySettingsComponent.ShowDwarfOrbits), nameof(MapDisplaySettingsComponent.ShowDwarfNames) },
        ["moon"] = new[] { nameof(MapDisplaySettingsComponent.ShowMoons), nameof(MapDisplaySettingsComponent.ShowMoonOrbits), nameof(MapDisplaySettingsComponent.ShowMoonNames) },
        ["asteroid"] = new[] { nameof(MapDisplaySettingsComponent.ShowAsteroids), nameof(MapDisplaySettingsComponent.ShowAsteroidOrbits), nameof(MapDisplaySettingsComponent.ShowAsteroidNames) },
        ["comet"] = new[] { nameof(MapDisplaySettingsComponent.ShowComets), nameof(MapDisplaySettingsComponent.ShowCometOrbits), nameof(MapDisplaySettingsComponent.ShowCometNames) }
    };
    /// <summary>
    /// Master checkbox id for each body type. Each entry shares its array with BodyTypeFields, so
    /// the two stay in step. The Label text is discarded when BuildDisplayCheckGroupPatches
    /// deconstructs the tuple.
    /// </summary>
    private static readonly (string MasterBtn, string Label, string[] Fields)[] BodyTypeMasters =
    {
        ("sv_display_master_star", "Star", BodyTypeFields["star"]),
        ("sv_display_master_planet", "Planets", BodyTypeFields["planet"]),
        ("sv_display_master_dwarf", "Dwarf Planets", BodyTypeFields["dwarf"]),
        ("sv_display_master_moon", "Moons", BodyTypeFields["moon"]),
        ("sv_display_master_asteroid", "Asteroids", BodyTypeFields["asteroid"]),
        ("sv_display_master_comet", "Comets", BodyTypeFields["comet"])
    };
    /// <summary>
    /// The 22 individual checkbox ids and the flag each one shows: 17 body-type cells and 5
    /// map-element rows. Their IsChecked comes from the union of the map-element, orbit and label
    /// lists in BuildDisplayCheckGroupPatches. A flag added here must also be collected into one of
    /// those lists, or its box always renders unchecked.
    /// </summary>
    private static readonly (string BtnId, string Field)[] DisplayCheckboxes =
    {
        // Body types
        ("sv_display_chk_star_orbit", nameof(MapDisplaySettingsComponent.ShowStarOrbits)),
        ("sv_display_chk_star_name", nameof(MapDisplaySettingsComponent.ShowStarNames)),
        ("sv_display_chk_planet_vis", nameof(MapDisplaySettingsComponent.ShowPlanets)),
        ("sv_display_chk_planet_orbit", nameof(MapDisplaySettingsComponent.ShowPlanetOrbits)),
        ("sv_display_chk_planet_name", nameof(MapDisplaySettingsComponent.ShowPlanetNames)),
        ("sv_display_chk_dwarf_vis", nameof(MapDisplaySettingsComponent.ShowDwarfPlanets)),
        ("sv_display_chk_dwarf_orbit", nameof(MapDisplaySettingsComponent.ShowDwarfOrbits)),
        ("sv_display_chk_dwarf_name", nameof(MapDisplaySettingsComponent.ShowDwarfNames)),
        ("sv_display_chk_moon_vis", nameof(MapDisplaySettingsComponent.ShowMoons)),
        ("sv_display_chk_moon_orbit", nameof(MapDisplaySettingsComponent.ShowMoonOrbits)),
        ("sv_display_chk_moon_name", nameof(MapDisplaySettingsComponent.ShowMoonNames)),
        ("sv_display_chk_asteroid_vis", nameof(MapDisplaySettingsComponent.ShowAsteroids)),
        ("sv_display_chk_asteroid_orbit", nameof(MapDisplaySettingsComponent.ShowAsteroidOrbits)),
        ("sv_display_chk_asteroid_name", nameof(MapDisplaySettingsComponent.ShowAsteroidNames)),
        ("sv_display_chk_comet_vis", nameof(MapDisplaySettingsComponent.ShowComets)),
        ("sv_display_chk_comet_orbit", nameof(MapDisplaySettingsComponent.ShowCometOrbits)),
        ("sv_display_chk_comet_name", nameof(MapDisplaySettingsComponent.ShowCometNames)),
        // Map elements
        ("sv_display_chk_colonies", nameof(MapDisplaySettingsComponent.ShowColonies)),
        ("sv_display_chk_jumppoints", nameof(MapDisplaySettingsComponent.ShowJumpPoints)),
        ("sv_display_chk_fleets", nameof(MapDisplaySettingsComponent.ShowFleets)),
        ("sv_display_chk_packets", nameof(MapDisplaySettingsComponent.ShowMassDriverPackets)),
        ("sv_display_chk_selectedorbit", nameof(MapDisplaySettingsComponent.ShowSelectedOrbit))
    };
    /// <summary>
    /// Search texts for the two matrix sections, used only by BuildDisplaySearchPatches. A section
    /// is shown when any of these labels contains the filter, so the column headings Visibility,
    /// Orbit and Label match as well.
    /// </summary>
    private static readonly (string SectionId, string[] Labels)[] MatrixSections =
    {
        ("sv_display_section_bodytypes",
            new[]
            {
                "Star", "Planets", "Dwarf Planets", "Moons",
                "Asteroids", "Comets", "Visibility", "Orbit", "Label"
            }),
        ("sv_display_section_mapelements",
            new[]
            {
                "Map Elements", "Colonies", "Jump Points", "Fleets",
                "Mineral Packets", "Selected Body Orbit"
            })
    };
    /// <summary>
    /// Built-in presets applied by apply_display_preset, with case-insensitive keys. Each set lists
    /// the overlay flags left on, and every other field of DisplayOverlayFields is turned off, so
    /// minimal, whose set is empty, clears all 28 overlays. Navigation equals the fleet group and
    /// survey equals the survey group, while combat spans the contacts and combat groups.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> DisplayPresets = new(StringComparer.OrdinalIgnoreCase)
    {
        ["survey"] = new HashSet<string>
        {
            nameof(MapDisplaySettingsComponent.ShowGeoPoints),
            nameof(MapDisplaySettingsComponent.ShowSurveyLocations),
            nameof(MapDisplaySettingsComponent.ShowSurveyedBodies),
            nameof(MapDisplaySettingsComponent.ShowCoordinates),
            nameof(MapDisplaySettingsComponent.ShowMineralConc)
        },
        ["combat"] = new HashSet<string>
        {
            nameof(MapDisplaySettingsComponent.ShowActiveSensors),
            nameof(MapDisplaySettingsComponent.ShowSensorRangeLabels),
            nameof(MapDisplaySettingsComponent.ShowContactMarkers),
            nameof(MapDisplaySettingsComponent.ShowStaleContacts),
            nameof(MapDisplaySettingsComponent.ShowFireControlRange),
            nameof(MapDisplaySettingsComponent.ShowWeaponRanges),
            nameof(MapDisplaySettingsComponent.ShowWeaponRangeLabels)
        },
        ["navigation"] = new HashSet<string>
        {
            nameof(MapDisplaySettingsComponent.ShowMovementTail),
            nameof(MapDisplaySettingsComponent.ShowFleetHeading),
            nameof(MapDisplaySettingsComponent.ShowFleetOrders),
            nameof(MapDisplaySettingsComponent.ShowWaypoints)
        },
        ["minimal"] = new HashSet<string>()
    };
    /// <summary>
    /// Denominator of the active-layer counter. It equals the number of flags
    /// BuildDisplayCheckGroupPatches can count: 9 map-element and visibility flags, 7 orbit, 6
    /// label, 4 contact, 3 combat, 4 fleet, 5 survey and 12 sensor flags add up to 50.
    /// </summary>
    private const int TotalDisplayLayers = 50;

    // ── Display preset persistence ───────────────────────────────
    private const string DisplayPresetSelectId = "sv_display_user_preset_select";
    /// <summary>
    /// Element ids of the preset controls. SendDisplayPresetState and the delete handlers patch
    /// these ids, so they must match the ids the client renders.
    /// </summary>
    private const string DisplayPresetNameInputId = "sv_display_preset_name";
    private const string DisplayPresetSaveBtnId = "sv_display_preset_save_btn";
    private const string DisplayPresetDeleteBtnId = "sv_display_preset_delete_btn";
    private const string DisplayPresetSectionId = "sv_display_presets_section";
    /// <summary>
    /// The delete confirmation modal is shown by confirm_delete_display_preset and hidden again by
    /// both cancel_delete_display_preset and a successful delete.
    /// </summary>
    private const string DisplayPresetDeleteModalId = "sv_display_delete_preset_modal";
    private const string DisplayPresetDeleteMessageId = "sv_display_delete_preset_message";

    /// <summary>Per-connection pending preset name for create/rename.</summary>
    private static readonly Dictionary<string, string> DisplayPresetNameByConnection = new();

    /// <summary>
    /// Every public instance field of the settings type, read once by reflection. Snapshots and
    /// dirty checks walk this array and cast each value to bool, so every such field must be a
    /// bool; properties are not included. GetFields promises no order, but both users key their
    /// results by field name, so order does not matter.
    /// </summary>
    private static readonly System.Reflection.FieldInfo[] MapDisplayBoolFields =
        typeof(MapDisplaySettingsComponent)
            .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

    /// <summary>
    /// Each lambda captures the feature context so the static handlers can reach the world,
    /// registry and network. Tab and body selection use the shorter system_view prefix, and that is
    /// the command the tree nodes built in PopulateAllBodiesTab and PopulateMineralsTab send back.
    /// </summary>
    public void OnEnable(IFeatureContext context)
    {
        context.CommandDispatcher.Register("core.system_view.toggle_display_setting", (ctx, payload) =>
            HandleToggleDisplaySetting(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.reset_display_defaults", (ctx, _) =>
            HandleResetDisplayDefaults(context, ctx));
        context.CommandDispatcher.Register("core.system_view.set_display_group", (ctx, payload) =>
            HandleSetDisplayGroup(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.set_display_search", (ctx, payload) =>
            HandleSetDisplaySearch(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.apply_display_preset", (ctx, payload) =>
            HandleApplyDisplayPreset(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.save_display_preset", (ctx, payload) =>
            HandleSaveDisplayPreset(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.load_display_preset", (ctx, payload) =>
            HandleLoadDisplayPreset(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.delete_display_preset", (ctx, payload) =>
            HandleDeleteDisplayPreset(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.set_display_preset_name", (ctx, payload) =>
            HandleSetDisplayPresetName(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.toggle_display_presets_panel", (ctx, _) =>
            HandleToggleDisplayPresetsPanel(context, ctx));
        context.CommandDispatcher.Register("core.system_view.confirm_delete_display_preset", (ctx, payload) =>
            HandleConfirmDeleteDisplayPreset(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.cancel_delete_display_preset", (ctx, _) =>
            HandleCancelDeleteDisplayPreset(context, ctx));
        context.CommandDispatcher.Register("core.system_view.set_body_type", (ctx, payload) =>
            HandleSetBodyType(context, ctx, payload));
        context.CommandDispatcher.Register("system_view.select_tab", (ctx, payload) =>
            HandleSelectTab(context, ctx, payload));
        context.CommandDispatcher.Register("system_view.select_body", (ctx, payload) =>
            HandleSelectBody(context, ctx, payload));
        context.CommandDispatcher.Register("system_view.select_body_from_tree", (ctx, payload) =>
            HandleSelectBodyFromTree(context, ctx, payload));
        context.CommandDispatcher.Register("core.system_view.set_body_tree_filter", (ctx, payload) =>
            HandleSetBodyTreeFilter(context, ctx, payload));
        // The sensor contacts and naval organization controllers register their own commands here
        // and are reset in OnDisable; PopulateTabContent hands tabs 2 and 4 to them.
        SystemViewSensorContactsController.RegisterCommands(context);
        NavalOrganizationController.RegisterCommands(context);
    }

    /// <summary>
    /// Clears the selected body, body tree filter and display search text for every connection,
    /// then resets both controllers.
    /// </summary>
    public void OnDisable()
    {
        SelectedBodyByConnection.Clear();
        BodyTreeFilterByConnection.Clear();
        DisplaySearchByConnection.Clear();
        SystemViewSensorContactsController.Reset();
        NavalOrganizationController.Reset();
    }

    /// <summary>
    /// Forgets one connection's All Bodies filter; removing a connection that has no entry does
    /// nothing.
    /// </summary>
    internal static void ResetBodiesTreeFilter(string connectionId)
    {
        BodyTreeFilterByConnection.Remove(connectionId);
    }

    /// <summary>
    /// Returns EntityId.Invalid when the connection has not selected a body or its entry was
    /// removed by ClearBodyInfo or OnDisable; PopulateBodyInfoTab treats Invalid as the empty
    /// state.
    /// </summary>
    internal static EntityId GetSelectedBody(string connectionId)
    {
        return SelectedBodyByConnection.TryGetValue(connectionId, out var id) ? id : EntityId.Invalid;
    }

    // ── Command handlers ──────────────────────────────────────────────────────

    private static void HandleToggleDisplaySetting(IFeatureContext context, CommandContext ctx, object? payload)
    {
        // Handles one checkbox click. A payload that is not a JSON object is ignored, and a
        // missing or non-string changedValue stops the handler before the player entity is
        // touched.
        if (payload is not JsonElement el || el.ValueKind != JsonValueKind.Object)
            return;

        // changedValue names the settings field of the checkbox that was clicked
        string? fieldName = null;
        if (el.TryGetProperty("changedValue", out var cvEl) && cvEl.ValueKind == JsonValueKind.String)
            fieldName = cvEl.GetString();

        // isChecked reflects the checkbox's current state after the browser toggle
        bool value = UiPayloadParser.TryParseCheckboxIsChecked(payload) ?? false;

        // A missing isChecked parses as false, so a click whose state cannot be read turns the
        // flag off rather than on.
        if (string.IsNullOrEmpty(fieldName)) return;

        var playerEntity = FindPlayerEntity(context);
        if (playerEntity is null) return;

        // A player without settings starts from Default so that the Get below has a component, and
        // the toggle then edits that default.
        if (!playerEntity.Has<MapDisplaySettingsComponent>())
            playerEntity.Set(MapDisplaySettingsComponent.Default());

        ref var settings = ref playerEntity.Get<MapDisplaySettingsComponent>();
        // ApplyToggle matches the name exactly and with case; for an unknown name it returns
        // false, and then nothing is stored, patched or synced.
        if (!ApplyToggle(ref settings, fieldName, value)) return;

        // The edited value is written back with Set before patching, so the rebuilt patches and
        // SyncPresetStateAfterChange, which reads the entity again, both see the new flag.
        playerEntity.Set(settings);

        // The whole display state is sent again, not just the changed box, so master checkboxes,
        // indeterminate marks and the layer counter follow the change. Example: turning off
        // ShowPlanetNames while planet visibility and orbits are on leaves the planet master
        // unchecked and indeterminate at 2 of 3.
        var patches = BuildDisplayCheckGroupPatches(settings);
        context.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { Patches = patches });
        SyncPresetStateAfterChange(context, ctx);
    }

    /// <summary>
    /// Replaces the player's settings with Default as a whole, which includes flags that have no
    /// control in this tab, such as ShowWrecks. The patches are built from a fresh Default rather
    /// than from the entity, and both carry the same flags.
    /// </summary>
    private static void HandleResetDisplayDefaults(IFeatureContext context, CommandContext ctx)
    {
        var playerEntity = FindPlayerEntity(context);
        if (playerEntity is null) return;

        playerEntity.Set(MapDisplaySettingsComponent.Default());

        var patches = BuildDisplaySettingsPatches();
        context.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { Patches = patches });
        SyncPresetStateAfterChange(context, ctx);
    }

    /// <summary>
    /// Sets every flag of one overlay group from a group key and an action, and both must be
    /// strings. An unknown group key is ignored. Example: group Sensors with action ALL turns on
    /// the 12 sensor flags, while action none, or any text other than all, turns them off.
    /// </summary>
    private static void HandleSetDisplayGroup(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (payload is not JsonElement el || el.ValueKind != JsonValueKind.Object) return;
        if (!el.TryGetProperty("group", out var groupEl) || groupEl.ValueKind != JsonValueKind.String) return;
        if (!el.TryGetProperty("action", out var actionEl) || actionEl.ValueKind != JsonValueKind.String) return;

        var group = ResolveDisplayGroupFields(groupEl.GetString());
        if (group is null) return;

        var value = string.Equals(actionEl.GetString(), "all", StringComparison.OrdinalIgnoreCase);

        var playerEntity = FindPlayerEntity(context);
        if (playerEntity is null) return;

        if (!playerEntity.Has<MapDisplaySettingsComponent>())
            playerEntity.Set(MapDisplaySettingsComponent.Default());

        ref var settings = ref playerEntity.Get<MapDisplaySettingsComponent>();
        foreach (var field in group)
        {
            // The ApplyToggle result is not checked here because every field of every group is one
            // of the names ApplyToggle knows.
            ApplyToggle(ref settings, field, value);
        }
        playerEntity.Set(settings);

        var patches = BuildDisplayCheckGroupPatches(settings);
        context.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { Patches = patches });
        SyncPresetStateAfterChange(context, ctx);
    }

    /// <summary>
    /// Searches the five groups in order with a case-insensitive key match. A null or unknown group
    /// yields null, and the caller then does nothing.
    /// </summary>
    private static string[]? ResolveDisplayGroupFields(string? group)
    {
        var match = Array.Find(DisplayGroups, g =>
            string.Equals(g.Key, group, StringComparison.OrdinalIgnoreCase));
        return match?.Fields;
    }

    // ── Display settings search/filter ─────────────────────────────────────

    private static string GetDisplaySearch(string connectionId)
    {
        // Returns the empty string when the connection has never searched, which
        // BuildDisplaySearchPatches treats as no filter.
        return DisplaySearchByConnection.TryGetValue(connectionId, out var q) ? q : "";
    }

    /// <summary>
    /// Stores the search text before patching so that reopening the display tab restores it through
    /// PopulateDisplayTab. The stored text is not trimmed; only the visibility decision treats
    /// whitespace as empty. setInputValue stays false, so the input the player is typing into is
    /// not rewritten.
    /// </summary>
    private static void HandleSetDisplaySearch(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var filter = ExtractInputValue(payload) ?? "";
        DisplaySearchByConnection[ctx.ConnectionId] = filter;

        var patches = BuildDisplaySearchPatches(filter);
        context.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { Patches = patches });
    }

    /// <summary>
    /// For each of the five group sections and the two matrix sections this emits a FilterText
    /// patch and an IsVisible patch, and groups also get FilterText on their checkbox group. A
    /// section stays visible when the filter is blank or whitespace; otherwise it is visible only
    /// when one of its labels contains the filter, ignoring case. Example: filter orbit shows Body
    /// Types (Orbit) and Map Elements (Selected Body Orbit) and hides all five overlay groups.
    /// </summary>
    private static object[] BuildDisplaySearchPatches(string filter, bool setInputValue = false)
    {
        var patches = new List<object>();
        bool hasFilter = !string.IsNullOrWhiteSpace(filter);

        // Set only when the tab is seeded, so a restored filter also appears in the search input.
        if (setInputValue)
            patches.Add(new { Id = "sv_display_search", Property = "Value", Value = filter });

        // Group-level rows (Contacts, Combat, Fleet, Survey, Sensors)
        foreach (var g in DisplayGroups)
        {
            // Always share the filter text so each row can highlight matches locally.
            patches.Add(new { Id = g.GroupId, Property = "FilterText", Value = filter });
            patches.Add(new { Id = g.SectionId, Property = "FilterText", Value = filter });
            if (!hasFilter)
            {
                patches.Add(new { Id = g.SectionId, Property = "IsVisible", Value = true });
                continue;
            }

            // This is a plain substring test that stops at the first hit. The labels carry
            // thousands separators, so filter 1000 hides Sensors while 1,000 shows it through the
            // Thermal, EM and ELINT 1,000 rows.
            bool match = false;
            foreach (var lbl in g.Labels)
            {
                if (lbl.Contains(filter, StringComparison.OrdinalIgnoreCase))
                { match = true; break; }
            }
            patches.Add(new { Id = g.SectionId, Property = "IsVisible", Value = match });
        }

        // Section headings + row labels in body type / map matrix
        foreach (var (sectionId, labels) in MatrixSections)
        {
            patches.Add(new { Id = sectionId, Property = "FilterText", Value = filter });
            if (!hasFilter)
            {
                patches.Add(new { Id = sectionId, Property = "IsVisible", Value = true });
                continue;
            }

            bool match = false;
            foreach (var lbl in labels)
            {
                if (lbl.Contains(filter, StringComparison.OrdinalIgnoreCase))
                { match = true; break; }
            }
            patches.Add(new { Id = sectionId, Property = "IsVisible", Value = match });
        }

        return patches.ToArray();
    }

    /// <summary>
    /// Applies a built-in preset named in the preset property, and an unknown name is ignored
    /// before any state changes. Example: navigation turns on trail, heading, orders and waypoints
    /// and turns off the other 24 overlay flags, leaving planets, orbits and names as they were.
    /// </summary>
    private static void HandleApplyDisplayPreset(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (payload is not JsonElement el || el.ValueKind != JsonValueKind.Object) return;
        if (!el.TryGetProperty("preset", out var presetEl) || presetEl.ValueKind != JsonValueKind.String) return;
        var presetName = presetEl.GetString() ?? "";
        if (!DisplayPresets.TryGetValue(presetName, out var keepOn)) return;

        var playerEntity = FindPlayerEntity(context);
        if (playerEntity is null) return;

        if (!playerEntity.Has<MapDisplaySettingsComponent>())
            playerEntity.Set(MapDisplaySettingsComponent.Default());

        ref var settings = ref playerEntity.Get<MapDisplaySettingsComponent>();
        // Every overlay flag is written, not only those in the set, which is what lets an empty
        // set work as all-off.
        foreach (var field in DisplayOverlayFields)
        {
            ApplyToggle(ref settings, field, keepOn.Contains(field));
        }

        playerEntity.Set(settings);

        var patches = BuildDisplayCheckGroupPatches(settings);
        context.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { Patches = patches });
        // Applying a built-in preset leaves the active saved preset unchanged; the sync only
        // refreshes that preset's dirty marker and the save button.
        SyncPresetStateAfterChange(context, ctx);
    }

    /// <summary>
    /// The preset name typed on this connection, or empty when nothing was typed; a stored null
    /// also reads as empty.
    /// </summary>
    private static string GetDisplayPresetName(string connectionId)
    {
        return DisplayPresetNameByConnection.TryGetValue(connectionId, out var n) ? n ?? "" : "";
    }

    /// <summary>
    /// Snapshot of every public field by name, for saving in a preset. The settings are converted
    /// to object once so that each FieldInfo.GetValue reads the same object, and the bool cast
    /// throws if a public field of another type exists.
    /// </summary>
    private static Dictionary<string, bool> CaptureDisplaySettings(in MapDisplaySettingsComponent settings)
    {
        var snapshot = new Dictionary<string, bool>(MapDisplayBoolFields.Length);
        var obj = (object)settings;
        foreach (var f in MapDisplayBoolFields)
        {
            snapshot[f.Name] = (bool)f.GetValue(obj)!;
        }
        return snapshot;
    }

    /// <summary>
    /// Rebuilds settings from a saved snapshot on top of Default. Names missing from the snapshot
    /// keep their default value, and names ApplyToggle does not know are ignored. Example: a
    /// snapshot without ShowWrecks loads with ShowWrecks at its default.
    /// </summary>
    private static MapDisplaySettingsComponent ApplyDisplaySnapshot(IReadOnlyDictionary<string, bool> snapshot)
    {
        var settings = MapDisplaySettingsComponent.Default();
        foreach (var kvp in snapshot)
        {
            ApplyToggle(ref settings, kvp.Key, kvp.Value);
        }
        return settings;
    }

    /// <summary>
    /// Waits synchronously on the asynchronous profile load. Returns null when the command has no
    /// player id, no IPlayerPersistence service is registered, or the load throws. Every preset
    /// handler stops on null, so without persistence the preset controls do nothing.
    /// </summary>
    private static PlayerProfile? GetPlayerProfile(CommandContext ctx)
    {
        if (string.IsNullOrWhiteSpace(ctx.PlayerId)) return null;
        var persistence = ctx.Services.GetService(typeof(IPlayerPersistence)) as IPlayerPersistence;
        if (persistence is null) return null;
        try
        {
            return persistence.GetProfile<PlayerProfile>(ctx.PlayerId).GetAwaiter().GetResult();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Stamps UpdatedAt in UTC and writes the profile synchronously. A missing player id or service
    /// skips the write, and a failed write is swallowed, so the patches sent afterward still
    /// describe the edited profile even when nothing was stored.
    /// </summary>
    private static void SavePlayerProfile(CommandContext ctx, PlayerProfile profile)
    {
        if (string.IsNullOrWhiteSpace(ctx.PlayerId)) return;
        var persistence = ctx.Services.GetService(typeof(IPlayerPersistence)) as IPlayerPersistence;
        if (persistence is null) return;
        profile.UpdatedAt = DateTime.UtcNow;
        try
        {
            persistence.SaveProfile(ctx.PlayerId, profile).GetAwaiter().GetResult();
        }
        catch
        {
            // Non-fatal; UI will still reflect in-memory state until next login.
        }
    }

    /// <summary>
    /// Accepts a bare JSON string, or an object with a string value or Value property, checked in
    /// that order; anything else, including a non-JSON payload, yields null. The load handler
    /// treats null as choosing (none), and the name handler stores it as empty.
    /// </summary>
    private static string? ExtractPresetField(object? payload)
    {
        if (payload is JsonElement el)
        {
            if (el.ValueKind == JsonValueKind.String) return el.GetString();
            if (el.ValueKind == JsonValueKind.Object)
            {
                if (el.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.String)
                    return v.GetString();
                if (el.TryGetProperty("Value", out var vc) && vc.ValueKind == JsonValueKind.String)
                    return vc.GetString();
            }
        }
        return null;
    }

    /// <summary>
    /// Renders the preset dropdown and the save and delete buttons from the profile and the live
    /// settings. The dropdown always starts with a (none) option whose value is empty, followed by
    /// the saved presets in list order. The name input and the section's expanded state are patched
    /// only on request, so routine refreshes leave the typed text and the open section alone.
    /// </summary>
    private static void SendDisplayPresetState(
        INetworkService network,
        string connectionId,
        PlayerProfile profile,
        MapDisplaySettingsComponent currentSettings,
        bool syncInputValue = false,
        bool syncExpandedState = false)
    {
        var presets = profile.DisplayPresets;
        // An ActivePresetId that matches no saved item is treated as having no active preset.
        var active = !string.IsNullOrEmpty(presets.ActivePresetId)
            ? presets.Items.FirstOrDefault(p => p.Id == presets.ActivePresetId)
            : null;
        bool hasActive = active is not null;
        // Dirtiness is computed only for an active preset. IsPresetDirty reports false for an
        // empty snapshot, so such a preset never shows the marker and never enables Update.
        bool dirty = hasActive && IsPresetDirty(active!, currentSettings);

        var options = new List<object> { new { Text = "(none)", Value = "" } };
        foreach (var preset in presets.Items)
        {
            var label = preset.Name;
            // Mark the active preset with a trailing marker only when the live
            // display settings diverge from the stored snapshot.
            if (dirty && preset.Id == presets.ActivePresetId) label += " •";
            options.Add(new { Text = label, Value = preset.Id });
        }

        // The input always drives creation/rename. Button morphs based on context:
        //   Create — no active preset. Enabled iff the input is non-whitespace.
        //   Rename — input is non-whitespace and differs (case-sensitive) from the active preset.
        //   Update — active preset exists, input is empty or equals the active name, and live
        //            settings diverge from the snapshot. Re-saves in place without touching the name.
        //   Update (disabled) — active preset, input is empty/unchanged, settings unchanged.
        var pendingName = (GetDisplayPresetName(connectionId) ?? "").Trim();
        string saveLabel;
        bool saveEnabled;
        // Example with active preset Combat: a typed combat differs under ordinal comparison, so
        // the button reads Rename and is enabled, while a typed Combat or an empty input falls
        // through to Update, which is enabled only when dirty. The pending name is trimmed, so
        // trailing spaces alone do not trigger Rename.
        if (hasActive && !string.IsNullOrEmpty(pendingName) &&
            !string.Equals(pendingName, active!.Name, StringComparison.Ordinal))
        {
            saveLabel = "Rename";
            saveEnabled = true;
        }
        else if (hasActive)
        {
            saveLabel = "Update";
            saveEnabled = dirty;
        }
        else
        {
            saveLabel = "Create";
            saveEnabled = !string.IsNullOrEmpty(pendingName);
        }

        var patches = new List<object>
        {
            new { Id = DisplayPresetSelectId, Property = "Options", Value = options },
            new { Id = DisplayPresetSelectId, Property = "Value", Value = presets.ActivePresetId ?? "" },
            new { Id = DisplayPresetSaveBtnId, Property = "Text", Value = saveLabel },
            new { Id = DisplayPresetSaveBtnId, Property = "IsEnabled", Value = saveEnabled },
            new { Id = DisplayPresetDeleteBtnId, Property = "IsEnabled", Value = hasActive }
        };

        if (syncInputValue)
        {
            // With an active preset the input shows that preset's name; otherwise it shows the
            // untrimmed pending name stored for the connection.
            var inputValue = hasActive ? active!.Name : GetDisplayPresetName(connectionId);
            patches.Add(new { Id = DisplayPresetNameInputId, Property = "Value", Value = inputValue });
        }

        if (syncExpandedState)
        {
            patches.Add(new { Id = DisplayPresetSectionId, Property = "IsExpanded", Value = profile.DisplayPresets.Expanded });
        }

        network.SendToConnection(connectionId, "UI.Patch", new { Patches = patches.ToArray() });
    }

    /// <summary>
    /// Compares every public field of the live settings with the snapshot by name. A field absent
    /// from the snapshot counts as a difference, while a null or empty snapshot counts as clean.
    /// Example: a snapshot with ShowFleets true against live false returns true at that field
    /// without checking the rest.
    /// </summary>
    private static bool IsPresetDirty(DisplayPresetEntry active, MapDisplaySettingsComponent currentSettings)
    {
        var snapshot = active.Settings;
        if (snapshot is null || snapshot.Count == 0) return false;
        var obj = (object)currentSettings;
        foreach (var f in MapDisplayBoolFields)
        {
            bool current = (bool)f.GetValue(obj)!;
            if (!snapshot.TryGetValue(f.Name, out var expected) || expected != current)
                return true;
        }
        return false;
    }

    /// <summary>
    /// After any display-toggle change that's not itself a preset-management action,
    /// refresh the save button + dropdown so the "Update" button and the active-preset
    /// marker in options reflect the live settings.
    /// </summary>
    private static void SyncPresetStateAfterChange(IFeatureContext context, CommandContext ctx)
    {
        // Loads the profile from persistence on every call. Without a profile, or without a
        // settings component on the player, nothing is sent. Only the dropdown and buttons are
        // patched, so the name input and the expanded state are left untouched.
        var profile = GetPlayerProfile(ctx);
        if (profile is null) return;

        var entity = FindPlayerEntity(context);
        if (entity is null || !entity.Has<MapDisplaySettingsComponent>()) return;

        var settings = entity.Get<MapDisplaySettingsComponent>();
        SendDisplayPresetState(context.Network, ctx.ConnectionId, profile, settings);
    }

    /// <summary>
    /// Handles the single save button by recomputing the mode from the same active preset and
    /// trimmed pending name that SendDisplayPresetState used: rename, update or create. The payload
    /// is not read. The player must already have a settings component, which PopulateDisplayTab
    /// creates when it is missing.
    /// </summary>
    private static void HandleSaveDisplayPreset(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var profile = GetPlayerProfile(ctx);
        if (profile is null) return;

        var entity = FindPlayerEntity(context);
        if (entity is null || !entity.Has<MapDisplaySettingsComponent>()) return;
        ref var settings = ref entity.Get<MapDisplaySettingsComponent>();

        var presets = profile.DisplayPresets;
        var pendingName = (GetDisplayPresetName(ctx.ConnectionId) ?? "").Trim();
        var active = !string.IsNullOrEmpty(presets.ActivePresetId)
            ? presets.Items.FirstOrDefault(p => p.Id == presets.ActivePresetId)
            : null;

        // Rename check: names are compared ignoring case against every other preset. Renaming
        // Combat to combat passes because only the active preset has that name, while renaming to
        // survey when a preset Survey exists is refused, and the handler returns without sending
        // any patch.
        if (active is not null && !string.IsNullOrEmpty(pendingName)
            && !string.Equals(pendingName, active.Name, StringComparison.Ordinal))
        {
            // Rename path. Block if another preset already has this name.
            if (presets.Items.Any(p => p.Id != active.Id
                && string.Equals(p.Name, pendingName, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            // Rename leaves the snapshot unchanged even when the live settings differ from it, so
            // the dirty marker stays.
            active.Name = pendingName;
            active.UpdatedAt = DateTime.UtcNow;
            SavePlayerProfile(ctx, profile);
            SendDisplayPresetState(context.Network, ctx.ConnectionId, profile, settings);
            return;
        }

        if (active is not null)
        {
            // Update path: overwrite snapshot, keep name.
            active.Settings = CaptureDisplaySettings(settings);
            // This branch runs even when the settings are not dirty, because the handler does not
            // check the button's enabled state; saving an unchanged snapshot again only refreshes
            // the timestamps.
            active.UpdatedAt = DateTime.UtcNow;
            SavePlayerProfile(ctx, profile);
            SendDisplayPresetState(context.Network, ctx.ConnectionId, profile, settings);
            return;
        }

        // Create path: require a pending name, enforce uniqueness.
        if (string.IsNullOrEmpty(pendingName)) return;
        // Duplicate names are rejected case-insensitively, and the handler returns without sending
        // patches.
        if (presets.Items.Any(p => string.Equals(p.Name, pendingName, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // The entry's Id is not set here; whatever DisplayPresetEntry assigns becomes
        // ActivePresetId. Setting the pending name to the saved name makes the button show Update
        // rather than Rename on the next refresh, disabled because nothing differs yet.
        var entry = new DisplayPresetEntry
        {
            Name = pendingName,
            Settings = CaptureDisplaySettings(settings)
        };
        presets.Items.Add(entry);
        presets.ActivePresetId = entry.Id;
        DisplayPresetNameByConnection[ctx.ConnectionId] = entry.Name;
        if (presets.Items.Count == 1)
        {
            // Reveal the section so the player can see the first preset they created.
            presets.Expanded = true;
        }

        SavePlayerProfile(ctx, profile);
        // Create is the only save path that also syncs the input and the expanded flag, since the
        // first preset created has just set Expanded.
        SendDisplayPresetState(context.Network, ctx.ConnectionId, profile, settings, syncInputValue: true, syncExpandedState: true);
    }

    /// <summary>
    /// Handles a choice in the dropdown. An empty value means (none), which clears the active
    /// preset and the pending name but keeps the current display settings. Any other value must
    /// equal a saved preset's Id exactly, and an unknown id changes nothing.
    /// </summary>
    private static void HandleLoadDisplayPreset(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var profile = GetPlayerProfile(ctx);
        if (profile is null) return;

        var entity = FindPlayerEntity(context);
        if (entity is null) return;
        if (!entity.Has<MapDisplaySettingsComponent>())
            entity.Set(MapDisplaySettingsComponent.Default());

        var presetId = ExtractPresetField(payload);
        if (string.IsNullOrEmpty(presetId))
        {
            profile.DisplayPresets.ActivePresetId = null;
            DisplayPresetNameByConnection[ctx.ConnectionId] = "";
            SavePlayerProfile(ctx, profile);
            var cur = entity.Get<MapDisplaySettingsComponent>();
            SendDisplayPresetState(context.Network, ctx.ConnectionId, profile, cur, syncInputValue: true);
            return;
        }

        var preset = profile.DisplayPresets.Items.FirstOrDefault(p => p.Id == presetId);
        if (preset is null) return;

        // Loading replaces the whole settings component, so flags with no control in this tab,
        // such as CentreOnSelected, also take the snapshot's value or their default.
        var settings = ApplyDisplaySnapshot(preset.Settings);
        entity.Set(settings);
        profile.DisplayPresets.ActivePresetId = preset.Id;
        DisplayPresetNameByConnection[ctx.ConnectionId] = preset.Name;

        SavePlayerProfile(ctx, profile);

        // Refresh UI patches so toggles reflect loaded state.
        var patches = BuildDisplayCheckGroupPatches(settings);
        context.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { Patches = patches });

        // Checkbox patches go first and preset state second. Because the settings were just
        // rebuilt from this snapshot, the preset normally shows as clean with Update disabled; a
        // snapshot that lacks some field still reads as dirty.
        SendDisplayPresetState(context.Network, ctx.ConnectionId, profile, settings, syncInputValue: true);
    }

    /// <summary>
    /// Deletes the active preset; the payload is ignored. With no active preset, or an active id
    /// that matches no item, nothing happens and the confirmation modal stays open.
    /// </summary>
    private static void HandleDeleteDisplayPreset(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var profile = GetPlayerProfile(ctx);
        if (profile is null) return;

        var presets = profile.DisplayPresets;
        var presetId = presets.ActivePresetId;
        if (string.IsNullOrEmpty(presetId)) return;

        var entry = presets.Items.FirstOrDefault(p => p.Id == presetId);
        if (entry is null) return;

        presets.Items.Remove(entry);
        if (presets.ActivePresetId == entry.Id)
            presets.ActivePresetId = null;

        // Clearing the pending name puts the button back to Create with an empty input after the
        // deletion.
        DisplayPresetNameByConnection[ctx.ConnectionId] = "";

        SavePlayerProfile(ctx, profile);

        // Default stands in only for computing button state when the player has no settings;
        // nothing is written to the entity.
        var entity = FindPlayerEntity(context);
        var settings = entity is not null && entity.Has<MapDisplaySettingsComponent>()
            ? entity.Get<MapDisplaySettingsComponent>()
            : MapDisplaySettingsComponent.Default();
        SendDisplayPresetState(context.Network, ctx.ConnectionId, profile, settings, syncInputValue: true);

        // Close delete confirmation modal
        context.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new
        {
            Patches = new object[]
            {
                new { Id = DisplayPresetDeleteModalId, Property = "IsVisible", Value = false }
            }
        });
    }

    /// <summary>
    /// Runs as the player types a preset name: it stores the raw, untrimmed text and re-renders the
    /// buttons. The text is stored even when no profile can be loaded; only the refresh is skipped
    /// then.
    /// </summary>
    private static void HandleSetDisplayPresetName(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var name = ExtractPresetField(payload) ?? "";
        DisplayPresetNameByConnection[ctx.ConnectionId] = name;

        // Re-render the button state against the pending input. Only display state
        // is rewritten; the input itself already holds the player's typed value.
        var profile = GetPlayerProfile(ctx);
        if (profile is null) return;
        var entity = FindPlayerEntity(context);
        var settings = entity is not null && entity.Has<MapDisplaySettingsComponent>()
            ? entity.Get<MapDisplaySettingsComponent>()
            : MapDisplaySettingsComponent.Default();
        SendDisplayPresetState(context.Network, ctx.ConnectionId, profile, settings);
    }

    /// <summary>
    /// Flips and saves the persisted expanded flag. No patch is sent; the stored flag takes effect
    /// the next time a refresh passes syncExpandedState.
    /// </summary>
    private static void HandleToggleDisplayPresetsPanel(IFeatureContext context, CommandContext ctx)
    {
        var profile = GetPlayerProfile(ctx);
        if (profile is null) return;
        profile.DisplayPresets.Expanded = !profile.DisplayPresets.Expanded;
        SavePlayerProfile(ctx, profile);
    }

    /// <summary>
    /// Opens the confirmation modal naming the active preset. Without one nothing is shown, so
    /// there is nothing to confirm for (none). The actual removal waits for delete_display_preset.
    /// </summary>
    private static void HandleConfirmDeleteDisplayPreset(IFeatureContext context, CommandContext ctx, object? payload)
    {
        // Look up the active preset and send modal visibility + message
        var profile = GetPlayerProfile(ctx);
        if (profile is null) return;

        var active = !string.IsNullOrEmpty(profile.DisplayPresets.ActivePresetId)
            ? profile.DisplayPresets.Items.FirstOrDefault(p => p.Id == profile.DisplayPresets.ActivePresetId)
            : null;
        if (active is null) return;

        var message = $"Delete preset \"{active.Name}\"? This cannot be undone.";
        context.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new
        {
            Patches = new object[]
            {
                new { Id = DisplayPresetDeleteMessageId, Property = "Text", Value = message },
                new { Id = DisplayPresetDeleteModalId, Property = "IsVisible", Value = true }
            }
        });
    }

    /// <summary>
    /// Hides the modal without touching the profile or the settings.
    /// </summary>
    private static void HandleCancelDeleteDisplayPreset(IFeatureContext context, CommandContext ctx)
    {
        context.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new
        {
            Patches = new object[]
            {
                new { Id = DisplayPresetDeleteModalId, Property = "IsVisible", Value = false }
            }
        });
    }

    /// <summary>
    /// Handles the master checkbox of one body type: the type is looked up ignoring case, then
    /// every flag of that type gets the clicked state. Example: type moon with isChecked true turns
    /// on ShowMoons, ShowMoonOrbits and ShowMoonNames, while type star sets only orbits and names.
    /// Unknown or null types are ignored.
    /// </summary>
    private static void HandleSetBodyType(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (payload is not JsonElement el || el.ValueKind != JsonValueKind.Object) return;
        if (!el.TryGetProperty("type", out var typeEl) || typeEl.ValueKind != JsonValueKind.String) return;
        var bodyTypeGroup = typeEl.GetString();
        if (!BodyTypeFields.TryGetValue(bodyTypeGroup ?? "", out var fields)) return;

        // isChecked from the checkbox's current DOM state after the click
        bool value = UiPayloadParser.TryParseCheckboxIsChecked(payload) ?? false;

        var playerEntity = FindPlayerEntity(context);
        if (playerEntity is null) return;

        if (!playerEntity.Has<MapDisplaySettingsComponent>())
            playerEntity.Set(MapDisplaySettingsComponent.Default());

        ref var settings = ref playerEntity.Get<MapDisplaySettingsComponent>();
        foreach (var field in fields)
        {
            ApplyToggle(ref settings, field, value);
        }

        playerEntity.Set(settings);

        var patches = BuildDisplayCheckGroupPatches(settings);
        context.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { Patches = patches });
        SyncPresetStateAfterChange(context, ctx);
    }

    /// <summary>
    /// The payload may be a bare number or an object with a numeric tabIndex; any other JSON shape
    /// falls through to tab 0, the body info tab. A non-JSON payload is ignored entirely.
    /// </summary>
    private static void HandleSelectTab(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (payload is not JsonElement el) return;

        int tabIndex = 0;
        if (el.ValueKind == JsonValueKind.Number)
            tabIndex = el.GetInt32();
        else if (el.ValueKind == JsonValueKind.Object &&
                 el.TryGetProperty("tabIndex", out var tabEl) &&
                 tabEl.ValueKind == JsonValueKind.Number)
            tabIndex = tabEl.GetInt32();

        PopulateTabContent(context, ctx, tabIndex);
    }

    /// <summary>
    /// Reads the body number from Id, then from id. The entity id is rebuilt with generation 0,
    /// which matches the normalized ids used by the survey and deposit lookups. An id of 0, or no
    /// numeric property, selects nothing.
    /// </summary>
    private static void HandleSelectBody(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (payload is not JsonElement el || el.ValueKind != JsonValueKind.Object) return;

        int bodyId = 0;
        if (el.TryGetProperty("Id", out var idEl) && idEl.ValueKind == JsonValueKind.Number)
            bodyId = idEl.GetInt32();
        else if (el.TryGetProperty("id", out var idEl2) && idEl2.ValueKind == JsonValueKind.Number)
            bodyId = idEl2.GetInt32();

        if (bodyId == 0) return;

        var bodyEntityId = new EntityId(bodyId, 0);
        SelectBody(context, ctx.ConnectionId, bodyEntityId);
    }

    /// <summary>
    /// Performs the same selection as select_body and then centers the map. When the body exists,
    /// the map is asked to centre on it and to start tracking it. Coordinates come from the visuals
    /// component when the body has one, otherwise from PositionComponent.
    /// </summary>
    private static void HandleSelectBodyFromTree(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (payload is not JsonElement el || el.ValueKind != JsonValueKind.Object) return;

        int bodyId = 0;
        if (el.TryGetProperty("Id", out var idEl) && idEl.ValueKind == JsonValueKind.Number)
            bodyId = idEl.GetInt32();
        else if (el.TryGetProperty("id", out var idEl2) && idEl2.ValueKind == JsonValueKind.Number)
            bodyId = idEl2.GetInt32();

        if (bodyId == 0) return;

        var bodyEntityId = new EntityId(bodyId, 0);
        SelectBody(context, ctx.ConnectionId, bodyEntityId);

        var entity = context.World.GetEntity(bodyEntityId);
        if (entity is not null)
        {
            double? centerX = null;
            double? centerY = null;

            if (entity.Has<SystemViewVisualsComponent>())
            {
                var visuals = entity.Get<SystemViewVisualsComponent>();
                centerX = visuals.WorldXAu;
                centerY = visuals.WorldYAu;
            }
            else if (entity.Has<PositionComponent>())
            {
                var pos = entity.Get<PositionComponent>();
                // Position values of magnitude 1000 or more are divided by 1.496e8, and smaller
                // values are used unchanged; each axis is tested on its own. Example: X 2.244e8
                // becomes 1.5, while X 0.7 stays 0.7.
                centerX = Math.Abs(pos.X) >= 1000f ? pos.X / 1.496e8 : pos.X;
                centerY = Math.Abs(pos.Y) >= 1000f ? pos.Y / 1.496e8 : pos.Y;
            }

            // With neither component present nothing is sent, and the selection and info patch
            // from SelectBody stay as they are.
            if (centerX.HasValue && centerY.HasValue)
            {
                context.Network.SendToConnection(ctx.ConnectionId, "SystemView.CenterOn", new
                {
                    centerX = centerX.Value,
                    centerY = centerY.Value,
                    targetId = bodyEntityId.Id,
                    targetType = "body"
                });
                context.Network.SendToConnection(ctx.ConnectionId, "SystemView.StartTracking", new
                {
                    targetId = bodyEntityId.Id
                });
            }
        }
    }

    /// <summary>
    /// Stores the tree filter and passes it to the tree element as FilterText; no nodes are rebuilt
    /// here. A null input is stored and sent as empty.
    /// </summary>
    private static void HandleSetBodyTreeFilter(IFeatureContext context, CommandContext ctx, object? payload)
    {
        var filter = ExtractInputValue(payload);
        BodyTreeFilterByConnection[ctx.ConnectionId] = filter ?? "";
        var patches = new object[]
        {
            new { Id = "sv_all_bodies_tree", Property = "FilterText", Value = filter ?? "" }
        };
        context.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { Patches = patches });
    }

    /// <summary>
    /// Checks, in order, a bare JSON string, then a string value property, then a string Value
    /// property, and otherwise falls back to the payload's own ToString text; a null payload gives
    /// null.
    /// </summary>
    private static string? ExtractInputValue(object? payload)
    {
        if (payload is JsonElement el)
        {
            if (el.ValueKind == JsonValueKind.String)
                return el.GetString();
            if (el.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.String)
                return v.GetString();
            if (el.TryGetProperty("Value", out var vc) && vc.ValueKind == JsonValueKind.String)
                return vc.GetString();
        }
        return payload?.ToString();
    }

    /// <summary>
    /// Re-renders body info for the connection's remembered selection. With no selection it shows
    /// the empty panel; if the selected entity no longer exists it sends nothing, leaving whatever
    /// panel was last shown.
    /// </summary>
    private static void PopulateBodyInfoTab(IFeatureContext context, CommandContext ctx)
    {
        var bodyId = GetSelectedBody(ctx.ConnectionId);
        if (bodyId == EntityId.Invalid)
        {
            var emptyPatches = new object[]
            {
                new { Id = "sv_body_info_content", Property = "IsVisible", Value = false },
                new { Id = "sv_body_info_empty", Property = "IsVisible", Value = true }
            };
            context.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { Patches = emptyPatches });
            return;
        }

        var entity = context.World.GetEntity(bodyId);
        if (entity is null) return;

        var patches = BuildBodyInfoPatches(context, entity, bodyId, ctx.ConnectionId);
        context.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { Patches = patches.ToArray() });
    }

    /// <summary>
    /// Records the selection before looking up the entity, so a missing entity is still remembered
    /// as selected even though no patch is sent.
    /// </summary>
    internal static void SelectBody(IFeatureContext context, string connectionId, EntityId bodyId)
    {
        SelectedBodyByConnection[connectionId] = bodyId;

        var entity = context.World.GetEntity(bodyId);
        if (entity is null) return;

        var patches = BuildBodyInfoPatches(context, entity, bodyId, connectionId);
        context.Network.SendToConnection(connectionId, "UI.Patch", new { Patches = patches.ToArray() });
    }

    /// <summary>
    /// Forgets the selection and shows the empty panel; afterwards GetSelectedBody returns Invalid
    /// for this connection.
    /// </summary>
    internal static void ClearBodyInfo(IFeatureContext context, string connectionId)
    {
        SelectedBodyByConnection.Remove(connectionId);

        var patches = new object[]
        {
            new { Id = "sv_body_info_content", Property = "IsVisible", Value = false },
            new { Id = "sv_body_info_empty", Property = "IsVisible", Value = true }
        };
        context.Network.SendToConnection(connectionId, "UI.Patch", new { Patches = patches });
    }

    /// <summary>
    /// Tab indices map to 0 body info, 1 all bodies, 2 military, 4 contacts, 5 display and 7
    /// minerals; any other index, such as 3 or 6, does nothing.
    /// </summary>
    internal static void PopulateTabContent(IFeatureContext context, CommandContext ctx, int tabIndex)
    {
        switch (tabIndex)
        {
            case 0:
                PopulateBodyInfoTab(context, ctx);
                break;
            case 1:
                PopulateAllBodiesTab(context, ctx);
                break;
            case 2:
                NavalOrganizationController.PopulateMilitaryTab(context, ctx);
                break;
            case 4:
                SystemViewSensorContactsController.PopulateContactsTab(context, ctx);
                break;
            case 5:
                PopulateDisplayTab(context, ctx);
                break;
            case 7:
                PopulateMineralsTab(context, ctx);
                break;
        }
    }

    /// <summary>
    /// Sends three patch batches in order. The preset batch is skipped when no profile can be
    /// loaded. A missing settings component is created as Default first, so later toggle and save
    /// handlers find one.
    /// </summary>
    internal static void PopulateDisplayTab(IFeatureContext context, CommandContext ctx)
    {
        var playerEntity = FindPlayerEntity(context);
        if (playerEntity is null) return;

        if (!playerEntity.Has<MapDisplaySettingsComponent>())
            playerEntity.Set(MapDisplaySettingsComponent.Default());

        var settings = playerEntity.Get<MapDisplaySettingsComponent>();

        // Push dynamic SelectedValues for grouped overlay rows
        var patches = BuildDisplayCheckGroupPatches(settings);
        context.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { Patches = patches });

        // Seed search input and row visibility from any previously-entered filter
        var searchPatches = BuildDisplaySearchPatches(GetDisplaySearch(ctx.ConnectionId), setInputValue: true);
        context.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { Patches = searchPatches });

        // Seed display presets from the player's persisted profile.
        var profile = GetPlayerProfile(ctx);
        if (profile is not null)
        {
            SendDisplayPresetState(context.Network, ctx.ConnectionId, profile, settings,
                syncInputValue: true, syncExpandedState: true);
        }
    }

    /// <summary>
    /// Sends the player's current display settings, and the saved display presets
    /// when a player ID and services are given, to a newly-joined connection.
    /// </summary>
    internal static void SendInitialDisplaySettings(
        IWorld world,
        INetworkService network,
        string connectionId,
        string? playerId = null,
        IServiceProvider? services = null)
    {
        // Works from the world and network directly rather than from a command context. Unlike
        // PopulateDisplayTab it sends no search patches, and the preset batch needs both a player
        // id and a service provider.
        var playerEntity = FindPlayerEntity(world);
        if (playerEntity is null) return;

        if (!playerEntity.Has<MapDisplaySettingsComponent>())
            playerEntity.Set(MapDisplaySettingsComponent.Default());

        var settings = playerEntity.Get<MapDisplaySettingsComponent>();

        // Push SelectedValues first so grouped overlay rows are populated for this connection.
        var groupPatches = BuildDisplayCheckGroupPatches(settings);
        network.SendToConnection(connectionId, "UI.Patch", new { Patches = groupPatches });

        // Seed display presets for this connection if we have a player ID + services.
        if (!string.IsNullOrWhiteSpace(playerId) && services is not null)
        {
            var persistence = services.GetService(typeof(IPlayerPersistence)) as IPlayerPersistence;
            if (persistence is not null)
            {
                // The catch covers errors from loading the profile and from building or sending
                // the preset patches.
                try
                {
                    var profile = persistence.GetProfile<PlayerProfile>(playerId).GetAwaiter().GetResult();
                    SendDisplayPresetState(network, connectionId, profile, settings,
                        syncInputValue: true, syncExpandedState: true);
                }
                catch
                {
                    // Non-fatal; the preset section will start in (none) state if profile load fails.
                }
            }
        }
    }

    /// <summary>
    /// Builds the All Bodies tree. A single world pass groups every celestial body under its orbit
    /// parent; then the roots are sorted by name and expanded recursively through the local
    /// BuildTreeNode. Survey visibility, visible deposits and the viewer's species are computed
    /// once up front and shared by all nodes. Only bodies reachable from a root appear, since each
    /// body is placed solely under its parent's entry.
    /// </summary>
    internal static void PopulateAllBodiesTab(IFeatureContext context, CommandContext ctx)
    {
        var tree = new List<TreeNodeDefinition>();
        // The faction is resolved per connection, so two connections can see different survey
        // results even though the display settings are shared.
        var viewerFactionId = SurveyVisibilityIndex.ResolveFactionIdForConnection(context.World, ctx.ConnectionId);
        var visibilityIndex = SurveyVisibilityIndex.Build(context.World);
        var visibleDepositsByBody = BuildVisibleDepositsByBody(context, visibilityIndex, viewerFactionId);
        var selectedSpecies = ResolveSpeciesFromRace(context.World, viewerFactionId);

        var bodiesByParent = new Dictionary<EntityId, List<(EntityId Id, string Name, CelestialType Type, bool HasColony)>>();
        var rootBodies = new List<(EntityId Id, string Name, CelestialType Type, bool HasColony)>();

        context.World.ForEach<MetadataComponent, CelestialBodyComponent>(
            (EntityId id, ref MetadataComponent meta, ref CelestialBodyComponent body) =>
            {
                var entity = context.World.GetEntity(id);
                if (entity is null) return;
                bool hasColony = entity.Has<ColonyComponent>();

                // A body without OrbitComponent gets the default id, which, like Invalid, marks it
                // as a root. Parent keys are compared as full EntityIds, generation included.
                var parentId = entity.Has<OrbitComponent>()
                    ? entity.Get<OrbitComponent>().Parent
                    : default;

                var bodyInfo = (id, meta.Name.ToString(), body.Type, hasColony);
                if (parentId == default || parentId == EntityId.Invalid)
                {
                    rootBodies.Add(bodyInfo);
                }
                else
                {
                    if (!bodiesByParent.ContainsKey(parentId))
                        bodiesByParent[parentId] = new List<(EntityId, string, CelestialType, bool)>();
                    bodiesByParent[parentId].Add(bodyInfo);
                }
            });

        // This OrderBy uses the default string comparer, unlike the minerals tab, which sorts
        // ignoring case.
        foreach (var root in rootBodies.OrderBy(b => b.Name))
            tree.Add(BuildTreeNode(root.Id, root.Name, root.Type, root.HasColony));

        var patches = new object[] { new { Id = "sv_all_bodies_tree", Property = "Nodes", Value = tree.ToArray() } };
        context.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { Patches = patches });

        // Builds a node and its children, sorted by name. The meta text joins, in order, Colony,
        // Ground Combat, the child count and the survey text. Example: a colonized, surveyed
        // planet with 3 moons and 2 visible deposits reads Colony, 3 children, Minerals found.
        // IsGroundCombatActive scans every combat state once for each node.
        TreeNodeDefinition BuildTreeNode(EntityId id, string name, CelestialType type,
            bool hasColony)
        {
            var children = new List<TreeNodeDefinition>();
            if (bodiesByParent.TryGetValue(id, out var childList))
            {
                foreach (var child in childList.OrderBy(c => c.Name))
                    children.Add(BuildTreeNode(child.Id, child.Name, child.Type, child.HasColony));
            }

            int childCount = bodiesByParent.TryGetValue(id, out var kids) ? kids.Count : 0;

            var icon = GetTypeIcon(type);
            string meta;
            {
                var parts = new List<string>();
                if (hasColony) parts.Add("Colony");
                if (IsGroundCombatActive(context.World, id)) parts.Add("Ground Combat");
                if (childCount > 0) parts.Add($"{childCount} children");
                var surveyMetaText = BuildSurveyMetaText(
                    visibilityIndex.HasSurveyedBody(viewerFactionId, NormalizeEntityId(id)),
                    GetVisibleDepositCount(visibleDepositsByBody, id));
                if (!string.IsNullOrWhiteSpace(surveyMetaText))
                    parts.Add(surveyMetaText);
                meta = parts.Count > 0 ? string.Join(", ", parts) : "";
            }

            // Every node offers Show on Map. Colonized bodies also offer Open Colony, and only for
            // them does a double-click open the colony. Open Colony carries the id with its
            // generation, while the select command sends only the number, which
            // select_body_from_tree rebuilds with generation 0.
            var contextMenuItems = new List<MenuItemDefinition>
            {
                new MenuItemDefinition
                {
                    Text = "Show on Map",
                    Command = "system_view.select_body_from_tree",
                    CommandPayload = new { Id = id.Id }
                }
            };
            if (hasColony)
            {
                contextMenuItems.Add(new MenuItemDefinition
                {
                    Text = "Open Colony",
                    Command = "core.open_colony",
                    CommandPayload = new { Id = id.Id, Generation = id.Generation }
                });
            }

            // Node ids are body_ plus the numeric id. Only stars start expanded, so the tree opens
            // to each star's direct children.
            var node = new TreeNodeDefinition
            {
                Id = $"body_{id.Id}",
                Text = name,
                Icon = icon,
                MetaText = meta,
                Command = "system_view.select_body_from_tree",
                CommandPayload = new { Id = id.Id },
                DoubleClickCommand = hasColony ? "core.open_colony" : null,
                DoubleClickPayload = hasColony ? new { Id = id.Id, Generation = id.Generation } : null,
                ContextMenuItems = contextMenuItems,
                IsExpanded = type == CelestialType.Star,
                Children = children.Count > 0 ? children : null,
            };

            // Stars get no tooltip. For the tooltip, surveyed also requires a valid viewer
            // faction, whereas the meta text above asks the index directly.
            if (type != CelestialType.Star)
            {
                bool isSurveyed = viewerFactionId != EntityId.Invalid
                    && visibilityIndex.HasSurveyedBody(viewerFactionId, NormalizeEntityId(id));
                int visibleDepositCount = GetVisibleDepositCount(visibleDepositsByBody, id);
                node.TooltipChildren = BodyTooltipBuilder.BuildTooltip(
                    context.World, context.Registry, id, viewerFactionId, selectedSpecies,
                    isSurveyed, visibleDepositCount);
                node.TooltipSeverity = BodyTooltipBuilder.GetSeverity(type, hasColony);
            }

            return node;
        }
    }

    /// <summary>
    /// Lists every non-star body, sorted by name ignoring case. A surveyed body gets a row with its
    /// visible deposits; an unsurveyed body gets a progress row only while ShowGeoPoints (Survey
    /// Points) is on and the viewer faction has partial progress; any other body is left out. That
    /// flag is read from the player entity FindPlayerEntity picks, not per connection.
    /// </summary>
    internal static void PopulateMineralsTab(IFeatureContext context, CommandContext ctx)
    {
        var nodes = new List<object>();
        var viewerFactionId = SurveyVisibilityIndex.ResolveFactionIdForConnection(context.World, ctx.ConnectionId);
        var visibilityIndex = SurveyVisibilityIndex.Build(context.World);
        var visibleDepositsByBody = BuildVisibleDepositsByBody(context, visibilityIndex, viewerFactionId);
        var geoSurveyProgressByBody = BuildGeoSurveyProgressByBody(context.World, viewerFactionId);
        var displaySettings = ResolveDisplaySettings(context.World);
        bool showPendingGeoSurveyRows = displaySettings.ShowGeoPoints;

        var bodies = new List<(EntityId Id, string Name)>();
        context.World.ForEach<MetadataComponent, CelestialBodyComponent>(
            (EntityId id, ref MetadataComponent meta, ref CelestialBodyComponent body) =>
            {
                if (body.Type == CelestialType.Star)
                    return;

                // Ids are normalized here, so a body whose id is not positive becomes Invalid and
                // is skipped in the loop below.
                bodies.Add((NormalizeEntityId(id), meta.Name.ToString()));
            });

        foreach (var body in bodies.OrderBy(b => b.Name, StringComparer.OrdinalIgnoreCase))
        {
            var bodyId = body.Id;
            if (bodyId == EntityId.Invalid)
                continue;

            var bodyName = body.Name;
            bool isSurveyed = visibilityIndex.HasSurveyedBody(viewerFactionId, bodyId);
            visibleDepositsByBody.TryGetValue(bodyId.Id, out var deposits);
            deposits ??= new List<(string MineralName, double Current, double Accessibility)>();

            if (isSurveyed)
            {
                // Deposits sort by accessibility, highest first, then by mineral name. Example:
                // current 12345.6 and accessibility 0.72 read 12,346 tons @ 0.7 under a culture
                // that groups with commas; the accessibility always uses an invariant decimal
                // point.
                var depositNodes = deposits
                    .OrderByDescending(d => d.Accessibility)
                    .ThenBy(d => d.MineralName, StringComparer.OrdinalIgnoreCase)
                    .Select(d => new
                    {
                            Id = $"mineral_{bodyId.Id}_{SanitizeTreeIdSegment(d.Item1)}",
                            Text = d.MineralName,
                            MetaText = $"{d.Current:N0} tons @ {d.Accessibility.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}",
                            Command = "system_view.select_body",
                            CommandPayload = new { Id = bodyId.Id }
                        })
                        .ToArray();

                nodes.Add(new
                {
                    Id = $"body_minerals_{bodyId.Id}",
                    Text = bodyName,
                    MetaText = deposits.Count > 0 ? $"{deposits.Count} deposits" : "No minerals",
                    Command = "system_view.select_body",
                    CommandPayload = new { Id = bodyId.Id },
                    IsExpanded = false,
                    Children = depositNodes
                });
            }
            else if (showPendingGeoSurveyRows && geoSurveyProgressByBody.TryGetValue(bodyId.Id, out var progress))
            {
                // Example: 12.6 of 40 points reads Surveying 13/40. These rows have no children
                // and select the body when clicked.
                nodes.Add(new
                {
                    Id = $"body_geo_progress_{bodyId.Id}",
                    Text = bodyName,
                    MetaText = $"Surveying {Math.Round(progress.Accumulated):0}/{Math.Round(progress.Required):0}",
                    Command = "system_view.select_body",
                    CommandPayload = new { Id = bodyId.Id },
                    IsExpanded = false,
                    Children = Array.Empty<object>()
                });
            }
        }

        // When no row was added a single placeholder row is sent, and its hint line appears only
        // when pending-survey rows could have been shown.
        if (nodes.Count == 0)
        {
            nodes.Add(new
            {
                Id = "sv_minerals_empty",
                Text = "No surveyed bodies in this system",
                MetaText = showPendingGeoSurveyRows ? "Survey data will appear here after geological surveys finish." : null,
                IsExpanded = false,
                Children = Array.Empty<object>()
            });
        }

        var patches = new object[] { new { Id = "sv_minerals_tree", Property = "Nodes", Value = nodes.ToArray() } };
        context.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { Patches = patches });
    }

    /// <summary>
    /// Fills the body info panel and switches it from the empty state to content, using Unknown or
    /// N/A for any missing component. Survey visibility and deposits are rebuilt from the whole
    /// world on every call. Minerals are listed only for a body the viewer faction has surveyed,
    /// and the minerals header shows only when that list is non-empty.
    /// </summary>
    private static List<object> BuildBodyInfoPatches(IFeatureContext context, IEntityRef entity, EntityId bodyId, string connectionId)
    {
        var patches = new List<object>();
        var viewerFactionId = SurveyVisibilityIndex.ResolveFactionIdForConnection(context.World, connectionId);
        var visibilityIndex = SurveyVisibilityIndex.Build(context.World);
        var visibleDepositsByBody = BuildVisibleDepositsByBody(context, visibilityIndex, viewerFactionId);

        patches.Add(new { Id = "sv_body_info_content", Property = "IsVisible", Value = true });
        patches.Add(new { Id = "sv_body_info_empty", Property = "IsVisible", Value = false });

        string name = "Unknown";
        string type = "Unknown";
        string diameter = "N/A";
        string orbit = "N/A";

        if (entity.Has<MetadataComponent>())
        {
            var meta = entity.Get<MetadataComponent>();
            name = meta.Name.ToString();
        }

        if (entity.Has<CelestialBodyComponent>())
        {
            var body = entity.Get<CelestialBodyComponent>();
            type = body.Type.ToString();
        }

        if (entity.Has<DimensionsComponent>())
        {
            var dims = entity.Get<DimensionsComponent>();
            diameter = $"{dims.DiameterInKm:N0} km";
        }

        if (entity.Has<OrbitComponent>())
        {
            var orbitData = entity.Get<OrbitComponent>();
            // The distance is shown in kilometres with grouping when the component marks it as km,
            // and otherwise in AU with three decimals. Example: 1.5 AU reads 1.500 AU.
            if (orbitData.DistanceInKm)
                orbit = $"{orbitData.Distance:N0} km";
            else
                orbit = $"{orbitData.Distance:F3} AU";
        }

        string colonyStatus = entity.Has<ColonyComponent>() ? "Colonized" : "Uncolonized";

        if (IsGroundCombatActive(context.World, bodyId))
            colonyStatus += " | Ground Combat Active";

        // Deposits are keyed by the normalized numeric id, so a selection with any generation
        // finds the same list.
        var normalizedBodyId = NormalizeEntityId(bodyId);
        bool isSurveyed = visibilityIndex.HasSurveyedBody(viewerFactionId, normalizedBodyId);
        visibleDepositsByBody.TryGetValue(normalizedBodyId.Id, out var deposits);
        deposits ??= new List<(string MineralName, double Current, double Accessibility)>();
        // An unsurveyed body hides the status; a surveyed body with no visible deposit reads
        // Surveyed in the secondary class, and one with deposits reads Minerals found in the
        // success class.
        var status = BuildSurveyStatus(isSurveyed, deposits.Count);

        patches.Add(new { Id = "sv_body_name", Property = "Text", Value = name });
        patches.Add(new { Id = "sv_body_survey_status", Property = "Text", Value = status.Text });
        patches.Add(new { Id = "sv_body_survey_status", Property = "IsVisible", Value = status.IsVisible });
        patches.Add(new { Id = "sv_body_survey_status", Property = "Classes", Value = status.Classes });
        patches.Add(new { Id = "sv_body_type", Property = "Text", Value = type });
        patches.Add(new { Id = "sv_body_diameter", Property = "Text", Value = diameter });
        patches.Add(new { Id = "sv_body_orbit", Property = "Text", Value = orbit });
        patches.Add(new { Id = "sv_body_colony_status", Property = "Text", Value = colonyStatus });

        var mineralNodes = isSurveyed
            ? deposits
                .OrderByDescending(d => d.Accessibility)
                .ThenBy(d => d.MineralName, StringComparer.OrdinalIgnoreCase)
                .Select(d => (object)new
                {
                    // The meta text shows the amount with grouping and the accessibility with one
                    // invariant decimal, without the tons suffix used in the minerals tab.
                    Id = $"dep_{bodyId.Id}_{SanitizeTreeIdSegment(d.Item1)}",
                    Text = d.MineralName,
                    MetaText = $"{d.Current:N0} ({d.Accessibility.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)})"
                })
                .ToList()
            : new List<object>();

        patches.Add(new { Id = "sv_body_minerals_list", Property = "Nodes", Value = mineralNodes.ToArray() });
        patches.Add(new { Id = "sv_body_minerals_header", Property = "IsVisible", Value = isSurveyed && mineralNodes.Count > 0 });

        return patches;
    }

    /// <summary>
    /// Returns true when any GroundCombatState names this body; both ids are normalized, so a
    /// difference in generation does not matter. The scan visits every state even after a match and
    /// only skips the comparison.
    /// </summary>
    private static bool IsGroundCombatActive(IWorld world, EntityId bodyId)
    {
        var normalizedBodyId = NormalizeEntityId(bodyId);
        bool active = false;
        world.ForEach<Features.GroundCombat.Components.GroundCombatState>((EntityId _, ref Features.GroundCombat.Components.GroundCombatState state) =>
        {
            if (!active && NormalizeEntityId(state.SystemBodyEntityId) == normalizedBodyId)
                active = true;
        });
        return active;
    }

    /// <summary>
    /// Reads the settings without creating them: a missing player or component yields a fresh
    /// Default that is not stored.
    /// </summary>
    private static MapDisplaySettingsComponent ResolveDisplaySettings(IWorld world)
    {
        var playerEntity = FindPlayerEntity(world);
        return playerEntity is not null && playerEntity.Has<MapDisplaySettingsComponent>()
            ? playerEntity.Get<MapDisplaySettingsComponent>()
            : MapDisplaySettingsComponent.Default();
    }

    /// <summary>
    /// Groups deposits by normalized body id for one viewer. Deposits without
    /// MineralHiddenComponent are always included, and hidden ones only when the viewer faction has
    /// surveyed their body. Names come from the resource registry index, and an unknown index reads
    /// Mineral # followed by the number. Deposits whose body id is not positive are dropped.
    /// </summary>
    private static Dictionary<long, List<(string MineralName, double Current, double Accessibility)>> BuildVisibleDepositsByBody(
        IFeatureContext context,
        SurveyVisibilityIndex visibilityIndex,
        EntityId viewerFactionId)
    {
        var resourceRegistry = context.Registry.Get<GameResource>();
        var mineralNameByHandle = BuildMineralNameLookup(resourceRegistry);
        var visibleDepositsByBody = new Dictionary<long, List<(string MineralName, double Current, double Accessibility)>>();

        context.World.ForEach<MineralDepositComponent>((id, ref dep) =>
        {
            var bodyId = NormalizeEntityId(dep.BodyId);
            if (bodyId == EntityId.Invalid)
                return;

            var depEntity = context.World.GetEntity(id);
            // When the deposit entity cannot be fetched the hidden check is skipped, and the
            // deposit is listed.
            if (depEntity is not null && depEntity.Has<MineralHiddenComponent>())
            {
                if (!visibilityIndex.HasSurveyedBody(viewerFactionId, bodyId))
                    return;
            }

            if (!visibleDepositsByBody.TryGetValue(bodyId.Id, out var list))
            {
                list = new List<(string MineralName, double Current, double Accessibility)>();
                visibleDepositsByBody[bodyId.Id] = list;
            }

            var mineralName = mineralNameByHandle.TryGetValue(dep.MineralId, out var resolvedName)
                ? resolvedName
                : $"Mineral #{dep.MineralId}";
            list.Add((mineralName, dep.CurrentAmount, dep.Accessibility));
        });

        return visibleDepositsByBody;
    }

    /// <summary>
    /// Collects the viewer faction's geological surveys still in progress: not completed, with
    /// positive accumulated points, on a body whose GeoSurveyStateComponent requires a positive
    /// point count. An invalid viewer faction returns an empty map. When several progress entries
    /// name one body, the last one visited wins.
    /// </summary>
    private static Dictionary<long, (double Accumulated, double Required)> BuildGeoSurveyProgressByBody(IWorld world, EntityId viewerFactionId)
    {
        var progressByBody = new Dictionary<long, (double Accumulated, double Required)>();
        if (viewerFactionId == EntityId.Invalid)
            return progressByBody;

        world.ForEach<GeoSurveyProgressComponent>((_, ref progress) =>
        {
            if (NormalizeEntityId(progress.FactionEntityId) != viewerFactionId || progress.Completed || progress.PointsAccumulated <= 0)
                return;

            var bodyId = NormalizeEntityId(progress.BodyEntityId);
            if (bodyId == EntityId.Invalid)
                return;

            var bodyEntity = world.GetEntity(bodyId);
            if (bodyEntity is null || !bodyEntity.Has<GeoSurveyStateComponent>())
                return;

            var geoState = bodyEntity.Get<GeoSurveyStateComponent>();
            if (geoState.PointsRequired <= 0)
                return;

            progressByBody[bodyId.Id] = (progress.PointsAccumulated, geoState.PointsRequired);
        });

        return progressByBody;
    }

    /// <summary>
    /// Empty for an unsurveyed body, and the tree then leaves it out of the meta text; otherwise
    /// Surveyed or Minerals found, depending on whether any deposit is visible.
    /// </summary>
    private static string BuildSurveyMetaText(bool isSurveyed, int visibleDepositCount)
    {
        if (!isSurveyed)
            return string.Empty;

        return visibleDepositCount <= 0 ? "Surveyed" : "Minerals found";
    }

    private static (string Text, bool IsVisible, string[] Classes) BuildSurveyStatus(bool isSurveyed, int visibleDepositCount)
    {
        if (!isSurveyed)
            return (string.Empty, false, Array.Empty<string>());

        return visibleDepositCount <= 0
            ? ("Surveyed", true, new[] { "ps-text-secondary" })
            : ("Minerals found", true, new[] { "ps-text-success" });
    }

    /// <summary>
    /// Normalizes the id before the lookup so that tree ids with any generation find their list; an
    /// id that is not positive counts as 0.
    /// </summary>
    private static int GetVisibleDepositCount(
        Dictionary<long, List<(string MineralName, double Current, double Accessibility)>> visibleDepositsByBody,
        EntityId bodyId)
    {
        var normalizedBodyId = NormalizeEntityId(bodyId);
        if (normalizedBodyId == EntityId.Invalid)
            return 0;

        return visibleDepositsByBody.TryGetValue(normalizedBodyId.Id, out var deposits)
            ? deposits.Count
            : 0;
    }

    /// <summary>
    /// The id passed is the viewer faction id. When that entity carries a SpeciesComponent it is
    /// used for tooltips; otherwise the result of CreateDefault is used.
    /// </summary>
    private static SpeciesComponent ResolveSpeciesFromRace(IWorld world, EntityId raceId)
    {
        if (raceId != EntityId.Invalid)
        {
            var race = world.GetEntity(raceId);
            if (race is not null && race.Has<SpeciesComponent>())
                return race.Get<SpeciesComponent>();
        }
        return SpeciesComponent.CreateDefault();
    }

    /// <summary>
    /// Drops the generation so that ids from UI payloads, built with generation 0, compare equal to
    /// stored ids. Example: (42, 3) becomes (42, 0), and any id of 0 or below becomes Invalid.
    /// </summary>
    private static EntityId NormalizeEntityId(EntityId entityId)
    {
        return entityId.Id > 0 ? new EntityId(entityId.Id, 0) : EntityId.Invalid;
    }

    /// <summary>
    /// Applies the same rule to a raw number: 42 becomes (42, 0), and 0 or a negative number
    /// becomes Invalid.
    /// </summary>
    private static EntityId NormalizeEntityId(long entityId)
    {
        return entityId > 0 ? new EntityId(entityId, 0) : EntityId.Invalid;
    }

    /// <summary>
    /// Makes a mineral name usable inside a tree node id by turning spaces, slashes and colons into
    /// underscores; a null or blank name becomes item. Example: Iron Ore/Raw becomes Iron_Ore_Raw.
    /// </summary>
    private static string SanitizeTreeIdSegment(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? "item"
            : value.Replace(' ', '_').Replace('/', '_').Replace(':', '_');
    }

    /// <summary>
    /// Patches describing Default, used after a reset; the same result as passing the defaults to
    /// BuildDisplayCheckGroupPatches.
    /// </summary>
    private static object[] BuildDisplaySettingsPatches()
        => BuildDisplayCheckGroupPatches(MapDisplaySettingsComponent.Default());

    /// <summary>
    /// Turns the settings into the complete checkbox state of the display tab: SelectedValues for
    /// the five overlay groups, the active-layer counter, IsChecked for the 22 individual boxes,
    /// and checked plus indeterminate state for the six body-type masters. ShowWrecks,
    /// CentreOnSelected and ShowNoOverlap are not read, so they neither appear nor count toward the
    /// layers.
    /// </summary>
    private static object[] BuildDisplayCheckGroupPatches(MapDisplaySettingsComponent settings)
    {
        var checkedFields = new List<string>();
        if (settings.ShowColonies) checkedFields.Add(nameof(MapDisplaySettingsComponent.ShowColonies));
        if (settings.ShowJumpPoints) checkedFields.Add(nameof(MapDisplaySettingsComponent.ShowJumpPoints));
        if (settings.ShowPlanets) checkedFields.Add(nameof(MapDisplaySettingsComponent.ShowPlanets));
        if (settings.ShowDwarfPlanets) checkedFields.Add(nameof(MapDisplaySettingsComponent.ShowDwarfPlanets));
        if (settings.ShowMoons) checkedFields.Add(nameof(MapDisplaySettingsComponent.ShowMoons));
        if (settings.ShowAsteroids) checkedFields.Add(nameof(MapDisplaySettingsComponent.ShowAsteroids));
        if (settings.ShowComets) checkedFields.Add(nameof(MapDisplaySettingsComponent.ShowComets));
        if (settings.ShowFleets) checkedFields.Add(nameof(MapDisplaySettingsComponent.ShowFleets));
        if (settings.ShowMassDriverPackets) checkedFields.Add(nameof(MapDisplaySettingsComponent.ShowMassDriverPackets));

        var bodyTypeVisibilityFields = new List<string>();
        if (settings.ShowStarOrbits) bodyTypeVisibilityFields.Add(nameof(MapDisplaySettingsComponent.ShowStarOrbits));
        if (settings.ShowPlanetOrbits) bodyTypeVisibilityFields.Add(nameof(MapDisplaySettingsComponent.ShowPlanetOrbits));
        if (settings.ShowDwarfOrbits) bodyTypeVisibilityFields.Add(nameof(MapDisplaySettingsComponent.ShowDwarfOrbits));
        if (settings.ShowMoonOrbits) bodyTypeVisibilityFields.Add(nameof(MapDisplaySettingsComponent.ShowMoonOrbits));
        if (settings.ShowAsteroidOrbits) bodyTypeVisibilityFields.Add(nameof(MapDisplaySettingsComponent.ShowAsteroidOrbits));
        if (settings.ShowCometOrbits) bodyTypeVisibilityFields.Add(nameof(MapDisplaySettingsComponent.ShowCometOrbits));
        if (settings.ShowSelectedOrbit) bodyTypeVisibilityFields.Add(nameof(MapDisplaySettingsComponent.ShowSelectedOrbit));

        var bodyTypeLabelFields = new List<string>();
        if (settings.ShowStarNames) bodyTypeLabelFields.Add(nameof(MapDisplaySettingsComponent.ShowStarNames));
        if (settings.ShowPlanetNames) bodyTypeLabelFields.Add(nameof(MapDisplaySettingsComponent.ShowPlanetNames));
        if (settings.ShowDwarfNames) bodyTypeLabelFields.Add(nameof(MapDisplaySettingsComponent.ShowDwarfNames));
        if (settings.ShowMoonNames) bodyTypeLabelFields.Add(nameof(MapDisplaySettingsComponent.ShowMoonNames));
        if (settings.ShowAsteroidNames) bodyTypeLabelFields.Add(nameof(MapDisplaySettingsComponent.ShowAsteroidNames));
        if (settings.ShowCometNames) bodyTypeLabelFields.Add(nameof(MapDisplaySettingsComponent.ShowCometNames));

        var contactFields = new List<string>();
        if (settings.ShowActiveSensors) contactFields.Add(nameof(MapDisplaySettingsComponent.ShowActiveSensors));
        if (settings.ShowSensorRangeLabels) contactFields.Add(nameof(MapDisplaySettingsComponent.ShowSensorRangeLabels));
        if (settings.ShowContactMarkers) contactFields.Add(nameof(MapDisplaySettingsComponent.ShowContactMarkers));
        if (settings.ShowStaleContacts) contactFields.Add(nameof(MapDisplaySettingsComponent.ShowStaleContacts));

        var combatFields = new List<string>();
        if (settings.ShowFireControlRange) combatFields.Add(nameof(MapDisplaySettingsComponent.ShowFireControlRange));
        if (settings.ShowWeaponRanges) combatFields.Add(nameof(MapDisplaySettingsComponent.ShowWeaponRanges));
        if (settings.ShowWeaponRangeLabels) combatFields.Add(nameof(MapDisplaySettingsComponent.ShowWeaponRangeLabels));

        var fleetFields = new List<string>();
        if (settings.ShowMovementTail) fleetFields.Add(nameof(MapDisplaySettingsComponent.ShowMovementTail));
        if (settings.ShowFleetHeading) fleetFields.Add(nameof(MapDisplaySettingsComponent.ShowFleetHeading));
        if (settings.ShowFleetOrders) fleetFields.Add(nameof(MapDisplaySettingsComponent.ShowFleetOrders));
        if (settings.ShowWaypoints) fleetFields.Add(nameof(MapDisplaySettingsComponent.ShowWaypoints));

        var surveyFields = new List<string>();
        if (settings.ShowGeoPoints) surveyFields.Add(nameof(MapDisplaySettingsComponent.ShowGeoPoints));
        if (settings.ShowSurveyLocations) surveyFields.Add(nameof(MapDisplaySettingsComponent.ShowSurveyLocations));
        if (settings.ShowSurveyedBodies) surveyFields.Add(nameof(MapDisplaySettingsComponent.ShowSurveyedBodies));
        if (settings.ShowCoordinates) surveyFields.Add(nameof(MapDisplaySettingsComponent.ShowCoordinates));
        if (settings.ShowMineralConc) surveyFields.Add(nameof(MapDisplaySettingsComponent.ShowMineralConc));

        var sensorFields = new List<string>();
        if (settings.ShowPassiveThermal10) sensorFields.Add(nameof(MapDisplaySettingsComponent.ShowPassiveThermal10));
        if (settings.ShowPassiveThermal100) sensorFields.Add(nameof(MapDisplaySettingsComponent.ShowPassiveThermal100));
        if (settings.ShowPassiveThermal1000) sensorFields.Add(nameof(MapDisplaySettingsComponent.ShowPassiveThermal1000));
        if (settings.ShowPassiveThermal10000) sensorFields.Add(nameof(MapDisplaySettingsComponent.ShowPassiveThermal10000));
        if (settings.ShowPassiveEM10) sensorFields.Add(nameof(MapDisplaySettingsComponent.ShowPassiveEM10));
        if (settings.ShowPassiveEM100) sensorFields.Add(nameof(MapDisplaySettingsComponent.ShowPassiveEM100));
        if (settings.ShowPassiveEM1000) sensorFields.Add(nameof(MapDisplaySettingsComponent.ShowPassiveEM1000));
        if (settings.ShowPassiveEM10000) sensorFields.Add(nameof(MapDisplaySettingsComponent.ShowPassiveEM10000));
        if (settings.ShowPassiveELINT10) sensorFields.Add(nameof(MapDisplaySettingsComponent.ShowPassiveELINT10));
        if (settings.ShowPassiveELINT100) sensorFields.Add(nameof(MapDisplaySettingsComponent.ShowPassiveELINT100));
        if (settings.ShowPassiveELINT1000) sensorFields.Add(nameof(MapDisplaySettingsComponent.ShowPassiveELINT1000));
        if (settings.ShowPassiveELINT10000) sensorFields.Add(nameof(MapDisplaySettingsComponent.ShowPassiveELINT10000));

        // The eight lists cover the 50 countable flags without overlap, so the count ranges from 0
        // to 50. Example: settings with 20 of these flags on read 20 of 50 layers active.
        int activeCount =
            bodyTypeVisibilityFields.Count +
            bodyTypeLabelFields.Count +
            checkedFields.Count +
            contactFields.Count +
            combatFields.Count +
            fleetFields.Count +
            surveyFields.Count +
            sensorFields.Count;

        var patches = new List<object>
        {
            new { Id = "sv_display_contacts_group", Property = "SelectedValues", Value = contactFields.ToArray() },
            new { Id = "sv_display_combat_group", Property = "SelectedValues", Value = combatFields.ToArray() },
            new { Id = "sv_display_fleet_group", Property = "SelectedValues", Value = fleetFields.ToArray() },
            new { Id = "sv_display_survey_group", Property = "SelectedValues", Value = surveyFields.ToArray() },
            new { Id = "sv_display_sensor_group", Property = "SelectedValues", Value = sensorFields.ToArray() },
            new { Id = "sv_display_active_count", Property = "Text", Value = $"{activeCount} of {TotalDisplayLayers} layers active" }
        };

        // Individual checkboxes and masters read only the union of the map-element, orbit and
        // label lists; overlay flags never feed them.
        var allSelected = new HashSet<string>(checkedFields);
        allSelected.UnionWith(bodyTypeVisibilityFields);
        allSelected.UnionWith(bodyTypeLabelFields);

        foreach (var (btnId, field) in DisplayCheckboxes)
            patches.Add(new { Id = btnId, Property = "IsChecked", Value = allSelected.Contains(field) });

        // A master is checked when all of its fields are on, and indeterminate when some but not
        // all are. Example: planet visibility and names on with orbits off gives 2 of 3, so
        // unchecked and indeterminate; a star with both fields on is checked and not
        // indeterminate.
        foreach (var (masterBtn, _, groupFields) in BodyTypeMasters)
        {
            var selectedCount = groupFields.Count(f => allSelected.Contains(f));
            patches.Add(new { Id = masterBtn, Property = "IsChecked", Value = selectedCount == groupFields.Length });
            patches.Add(new { Id = masterBtn, Property = "IsIndeterminate", Value = selectedCount > 0 && selectedCount < groupFields.Length });
        }

        return patches.ToArray();
    }

    /// <summary>
    /// Sets one flag by exact, case-sensitive field name and reports whether the name was known. It
    /// knows 53 names: the 50 layer flags plus ShowWrecks, CentreOnSelected and ShowNoOverlap, so a
    /// single toggle can change those three although no checkbox here shows them. A field added to
    /// the settings type must also be added here, or toggles, presets and snapshot loading ignore
    /// it.
    /// </summary>
    private static bool ApplyToggle(ref MapDisplaySettingsComponent settings, string fieldName, bool value)
    {
        switch (fieldName)
        {
            case nameof(MapDisplaySettingsComponent.ShowColonies): settings.ShowColonies = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowJumpPoints): settings.ShowJumpPoints = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowPlanets): settings.ShowPlanets = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowDwarfPlanets): settings.ShowDwarfPlanets = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowMoons): settings.ShowMoons = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowAsteroids): settings.ShowAsteroids = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowComets): settings.ShowComets = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowFleets): settings.ShowFleets = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowMassDriverPackets): settings.ShowMassDriverPackets = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowStarOrbits): settings.ShowStarOrbits = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowPlanetOrbits): settings.ShowPlanetOrbits = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowDwarfOrbits): settings.ShowDwarfOrbits = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowMoonOrbits): settings.ShowMoonOrbits = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowAsteroidOrbits): settings.ShowAsteroidOrbits = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowCometOrbits): settings.ShowCometOrbits = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowSelectedOrbit): settings.ShowSelectedOrbit = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowStarNames): settings.ShowStarNames = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowPlanetNames): settings.ShowPlanetNames = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowDwarfNames): settings.ShowDwarfNames = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowMoonNames): settings.ShowMoonNames = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowAsteroidNames): settings.ShowAsteroidNames = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowCometNames): settings.ShowCometNames = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowActiveSensors): settings.ShowActiveSensors = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowSensorRangeLabels): settings.ShowSensorRangeLabels = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowPassiveThermal10): settings.ShowPassiveThermal10 = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowPassiveThermal100): settings.ShowPassiveThermal100 = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowPassiveThermal1000): settings.ShowPassiveThermal1000 = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowPassiveThermal10000): settings.ShowPassiveThermal10000 = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowPassiveEM10): settings.ShowPassiveEM10 = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowPassiveEM100): settings.ShowPassiveEM100 = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowPassiveEM1000): settings.ShowPassiveEM1000 = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowPassiveEM10000): settings.ShowPassiveEM10000 = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowPassiveELINT10): settings.ShowPassiveELINT10 = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowPassiveELINT100): settings.ShowPassiveELINT100 = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowPassiveELINT1000): settings.ShowPassiveELINT1000 = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowPassiveELINT10000): settings.ShowPassiveELINT10000 = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowContactMarkers): settings.ShowContactMarkers = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowStaleContacts): settings.ShowStaleContacts = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowFireControlRange): settings.ShowFireControlRange = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowWeaponRanges): settings.ShowWeaponRanges = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowWeaponRangeLabels): settings.ShowWeaponRangeLabels = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowMovementTail): settings.ShowMovementTail = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowGeoPoints): settings.ShowGeoPoints = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowSurveyLocations): settings.ShowSurveyLocations = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowSurveyedBodies): settings.ShowSurveyedBodies = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowFleetHeading): settings.ShowFleetHeading = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowFleetOrders): settings.ShowFleetOrders = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowCoordinates): settings.ShowCoordinates = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowMineralConc): settings.ShowMineralConc = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowWaypoints): settings.ShowWaypoints = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowWrecks): settings.ShowWrecks = value; return true;
            case nameof(MapDisplaySettingsComponent.CentreOnSelected): settings.CentreOnSelected = value; return true;
            case nameof(MapDisplaySettingsComponent.ShowNoOverlap): settings.ShowNoOverlap = value; return true;
            default: return false;
        }
    }

    /// <summary>
    /// Shortcut for handlers that hold a feature context.
    /// </summary>
    private static IEntityRef? FindPlayerEntity(IFeatureContext context) => FindPlayerEntity(context.World);

    /// <summary>
    /// Returns the first entity with IsHuman set, else the first PlayerComponent entity seen, else
    /// null; first follows the world's ForEach order. All display settings live on this one entity
    /// rather than per connection, so every connection reads and edits the same flags.
    /// </summary>
    private static IEntityRef? FindPlayerEntity(IWorld world)
    {
        IEntityRef? fallbackPlayer = null;
        IEntityRef? humanPlayer = null;
        world.ForEach<PlayerComponent>((id, ref player) =>
        {
            // GetEntity runs for every player visited, but ??= keeps only the first result.
            fallbackPlayer ??= world.GetEntity(id);
            if (humanPlayer is null && player.IsHuman)
                humanPlayer = world.GetEntity(id);
        });
        return humanPlayer ?? fallbackPlayer;
    }

    /// <summary>
    /// Glyph for each celestial type on tree nodes: planets, dwarf planets, gas giants and
    /// superjovians share one glyph, and any other type gets a dot.
    /// </summary>
    internal static string GetTypeIcon(CelestialType type) => type switch
    {
        CelestialType.Star => "☀",
        CelestialType.Planet or CelestialType.DwarfPlanet => "🪐",
        CelestialType.GasGiant => "🪐",
        CelestialType.Superjovian => "🪐",
        CelestialType.Moon => "🌙",
        CelestialType.Asteroid => "🪨",
        CelestialType.Comet => "☄",
        _ => "●"
    };

    /// <summary>
    /// Maps each resource's registry index to its name; deposits are looked up by MineralId against
    /// this key. Ids that fail TryGet and negative indices are skipped, and if two resources shared
    /// an index, the later one would win.
    /// </summary>
    private static Dictionary<int, string> BuildMineralNameLookup(IRegistry<GameResource> resources)
    {
        var byHandle = new Dictionary<int, string>();
        foreach (var resourceId in resources.GetAllIds())
        {
            if (!resources.TryGet(resourceId, out var resolved))
                continue;

            var handle = resources.GetIndex(resolved.Id);
            if (handle >= 0)
                byHandle[handle] = resolved.Name;
        }

        return byHandle;
    }
}

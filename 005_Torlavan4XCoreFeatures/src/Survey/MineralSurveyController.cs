/*
 * Builds and drives a per-connection mineral survey screen that lists surveyed bodies with their
 * deposits, filters and sorts them, and lets the player centre the map or found a colony. Each
 * registered command updates the connection's MineralSurveySessionState from the UI payload and
 * then usually calls ReloadMineralSurvey. That call clones the widget template, fills it through
 * PopulateLayout and navigates to it with Replace. PopulateLayout first corrects stale species and
 * system selections, then BuildRows gathers deposits per surveyed body, applies the filters,
 * sorts, and flattens each body into a grid row dictionary. The MineralColumns table feeds
 * threshold inputs, grid columns, column groups, row fields and resource matching, so its keys tie
 * all of these together.
 */
using System.Globalization;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Colony;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Sensors.Systems;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.SystemView;

namespace Torlavan4X.Core.Features.Survey;

/// <summary>
/// Owns the feature-local user flow for the mineral survey screen.
/// </summary>
internal sealed class MineralSurveyController
{
    /// <summary>
    /// Used both to fetch the widget template from the assets and as the screen id passed to
    /// NavigateTo, so the two must stay the same string.
    /// </summary>
    internal const string AssetId = "mineral_survey";

    /// <summary>
    /// Key builds the widget ids ms_threshold_{Key}_amount and _access and the grid fields
    /// {Key}_amount, {Key}_access and their _sort twins; ShortLabel is the grid header;
    /// DisplayName, after NormalizeToken, is matched against registry resources in
    /// BuildMineralHandleLookup.
    /// </summary>
    private readonly record struct MineralColumnSpec(string Key, string ShortLabel, string DisplayName);

    /// <summary>
    /// The order of this table fixes the order of mineral columns and group fields, the first-match
    /// order in BuildMineralHandleLookup, and the tie winner in ResolveDominantMineralKey; with
    /// eleven entries the grid gets twenty-two mineral columns.
    /// </summary>
    private static readonly MineralColumnSpec[] MineralColumns =
    [
        new("dur", "Dur", "Duranium"),
        new("neu", "Neu", "Neutronium"),
        new("cor", "Cor", "Corbomite"),
        new("tri", "Tri", "Tritanium"),
        new("bor", "Bor", "Boronide"),
        new("mer", "Mer", "Mercassium"),
        new("ven", "Ven", "Vendarite"),
        new("sor", "Sor", "Sorium"),
        new("uri", "Uri", "Uridium"),
        new("crd", "Crd", "Corundium"),
        new("gal", "Gal", "Gallicite")
    ];

    /// <summary>
    /// Zero stands for "all systems": every system id at or below zero is treated that way by
    /// ResolveSelectedSystemId, BuildBodyRows and the label text.
    /// </summary>
    private const long AllSystemsValue = 0;

    /// <summary>
    /// Gives each mineral an amount of "0" and an accessibility of "0.1", exactly the pair
    /// MatchesFilters treats as inactive (amount &lt;= 0 and accessibility &lt;= 0.1), so fresh
    /// defaults filter out nothing; keys compare case-insensitively.
    /// </summary>
    internal static Dictionary<string, MineralThresholdState> CreateDefaultThresholds() => MineralColumns
        .ToDictionary(column => column.Key, _ => new MineralThresholdState("0", "0.1"), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each lambda captures the feature context given here and takes the connection from the
    /// per-call CommandContext, so every handler reads and writes the state of the connection that
    /// sent the command.
    /// </summary>
    internal void RegisterCommands(IFeatureContext context)
    {
        context.CommandDispatcher.Register("core.mineral_survey.select_species",
            (ctx, payload) => HandleSelectSpecies(context, ctx, payload));
        context.CommandDispatcher.Register("core.mineral_survey.select_system",
            (ctx, payload) => HandleSelectSystem(context, ctx, payload));
        context.CommandDispatcher.Register("core.mineral_survey.toggle_filter_panel",
            (ctx, _) => HandleToggleFilterPanel(context, ctx));
        context.CommandDispatcher.Register("core.mineral_survey.set_threshold",
            (ctx, payload) => HandleSetThreshold(context, ctx, payload));
        context.CommandDispatcher.Register("core.mineral_survey.set_body_filter_mode",
            (ctx, payload) => HandleSetBodyFilterMode(context, ctx, payload));
        context.CommandDispatcher.Register("core.mineral_survey.toggle_option",
            (ctx, payload) => HandleToggleOption(context, ctx, payload));
        context.CommandDispatcher.Register("core.mineral_survey.set_numeric_filter",
            (ctx, payload) => HandleSetNumericFilter(context, ctx, payload));
        // Search needs no handler of its own, because the filter handlers already store the typed
        // values; re-rendering applies them.
        context.CommandDispatcher.Register("core.mineral_survey.search",
            (ctx, _) => ReloadMineralSurvey(context, ctx.ConnectionId, NavMode.Replace));
        context.CommandDispatcher.Register("core.mineral_survey.clear_search",
            (ctx, _) => HandleClearSearch(context, ctx));
        context.CommandDispatcher.Register("core.mineral_survey.select_body_row",
            (ctx, payload) => HandleSelectBodyRow(context, ctx, payload));
        context.CommandDispatcher.Register("core.mineral_survey.toggle_wide_view",
            (ctx, _) => HandleToggleWideView(context, ctx));
        context.CommandDispatcher.Register("core.mineral_survey.create_colony",
            (ctx, payload) => HandleCreateColony(context, ctx, payload));
        context.CommandDispatcher.Register("core.mineral_survey.center_on_body",
            (ctx, payload) => HandleCenterOnBody(context, ctx, payload));
        context.CommandDispatcher.Register("core.mineral_survey.center_on_system",
            (ctx, payload) => HandleCenterOnSystem(context, ctx, payload));
    }

    /// <summary>
    /// Rendering is all or nothing: without the template asset it only logs a warning and does not
    /// navigate, while any state change a handler made before calling it is kept for the next
    /// render.
    /// </summary>
    internal void ReloadMineralSurvey(IFeatureContext context, string connectionId, NavMode mode = NavMode.Replace)
    {
        WidgetDefinition? template = context.Assets.Get<WidgetDefinition>(AssetId);
        if (template is null)
        {
            context.Logger.Warn("MineralSurvey", $"Missing UI asset: {AssetId}");
            return;
        }

        // The template is cloned because PopulateLayout writes into the widgets, and writing into
        // the shared asset would leak one connection's values into every later render.
        WidgetDefinition layout = WidgetUtils.CloneWidget(template);
        PopulateLayout(layout, context, connectionId);
        context.Navigation.NavigateTo(connectionId, AssetId, ViewType.Screen, layout, mode);
    }

    private void PopulateLayout(WidgetDefinition layout, IFeatureContext context, string connectionId)
    {
        IWorld world = context.World;
        // Session state is keyed by connection id, so selections and filters are per connection,
        // not per world.
        MineralSurveySessionState state = MineralSurveyFeature.GetOrCreateSessionState(connectionId);
        EntityId viewerRaceId = ResolveViewerRaceId(world, connectionId);

        List<SelectOptionDefinition> speciesOptions = BuildSpeciesOptions(world, viewerRaceId);
        // The stored selection is overwritten with the corrected value, so a species that is no
        // longer listed falls back to the viewer race, then to the first option, before anything
        // else reads it.
        state.SelectedSpeciesId = ResolveSelectedSpeciesId(state.SelectedSpeciesId, speciesOptions, viewerRaceId);
        // The species component drives colony cost, gravity tolerance and oxygen checks for every
        // row, so it must be resolved before BuildRows.
        SpeciesComponent selectedSpecies = ResolveSelectedSpecies(world, state.SelectedSpeciesId);
        SurveyVisibilityIndex surveyVisibility = SurveyVisibilityIndex.Build(world);

        List<SelectOptionDefinition> systemOptions = BuildSystemOptions(world, viewerRaceId, surveyVisibility);
        // A stored system that no longer has surveyed deposits is not among the options and is
        // reset to 0, which widens the view back to all systems.
        state.SelectedSystemId = ResolveSelectedSystemId(state.SelectedSystemId, systemOptions);

        IRegistry<GameResource> mineralResources = context.Registry.Get<GameResource>();
        // BuildRows reports two counts: totalCount is the bodies left after the system
        // restriction, filteredCount is what also passed MatchesFilters; both feed the footer and
        // labels below.
        List<Dictionary<string, object?>> rows = BuildRows(
            world,
            mineralResources,
            viewerRaceId,
            selectedSpecies,
            state,
            out int filteredCount,
            out int totalCount);

        // Rows hold the body id as a boxed long under "entityId", and Equals compares it with the
        // selected id's long; if the selected body was filtered out or is gone, the selection is
        // dropped so the create-colony button does not act on a hidden body.
        if (!rows.Any(row => Equals(row["entityId"], state.SelectedBodyId.Id)))
        {
            state.SelectedBodyId = EntityId.Invalid;
        }

        SetLabel(layout, "ms_filter_context", BuildContextText(state.SelectedSpeciesId, state.SelectedSystemId, world), true);
        // Species ids are written as invariant strings because BuildSpeciesOptions writes option
        // values the same way, and the select matches on that text.
        SetSelect(layout, "ms_species_select", speciesOptions, state.SelectedSpeciesId == EntityId.Invalid ? string.Empty : state.SelectedSpeciesId.Id.ToString(CultureInfo.InvariantCulture));
        // An empty value picks the "All Systems" option, whose value BuildSystemOptions sets to
        // string.Empty.
        SetSelect(layout, "ms_system_select", systemOptions, state.SelectedSystemId <= 0 ? string.Empty : state.SelectedSystemId.ToString(CultureInfo.InvariantCulture));
        SetButtonText(layout, "ms_filter_collapse", state.IsFilterPanelExpanded ? "▾" : "▸");
        SetWidgetVisibility(layout, "ms_filter_panel", state.IsFilterPanelExpanded);

        SetThresholdValues(layout, state);
        SetRadioGroup(layout, "ms_gas_giant_filter", state.GasGiantFilter);
        SetRadioGroup(layout, "ms_asteroid_filter", state.AsteroidFilter);
        SetInputValue(layout, "ms_colony_cost_threshold", state.ColonyCostThresholdText);
        SetInputValue(layout, "ms_max_diameter", state.MaxDiameterText);
        SetInputValue(layout, "ms_min_gravity", state.MinGravityText);
        SetCheckbox(layout, "ms_hab_colour", state.HabColorEnabled);
        SetCheckbox(layout, "ms_om_eligible", state.OmEligibleOnly);
        SetCheckbox(layout, "ms_exclude_high_g", state.ExcludeHighGravity);
        SetCheckbox(layout, "ms_center_on_body", state.CenterOnSelectedBody);
        SetCheckbox(layout, "ms_center_on_system", state.CenterOnSelectedSystem);
        SetButtonText(layout, "ms_wide_view", state.WideView ? "Normal View" : "Wide View");

        // If the layout has no grid of that id the grid step is skipped, but the count, status and
        // empty-state labels are still set.
        DataGridDefinition? grid = WidgetUtils.FindById(layout, "ms_body_grid") as DataGridDefinition;
        if (grid is not null)
        {
            grid.Columns = BuildColumns(state.WideView);
            grid.ColumnGroups = BuildColumnGroups(state.WideView);
            grid.Rows = rows;
            grid.EnableHorizontalScroll = true;
            grid.SelectionMode = "Single";
            // Example: 12 of 40 bodies pass the filters, so the left footer reads "12 bodies
            // shown" and the right reads "Filtered from 40"; with 40 of 40 and no system chosen
            // the right reads "All Systems".
            grid.FooterLeftText = filteredCount == 0 ? "No bodies shown" : $"{filteredCount.ToString(CultureInfo.InvariantCulture)} bodies shown";
            grid.FooterRightText = filteredCount == totalCount
                ? state.SelectedSystemId <= 0 ? "All Systems" : ResolveEntityName(world, state.SelectedSystemId, "Selected System")
                : $"Filtered from {totalCount.ToString(CultureInfo.InvariantCulture)}";
        }

        SetLabel(layout, "ms_body_count", filteredCount == 0 ? "No bodies shown" : $"{filteredCount.ToString(CultureInfo.InvariantCulture)} bodies shown", true);
        // The status label is shown only when there is a non-blank message; handlers clear the
        // message to hide it.
        SetLabel(layout, "ms_status", state.StatusMessage, !string.IsNullOrWhiteSpace(state.StatusMessage));
        SetLabel(layout, "ms_empty_message", filteredCount == 0 ? "No surveyed deposits match the current filters." : string.Empty, filteredCount == 0);

        // This runs after the selection check above, so the button state is based on a body that
        // is actually in the grid.
        ApplyCreateColonyState(layout, world, state, viewerRaceId);
    }

    /// <summary>
    /// A payload that yields no id stores EntityId.Invalid, which ResolveSelectedSpeciesId turns
    /// into the viewer race or the first listed species on the reload.
    /// </summary>
    private void HandleSelectSpecies(IFeatureContext context, CommandContext ctx, object? payload)
    {
        MineralSurveySessionState state = MineralSurveyFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.StatusMessage = string.Empty;
        state.SelectedSpeciesId = ParseEntityIdValue(payload);
        ReloadMineralSurvey(context, ctx.ConnectionId, NavMode.Replace);
    }

    /// <summary>
    /// Unparseable input becomes 0, meaning all systems; the body selection is cleared because the
    /// old body may not belong to the new system.
    /// </summary>
    private void HandleSelectSystem(IFeatureContext context, CommandContext ctx, object? payload)
    {
        MineralSurveySessionState state = MineralSurveyFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.StatusMessage = string.Empty;
        state.SelectedSystemId = ParseLongValue(payload);
        state.SelectedBodyId = EntityId.Invalid;
        ReloadMineralSurvey(context, ctx.ConnectionId, NavMode.Replace);
    }

    private void HandleToggleFilterPanel(IFeatureContext context, CommandContext ctx)
    {
        MineralSurveySessionState state = MineralSurveyFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.IsFilterPanelExpanded = !state.IsFilterPanelExpanded;
        ReloadMineralSurvey(context, ctx.ConnectionId, NavMode.Replace);
    }

    /// <summary>
    /// Only ids naming one of the threshold inputs are handled; any other id returns without
    /// clearing the status or re-rendering.
    /// </summary>
    private void HandleSetThreshold(IFeatureContext context, CommandContext ctx, object? payload)
    {
        MineralSurveySessionState state = MineralSurveyFeature.GetOrCreateSessionState(ctx.ConnectionId);
        string? id = TryGetPayloadString(payload, "id", "Id");
        if (string.IsNullOrWhiteSpace(id))
        {
            return;
        }

        // The text is stored trimmed but not parsed; MatchesFilters parses it on each render, so
        // text that does not parse acts as 0 (inactive).
        string value = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim();
        foreach (MineralColumnSpec column in MineralColumns)
        {
            if (string.Equals(id, $"ms_threshold_{column.Key}_amount", StringComparison.OrdinalIgnoreCase))
            {
                // The indexer read requires an entry for this key to exist already; only the
                // edited half of the amount/accessibility pair is replaced, the other half is
                // carried over.
                state.Thresholds[column.Key] = new MineralThresholdState(value, state.Thresholds[column.Key].AccessibilityText);
                state.StatusMessage = string.Empty;
                ReloadMineralSurvey(context, ctx.ConnectionId, NavMode.Replace);
                return;
            }

            if (string.Equals(id, $"ms_threshold_{column.Key}_access", StringComparison.OrdinalIgnoreCase))
            {
                state.Thresholds[column.Key] = new MineralThresholdState(state.Thresholds[column.Key].AmountText, value);
                state.StatusMessage = string.Empty;
                ReloadMineralSurvey(context, ctx.ConnectionId, NavMode.Replace);
                return;
            }
        }
    }

    /// <summary>
    /// An unknown widget id changes no filter but still clears the status and re-renders; an
    /// unrecognised value parses as Include.
    /// </summary>
    private void HandleSetBodyFilterMode(IFeatureContext context, CommandContext ctx, object? payload)
    {
        MineralSurveySessionState state = MineralSurveyFeature.GetOrCreateSessionState(ctx.ConnectionId);
        string? id = TryGetPayloadString(payload, "id", "Id");
        // The radio value string is mapped back through ParseFilterMode, the inverse of the
        // strings SetRadioGroup writes.
        MineralSurveyFilterMode mode = ParseFilterMode(UiPayloadParser.TryParseInputValue(payload));
        if (string.Equals(id, "ms_gas_giant_filter", StringComparison.OrdinalIgnoreCase))
        {
            state.GasGiantFilter = mode;
        }
        else if (string.Equals(id, "ms_asteroid_filter", StringComparison.OrdinalIgnoreCase))
        {
            state.AsteroidFilter = mode;
        }

        state.StatusMessage = string.Empty;
        ReloadMineralSurvey(context, ctx.ConnectionId, NavMode.Replace);
    }

    /// <summary>
    /// A missing or unparseable isChecked counts as unchecked; an id that matches no checkbox
    /// returns without re-rendering.
    /// </summary>
    private void HandleToggleOption(IFeatureContext context, CommandContext ctx, object? payload)
    {
        MineralSurveySessionState state = MineralSurveyFeature.GetOrCreateSessionState(ctx.ConnectionId);
        string? id = TryGetPayloadString(payload, "id", "Id");
        bool isChecked = TryGetPayloadBool(payload, "isChecked", "IsChecked") ?? false;

        if (string.Equals(id, "ms_hab_colour", StringComparison.OrdinalIgnoreCase))
        {
            state.HabColorEnabled = isChecked;
        }
        else if (string.Equals(id, "ms_om_eligible", StringComparison.OrdinalIgnoreCase))
        {
            state.OmEligibleOnly = isChecked;
        }
        else if (string.Equals(id, "ms_exclude_high_g", StringComparison.OrdinalIgnoreCase))
        {
            state.ExcludeHighGravity = isChecked;
        }
        else if (string.Equals(id, "ms_center_on_body", StringComparison.OrdinalIgnoreCase))
        {
            state.CenterOnSelectedBody = isChecked;
        }
        else if (string.Equals(id, "ms_center_on_system", StringComparison.OrdinalIgnoreCase))
        {
            state.CenterOnSelectedSystem = isChecked;
        }
        else
        {
            return;
        }

        state.StatusMessage = string.Empty;
        ReloadMineralSurvey(context, ctx.ConnectionId, NavMode.Replace);
    }

    /// <summary>
    /// As with thresholds, the raw trimmed text is stored and parsed later by
    /// ParseNonNegativeDouble, where blank, invalid or negative text means the filter is off.
    /// </summary>
    private void HandleSetNumericFilter(IFeatureContext context, CommandContext ctx, object? payload)
    {
        MineralSurveySessionState state = MineralSurveyFeature.GetOrCreateSessionState(ctx.ConnectionId);
        string? id = TryGetPayloadString(payload, "id", "Id");
        string value = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim();

        if (string.Equals(id, "ms_colony_cost_threshold", StringComparison.OrdinalIgnoreCase))
        {
            state.ColonyCostThresholdText = value;
        }
        else if (string.Equals(id, "ms_max_diameter", StringComparison.OrdinalIgnoreCase))
        {
            state.MaxDiameterText = value;
        }
        else if (string.Equals(id, "ms_min_gravity", StringComparison.OrdinalIgnoreCase))
        {
            state.MinGravityText = value;
        }
        else
        {
            return;
        }

        state.StatusMessage = string.Empty;
        ReloadMineralSurvey(context, ctx.ConnectionId, NavMode.Replace);
    }

    private void HandleClearSearch(IFeatureContext context, CommandContext ctx)
    {
        MineralSurveySessionState state = MineralSurveyFeature.GetOrCreateSessionState(ctx.ConnectionId);
        // The reset is done by the session state itself; this handler only clears the status and
        // re-renders.
        state.ResetSearchValues();
        state.StatusMessage = string.Empty;
        ReloadMineralSurvey(context, ctx.ConnectionId, NavMode.Replace);
    }

    /// <summary>
    /// The centering message goes to the client before the grid is re-rendered; when both centering
    /// options are on, centering on the body wins over centering on the system.
    /// </summary>
    private void HandleSelectBodyRow(IFeatureContext context, CommandContext ctx, object? payload)
    {
        MineralSurveySessionState state = MineralSurveyFeature.GetOrCreateSessionState(ctx.ConnectionId);
        EntityId bodyId = ParseBodyIdFromSelectionPayload(payload);
        state.SelectedBodyId = bodyId;
        state.StatusMessage = string.Empty;

        // A deselect or an unparseable payload stores EntityId.Invalid and skips centering, but
        // the grid still re-renders without a selection.
        if (bodyId != EntityId.Invalid)
        {
            if (state.CenterOnSelectedBody)
            {
                SendCenterOnBody(context, ctx.ConnectionId, bodyId);
            }
            else if (state.CenterOnSelectedSystem)
            {
                SendCenterOnSystem(context, ctx.ConnectionId, bodyId);
            }
        }

        ReloadMineralSurvey(context, ctx.ConnectionId, NavMode.Replace);
    }

    private void HandleToggleWideView(IFeatureContext context, CommandContext ctx)
    {
        MineralSurveySessionState state = MineralSurveyFeature.GetOrCreateSessionState(ctx.ConnectionId);
        state.WideView = !state.WideView;
        state.StatusMessage = string.Empty;
        ReloadMineralSurvey(context, ctx.ConnectionId, NavMode.Replace);
    }

    /// <summary>
    /// The body comes from the payload (context menu row) or else from the current selection, so
    /// the command works from both the menu and the button.
    /// </summary>
    private void HandleCreateColony(IFeatureContext context, CommandContext ctx, object? payload)
    {
        MineralSurveySessionState state = MineralSurveyFeature.GetOrCreateSessionState(ctx.ConnectionId);
        EntityId viewerRaceId = ResolveViewerRaceId(context.World, ctx.ConnectionId);
        EntityId bodyId = ParseEntityIdValue(payload);
        if (bodyId == EntityId.Invalid)
        {
            bodyId = state.SelectedBodyId;
        }

        // Both a body and a viewer race are needed; without either, the player gets a prompt
        // instead of an attempt.
        if (bodyId == EntityId.Invalid || viewerRaceId == EntityId.Invalid)
        {
            state.StatusMessage = "Select a body before creating a colony.";
            ReloadMineralSurvey(context, ctx.ConnectionId, NavMode.Replace);
            return;
        }

        // This is the same check that enables the button and the menu item, repeated here because
        // a row rendered earlier may be stale by the time the command arrives.
        BodyColonyActionState colonyAction = BodyContextMenuController.ResolveColonyActionState(context.World, bodyId, viewerRaceId);
        if (!colonyAction.IsEnabled)
        {
            state.StatusMessage = string.IsNullOrWhiteSpace(colonyAction.RejectionReason)
                ? "The selected body cannot be colonized."
                : colonyAction.RejectionReason!;
            ReloadMineralSurvey(context, ctx.ConnectionId, NavMode.Replace);
            return;
        }

        // The result message becomes the status whether or not the colony was founded, and the
        // body stays selected so the re-rendered row shows its new state.
        ColonyEstablishmentResult result = ColonyEstablishmentCommand.TryEstablishColony(context.World, bodyId, viewerRaceId, true);
        state.StatusMessage = result.Message;
        state.SelectedBodyId = bodyId;
        ReloadMineralSurvey(context, ctx.ConnectionId, NavMode.Replace);
    }

    /// <summary>
    /// Centers without changing state or re-rendering; with no id in the payload it falls back to
    /// the selected body.
    /// </summary>
    private void HandleCenterOnBody(IFeatureContext context, CommandContext ctx, object? payload)
    {
        EntityId bodyId = ParseEntityIdValue(payload);
        if (bodyId == EntityId.Invalid)
        {
            bodyId = MineralSurveyFeature.GetOrCreateSessionState(ctx.ConnectionId).SelectedBodyId;
        }

        SendCenterOnBody(context, ctx.ConnectionId, bodyId);
    }

    /// <summary>
    /// Besides centering, this narrows the grid to the body's system when that system id is
    /// positive, then re-renders so the filter change shows at once.
    /// </summary>
    private void HandleCenterOnSystem(IFeatureContext context, CommandContext ctx, object? payload)
    {
        MineralSurveySessionState state = MineralSurveyFeature.GetOrCreateSessionState(ctx.ConnectionId);
        EntityId bodyId = ParseEntityIdValue(payload);
        if (bodyId == EntityId.Invalid)
        {
            bodyId = state.SelectedBodyId;
        }

        if (bodyId == EntityId.Invalid)
        {
            return;
        }

        long systemId = ResolveBodySystemId(context.World, bodyId);
        if (systemId > 0)
        {
            state.SelectedSystemId = systemId;
        }

        SendCenterOnSystem(context, ctx.ConnectionId, bodyId);
        ReloadMineralSurvey(context, ctx.ConnectionId, NavMode.Replace);
    }

    private static void SetThresholdValues(WidgetDefinition layout, MineralSurveySessionState state)
    {
        // A missing entry falls back to the same defaults CreateDefaultThresholds uses, so every
        // threshold input gets a value.
        foreach (MineralColumnSpec column in MineralColumns)
        {
            MineralThresholdState threshold = state.Thresholds.TryGetValue(column.Key, out MineralThresholdState? value)
                ? value
                : new MineralThresholdState("0", "0.1");
            SetInputValue(layout, $"ms_threshold_{column.Key}_amount", threshold.AmountText);
            SetInputValue(layout, $"ms_threshold_{column.Key}_access", threshold.AccessibilityText);
        }
    }

    /// <summary>
    /// The written strings are the ones ParseFilterMode reads back; any mode other than Exclude or
    /// Only shows as "include".
    /// </summary>
    private static void SetRadioGroup(WidgetDefinition layout, string id, MineralSurveyFilterMode mode)
    {
        if (WidgetUtils.FindById(layout, id) is RadioGroupDefinition radioGroup)
        {
            radioGroup.SelectedValue = mode switch
            {
                MineralSurveyFilterMode.Exclude => "exclude",
                MineralSurveyFilterMode.Only => "only",
                _ => "include"
            };
        }
    }

    /// <summary>
    /// Both the option list and the selected value are set; the value must equal one option's Value
    /// text to appear selected.
    /// </summary>
    private static void SetSelect(WidgetDefinition layout, string id, List<SelectOptionDefinition> options, string value)
    {
        if (WidgetUtils.FindById(layout, id) is SelectDefinition select)
        {
            select.Options = options;
            select.Value = value;
        }
    }

    /// <summary>
    /// Each setter looks its widget up by id and checks its type; a missing widget or one of
    /// another type is skipped without error.
    /// </summary>
    private static void SetInputValue(WidgetDefinition layout, string id, string value)
    {
        if (WidgetUtils.FindById(layout, id) is InputDefinition input)
        {
            input.Value = value;
        }
    }

    private static void SetCheckbox(WidgetDefinition layout, string id, bool isChecked)
    {
        if (WidgetUtils.FindById(layout, id) is CheckboxDefinition checkbox)
        {
            checkbox.IsChecked = isChecked;
        }
    }

    /// <summary>
    /// Visibility defaults to shown, so callers pass false only to hide a label.
    /// </summary>
    private static void SetLabel(WidgetDefinition layout, string id, string text, bool isVisible = true)
    {
        if (WidgetUtils.FindById(layout, id) is LabelDefinition label)
        {
            label.Text = text;
            label.IsVisible = isVisible;
        }
    }

    private static void SetButtonText(WidgetDefinition layout, string id, string text)
    {
        if (WidgetUtils.FindById(layout, id) is ButtonDefinition button)
        {
            button.Text = text;
        }
    }

    private static void SetWidgetVisibility(WidgetDefinition layout, string id, bool isVisible)
    {
        WidgetDefinition? widget = WidgetUtils.FindById(layout, id);
        if (widget is not null)
        {
            widget.IsVisible = isVisible;
        }
    }

    /// <summary>
    /// Three outcomes: no button in the layout does nothing; no selected body hides and disables
    /// it; a selected body shows it, enabled only when the colony rules accept that body for the
    /// viewer race.
    /// </summary>
    private static void ApplyCreateColonyState(WidgetDefinition layout, IWorld world, MineralSurveySessionState state, EntityId viewerRaceId)
    {
        if (WidgetUtils.FindById(layout, "ms_create_colony") is not ButtonDefinition button)
        {
            return;
        }

        if (state.SelectedBodyId == EntityId.Invalid)
        {
            button.IsVisible = false;
            button.IsEnabled = false;
            return;
        }

        BodyColonyActionState colonyAction = BodyContextMenuController.ResolveColonyActionState(world, state.SelectedBodyId, viewerRaceId);
        button.IsVisible = true;
        button.IsEnabled = colonyAction.IsEnabled;
    }

    /// <summary>
    /// Example: species named "Kethari" and system id 0 give "Kethari · All Systems"; unnamed or
    /// unknown entities fall back to the literal names given here.
    /// </summary>
    private static string BuildContextText(EntityId speciesId, long systemId, IWorld world)
    {
        string speciesName = ResolveEntityName(world, speciesId.Id, "Player Species");
        string systemName = systemId <= 0 ? "All Systems" : ResolveEntityName(world, systemId, "Selected System");
        return $"{speciesName} · {systemName}";
    }

    /// <summary>
    /// Lists every entity that has both a race and a species component; ordering by IsViewerRace
    /// descending puts the viewer's own race first, then the rest alphabetically without regard to
    /// case.
    /// </summary>
    private static List<SelectOptionDefinition> BuildSpeciesOptions(IWorld world, EntityId viewerRaceId)
    {
        var options = new List<(long Id, string Name, bool IsViewerRace)>();
        world.ForEach<RaceComponent, SpeciesComponent>((raceId, ref race, ref _) =>
        {
            options.Add((raceId.Id, race.Name.ToString(), raceId == viewerRaceId));
        });

        return options.OrderByDescending(entry => entry.IsViewerRace)
            .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .Select(entry => new SelectOptionDefinition
            {
                Label = entry.Name,
                Value = entry.Id.ToString(CultureInfo.InvariantCulture)
            })
            .ToList();
    }

    /// <summary>
    /// Fallback chain: the requested species if it is still listed, else the viewer race if listed,
    /// else the first option, else Invalid when the list is empty; matching is on invariant id
    /// text.
    /// </summary>
    private static EntityId ResolveSelectedSpeciesId(EntityId requested, List<SelectOptionDefinition> options, EntityId viewerRaceId)
    {
        if (requested != EntityId.Invalid && options.Any(option => option.Value?.ToString() == requested.Id.ToString(CultureInfo.InvariantCulture)))
        {
            return requested;
        }

        if (viewerRaceId != EntityId.Invalid && options.Any(option => option.Value?.ToString() == viewerRaceId.Id.ToString(CultureInfo.InvariantCulture)))
        {
            return viewerRaceId;
        }

        if (options.Count == 0 || !long.TryParse(options[0].Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long fallbackId))
        {
            return EntityId.Invalid;
        }

        return new EntityId(fallbackId);
    }

    /// <summary>
    /// A missing entity or species component yields the default species, so the gravity, oxygen and
    /// colony cost calculations always have values to work with.
    /// </summary>
    private static SpeciesComponent ResolveSelectedSpecies(IWorld world, EntityId speciesId)
    {
        IEntityRef? entity = world.GetEntity(speciesId);
        return entity is not null && entity.Has<SpeciesComponent>()
            ? entity.Get<SpeciesComponent>()
            : SpeciesComponent.CreateDefault();
    }

    /// <summary>
    /// The faction found for the connection is preferred; otherwise the first race, in world
    /// iteration order, whose owning player is human.
    /// </summary>
    private static EntityId ResolveViewerRaceId(IWorld world, string connectionId)
    {
        EntityId factionId = SurveyVisibilityIndex.ResolveFactionIdForConnection(world, connectionId);
        if (factionId != EntityId.Invalid)
        {
            return factionId;
        }

        EntityId fallback = EntityId.Invalid;
        world.ForEach<RaceComponent>((raceId, ref race) =>
        {
            // ForEach offers no way to stop early, so once a match is found the remaining
            // callbacks return at once to keep the first match.
            if (fallback != EntityId.Invalid)
            {
                return;
            }

            IEntityRef? owner = world.GetEntity(race.OwnerPlayerId);
            if (owner?.Has<PlayerComponent>() == true && owner.Get<PlayerComponent>().IsHuman)
            {
                fallback = raceId;
            }
        });

        return fallback;
    }

    /// <summary>
    /// Only systems holding at least one body with a deposit the viewer has surveyed are listed,
    /// each once; a system without a usable name shows as "System {id}".
    /// </summary>
    private static List<SelectOptionDefinition> BuildSystemOptions(IWorld world, EntityId viewerRaceId, SurveyVisibilityIndex surveyVisibility)
    {
        var systems = new Dictionary<long, string>();

        world.ForEach<MineralDepositComponent>((_, ref deposit) =>
        {
            EntityId bodyId = NormalizeEntityId(deposit.BodyId);
            if (bodyId == EntityId.Invalid || !surveyVisibility.HasSurveyedBody(viewerRaceId, bodyId))
            {
                return;
            }

            long systemId = ResolveBodySystemId(world, bodyId);
            if (systemId <= 0 || systems.ContainsKey(systemId))
            {
                return;
            }

            systems[systemId] = ResolveEntityName(world, systemId, $"System {systemId.ToString(CultureInfo.InvariantCulture)}");
        });

        // "All Systems" always heads the list with an empty value; the named systems follow,
        // sorted by name without regard to case.
        var options = new List<SelectOptionDefinition>
        {
            new()
            {
                Label = "All Systems",
                Value = string.Empty
            }
        };

        options.AddRange(systems
            .OrderBy(entry => entry.Value, StringComparer.OrdinalIgnoreCase)
            .Select(entry => new SelectOptionDefinition
            {
                Label = entry.Value,
                Value = entry.Key.ToString(CultureInfo.InvariantCulture)
            }));

        return options;
    }

    /// <summary>
    /// Non-positive requests mean all systems; a positive id is kept only while it is still an
    /// option, otherwise it falls back to 0.
    /// </summary>
    private static long ResolveSelectedSystemId(long requested, List<SelectOptionDefinition> options)
    {
        if (requested <= 0)
        {
            return 0;
        }

        return options.Any(option => option.Value?.ToString() == requested.ToString(CultureInfo.InvariantCulture))
            ? requested
            : 0;
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces; null or any other text yields Include, which
    /// lets every body through.
    /// </summary>
    private static MineralSurveyFilterMode ParseFilterMode(string? rawValue) => rawValue?.Trim().ToLowerInvariant() switch
    {
        "exclude" => MineralSurveyFilterMode.Exclude,
        "only" => MineralSurveyFilterMode.Only,
        _ => MineralSurveyFilterMode.Include
    };

    /// <summary>
    /// Tries, in order, the typed entity parser, then the string properties entityId, bodyEntityId
    /// and id, then the input value, and accepts only positive ids; a payload like
    /// {"id":"ms_species_select","value":"42"} fails the id step as non-numeric and yields 42 from
    /// the value.
    /// </summary>
    private static EntityId ParseEntityIdValue(object? payload)
    {
        EntityId? parsed = UiPayloadParser.TryParseEntityIdValue(payload);
        if (parsed.HasValue && parsed.Value != EntityId.Invalid)
        {
            return NormalizeEntityId(parsed.Value);
        }

        string? raw = UiPayloadParser.TryGetStringProperty(payload, "entityId")
            ?? UiPayloadParser.TryGetStringProperty(payload, "bodyEntityId")
            ?? UiPayloadParser.TryGetStringProperty(payload, "id");
        if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out long asLong) && asLong > 0)
        {
            return new EntityId(asLong);
        }

        string? inputValue = UiPayloadParser.TryParseInputValue(payload);
        return long.TryParse(inputValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out long fromValue) && fromValue > 0
            ? new EntityId(fromValue)
            : EntityId.Invalid;
    }

    /// <summary>
    /// Unparseable or missing input returns 0, which callers read as "all systems".
    /// </summary>
    private static long ParseLongValue(object? payload)
    {
        string? raw = UiPayloadParser.TryParseInputValue(payload);
        return long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out long result)
            ? result
            : 0;
    }

    /// <summary>
    /// The data-grid selection format is tried first; other payload shapes fall back to the general
    /// entity id parsing.
    /// </summary>
    private static EntityId ParseBodyIdFromSelectionPayload(object? payload)
    {
        EntityId? selectedId = UiPayloadParser.TryParseSelectedEntityIdFromDataGridPayload(payload);
        return selectedId ?? ParseEntityIdValue(payload);
    }

    /// <summary>
    /// Non-object payloads yield null; listing both "id" and "Id" covers either casing of the
    /// property name, first match winning.
    /// </summary>
    private static string? TryGetPayloadString(object? payload, params string[] propertyNames)
    {
        if (payload is not JsonElement element || element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return TryGetPropertyString(element, propertyNames);
    }

    /// <summary>
    /// Accepts JSON booleans and the strings "true"/"false"; a property of any other kind is
    /// skipped and the next name is tried, and null means none of them gave a bool.
    /// </summary>
    private static bool? TryGetPayloadBool(object? payload, params string[] propertyNames)
    {
        if (payload is not JsonElement element || element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (string propertyName in propertyNames)
        {
            if (!element.TryGetProperty(propertyName, out JsonElement value))
            {
                continue;
            }

            if (value.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (value.ValueKind == JsonValueKind.False)
            {
                return false;
            }

            if (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out bool parsed))
            {
                return parsed;
            }
        }

        return null;
    }

    /// <summary>
    /// A number is returned as its raw JSON text, so numeric ids reach long.TryParse in the same
    /// form as string ids.
    /// </summary>
    private static string? TryGetPropertyString(JsonElement element, params string[] propertyNames)
    {
        foreach (string propertyName in propertyNames)
        {
            if (!element.TryGetProperty(propertyName, out JsonElement value))
            {
                continue;
            }

            if (value.ValueKind is JsonValueKind.String or JsonValueKind.Number)
            {
                return value.ToString();
            }
        }

        return null;
    }

    /// <summary>
    /// Nothing is sent when the body has no view visuals; otherwise the client gets the body's
    /// stored world coordinates under WorldX and WorldY.
    /// </summary>
    private static void SendCenterOnBody(IFeatureContext context, string connectionId, EntityId bodyId)
    {
        IEntityRef? body = context.World.GetEntity(bodyId);
        if (body is null || !body.Has<SystemViewVisualsComponent>())
        {
            return;
        }

        SystemViewVisualsComponent visuals = body.Get<SystemViewVisualsComponent>();
        context.Network.SendToConnection(connectionId, "SystemView.CenterOn", new
        {
            WorldX = visuals.WorldXAu,
            WorldY = visuals.WorldYAu
        });
    }

    /// <summary>
    /// A body with no positive system id sends nothing; a system without view visuals gets a
    /// centering message at the origin (0, 0).
    /// </summary>
    private static void SendCenterOnSystem(IFeatureContext context, string connectionId, EntityId bodyId)
    {
        long systemId = ResolveBodySystemId(context.World, bodyId);
        if (systemId <= 0)
        {
            return;
        }

        IEntityRef? system = context.World.GetEntity(new EntityId(systemId));
        if (system is not null && system.Has<SystemViewVisualsComponent>())
        {
            SystemViewVisualsComponent visuals = system.Get<SystemViewVisualsComponent>();
            context.Network.SendToConnection(connectionId, "SystemView.CenterOn", new
            {
                WorldX = visuals.WorldXAu,
                WorldY = visuals.WorldYAu
            });
            return;
        }

        context.Network.SendToConnection(connectionId, "SystemView.CenterOn", new
        {
            WorldX = 0f,
            WorldY = 0f
        });
    }

    private static long ResolveBodySystemId(IWorld world, EntityId bodyId)
        => DetectionSupport.ResolveBodySystemId(world, bodyId);

    /// <summary>
    /// Ids at or below zero and unknown entities return the fallback; a metadata name is preferred,
    /// then a race name, and blank names are skipped.
    /// </summary>
    private static string ResolveEntityName(IWorld world, long entityId, string fallback)
    {
        if (entityId <= 0)
        {
            return fallback;
        }

        IEntityRef? entity = world.GetEntity(new EntityId(entityId));
        if (entity is null)
        {
            return fallback;
        }

        if (entity.Has<MetadataComponent>())
        {
            string name = entity.Get<MetadataComponent>().Name.ToString();
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }
        }

        if (entity.Has<RaceComponent>())
        {
            string raceName = entity.Get<RaceComponent>().Name.ToString();
            if (!string.IsNullOrWhiteSpace(raceName))
            {
                return raceName;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Rebuilds the id from its numeric Id, so comparisons here match ids that this class builds
    /// from raw longs.
    /// </summary>
    private static EntityId NormalizeEntityId(EntityId entityId)
        => entityId == EntityId.Invalid ? EntityId.Invalid : new EntityId(entityId.Id);

    /// <summary>
    /// Gives three identity columns, five more in wide view, then two per mineral: 25 columns
    /// normally or 30 wide. Display fields hold formatted text, and SortField points at the numeric
    /// keys BuildRow writes so sorting stays numeric.
    /// </summary>
    private static List<DataGridColumnDefinition> BuildColumns(bool wideView)
    {
        var columns = new List<DataGridColumnDefinition>
        {
            new()
            {
                Header = "System",
                Field = "system_name",
                Width = "120px"
            },
            new()
            {
                Header = "Body",
                Field = "body_name",
                Width = "140px"
            },
            new()
            {
                Header = "Col. Cost",
                Field = "colony_cost",
                SortField = "colony_cost_sort",
                Width = "90px",
                Align = "Right"
            }
        };

        if (wideView)
        {
            columns.AddRange(new[]
            {
                new DataGridColumnDefinition
                {
                    Header = "Atmosphere",
                    Field = "atmosphere",
                    Width = "140px"
                },
                new DataGridColumnDefinition
                {
                    Header = "Pressure",
                    Field = "pressure",
                    SortField = "pressure_sort",
                    Width = "80px",
                    Align = "Right"
                },
                new DataGridColumnDefinition
                {
                    Header = "Diameter",
                    Field = "diameter",
                    SortField = "diameter_sort",
                    Width = "90px",
                    Align = "Right"
                },
                new DataGridColumnDefinition
                {
                    Header = "Gravity",
                    Field = "gravity",
                    SortField = "gravity_sort",
                    Width = "80px",
                    Align = "Right"
                },
                new DataGridColumnDefinition
                {
                    Header = "Col. Area",
                    Field = "colony_area",
                    SortField = "colony_area_sort",
                    Width = "90px",
                    Align = "Right"
                }
            });
        }

        foreach (MineralColumnSpec column in MineralColumns)
        {
            columns.Add(new DataGridColumnDefinition
            {
                Header = column.ShortLabel,
                Field = $"{column.Key}_amount",
                SortField = $"{column.Key}_amount_sort",
                Width = "70px",
                Align = "Center"
            });
            columns.Add(new DataGridColumnDefinition
            {
                Header = ".Ac",
                Field = $"{column.Key}_access",
                SortField = $"{column.Key}_access_sort",
                Width = "40px",
                Align = "Right"
            });
        }

        return columns;
    }

    /// <summary>
    /// Group fields must list the same field names BuildColumns produces for the same wideView
    /// flag, or the headers would not line up with the columns.
    /// </summary>
    private static List<DataGridColumnGroupDefinition> BuildColumnGroups(bool wideView)
    {
        var groups = new List<DataGridColumnGroupDefinition>
        {
            new()
            {
                Key = "identity",
                Header = "Identity",
                Fields = ["system_name", "body_name", "colony_cost"]
            }
        };

        if (wideView)
        {
            groups.Add(new DataGridColumnGroupDefinition
            {
                Key = "details",
                Header = "Details",
                Fields = ["atmosphere", "pressure", "diameter", "gravity", "colony_area"]
            });
        }

        groups.Add(new DataGridColumnGroupDefinition
        {
            Key = "minerals",
            Header = "Minerals",
            Fields = MineralColumns.SelectMany(column => new[]
            {
                $"{column.Key}_amount",
                $"{column.Key}_access"
            }).ToList()
        });

        return groups;
    }

    /// <summary>
    /// Runs gather, build, count, filter, sort and format in that order; totalCount is taken before
    /// MatchesFilters so the footer can show how many rows the filters removed.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildRows(
        IWorld world,
        IRegistry<GameResource> mineralResources,
        EntityId viewerRaceId,
        SpeciesComponent selectedSpecies,
        MineralSurveySessionState state,
        out int filteredCount,
        out int totalCount)
    {
        SurveyVisibilityIndex surveyVisibility = SurveyVisibilityIndex.Build(world);
        Dictionary<long, Dictionary<string, MineralDepositSnapshot>> depositsByBody = BuildDepositsByBody(world, mineralResources, viewerRaceId, surveyVisibility);
        List<MineralSurveyBodyRow> rows = BuildBodyRows(world, viewerRaceId, selectedSpecies, state, depositsByBody);
        totalCount = rows.Count;

        var filteredRows = rows.Where(row => MatchesFilters(row, state, selectedSpecies)).ToList();
        // The mineral with the largest amount threshold decides the sort, so the bodies richest in
        // what the player is looking for come first.
        string? dominantMineralKey = ResolveDominantMineralKey(state);
        SortRows(filteredRows, dominantMineralKey);

        filteredCount = filteredRows.Count;

        return filteredRows.Select(row => BuildRow(row, state, selectedSpecies)).ToList();
    }

    /// <summary>
    /// Produces one case-insensitive mineral map per body id; deposits on bodies the viewer has not
    /// surveyed, or of minerals that match no column, are dropped.
    /// </summary>
    private static Dictionary<long, Dictionary<string, MineralDepositSnapshot>> BuildDepositsByBody(
        IWorld world,
        IRegistry<GameResource> mineralResources,
        EntityId viewerRaceId,
        SurveyVisibilityIndex surveyVisibility)
    {
        Dictionary<int, MineralColumnSpec> handleLookup = BuildMineralHandleLookup(mineralResources);

        var depositsByBody = new Dictionary<long, Dictionary<string, MineralDepositSnapshot>>();
        world.ForEach<MineralDepositComponent>((_, ref deposit) =>
        {
            EntityId bodyId = NormalizeEntityId(deposit.BodyId);
            if (bodyId == EntityId.Invalid || !surveyVisibility.HasSurveyedBody(viewerRaceId, bodyId))
                return;

            if (!handleLookup.TryGetValue(deposit.MineralId, out MineralColumnSpec column))
                return;

            if (!depositsByBody.TryGetValue(bodyId.Id, out Dictionary<string, MineralDepositSnapshot>? mineralMap))
            {
                mineralMap = new Dictionary<string, MineralDepositSnapshot>(StringComparer.OrdinalIgnoreCase);
                depositsByBody[bodyId.Id] = mineralMap;
            }

            // Negative amounts and accessibility clamp to 0; if a body has two deposits of the
            // same mineral, the one visited later by ForEach replaces the earlier.
            mineralMap[column.Key] = new MineralDepositSnapshot(
                Math.Max(0, deposit.CurrentAmount),
                Math.Max(0, deposit.Accessibility),
                column.DisplayName);
        });

        return depositsByBody;
    }

    /// <summary>
    /// Maps each resource's registry index, the value deposits carry as MineralId, to its column. A
    /// resource matches when its normalized name or id equals or ends with the normalized display
    /// name, so an id such as "raw_sorium" (token "rawsorium") matches Sorium.
    /// </summary>
    private static Dictionary<int, MineralColumnSpec> BuildMineralHandleLookup(IRegistry<GameResource> resources)
    {
        var lookup = new Dictionary<int, MineralColumnSpec>();
        foreach (string resourceId in resources.GetAllIds())
        {
            if (!resources.TryGet(resourceId, out GameResource? resource))
            {
                continue;
            }

            string normalizedName = NormalizeToken(resource.Name);
            string normalizedId = NormalizeToken(resource.Id);
            MineralColumnSpec match = MineralColumns.FirstOrDefault(spec =>
            {
                string displayToken = NormalizeToken(spec.DisplayName);
                return string.Equals(normalizedName, displayToken, StringComparison.Ordinal)
                    || string.Equals(normalizedId, displayToken, StringComparison.Ordinal)
                    || normalizedId.EndsWith(displayToken, StringComparison.Ordinal)
                    || normalizedName.EndsWith(displayToken, StringComparison.Ordinal);
            });

            // FirstOrDefault returns a default struct with a null Key when nothing matches, so the
            // blank check is what filters out resources that are not survey minerals.
            if (!string.IsNullOrWhiteSpace(match.Key))
            {
                lookup[resources.GetIndex(resource.Id)] = match;
            }
        }

        return lookup;
    }

    private static List<MineralSurveyBodyRow> BuildBodyRows(
        IWorld world,
        EntityId viewerRaceId,
        SpeciesComponent selectedSpecies,
        MineralSurveySessionState state,
        IReadOnlyDictionary<long, Dictionary<string, MineralDepositSnapshot>> depositsByBody)
    {
        var rows = new List<MineralSurveyBodyRow>();
        IEntityRef? speciesEntity = world.GetEntity(state.SelectedSpeciesId);
        // The orbital mining limit comes from the selected species' production rates, clamped to
        // 0, or 100.0 when it has none.
        double maxOrbitalMiningDiameter = speciesEntity is not null && speciesEntity.Has<RaceProductionRates>()
            ? Math.Max(0.0, speciesEntity.Get<RaceProductionRates>().MaxOrbitalMiningDiameter)
            : 100.0;

        foreach ((long bodyRawId, Dictionary<string, MineralDepositSnapshot> deposits) in depositsByBody)
        {
            var bodyId = new EntityId(bodyRawId);
            IEntityRef? body = world.GetEntity(bodyId);
            // Deposits on entities that are not celestial bodies are skipped and never counted.
            if (body is null || !body.Has<CelestialBodyComponent>())
            {
                continue;
            }

            CelestialBodyComponent celestialBody = body.Get<CelestialBodyComponent>();
            long systemId = ResolveBodySystemId(world, bodyId);
            // The system restriction is applied here rather than in MatchesFilters, so it also
            // narrows totalCount.
            if (state.SelectedSystemId > 0 && systemId != state.SelectedSystemId)
            {
                continue;
            }

            double colonyCost = ResolveColonyCost(world, body, selectedSpecies);
            double surfaceGravity = body.Has<BodyEnvironmentComponent>() ? body.Get<BodyEnvironmentComponent>().SurfaceGravity : 0;
            double diameterKm = ResolveDiameterInKm(body, celestialBody);
            bool hasColony = body.Has<ColonyComponent>();
            // Example with ideal gravity 1.0 and tolerance 0.3: gravity 0.5 is low, 1.4 is high,
            // 1.0 is neither; gravity 0, which is also what a body without environment data gets,
            // is never counted as low.
            bool isLowGravity = surfaceGravity > 0
                && surfaceGravity < Math.Max(0.0, selectedSpecies.IdealGravity - selectedSpecies.GravityTolerance);
            bool isHighGravity = surfaceGravity > selectedSpecies.IdealGravity + selectedSpecies.GravityTolerance;
            // A body of unknown diameter has 0 km and so counts as eligible.
            bool isOmEligible = diameterKm <= maxOrbitalMiningDiameter;
            // The colony check is done once per row here and kept for the context menu's disabled
            // state.
            BodyColonyActionState colonyAction = BodyContextMenuController.ResolveColonyActionState(world, bodyId, viewerRaceId);

            rows.Add(new MineralSurveyBodyRow(
                bodyId,
                systemId,
                ResolveEntityName(world, systemId, $"System {systemId.ToString(CultureInfo.InvariantCulture)}"),
                BuildBodyName(body, hasColony),
                celestialBody.Type,
                colonyCost,
                surfaceGravity,
                diameterKm,
                isOmEligible,
                isHighGravity,
                isLowGravity,
                hasColony,
                body.Has<BodyEnvironmentComponent>() ? body.Get<BodyEnvironmentComponent>() : null,
                deposits,
                colonyAction,
                state.SelectedBodyId == bodyId));
        }

        return rows;
    }

    /// <summary>
    /// Each numeric filter is off when its text parses to 0, so blank, invalid or negative input
    /// disables it; the first failing test rejects the row.
    /// </summary>
    private static bool MatchesFilters(MineralSurveyBodyRow row, MineralSurveySessionState state, SpeciesComponent selectedSpecies)
    {
        // Ice giants are grouped with gas giants, so "only" keeps both types and "exclude" removes
        // both.
        if (!MatchesTypeFilter(row.BodyType, state.GasGiantFilter, row.BodyType is CelestialType.GasGiant or CelestialType.IceGiant))
        {
            return false;
        }

        if (!MatchesTypeFilter(row.BodyType, state.AsteroidFilter, row.BodyType == CelestialType.Asteroid))
        {
            return false;
        }

        double colonyThreshold = ParseNonNegativeDouble(state.ColonyCostThresholdText);
        if (colonyThreshold > 0 && row.ColonyCost > colonyThreshold)
        {
            return false;
        }

        double maxDiameter = ParseNonNegativeDouble(state.MaxDiameterText);
        if (maxDiameter > 0 && row.DiameterKm > maxDiameter)
        {
            return false;
        }

        double minGravity = ParseNonNegativeDouble(state.MinGravityText);
        if (minGravity > 0 && row.SurfaceGravity < minGravity)
        {
            return false;
        }

        if (state.OmEligibleOnly && !row.IsOmEligible)
        {
            return false;
        }

        if (state.ExcludeHighGravity && row.IsHighGravity)
        {
            return false;
        }

        foreach (MineralColumnSpec column in MineralColumns)
        {
            if (!state.Thresholds.TryGetValue(column.Key, out MineralThresholdState? threshold))
            {
                continue;
            }

            double amountLimit = ParseNonNegativeDouble(threshold.AmountText);
            double accessibilityLimit = ParseNonNegativeDouble(threshold.AccessibilityText);
            // A threshold is active when its amount is above 0 or its accessibility is above 0.1;
            // the default pair ("0", "0.1") is inactive.
            if (amountLimit <= 0 && accessibilityLimit <= 0.1)
            {
                continue;
            }

            // An active threshold needs the deposit to exist: with amount "1000", a body without
            // that mineral fails, one with 800 fails, and one with 1200 passes if its
            // accessibility also meets the limit.
            if (!row.Deposits.TryGetValue(column.Key, out MineralDepositSnapshot deposit))
            {
                return false;
            }

            if (deposit.Amount < amountLimit)
            {
                return false;
            }

            if (deposit.Accessibility < accessibilityLimit)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Include lets every body through whatever isMatch says; Exclude and Only test the flag the
    /// caller computed for the body's type.
    /// </summary>
    private static bool MatchesTypeFilter(CelestialType bodyType, MineralSurveyFilterMode filterMode, bool isMatch)
    {
        return filterMode switch
        {
            MineralSurveyFilterMode.Exclude => !isMatch,
            MineralSurveyFilterMode.Only => isMatch,
            _ => true
        };
    }

    /// <summary>
    /// Picks the mineral with the highest positive amount threshold; OrderByDescending is stable,
    /// so on a tie the earlier column in MineralColumns wins, and null means all thresholds are 0.
    /// </summary>
    private static string? ResolveDominantMineralKey(MineralSurveySessionState state)
    {
        var dominant = MineralColumns
            .Select(column => new
            {
                Key = column.Key,
                Threshold = state.Thresholds.TryGetValue(column.Key, out MineralThresholdState? threshold)
                    ? ParseNonNegativeDouble(threshold.AmountText)
                    : 0
            })
            .OrderByDescending(entry => entry.Threshold)
            .FirstOrDefault();

        return dominant is null || dominant.Threshold <= 0 ? null : dominant.Key;
    }

    /// <summary>
    /// With a dominant mineral, rows sort by that amount descending, bodies lacking it count as 0
    /// and sink to the bottom, and ties fall back to system then body name.
    /// </summary>
    private static void SortRows(List<MineralSurveyBodyRow> rows, string? dominantMineralKey)
    {
        if (!string.IsNullOrWhiteSpace(dominantMineralKey))
        {
            rows.Sort((left, right) =>
            {
                double leftAmount = left.Deposits.TryGetValue(dominantMineralKey, out MineralDepositSnapshot leftDeposit) ? leftDeposit.Amount : 0;
                double rightAmount = right.Deposits.TryGetValue(dominantMineralKey, out MineralDepositSnapshot rightDeposit) ? rightDeposit.Amount : 0;
                int compare = rightAmount.CompareTo(leftAmount);
                return compare != 0 ? compare : CompareFallback(left, right);
            });
            return;
        }

        // List.Sort is not stable, so rows equal on system and body name have no fixed relative
        // order.
        rows.Sort(CompareFallback);
    }

    private static int CompareFallback(MineralSurveyBodyRow left, MineralSurveyBodyRow right)
    {
        int systemCompare = string.Compare(left.SystemName, right.SystemName, StringComparison.OrdinalIgnoreCase);
        if (systemCompare != 0)
        {
            return systemCompare;
        }

        return string.Compare(left.BodyName, right.BodyName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The body id is written under both "id" and "entityId"; PopulateLayout reads "entityId" to
    /// keep the selection valid, and each display field has a numeric _sort twin for the grid.
    /// </summary>
    private static Dictionary<string, object?> BuildRow(MineralSurveyBodyRow row, MineralSurveySessionState state, SpeciesComponent selectedSpecies)
    {
        var values = new Dictionary<string, object?>
        {
            ["id"] = row.BodyId.Id,
            ["entityId"] = row.BodyId.Id,
            ["systemId"] = row.SystemId,
            ["system_name"] = row.SystemName,
            ["body_name"] = row.BodyName,
            ["colony_cost"] = FormatColonyCost(row.ColonyCost, row.IsLowGravity),
            ["colony_cost_sort"] = row.ColonyCost,
            ["IsSelected"] = row.IsSelected
        };

        // Detail fields are written only in wide view, matching the extra columns BuildColumns
        // adds for the same flag.
        if (state.WideView)
        {
            values["atmosphere"] = FormatAtmosphere(row.Environment);
            values["pressure"] = FormatPressure(row.Environment, selectedSpecies);
            values["pressure_sort"] = row.Environment?.AtmosphericPressure ?? 0;
            values["diameter"] = row.DiameterKm > 0 ? FormatHelper.FormatInteger(row.DiameterKm) : "-";
            values["diameter_sort"] = row.DiameterKm;
            // Gravity below 0.1, including the 0 given to bodies without environment data, shows
            // "-" while still sorting by its raw value.
            values["gravity"] = row.SurfaceGravity >= 0.1 ? FormatHelper.FormatFixedDecimal(row.SurfaceGravity, 3) : "-";
            values["gravity_sort"] = row.SurfaceGravity;
            // Example: a body of 0 km diameter gets whatever capacity the growth rules give for 0
            // km; a non-positive result shows "0.00".
            double colonyArea = ResolveColonyArea(row.DiameterKm, row.ColonyCost);
            values["colony_area"] = colonyArea > 0 ? FormatHelper.FormatFixedDecimal(colonyArea, 2) : "0.00";
            values["colony_area_sort"] = colonyArea;
        }

        foreach (MineralColumnSpec mineralColumn in MineralColumns)
        {
            if (row.Deposits.TryGetValue(mineralColumn.Key, out MineralDepositSnapshot deposit))
            {
                values[$"{mineralColumn.Key}_amount"] = FormatHelper.FormatInteger(deposit.Amount);
                values[$"{mineralColumn.Key}_amount_sort"] = deposit.Amount;
                values[$"{mineralColumn.Key}_access"] = FormatHelper.FormatFixedDecimal(deposit.Accessibility, 1);
                values[$"{mineralColumn.Key}_access_sort"] = deposit.Accessibility;
                continue;
            }

            // A missing mineral shows "-" with an empty accessibility cell and sorts as 0, so such
            // bodies sit at the bottom of a descending column.
            values[$"{mineralColumn.Key}_amount"] = "-";
            values[$"{mineralColumn.Key}_amount_sort"] = 0.0;
            values[$"{mineralColumn.Key}_access"] = string.Empty;
            values[$"{mineralColumn.Key}_access_sort"] = 0.0;
        }

        // The class is added only when habitability colouring is on and the cost falls in a
        // coloured band; otherwise "Classes" is left out of the row.
        if (state.HabColorEnabled)
        {
            string className = ResolveHabitabilityClass(row, selectedSpecies);
            if (!string.IsNullOrWhiteSpace(className))
            {
                values["Classes"] = new[] { className };
            }
        }

        // Double-click and the context menu send {entityId} payloads, the shape ParseEntityIdValue
        // reads first among string properties.
        DataGridRowHelper.SetDoubleClickCommand(values, "core.mineral_survey.center_on_body", new { entityId = row.BodyId.Id });
        DataGridRowHelper.AddContextMenuItems(values, BuildContextMenu(row));
        return values;
    }

    /// <summary>
    /// Bands: a cost below 2 is ideal, from 2 to below 3 is marginal, from 3 to below 6 is hostile
    /// only when gravity is above ideal plus tolerance, and anything else is uncoloured; for
    /// example 4.5 with high gravity is hostile, 4.5 with normal gravity gets no class.
    /// </summary>
    private static string ResolveHabitabilityClass(MineralSurveyBodyRow row, SpeciesComponent selectedSpecies)
    {
        if (row.ColonyCost < 0)
        {
            return string.Empty;
        }

        if (row.ColonyCost < 2)
        {
            return "ps-grid-row--hab-ideal";
        }

        if (row.ColonyCost < 3)
        {
            return "ps-grid-row--hab-marginal";
        }

        if (row.ColonyCost < 6 && row.SurfaceGravity > selectedSpecies.IdealGravity + selectedSpecies.GravityTolerance)
        {
            return "ps-grid-row--hab-hostile";
        }

        return string.Empty;
    }

    /// <summary>
    /// Every row gets the same three items; "Establish Colony" is disabled from the colony check
    /// taken when the row was built.
    /// </summary>
    private static List<MenuItemDefinition> BuildContextMenu(MineralSurveyBodyRow row)
        => new()
        {
            new MenuItemDefinition
            {
                Text = "Centre on Map",
                Command = "core.mineral_survey.center_on_body",
                CommandPayload = new { entityId = row.BodyId.Id }
            },
            new MenuItemDefinition
            {
                Text = "Centre on System",
                Command = "core.mineral_survey.center_on_system",
                CommandPayload = new { entityId = row.BodyId.Id }
            },
            new MenuItemDefinition
            {
                Text = "Establish Colony",
                Command = "core.mineral_survey.create_colony",
                CommandPayload = new { entityId = row.BodyId.Id },
                IsDisabled = !row.ColonyAction.IsEnabled
            }
        };

    /// <summary>
    /// A stored colony cost component wins, clamped to 0; a body with no environment data costs 0;
    /// otherwise the cost is computed for the selected species by the population growth rules.
    /// </summary>
    private static double ResolveColonyCost(IWorld world, IEntityRef entity, SpeciesComponent selectedSpecies)
    {
        if (entity.Has<ColonyCostComponent>())
        {
            return Math.Max(0, entity.Get<ColonyCostComponent>().ColonyCost);
        }

        if (!entity.Has<BodyEnvironmentComponent>())
        {
            return 0;
        }

        return PopulationGrowthRules.ComputeColonyCost(world, entity, entity.Get<BodyEnvironmentComponent>(), selectedSpecies, 1);
    }

    /// <summary>
    /// A dimensions component is preferred; otherwise the diameter is taken as twice the body's
    /// radius, clamped to 0.
    /// </summary>
    private static double ResolveDiameterInKm(IEntityRef entity, CelestialBodyComponent body)
    {
        if (entity.Has<DimensionsComponent>())
        {
            return Math.Max(0, entity.Get<DimensionsComponent>().DiameterInKm);
        }

        return Math.Max(0, body.Radius * 2.0);
    }

    /// <summary>
    /// Bodies without metadata show as "Body {id}"; the "(C)" suffix marks an existing colony and
    /// also affects sorting by body name.
    /// </summary>
    private static string BuildBodyName(IEntityRef entity, bool hasColony)
    {
        string name = entity.Has<MetadataComponent>()
            ? entity.Get<MetadataComponent>().Name.ToString()
            : $"Body {entity.Id.Id.ToString(CultureInfo.InvariantCulture)}";

        return hasColony ? $"{name}(C)" : name;
    }

    /// <summary>
    /// Two invariant decimals with " LG" for low gravity, for example 1.5 on a low gravity body
    /// gives "1.50 LG".
    /// </summary>
    private static string FormatColonyCost(double colonyCost, bool isLowGravity)
    {
        string formatted = colonyCost.ToString("0.00", CultureInfo.InvariantCulture);
        return isLowGravity ? $"{formatted} LG" : formatted;
    }

    /// <summary>
    /// Bodies without environment data or with no pressure show "-"; otherwise the oxygen fraction
    /// shows as a percentage, for example 0.21 gives "O2 21%", formatted with the current culture.
    /// </summary>
    private static string FormatAtmosphere(BodyEnvironmentComponent? environment)
    {
        if (environment is null || environment.Value.AtmosphericPressure <= 0)
        {
            return "-";
        }

        return $"O2 {environment.Value.OxygenFraction * 100.0:0.#}%";
    }

    /// <summary>
    /// " F" is appended when oxygen is within the species tolerance of its ideal and pressure is at
    /// least 0.5; for example ideal 0.21, tolerance 0.1, oxygen 0.25 and pressure 1 give "1 F".
    /// </summary>
    private static string FormatPressure(BodyEnvironmentComponent? environment, SpeciesComponent species)
    {
        if (environment is null || environment.Value.AtmosphericPressure <= 0)
        {
            return "-";
        }

        string starred = Math.Abs(environment.Value.OxygenFraction - species.IdealOxygen) <= species.OxygenTolerance
            && environment.Value.AtmosphericPressure >= 0.5
            ? " F"
            : string.Empty;

        return $"{environment.Value.AtmosphericPressure.ToString("0.##", CultureInfo.InvariantCulture)}{starred}";
    }

    /// <summary>
    /// The population capacity from the growth rules is divided by 1e11 to give the shown colony
    /// area.
    /// </summary>
    private static double ResolveColonyArea(double diameterKm, double colonyCost)
    {
        double population = PopulationGrowthRules.ComputePopulationCapacity(diameterKm, colonyCost);
        return population / 1e11;
    }

    private static double ParseNonNegativeDouble(string? rawValue)
    {
        // Blank input returns 0, the value every caller reads as "filter off".
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return 0;
        }

        // Invariant culture without group separators is tried first, so "1.5" works everywhere. The
        // current culture is the fallback for input such as "1,5". Negative values clamp to 0.
        return double.TryParse(rawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            || double.TryParse(rawValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value)
            ? Math.Max(0, value)
            : 0;
    }

    /// <summary>
    /// Keeps letters and digits only and lower-cases them, so "Raw Sorium" becomes "rawsorium";
    /// null or blank input gives an empty string.
    /// </summary>
    private static string NormalizeToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    /// <summary>
    /// Holds a deposit's clamped amount and accessibility per body and mineral, so filtering,
    /// sorting and formatting read one copy per render.
    /// </summary>
    private readonly record struct MineralDepositSnapshot(double Amount, double Accessibility, string MineralName);

    /// <summary>
    /// Holds one body's values computed once per render in BuildBodyRows and read by filtering,
    /// sorting and BuildRow; IsSelected is set before PopulateLayout checks that the selected body
    /// is still in the grid.
    /// </summary>
    private readonly record struct MineralSurveyBodyRow(
        EntityId BodyId,
        long SystemId,
        string SystemName,
        string BodyName,
        CelestialType BodyType,
        double ColonyCost,
        double SurfaceGravity,
        double DiameterKm,
        bool IsOmEligible,
        bool IsHighGravity,
        bool IsLowGravity,
        bool HasColony,
        BodyEnvironmentComponent? Environment,
        IReadOnlyDictionary<string, MineralDepositSnapshot> Deposits,
        BodyColonyActionState ColonyAction,
        bool IsSelected);
}

/*
 * Runs the race editor screen, keeping one editing state and one error list per connection in
 * static dictionaries whose keys ignore case. Four tables map control ids to getter and setter
 * pairs: ReloadEditor reads through them to fill a fresh copy of the screen, and SetField writes
 * one change through them and then redraws. Confirm validates the state, then either stores the
 * errors and redraws or builds a creation request and closes the session. State is created only by
 * GetOrCreateState, which ReloadEditor calls, so the set and confirm commands do nothing for a
 * connection that has not been shown the editor.
 */
using System.Globalization;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.Driver;
using Torlavan4X.Core.Features.Naming;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.Race;

/// <summary>
/// The race editor screen (race_editor asset): one <see cref="RaceEditorState"/> per connection,
/// edited field by field through core.race_editor.set and finished with core.race_editor.confirm.
/// Confirming hands the creation request to the state's OnRaceCompleted callback (the new-game
/// flow), or creates the race in the world when the editor was opened without one.
/// </summary>
[Feature("torlavan4x.core.race_editor")]
[FeatureDependency(typeof(CoreFeature))]
public sealed class RaceEditorFeature : IFeature
{
    /// <summary>
    /// Asset id of the screen, and the ids of the two labels ReloadEditor fills from computed
    /// values rather than from the field tables.
    /// </summary>
    private const string AssetId = "race_editor";
    private const string ErrorsLabelId = "lbl_race_editor_errors";
    private const string InstallationsLabelId = "lbl_race_editor_installations";

    /// <summary>
    /// Static, so the sessions are shared by every instance of the feature and persist until
    /// MarkClosed or OnDisable removes them.
    /// </summary>
    private static readonly Dictionary<string, RaceEditorState> StateByConnection = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// An entry exists only after a confirm has failed for that connection; its presence is also
    /// what makes SetField validate again after each change.
    /// </summary>
    private static readonly Dictionary<string, List<string>> ErrorsByConnection = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Text inputs, by control id.</summary>
    private static readonly Dictionary<string, (Func<RaceEditorState, string> Get, Action<RaceEditorState, string> Set)> TextFields = new()
    {
        ["inp_race_name"] = (s => s.RaceName, (s, v) => s.RaceName = v),
        ["inp_short_name"] = (s => s.ShortName, (s, v) => s.ShortName = v),
        ["inp_species_name"] = (s => s.SpeciesName, (s, v) => s.SpeciesName = v),
        ["inp_homeworld_name"] = (s => s.HomeworldName, (s, v) => s.HomeworldName = v),
    };

    /// <summary>Number inputs, by control id; a population change recomputes the installations.</summary>
    private static readonly Dictionary<string, (Func<RaceEditorState, double> Get, Action<RaceEditorState, double> Set)> NumberFields = new()
    {
        ["inp_gravity"] = (s => s.Gravity, (s, v) => s.Gravity = v),
        ["inp_gravity_tolerance"] = (s => s.GravityTolerance, (s, v) => s.GravityTolerance = v),
        ["inp_temperature"] = (s => s.TemperatureCelsius, (s, v) => s.TemperatureCelsius = v),
        ["inp_temperature_tolerance"] = (s => s.TemperatureToleranceCelsius, (s, v) => s.TemperatureToleranceCelsius = v),
        ["inp_oxygen"] = (s => s.Oxygen, (s, v) => s.Oxygen = v),
        ["inp_oxygen_tolerance"] = (s => s.OxygenTolerance, (s, v) => s.OxygenTolerance = v),
        ["inp_max_pressure"] = (s => s.MaxPressure, (s, v) => s.MaxPressure = v),
        ["inp_density_modifier"] = (s => s.DensityModifier, (s, v) => s.DensityModifier = v),
        ["inp_growth_modifier"] = (s => s.GrowthModifier, (s, v) => s.GrowthModifier = v),
        ["inp_research_modifier"] = (s => s.ResearchModifier, (s, v) => s.ResearchModifier = v),
        ["inp_production_modifier"] = (s => s.ProductionModifier, (s, v) => s.ProductionModifier = v),
        ["inp_determination"] = (s => s.Determination, (s, v) => s.Determination = v),
        ["inp_diplomacy"] = (s => s.Diplomacy, (s, v) => s.Diplomacy = v),
        ["inp_expansionism"] = (s => s.Expansionism, (s, v) => s.Expansionism = v),
        ["inp_militancy"] = (s => s.Militancy, (s, v) => s.Militancy = v),
        ["inp_trade"] = (s => s.Trade, (s, v) => s.Trade = v),
        ["inp_translation"] = (s => s.Translation, (s, v) => s.Translation = v),
        ["inp_xenophobia"] = (s => s.Xenophobia, (s, v) => s.Xenophobia = v),
        ["inp_officer_graduation_age"] = (s => s.OfficerGraduationAge, (s, v) => s.OfficerGraduationAge = v),
        ["inp_population"] = (s => s.PopulationMillions, (s, v) => { s.PopulationMillions = v; s.InvalidateCache(); }),
        ["inp_tech_points"] = (s => s.TechPoints, (s, v) => s.TechPoints = v),
        ["inp_ship_build_points"] = (s => s.ShipBuildPoints, (s, v) => s.ShipBuildPoints = v),
        ["inp_fuel_stockpile"] = (s => s.FuelStockpile, (s, v) => s.FuelStockpile = v),
        ["inp_msp_stockpile"] = (s => s.MspStockpile, (s, v) => s.MspStockpile = v),
    };

    /// <summary>Checkboxes, by control id. The conventional and NPR toggles change the starting level.</summary>
    private static readonly Dictionary<string, (Func<RaceEditorState, bool> Get, Action<RaceEditorState, bool> Set)> Toggles = new()
    {
        ["chk_conventional"] = (s => s.IsConventional, (s, v) => { s.SetConventional(v); s.InvalidateCache(); }),
        ["chk_npr"] = (s => s.IsNPR, (s, v) => { s.IsNPR = v; s.RecomputeStartingLevel(); s.InvalidateCache(); }),
        ["chk_neutral"] = (s => s.NeutralRace, (s, v) => s.NeutralRace = v),
        ["chk_auto_assign_tech"] = (s => s.AutoAssignTechPoints, (s, v) => s.AutoAssignTechPoints = v),
        ["chk_grav_surveyed"] = (s => s.HomeSystemGravSurveyed, (s, v) => s.HomeSystemGravSurveyed = v),
        ["chk_geo_surveyed"] = (s => s.HomeSystemGeoSurveyed, (s, v) => s.HomeSystemGeoSurveyed = v),
        ["chk_auto_design_classes"] = (s => s.AutoDesignShipClasses, (s, v) => s.AutoDesignShipClasses = v),
        ["chk_auto_design_ground"] = (s => s.AutoDesignGroundForces, (s, v) => s.AutoDesignGroundForces = v),
    };

    /// <summary>Theme selects, by control id, with the naming-theme category each lists.</summary>
    private static readonly Dictionary<string, (NamingThemeCategory? Category, Func<RaceEditorState, string> Get, Action<RaceEditorState, string> Set)> ThemeSelects = new()
    {
        ["sel_system_theme"] = (NamingThemeCategory.StarName, s => s.SystemThemeId, (s, v) => s.SystemThemeId = v),
        ["sel_class_theme"] = (NamingThemeCategory.ShipClass, s => s.ClassThemeId, (s, v) => s.ClassThemeId = v),
        ["sel_name_theme"] = (NamingThemeCategory.LeaderLastName, s => s.NameThemeId, (s, v) => s.NameThemeId = v),
        // Rank themes live in their own registry.
        ["sel_rank_theme"] = (null, s => s.RankThemeId, (s, v) => s.RankThemeId = v),
    };

    public void OnEnable(IFeatureContext context)
    {
    }

    /// <summary>
    /// Disabling the feature drops every open session and its errors.
    /// </summary>
    public void OnDisable()
    {
        StateByConnection.Clear();
        ErrorsByConnection.Clear();
    }

    /// <summary>
    /// The only place a state is created; SetField, Confirm and Cancel look the state up but never
    /// add one.
    /// </summary>
    public static RaceEditorState GetOrCreateState(string connectionId)
    {
        if (!StateByConnection.TryGetValue(connectionId, out var state))
        {
            state = new RaceEditorState();
            StateByConnection[connectionId] = state;
        }

        return state;
    }

    /// <summary>
    /// Shows the editor for the connection, filled from its state, with the starting installations
    /// the state gives and the errors of the last confirm.
    /// </summary>
    public static void ReloadEditor(IFeatureContext context, string connectionId)
    {
        // Reloading opens a session if none exists, so this call is enough to start the editor for
        // a connection.
        var state = GetOrCreateState(connectionId);
        var asset = context.Assets.Get<WidgetDefinition>(AssetId);
        // Without the asset the error is logged and nothing is shown; the state created above
        // stays.
        if (asset is null)
        {
            context.Logger.Error("RaceEditor", "Missing UI asset: " + AssetId);
            return;
        }

        // The registered asset is cloned so the values filled in for one connection never leak
        // into the shared definition or into another connection's screen.
        var layout = WidgetUtils.CloneWidget(asset);
        // A control id that is missing from the layout, or belongs to a control of another type,
        // is skipped without an error, and the same holds in the loops below.
        foreach (var (id, field) in TextFields)
        {
            if (WidgetUtils.FindById(layout, id) is InputDefinition input)
                input.Value = field.Get(state);
        }

        foreach (var (id, field) in NumberFields)
        {
            // Written with the invariant culture so the text uses the same decimal point SetField
            // parses with; e.g. 1.5 stays "1.5" whatever the server's locale.
            if (WidgetUtils.FindById(layout, id) is InputDefinition input)
                input.Value = field.Get(state).ToString(CultureInfo.InvariantCulture);
        }

        foreach (var (id, toggle) in Toggles)
        {
            if (WidgetUtils.FindById(layout, id) is CheckboxDefinition checkbox)
                checkbox.IsChecked = toggle.Get(state);
        }

        foreach (var (id, theme) in ThemeSelects)
        {
            if (WidgetUtils.FindById(layout, id) is SelectDefinition select)
            {
                // The options are rebuilt from the registry on every reload, and the current value
                // only shows as selected when it equals one of their values.
                select.Options = BuildThemeOptions(context, theme.Category);
                select.Value = theme.Get(state);
            }
        }

        if (WidgetUtils.FindById(layout, InstallationsLabelId) is LabelDefinition installations)
        {
            // Shipyards always come first, followed only by the installation kinds whose count is
            // above zero, each as its key and count, all joined with commas.
            var set = state.GetOrComputeInstallations();
            installations.Text = string.Join(", ",
                new[] { $"Shipyards {set.Shipyards}" }.Concat(set.Installations
                    .Where(pair => pair.Value > 0)
                    .Select(pair => $"{pair.Key} {pair.Value}")));
        }

        if (WidgetUtils.FindById(layout, ErrorsLabelId) is LabelDefinition errors)
        {
            // With no entry, or an empty list, the label is hidden; otherwise each error takes its
            // own line.
            var list = ErrorsByConnection.GetValueOrDefault(connectionId);
            errors.Text = list is null ? string.Empty : string.Join("\n", list);
            errors.IsVisible = list is { Count: > 0 };
        }

        // Replaces the current view, so each reload swaps the screen rather than stacking a new
        // one.
        context.Navigation.NavigateTo(connectionId, AssetId, ViewType.Screen, layout, NavMode.Replace);
    }

    /// <summary>
    /// The creation request the editor's values describe; the installation counts are those the
    /// starting level and population give.
    /// </summary>
    public static RaceCreationRequest BuildCreationRequest(RaceEditorState state)
    {
        // Uses the installation set cached on the state, which the population, conventional and
        // NPR setters invalidate so it is recomputed from the current values.
        var installations = state.GetOrComputeInstallations();
        // The editor holds temperature in Celsius and the request in Kelvin, so 20 gives 293.15;
        // the tolerance is passed unchanged because a difference is the same in both scales.
        return new RaceCreationRequest
        {
            RaceName = state.RaceName,
            ShortName = state.ShortName,
            SpeciesName = state.SpeciesName,
            HomeworldName = state.HomeworldName,
            Gravity = state.Gravity,
            GravityTolerance = state.GravityTolerance,
            IdealTemperatureKelvin = state.TemperatureCelsius + 273.15,
            TemperatureTolerance = state.TemperatureToleranceCelsius,
            IdealOxygen = state.Oxygen,
            OxygenTolerance = state.OxygenTolerance,
            MaxPressure = state.MaxPressure,
            ProductionModifier = state.ProductionModifier,
            GrowthModifier = state.GrowthModifier,
            ResearchModifier = state.ResearchModifier,
            DensityModifier = state.DensityModifier,
            Determination = state.Determination,
            Diplomacy = state.Diplomacy,
            Expansionism = state.Expansionism,
            Militancy = state.Militancy,
            Trade = state.Trade,
            Translation = state.Translation,
            Xenophobia = state.Xenophobia,
            OfficerGraduationAge = state.OfficerGraduationAge,
            StartingLevel = state.StartingLevel,
            IsNPR = state.IsNPR,
            NeutralRace = state.NeutralRace,
            AutoAssignTechPoints = state.AutoAssignTechPoints,
            HomeSystemGravSurveyed = state.HomeSystemGravSurveyed,
            HomeSystemGeoSurveyed = state.HomeSystemGeoSurveyed,
            AutoDesignShipClasses = state.AutoDesignShipClasses,
            AutoDesignGroundForces = state.AutoDesignGroundForces,
            PopulationMillions = state.PopulationMillions,
            TechPoints = state.TechPoints,
            ShipBuildPoints = state.ShipBuildPoints,
            FuelStockpile = state.FuelStockpile,
            MspStockpile = state.MspStockpile,
            Shipyards = installations.Shipyards,
            ResearchFacilities = installations.Get(InstallationInstallType.ResearchFacility),
            ConventionalIndustry = installations.Get(InstallationInstallType.ConventionalIndustry),
            ConstructionFactories = installations.Get(InstallationInstallType.ConstructionFactory),
            OrdnanceFactories = installations.Get(InstallationInstallType.OrdnanceFactory),
            FighterFactories = installations.Get(InstallationInstallType.FighterFactory),
            Mines = installations.Get(InstallationInstallType.Mine),
            AutomatedMines = installations.Get(InstallationInstallType.AutomatedMine),
            FuelRefineries = installations.Get(InstallationInstallType.FuelRefinery),
            FinancialCentres = installations.Get(InstallationInstallType.FinancialCentre),
            MaintenanceFacilities = installations.Get(InstallationInstallType.MaintenanceFacility),
            GroundForceConstructionComplexes = installations.Get(InstallationInstallType.GroundForceConstructionComplex),
            DeepSpaceTrackingStations = installations.Get(InstallationInstallType.DeepSpaceTrackingStation),
            MilitaryAcademies = installations.Get(InstallationInstallType.MilitaryAcademy),
            Infrastructure = installations.Get(InstallationInstallType.Infrastructure),
            SystemThemeId = state.SystemThemeId,
            ClassThemeId = state.ClassThemeId,
            RankThemeId = state.RankThemeId,
            NameThemeId = state.NameThemeId,
        };
    }

    /// <summary>
    /// Payload {"id": control id, "value": text} for inputs and selects, or {"id", "isChecked"} for
    /// checkboxes. A number that does not parse, or an unknown id, leaves the state unchanged.
    /// </summary>
    [ModCommand("core.race_editor.set", PlayerRole.Player)]
    private void SetField(IFeatureContext context, CommandContext ctx, object? payload)
    {
        // A connection without an open session is ignored, and no state is created for it.
        if (!StateByConnection.TryGetValue(ctx.ConnectionId, out var state))
            return;

        // A payload without a usable id changes nothing and does not redraw.
        var id = UiPayloadParser.TryGetStringProperty(payload, "id");
        if (string.IsNullOrWhiteSpace(id))
            return;

        // The value is read once and tried against each table in turn; the ids of the four tables
        // are all different, so a value that fails its own table's check falls through to the
        // final return without redrawing.
        var value = UiPayloadParser.TryParseInputValue(payload);
        if (TextFields.TryGetValue(id, out var text) && value is not null)
            text.Set(state, value);
        else if (NumberFields.TryGetValue(id, out var number) &&
                 double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            number.Set(state, parsed);
        else if (Toggles.TryGetValue(id, out var toggle) && UiPayloadParser.TryParseCheckboxIsChecked(payload) is bool isChecked)
            toggle.Set(state, isChecked);
        else if (ThemeSelects.TryGetValue(id, out var theme) && value is not null)
            theme.Set(state, value);
        else
            return;

        // The errors of the last confirm are checked again, so a field filled in drops its error.
        if (ErrorsByConnection.ContainsKey(ctx.ConnectionId))
            ErrorsByConnection[ctx.ConnectionId] = RaceEditorValidator.Validate(state);

        // Every accepted change redraws the whole editor so derived values such as the
        // installations and the error list stay current.
        ReloadEditor(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Validates the editor; with errors the editor is shown again with them. Otherwise the editor
    /// closes and the request goes to the state's callback, or, without one, the race is created.
    /// </summary>
    [ModCommand("core.race_editor.confirm", PlayerRole.Player)]
    private void Confirm(IFeatureContext context, CommandContext ctx, object? _)
    {
        // Confirm without a session does nothing.
        if (!StateByConnection.TryGetValue(ctx.ConnectionId, out var state))
            return;

        // On errors the session stays open with its values, and the list is stored so later
        // changes revalidate it.
        var errors = RaceEditorValidator.Validate(state);
        if (errors.Count > 0)
        {
            ErrorsByConnection[ctx.ConnectionId] = errors;
            ReloadEditor(context, ctx.ConnectionId);
            return;
        }

        // The request is built before MarkClosed removes the state from the dictionary; the local
        // variable still holds it for the callback check below.
        var request = BuildCreationRequest(state);
        // The session and its errors are removed before either path continues, so the connection
        // has no editor state from here on.
        MarkClosed(ctx.ConnectionId);
        // With a callback the request goes there and this method neither creates the race nor
        // navigates; both are left to the callback.
        if (state.OnRaceCompleted is { } onRaceCompleted)
        {
            onRaceCompleted(request);
            return;
        }

        // Without a callback the race is created in the world directly, logged with its name and
        // entity id, and the connection returns to its root view.
        var raceId = RaceCreationService.CreateRace(context.World, request);
        context.Logger.Info("RaceEditor", $"Created race '{request.RaceName}' ({raceId.Id}).");
        StaticScreenNavigator.ReturnToConnectionRoot(context, ctx);
    }

    /// <summary>
    /// Drops the editor's values. A new-game setup goes back to its Game Info screen; otherwise the
    /// connection returns to its root view.
    /// </summary>
    [ModCommand("core.race_editor.cancel", PlayerRole.Player)]
    private void Cancel(IFeatureContext context, CommandContext ctx, object? _)
    {
        // Read before MarkClosed, because closing discards the state that records whether the
        // editor was opened from a new-game setup.
        var fromNewGame = StateByConnection.TryGetValue(ctx.ConnectionId, out var state) && state.PendingGameSettings is not null;
        MarkClosed(ctx.ConnectionId);
        if (fromNewGame)
            GameInfoUiController.ReopenForNewGameSetup(context, ctx);
        else
            StaticScreenNavigator.ReturnToConnectionRoot(context, ctx);
    }

    /// <summary>
    /// Removes both of the connection's entries; removing an id that has none does nothing.
    /// </summary>
    internal static void MarkClosed(string connectionId)
    {
        StateByConnection.Remove(connectionId);
        ErrorsByConnection.Remove(connectionId);
    }

    /// <summary>
    /// The naming themes of the category, or every rank theme when the category is null; values
    /// are theme ids.
    /// </summary>
    private static List<SelectOptionDefinition> BuildThemeOptions(IFeatureContext context, NamingThemeCategory? category)
    {
        var registry = context.Registry;
        // A null category stands for the rank selector, whose themes come from the rank theme
        // registry instead of the naming themes.
        if (category is null)
        {
            // Each rank theme shows its name and uses its id as the value, which is what the
            // state's RankThemeId holds and is compared against.
            return NamingThemeRegistry.GetAllRankThemes(registry)
                .Select(handle => new SelectOptionDefinition
                {
                    Label = NamingThemeRegistry.GetRankThemeName(registry, handle),
                    Value = NamingThemeRegistry.GetRankThemeId(registry, handle)
                })
                .ToList();
        }

        // Naming themes of the category show their display name and carry the value GetThemeName
        // returns, which the state stores as the selected theme.
        return NamingThemeRegistry.GetThemesByCategory(registry, category.Value)
            .Select(handle => new SelectOptionDefinition
            {
                Label = NamingThemeRegistry.GetThemeDisplayName(registry, handle),
                Value = NamingThemeRegistry.GetThemeName(registry, handle)
            })
            .ToList();
    }
}

/*
 * Runs a four-tab game settings wizard for each client connection. It keeps one immutable
 * GameInfoUiState record per connection id in a static dictionary and redraws the whole view after
 * each handled event. Opening starts from GameSettingsComponent defaults in new-game mode, or from
 * the world's first settings component in edit mode. PresentGameInfo then stores that record and
 * navigates to a layout that BuildLayout fills from it. The tab, next, previous and setting-change
 * handlers each fetch the stored record and drop input for connections without an open one. They
 * store an updated copy before calling BuildLayout, because BuildLayout reads the record back by
 * connection id rather than taking it as an argument. In edit mode each setting change is also
 * written straight into the world's GameSettingsComponent entries. In new-game mode the values
 * stay pending, readable through GetPendingSettings, until MarkClosed removes the record.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using ApiAlertDefinition = Torlavan.Api.UI.Serialization.AlertDefinition;
using Torlavan4X.Core.Features.Scenarios;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.Driver;

/// <summary>
/// Hand-coded controller for the game_info.json asset.
/// Manages a multi-tab settings wizard per connection.
/// Tracks pending settings in per-connection UI session state.
/// </summary>
internal sealed class GameInfoUiController
{
    /// <summary>
    /// AssetId does double duty. BuildLayout loads the widget asset under it, and every NavigateTo
    /// call passes it as the view id. Renaming it therefore changes both the asset lookup and the
    /// view the client is sent to.
    /// </summary>
    private const string AssetId       = "game_info";
    /// <summary>
    /// Label whose text BuildLayout replaces on each rebuild with the registry name of the selected
    /// scenario, or with the raw scenario id when the registry has no entry for it.
    /// </summary>
    private const string ScenarioLabelId  = "lbl_scenario";
    /// <summary>
    /// Alert widget whose visibility BuildLayout sets from IsNprAiModActive on each rebuild, so it
    /// follows the active feature list at the moment of drawing.
    /// </summary>
    private const string NprAiSourceAlertId = "alert_npr_ai_source";
    /// <summary>
    /// Only BuildLayout uses this id: in edit mode it relabels the button, and in new-game mode the
    /// asset's own text is left in place.
    /// </summary>
    private const string CreateGameButtonId = "btn_create_game";
    /// <summary>
    /// The previous and next button ids are used only to enable or disable those buttons from the
    /// active tab index. HandlePrevious and HandleNext do the actual moving.
    /// </summary>
    private const string PreviousButtonId = "btn_previous";
    private const string NextButtonId     = "btn_next";
    /// <summary>
    /// Id of the tab container. BuildLayout copies ActiveTabIndex into its ActiveIndex, which is
    /// how a tab switch made on the server shows up on the client.
    /// </summary>
    private const string TabsId = "game_info_tabs";
    /// <summary>
    /// Tabs are numbered 0 to TotalTabs - 1, so with 4 the last index is 3. HandleNext stops at 3,
    /// HandleTabChange clamps into 0..3, and BuildLayout disables the next button on 3. All of them
    /// read this constant, so it must agree with the number of tabs in the asset.
    /// </summary>
    private const int    TotalTabs = 4;

    // Tab 0: General/Difficulty
    private const string MaxSystemsInputId       = "inp_max_systems";
    /// <summary>
    /// These ids must match the asset's widget ids exactly. ApplySettingChange matches them with a
    /// C# string switch, which compares ordinally and case-sensitively. A sender id that differs
    /// only in case falls to the discard arm, and the change is dropped.
    /// </summary>
    private const string SysGenChanceInputId     = "inp_sys_gen_chance";
    private const string SysGenSpreadInputId     = "inp_sys_gen_spread";
    private const string ConstructionCycleInputId = "inp_construction_cycle";
    private const string DifficultyInputId       = "inp_difficulty";
    private const string ResearchSpeedInputId    = "inp_research_speed";
    private const string TerraformSpeedInputId   = "inp_terraform_speed";
    private const string SurveySpeedInputId      = "inp_survey_speed";
    private const string RuinGenChanceInputId    = "inp_ruin_gen_chance";
    private const string MinCometsInputId        = "inp_min_comets";
    private const string TruceCountdownInputId   = "inp_truce_countdown";
    /// <summary>
    /// The two password inputs hold raw text with no parsing. Only the first is written to and read
    /// from the world; the confirmation value lives in the session record alone.
    /// </summary>
    private const string SmPasswordInputId       = "inp_sm_password";
    private const string SmPasswordConfirmInputId = "inp_sm_password_confirm";
    /// <summary>
    /// Select widgets report their choice as a string under "value" or "selectedValue" in the
    /// payload, which ApplySettingChange parses with ParseInt. BuildLayout writes the int back
    /// through SetSelectValue.
    /// </summary>
    private const string DetectionSelectId       = "sel_detection";
    private const string SolDisasterSelectId     = "sel_sol_disaster";

    // Tab 2: NPR & AI — dynamic NPR generation
    private const string NPRGenChancePlayerInputId   = "inp_npr_gen_chance_player";
    private const string NPRGenChanceNPRInputId      = "inp_npr_gen_chance_npr";
    private const string MinorTNNPRPctInputId        = "inp_minor_tn_npr_pct";
    private const string HostilityModifierInputId    = "inp_hostility_modifier";
    private const string StartingYearInputId         = "inp_starting_year";
    private const string NPRBaseExploredTransitsInputId  = "inp_npr_base_explored_transits";
    private const string NPRRandomExploredTransitsInputId = "inp_npr_random_explored_transits";
    private const string NPRMaxStartSystemsInputId    = "inp_npr_max_start_systems";
    private const string PreIndustrialNPRPctInputId   = "inp_pre_industrial_npr_pct";
    private const string IndustrialNPRPctInputId      = "inp_industrial_npr_pct";
    /// <summary>
    /// Checkbox changes take their value from UiPayloadParser.TryParseCheckboxIsChecked. When that
    /// yields null, each arm of ApplySettingChange supplies its own fallback, and these differ:
    /// GenerateNPRs falls back to false, but UseKnownStars falls back to true.
    /// </summary>
    private const string GenerateNPRsCheckboxId      = "chk_generate_nprs";
    private const string AllowHumanNPRsCheckboxId    = "chk_allow_human_nprs";
    private const string GeneratePreIndustrialCheckboxId = "chk_generate_pre_industrial";
    private const string GeneratePrecursorsCheckboxId = "chk_generate_precursors";
    private const string GenerateStarSwarmCheckboxId  = "chk_generate_star_swarm";
    private const string GenerateInvadersCheckboxId   = "chk_generate_invaders";
    private const string EnhancedPrecursorsCheckboxId = "chk_enhanced_precursors";
    private const string EnhancedSwarmCheckboxId      = "chk_enhanced_swarm";
    private const string EnhancedInvadersCheckboxId   = "chk_enhanced_invaders";
    private const string GenerateRakhasCheckboxId      = "chk_generate_rakhas";
    private const string GenerateAetherRaidersCheckboxId = "chk_generate_aether_raiders";
    private const string AncientRelicsCheckboxId      = "chk_ancient_relics";
    private const string NPRsGeneratePrecursorsCheckboxId = "chk_nprs_generate_precursors";
    private const string NPRsGenerateStarSwarmCheckboxId  = "chk_nprs_generate_star_swarm";
    private const string NPRsGenerateAetherRiftsCheckboxId = "chk_nprs_generate_aether_rifts";
    private const string NPRsEncounterRaidersCheckboxId   = "chk_nprs_encounter_raiders";
    private const string UseKnownStarsCheckboxId      = "chk_use_known_stars";
    private const string ConstellationNamesCheckboxId = "chk_constellation_names";
    private const string OrbitalMotionCheckboxId      = "chk_orbital_motion";
    private const string OrbitalMotionAstCheckboxId   = "chk_orbital_motion_ast";
    private const string RealisticPromotionsCheckboxId = "chk_realistic_promotions";
    private const string LimitedLabsCheckboxId        = "chk_limited_labs";
    private const string InexpFleetsCheckboxId        = "chk_inexp_fleets";
    private const string PoliticalAdmiralsCheckboxId  = "chk_political_admirals";
    private const string AutoJumpGatesCheckboxId      = "chk_auto_jump_gates";
    private const string NoMaintenanceCheckboxId      = "chk_no_maintenance";
    private const string CivilianShippingCheckboxId   = "chk_civilian_shipping";
    private const string AllowCivilianMinesCheckboxId = "chk_allow_civilian_mines";
    private const string AllowCivilianHarvestersCheckboxId = "chk_allow_civilian_harvesters";
    private const string TechFromConquestCheckboxId  = "chk_tech_from_conquest";
    private const string EccentricOrbitsCheckboxId    = "chk_eccentric_orbits";
    private const string GasGiantEffectsCheckboxId    = "chk_gas_giant_effects";
    private const string OneSecondSubPulseCheckboxId  = "chk_one_second_subpulse";
    private const string LimitedPlanetDistanceCheckboxId = "chk_limited_planet_distance";
    private const string UseThemeKnownStarsCheckboxId = "chk_use_theme_known_stars";
    private const string NumPlayerRacesInputId        = "inp_num_player_races";
    private const string NumNPRRacesInputId           = "inp_num_npr_races";
    private const string MinSolJumpPointsInputId      = "inp_min_sol_jump_points";
    private const string EarthMineralDepositsInputId  = "inp_earth_mineral_deposits";
    private const string MinNPRDistanceInputId        = "inp_min_npr_distance";
    private const string MaxNPRDistanceInputId        = "inp_max_npr_distance";
    // NPR encounter detection thresholds
    private const string SwarmSystemsInputId = "inp_swarm_systems";
    /// <summary>
    /// These encounter thresholds are whole numbers and go through ParseInt. A typed value such as
    /// "2.5" does not parse, so the previous value is kept.
    /// </summary>
    private const string RaiderSystemsInputId = "inp_raider_systems";
    private const string InvaderSystemsInputId = "inp_invader_systems";
    private const string PrecursorRPInputId = "inp_precursor_rp";
    private const string SwarmRPInputId = "inp_swarm_rp";
    private const string RaiderRPInputId = "inp_raider_rp";
    private const string InvaderRPInputId = "inp_invader_rp";
    private const string CustomisedNPRsCheckboxId     = "chk_customised_nprs";
    private const string AddPlanetXCheckboxId         = "chk_add_planet_x";

    // ─── State ─────────────────────────────────────────────

    internal sealed record GameInfoUiState(
        bool IsOpen,
        bool IsNewGameMode,
        int  ActiveTabIndex,

        // Tab 0
        int    MaximumNumberOfSystems,
        double LocalSystemGenerationChance,
        double LocalSystemGenerationSpread,
        double ConstructionCycleTime,
        double DifficultyModifier,
        double ResearchSpeed,
        double TerraformingSpeed,
        double SurveySpeed,
        double RuinGenerationChance,
        int    MinimumCometsPerSystem,
        double TruceCountdown,
        int    DetectionMode,
        int    SolDisaster,
        bool   AutoJumpGates,
        bool   CivilianShippingLinesActive,
        string SpacemasterPassword,
        string SpacemasterPasswordConfirm,
        string SelectedScenarioId,

        // Tab 2 — NPR & AI configuration
        double NPRGenerationChanceByPlayer,
        double NPRGenerationChanceByNPR,
        double MinorTransNewtonianNPRChance,
        int    HostilityModifier,
        int    StartingYear,
        int    NPRBaseExploredTransits,
        int    NPRRandomExploredTransits,
        int    NPRMaxStartSystems,
        double PreIndustrialNPRChance,
        double ConventionalNPRChance,
        bool   GenerateNewRacesAsNPRs,
        bool   AllowHumanNPRs,
        bool   GeneratePreIndustrialOnly,
        bool   GeneratePrecursors,
        bool   GenerateStarSwarm,
        bool   GenerateInvaders,
        bool   EnhancedPrecursors,
        bool   EnhancedSwarm,
        bool   EnhancedInvaders,
        bool   GenerateRakhas,
        bool   GenerateAetherRaiders,
        bool   AncientRelics,
        bool   NPRsGeneratePrecursors,
        bool   NPRsGenerateStarSwarm,
        bool   NPRsGenerateAetherRifts,
        bool   NPRsEncounterRaiders,
        bool   UseKnownStars,
        bool   UseConstellationNames,
        bool   OrbitalMotion,
        bool   OrbitalMotionAst,
        bool   RealisticCommanderPromotions,
        bool   LimitedResearchAdministration,
        bool   InexperiencedFleetPenalties,
        bool   CommanderPoliticalBonuses,
        bool   NoMaintenanceRequired,
        bool   AllowCivilianMines,
        bool   AllowCivilianHarvesters,
        bool   TechFromConquest,
        bool   EccentricOrbits,
        bool   GasGiantEffects,
        bool   OneSecondSubPulse,
        bool   LimitedPlanetDistance,
        bool   UseThemeInKnownStars,
        int    NumberOfPlayerRaces,
        int    NumberOfNonPlayerRaces,
        int    MinimumSolJumpPoints,
        double EarthMineralDeposits,
        int    MinimumNPRDistance,
        int    MaximumNPRDistance,
        int    PlayerKnownSystemsForSwarm,
        int    PlayerKnownSystemsForRaiders,
        int    PlayerKnownSystemsForInvaders,
        int    MinimumPrecursorRP,
        int    MinimumSwarmRP,
        int    MinimumRaiderRP,
        int    MinimumInvaderRP,
        bool   CustomisedNPRs,
        bool   AddPlanetX
    );

    /// <summary>
    /// Single shared store of wizard records, keyed by connection id. It is static, so every
    /// GameInfoUiController instance and the static entry points see the same records. Keys compare
    /// ordinal-ignore-case, so "Conn1" and "conn1" address one record. A record exists from its
    /// first storing until MarkClosed removes it; Suspend keeps it but clears IsOpen.
    /// </summary>
    private static readonly Dictionary<string, GameInfoUiState> StateByConnection =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a fresh record. Every game setting is copied from the component's default set, the
    /// wizard starts closed on tab 0, both password fields are empty, and the scenario id starts at
    /// a fixed id. GetOrCreateState, the only caller in this class, sets IsOpen to true afterwards.
    /// </summary>
    private static GameInfoUiState CreateDefaultState(bool isNewGameMode)
    {
        var defaults = GameSettingsComponent.AuroraDefaults;
        return new GameInfoUiState(
            IsOpen: false,
            IsNewGameMode: isNewGameMode,
            ActiveTabIndex: 0,
            MaximumNumberOfSystems: defaults.MaximumNumberOfSystems,
            LocalSystemGenerationChance: defaults.LocalSystemGenerationChance,
            LocalSystemGenerationSpread: defaults.LocalSystemGenerationSpread,
            ConstructionCycleTime: defaults.ConstructionCycleTime,
            DifficultyModifier: defaults.DifficultyModifier,
            ResearchSpeed: defaults.ResearchSpeed,
            TerraformingSpeed: defaults.TerraformingSpeed,
            SurveySpeed: defaults.SurveySpeed,
            RuinGenerationChance: defaults.RuinGenerationChance,
            MinimumCometsPerSystem: defaults.MinimumCometsPerSystem,
            TruceCountdown: defaults.TruceCountdown,
            DetectionMode: defaults.DetectionMode,
            SolDisaster: defaults.SolDisaster,
            AutoJumpGates: defaults.AutoJumpGates,
            CivilianShippingLinesActive: defaults.CivilianShippingLinesActive,
            SpacemasterPassword: "",
            SpacemasterPasswordConfirm: "",
            SelectedScenarioId: "p4x.sol_system",
            NPRGenerationChanceByPlayer: defaults.NPRGenerationChanceByPlayer,
            NPRGenerationChanceByNPR: defaults.NPRGenerationChanceByNPR,
            MinorTransNewtonianNPRChance: defaults.MinorTransNewtonianNPRChance,
            HostilityModifier: defaults.HostilityModifier,
            StartingYear: defaults.StartingYear,
            NPRBaseExploredTransits: defaults.NPRBaseExploredTransits,
            NPRRandomExploredTransits: defaults.NPRRandomExploredTransits,
            NPRMaxStartSystems: defaults.NPRMaxStartSystems,
            PreIndustrialNPRChance: defaults.PreIndustrialNPRChance,
            ConventionalNPRChance: defaults.ConventionalNPRChance,
            GenerateNewRacesAsNPRs: defaults.GenerateNewRacesAsNPRs,
            AllowHumanNPRs: defaults.AllowHumanNPRs,
            GeneratePreIndustrialOnly: defaults.GeneratePreIndustrialOnly,
            GeneratePrecursors: defaults.GeneratePrecursors,
            GenerateStarSwarm: defaults.GenerateStarSwarm,
            GenerateInvaders: defaults.GenerateInvaders,
            EnhancedPrecursors: defaults.EnhancedPrecursors,
            EnhancedSwarm: defaults.EnhancedSwarm,
            EnhancedInvaders: defaults.EnhancedInvaders,
            GenerateRakhas: defaults.GenerateRakhas,
            GenerateAetherRaiders: defaults.GenerateAetherRaiders,
            AncientRelics: defaults.AncientRelics,
            NPRsGeneratePrecursors: defaults.NPRsGeneratePrecursors,
            NPRsGenerateStarSwarm: defaults.NPRsGenerateStarSwarm,
            NPRsGenerateAetherRifts: defaults.NPRsGenerateAetherRifts,
            NPRsEncounterRaiders: defaults.NPRsEncounterRaiders,
            UseKnownStars: defaults.UseKnownStars,
            UseConstellationNames: defaults.UseConstellationNames,
            OrbitalMotion: defaults.OrbitalMotion,
            OrbitalMotionAst: defaults.OrbitalMotionAst,
            RealisticCommanderPromotions: defaults.RealisticCommanderPromotions,
            LimitedResearchAdministration: defaults.LimitedResearchAdministration,
            InexperiencedFleetPenalties: defaults.InexperiencedFleetPenalties,
            CommanderPoliticalBonuses: defaults.CommanderPoliticalBonuses,
            NoMaintenanceRequired: defaults.NoMaintenanceRequired,
            AllowCivilianMines: defaults.AllowCivilianMines,
            AllowCivilianHarvesters: defaults.AllowCivilianHarvesters,
            TechFromConquest: defaults.TechFromConquest,
            EccentricOrbits: defaults.EccentricOrbits,
            GasGiantEffects: defaults.GasGiantEffects,
            OneSecondSubPulse: defaults.OneSecondSubPulse,
            LimitedPlanetDistance: defaults.LimitedPlanetDistance,
            UseThemeInKnownStars: defaults.UseThemeInKnownStars,
            NumberOfPlayerRaces: defaults.NumberOfPlayerRaces,
            NumberOfNonPlayerRaces: defaults.NumberOfNonPlayerRaces,
            MinimumSolJumpPoints: defaults.MinimumSolJumpPoints,
            EarthMineralDeposits: defaults.EarthMineralDeposits,
            MinimumNPRDistance: defaults.MinimumNPRDistance,
            MaximumNPRDistance: defaults.MaximumNPRDistance,
            PlayerKnownSystemsForSwarm: defaults.PlayerKnownSystemsForSwarm,
            PlayerKnownSystemsForRaiders: defaults.PlayerKnownSystemsForRaiders,
            PlayerKnownSystemsForInvaders: defaults.PlayerKnownSystemsForInvaders,
            MinimumPrecursorRP: defaults.MinimumPrecursorRP,
            MinimumSwarmRP: defaults.MinimumSwarmRP,
            MinimumRaiderRP: defaults.MinimumRaiderRP,
            MinimumInvaderRP: defaults.MinimumInvaderRP,
            CustomisedNPRs: defaults.CustomisedNPRs,
            AddPlanetX: defaults.AddPlanetX
        );
    }

    private static GameInfoUiState GetOrCreateState(string connectionId, bool isNewGameMode)
    {
        // A missing record is built from defaults but not stored here, so a lookup alone leaves
        // the dictionary unchanged.
        if (!StateByConnection.TryGetValue(connectionId, out var state))
        {
            state = CreateDefaultState(isNewGameMode);
        }
        // Returns an open record tagged with the requested mode; the caller must store it, as
        // PresentGameInfo and SetSelectedScenario do. An existing record keeps all its values and
        // its tab index, and only the two flags are overwritten. So a wizard suspended on tab 2
        // comes back on tab 2 with the same pending values.
        return state with { IsOpen = true, IsNewGameMode = isNewGameMode };
    }

    public static bool IsOpen(string connectionId)
    {
        // False both when no record exists and when the record was suspended. The IsOpen flag is
        // the only thing checked.
        return StateByConnection.TryGetValue(connectionId, out var state) && state.IsOpen;
    }

    public static void SetSelectedScenario(string connectionId, string scenarioId)
    {
        // Forces new-game mode through GetOrCreateState, so choosing a scenario also creates the
        // record if needed and stores it open in new-game mode, even before the wizard is
        // presented. Example: with no record, the stored result holds all defaults, IsOpen true,
        // IsNewGameMode true and the given scenario id.
        var state = GetOrCreateState(connectionId, true);
        StateByConnection[connectionId] = state with { SelectedScenarioId = scenarioId };
    }

    // ─── Public ────────────────────────────────────────────

    /// <param name="isNewGameMode">
    /// True when creating a new game (pre-game setup), false when opened from the in-game action menu.
    /// </param>
    public void OpenGameInfo(IFeatureContext context, CommandContext ctx, bool isNewGameMode)
    {
        // The record is marked open here, but it only reaches the dictionary in PresentGameInfo
        // below.
        var state = GetOrCreateState(ctx.ConnectionId, isNewGameMode);

        // If not in new-game mode, read current settings from the world
        if (!isNewGameMode)
        {
            // ReadCurrentSettings overwrites the game-setting fields with the world's values. It
            // leaves the tab index, both mode flags, the scenario id and the password confirmation
            // as the record held them.
            state = ReadCurrentSettings(context.World, state);
        }

        // Presenting stores the record, so from here on the handlers accept input for this
        // connection.
        PresentGameInfo(context, ctx, state);
    }

    public static void ReopenForNewGameSetup(IFeatureContext context, CommandContext ctx)
    {
        // Always new-game mode and never reads the world. Any pending values in an existing
        // record, including one left by Suspend, are therefore shown again exactly as they were.
        var state = GetOrCreateState(ctx.ConnectionId, true);
        PresentGameInfo(context, ctx, state);
    }

    public static void Suspend(string connectionId)
    {
        // A connection with no record is left alone, and no record is created for it.
        if (StateByConnection.TryGetValue(connectionId, out var state))
        {
            // Keeps the record and its pending values but clears IsOpen. Every handler then
            // ignores input for this connection, and GetPendingSettings returns null until an open
            // call sets IsOpen again.
            StateByConnection[connectionId] = state with { IsOpen = false };
        }
    }

    private static void PresentGameInfo(IFeatureContext context, CommandContext ctx, GameInfoUiState state)
    {
        // Storing must come before BuildLayout, which looks the record up by connection id instead
        // of taking it as an argument. With the order swapped, the first open of a connection
        // would render without any of the record's values.
        StateByConnection[ctx.ConnectionId] = state;

        // BuildLayout may return null when the asset is missing; that null is passed on to
        // NavigateTo as it is.
        var layout = BuildLayout(context, ctx.ConnectionId);

        // New-game mode replaces the current view, and edit mode lays the wizard over it. Every
        // redraw in this class picks the mode the same way, so the choice follows the record's
        // IsNewGameMode, not the kind of event that caused the redraw.
        context.Navigation.NavigateTo(
            sessionId: ctx.ConnectionId,
            viewId: AssetId,
            type: ViewType.Default,
            parameters: layout,
            mode: state.IsNewGameMode ? NavMode.Replace : NavMode.Overlay
        );
    }

    // ─── Tab Change ────────────────────────────────────────

    public void HandleTabChange(IFeatureContext context, CommandContext ctx, object payload)
    {
        // Tab changes are dropped when the connection has no record or only a suspended one, so
        // clicks arriving after Suspend or MarkClosed change nothing.
        if (!StateByConnection.TryGetValue(ctx.ConnectionId, out var state))
            return;

        if (!state.IsOpen)
            return;

        // The index comes from "tabIndex", else from "activeIndex", else from the current tab. A
        // payload with neither keeps the tab and just redraws the view.
        var tabIndex = UiPayloadParser.TryGetInt32Property(payload, "tabIndex")
                       ?? UiPayloadParser.TryGetInt32Property(payload, "activeIndex")
                       ?? state.ActiveTabIndex;
        // Clamping keeps the index in 0..TotalTabs - 1: a request for 7 becomes 3, and one for -2
        // becomes 0.
        tabIndex = Math.Clamp(tabIndex, 0, TotalTabs - 1);

        state = state with { ActiveTabIndex = tabIndex };
        // Stored before BuildLayout for the same reason as in PresentGameInfo.
        StateByConnection[ctx.ConnectionId] = state;

        var layout = BuildLayout(context, ctx.ConnectionId);

        context.Navigation.NavigateTo(
            sessionId: ctx.ConnectionId,
            viewId: AssetId,
            type: ViewType.Default,
            parameters: layout,
            mode: state.IsNewGameMode ? NavMode.Replace : NavMode.Overlay
        );
    }

    // ─── Navigation ────────────────────────────────────────

    public void HandleNext(IFeatureContext context, CommandContext ctx)
    {
        // Same guard as the other handlers: with no record, or a suspended one, nothing is stored
        // or sent.
        if (!StateByConnection.TryGetValue(ctx.ConnectionId, out var state))
            return;

        if (!state.IsOpen)
            return;

        // Moves one tab forward only below the last index. On tab 3 the method returns without
        // storing or redrawing, so repeated clicks at the end send nothing to the client.
        if (state.ActiveTabIndex < TotalTabs - 1)
        {
            state = state with { ActiveTabIndex = state.ActiveTabIndex + 1 };
            // Stored before BuildLayout, which reads the new index back from the dictionary to set
            // the active tab and the button states.
            StateByConnection[ctx.ConnectionId] = state;

            var layout = BuildLayout(context, ctx.ConnectionId);
            context.Navigation.NavigateTo(
                sessionId: ctx.ConnectionId,
                viewId: AssetId,
                type: ViewType.Default,
                parameters: layout,
                mode: state.IsNewGameMode ? NavMode.Replace : NavMode.Overlay
            );
        }
    }

    public void HandlePrevious(IFeatureContext context, CommandContext ctx)
    {
        if (!StateByConnection.TryGetValue(ctx.ConnectionId, out var state))
            return;

        if (!state.IsOpen)
            return;

        // Mirror of HandleNext. On tab 0 nothing is stored or sent; otherwise the index drops by
        // one, for example from 2 to 1, and the view is rebuilt.
        if (state.ActiveTabIndex > 0)
        {
            state = state with { ActiveTabIndex = state.ActiveTabIndex - 1 };
            StateByConnection[ctx.ConnectionId] = state;

            var layout = BuildLayout(context, ctx.ConnectionId);
            context.Navigation.NavigateTo(
                sessionId: ctx.ConnectionId,
                viewId: AssetId,
                type: ViewType.Default,
                parameters: layout,
                mode: state.IsNewGameMode ? NavMode.Replace : NavMode.Overlay
            );
        }
    }

    // ─── Setting Changes ───────────────────────────────────

    public void HandleSettingChange(IFeatureContext context, CommandContext ctx, object payload)
    {
        if (!StateByConnection.TryGetValue(ctx.ConnectionId, out var state))
            return;

        if (!state.IsOpen)
            return;

        // The payload is read in every form a setting can arrive in, because which form matters
        // depends on the sender id. Text inputs use rawValue, selects use selectValue and
        // checkboxes use isCheckboxChecked; ApplySettingChange ignores the forms that do not fit
        // the sender.
        var senderId = UiPayloadParser.TryGetStringProperty(payload, "id");
        var rawValue = UiPayloadParser.TryParseInputValue(payload);
        // Selects may report their choice under "value", or under "selectedValue" when "value" is
        // missing.
        var selectValue = UiPayloadParser.TryGetStringProperty(payload, "value")
            ?? UiPayloadParser.TryGetStringProperty(payload, "selectedValue");
        var isCheckboxChecked = UiPayloadParser.TryParseCheckboxIsChecked(payload);

        // A missing or unknown sender id returns the record unchanged. The view is still rebuilt
        // and, in edit mode, the world is still written.
        state = ApplySettingChange(state, senderId, rawValue, isCheckboxChecked, selectValue);

        // In edit mode, immediately write changes to the world's GameSettingsComponent
        if (!state.IsNewGameMode)
        {
            // The whole record is written, not only the changed field. Any setting the world
            // changed after the wizard opened is therefore replaced by the wizard's copy on the
            // next edit.
            ApplySettingsToWorld(context.World, state);
        }

        // Stored before BuildLayout, which reads the record back by connection id.
        StateByConnection[ctx.ConnectionId] = state;

        var layout = BuildLayout(context, ctx.ConnectionId);
        context.Navigation.NavigateTo(
            sessionId: ctx.ConnectionId,
            viewId: AssetId,
            type: ViewType.Default,
            parameters: layout,
            mode: state.IsNewGameMode ? NavMode.Replace : NavMode.Overlay
        );

        // Patch checkbox state immediately so it survives the navigation
        if (!string.IsNullOrEmpty(senderId) && isCheckboxChecked.HasValue)
        {
            // Sent only for checkbox events that carry a sender id. The patch carries the
            // IsChecked value read from the payload, not the value stored in the record, and no
            // patch is sent for a checkbox whose payload yielded null.
            context.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new
            {
                properties = new[] {
                    new { widgetId = senderId, propertyName = "IsChecked", value = isCheckboxChecked.Value }
                }
            });
        }
    }

    /// <summary>
    /// Pure function that returns a new record with at most one field changed, chosen by sender id.
    /// Numeric inputs keep their previous value when the text is blank or does not parse, so typing
    /// "abc" into the maximum systems input leaves the old number in place.
    /// </summary>
    private static GameInfoUiState ApplySettingChange(
        GameInfoUiState state,
        string? senderId,
        string? rawValue,
        bool? isCheckboxChecked,
        string? selectValue)
    {
        // Null, empty or whitespace ids return before the switch is reached.
        if (string.IsNullOrWhiteSpace(senderId)) return state;

        // Each arm reads only the payload value that fits its widget kind. Passwords take rawValue
        // as is and fall back to the old value only on null, so an empty string clears them.
        // Checkboxes use a per-setting fallback when no checked state was parsed, and select ids
        // parse selectValue. Any id not listed reaches the discard arm, and the record comes back
        // unchanged.
        return senderId switch
        {
            MaxSystemsInputId       => state with { MaximumNumberOfSystems = ParseInt(rawValue, state.MaximumNumberOfSystems) },
            SysGenChanceInputId     => state with { LocalSystemGenerationChance = ParseDouble(rawValue, state.LocalSystemGenerationChance) },
            SysGenSpreadInputId     => state with { LocalSystemGenerationSpread = ParseDouble(rawValue, state.LocalSystemGenerationSpread) },
            ConstructionCycleInputId => state with { ConstructionCycleTime = ParseDouble(rawValue, state.ConstructionCycleTime) },
            DifficultyInputId       => state with { DifficultyModifier = ParseDouble(rawValue, state.DifficultyModifier) },
            ResearchSpeedInputId    => state with { ResearchSpeed = ParseDouble(rawValue, state.ResearchSpeed) },
            TerraformSpeedInputId   => state with { TerraformingSpeed = ParseDouble(rawValue, state.TerraformingSpeed) },
            SurveySpeedInputId      => state with { SurveySpeed = ParseDouble(rawValue, state.SurveySpeed) },
            RuinGenChanceInputId    => state with { RuinGenerationChance = ParseDouble(rawValue, state.RuinGenerationChance) },
            MinCometsInputId        => state with { MinimumCometsPerSystem = ParseInt(rawValue, state.MinimumCometsPerSystem) },
            TruceCountdownInputId   => state with { TruceCountdown = ParseDouble(rawValue, state.TruceCountdown) },
            SmPasswordInputId       => state with { SpacemasterPassword = rawValue ?? state.SpacemasterPassword },
            SmPasswordConfirmInputId => state with { SpacemasterPasswordConfirm = rawValue ?? state.SpacemasterPasswordConfirm },
            DetectionSelectId       => state with { DetectionMode = ParseInt(selectValue, state.DetectionMode) },
            SolDisasterSelectId     => state with { SolDisaster = ParseInt(selectValue, state.SolDisaster) },

            // Tab 2: NPR & AI
            NPRGenChancePlayerInputId => state with { NPRGenerationChanceByPlayer = ParseDouble(rawValue, state.NPRGenerationChanceByPlayer) },
            NPRGenChanceNPRInputId    => state with { NPRGenerationChanceByNPR = ParseDouble(rawValue, state.NPRGenerationChanceByNPR) },
            MinorTNNPRPctInputId      => state with { MinorTransNewtonianNPRChance = ParseDouble(rawValue, state.MinorTransNewtonianNPRChance) },
            HostilityModifierInputId  => state with { HostilityModifier = ParseInt(rawValue, state.HostilityModifier) },
            StartingYearInputId       => state with { StartingYear = ParseInt(rawValue, state.StartingYear) },
            NPRBaseExploredTransitsInputId  => state with { NPRBaseExploredTransits = ParseInt(rawValue, state.NPRBaseExploredTransits) },
            NPRRandomExploredTransitsInputId => state with { NPRRandomExploredTransits = ParseInt(rawValue, state.NPRRandomExploredTransits) },
            NPRMaxStartSystemsInputId => state with { NPRMaxStartSystems = ParseInt(rawValue, state.NPRMaxStartSystems) },
            PreIndustrialNPRPctInputId => state with { PreIndustrialNPRChance = ParseDouble(rawValue, state.PreIndustrialNPRChance) },
            IndustrialNPRPctInputId    => state with { ConventionalNPRChance = ParseDouble(rawValue, state.ConventionalNPRChance) },
            GenerateNPRsCheckboxId     => state with { GenerateNewRacesAsNPRs = isCheckboxChecked ?? false },
            AllowHumanNPRsCheckboxId   => state with { AllowHumanNPRs = isCheckboxChecked ?? false },
            GeneratePreIndustrialCheckboxId => state with { GeneratePreIndustrialOnly = isCheckboxChecked ?? false },
            GeneratePrecursorsCheckboxId    => state with { GeneratePrecursors = isCheckboxChecked ?? false },
            GenerateStarSwarmCheckboxId     => state with { GenerateStarSwarm = isCheckboxChecked ?? false },
            GenerateInvadersCheckboxId      => state with { GenerateInvaders = isCheckboxChecked ?? false },
            EnhancedPrecursorsCheckboxId    => state with { EnhancedPrecursors = isCheckboxChecked ?? false },
            EnhancedSwarmCheckboxId         => state with { EnhancedSwarm = isCheckboxChecked ?? false },
            EnhancedInvadersCheckboxId      => state with { EnhancedInvaders = isCheckboxChecked ?? false },
            GenerateRakhasCheckboxId        => state with { GenerateRakhas = isCheckboxChecked ?? false },
            GenerateAetherRaidersCheckboxId => state with { GenerateAetherRaiders = isCheckboxChecked ?? false },
            AncientRelicsCheckboxId         => state with { AncientRelics = isCheckboxChecked ?? true },
            NPRsGeneratePrecursorsCheckboxId => state with { NPRsGeneratePrecursors = isCheckboxChecked ?? false },
            NPRsGenerateStarSwarmCheckboxId  => state with { NPRsGenerateStarSwarm = isCheckboxChecked ?? false },
            NPRsGenerateAetherRiftsCheckboxId => state with { NPRsGenerateAetherRifts = isCheckboxChecked ?? false },
            NPRsEncounterRaidersCheckboxId   => state with { NPRsEncounterRaiders = isCheckboxChecked ?? false },
            UseKnownStarsCheckboxId         => state with { UseKnownStars = isCheckboxChecked ?? true },
            ConstellationNamesCheckboxId    => state with { UseConstellationNames = isCheckboxChecked ?? false },
            OrbitalMotionCheckboxId         => state with { OrbitalMotion = isCheckboxChecked ?? true },
            OrbitalMotionAstCheckboxId      => state with { OrbitalMotionAst = isCheckboxChecked ?? true },
            RealisticPromotionsCheckboxId   => state with { RealisticCommanderPromotions = isCheckboxChecked ?? true },
            LimitedLabsCheckboxId           => state with { LimitedResearchAdministration = isCheckboxChecked ?? false },
            InexpFleetsCheckboxId           => state with { InexperiencedFleetPenalties = isCheckboxChecked ?? true },
            PoliticalAdmiralsCheckboxId     => state with { CommanderPoliticalBonuses = isCheckboxChecked ?? false },
            AutoJumpGatesCheckboxId         => state with { AutoJumpGates = isCheckboxChecked ?? true },
            NoMaintenanceCheckboxId         => state with { NoMaintenanceRequired = isCheckboxChecked ?? false },
            CivilianShippingCheckboxId      => state with { CivilianShippingLinesActive = isCheckboxChecked ?? true },
            AllowCivilianMinesCheckboxId    => state with { AllowCivilianMines = isCheckboxChecked ?? true },
            AllowCivilianHarvestersCheckboxId => state with { AllowCivilianHarvesters = isCheckboxChecked ?? true },
            TechFromConquestCheckboxId      => state with { TechFromConquest = isCheckboxChecked ?? true },
            EccentricOrbitsCheckboxId       => state with { EccentricOrbits = isCheckboxChecked ?? true },
            GasGiantEffectsCheckboxId       => state with { GasGiantEffects = isCheckboxChecked ?? true },
            OneSecondSubPulseCheckboxId     => state with { OneSecondSubPulse = isCheckboxChecked ?? true },
            LimitedPlanetDistanceCheckboxId => state with { LimitedPlanetDistance = isCheckboxChecked ?? true },
            UseThemeKnownStarsCheckboxId    => state with { UseThemeInKnownStars = isCheckboxChecked ?? false },
            NumPlayerRacesInputId           => state with { NumberOfPlayerRaces = ParseInt(rawValue, state.NumberOfPlayerRaces) },
            NumNPRRacesInputId              => state with { NumberOfNonPlayerRaces = ParseInt(rawValue, state.NumberOfNonPlayerRaces) },
            MinSolJumpPointsInputId         => state with { MinimumSolJumpPoints = ParseInt(rawValue, state.MinimumSolJumpPoints) },
            EarthMineralDepositsInputId     => state with { EarthMineralDeposits = ParseDouble(rawValue, state.EarthMineralDeposits) },
            MinNPRDistanceInputId           => state with { MinimumNPRDistance = ParseInt(rawValue, state.MinimumNPRDistance) },
            MaxNPRDistanceInputId           => state with { MaximumNPRDistance = ParseInt(rawValue, state.MaximumNPRDistance) },
            SwarmSystemsInputId             => state with { PlayerKnownSystemsForSwarm = ParseInt(rawValue, state.PlayerKnownSystemsForSwarm) },
            RaiderSystemsInputId            => state with { PlayerKnownSystemsForRaiders = ParseInt(rawValue, state.PlayerKnownSystemsForRaiders) },
            InvaderSystemsInputId           => state with { PlayerKnownSystemsForInvaders = ParseInt(rawValue, state.PlayerKnownSystemsForInvaders) },
            PrecursorRPInputId              => state with { MinimumPrecursorRP = ParseInt(rawValue, state.MinimumPrecursorRP) },
            SwarmRPInputId                  => state with { MinimumSwarmRP = ParseInt(rawValue, state.MinimumSwarmRP) },
            RaiderRPInputId                 => state with { MinimumRaiderRP = ParseInt(rawValue, state.MinimumRaiderRP) },
            InvaderRPInputId                => state with { MinimumInvaderRP = ParseInt(rawValue, state.MinimumInvaderRP) },
            CustomisedNPRsCheckboxId        => state with { CustomisedNPRs = isCheckboxChecked ?? false },
            AddPlanetXCheckboxId            => state with { AddPlanetX = isCheckboxChecked ?? false },

            _ => state
        };
    }

    public GameInfoUiState? GetPendingSettings(string connectionId)
    {
        // Returns the pending record only while it is open. The result is null when the connection
        // has no record or was suspended. Positional record properties are init-only, so a caller
        // cannot alter the stored state through the returned object.
        if (!StateByConnection.TryGetValue(connectionId, out var state) || !state.IsOpen)
            return null;
        return state;
    }

    // ─── Close ─────────────────────────────────────────────

    public void CloseGameInfo(IFeatureContext context, CommandContext ctx)
    {
        // The mode is read before MarkClosed, because MarkClosed removes the record. A connection
        // with no record counts as not new-game and takes the edit-mode path below.
        var wasNewGamePanel = StateByConnection.TryGetValue(ctx.ConnectionId, out var state) && state.IsNewGameMode;

        MarkClosed(ctx.ConnectionId);

        if (wasNewGamePanel)
        {
            // In new-game mode, closing goes back to the scenario selection when
            // ScenarioSelectUiController.Instance is set. Otherwise it opens a main menu overlay
            // for this connection and player.
            var scenarioSelect = ScenarioSelectUiController.Instance;
            if (scenarioSelect != null)
            {
                scenarioSelect.Reopen(context, ctx);
            }
            else
            {
                var mainMenu = new MainMenuUiController();
                mainMenu.OpenOverlay(context, ctx.ConnectionId, ctx.PlayerId);
            }
        }
        else
        {
            // Edit mode needs no save on close, because every change was already written to the
            // world in HandleSettingChange. The static screen it was opened over is left for the
            // world view, so it is marked closed and its toggle opens it again.
            StaticScreenNavigator.ClearState(ctx.ConnectionId);
            StaticScreenNavigator.NavigateToDefaultWorldView(context, ctx);
        }
    }

    public static void MarkClosed(string connectionId)
    {
        StateByConnection.Remove(connectionId);
    }

    // ─── Layout ────────────────────────────────────────────

    private static WidgetDefinition? BuildLayout(IFeatureContext context, string connectionId)
    {
        var asset = context.Assets.Get<WidgetDefinition>(AssetId);
        if (asset is null)
        {
            context.Logger.Error("GameInfo", "Missing UI asset: game_info");
            return null;
        }

        var layout = WidgetUtils.CloneWidget(asset);

        // With no record for the connection, none of the steps below run, and the layout is
        // returned as CloneWidget produced it, with the asset's own values.
        if (StateByConnection.TryGetValue(connectionId, out var state))
        {
            // Resolve scenario name
            if (WidgetUtils.FindById(layout, ScenarioLabelId) is LabelDefinition scenarioLabel)
                scenarioLabel.Text = ResolveScenarioName(context, state.SelectedScenarioId);

            // The alert is shown only when the feature with id "torlavan4x.archon" is active.
            if (WidgetUtils.FindById(layout, NprAiSourceAlertId) is ApiAlertDefinition nprAiSourceAlert)
                nprAiSourceAlert.IsVisible = IsNprAiModActive(context);

            // Active tab
            if (WidgetUtils.FindById(layout, TabsId) is TabContainerDefinition tabContainer)
                tabContainer.ActiveIndex = state.ActiveTabIndex;

            // Navigation button states
            if (WidgetUtils.FindById(layout, PreviousButtonId) is ButtonDefinition prevBtn)
                prevBtn.IsEnabled = state.ActiveTabIndex > 0;
            // Button enabling mirrors the navigation limits. On tab 0 previous is disabled, on tab
            // 3 next is disabled, and on tabs 1 and 2 both are enabled.
            if (WidgetUtils.FindById(layout, NextButtonId) is ButtonDefinition nextBtn)
                nextBtn.IsEnabled = state.ActiveTabIndex < TotalTabs - 1;

            // ── Tab 0: General ────────────────────────────

            SetInputValue(layout, MaxSystemsInputId, state.MaximumNumberOfSystems);
            // Each setter finds a widget by id and acts only if it has the expected type, so a
            // widget missing from the asset, or of another kind, is skipped without error. Integer
            // fields such as MaximumNumberOfSystems reach the double overload of SetInputValue
            // through implicit conversion.
            SetInputValue(layout, SysGenChanceInputId, state.LocalSystemGenerationChance);
            SetInputValue(layout, SysGenSpreadInputId, state.LocalSystemGenerationSpread);
            SetInputValue(layout, ConstructionCycleInputId, state.ConstructionCycleTime);
            SetInputValue(layout, DifficultyInputId, state.DifficultyModifier);
            SetInputValue(layout, ResearchSpeedInputId, state.ResearchSpeed);
            SetInputValue(layout, TerraformSpeedInputId, state.TerraformingSpeed);
            SetInputValue(layout, SurveySpeedInputId, state.SurveySpeed);
            SetInputValue(layout, RuinGenChanceInputId, state.RuinGenerationChance);
            SetInputValue(layout, MinCometsInputId, state.MinimumCometsPerSystem);
            SetInputValue(layout, TruceCountdownInputId, state.TruceCountdown);
            SetInputValue(layout, SmPasswordInputId, state.SpacemasterPassword);
            SetInputValue(layout, SmPasswordConfirmInputId, state.SpacemasterPasswordConfirm);
            SetSelectValue(layout, DetectionSelectId, state.DetectionMode);
            SetSelectValue(layout, SolDisasterSelectId, state.SolDisaster);

            // ── Tab 2: NPR & AI ────────────────────────────

            SetInputValue(layout, NPRGenChancePlayerInputId, state.NPRGenerationChanceByPlayer);
            // Tab 2 values are pushed the same way. Every checkbox's checked state is set from the
            // record on each rebuild, not only the one that changed.
            SetInputValue(layout, NPRGenChanceNPRInputId, state.NPRGenerationChanceByNPR);
            SetInputValue(layout, MinorTNNPRPctInputId, state.MinorTransNewtonianNPRChance);
            SetInputValue(layout, HostilityModifierInputId, state.HostilityModifier);
            SetInputValue(layout, NPRBaseExploredTransitsInputId, state.NPRBaseExploredTransits);
            SetInputValue(layout, NPRRandomExploredTransitsInputId, state.NPRRandomExploredTransits);
            SetInputValue(layout, NPRMaxStartSystemsInputId, state.NPRMaxStartSystems);
            SetInputValue(layout, PreIndustrialNPRPctInputId, state.PreIndustrialNPRChance);
            SetInputValue(layout, IndustrialNPRPctInputId, state.ConventionalNPRChance);
            SetCheckbox(layout, GenerateNPRsCheckboxId, state.GenerateNewRacesAsNPRs);
            SetCheckbox(layout, AllowHumanNPRsCheckboxId, state.AllowHumanNPRs);
            SetCheckbox(layout, GeneratePreIndustrialCheckboxId, state.GeneratePreIndustrialOnly);
            SetCheckbox(layout, GeneratePrecursorsCheckboxId, state.GeneratePrecursors);
            SetCheckbox(layout, GenerateStarSwarmCheckboxId, state.GenerateStarSwarm);
            SetCheckbox(layout, GenerateInvadersCheckboxId, state.GenerateInvaders);
            SetCheckbox(layout, EnhancedPrecursorsCheckboxId, state.EnhancedPrecursors);
            SetCheckbox(layout, EnhancedSwarmCheckboxId, state.EnhancedSwarm);
            SetCheckbox(layout, EnhancedInvadersCheckboxId, state.EnhancedInvaders);
            SetCheckbox(layout, GenerateRakhasCheckboxId, state.GenerateRakhas);
            SetCheckbox(layout, GenerateAetherRaidersCheckboxId, state.GenerateAetherRaiders);
            SetCheckbox(layout, AncientRelicsCheckboxId, state.AncientRelics);
            SetCheckbox(layout, NPRsGeneratePrecursorsCheckboxId, state.NPRsGeneratePrecursors);
            SetCheckbox(layout, NPRsGenerateStarSwarmCheckboxId, state.NPRsGenerateStarSwarm);
            SetCheckbox(layout, NPRsGenerateAetherRiftsCheckboxId, state.NPRsGenerateAetherRifts);
            SetCheckbox(layout, NPRsEncounterRaidersCheckboxId, state.NPRsEncounterRaiders);
            SetCheckbox(layout, UseKnownStarsCheckboxId, state.UseKnownStars);
            SetCheckbox(layout, ConstellationNamesCheckboxId, state.UseConstellationNames);
            SetCheckbox(layout, OrbitalMotionCheckboxId, state.OrbitalMotion);
            SetCheckbox(layout, OrbitalMotionAstCheckboxId, state.OrbitalMotionAst);
            SetCheckbox(layout, RealisticPromotionsCheckboxId, state.RealisticCommanderPromotions);
            SetCheckbox(layout, LimitedLabsCheckboxId, state.LimitedResearchAdministration);
            SetCheckbox(layout, InexpFleetsCheckboxId, state.InexperiencedFleetPenalties);
            SetCheckbox(layout, PoliticalAdmiralsCheckboxId, state.CommanderPoliticalBonuses);
            SetCheckbox(layout, AutoJumpGatesCheckboxId, state.AutoJumpGates);
            SetCheckbox(layout, NoMaintenanceCheckboxId, state.NoMaintenanceRequired);
            SetCheckbox(layout, CivilianShippingCheckboxId, state.CivilianShippingLinesActive);
            SetCheckbox(layout, AllowCivilianMinesCheckboxId, state.AllowCivilianMines);
            SetCheckbox(layout, AllowCivilianHarvestersCheckboxId, state.AllowCivilianHarvesters);
            SetCheckbox(layout, TechFromConquestCheckboxId, state.TechFromConquest);
            SetCheckbox(layout, EccentricOrbitsCheckboxId, state.EccentricOrbits);
            SetCheckbox(layout, GasGiantEffectsCheckboxId, state.GasGiantEffects);
            SetCheckbox(layout, OneSecondSubPulseCheckboxId, state.OneSecondSubPulse);
            SetCheckbox(layout, LimitedPlanetDistanceCheckboxId, state.LimitedPlanetDistance);
            SetCheckbox(layout, UseThemeKnownStarsCheckboxId, state.UseThemeInKnownStars);
            // The remaining numeric fields follow the checkboxes. Each call touches a different
            // widget id, so their order here has no effect on the result.
            SetInputValue(layout, StartingYearInputId, state.StartingYear);
            SetInputValue(layout, NumPlayerRacesInputId, state.NumberOfPlayerRaces);
            SetInputValue(layout, NumNPRRacesInputId, state.NumberOfNonPlayerRaces);
            SetInputValue(layout, MinSolJumpPointsInputId, state.MinimumSolJumpPoints);
            SetInputValue(layout, EarthMineralDepositsInputId, state.EarthMineralDeposits);
            SetInputValue(layout, MinNPRDistanceInputId, state.MinimumNPRDistance);
            SetInputValue(layout, MaxNPRDistanceInputId, state.MaximumNPRDistance);
            SetInputValue(layout, SwarmSystemsInputId, state.PlayerKnownSystemsForSwarm);
            SetInputValue(layout, RaiderSystemsInputId, state.PlayerKnownSystemsForRaiders);
            SetInputValue(layout, InvaderSystemsInputId, state.PlayerKnownSystemsForInvaders);
            SetInputValue(layout, PrecursorRPInputId, state.MinimumPrecursorRP);
            SetInputValue(layout, SwarmRPInputId, state.MinimumSwarmRP);
            SetInputValue(layout, RaiderRPInputId, state.MinimumRaiderRP);
            SetInputValue(layout, InvaderRPInputId, state.MinimumInvaderRP);
            SetCheckbox(layout, CustomisedNPRsCheckboxId, state.CustomisedNPRs);
            SetCheckbox(layout, AddPlanetXCheckboxId, state.AddPlanetX);

            // Create/Apply button
            if (!state.IsNewGameMode)
            {
                // Only edit mode relabels the create button, to "Apply". In new-game mode it keeps
                // the text the asset defines.
                if (WidgetUtils.FindById(layout, CreateGameButtonId) is ButtonDefinition createButton)
                    createButton.Text = "Apply";
            }
        }

        return layout;
    }

    private static void SetInputValue(WidgetDefinition root, string id, double value)
    {
        // Whole numbers are written without a fractional part, and other values use default double
        // formatting: 5.0 becomes "5" and 2.5 becomes "2.5". Both this formatting and ParseDouble
        // use the current culture, so the text written here is in the form ParseDouble reads.
        if (WidgetUtils.FindById(root, id) is InputDefinition input)
            input.Value = value == Math.Floor(value) ? ((int)value).ToString() : value.ToString();
    }

    private static void SetInputValue(WidgetDefinition root, string id, string value)
    {
        // Text overload, used for the two password fields. The value is set as given, including an
        // empty string.
        if (WidgetUtils.FindById(root, id) is InputDefinition input)
            input.Value = value;
    }

    private static void SetSelectValue(WidgetDefinition root, string id, int value)
    {
        // The int from the record is assigned to the select as is, with no conversion to text.
        if (WidgetUtils.FindById(root, id) is SelectDefinition select)
            select.Value = value;
    }

    private static void SetCheckbox(WidgetDefinition root, string id, bool isChecked)
    {
        // Sets only the checked state; any other checkbox property comes from the asset.
        if (WidgetUtils.FindById(root, id) is CheckboxDefinition cb)
            cb.IsChecked = isChecked;
    }

    private static bool IsNprAiModActive(IFeatureContext context)
    {
        // A missing FeatureManager and a null feature list both count as inactive, so the alert
        // stays hidden.
        var activeFeatures = context.FeatureManager?.GetActiveFeatures();
        if (activeFeatures is null)
        {
            return false;
        }

        foreach (var feature in activeFeatures)
        {
            // Ids compare ordinal-ignore-case, and the loop returns at the first match.
            if (string.Equals(feature.Id, "torlavan4x.archon", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string ResolveScenarioName(IFeatureContext context, string scenarioId)
    {
        var registry = context.Registry.Get<ScenarioDefinition>();
        // When the registry has no entry for the id, the raw scenario id is returned instead. The
        // label therefore always shows some text, even for an unregistered id.
        if (registry.TryGet(scenarioId, out var scenario))
        {
            return scenario.Name;
        }
        return scenarioId;
    }

    // ─── Read Current Settings ─────────────────────────────

    private static GameInfoUiState ReadCurrentSettings(IWorld world, GameInfoUiState state)
    {
        // ForEach visits every GameSettingsComponent, but only the first one visited is kept and
        // later ones are ignored.
        GameSettingsComponent? settings = null;
        world.ForEach<GameSettingsComponent>((EntityId _, ref GameSettingsComponent candidate) =>
        {
            if (settings is null)
                settings = candidate;
        });

        // With no settings component in the world, the record is returned unchanged. The wizard
        // then shows whatever values the record already held, which are the defaults for a new
        // record.
        if (settings is { } s)
        {
            // Only the game-setting fields are replaced. SpacemasterPasswordConfirm is not read,
            // so after opening in edit mode it keeps its earlier value (an empty string for a
            // fresh record), while SpacemasterPassword takes the world's value as text.
            return state with
            {
                MaximumNumberOfSystems = s.MaximumNumberOfSystems,
                LocalSystemGenerationChance = s.LocalSystemGenerationChance,
                LocalSystemGenerationSpread = s.LocalSystemGenerationSpread,
                ConstructionCycleTime = s.ConstructionCycleTime,
                DifficultyModifier = s.DifficultyModifier,
                ResearchSpeed = s.ResearchSpeed,
                TerraformingSpeed = s.TerraformingSpeed,
                SurveySpeed = s.SurveySpeed,
                RuinGenerationChance = s.RuinGenerationChance,
                MinimumCometsPerSystem = s.MinimumCometsPerSystem,
                TruceCountdown = s.TruceCountdown,
                DetectionMode = s.DetectionMode,
                SolDisaster = s.SolDisaster,
                AutoJumpGates = s.AutoJumpGates,
                CivilianShippingLinesActive = s.CivilianShippingLinesActive,
                SpacemasterPassword = s.SpacemasterPassword.ToString(),

                // Tab 2 — NPR & AI
                NPRGenerationChanceByPlayer    = s.NPRGenerationChanceByPlayer,
                NPRGenerationChanceByNPR       = s.NPRGenerationChanceByNPR,
                MinorTransNewtonianNPRChance   = s.MinorTransNewtonianNPRChance,
                HostilityModifier              = s.HostilityModifier,
                StartingYear                   = s.StartingYear,
                NPRBaseExploredTransits        = s.NPRBaseExploredTransits,
                NPRRandomExploredTransits      = s.NPRRandomExploredTransits,
                NPRMaxStartSystems             = s.NPRMaxStartSystems,
                PreIndustrialNPRChance         = s.PreIndustrialNPRChance,
                ConventionalNPRChance          = s.ConventionalNPRChance,
                GenerateNewRacesAsNPRs         = s.GenerateNewRacesAsNPRs,
                AllowHumanNPRs                 = s.AllowHumanNPRs,
                GeneratePreIndustrialOnly      = s.GeneratePreIndustrialOnly,
                GeneratePrecursors             = s.GeneratePrecursors,
                GenerateStarSwarm              = s.GenerateStarSwarm,
                GenerateInvaders               = s.GenerateInvaders,
                EnhancedPrecursors             = s.EnhancedPrecursors,
                EnhancedSwarm                  = s.EnhancedSwarm,
                EnhancedInvaders               = s.EnhancedInvaders,
                GenerateRakhas                 = s.GenerateRakhas,
                GenerateAetherRaiders          = s.GenerateAetherRaiders,
                AncientRelics                 = s.AncientRelics,
                NPRsGeneratePrecursors         = s.NPRsGeneratePrecursors,
                NPRsGenerateStarSwarm          = s.NPRsGenerateStarSwarm,
                NPRsGenerateAetherRifts        = s.NPRsGenerateAetherRifts,
                NPRsEncounterRaiders           = s.NPRsEncounterRaiders,
                UseKnownStars                  = s.UseKnownStars,
                UseConstellationNames          = s.UseConstellationNames,
                OrbitalMotion                  = s.OrbitalMotion,
                OrbitalMotionAst               = s.OrbitalMotionAst,
                RealisticCommanderPromotions   = s.RealisticCommanderPromotions,
                LimitedResearchAdministration  = s.LimitedResearchAdministration,
                InexperiencedFleetPenalties    = s.InexperiencedFleetPenalties,
                CommanderPoliticalBonuses      = s.CommanderPoliticalBonuses,
                NoMaintenanceRequired          = s.NoMaintenanceRequired,
                AllowCivilianMines             = s.AllowCivilianMines,
                AllowCivilianHarvesters        = s.AllowCivilianHarvesters,
                TechFromConquest               = s.TechFromConquest,
                EccentricOrbits                = s.EccentricOrbits,
                GasGiantEffects                = s.GasGiantEffects,
                OneSecondSubPulse              = s.OneSecondSubPulse,
                LimitedPlanetDistance          = s.LimitedPlanetDistance,
                UseThemeInKnownStars           = s.UseThemeInKnownStars,
                NumberOfPlayerRaces            = s.NumberOfPlayerRaces,
                NumberOfNonPlayerRaces         = s.NumberOfNonPlayerRaces,
                MinimumSolJumpPoints           = s.MinimumSolJumpPoints,
                EarthMineralDeposits           = s.EarthMineralDeposits,
                MinimumNPRDistance             = s.MinimumNPRDistance,
                MaximumNPRDistance             = s.MaximumNPRDistance,
                PlayerKnownSystemsForSwarm     = s.PlayerKnownSystemsForSwarm,
                PlayerKnownSystemsForRaiders   = s.PlayerKnownSystemsForRaiders,
                PlayerKnownSystemsForInvaders  = s.PlayerKnownSystemsForInvaders,
                MinimumPrecursorRP             = s.MinimumPrecursorRP,
                MinimumSwarmRP                 = s.MinimumSwarmRP,
                MinimumRaiderRP                = s.MinimumRaiderRP,
                MinimumInvaderRP               = s.MinimumInvaderRP,
                CustomisedNPRs                 = s.CustomisedNPRs,
                AddPlanetX                     = s.AddPlanetX
            };
        }

        return state;
    }

    // ─── Apply Settings in Edit Mode ───────────────────────

    /// <summary>
    /// Writes the current UI state values directly into the world's GameSettingsComponent.
    /// Called in edit mode (not new-game mode) whenever an input or checkbox changes.
    /// </summary>
    private static void ApplySettingsToWorld(IWorld world, GameInfoUiState state)
    {
        // ReadCurrentSettings reads only the first component, but this writes the same values into
        // every GameSettingsComponent the world visits, through the ref parameter. The tab index,
        // the mode flags, the scenario id and the password confirmation are never written.
        world.ForEach<GameSettingsComponent>((EntityId entity, ref GameSettingsComponent settings) =>
        {
            // Tab 0: General
            settings.MaximumNumberOfSystems       = state.MaximumNumberOfSystems;
            settings.LocalSystemGenerationChance  = state.LocalSystemGenerationChance;
            settings.LocalSystemGenerationSpread  = state.LocalSystemGenerationSpread;
            settings.ConstructionCycleTime        = state.ConstructionCycleTime;
            settings.DifficultyModifier           = state.DifficultyModifier;
            settings.ResearchSpeed                = state.ResearchSpeed;
            settings.TerraformingSpeed            = state.TerraformingSpeed;
            settings.SurveySpeed                  = state.SurveySpeed;
            settings.RuinGenerationChance         = state.RuinGenerationChance;
            settings.MinimumCometsPerSystem       = state.MinimumCometsPerSystem;
            settings.TruceCountdown               = state.TruceCountdown;
            settings.DetectionMode                = state.DetectionMode;
            settings.SolDisaster                  = state.SolDisaster;
            settings.AutoJumpGates                = state.AutoJumpGates;
            settings.CivilianShippingLinesActive  = state.CivilianShippingLinesActive;
            // The password text is converted with an explicit cast to FixedString32. The reverse
            // conversion is the ToString call in ReadCurrentSettings.
            settings.SpacemasterPassword          = (FixedString32)state.SpacemasterPassword;

            // Tab 2: NPR & AI
            settings.NPRGenerationChanceByPlayer    = state.NPRGenerationChanceByPlayer;
            settings.NPRGenerationChanceByNPR       = state.NPRGenerationChanceByNPR;
            settings.MinorTransNewtonianNPRChance   = state.MinorTransNewtonianNPRChance;
            settings.HostilityModifier              = state.HostilityModifier;
            settings.StartingYear                   = state.StartingYear;
            settings.NPRBaseExploredTransits        = state.NPRBaseExploredTransits;
            settings.NPRRandomExploredTransits      = state.NPRRandomExploredTransits;
            settings.NPRMaxStartSystems             = state.NPRMaxStartSystems;
            settings.PreIndustrialNPRChance         = state.PreIndustrialNPRChance;
            settings.ConventionalNPRChance          = state.ConventionalNPRChance;
            settings.GenerateNewRacesAsNPRs         = state.GenerateNewRacesAsNPRs;
            settings.AllowHumanNPRs                 = state.AllowHumanNPRs;
            settings.GeneratePreIndustrialOnly      = state.GeneratePreIndustrialOnly;
            settings.GeneratePrecursors             = state.GeneratePrecursors;
            settings.GenerateStarSwarm              = state.GenerateStarSwarm;
            settings.GenerateInvaders               = state.GenerateInvaders;
            settings.EnhancedPrecursors             = state.EnhancedPrecursors;
            settings.EnhancedSwarm                  = state.EnhancedSwarm;
            settings.EnhancedInvaders               = state.EnhancedInvaders;
            settings.GenerateRakhas                 = state.GenerateRakhas;
            settings.GenerateAetherRaiders          = state.GenerateAetherRaiders;
            settings.AncientRelics                 = state.AncientRelics;
            settings.NPRsGeneratePrecursors         = state.NPRsGeneratePrecursors;
            settings.NPRsGenerateStarSwarm          = state.NPRsGenerateStarSwarm;
            settings.NPRsGenerateAetherRifts        = state.NPRsGenerateAetherRifts;
            settings.NPRsEncounterRaiders           = state.NPRsEncounterRaiders;
            settings.UseKnownStars                  = state.UseKnownStars;
            settings.UseConstellationNames          = state.UseConstellationNames;
            settings.OrbitalMotion                  = state.OrbitalMotion;
            settings.OrbitalMotionAst               = state.OrbitalMotionAst;
            settings.RealisticCommanderPromotions   = state.RealisticCommanderPromotions;
            settings.LimitedResearchAdministration  = state.LimitedResearchAdministration;
            settings.InexperiencedFleetPenalties    = state.InexperiencedFleetPenalties;
            settings.CommanderPoliticalBonuses      = state.CommanderPoliticalBonuses;
            settings.NoMaintenanceRequired          = state.NoMaintenanceRequired;
            settings.AllowCivilianMines             = state.AllowCivilianMines;
            settings.AllowCivilianHarvesters        = state.AllowCivilianHarvesters;
            settings.TechFromConquest               = state.TechFromConquest;
            settings.EccentricOrbits                = state.EccentricOrbits;
            settings.GasGiantEffects                = state.GasGiantEffects;
            settings.OneSecondSubPulse              = state.OneSecondSubPulse;
            settings.LimitedPlanetDistance          = state.LimitedPlanetDistance;
            settings.UseThemeInKnownStars           = state.UseThemeInKnownStars;
            settings.NumberOfPlayerRaces            = state.NumberOfPlayerRaces;
            settings.NumberOfNonPlayerRaces         = state.NumberOfNonPlayerRaces;
            settings.MinimumSolJumpPoints           = state.MinimumSolJumpPoints;
            settings.EarthMineralDeposits           = state.EarthMineralDeposits;
            settings.MinimumNPRDistance             = state.MinimumNPRDistance;
            settings.MaximumNPRDistance             = state.MaximumNPRDistance;
            settings.PlayerKnownSystemsForSwarm     = state.PlayerKnownSystemsForSwarm;
            settings.PlayerKnownSystemsForRaiders   = state.PlayerKnownSystemsForRaiders;
            settings.PlayerKnownSystemsForInvaders  = state.PlayerKnownSystemsForInvaders;
            settings.MinimumPrecursorRP             = state.MinimumPrecursorRP;
            settings.MinimumSwarmRP                 = state.MinimumSwarmRP;
            settings.MinimumRaiderRP                = state.MinimumRaiderRP;
            settings.MinimumInvaderRP               = state.MinimumInvaderRP;
            settings.CustomisedNPRs                 = state.CustomisedNPRs;
            settings.AddPlanetX                     = state.AddPlanetX;
        });
    }

    // ─── Helpers ──────────────────────────────────────────

    private static int ParseInt(string? raw, int fallback)
    {
        // Blank or whitespace text returns the fallback, as does any text int.TryParse rejects.
        // "12" gives 12, but "1.5" and "99999999999" (beyond int range) both return the fallback.
        if (string.IsNullOrWhiteSpace(raw))
            return fallback;
        return int.TryParse(raw, out var parsed) ? parsed : fallback;
    }

    private static double ParseDouble(string? raw, double fallback)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return fallback;
        // Same rule for doubles, parsed in the current culture. With a culture that uses a dot
        // separator, "0.25" gives 0.25, and "abc" returns the fallback.
        return double.TryParse(raw, out var parsed) ? parsed : fallback;
    }
}

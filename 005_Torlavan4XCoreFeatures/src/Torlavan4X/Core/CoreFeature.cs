/*
 * Wires the game's core feature into the host and answers every menu, game-setup, colony and
 * navigation command it registers. OnEnable registers a presentation writer, the systems, the
 * component ids, the shell entries and the command handlers. Most handlers either forward to UI
 * controllers held in static fields or edit the world's single colony-management UI state entity
 * and then refresh the open colony screen. Starting a game never runs inside a command handler.
 * QueueSessionTransition stores at most one request per connection under a lock, and
 * PendingSessionTransitionSystem drains that queue on the game loop, where the session is built
 * and per-connection UI state is reset. OnDisable empties the queue.
 */
using Torlavan.Api;
using Torlavan.Api.Assets;
using Torlavan.Api.State;
using Torlavan.Api.Events;
using Torlavan.Api.UI;
using Torlavan.Api.Data;
using Torlavan.Api.Server;
using Torlavan.Api.Presentation;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Multiplayer.Systems;
using StarComponent = Torlavan4X.Core.Components.CelestialBodyComponent;
using Torlavan4X.Core.Features.Driver;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Race;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.CommandPalette;

namespace Torlavan4X.Core;

/// <summary>
/// One instance owns the pending-transition queue, the cached game loop and the command palette
/// controller. The main menu, game info and scenario select controllers and the main-menu return
/// map are static, so every instance and every connection shares them.
/// </summary>
[FeatureAttribute("torlavan4x.core")]
public class CoreFeature : IFeature
{
    /// <summary>
    /// Every handler registered here captures this enabling context and receives the per-command
    /// CommandContext alongside it. Handlers therefore reach the world, registry, navigation and
    /// logger through the captured context, and take the connection, player and command-scoped
    /// services from ctx.
    /// </summary>
    public void OnEnable(IFeatureContext context)
    {
        // MVP: Core feature registers systems.
        context.Logger.Debug("Init", "CoreFeature enabled.");
        // The writer is built over context.World, the same world that every system registered
        // below updates.
        context.RegisterService<IPresentationWriter>(new Torlavan4X.Core.Presentation.PresentationWriter(context.World));
        
        // Register systems
        
        // Init (runs first)
        context.RegisterSystem(new PendingSessionTransitionSystem(this, context));
        context.RegisterSystem(new Torlavan4X.Core.Systems.GameInitializationSystem(context.Registry));
        context.RegisterSystem(new Torlavan4X.Core.Systems.PlayerJoinSystem(context.Network, context.Logger, context.Navigation, context.Config));
        
        // Update Logic (runs after network updates state)
        context.RegisterSystem(new Torlavan4X.Core.Systems.OrbitSystem());
        context.RegisterSystem(new Torlavan4X.Core.Systems.ColonyManagementUiStateSystem());
        context.RegisterSystem(new Torlavan4X.Core.Systems.ColonyUiLabelSystem());
        // This system takes two registry arguments: the typed GameResource entries and the whole
        // registry.
        context.RegisterSystem(new Torlavan4X.Core.Systems.SystemViewPresentationSystem(context.Registry.Get<Torlavan.Api.Data.GameResource>(), context.Registry));
        context.RegisterSystem(new Torlavan4X.Core.Features.Mining.Systems.MineralGenerationSystem(context.Registry));

        // Leader / command structure
        context.RegisterSystem(new Torlavan4X.Core.Features.Leaders.InitialLeaderSeedingSystem());
        // Sector management is registered between initial leader seeding and the leader assignment
        // target sync, inside the leader block.
        context.RegisterSystem(new Torlavan4X.Core.Features.Colony.Systems.SectorManagementSystem());
        context.RegisterSystem(new Torlavan4X.Core.Features.Leaders.LeaderAssignmentTargetSyncSystem());

        // Naming / leader generation
        context.RegisterSystem(new Torlavan4X.Core.Features.Naming.NameGenerationSystem(context.Registry));
        context.RegisterSystem(new Torlavan4X.Core.Features.Naming.LeaderNameGenerationSystem(context.Registry));
        context.RegisterSystem(new Torlavan4X.Core.Features.Naming.RankInitializationSystem(context.Registry));
        context.RegisterSystem(new Torlavan4X.Core.Features.Leaders.LeaderAbilityProgressionSystem(context.Registry));
        context.RegisterSystem(new Torlavan4X.Core.Features.Leaders.LeaderLifecycleSystem());
        context.RegisterSystem(new Torlavan4X.Core.Features.Leaders.LeaderPromotionSystem());
        context.RegisterSystem(new Torlavan4X.Core.Features.Leaders.LeaderAssignmentSystem());
        context.RegisterSystem(new Torlavan4X.Core.Features.Leaders.LeaderAutoAssignSystem());
        // These auto-refresh and pause systems receive the whole feature context instead of single
        // services.
        context.RegisterSystem(new ColonyManagerAutoRefreshSystem(context));
        context.RegisterSystem(new Torlavan4X.Core.Features.Leaders.LeadersAutoRefreshSystem(context));
        context.RegisterSystem(new Torlavan4X.Core.Features.SystemView.NavalOrganizationAutoRefreshSystem(context));
        context.RegisterSystem(new SocialRosterSystem());
        context.RegisterSystem(new Torlavan4X.Core.Features.AutoPause.AutoPauseTriggerSystem(context));
        
        // Register Components (needed for replication/serialization)
        context.RegisterComponent<StarComponent>("core.celestial_body");
        context.RegisterComponent<PositionComponent>("core.position");
        context.RegisterComponent<GalacticPositionComponent>("core.galactic_position");
        context.RegisterComponent<MetadataComponent>("core.metadata");
        context.RegisterComponent<OrbitComponent>("core.orbit");
        context.RegisterComponent<DimensionsComponent>("core.dimensions");
        context.RegisterComponent<BodyEnvironmentComponent>("torlavan4x.core.body_environment");
        context.RegisterComponent<SystemViewVisualsComponent>("torlavan4x.core.system_view_visuals");
        context.RegisterComponent<GalaxyLayerAttributesComponent>("torlavan4x.core.galaxy_layer_attributes");
        context.RegisterComponent<MapDisplaySettingsComponent>("torlavan4x.core.map_display_settings");
        context.RegisterComponent<PlayerComponent>("core.player");
        context.RegisterComponent<GameSettingsComponent>("core.game_settings");
        context.RegisterComponent<RaceComponent>("core.race");
        context.RegisterComponent<ColonyComponent>("core.colony");
        context.RegisterComponent<PopulationComponent>("core.population");
        context.RegisterComponent<UiLabelComponent>("core.ui_label");
        context.RegisterComponent<SessionLifecycleComponent>("core.session_lifecycle");
        context.RegisterComponent<ColonyManagementUiStateComponent>("core.colony_management_ui_state");
        // ReplicationGroup is registered under an id in the same way as the data components.
        context.RegisterComponent<ReplicationGroup>("core.replication_group");
        context.RegisterComponent<Torlavan4X.Core.Features.SystemGeneration.Components.GeneratedSystemComponent>("torlavan4x.core.generated_system");
        context.RegisterComponent<Torlavan4X.Core.Features.SystemGeneration.Components.GeneratedBodyComponent>("torlavan4x.core.generated_body");
        context.RegisterComponent<Torlavan4X.Core.Multiplayer.Components.PlayerConnectionInfoComponent>("core.player_connection_info");
        context.RegisterComponent<NamingProfileComponent>("core.naming_profile");
        context.RegisterComponent<CustomNameComponent>("core.custom_name");
        context.RegisterComponent<LeaderNamingProfileComponent>("core.leader_naming_profile");
        context.RegisterComponent<FactionLeaderNamingDefaultsComponent>("core.faction_leader_naming_defaults");
        context.RegisterComponent<DefaultNamingPolicyComponent>("core.default_naming_policy");
        context.RegisterComponent<RankProfileComponent>("core.rank_profile");
        context.RegisterComponent<FactionRankProfileComponent>("core.faction_rank_profile");
        context.RegisterComponent<RankDefinitionEntityComponent>("core.rank_definition");
        context.RegisterComponent<LeaderComponent>("core.leader");
        context.RegisterComponent<LeaderAbilitiesComponent>("core.leader_abilities");
        context.RegisterComponent<LeaderBonusesComponent>("core.leader_bonuses");
        context.RegisterComponent<SectorCommandComponent>("core.sector_command");
        context.RegisterComponent<SectorEntity>("core.sector_entity");
        context.RegisterComponent<SectorAssignment>("core.sector_assignment");
        context.RegisterComponent<LeaderSkillsComponent>("core.leader_skills");
        context.RegisterComponent<LeaderAssignmentComponent>("core.leader_assignment");
        context.RegisterComponent<LeaderLifecycleComponent>("core.leader_lifecycle");
        context.RegisterComponent<LeaderExperienceComponent>("core.leader_experience");
        context.RegisterComponent<LeaderPromotionScoreComponent>("core.leader_promotion_score");
        context.RegisterComponent<LeaderAssignmentTargetComponent>("core.leader_assignment_target");
        // The seed request component is listed so that pending requests can be found by
        // EnsureInitialLeaderSeedingComplete, which scans for it.
        context.RegisterComponent<Torlavan4X.Core.Features.Leaders.InitialLeaderSeedRequestComponent>("torlavan4x.core.initial_leader_seed_request");

        // The Game Info bar button sends p4x.game.info, whose handler below opens Game Info with
        // isNewGameMode false. The Apply path in CreateGameFromGameInfo then only closes the
        // screen.
        context.Shell.Register(new ShellEntry(
            Id: "game_info",
            Surface: ShellSurface.NavigationBar,
            Title: "Game Info",
            Icon: Icon.Font("📋"),
            OpenCommandId: "p4x.game.info",
            RequiredRoles: null,
            IsToggle: false,
            SortOrder: 1350));

        // The Colony Summary button sends core.toggle_colony. Although IsToggle is false, pressing
        // it while the colony screen is open closes that screen through ToggleColonyManager.
        context.Shell.Register(new ShellEntry(
            Id: "colony_management",
            Surface: ShellSurface.NavigationBar,
            Title: "Colony Summary",
            Icon: Icon.Asset("UI/Icons/colony.png"),
            OpenCommandId: "core.toggle_colony",
            RequiredRoles: null,
            IsToggle: false,
            SortOrder: 100));

        // The three quick-start commands form a confirm flow: start either queues a session or
        // raises a prompt, and confirm or cancel closes the prompt.
        context.CommandDispatcher.Register("p4x.game.quick_start",      (ctx, _) =>
        {
            StartQuickStart(context, ctx);
        });

        // Confirm restarts the scenario that SessionLifecycleAuthority reports for restart, not
        // the fixed Sol scenario that an unprompted start uses.
        context.CommandDispatcher.Register("p4x.game.quick_start.confirm", (ctx, _) =>
        {
            ConfirmQuickStart(context, ctx);
        });

        context.CommandDispatcher.Register("p4x.game.quick_start.cancel", (ctx, _) =>
        {
            CancelQuickStart(context, ctx);
        });

        // New game follows the same pattern as quick start, with its own confirm flag. Confirming
        // leads to scenario select, not straight to a session.
        context.CommandDispatcher.Register("p4x.game.new",      (ctx, _) =>
        {
            OpenNewGameScenarioSelect(context, ctx);
        });
        context.CommandDispatcher.Register("p4x.game.new.confirm", (ctx, _) =>
        {
            ConfirmNewGame(context, ctx);
        });
        context.CommandDispatcher.Register("p4x.game.new.cancel", (ctx, _) =>
        {
            CancelNewGalaxy(context, ctx);
        });
        // Scenario selection is handled entirely by _scenarioSelectUi, which was built with the
        // game info and main menu controllers. Select is the only scenario command that passes its
        // payload through.
        context.CommandDispatcher.Register("p4x.scenario.select", (ctx, payload) =>
        {
            _scenarioSelectUi.HandleSelect(context, ctx, payload);
        });
        context.CommandDispatcher.Register("p4x.scenario.confirm", (ctx, _) =>
        {
            _scenarioSelectUi.HandleConfirm(context, ctx);
        });
        context.CommandDispatcher.Register("p4x.scenario.back", (ctx, _) =>
        {
            _scenarioSelectUi.HandleBack(context, ctx);
        });
        // Both alpha-warning commands go to the shared main menu controller.
        context.CommandDispatcher.Register("core.alpha.acknowledge", (ctx, _) =>
        {
            _mainMenuUi.AcknowledgeAlpha(context, ctx);
        });
        context.CommandDispatcher.Register("core.alpha.show", (ctx, _) =>
        {
            _mainMenuUi.ShowAlphaWarning(context, ctx);
        });
        // The Game Info commands share one _gameInfoUi. Its per-connection pending settings are
        // what CreateGameFromGameInfo later reads.
        context.CommandDispatcher.Register("p4x.game.info", (ctx, _) =>
        {
            OpenInGameGameInfo(context, ctx);
        });
        // Create either closes Game Info (in-game mode) or builds settings and moves to the race
        // editor (new-game mode).
        context.CommandDispatcher.Register("p4x.game.info.create", (ctx, _) =>
        {
            CreateGameFromGameInfo(context, ctx);
        });
        context.CommandDispatcher.Register("p4x.game.info.close", (ctx, _) =>
        {
            CloseGameInfo(context, ctx);
        });
        // Tab, next, previous and setting changes are forwarded unchanged to the controller, with
        // the payload passed through where there is one.
        context.CommandDispatcher.Register("p4x.game.info.tab", (ctx, payload) =>
        {
            HandleGameInfoTab(context, ctx, payload);
        });
        context.CommandDispatcher.Register("p4x.game.info.next", (ctx, _) =>
        {
            HandleGameInfoNext(context, ctx);
        });
        context.CommandDispatcher.Register("p4x.game.info.prev", (ctx, _) =>
        {
            HandleGameInfoPrev(context, ctx);
        });
        context.CommandDispatcher.Register("p4x.game.info.setting", (ctx, payload) =>
        {
            HandleGameInfoSetting(context, ctx, payload);
        });
        // N keybind: open the Main Menu state (WantMainMenu).
        context.CommandDispatcher.Register("torlavan4x.core.toggle_main_menu", (ctx, _) =>
        {
            ToggleMainMenu(context, ctx);
        });
        // Colony screen commands. Every handler that changes selection, filter, tab or POW state
        // edits the world's shared UI state entity and then refreshes this connection's colony
        // session.
        context.CommandDispatcher.Register("core.toggle_colony", (ctx, _) =>
        {
            ToggleColonyManager(context, ctx);
        });
        // Used by toast actions as well as by the UI, so its payload may carry the colony as a
        // plain entity id or as pop_id.
        context.CommandDispatcher.Register("core.open_colony", (ctx, payload) =>
        {
            OpenColonyAt(context, ctx, payload);
        });
        context.CommandDispatcher.Register("core.select_colony", (ctx, payload) =>
        {
            SelectColony(context, ctx, payload);
        });
        context.CommandDispatcher.Register("core.colony_show_on_map", (ctx, payload) =>
        {
            ShowColonyOnMap(context, ctx, payload);
        });
        context.CommandDispatcher.Register("core.colony_set_tree_filter", (ctx, payload) =>
        {
            SetColonyTreeFilter(context, ctx, payload);
        });
        context.CommandDispatcher.Register("core.colony_toggle_show_abandoned", (ctx, payload) =>
        {
            ToggleShowAbandonedColonies(context, ctx, payload);
        });
        context.CommandDispatcher.Register("core.select_colony_tab", (ctx, payload) =>
        {
            SelectColonyTab(context, ctx, payload);
        });
        // The POW handlers work off SelectedPowRowId. Select sets it, release consumes it, and
        // toggle changes only the view mode.
        context.CommandDispatcher.Register("core.pows_release", (ctx, payload) =>
        {
            ReleasePrisoners(context, ctx, payload);
        });
        context.CommandDispatcher.Register("core.pows_toggle_view", (ctx, payload) =>
        {
            TogglePowView(context, ctx, payload);
        });
        context.CommandDispatcher.Register("core.pows_select_row", (ctx, payload) =>
        {
            SelectPowRow(context, ctx, payload);
        });
        // The target screen id comes from the payload, so any screen can be opened by id without a
        // dedicated command.
        context.CommandDispatcher.Register("core.navigate_to_screen", (ctx, payload) =>
        {
            NavigateToScreen(context, ctx, payload);
        });
        // The controller is created before its commands are registered. The lambdas below read the
        // field only when invoked, so they use this instance's controller.
        _commandPaletteController = new CommandPaletteController(context);
        // The palette is an overlay entry with SortOrder 0. Its open command toggles the palette
        // rather than only opening it.
        context.Shell.Register(new ShellEntry(
            Id: "command_palette",
            Surface: ShellSurface.Overlay,
            Title: "Command Palette",
            Icon: Icon.Font("🔍"),
            OpenCommandId: "core.command_palette.open",
            RequiredRoles: null,
            IsToggle: false,
            SortOrder: 0));
        // All palette commands forward the raw payload, so parsing is left to
        // CommandPaletteController.
        context.CommandDispatcher.Register("core.command_palette.open", (ctx, payload) =>
        {
            _commandPaletteController.HandleToggle(context, ctx, payload);
        });
        context.CommandDispatcher.Register("core.navigate.entity", (ctx, payload) =>
        {
            _commandPaletteController.HandleNavigateEntity(context, ctx, payload);
        });
        context.CommandDispatcher.Register("core.command_palette.request_full_index", (ctx, payload) =>
        {
            _commandPaletteController.HandleRequestFullIndex(context, ctx, payload);
        });
        context.CommandDispatcher.Register("core.command_palette.request_options", (ctx, payload) =>
        {
            _commandPaletteController.HandleRequestOptions(context, ctx, payload);
        });
        // Fleet orders come in two forms, replace and queue, and each has its own command id.
        context.CommandDispatcher.Register("core.command_palette.fleet_order_replace", (ctx, payload) =>
        {
            _commandPaletteController.HandleFleetOrderReplace(context, ctx, payload);
        });
        context.CommandDispatcher.Register("core.command_palette.fleet_order_queue", (ctx, payload) =>
        {
            _commandPaletteController.HandleFleetOrderQueue(context, ctx, payload);
        });
        context.CommandDispatcher.Register("core.command_palette.research.assign", (ctx, payload) =>
        {
            _commandPaletteController.HandleResearchAssign(context, ctx, payload);
        });
        // Galaxy is the only shell entry registered here with IsToggle true. Its handler switches
        // between galaxy_view and system_view.
        context.Shell.Register(new ShellEntry(
            Id: "galaxy_view",
            Surface: ShellSurface.NavigationBar,
            Title: "Galaxy",
            Icon: Icon.Font("🌌"),
            OpenCommandId: "core.toggle_galaxy_view",
            RequiredRoles: null,
            IsToggle: true,
            SortOrder: 100));
        context.CommandDispatcher.Register("core.toggle_galaxy_view", (ctx, _) =>
        {
            HandleToggleGalaxyView(context, ctx);
        });

        // Hot reload events are handled through OnHotReload with this context, which refreshes
        // every open colony screen after a reload succeeds.
        context.Events.Subscribe<HotReloadEvent>(evt => OnHotReload(context, evt));
    }

    /// <summary>
    /// Accepts a bare JSON string, a JSON object with a string screenId, or a .NET string. For
    /// example, {"screenId":" leaders "} navigates to "leaders" as a Screen view, while a missing,
    /// null or whitespace-only id only logs a warning.
    /// </summary>
    private static void NavigateToScreen(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var screenId = TryGetStringPayload(payload, "screenId");
        if (string.IsNullOrWhiteSpace(screenId))
        {
            featureContext.Logger.Warn("Navigation", "core.navigate_to_screen missing payload.screenId");
            return;
        }
        // The trim keeps stray spaces in UI-authored payloads out of the view id.
        featureContext.Navigation.NavigateTo(ctx.ConnectionId, screenId.Trim(), ViewType.Screen);
    }

    /// <summary>
    /// Switches a connection between galaxy and system view. Any current view other than
    /// galaxy_view, including none at all, leads to galaxy view.
    /// </summary>
    private static void HandleToggleGalaxyView(IFeatureContext featureContext, CommandContext ctx)
    {
        var connectionId = ctx.ConnectionId;
        // The current id may be null. string.Equals then returns false, so a connection with no
        // view goes to galaxy view.
        var current = featureContext.Navigation.GetCurrentViewId(connectionId);
        // The comparison ignores case, so "Galaxy_View" also counts as being on galaxy view and
        // leads to system_view.
        var isOnGalaxyView = string.Equals(current, "galaxy_view", StringComparison.OrdinalIgnoreCase);
        var target = isOnGalaxyView ? "system_view" : "galaxy_view";
        // Entering galaxy view from system view must not preserve the prior system/group filter.
        if (!isOnGalaxyView)
            Torlavan4X.Core.Features.SystemView.SystemViewContext.ReplicationSystemFilterId = 0;
        // A static screen left for the map is closed, so its next toggle opens it again.
        StaticScreenNavigator.ClearState(connectionId);
        // Both targets are opened as Static views, the same type that ToggleMainMenu records and
        // restores.
        featureContext.Navigation.NavigateTo(connectionId, target, ViewType.Static);
    }

    /// <summary>
    /// Checks in this order: a JSON string element returns its own text whatever the key is; a JSON
    /// object returns the key's value only when that value is a string; a .NET string returns
    /// itself; anything else gives null. For example, {"screenId":5} gives null because the
    /// property is a number.
    /// </summary>
    private static string? TryGetStringPayload(object? payload, string key)
    {
        if (payload == null) return null;
        try
        {
            if (payload is System.Text.Json.JsonElement je)
            {
                if (je.ValueKind == System.Text.Json.JsonValueKind.String) return je.GetString();
                if (je.ValueKind == System.Text.Json.JsonValueKind.Object &&
                    je.TryGetProperty(key, out var val) && val.ValueKind == System.Text.Json.JsonValueKind.String)
                    return val.GetString();
            }
            if (payload is string s) return s;
        }
        catch { /* ignore */ }
        return null;
    }

    /// <summary>Menu Start: asks for confirmation while a session is active, otherwise starts a new session right away.</summary>
    private void StartQuickStart(IFeatureContext featureContext, CommandContext ctx)
    {
        // With a session running, the player must confirm before it is replaced. The prompt flag
        // is per connection, and the menu is reloaded so the prompt appears.
        if (SessionLifecycleAuthority.HasActiveSession(featureContext.World))
        {
            MainMenuUiController.SetQuickStartConfirmOpen(ctx.ConnectionId, true);
            _mainMenuUi.ReloadCurrentMenu(featureContext, ctx);
            return;
        }

        // With no active session, quick start always uses the p4x.sol_system scenario.
        QuickStartConfirmed(featureContext, ctx, "p4x.sol_system");
    }

    /// <summary>
    /// Clearing the flag and reloading the menu hides the prompt. Nothing is queued.
    /// </summary>
    private static void CancelQuickStart(IFeatureContext featureContext, CommandContext ctx)
    {
        MainMenuUiController.SetQuickStartConfirmOpen(ctx.ConnectionId, false);
        _mainMenuUi.ReloadCurrentMenu(featureContext, ctx);
    }

    /// <summary>
    /// The prompt is closed and the menu reloaded before queueing. The session itself is built
    /// later, on the game loop, by PendingSessionTransitionSystem.
    /// </summary>
    private void ConfirmQuickStart(IFeatureContext featureContext, CommandContext ctx)
    {
        MainMenuUiController.SetQuickStartConfirmOpen(ctx.ConnectionId, false);
        _mainMenuUi.ReloadCurrentMenu(featureContext, ctx);
        var scenarioId = SessionLifecycleAuthority.GetRestartScenarioId(featureContext.World);
        QuickStartConfirmed(featureContext, ctx, scenarioId);
    }

    /// <summary>
    /// Builds a default race for the scenario with AuroraDefaults settings. If the scenario id is
    /// not in the registry, or its faction is null or has a blank RaceName, the race keeps the
    /// RaceEditorState defaults.
    /// </summary>
    private void QuickStartConfirmed(IFeatureContext featureContext, CommandContext ctx, string scenarioId)
    {
        var gameSettings = GameSettingsComponent.AuroraDefaults;
        var raceState = new RaceEditorState();
        raceState.GetOrComputeInstallations();
        if (featureContext.Registry.Get<Torlavan4X.Core.Features.Scenarios.ScenarioDefinition>().TryGet(scenarioId, out var scenario))
        {
            var faction = scenario.Faction;
            if (faction != null && !string.IsNullOrWhiteSpace(faction.RaceName))
            {
                // The faction's race name fills both RaceName and ShortName.
                raceState.RaceName = faction.RaceName;
                raceState.ShortName = faction.RaceName;
            }
        }

        // The creation request is built from the race state after the optional scenario name has
        // been applied, so the scenario name is carried into it.
        var request = RaceEditorFeature.BuildCreationRequest(raceState);
        QueueSessionTransition(ctx, scenarioId, gameSettings, request);
    }

    /// <summary>
    /// Mirrors StartQuickStart but uses the new-galaxy confirm flag. Without an active session it
    /// goes straight to scenario select.
    /// </summary>
    private void OpenNewGameScenarioSelect(IFeatureContext featureContext, CommandContext ctx)
    {
        if (SessionLifecycleAuthority.HasActiveSession(featureContext.World))
        {
            MainMenuUiController.SetNewGalaxyConfirmOpen(ctx.ConnectionId, true);
            _mainMenuUi.ReloadCurrentMenu(featureContext, ctx);
            return;
        }

        _scenarioSelectUi.Open(featureContext, ctx);
    }

    /// <summary>
    /// Closing the new-galaxy prompt leaves the current session as it is.
    /// </summary>
    private static void CancelNewGalaxy(IFeatureContext featureContext, CommandContext ctx)
    {
        MainMenuUiController.SetNewGalaxyConfirmOpen(ctx.ConnectionId, false);
        _mainMenuUi.ReloadCurrentMenu(featureContext, ctx);
    }

    /// <summary>
    /// Unlike ConfirmQuickStart, the menu is not reloaded here. The flag is cleared and scenario
    /// select is opened directly.
    /// </summary>
    private void ConfirmNewGame(IFeatureContext featureContext, CommandContext ctx)
    {
        MainMenuUiController.SetNewGalaxyConfirmOpen(ctx.ConnectionId, false);
        _scenarioSelectUi.Open(featureContext, ctx);
    }

    /// <summary>
    /// Open from the navigation bar, Game Info runs in in-game mode, so its create button acts as
    /// Apply.
    /// </summary>
    private void OpenInGameGameInfo(IFeatureContext featureContext, CommandContext ctx)
    {
        _gameInfoUi.OpenGameInfo(featureContext, ctx, isNewGameMode: false);
    }

    /// <summary>
    /// Builds the game settings from the connection's pending Game Info state and hands them to the
    /// race editor. If there is no pending state, uiState is null: the pattern test fails, and
    /// every setting falls back to AuroraDefaults with the Sol scenario.
    /// </summary>
    private void CreateGameFromGameInfo(IFeatureContext featureContext, CommandContext ctx)
    {
        var uiState = _gameInfoUi.GetPendingSettings(ctx.ConnectionId);
        // Opened in game, the button reads "Apply": each change is already in the world, so it
        // closes as Close does instead of setting up a new game over the running one.
        if (uiState is { IsNewGameMode: false })
        {
            CloseGameInfo(featureContext, ctx);
            return;
        }
        // Each field falls back separately. For example, if only StartingYear was entered, that
        // value is used and every other field takes its AuroraDefaults value.
        var defaults = GameSettingsComponent.AuroraDefaults;
        // SpacemasterPassword is the one field that falls back to an empty string instead of a
        // defaults value.
        var gameSettings = new GameSettingsComponent
        {
            // Empty Game Settings fields mean "use Default for that setting" (Aurora defaults)
            MaximumNumberOfSystems          = uiState?.MaximumNumberOfSystems ?? defaults.MaximumNumberOfSystems,
            LocalSystemGenerationChance     = uiState?.LocalSystemGenerationChance ?? defaults.LocalSystemGenerationChance,
            LocalSystemGenerationSpread     = uiState?.LocalSystemGenerationSpread ?? defaults.LocalSystemGenerationSpread,
            ConstructionCycleTime           = uiState?.ConstructionCycleTime ?? defaults.ConstructionCycleTime,
            DifficultyModifier              = uiState?.DifficultyModifier ?? defaults.DifficultyModifier,
            ResearchSpeed                   = uiState?.ResearchSpeed ?? defaults.ResearchSpeed,
            TerraformingSpeed               = uiState?.TerraformingSpeed ?? defaults.TerraformingSpeed,
            SurveySpeed                     = uiState?.SurveySpeed ?? defaults.SurveySpeed,
            RuinGenerationChance            = uiState?.RuinGenerationChance ?? defaults.RuinGenerationChance,
            MinimumCometsPerSystem          = uiState?.MinimumCometsPerSystem ?? defaults.MinimumCometsPerSystem,
            TruceCountdown                  = uiState?.TruceCountdown ?? defaults.TruceCountdown,
            DetectionMode                   = uiState?.DetectionMode ?? defaults.DetectionMode,
            SolDisaster                     = uiState?.SolDisaster ?? defaults.SolDisaster,
            AutoJumpGates                   = uiState?.AutoJumpGates ?? defaults.AutoJumpGates,
            CivilianShippingLinesActive     = uiState?.CivilianShippingLinesActive ?? defaults.CivilianShippingLinesActive,
            SpacemasterPassword             = (FixedString32)(uiState?.SpacemasterPassword ?? string.Empty),
            NPRGenerationChanceByPlayer     = uiState?.NPRGenerationChanceByPlayer ?? defaults.NPRGenerationChanceByPlayer,
            NPRGenerationChanceByNPR        = uiState?.NPRGenerationChanceByNPR ?? defaults.NPRGenerationChanceByNPR,
            MinorTransNewtonianNPRChance    = uiState?.MinorTransNewtonianNPRChance ?? defaults.MinorTransNewtonianNPRChance,
            HostilityModifier               = uiState?.HostilityModifier ?? defaults.HostilityModifier,
            StartingYear                    = uiState?.StartingYear ?? defaults.StartingYear,
            NPRBaseExploredTransits         = uiState?.NPRBaseExploredTransits ?? defaults.NPRBaseExploredTransits,
            NPRRandomExploredTransits       = uiState?.NPRRandomExploredTransits ?? defaults.NPRRandomExploredTransits,
            NPRMaxStartSystems              = uiState?.NPRMaxStartSystems ?? defaults.NPRMaxStartSystems,
            PreIndustrialNPRChance          = uiState?.PreIndustrialNPRChance ?? defaults.PreIndustrialNPRChance,
            ConventionalNPRChance           = uiState?.ConventionalNPRChance ?? defaults.ConventionalNPRChance,
            GenerateNewRacesAsNPRs          = uiState?.GenerateNewRacesAsNPRs ?? defaults.GenerateNewRacesAsNPRs,
            AllowHumanNPRs                  = uiState?.AllowHumanNPRs ?? defaults.AllowHumanNPRs,
            GeneratePreIndustrialOnly       = uiState?.GeneratePreIndustrialOnly ?? defaults.GeneratePreIndustrialOnly,
            GeneratePrecursors              = uiState?.GeneratePrecursors ?? defaults.GeneratePrecursors,
            GenerateStarSwarm               = uiState?.GenerateStarSwarm ?? defaults.GenerateStarSwarm,
            GenerateInvaders                = uiState?.GenerateInvaders ?? defaults.GenerateInvaders,
            EnhancedPrecursors              = uiState?.EnhancedPrecursors ?? defaults.EnhancedPrecursors,
            EnhancedSwarm                   = uiState?.EnhancedSwarm ?? defaults.EnhancedSwarm,
            EnhancedInvaders                = uiState?.EnhancedInvaders ?? defaults.EnhancedInvaders,
            GenerateRakhas                  = uiState?.GenerateRakhas ?? defaults.GenerateRakhas,
            GenerateAetherRaiders           = uiState?.GenerateAetherRaiders ?? defaults.GenerateAetherRaiders,
            AncientRelics                   = uiState?.AncientRelics ?? defaults.AncientRelics,
            NPRsGeneratePrecursors          = uiState?.NPRsGeneratePrecursors ?? defaults.NPRsGeneratePrecursors,
            NPRsGenerateStarSwarm           = uiState?.NPRsGenerateStarSwarm ?? defaults.NPRsGenerateStarSwarm,
            NPRsGenerateAetherRifts         = uiState?.NPRsGenerateAetherRifts ?? defaults.NPRsGenerateAetherRifts,
            NPRsEncounterRaiders            = uiState?.NPRsEncounterRaiders ?? defaults.NPRsEncounterRaiders,
            UseKnownStars                   = uiState?.UseKnownStars ?? defaults.UseKnownStars,
            UseConstellationNames           = uiState?.UseConstellationNames ?? defaults.UseConstellationNames,
            OrbitalMotion                   = uiState?.OrbitalMotion ?? defaults.OrbitalMotion,
            OrbitalMotionAst                = uiState?.OrbitalMotionAst ?? defaults.OrbitalMotionAst,
            RealisticCommanderPromotions    = uiState?.RealisticCommanderPromotions ?? defaults.RealisticCommanderPromotions,
            LimitedResearchAdministration   = uiState?.LimitedResearchAdministration ?? defaults.LimitedResearchAdministration,
            InexperiencedFleetPenalties     = uiState?.InexperiencedFleetPenalties ?? defaults.InexperiencedFleetPenalties,
            CommanderPoliticalBonuses       = uiState?.CommanderPoliticalBonuses ?? defaults.CommanderPoliticalBonuses,
            NoMaintenanceRequired           = uiState?.NoMaintenanceRequired ?? defaults.NoMaintenanceRequired,
            AllowCivilianMines              = uiState?.AllowCivilianMines ?? defaults.AllowCivilianMines,
            AllowCivilianHarvesters         = uiState?.AllowCivilianHarvesters ?? defaults.AllowCivilianHarvesters,
            TechFromConquest                = uiState?.TechFromConquest ?? defaults.TechFromConquest,
            EccentricOrbits                 = uiState?.EccentricOrbits ?? defaults.EccentricOrbits,
            GasGiantEffects                 = uiState?.GasGiantEffects ?? defaults.GasGiantEffects,
            OneSecondSubPulse               = uiState?.OneSecondSubPulse ?? defaults.OneSecondSubPulse,
            LimitedPlanetDistance           = uiState?.LimitedPlanetDistance ?? defaults.LimitedPlanetDistance,
            UseThemeInKnownStars            = uiState?.UseThemeInKnownStars ?? defaults.UseThemeInKnownStars,
            NumberOfPlayerRaces             = uiState?.NumberOfPlayerRaces ?? defaults.NumberOfPlayerRaces,
            NumberOfNonPlayerRaces          = uiState?.NumberOfNonPlayerRaces ?? defaults.NumberOfNonPlayerRaces,
            MinimumSolJumpPoints            = uiState?.MinimumSolJumpPoints ?? defaults.MinimumSolJumpPoints,
            EarthMineralDeposits            = uiState?.EarthMineralDeposits ?? defaults.EarthMineralDeposits,
            MinimumNPRDistance              = uiState?.MinimumNPRDistance ?? defaults.MinimumNPRDistance,
            MaximumNPRDistance              = uiState?.MaximumNPRDistance ?? defaults.MaximumNPRDistance,
            PlayerKnownSystemsForSwarm      = uiState?.PlayerKnownSystemsForSwarm ?? defaults.PlayerKnownSystemsForSwarm,
            PlayerKnownSystemsForRaiders    = uiState?.PlayerKnownSystemsForRaiders ?? defaults.PlayerKnownSystemsForRaiders,
            PlayerKnownSystemsForInvaders   = uiState?.PlayerKnownSystemsForInvaders ?? defaults.PlayerKnownSystemsForInvaders,
            MinimumPrecursorRP              = uiState?.MinimumPrecursorRP ?? defaults.MinimumPrecursorRP,
            MinimumSwarmRP                  = uiState?.MinimumSwarmRP ?? defaults.MinimumSwarmRP,
            MinimumRaiderRP                 = uiState?.MinimumRaiderRP ?? defaults.MinimumRaiderRP,
            MinimumInvaderRP                = uiState?.MinimumInvaderRP ?? defaults.MinimumInvaderRP,
            CustomisedNPRs                  = uiState?.CustomisedNPRs ?? defaults.CustomisedNPRs,
            AddPlanetX                      = uiState?.AddPlanetX ?? defaults.AddPlanetX,
        };

        // With no scenario chosen in the state, the game uses p4x.sol_system.
        var scenarioId = uiState?.SelectedScenarioId ?? "p4x.sol_system";
        // Game Info is suspended for the connection, not closed, while the race editor takes over.
        GameInfoUiController.Suspend(ctx.ConnectionId);
        OpenRaceEditorFromGameInfo(featureContext, ctx, gameSettings, scenarioId);
    }

    /// <summary>
    /// Stores the settings and scenario on the connection's race editor state, then reloads the
    /// editor. The session is only queued once the editor reports a finished race through
    /// OnRaceCompleted.
    /// </summary>
    private void OpenRaceEditorFromGameInfo(
        IFeatureContext featureContext,
        CommandContext ctx,
        GameSettingsComponent gameSettings,
        string scenarioId)
    {
        var state = RaceEditorFeature.GetOrCreateState(ctx.ConnectionId);
        state.PendingGameSettings = gameSettings;
        state.PendingScenarioId = scenarioId;

        // These defaults apply only to empty names, so names from an earlier visit to the editor
        // are kept.
        if (string.IsNullOrEmpty(state.RaceName))
            state.RaceName = "Player Race";
        if (string.IsNullOrEmpty(state.ShortName))
            state.ShortName = "Player Race";
        if (string.IsNullOrEmpty(state.HomeworldName))
            state.HomeworldName = "Earth";

        // The callback captures this call's scenarioId and gameSettings. Opening the editor again
        // from Game Info replaces it with one that holds the newer values.
        state.OnRaceCompleted = request =>
        {
            // The game loop is looked up on the first completed race and then cached on the
            // instance. If the service is missing, the clock reset is skipped, but the transition
            // is still queued.
            _gameLoop ??= ctx.Services.GetService(typeof(IGameLoop)) as IGameLoop;
            // The simulation clock is set back to zero before the new session is queued.
            _gameLoop?.RestoreSimulationClock(0, 0);
            QueueSessionTransition(ctx, scenarioId, gameSettings, request);
        };

        RaceEditorFeature.ReloadEditor(featureContext, ctx.ConnectionId);
    }


    /// <summary>
    /// The Game Info forwards below pass the connection's command context unchanged to the shared
    /// controller.
    /// </summary>
    private void CloseGameInfo(IFeatureContext featureContext, CommandContext ctx)
    {
        _gameInfoUi.CloseGameInfo(featureContext, ctx);
    }

    private void HandleGameInfoSetting(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        _gameInfoUi.HandleSettingChange(featureContext, ctx, payload);
    }

    private void HandleGameInfoTab(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        _gameInfoUi.HandleTabChange(featureContext, ctx, payload);
    }

    private void HandleGameInfoNext(IFeatureContext featureContext, CommandContext ctx)
    {
        _gameInfoUi.HandleNext(featureContext, ctx);
    }

    private void HandleGameInfoPrev(IFeatureContext featureContext, CommandContext ctx)
    {
        _gameInfoUi.HandlePrevious(featureContext, ctx);
    }

    /// <summary>
    /// Lets other code drop the stored return view for a connection. Remove on a missing key
    /// returns false and does nothing else.
    /// </summary>
    internal static void ClearMainMenuReturnView(string connectionId)
        => _mainMenuReturnViewByConnection.Remove(connectionId);

    /// <summary>
    /// N opens the Main Menu overlay (WantMainMenu) from static screens. When Main Menu is already up,
    /// restore the connection's prior view. Non-static views are left unchanged.
    /// </summary>
    private static void ToggleMainMenu(IFeatureContext featureContext, CommandContext ctx)
    {
        // Order of checks for the current snapshot: main_menu goes back to the stored view or the
        // connection root; contextual static screens go to the default world view; the save or
        // load browser goes back; other non-static views are left alone; any other static view is
        // recorded and the overlay opens. With no navigation state or no snapshot, static state is
        // cleared and the overlay opens.
        var navState = ctx.Services.GetService(typeof(INavigationState)) as INavigationState;
        var cleared = false;
        // Comparing with true makes a missing navigation service count the same as having no
        // snapshot.
        if (navState?.GetSnapshots().TryGetValue(ctx.ConnectionId, out var snap) == true)
        {
            if (string.Equals(snap.ViewId, "main_menu", StringComparison.OrdinalIgnoreCase))
            {
                if (_mainMenuReturnViewByConnection.TryGetValue(ctx.ConnectionId, out var previous))
                {
                    // The entry is removed once used, so a second N press from the restored view
                    // records a fresh return view.
                    featureContext.Navigation.NavigateTo(ctx.ConnectionId, previous.ViewId, previous.Type);
                    _mainMenuReturnViewByConnection.Remove(ctx.ConnectionId);
                    return;
                }

                // When no return view was recorded, the connection goes to its root view instead.
                StaticScreenNavigator.ReturnToConnectionRoot(featureContext, ctx);
                return;
            }

            // For these screens N closes the screen and shows the world, without opening the menu
            // or recording a return view.
            if (IsContextualBackOrMenuStaticScreen(snap.ViewId))
            {
                StaticScreenNavigator.ClearState(ctx.ConnectionId);
                StaticScreenNavigator.NavigateToDefaultWorldView(featureContext, ctx);
                return;
            }

            // The save and load views are left with a navigation back step, not replaced.
            if (IsSaveLoadBrowserView(snap.ViewId))
            {
                featureContext.Navigation.GoBack(ctx.ConnectionId);
                return;
            }

            if (snap.Type != ViewType.Static)
                return;

            // The flag stops static state from being cleared a second time below.
            StaticScreenNavigator.ClearState(ctx.ConnectionId);
            cleared = true;
            // The static view being left is recorded, so the next N press from main_menu returns
            // to it, with its view type.
            _mainMenuReturnViewByConnection[ctx.ConnectionId] = new KeybindSettingsReturnView(snap.ViewId, snap.Type);
        }

        if (!cleared)
            StaticScreenNavigator.ClearState(ctx.ConnectionId);

        _mainMenuUi.OpenOverlay(featureContext, ctx.ConnectionId, ctx.PlayerId);
    }

    /// <summary>
    /// Case-insensitive match against the static screens that N closes instead of covering with the
    /// menu.
    /// </summary>
    private static bool IsContextualBackOrMenuStaticScreen(string viewId)
        => string.Equals(viewId, "colony_management", StringComparison.OrdinalIgnoreCase)
            || string.Equals(viewId, "leaders", StringComparison.OrdinalIgnoreCase)
            || string.Equals(viewId, "naming_policy", StringComparison.OrdinalIgnoreCase)
            || string.Equals(viewId, "component_designer", StringComparison.OrdinalIgnoreCase)
            || string.Equals(viewId, "class_design", StringComparison.OrdinalIgnoreCase)
            || string.Equals(viewId, "game_info", StringComparison.OrdinalIgnoreCase);

    private static bool IsSaveLoadBrowserView(string viewId)
        => string.Equals(viewId, "load_game_browser", StringComparison.OrdinalIgnoreCase)
            || string.Equals(viewId, "save_game_dialog", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A reload that reports an error is only logged, and open screens are left as they are. After
    /// a successful reload, every connection with the colony screen open is refreshed.
    /// </summary>
    private static void OnHotReload(IFeatureContext featureContext, HotReloadEvent evt)
    {
        if (!string.IsNullOrWhiteSpace(evt.Error))
        {
            featureContext.Logger.Warn("HotReload", evt.Error);
            return;
        }

        foreach (var connectionId in Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.GetOpenConnections())
            Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.Refresh(featureContext, connectionId);
    }

    /// <summary>
    /// Only the pending transition queue is emptied. The static controllers and the main-menu
    /// return map keep their state.
    /// </summary>
    public void OnDisable()
    {
        lock (_pendingSessionTransitionLock)
            _pendingSessionTransitions.Clear();
    }

    /// <summary>
    /// Stores one session request per connection for PendingSessionTransitionSystem to run. A blank
    /// connection id drops the request before any space master state is touched.
    /// </summary>
    private void QueueSessionTransition(
        CommandContext ctx,
        string scenarioId,
        GameSettingsComponent? gameSettings = null,
        Torlavan4X.Core.Features.Race.RaceCreationRequest? raceRequest = null)
    {
        if (string.IsNullOrWhiteSpace(ctx.ConnectionId)) return;

        // Space master mode is first disabled for the new session and then seeded from the
        // profile, in that order, before the request is stored.
        Torlavan4X.Core.Features.Shared.SpaceMasterModeState.EnsureDisabledForNewSession(ctx.PlayerId, ctx.ConnectionId, ctx.Services);
        Torlavan4X.Core.Features.Shared.SpaceMasterModeState.TrySeedFromProfile(ctx.PlayerId, ctx.ConnectionId, ctx.Services);
        // The transition gate is resolved now, from this command's services, and carried in the
        // request for use on the game loop.
        var transitionGate = ctx.Services.GetService(typeof(IWorldTransitionGate)) as IWorldTransitionGate;
        lock (_pendingSessionTransitionLock)
        {
            // Earlier requests from the same connection, compared ignoring case, are dropped. For
            // example, two quick Start clicks leave only the second request.
            _pendingSessionTransitions.RemoveAll(request =>
                string.Equals(request.ConnectionId, ctx.ConnectionId, StringComparison.OrdinalIgnoreCase));
            _pendingSessionTransitions.Add(new PendingSessionTransitionRequest(ctx.ConnectionId, scenarioId, transitionGate, gameSettings, raceRequest));
        }
    }

    /// <summary>
    /// The queue is copied and cleared under the lock, and processed outside it. Slow generation
    /// therefore does not block new commands, and a request queued during processing waits for the
    /// next update.
    /// </summary>
    private void ProcessPendingSessionTransitions(IFeatureContext featureContext)
    {
        List<PendingSessionTransitionRequest>? batch = null;
        lock (_pendingSessionTransitionLock)
        {
            if (_pendingSessionTransitions.Count == 0)
                return;
            batch = new List<PendingSessionTransitionRequest>(_pendingSessionTransitions);
            _pendingSessionTransitions.Clear();
        }

        foreach (var request in batch)
            ProcessPendingSessionTransition(featureContext, request);
    }

    /// <summary>
    /// Builds one requested session. Through the using declarations, the heartbeat is disposed
    /// before the gate when the method exits, including the early return after a failure; a null
    /// gate is simply skipped.
    /// </summary>
    private static void ProcessPendingSessionTransition(IFeatureContext featureContext, PendingSessionTransitionRequest request)
    {
        // The replication manager is optional. Without it, the cache clear below is skipped.
        var replication = (featureContext as IFeatureServiceContext)?.Services?.GetService(typeof(IReplicationManager)) as IReplicationManager;
        using var gate = request.TransitionGate?.Begin("core.new_galaxy", request.ConnectionId);
        using var heartbeat = StartGenerationHeartbeat(featureContext);
        try
        {
            SessionLifecycleAuthority.StartNewSession(
                featureContext,
                request.ScenarioId,
                request.GameSettings,
                request.RaceRequest);
        }
        catch (Exception ex)
        {
            // On failure the world is put back into the inactive-session state. The innermost
            // exception's message is logged, and none of the connection UI steps below run.
            SessionLifecycleAuthority.ResetToInactiveSession(featureContext);
            featureContext.Logger.Error("Game", $"Failed to start new session for scenario '{request.ScenarioId}': {ex.GetBaseException().Message}");
            return;
        }
        // After a successful start, only the requesting connection has its replication cache
        // cleared, its static, input and mod manager state reset, the world view entered and its
        // HUD race sync marked dirty.
        replication?.ClearCache();
        Torlavan4X.Core.Features.Shared.UI.StaticScreenNavigator.ClearState(request.ConnectionId);
        Torlavan4X.Core.Features.Input.InputSettingsFeature.ClearConnectionState(request.ConnectionId);
        Torlavan4X.Core.Features.ModManager.ModManagerFeature.ClearConnectionState(request.ConnectionId);
        Torlavan4X.Core.Features.Shared.UI.StaticScreenNavigator.EnterWorldView(featureContext, request.ConnectionId);
        Torlavan4X.Core.Features.ActiveRace.HudActiveRaceSyncSystem.MarkDirty(request.ConnectionId);
    }

    /// <summary>
    /// Runs a background loop that sends a replication heartbeat right away and then every 5
    /// seconds while the session is generated. With no replication manager it returns the shared
    /// NoopDisposable.
    /// </summary>
    private static IDisposable StartGenerationHeartbeat(IFeatureContext featureContext)
    {
        var replication = (featureContext as IFeatureServiceContext)?.Services?.GetService(typeof(IReplicationManager)) as IReplicationManager;
        if (replication == null)
            return NoopDisposable.Instance;

        var logger = featureContext.Logger;
        var cts = new CancellationTokenSource();
        var interval = TimeSpan.FromSeconds(5);
        _ = Task.Run(async () =>
        {
            while (!cts.Token.IsCancellationRequested)
            {
                // A failed send is logged as a warning and the loop continues with the next
                // interval.
                try { replication.SendHeartbeat(); }
                catch (Exception ex) { logger.Warn("Replication", $"[ARC-0041] generation heartbeat send failed: {ex.Message}"); }
                // Cancelling the token ends the delay with OperationCanceledException, which ends
                // the loop.
                try { await Task.Delay(interval, cts.Token); }
                catch (OperationCanceledException) { return; }
            }
        }, cts.Token);
        // The token source is returned as the IDisposable that the caller disposes after
        // generation.
        return cts;
    }

    /// <summary>
    /// Counts entities with ResearchSpecializationComponent as scientists and checks for leftover
    /// seed requests. It returns early only when no request is pending and at least one scientist
    /// exists.
    /// </summary>
    internal static void EnsureInitialLeaderSeedingComplete(IWorld world, IGameLogger logger)
    {
        var scientistCount = 0;
        var hasPendingRequests = false;
        world.ForEach<Torlavan4X.Core.Features.Research.Components.ResearchSpecializationComponent>(
            (EntityId _, ref Torlavan4X.Core.Features.Research.Components.ResearchSpecializationComponent _) => scientistCount++);
        world.ForEach<Torlavan4X.Core.Features.Leaders.InitialLeaderSeedRequestComponent>(
            (EntityId _, ref Torlavan4X.Core.Features.Leaders.InitialLeaderSeedRequestComponent _) => hasPendingRequests = true);

        if (!hasPendingRequests && scientistCount > 0)
            return;

        // For example, with no requests and zero scientists, the reason logged is "no scientists
        // yet" and seeding runs anyway.
        var reason = hasPendingRequests ? "pending seed requests" : "no scientists yet";
        logger.Debug("Leaders", $"EnsureInitialLeaderSeedingComplete: {reason} (scientists: {scientistCount}); seeding synchronously");

        // A fresh seeding system is updated once, directly, with a default GameTime, instead of
        // waiting for the registered system's turn.
        var seeder = new Torlavan4X.Core.Features.Leaders.InitialLeaderSeedingSystem();
        seeder.Update(world, default);

        // The count is reset and taken again only for the log line. Its result is not checked
        // further.
        scientistCount = 0;
        world.ForEach<Torlavan4X.Core.Features.Research.Components.ResearchSpecializationComponent>(
            (EntityId _, ref Torlavan4X.Core.Features.Research.Components.ResearchSpecializationComponent _) => scientistCount++);
        logger.Debug("Leaders", $"EnsureInitialLeaderSeedingComplete: seeding complete (scientists: {scientistCount})");
    }

    /// <summary>
    /// Tries the payload as a plain entity id first, then as a pop_id property, as sent by toast
    /// actions such as core.open_colony:pop_id:N.
    /// </summary>
    private static void OpenColonyAt(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        // Toast actions ("core.open_colony:pop_id:N") send the colony as pop_id.
        var entityId = Torlavan4X.Core.Features.Shared.UI.UiPayloadParser.TryParseEntityId(payload)
                       ?? Torlavan4X.Core.Features.Shared.UI.UiPayloadParser.TryGetEntityIdProperty(payload, "pop_id");
        if (entityId == null)
        {
            ctx.Logger.Log("Colony", LogLevel.Warn, "core.open_colony called with invalid payload");
            return;
        }

        // The parsed Id is rebuilt into an EntityId with 0 as the second argument, as every colony
        // handler here does.
        OpenColonyAtEntity(featureContext, ctx, new EntityId(entityId.Value.Id, 0));
    }

    /// <summary>
    /// Selects the colony and opens the colony screen, or refreshes it if it is already open.
    /// Unlike SelectColony, it does not reset the ground training, industry, research or dialog
    /// fields.
    /// </summary>
    internal static void OpenColonyAtEntity(IFeatureContext featureContext, CommandContext ctx, EntityId colonyEntityId)
    {
        // The player context is recorded before the invalid check, so even an invalid id records
        // it.
        Torlavan4X.Core.Features.Economy.EconomyFeature.RememberPlayerContext(ctx);
        if (colonyEntityId == EntityId.Invalid)
            return;

        // The UI state lives on one entity found or created per world, not one per connection.
        var uiStateEntityId = Torlavan4X.Core.Features.Shared.UI.ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var uiState = featureContext.World.GetEntity(uiStateEntityId);
        if (uiState != null)
        {
            ref var state = ref uiState.Get<ColonyManagementUiStateComponent>();
            state.SelectedColonyId = colonyEntityId;
            state.HasSelectedColony = true;
            state.NoColonySelected = false;
            // Fields derived from the world are filled first, and the UI rules are then applied on
            // top of them.
            Torlavan4X.Core.Features.Shared.UI.ColonyManagementSelectionService.UpdateSelectedColonyDerivedFields(featureContext.World, ref state);
            ColonyManagementUiStateRules.ApplyDerivedState(ref state);
        }

        // Opening already renders the new selection, so a refresh is only needed when the screen
        // was open already.
        if (!Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.IsOpen(ctx.ConnectionId))
        {
            Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.Open(featureContext, ctx);
            return;
        }

            Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Opens or refreshes the colony screen without changing the selected colony.
    /// </summary>
    internal static void OpenColonyManagement(IFeatureContext featureContext, CommandContext ctx)
    {
        Torlavan4X.Core.Features.Economy.EconomyFeature.RememberPlayerContext(ctx);
        if (!Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.IsOpen(ctx.ConnectionId))
        {
            Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.Open(featureContext, ctx);
            return;
        }

        Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

    /// <summary>
    /// Closing navigates to the default world view first and then marks the session closed. Opening
    /// does neither.
    /// </summary>
    private static void ToggleColonyManager(IFeatureContext featureContext, CommandContext ctx)
    {
        Torlavan4X.Core.Features.Economy.EconomyFeature.RememberPlayerContext(ctx);
        if (Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.IsOpen(ctx.ConnectionId))
        {
            Torlavan4X.Core.Features.Shared.UI.StaticScreenNavigator.NavigateToDefaultWorldView(featureContext, ctx);
            Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.MarkClosed(ctx.ConnectionId);
            return;
        }

        Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.Open(featureContext, ctx);
    }

    /// <summary>
    /// Selects a colony from a plain entity id payload. Per-colony dialogs and queue selections are
    /// reset only when the selection actually changes, so selecting the same colony again keeps,
    /// for example, an open rename dialog.
    /// </summary>
    private static void SelectColony(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        Torlavan4X.Core.Features.Economy.EconomyFeature.RememberPlayerContext(ctx);
        var entityId = Torlavan4X.Core.Features.Shared.UI.UiPayloadParser.TryParseEntityId(payload);
        if (entityId == null)
        {
            ctx.Logger.Log("Colony", LogLevel.Warn, "core.select_colony called with invalid payload");
            return;
        }

        var uiStateEntityId = Torlavan4X.Core.Features.Shared.UI.ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var uiState = featureContext.World.GetEntity(uiStateEntityId);
        if (uiState == null)
            return;

        ref var state = ref uiState.Get<ColonyManagementUiStateComponent>();
        // The previous id is kept so that a real change can be told apart from a repeat click.
        var previousColonyId = state.SelectedColonyId;
        state.SelectedColonyId = new EntityId(entityId.Value.Id, 0);
        Torlavan4X.Core.Features.Shared.UI.ColonyManagementSelectionService.UpdateSelectedColonyDerivedFields(featureContext.World, ref state);

        // If selected colony changed, reset ordering/cancel UI state so the right panel is correct.
        if (previousColonyId != state.SelectedColonyId)
        {
            // Every pending ground training, industry, research, abandonment and rename state
            // belongs to the old colony, so it is cleared here.
            state.SelectedGroundTrainingTemplateId = EntityId.Invalid;
            state.SelectedGroundTrainingTaskId = EntityId.Invalid;
            state.GroundTrainingTaskSelected = false;
            state.GroundTrainingRenameModalVisible = false;
            state.PendingGroundTrainingRenameTaskId = EntityId.Invalid;
            state.PendingGroundTrainingRenameName = (FixedString128)"";
            state.GroundTrainingClearQueueConfirmVisible = false;
            state.GroundTrainingDeleteConfirmVisible = false;
            state.PendingGroundTrainingDeleteTaskId = EntityId.Invalid;
            state.SelectedIndustryQueueItemId = EntityId.Invalid;
            state.IndustryQueueItemSelected = false;
            state.IndustryCancelModalVisible = false;
            // Research UI state is replaced with a fresh default rather than cleared field by
            // field.
            state.Research = ResearchColonyManagementUiState.CreateDefault();
            state.AbandonColonyConfirmVisible = false;
            state.AbandonColonyInstallationsConfirmVisible = false;
            state.PendingAbandonmentColonyId = EntityId.Invalid;
            state.PendingAbandonmentInstallationCount = 0;
            state.RenameColonyModalVisible = false;
            state.PendingRenameColonyId = EntityId.Invalid;
            state.PendingRenameColonyName = (FixedString32)"";
        }
        // The selected and none-selected flags are kept as exact opposites before the rules run.
        state.HasSelectedColony = state.SelectedColonyId != EntityId.Invalid;
        state.NoColonySelected = !state.HasSelectedColony;
        ColonyManagementUiStateRules.ApplyDerivedState(ref state);
            Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
        }

        /// <summary>
        /// Centres the map on the colony's body through SystemViewBodyNavigation. A payload that is
        /// not an entity id only logs a warning.
        /// </summary>
        private static void ShowColonyOnMap(IFeatureContext featureContext, CommandContext ctx, object? payload)
        {
            var entityId = Torlavan4X.Core.Features.Shared.UI.UiPayloadParser.TryParseEntityId(payload);
            if (entityId == null)
            {
                ctx.Logger.Log("Colony", LogLevel.Warn, "core.colony_show_on_map called with invalid payload");
                return;
            }

            Torlavan4X.Core.Features.SystemView.SystemViewBodyNavigation.GotoBody(featureContext, ctx, new EntityId(entityId.Value.Id, 0));
        }

        /// <summary>
        /// Stores the tree filter text; missing input is stored as an empty string, which the cast
        /// turns into a FixedString32.
        /// </summary>
        private static void SetColonyTreeFilter(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var filterText = Torlavan4X.Core.Features.Shared.UI.UiPayloadParser.TryParseInputValue(payload) ?? "";
        var uiStateEntityId = Torlavan4X.Core.Features.Shared.UI.ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var uiState = featureContext.World.GetEntity(uiStateEntityId);
        if (uiState == null)
            return;

        ref var state = ref uiState.Get<ColonyManagementUiStateComponent>();
        state.ColonyTreeFilterText = (FixedString32)filterText;
            Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
        }

        /// <summary>
        /// Uses the checkbox state from the payload when it has one, and otherwise flips the
        /// current value.
        /// </summary>
        private static void ToggleShowAbandonedColonies(IFeatureContext featureContext, CommandContext ctx, object? payload)
        {
            var uiStateEntityId = Torlavan4X.Core.Features.Shared.UI.ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
            var uiState = featureContext.World.GetEntity(uiStateEntityId);
            if (uiState == null)
                return;

            ref var state = ref uiState.Get<ColonyManagementUiStateComponent>();
            state.ShowAbandonedColonies = TryParseCheckboxIsChecked(payload) ?? !state.ShowAbandonedColonies;
            Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
        }

    /// <summary>
    /// Accepts a numeric tabIndex, such as {"tabIndex":3} giving 3, or a tab name in value, which
    /// ColonyTabs maps to an index. The index is stored as given, and ApplyDerivedState then runs
    /// on the state.
    /// </summary>
    private static void SelectColonyTab(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        Torlavan4X.Core.Features.Economy.EconomyFeature.RememberPlayerContext(ctx);
        var tabIndex = TryParseIntPayload(payload, "tabIndex")
            ?? Torlavan4X.Core.Features.Economy.ColonyTabs.TryIndexFromName(Torlavan4X.Core.Features.Shared.UI.UiPayloadParser.TryParseSelectValue(payload));
        if (tabIndex == null)
        {
            ctx.Logger.Log("Colony", LogLevel.Warn, "core.select_colony_tab called with invalid payload (expected {tabIndex:N} or {value:'<tab>'})");
            return;
        }

        var uiStateEntityId = Torlavan4X.Core.Features.Shared.UI.ColonyManagementUiStateAccessor.EnsureEntityId(featureContext.World);
        var uiState = featureContext.World.GetEntity(uiStateEntityId);
        if (uiState == null)
            return;

        ref var state = ref uiState.Get<ColonyManagementUiStateComponent>();
        state.SelectedTabIndex = tabIndex.Value;
        ColonyManagementUiStateRules.ApplyDerivedState(ref state);
        Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
    }

        // Colony POWs tab: release every prisoner of the currently selected group.
        private static void ReleasePrisoners(IFeatureContext featureContext, CommandContext ctx, object? payload)
        {
            var world = featureContext.World;
            var uiStateEntityId = Torlavan4X.Core.Features.Shared.UI.ColonyManagementUiStateAccessor.EnsureEntityId(world);
            var uiStateEntity = world.GetEntity(uiStateEntityId);
            if (uiStateEntity == null)
                return;

            ref var state = ref uiStateEntity.Get<ColonyManagementUiStateComponent>();
            // Nothing happens unless a row is selected and that row's entity still carries
            // PrisonerGroupComponent.
            if (state.SelectedPowRowId == EntityId.Invalid)
                return;

            var selected = world.GetEntity(state.SelectedPowRowId);
            if (selected == null || !selected.Has<Torlavan4X.Core.Features.GroundCombat.Components.PrisonerGroupComponent>())
                return;

            // All prisoners freed; the group entity is removed.
            world.DestroyEntity(state.SelectedPowRowId);
            // The selection is cleared together with the destroyed entity, so the grid no longer
            // points at it.
            state.SelectedPowRowId = EntityId.Invalid;
            state.PowRowSelected = false;
            Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
        }

        // Colony POWs tab: switch between the theatre population view and the empire-wide prisoner list.
        private static void TogglePowView(IFeatureContext featureContext, CommandContext ctx, object? payload)
        {
            var world = featureContext.World;
            var uiStateEntityId = Torlavan4X.Core.Features.Shared.UI.ColonyManagementUiStateAccessor.EnsureEntityId(world);
            var uiStateEntity = world.GetEntity(uiStateEntityId);
            if (uiStateEntity == null)
                return;

            ref var state = ref uiStateEntity.Get<ColonyManagementUiStateComponent>();
            // Only the value "empire" selects the empire view. Anything else, including no value,
            // gives the population view.
            var mode = Torlavan4X.Core.Features.Shared.UI.UiPayloadParser.TryParseInputValue(payload);
            // For example, "empire" stores empire, while "Empire" or no value stores population.
            state.PowViewMode = (FixedString32)(mode == "empire" ? "empire" : "population");
            Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
        }

        // Colony POWs tab: the prisoner group chosen in the grid is the one Release frees.
        private static void SelectPowRow(IFeatureContext featureContext, CommandContext ctx, object? payload)
        {
            // EnsureState hands back the state by reference directly, unlike the other handlers,
            // which fetch the entity first.
            ref var state = ref Torlavan4X.Core.Features.Shared.UI.ColonyManagementUiStateAccessor.EnsureState(featureContext.World);
            // A payload with no row selected stores Invalid and sets PowRowSelected to false.
            // ReleasePrisoners then does nothing.
            state.SelectedPowRowId = Torlavan4X.Core.Features.Shared.UI.UiPayloadParser.TryParseSelectedEntityIdFromDataGridPayload(payload) ?? EntityId.Invalid;
            state.PowRowSelected = state.SelectedPowRowId != EntityId.Invalid;
            Torlavan4X.Core.Features.Shared.UI.ColonyManagementSessionCoordinator.Refresh(featureContext, ctx.ConnectionId);
        }

    /// <summary>
    /// Reads an int from a bare JSON number, from a numeric property under key in a JSON object, or
    /// from a boxed int. Anything else gives null.
    /// </summary>
    private static int? TryParseIntPayload(object? payload, string key)
    {
        if (payload == null)
            return null;

        try
        {
            if (payload is System.Text.Json.JsonElement json)
            {
                if (json.ValueKind == System.Text.Json.JsonValueKind.Number)
                    return json.GetInt32();
                if (json.ValueKind == System.Text.Json.JsonValueKind.Object &&
                    json.TryGetProperty(key, out var val))
                {
                    if (val.ValueKind == System.Text.Json.JsonValueKind.Number)
                        return val.GetInt32();
                }
            }

            if (payload is int i)
                return i;
        }
        catch
        {
            // ignore
        }

        return null;
    }

    /// <summary>
    /// Thin wrapper over UiPayloadParser. A null result makes ToggleShowAbandonedColonies flip the
    /// flag instead.
    /// </summary>
    private static bool? TryParseCheckboxIsChecked(object? payload)
    {
        return Torlavan4X.Core.Features.Shared.UI.UiPayloadParser.TryParseCheckboxIsChecked(payload);
    }

    /// <summary>
    /// Static field initializers run in the order they are written, so _gameInfoUi and _mainMenuUi
    /// exist before _scenarioSelectUi is built from them.
    /// </summary>
    private static readonly Torlavan4X.Core.Features.Driver.MainMenuUiController _mainMenuUi = new();
    private static readonly Torlavan4X.Core.Features.Driver.GameInfoUiController _gameInfoUi = new();
    private static readonly Torlavan4X.Core.Features.Driver.ScenarioSelectUiController _scenarioSelectUi = new(_gameInfoUi, _mainMenuUi);
    /// <summary>
    /// Keyed by connection id with the default comparer, which is case-sensitive, unlike the
    /// case-insensitive match used for the pending transition queue.
    /// </summary>
    private static readonly Dictionary<string, KeybindSettingsReturnView> _mainMenuReturnViewByConnection = new();
    /// <summary>
    /// Every read and write of _pendingSessionTransitions happens under this lock: queueing,
    /// draining and OnDisable.
    /// </summary>
    private readonly object _pendingSessionTransitionLock = new();
    private readonly List<PendingSessionTransitionRequest> _pendingSessionTransitions = new();
    /// <summary>
    /// Cached by the race-completed callback after its first service lookup.
    /// </summary>
    private IGameLoop? _gameLoop;
    private CommandPaletteController? _commandPaletteController;
    /// <summary>
    /// Holds the view id and view type that N restores when it leaves the main menu.
    /// </summary>
    private sealed record KeybindSettingsReturnView(
        string ViewId,
        ViewType Type);

    /// <summary>
    /// Creates a new ModManagerUiController on each call and lets it fill the library widgets for
    /// the given connection and mode.
    /// </summary>
    private static void PopulateLibrary(Torlavan.Api.UI.Serialization.WidgetDefinition root, IFeatureContext context, string connectionId, string mode)
    {
        var modManagerUi = new Torlavan4X.Core.Features.ModManager.ModManagerUiController();
        modManagerUi.PopulateLibrary(root, context, connectionId, mode);
    }

    /// <summary>
    /// Returns the mod manager's task as is, so the caller awaits the hub browse population itself.
    /// </summary>
    private static System.Threading.Tasks.Task PopulateHubBrowseAsync(Torlavan.Api.UI.Serialization.WidgetDefinition root, IFeatureContext context, string connectionId)
    {
        return Torlavan4X.Core.Features.ModManager.ModManagerUiController.PopulateHubBrowseAsync(root, context, connectionId);
    }

    /// <summary>
    /// One queued new-session request. The gate, settings and race request are fixed when queued,
    /// and settings and race may be null.
    /// </summary>
    private sealed record PendingSessionTransitionRequest(
        string ConnectionId,
        string ScenarioId,
        IWorldTransitionGate? TransitionGate,
        GameSettingsComponent? GameSettings,
        Torlavan4X.Core.Features.Race.RaceCreationRequest? RaceRequest);

    /// <summary>
    /// Runs in the input phase at order 1000, which also runs while the game is paused (as it is
    /// at the main menu). Queued session transitions therefore execute on the game loop, ahead of
    /// that frame's update systems, rather than on the thread that handled the command.
    /// </summary>
    [RunPhase(SystemRunPhase.InputSystems)]
    [RunOrder(1000)]
    private sealed class PendingSessionTransitionSystem : ISystem
    {
        private readonly CoreFeature _feature;
        private readonly IFeatureContext _featureContext;

        public PendingSessionTransitionSystem(CoreFeature feature, IFeatureContext featureContext)
        {
            _feature = feature;
            _featureContext = featureContext;
        }

        /// <summary>
        /// The world and time arguments are not read. Draining uses the feature context captured at
        /// construction.
        /// </summary>
        public void Update(IWorld world, GameTime time)
        {
            _feature.ProcessPendingSessionTransitions(_featureContext);
        }
    }

    /// <summary>
    /// Copies five members from a feature context when constructed, giving the scenario context the
    /// same world, registry, catalog, assets and logger.
    /// </summary>
    private sealed class FeatureScenarioContext : IScenarioContext
    {
        public IWorld World { get; }
        public IGameRegistry Registry { get; }
        public ICatalog Catalog { get; }
        public IAssetManager Assets { get; }
        public IGameLogger Logger { get; }

        public FeatureScenarioContext(IFeatureContext featureContext)
        {
            World = featureContext.World;
            Registry = featureContext.Registry;
            Catalog = featureContext.Catalog;
            Assets = featureContext.Assets;
            Logger = featureContext.Logger;
        }
    }

    /// <summary>
    /// Shared instance returned by StartGenerationHeartbeat when no replication manager is found.
    /// Disposing it does nothing.
    /// </summary>
    private sealed class NoopDisposable : IDisposable
    {
        public static readonly NoopDisposable Instance = new();
        public void Dispose() { }
    }
}

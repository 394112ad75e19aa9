/*
 * Registers a Space Master toggle in the UI shell and two UI command handlers, and exposes console
 * commands that toggle, report or administratively set a player's Space Master (SM) mode. Both
 * toggle paths call ToggleSpaceMasterModeCore, which loads the stored player profile, flips
 * IsSmModeActive and saves it. They then call RefreshPlayerViews, which pushes the new state into
 * per-session SM state and re-renders every open view of that player. The static _featureContext
 * is set in OnEnable and cleared in OnDisable. The view refresh needs it for the specialised
 * designer, viewer and colony re-renders, so those only happen while the feature is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Configuration;
using Torlavan.Api.Console;
using Torlavan.Api.Network;
using Torlavan.Api.Server;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.ActiveRace;
using Torlavan4X.Core.Features.ClassDesign;
using Torlavan4X.Core.Features.ComponentDesigner;
using Torlavan4X.Core.Features.Driver;
using Torlavan4X.Core.Features.GroundCombat;
using Torlavan4X.Core.Features.OrdnanceDesigner;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.SystemView;
using Torlavan4X.Core.Features.TurretDesigner;

namespace Torlavan4X.Core.Features.PlayerCommands;

/// <summary>
/// Human-player entry point for player-facing UI commands.
/// 
/// "Player Commands" — the interaction surface a human player can use while
/// playing normally: toggling Space Master mode, inspecting status and roles.
/// </summary>
[Feature("torlavan4x.core.player.commands")]
[FeatureDependency(typeof(CoreDriverFeature))]
public sealed class PlayerCommandsFeature : IFeature
{
    /// <summary>
    /// View id matched case-insensitively against navigation snapshots; colony management is the
    /// one view rebuilt from a fresh layout, not just re-navigated.
    /// </summary>
    private const string ColonyManagementViewId = "colony_management";

    /// <summary>
    /// Static so the static command handlers and RefreshPlayerViews can reach the world and
    /// services. While it is null, every view-specific refresh branch is skipped and the generic
    /// re-navigation runs instead.
    /// </summary>
    private static IFeatureContext? _featureContext;

    public void OnEnable(IFeatureContext context)
    {
        // Must be stored before the handlers below can fire, because the toggle handlers end in
        // RefreshPlayerViews, which reads this field.
        _featureContext = context;

        // UI shell entry
        context.Shell.Register(new ShellEntry(
            Id: "sm_toggle",
            Surface: ShellSurface.Playspace,
            Title: "SM Mode",
            Icon: Icon.Font("⚠"), // Warning icon for SM mode
            OpenCommandId: "sm.toggle",
            RequiredRoles: RequiredRoles,
            IsToggle: true,
            1610));

        // UI command handlers
        context.CommandDispatcher.Register("sm.toggle", (ctx, _) => HandleUiToggle(ctx));
        // The payload is passed through so the client can request an explicit value instead of a
        // plain flip; see HandleToggleShowAllRaces.
        context.CommandDispatcher.Register("core.toggle_show_all_races", (ctx, payload) => HandleToggleShowAllRaces(ctx, payload));
    }

    public void OnDisable()
    {
        // After this, refreshes still update per-session SM state but fall back to generic
        // navigation for every view.
        _featureContext = null;
    }

    /// <summary>
    /// Toggles Space Master mode for the current player.
    /// </summary>
    [ConsoleCommand("sm.toggle", "Toggles Space Master mode on/off", "sm.toggle", PlayerRole.SpaceMaster)]
    public string ToggleSpaceMasterMode(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        // The console session id is only used as the preferred session for the refresh and in the
        // debug log; the profile is looked up by player id.
        ToggleSpaceMasterModeResult result = ToggleSpaceMasterModeCore(ctx.SessionId, ctx.PlayerId, ctx.Services, ctx.Logger);
        if (!result.Success)
        {
            return result.Message;
        }

        // Runs only on success, so a refused or failed toggle never touches per-session state or
        // views.
        int refreshedViews = RefreshPlayerViews(ctx.SessionId, ctx.PlayerId, ctx.Services, result.IsSmModeActive);
        // Example: two sessions with snapshots gives "Space Master mode is now ACTIVE. Refreshed 2
        // active view(s)."; with none, only the toggle message is returned.
        return refreshedViews == 0 ? result.Message : $"{result.Message} Refreshed {refreshedViews} active view(s).";
    }

    /// <summary>
    /// Shows the current Space Master mode status for the current player.
    /// </summary>
    [ConsoleCommand("sm.status", "Shows current Space Master mode status", "sm.status", PlayerRole.SpaceMaster)]
    public string ShowSpaceMasterStatus(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        // Get player ID from context
        string? playerId = ctx.PlayerId;
        // Whitespace-only ids are rejected as well as null or empty ones, before any service
        // lookup.
        if (string.IsNullOrWhiteSpace(playerId))
        {
            return "Error: Player ID not found in context.";
        }

        // Get player persistence service
        IPlayerPersistence? playerPersistence = ctx.Services.GetService(typeof(IPlayerPersistence)) as IPlayerPersistence;
        if (playerPersistence == null)
        {
            return "Error: PlayerPersistence service not available.";
        }

        // GetAwaiter().GetResult() blocks until the profile load or save finishes and rethrows the
        // task's own exception, so any failure lands in the catch below as a user-facing error
        // string.
        try
        {
            // Get the player profile to read SM mode status
            PlayerProfile? profile = playerPersistence.GetProfile<PlayerProfile>(playerId).GetAwaiter().GetResult();
            if (profile == null)
            {
                return "Error: Player profile not found.";
            }

            // Check if player has SpaceMaster role
            if (!profile.Roles.HasFlag(PlayerRole.SpaceMaster))
            {
                return "Error: You must have the SpaceMaster role to use this command.";
            }

            // Reports only the stored flag; it does not read the per-session SpaceMasterModeState
            // that the UI uses.
            string status = profile.IsSmModeActive ? "ACTIVE" : "INACTIVE";
            string visibility = profile.IsSmModeActive ? "Space Master UI elements will be visible" : "Space Master UI elements will be hidden";
            return $"Space Master mode: {status}\n{visibility}";
        }
        catch (Exception ex)
        {
            ctx.Logger.Error("PlayerCommands", $"Failed to get Space Master status: {ex.Message}");
            return $"Error: Failed to get Space Master status - {ex.Message}";
        }
    }

    /// <summary>
    /// Shows all roles assigned to the current player.
    /// </summary>
    [ConsoleCommand("player.roles", "Shows your current player roles", "player.roles", PlayerRole.Player)]
    public string ShowPlayerRoles(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        // Get player ID from context
        string? playerId = ctx.PlayerId;
        if (string.IsNullOrWhiteSpace(playerId))
        {
            return "Error: Player ID not found in context.";
        }

        // Get player persistence service
        IPlayerPersistence? playerPersistence = ctx.Services.GetService(typeof(IPlayerPersistence)) as IPlayerPersistence;
        if (playerPersistence == null)
        {
            return "Error: PlayerPersistence service not available.";
        }

        try
        {
            // Get the player profile to read roles
            PlayerProfile? profile = playerPersistence.GetProfile<PlayerProfile>(playerId).GetAwaiter().GetResult();
            if (profile == null)
            {
                return "Error: Player profile not found.";
            }

            // Each flag is tested on its own, so a combined value lists several roles in this
            // fixed order. Example: Player plus SpaceMaster with SM off gives "Your roles: Player,
            // SpaceMaster (INACTIVE)".
            PlayerRole roles = profile.Roles;
            List<string> roleList = new List<string>();

            if (roles.HasFlag(PlayerRole.Player))
                roleList.Add("Player");
            if (roles.HasFlag(PlayerRole.Spectator))
                roleList.Add("Spectator");
            if (roles.HasFlag(PlayerRole.ServerAdmin))
                roleList.Add("ServerAdmin");
            // The SM entry also carries the current mode, so this command doubles as a status
            // check for Space Masters.
            if (roles.HasFlag(PlayerRole.SpaceMaster))
            {
                if (profile.IsSmModeActive)
                    roleList.Add("SpaceMaster (ACTIVE)");
                else
                    roleList.Add("SpaceMaster (INACTIVE)");
            }

            // Reached when none of the four tested flags is set.
            if (roleList.Count == 0)
            {
                return "You have no assigned roles.";
            }

            return $"Your roles: {string.Join(", ", roleList)}";
        }
        catch (Exception ex)
        {
            ctx.Logger.Error("PlayerCommands", $"Failed to get player roles: {ex.Message}");
            return $"Error: Failed to get player roles - {ex.Message}";
        }
    }

    /// <summary>
    /// Admin command to set Space Master mode for other players.
    /// </summary>
    [ConsoleCommand("admin.sm.set", "Sets Space Master mode for a player", "admin.sm.set <playerId> <on|off>", PlayerRole.ServerAdmin)]
    public string SetSpaceMasterMode(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        // Extra arguments beyond the first two are ignored.
        if (args.Count < 2)
        {
            return "Error: Usage: admin.sm.set <playerId> <on|off>";
        }

        string playerId = args[0];
        string modeStr = args[1];

        if (string.IsNullOrWhiteSpace(playerId))
        {
            return "Error: Player ID is required.";
        }

        // Parse boolean condition
        bool enableSpaceMasterMode;
        // Matching is case-insensitive, so "ON" or "Disable" are accepted.
        switch (modeStr.ToLowerInvariant())
        {
            case "on": case "true": case "yes": case "enable":
                enableSpaceMasterMode = true;
                break;
            case "off": case "false": case "no": case "disable":
                enableSpaceMasterMode = false;
                break;
            // An unrecognised mode returns before the persistence service is looked up, so nothing
            // is loaded or saved.
            default:
                return "Error: Mode must be 'on', 'off', 'true', 'false', 'yes', 'no', 'enable', or 'disable'.";
        }

        // Get player persistence service
        IPlayerPersistence? playerPersistence = ctx.Services.GetService(typeof(IPlayerPersistence)) as IPlayerPersistence;
        if (playerPersistence == null)
        {
            return "Error: PlayerPersistence service not available.";
        }

        // Unlike the toggle path, there is no single-player auto-grant here: a target without the
        // SpaceMaster role is refused.
        try
        {
            // Get the target player's profile
            PlayerProfile? profile = playerPersistence.GetProfile<PlayerProfile>(playerId).GetAwaiter().GetResult();
            if (profile == null)
            {
                return $"Error: Player profile not found for player ID: {playerId}";
            }

            // Check if player has SpaceMaster role
            if (!profile.Roles.HasFlag(PlayerRole.SpaceMaster))
            {
                return $"Error: Player {playerId} does not have the SpaceMaster role.";
            }

            // Update the SM mode setting
            profile.IsSmModeActive = enableSpaceMasterMode;

            // Save the updated profile
            playerPersistence.SaveProfile<PlayerProfile>(playerId, profile).GetAwaiter().GetResult();
            // The player's open sessions follow at once, with their views.
            RefreshPlayerViews(string.Empty, playerId, ctx.Services, enableSpaceMasterMode);

            // The log records the issuing admin's id from the context next to the target player's
            // id.
            string status = enableSpaceMasterMode ? "ACTIVE" : "INACTIVE";
            ctx.Logger.Info("PlayerCommands", $"Space Master mode set to {status} for player {playerId} by {ctx.PlayerId}");
            return $"Space Master mode set to {status} for player {playerId}.";
        }
        catch (Exception ex)
        {
            ctx.Logger.Error("PlayerCommands", $"Failed to set Space Master mode: {ex.Message}");
            return $"Error: Failed to set Space Master mode - {ex.Message}";
        }
    }

    /// <summary>
    /// Role names a player must hold for the shell to offer the SM toggle entry registered in
    /// OnEnable.
    /// </summary>
    private static readonly string[] RequiredRoles = new[] { "SpaceMaster" };

    /// <summary>
    /// Failure always reports IsSmModeActive as false, so callers must check Success before
    /// trusting that flag.
    /// </summary>
    private readonly record struct ToggleSpaceMasterModeResult(bool Success, string Message, bool IsSmModeActive)
    {
        public static ToggleSpaceMasterModeResult EnabledStatus(string status, bool isSmModeActive)
            => new ToggleSpaceMasterModeResult(true, $"Space Master mode is now {status}.", isSmModeActive);

        public static ToggleSpaceMasterModeResult Failure(string message)
            => new ToggleSpaceMasterModeResult(false, message, false);
    }

    /// <summary>
    /// Failures are dropped silently here, since a UI command has no console text to return; only
    /// the log from the core method records them.
    /// </summary>
    private static void HandleUiToggle(CommandContext ctx)
    {
        // The connection id serves as the preferred session, so the clicking session is refreshed
        // even if the network service does not list it among the player's connections.
        ToggleSpaceMasterModeResult result = ToggleSpaceMasterModeCore(ctx.ConnectionId, ctx.PlayerId, ctx.Services, ctx.Logger);
        if (!result.Success)
        {
            return;
        }

        RefreshPlayerViews(ctx.ConnectionId, ctx.PlayerId, ctx.Services, result.IsSmModeActive);
    }

    /// <summary>
    /// Works purely on per-connection state and never reads or writes the stored profile.
    /// </summary>
    private static void HandleToggleShowAllRaces(CommandContext ctx, object? payload)
    {
        // Silently ignored unless this connection currently has SM mode on in
        // SpaceMasterModeState.
        if (!SpaceMasterModeState.IsSpaceMasterMode(ctx.ConnectionId))
        {
            return;
        }

        // Defaults to flipping the current value. Example: currently off, no payload, gives true;
        // payload {"value": false} forces false; a non-boolean "value" such as "yes" leaves the
        // plain flip in place.
        bool nextValue = !ShowAllRacesState.IsShowAllRaces(ctx.ConnectionId);
        if (payload is JsonElement element && element.ValueKind == JsonValueKind.Object)
        {
            if (element.TryGetProperty("value", out JsonElement valueElement) && valueElement.ValueKind == JsonValueKind.True)
            {
                nextValue = true;
            }
            else if (element.TryGetProperty("value", out JsonElement falseElement) && falseElement.ValueKind == JsonValueKind.False)
            {
                nextValue = false;
            }
        }

        // Stored before the refresh so re-rendered views read the new value.
        ShowAllRacesState.Update(ctx.ConnectionId, nextValue);
        // Passing true is consistent with the gate above: SM mode is on for this connection, so
        // the refresh must not run the disable branch that would reset show-all-races.
        RefreshPlayerViews(ctx.ConnectionId, ctx.PlayerId, ctx.Services, true);
    }

    /// <summary>
    /// Shared by the console and UI toggles. It validates the player and service, applies the
    /// single-player role grant, flips and saves the flag, and reports the new state.
    /// </summary>
    private static ToggleSpaceMasterModeResult ToggleSpaceMasterModeCore(
        string sessionId,
        string playerId,
        IServiceProvider services,
        IGameLogger logger)
    {
        // Each failure returns a ready-to-show message instead of throwing, so both callers can
        // use the result directly.
        if (string.IsNullOrWhiteSpace(playerId))
        {
            return ToggleSpaceMasterModeResult.Failure("Error: Player ID not found in context.");
        }

        IPlayerPersistence? playerPersistence = services.GetService(typeof(IPlayerPersistence)) as IPlayerPersistence;
        if (playerPersistence == null)
        {
            return ToggleSpaceMasterModeResult.Failure("Error: PlayerPersistence service not available.");
        }

        try
        {
            PlayerProfile? profile = playerPersistence.GetProfile<PlayerProfile>(playerId).GetAwaiter().GetResult();
            if (profile == null)
            {
                return ToggleSpaceMasterModeResult.Failure("Error: Player profile not found.");
            }

            // A player without the SpaceMaster role is refused, except in SinglePlayer
            // mode, where the role is granted automatically on first toggle so the
            // downstream role checks see the player as an SM.
            if (!profile.Roles.HasFlag(PlayerRole.SpaceMaster))
            {
                IConfiguration? config = services.GetService(typeof(IConfiguration)) as IConfiguration;
                // A missing configuration service or missing Server/Mode key falls back to
                // "SinglePlayer", which allows the auto-grant.
                string mode = config?.Get<string>("Server", "Mode") ?? "SinglePlayer";
                // Case-insensitive, so "singleplayer" also counts; any other value, including an
                // empty one, refuses the toggle.
                bool singlePlayer = string.Equals(mode, "SinglePlayer", StringComparison.OrdinalIgnoreCase);

                if (!singlePlayer)
                {
                    return ToggleSpaceMasterModeResult.Failure("Error: You must have the SpaceMaster role to use this command.");
                }

                // The granted role is written by the same SaveProfile call as the flipped flag
                // below, so it is persisted only if that save succeeds.
                profile.Roles = PlayerRoleExtensions.AddRole(profile.Roles, PlayerRole.SpaceMaster);
                logger.Info("PlayerCommands", $"Auto-granted SpaceMaster role to single-player host {playerId}.");
            }

            // A pure flip of the stored value. Two quick toggles return the player to the starting
            // state.
            profile.IsSmModeActive = !profile.IsSmModeActive;
            playerPersistence.SaveProfile<PlayerProfile>(playerId, profile).GetAwaiter().GetResult();

            string status = profile.IsSmModeActive ? "ACTIVE" : "INACTIVE";
            logger.Debug("PlayerCommands", $"Space Master mode toggled to {status} for player {playerId} (session {sessionId})");
            // Builds the success message from the status text, for example "Space Master mode is
            // now INACTIVE.".
            return ToggleSpaceMasterModeResult.EnabledStatus(status, profile.IsSmModeActive);
        }
        catch (Exception ex)
        {
            logger.Error("PlayerCommands", $"Failed to toggle Space Master mode: {ex.Message}");
            return ToggleSpaceMasterModeResult.Failure($"Error: Failed to toggle Space Master mode - {ex.Message}");
        }
    }

    /// <summary>
    /// Combines role and flag: a profile with IsSmModeActive true but without the SpaceMaster role
    /// counts as inactive. Any lookup failure yields false.
    /// </summary>
    private static bool IsSpaceMasterModeActive(string playerId, IServiceProvider services)
    {
        if (string.IsNullOrWhiteSpace(playerId))
        {
            return false;
        }

        IPlayerPersistence? playerPersistence = services.GetService(typeof(IPlayerPersistence)) as IPlayerPersistence;
        if (playerPersistence is null)
        {
            return false;
        }

        try
        {
            PlayerProfile? profile = playerPersistence.GetProfile<PlayerProfile>(playerId).GetAwaiter().GetResult();
            return profile is not null && profile.Roles.HasFlag(PlayerRole.SpaceMaster) && profile.IsSmModeActive;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Target sessions are all of the player's connections plus the preferred session. Only
    /// sessions with a navigation snapshot are updated and re-rendered. Returns the number of views
    /// it re-rendered.
    /// </summary>
    private static int RefreshPlayerViews(
        string preferredSessionId,
        string playerId,
        IServiceProvider services,
        bool isSmModeActive)
    {
        INavigationService? navigationService = services.GetService(typeof(INavigationService)) as INavigationService;
        INavigationState? navigationState = services.GetService(typeof(INavigationState)) as INavigationState;
        INetworkService? networkService = services.GetService(typeof(INetworkService)) as INetworkService;
        // The network service is optional; without it only the preferred session is considered.
        // The two navigation services are required, and without them nothing is updated, not even
        // SM state.
        if (navigationService is null || navigationState is null)
        {
            return 0;
        }

        // Connection ids are added as returned, skipping blank ones; an empty player id means only
        // the preferred session can be refreshed.
        List<string> sessionIds = new List<string>();
        if (networkService is not null && !string.IsNullOrWhiteSpace(playerId))
        {
            foreach (string connectionId in networkService.GetConnections(playerId))
            {
                if (!string.IsNullOrWhiteSpace(connectionId))
                {
                    sessionIds.Add(connectionId);
                }
            }
        }

        // Added only if not already present, compared case-insensitively. Admin calls pass an
        // empty string here, so they reach only the target's listed connections.
        if (!string.IsNullOrWhiteSpace(preferredSessionId)
            && !sessionIds.Contains(preferredSessionId, StringComparer.OrdinalIgnoreCase))
        {
            sessionIds.Add(preferredSessionId);
        }

        int refreshed = 0;
        // Snapshots are read once before the loop; a session with no snapshot is skipped entirely,
        // including the SM state update below.
        IReadOnlyDictionary<string, NavigationSnapshot> snapshots = navigationState.GetSnapshots();
        foreach (string sessionId in sessionIds)
        {
            if (!snapshots.TryGetValue(sessionId, out NavigationSnapshot? snapshot))
            {
                continue;
            }

            // Runs before any re-render so views built in this iteration see the new SM state, and
            // the HUD race sync recomputes on its next pass.
            SpaceMasterModeState.Update(sessionId, isSmModeActive);
            HudActiveRaceSyncSystem.MarkDirty(sessionId);
            // On disable, the active-race SM gate is enforced and show-all-races is reset for each
            // session. This needs the world from the feature context and is skipped while the
            // feature is disabled.
            if (!isSmModeActive && _featureContext is not null)
            {
                ActiveRaceCommands.EnforceSmGateOnDisable(_featureContext.World, sessionId);
                ShowAllRacesState.Update(sessionId, false);
            }

            // Colony management gets a freshly built layout instead of a plain re-navigation.
            if (string.Equals(snapshot.ViewId, ColonyManagementViewId, StringComparison.OrdinalIgnoreCase)
                && _featureContext is not null)
            {
                WidgetDefinition? refreshedLayout = ColonyManagementSessionCoordinator.BuildRefreshLayout(_featureContext, sessionId);
                // If no layout can be built, the view is neither re-navigated nor counted; the
                // continue below also skips the generic fallback.
                if (refreshedLayout is not null)
                {
                    navigationService.NavigateTo(
                        sessionId,
                        snapshot.ViewId,
                        snapshot.Type,
                        refreshedLayout,
                        NavMode.Refresh);
                    refreshed++;
                }

                continue;
            }

            // Component designer pushes its layout dynamically; re-publish via the UI service's PatchDesigner.
            if (string.Equals(snapshot.ViewId, "component_designer", StringComparison.OrdinalIgnoreCase)
                && _featureContext is not null)
            {
                // The designer and viewer branches each hand the re-render to their feature's UI
                // service and count the view, then skip the generic navigation.
                ComponentDesignerUiFeature.Ui?.PatchDesigner(_featureContext, sessionId);
                refreshed++;
                continue;
            }

            // Ordnance designer pushes its layout dynamically; re-publish via the UI service's PatchDesigner.
            if (string.Equals(snapshot.ViewId, "ordnance_designer", StringComparison.OrdinalIgnoreCase)
                && _featureContext is not null)
            {
                OrdnanceDesignerUiFeature.Ui?.PatchDesigner(_featureContext, sessionId);
                refreshed++;
                continue;
            }

            // Turret designer pushes its layout dynamically; re-publish via the UI service's PatchDesigner.
            if (string.Equals(snapshot.ViewId, "turret_designer", StringComparison.OrdinalIgnoreCase)
                && _featureContext is not null)
            {
                TurretDesignerUiFeature.Ui?.PatchDesigner(_featureContext, sessionId);
                refreshed++;
                continue;
            }

            // System viewer is reloaded through SystemViewerFeature.Ui instead of the default refresh.
            if (string.Equals(snapshot.ViewId, "system_viewer", StringComparison.OrdinalIgnoreCase)
                && _featureContext is not null)
            {
                SystemViewerFeature.Ui?.ReloadSystemViewer(_featureContext, sessionId, NavMode.Refresh);
                refreshed++;
                continue;
            }

            // Re-resolve the Ground Forces card for the player so action buttons appear/disappear based on the new Space Master state.
            if (string.Equals(snapshot.ViewId, "ground_forces", StringComparison.OrdinalIgnoreCase)
                && _featureContext is not null)
            {
                GroundCombatFeature.GroundForcesUi?.Reload(_featureContext, sessionId, NavMode.Refresh);
                refreshed++;
                continue;
            }

            // Class Design is re-rendered via ClassDesignUiFeature.Ui.
            if (string.Equals(snapshot.ViewId, "class_design", StringComparison.OrdinalIgnoreCase)
                && _featureContext is not null)
            {
                ClassDesignUiFeature.Ui?.ReloadClassDesign(_featureContext, sessionId, NavMode.Refresh);
                refreshed++;
                continue;
            }

            // Default path for every other view, and for the special views while _featureContext
            // is null. It re-navigates to the snapshot's view and type with no parameters, using
            // the snapshot's own mode, not Refresh.
            navigationService.NavigateTo(
                sessionId,
                snapshot.ViewId,
                snapshot.Type,
                parameters: null,
                mode: snapshot.Mode);

            refreshed++;
        }

        return refreshed;
    }
}

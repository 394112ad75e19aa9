using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Configuration;
using Torlavan.Api.Server;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.Scenarios;

namespace Torlavan4X.Core.Features.Driver
{
    /// <summary>
    /// Provides helper methods for managing and presenting the main menu UI in the game.
    /// </summary>
    /// <remarks>The MainMenuUiController class encapsulates logic for populating, updating, and presenting
    /// the main menu, including handling quick start confirmation and navigation between menu screens. It works with
    /// UI definition assets referenced by identifier. Per-connection modal state is kept in static dictionaries.</remarks>
    internal sealed class MainMenuUiController
    {
        private const string AssetId = "main_menu";
        private const string ResumeButtonId = "btn_resume";
        private const string SaveGameButtonId = "btn_save_game";
        private const string QuickStartConfirmModalId = "quick_start_confirm_modal";
        private const string QuickStartConfirmLabelId = "lbl_quick_start_confirm";
        private const string NewGalaxyConfirmModalId = "new_galaxy_confirm_modal";
        private const string NewGalaxyConfirmLabelId = "lbl_new_galaxy_confirm";
        private const string AlphaWarningModalId = "alpha_warning_modal";
        private const string ResumeTooltipNoSession = "Continue your most recent session. Available once a game is in progress.";

        /// <summary>
        /// Each map stores only true entries, so a missing key means the dialog is closed. Lookups
        /// ignore case, so connection ids that differ only in case share one entry.
        /// </summary>
        private static readonly Dictionary<string, bool> QuickStartConfirmOpenByConnection = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, bool> NewGalaxyConfirmOpenByConnection = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, bool> AlphaWarningForceOpenByConnection = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Sets whether the Quick Start confirmation modal is open for the specified client connection.
        /// </summary>
        /// <param name="connectionId">The unique identifier of the client connection for which to set the modal state. Cannot be null or empty.</param>
        /// <param name="isOpen">A value indicating whether the Quick Start confirmation modal should be open for the specified connection.
        /// Set to <see langword="true"/> to open the modal; otherwise, <see langword="false"/> to close it.</param>
        public static void SetQuickStartConfirmOpen(string connectionId, bool isOpen)
        {
            // Closing removes the entry rather than storing false, which keeps the map holding
            // only open connections.
            if (isOpen)
            {
                QuickStartConfirmOpenByConnection[connectionId] = true;
                return;
            }

            QuickStartConfirmOpenByConnection.Remove(connectionId);
        }

        /// <summary>
        /// Sets a value indicating whether the new galaxy confirmation dialog is open for the specified connection.
        /// </summary>
        /// <param name="connectionId">The unique identifier of the client connection for which to set the dialog state. Cannot be null or empty.</param>
        /// <param name="isOpen">A value indicating whether the new galaxy confirmation dialog should be open for the specified connection.
        /// Set to <see langword="true"/> to open the dialog; otherwise, <see langword="false"/> to close it.</param>
        public static void SetNewGalaxyConfirmOpen(string connectionId, bool isOpen)
        {
            if (isOpen)
            {
                NewGalaxyConfirmOpenByConnection[connectionId] = true;
                return;
            }

            NewGalaxyConfirmOpenByConnection.Remove(connectionId);
        }

        /// <summary>
        /// Sets whether the alpha-preview warning modal is force-opened for the specified connection.
        /// </summary>
        /// <param name="connectionId">The unique identifier of the client connection for which to set the state. Cannot be null or empty.</param>
        /// <param name="isOpen">True to force-open the warning modal even when the player has already acknowledged it; false to allow
        /// the warning to be suppressed when it has been acknowledged.</param>
        public static void SetAlphaWarningForceOpen(string connectionId, bool isOpen)
        {
            if (isOpen)
            {
                AlphaWarningForceOpenByConnection[connectionId] = true;
                return;
            }

            AlphaWarningForceOpenByConnection.Remove(connectionId);
        }

        /// <summary>
        /// Removes any UI state associated with the specified connection when it is closed.
        /// </summary>
        /// <remarks>Call this method when a client connection is terminated to prevent memory leaks from
        /// retained UI state for inactive connections.</remarks>
        /// <param name="connectionId">The unique identifier of the connection to mark as closed. Cannot be null.</param>
        public static void MarkClosed(string connectionId)
        {
            // Clears all three per-connection flags. Without this call, a closed connection's
            // entries stay in the static maps for the life of the process.
            QuickStartConfirmOpenByConnection.Remove(connectionId);
            NewGalaxyConfirmOpenByConnection.Remove(connectionId);
            AlphaWarningForceOpenByConnection.Remove(connectionId);
        }

        /// <summary>
        /// Opens the main menu overlay for the specified connection and player, building the menu layout using the
        /// provided feature context.
        /// </summary>
        /// <remarks>The layout is constructed based on the current world and user settings available through
        /// the feature context.</remarks>
        /// <param name="context">The context that provides access to feature services and world state required to build the main menu layout.
        /// Cannot be null.</param>
        /// <param name="connectionId">The unique identifier of the client connection for which the overlay will be displayed. Cannot be null or empty.</param>
        /// <param name="playerId">The identifier of the player associated with the menu overlay. Used to look up whether the
        /// alpha warning was acknowledged.</param>
        public void OpenOverlay(IFeatureContext context, string connectionId, string playerId)
        {
            var layout = BuildLayout(context, connectionId, playerId);
            context.Navigation.NavigateTo(connectionId, AssetId, ViewType.Widget, layout, NavMode.Overlay);
        }

        /// <summary>
        /// Sets the root view of the user interface to the main menu for the specified player session.
        /// </summary>
        /// <remarks>Call this method to reset or transition the UI to the main menu context for a player.
        /// The operation affects only the specified session and does not impact other players' views.</remarks>
        /// <param name="context">The context that provides access to UI services and player session state. Cannot be null.</param>
        /// <param name="session">The player session for which to set the root view. This identifies the target player and their UI instance.
        /// Cannot be null.</param>
        public void SetRootView(IFeatureContext context, IPlayerSession session)
        {
            var layout = BuildLayout(context, session.SessionId, session.PlayerId);
            session.Server.Ui.SetRootView(session.SessionId, AssetId, ViewType.Widget, layout);
        }

        /// <summary>
        /// Reloads the layout of the current menu for a specific user session using the provided context and command
        /// information.
        /// </summary>
        /// <param name="context">The context that provides access to feature services and state required to build and navigate the menu. Cannot be
        /// null.</param>
        /// <param name="ctx">The command context containing information about the current request, including the connection and player
        /// identifiers used to construct the menu layout. Cannot be null.</param>
        public void ReloadCurrentMenu(IFeatureContext context, CommandContext ctx)
        {
            var layout = BuildLayout(context, ctx.ConnectionId, ctx.PlayerId);
            // Reloads keep the current presentation. An overlay menu is replaced in place and a
            // root menu stays root, as decided by ResolveReloadMode.
            context.Navigation.NavigateTo(ctx.ConnectionId, AssetId, ViewType.Widget, layout, ResolveReloadMode(ctx));
        }

        /// <summary>
        /// Displays the widget-based interface as the root view for the specified connection.
        /// </summary>
        /// <param name="context">The context that provides access to navigation services required to display the widget. Cannot be null.</param>
        /// <param name="ctx">The command context containing information about the current connection and command being processed. Cannot
        /// be null.</param>
        public static void ShowAsRoot(IFeatureContext context, CommandContext ctx)
        {
            var layout = BuildLayout(context, ctx.ConnectionId, ctx.PlayerId);
            context.Navigation.NavigateTo(ctx.ConnectionId, AssetId, ViewType.Widget, layout, NavMode.Root);
        }

        /// <summary>
        /// Marks the alpha preview warning as acknowledged for the current player, hides the warning modal for this connection
        /// (superseding any earlier per-connection "show" state), and reloads the menu.
        /// </summary>
        /// <param name="context">The context that provides access to navigation and user services needed to reload the menu.
        /// Cannot be null.</param>
        /// <param name="ctx">The command context identifying the player and connection acknowledging the warning.
        /// Cannot be null.</param>
        public void AcknowledgeAlpha(IFeatureContext context, CommandContext ctx)
        {
            // The settings service is optional. Without it, acknowledgement is not persisted, but
            // the force-open flag is still cleared and the menu reloads.
            var settings = ctx.Services.GetService(typeof(IUserSettingsService)) as IUserSettingsService;
            if (settings is not null)
            {
                var interfaceSettings = settings.GetInterfaceSettings(ctx.PlayerId);
                // Writes back only on the first acknowledgement, which avoids a redundant save on
                // repeated clicks.
                if (!interfaceSettings.AlphaAcknowledged)
                {
                    interfaceSettings.AlphaAcknowledged = true;
                    settings.SetInterfaceSettings(ctx.PlayerId, interfaceSettings);
                }
            }

            // Clearing the force-open flag must happen before the reload. Otherwise BuildLayout
            // would still show the modal even though the player has acknowledged it.
            SetAlphaWarningForceOpen(ctx.ConnectionId, false);
            ReloadCurrentMenu(context, ctx);
        }

        /// <summary>
        /// Forces the alpha-preview warning modal to be visible for the current connection (for example from a menu button)
        /// and reloads the main menu.
        /// </summary>
        /// <param name="context">The context that provides access to navigation services used to reload the menu layout. Cannot be null.</param>
        /// <param name="ctx">The command context identifying the player and connection that should display the warning.
        /// Cannot be null.</param>
        public void ShowAlphaWarning(IFeatureContext context, CommandContext ctx)
        {
            // The flag is read by BuildLayout, so it must be set before the reload for the modal
            // to appear.
            SetAlphaWarningForceOpen(ctx.ConnectionId, true);
            ReloadCurrentMenu(context, ctx);
        }

        /// <summary>
        /// Chooses the NavMode for a reload from the connection's last navigation snapshot. An
        /// overlay menu gives Replace and a root menu gives Root. Any other view, an absent
        /// snapshot or an absent service falls back to Replace.
        /// </summary>
        private static NavMode ResolveReloadMode(CommandContext ctx)
        {
            var snapshot = ctx.Services.GetService(typeof(INavigationState)) as INavigationState;
            if (snapshot is not null && snapshot.GetSnapshots().TryGetValue(ctx.ConnectionId, out var nav) &&
                string.Equals(nav.ViewId, AssetId, StringComparison.OrdinalIgnoreCase))
            {
                return nav.Mode == NavMode.Overlay ? NavMode.Replace : NavMode.Root;
            }

            return NavMode.Replace;
        }

        /// <summary>
        /// Builds a per-connection copy of the shared menu asset. It returns null when the asset is
        /// missing, and callers pass that result straight to navigation.
        /// </summary>
        private static WidgetDefinition? BuildLayout(IFeatureContext context, string connectionId, string playerId)
        {
            var layout = context.Assets.Get<WidgetDefinition>(AssetId);
            if (layout is null)
            {
                context.Logger.Error("MainMenu", $"Missing UI asset: {AssetId}");
                return null;
            }

            // The cached asset is cloned so that per-connection edits to buttons and modals never
            // change the shared definition.
            var clone = WidgetUtils.CloneWidget(layout);
            var world = context.World;
            var worldHasActiveSession = SessionLifecycleAuthority.HasActiveSession(world);
            var hasActiveSession = worldHasActiveSession;
            // Each widget lookup is optional. If an id is absent from the asset, that tweak is
            // skipped silently.
            if (WidgetUtils.FindById(clone, ResumeButtonId) is ButtonDefinition resumeButton)
            {
                resumeButton.IsEnabled = hasActiveSession;
                resumeButton.TooltipText = hasActiveSession
                    ? BuildResumeTooltip(context, SessionLifecycleAuthority.GetActiveScenarioId(world))
                    : ResumeTooltipNoSession;
            }

            if (WidgetUtils.FindById(clone, SaveGameButtonId) is ButtonDefinition saveButton)
            {
                saveButton.IsEnabled = hasActiveSession;
            }

            var alphaAcknowledged = IsAlphaAcknowledged(context, playerId);
            var forceOpen = AlphaWarningForceOpenByConnection.GetValueOrDefault(connectionId, false);
            // The warning shows until the player acknowledges it, and also whenever it has been
            // force-opened for this connection. An unknown player or a missing settings service
            // counts as not acknowledged.
            var showAlphaModal = !alphaAcknowledged || forceOpen;
            if (WidgetUtils.FindById(clone, AlphaWarningModalId) is ModalDefinition alphaModal)
            {
                alphaModal.IsVisible = showAlphaModal;
            }

            // The confirmation modals only make sense when there is a session to abandon. A stale
            // open flag is therefore ignored once no session is active.
            var showQuickStartConfirm = hasActiveSession && QuickStartConfirmOpenByConnection.GetValueOrDefault(connectionId, false);
            if (WidgetUtils.FindById(clone, QuickStartConfirmModalId) is ModalDefinition confirmModal)
            {
                confirmModal.IsVisible = showQuickStartConfirm;
            }

            if (WidgetUtils.FindById(clone, QuickStartConfirmLabelId) is LabelDefinition confirmLabel)
            {
                confirmLabel.Text = BuildQuickStartConfirmText(hasActiveSession, SessionLifecycleAuthority.GetActiveScenarioId(world));
            }

            var showNewGalaxyConfirm = hasActiveSession && NewGalaxyConfirmOpenByConnection.GetValueOrDefault(connectionId, false);
            if (WidgetUtils.FindById(clone, NewGalaxyConfirmModalId) is ModalDefinition newGalaxyModal)
            {
                newGalaxyModal.IsVisible = showNewGalaxyConfirm;
            }

            if (WidgetUtils.FindById(clone, NewGalaxyConfirmLabelId) is LabelDefinition newGalaxyLabel)
            {
                newGalaxyLabel.Text = BuildNewGalaxyConfirmText(hasActiveSession, SessionLifecycleAuthority.GetActiveScenarioId(world));
            }

            return clone;
        }

        /// <summary>
        /// Returns false when the context does not expose services, when the settings service is
        /// absent, or when the player id is empty. The warning then stays visible.
        /// </summary>
        private static bool IsAlphaAcknowledged(IFeatureContext context, string playerId)
        {
            var settings = (context as IFeatureServiceContext)?.Services?.GetService(typeof(IUserSettingsService)) as IUserSettingsService;
            if (settings is null || string.IsNullOrEmpty(playerId))
            {
                return false;
            }

            return settings.GetInterfaceSettings(playerId).AlphaAcknowledged;
        }

        private static string BuildQuickStartConfirmText(bool hasActiveSession, string? activeScenarioId)
        {
            // The restart wording is used only when a scenario id is known. Otherwise the generic
            // warning is shown.
            if (hasActiveSession && !string.IsNullOrWhiteSpace(activeScenarioId))
            {
                return "Starting a quick start will abandon the current session. Unsaved progress will be lost, and the current scenario will restart from its initial state.";
            }

            return "Starting a quick start will abandon the current session and any unsaved progress. This cannot be undone.";
        }

        private static string BuildNewGalaxyConfirmText(bool hasActiveSession, string? activeScenarioId)
        {
            if (hasActiveSession && !string.IsNullOrWhiteSpace(activeScenarioId))
            {
                return "Starting a new galaxy will abandon the current session. Unsaved progress will be lost, and the current scenario will restart from its initial state.";
            }

            return "Starting a new galaxy will abandon the current session and any unsaved progress. This cannot be undone.";
        }

        private static string BuildResumeTooltip(IFeatureContext context, string? scenarioId)
        {
            var scenarioName = ResolveScenarioDisplayName(context, scenarioId);
            // The start time is optional. Without it the tooltip simply omits the age.
            if (SessionLifecycleAuthority.ActiveSessionStartedAtUtc is { } startedAtUtc)
            {
                var age = DateTime.UtcNow - startedAtUtc;
                return $"Continue your current game: {scenarioName} (started {FormatRelativeAge(age)}).";
            }

            return $"Continue your current game: {scenarioName}.";
        }

        private static string ResolveScenarioDisplayName(IFeatureContext context, string? scenarioId)
        {
            // Falls back to a generic label when the id is blank, the scenario is not registered,
            // or the scenario has no name.
            if (!string.IsNullOrWhiteSpace(scenarioId) &&
                context.Registry.Get<ScenarioDefinition>().TryGet(scenarioId, out var def) &&
                !string.IsNullOrWhiteSpace(def.Name))
            {
                return def.Name;
            }

            return "Game in progress";
        }

        /// <summary>
        /// Truncates rather than rounds at each unit boundary. For example, 59.9 minutes shows "59m
        /// ago", 90 minutes shows "1h ago", and 30 hours shows "1d ago".
        /// </summary>
        private static string FormatRelativeAge(TimeSpan age)
        {
            if (age.TotalMinutes < 1)
            {
                return "just now";
            }

            if (age.TotalMinutes < 60)
            {
                return $"{(int)age.TotalMinutes}m ago";
            }

            if (age.TotalHours < 24)
            {
                return $"{(int)age.TotalHours}h ago";
            }

            return $"{(int)age.TotalDays}d ago";
        }
    }
}

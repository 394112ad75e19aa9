/*
 * Routes each player connection between the main menu, the save browser, the save dialog and the
 * game view, and loads saves into the world. OnEnable stores the feature context and registers the
 * command handlers; most handlers do nothing until that context is set. At server start, a
 * --load-save argument loads a named save or the newest one; without it, the session is reset to
 * inactive. Every path that loads a save first loads the world, then marks the session active,
 * then restores the game clock from a GameTimeComponent. OnPlayerJoin sends a joining player
 * straight to the game view only in single-player mode with an active session.
 */
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.Server;
using Torlavan.Api.Serialization;
using Torlavan.Api.Network;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Torlavan4X.Core.Features.Driver
{
    /// <summary>
    /// Feature that coordinates game entry, navigation, and server session routing.
    /// </summary>
    [Feature("torlavan4x.core.driver")]
    public sealed class CoreDriverFeature : IFeature, IGameLifecycle
    {
        /// <summary>
        /// Set once in OnEnable. Until then, the handlers and lifecycle methods that check it
        /// return early or fall back.
        /// </summary>
        private IFeatureContext? _context;
        /// <summary>
        /// One controller instance serves every session. Per-session menu state is cleared through
        /// the static MarkClosed.
        /// </summary>
        private readonly MainMenuUiController _mainMenuUi = new();

        public void OnEnable(IFeatureContext context)
        {
            _context = context;
            // Only core.load_save and core.reload_current_view read their payload; the other
            // handlers discard it.
            context.CommandDispatcher.Register("p4x.game.resume", (ctx, _) => HandleResume(ctx));
            context.CommandDispatcher.Register("core.load_save", (ctx, payload) => HandleLoadSave(ctx, payload));
            context.CommandDispatcher.Register("core.persistence.show_browser", (ctx, _) => HandleShowSaveBrowser(ctx));
            context.CommandDispatcher.Register("core.persistence.refresh_list", (ctx, _) => HandleRefreshSaveList(ctx));
            context.CommandDispatcher.Register("core.persistence.show_save_dialog", (ctx, _) => HandleShowSaveDialog(ctx));
            context.CommandDispatcher.Register("core.navigation.back", (ctx, _) => HandleNavigationBack(ctx));
            context.CommandDispatcher.Register("core.reload_current_view", (ctx, payload) => HandleReloadCurrentView(ctx, payload));
            context.Logger.Debug("Driver", "CoreDriverFeature enabled.");
        }

        private void HandleNavigationBack(CommandContext ctx)
        {
            // The null-conditional makes this a no-op before OnEnable.
            _context?.Navigation.GoBack(ctx.ConnectionId);
        }

        private void HandleReloadCurrentView(CommandContext ctx, object? payload)
        {
            if (_context == null)
            {
                return;
            }

            // Accepts a plain string, a JSON string, or a JSON object with a string "viewId"
            // property.
            string? viewId = TryReadViewIdFromPayload(payload);
            if (string.IsNullOrWhiteSpace(viewId))
            {
                _context.Logger.Warn("Driver", "ReloadCurrentView requested but viewId is missing.");
                return;
            }

            _context.Logger.Info("Driver", $"Reloading view: {viewId} for connection: {ctx.ConnectionId}");
            // Replace swaps the current screen for the same view id, so the view is rebuilt
            // without adding a history entry.
            _context.Navigation.NavigateTo(ctx.ConnectionId, viewId, ViewType.Screen, null, NavMode.Replace);
        }

        /// <summary>
        /// Checks run in order: null, string, JSON string, JSON object with a string viewId, then
        /// any other JSON (null). For example, {"viewId":42} yields null because the property is
        /// not a string.
        /// </summary>
        private static string? TryReadViewIdFromPayload(object? payload)
        {
            if (payload == null)
            {
                return null;
            }

            if (payload is string s)
            {
                return s;
            }

            if (payload is JsonElement element)
            {
                if (element.ValueKind == JsonValueKind.String)
                {
                    return element.GetString();
                }

                if (element.ValueKind == JsonValueKind.Object &&
                    element.TryGetProperty("viewId", out JsonElement viewId) &&
                    viewId.ValueKind == JsonValueKind.String)
                {
                    return viewId.GetString();
                }

                // A JSON payload without the name has no name; its raw text is not one.
                return null;
            }

            // Payloads of any other type use their ToString text as the view id.
            return payload.ToString();
        }

        public void OnDisable()
        {
            // Nothing to clean up for driver.
        }

        /// <summary>
        /// Boot-time routing. It does nothing if the feature was never enabled, because the logger
        /// and world come from _context.
        /// </summary>
        public Task OnServerStart(IServerContext context)
        {
            if (_context == null)
            {
                return Task.CompletedTask;
            }

            // Parse command line arguments for --load-save
            var loadArg = context.CommandLineArgs?.FirstOrDefault(arg => arg.StartsWith("--load-save=", StringComparison.OrdinalIgnoreCase));
            // A null argument list leaves loadArg null and takes the no-argument branch. The
            // prefix is matched case-insensitively, and only the first matching argument counts.
            if (!string.IsNullOrEmpty(loadArg))
            {
                // "--load-save=slot1" yields "slot1". A bare "--load-save=" yields an empty name,
                // which is passed to the load as is.
                var saveIdentifier = loadArg.Substring("--load-save=".Length);
                if (string.Equals(saveIdentifier, "auto", StringComparison.OrdinalIgnoreCase))
                {
                    // Read the latest save by timestamp
                    var saves = context.SaveGameManager.ListSaves();
                    // Newest save by Timestamp. A blank SaveName on the chosen entry is treated as
                    // "no save".
                    var latest = saves.OrderByDescending(s => s.Timestamp).FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(latest.SaveName))
                    {
                        _context.Logger.Info("Driver", $"Auto-loading latest save: {latest.SaveName}");
                        LoadSaveAtBoot(context.SaveGameManager, latest.SaveName);
                    }
                    else
                    {
                        _context.Logger.Info("Driver", "No saves found for auto-load. Starting clean boot with no active session.");
                        SessionLifecycleAuthority.ResetToInactiveSession(_context);
                    }
                }
                else
                {
                    _context.Logger.Info("Driver", $"Loading specified save: {saveIdentifier}");
                    LoadSaveAtBoot(context.SaveGameManager, saveIdentifier);
                }
            }
            else
            {
                // No explicit load-save arg. Check if ANY saves exist.
                var saves = context.SaveGameManager.ListSaves();
                // Entries with blank names do not count as saves.
                bool hasSaves = saves.Any(s => !string.IsNullOrWhiteSpace(s.SaveName));

                // Both branches perform the same reset; only the log message differs.
                if (hasSaves)
                {
                    _context.Logger.Debug("Driver", "Saves exist and no --load-save argument was provided. Starting with an empty world and no active session.");
                    SessionLifecycleAuthority.ResetToInactiveSession(_context);
                }
                else
                {
                    _context.Logger.Debug("Driver", "No saves exist and no --load-save argument was provided. Starting clean boot with no active session.");
                    SessionLifecycleAuthority.ResetToInactiveSession(_context);
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Boot loads go straight to the world without a transition gate. Any load exception is
        /// caught, so a bad save name or corrupt file leaves the server running in an inactive
        /// session instead of failing startup.
        /// </summary>
        private void LoadSaveAtBoot(ISaveGameManager saveManager, string saveName)
        {
            if (_context == null) return;
            try
            {
                // The world is emptied before loading. If LoadGame throws, the catch below resets
                // the session to inactive.
                _context.World.Clear();
                // Boot loads always use RemoveMissingData, unlike HandleLoadSave, which reads the
                // policy from the payload.
                saveManager.LoadGame(_context.World, saveName, ModMismatchAction.RemoveMissingData);
                SessionLifecycleAuthority.MarkLoadedSaveActive(_context.World);
                // The clock is restored only when the context also exposes services through
                // IFeatureServiceContext. Otherwise the loaded world keeps whatever clock the game
                // loop already had.
                if ((_context as IFeatureServiceContext)?.Services is { } services)
                    TryRestoreSimulationClock(services, _context.World);
                _context.Logger.Info("Driver", $"Successfully loaded save: {saveName}");
            }
            catch (Exception ex)
            {
                // GetBaseException logs the innermost cause rather than a wrapper's message.
                _context.Logger.Warn("Driver", $"Failed to load save '{saveName}': {ex.GetBaseException().Message}");
                _context.Logger.Info("Driver", "Load failed during boot. Leaving the server in a clean inactive state.");
                SessionLifecycleAuthority.ResetToInactiveSession(_context);
            }
        }

        public Task OnPlayerJoin(IPlayerSession session)
        {
            if (_context == null)
            {
                // Before OnEnable there is no config or navigation, so the menu is set as root
                // directly through the server UI.
                session.Server.Ui.SetRootView(session.SessionId, "main_menu", ViewType.Screen, null);
                return Task.CompletedTask;
            }

            // A missing Server/Mode setting counts as SinglePlayer.
            string gameMode = _context.Config.Get<string>("Server", "Mode") ?? "SinglePlayer";

            // Multiplayer, or single-player without an active session, falls through to the main
            // menu.
            if (gameMode.Equals("SinglePlayer", StringComparison.OrdinalIgnoreCase) &&
                SessionLifecycleAuthority.HasActiveSession(_context.World))
            {
                // Core/DefaultViewId falls back to "system_view" when blank. The same fallback is
                // used by resume and load.
                string? defaultViewId = _context.Config.Get<string>("Core", "DefaultViewId");
                if (string.IsNullOrWhiteSpace(defaultViewId))
                {
                    defaultViewId = "system_view";
                }
                // Reset mode clears the navigation history, so the game view becomes the new base.
                _context.Navigation.NavigateTo(session.SessionId, defaultViewId, ViewType.Scene, null, NavMode.Reset);
                return Task.CompletedTask;
            }

            // The session's menu state is marked closed before the menu becomes root. This is the
            // same call OnPlayerLeave makes.
            MainMenuUiController.MarkClosed(session.SessionId);
            _mainMenuUi.SetRootView(_context, session);
            return Task.CompletedTask;
        }

        public Task OnPlayerLeave(IPlayerSession session)
        {
            // Clears per-session menu state so a later join with the same session id starts fresh.
            MainMenuUiController.MarkClosed(session.SessionId);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Resume has two cases. If the main menu was opened as an overlay over a running game,
        /// closing it returns to the screen under it unchanged. If the menu is the root, the player
        /// is sent to the default view only when a session is active.
        /// </summary>
        private void HandleResume(CommandContext ctx)
        {
            if (_context == null)
            {
                return;
            }

            string? defaultViewId = _context.Config.Get<string>("Core", "DefaultViewId");
            if (string.IsNullOrWhiteSpace(defaultViewId))
            {
                defaultViewId = "system_view";
            }

            // The in-game case is detected from this connection's navigation snapshot: main_menu
            // shown in Overlay mode. A missing INavigationState service or snapshot falls through
            // to the root-menu case.
            if (ctx.Services.GetService(typeof(INavigationState)) is INavigationState navState &&
                navState.GetSnapshots().TryGetValue(ctx.ConnectionId, out var snapshot) &&
                string.Equals(snapshot.ViewId, "main_menu", StringComparison.OrdinalIgnoreCase) &&
                snapshot.Mode == NavMode.Overlay)
            {
                // Closing the overlay leaves the underlying view as it was; nothing is reloaded here.
                _context.Navigation.CloseOverlayKind(ctx.ConnectionId, OverlayKind.Static);
                return;
            }

            // The world is taken from the request's services if present, otherwise from the
            // feature context.
            if (!SessionLifecycleAuthority.HasActiveSession(ctx.Services.GetService(typeof(IWorld)) as IWorld ?? _context.World))
            {
                _context.Logger.Info("Driver", "Resume requested from the root menu, but no active session exists.");
                return;
            }

            // Reset mode replaces the menu stack with the default game view.
            _context.Navigation.NavigateTo(ctx.ConnectionId, defaultViewId, ViewType.Scene, null, NavMode.Reset);
        }

        private void ResumeFromSave(
            CommandContext ctx,
            IWorld world,
            ISaveGameManager saveManager,
            IWorldTransitionGate gate,
            string saveName,
            string defaultViewId)
        {
            if (_context == null)
            {
                return;
            }

            LoadCompletedEventArgs? completion = null;
            void OnLoadCompleted(object? sender, LoadCompletedEventArgs args)
            {
                if (!string.Equals(args.SaveName, saveName, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                completion = args;
            }

            saveManager.LoadCompleted += OnLoadCompleted;

            try
            {
                using (gate.Begin("driver.resume", ctx.ConnectionId))
                {
                    world.Clear();
                    saveManager.LoadGame(world, saveName, ModMismatchAction.RemoveMissingData);
                    SessionLifecycleAuthority.MarkLoadedSaveActive(world);
                    TryRestoreSimulationClock(ctx.Services, world);
                }

                if (completion == null)
                {
                    _context.Logger.Warn("Driver", $"Resume load '{saveName}' completed without LoadCompleted event.");
                }

                if (completion?.Success == false)
                {
                    SessionLifecycleAuthority.MarkInactive(world);
                    _context.Logger.Warn("Driver", $"Resume load '{saveName}' failed: {completion.ErrorMessage ?? "Unknown error"}");
                    return;
                }

                _context.Navigation.NavigateTo(ctx.ConnectionId, defaultViewId, ViewType.Scene, null, NavMode.Reset);
            }
            catch (Exception ex)
            {
                SessionLifecycleAuthority.MarkInactive(world);
                _context.Logger.Warn("Driver", $"Resume load '{saveName}' failed: {ex.GetBaseException().Message}");
            }
            finally
            {
                saveManager.LoadCompleted -= OnLoadCompleted;
            }
        }

        /// <summary>
        /// Payload supplies the save name and, optionally, a mod-mismatch policy. Missing services
        /// abort with a warning before the world is touched. Exceptions from LoadGame are not
        /// caught here, and they propagate after the gate scope is disposed.
        /// A load the policy refuses keeps the world and tells the player why in a toast.
        /// </summary>
        private void HandleLoadSave(CommandContext ctx, object? payload)
        {
            if (_context == null)
            {
                return;
            }

            // The save name comes from a plain string, a JSON string, or a JSON object's
            // "saveName" property.
            string? saveName = TryReadStringPayload(payload);
            if (string.IsNullOrWhiteSpace(saveName))
            {
                _context.Logger.Warn("Driver", "Load requested but payload save name is missing.");
                return;
            }

            // The policy defaults to RemoveMissingData when the payload does not specify one.
            ModMismatchAction policy = TryReadLoadPolicy(payload);
            if (ctx.Services.GetService(typeof(ISaveGameManager)) is not ISaveGameManager saveManager)
            {
                _context.Logger.Warn("Driver", "Load requested but ISaveGameManager is unavailable.");
                return;
            }

            if (ctx.Services.GetService(typeof(IWorldTransitionGate)) is not IWorldTransitionGate gate)
            {
                _context.Logger.Warn("Driver", "Load requested but IWorldTransitionGate is unavailable.");
                return;
            }

            // A save that is not there is refused before the running world is cleared.
            if (saveManager.InspectSaveHeader(saveName) is null)
            {
                // Checking the header first means a missing save is refused before the gate is
                // opened or the world touched.
                RefuseLoad($"Load requested but save '{saveName}' was not found.", $"Save '{saveName}' was not found.");
                return;
            }

            // Same world choice as resume: request services first, then the feature context.
            IWorld world = ctx.Services.GetService(typeof(IWorld)) as IWorld ?? _context.World;
            string? defaultViewId = _context.Config.Get<string>("Core", "DefaultViewId");
            if (string.IsNullOrWhiteSpace(defaultViewId))
            {
                defaultViewId = "system_view";
            }

            // LoadGame replaces the world only once the save is accepted, so a load its policy
            // refuses keeps the running world; the completion says whether it was refused.
            LoadCompletedEventArgs? completion = null;
            // The handler keeps the last LoadCompleted raised while it is subscribed.
            EventHandler<LoadCompletedEventArgs> handler = (_, e) => completion = e;
            // Subscribing before LoadGame lets a completion raised during the call be captured.
            saveManager.LoadCompleted += handler;
            using (gate.Begin("driver.load_save", ctx.ConnectionId))
            {
                try
                {
                    saveManager.LoadGame(world, saveName, policy);
                }
                finally
                {
                    // Unsubscribed in finally, so an exception from LoadGame does not leave the
                    // handler attached to the manager.
                    saveManager.LoadCompleted -= handler;
                }

                // A missing completion counts as success; only an explicit Success of false skips
                // marking the session active and restoring the clock. For example, no event raised
                // means the session is still marked active.
                if (completion is not { Success: false })
                {
                    SessionLifecycleAuthority.MarkLoadedSaveActive(world);
                    TryRestoreSimulationClock(ctx.Services, world);
                }
            }

            // The refusal is reported after the gate scope has ended.
            if (completion is { Success: false })
            {
                RefuseLoad($"Load of save '{saveName}' failed: {completion.ErrorMessage}", $"Load failed - {completion.ErrorMessage}");
                return;
            }

            // Navigation happens only after an accepted load.
            _context.Navigation.NavigateTo(ctx.ConnectionId, defaultViewId, ViewType.Scene, null, NavMode.Reset);

            // A refused load is logged and told to the player in a toast; the world stays as it was.
            void RefuseLoad(string logMessage, string toastMessage)
            {
                // A local function, so it captures ctx and the non-null _context of the enclosing
                // call.
                _context.Logger.Warn("Driver", logMessage);
                // The "N" format gives the GUID as 32 digits with no hyphens, so each toast id is
                // unique. The timestamp is Unix milliseconds in UTC.
                _context.Network.SendToConnection(ctx.ConnectionId, "Toast.Show", new ToastDto
                {
                    Id = $"load_save_{Guid.NewGuid():N}",
                    Severity = "warning",
                    Title = "Load Game",
                    Message = toastMessage,
                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                });
            }
        }

        /// <summary>
        /// Shared by both load paths. It does nothing when no IGameLoop service is registered.
        /// </summary>
        internal static void TryRestoreSimulationClock(IServiceProvider services, IWorld world)
        {
            if (services.GetService(typeof(IGameLoop)) is not IGameLoop gameLoop)
            {
                return;
            }

            bool found = false;
            double totalTime = 0;
            double speedFactor = 1;

            // ForEach cannot stop early, so the found flag makes every visit after the first
            // return at once. Only the first GameTimeComponent visited supplies the time and
            // speed.
            world.ForEach((EntityId _, ref GameTimeComponent gt) =>
            {
                if (found)
                {
                    return;
                }
                totalTime = gt.TotalTime;
                speedFactor = gt.SpeedFactor;
                found = true;
            });

            // With no GameTimeComponent in the world, the game loop's clock is left unchanged
            // rather than set to the defaults 0 and 1.
            if (found)
            {
                gameLoop.RestoreSimulationClock(totalTime, speedFactor);
            }
        }

        /// <summary>
        /// Same parsing order as TryReadViewIdFromPayload, but reads the "saveName" property.
        /// </summary>
        private static string? TryReadStringPayload(object? payload)
        {
            if (payload == null)
            {
                return null;
            }

            if (payload is string s)
            {
                return s;
            }

            if (payload is JsonElement element)
            {
                if (element.ValueKind == JsonValueKind.String)
                {
                    return element.GetString();
                }

                if (element.ValueKind == JsonValueKind.Object &&
                    element.TryGetProperty("saveName", out var saveName) &&
                    saveName.ValueKind == JsonValueKind.String)
                {
                    return saveName.GetString();
                }

                // A JSON payload without the name has no name; its raw text is not one.
                return null;
            }

            return payload.ToString();
        }

        /// <summary>
        /// A typed LoadSaveRequest wins. Otherwise a JSON object's "policy" is checked before
        /// "Policy", so the lowercase key wins when both exist. Anything else returns
        /// RemoveMissingData.
        /// </summary>
        private static ModMismatchAction TryReadLoadPolicy(object? payload)
        {
            if (payload is LoadSaveRequest typedRequest)
            {
                return typedRequest.Policy;
            }

            if (payload is JsonElement element && element.ValueKind == JsonValueKind.Object)
            {
                if (element.TryGetProperty("policy", out var policy))
                {
                    return ParsePolicy(policy);
                }

                if (element.TryGetProperty("Policy", out var policyPascal))
                {
                    return ParsePolicy(policyPascal);
                }
            }

            return ModMismatchAction.RemoveMissingData;
        }

        private static ModMismatchAction ParsePolicy(JsonElement value)
        {
            try
            {
                // Integers are cast straight to the enum: 1 becomes the member whose value is 1.
                if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int n))
                {
                    return (ModMismatchAction)n;
                }

                // The match ignores case, so "removemissingdata" parses. Enum.TryParse also
                // accepts numeric strings such as "1".
                if (value.ValueKind == JsonValueKind.String &&
                    Enum.TryParse(value.GetString(), true, out ModMismatchAction parsed))
                {
                    return parsed;
                }
            }
            catch
            {
            }

            // Unparseable values, such as a boolean or a non-integer number, fall back to
            // RemoveMissingData.
            return ModMismatchAction.RemoveMissingData;
        }

        private void HandleShowSaveBrowser(CommandContext ctx)
        {
            if (_context == null)
            {
                return;
            }
            // The browser is pushed before the services are checked. If either service is missing,
            // the browser stays open without a list.
            _context.Navigation.NavigateTo(ctx.ConnectionId, "load_game_browser", ViewType.Screen, null, NavMode.Push);

            if (ctx.Services.GetService(typeof(ISaveGameManager)) is not ISaveGameManager saveManager)
            {
                _context.Logger.Warn("Driver", "ShowSaveBrowser requested but ISaveGameManager is unavailable.");
                return;
            }

            if (ctx.Services.GetService(typeof(INetworkService)) is not INetworkService ns)
            {
                _context.Logger.Warn("Driver", "ShowSaveBrowser requested but INetworkService is unavailable.");
                return;
            }
            // Each entry carries a mod count instead of the mod array, and is paired with the
            // core.load_save command and its save name as the argument.
            var saves = saveManager.ListSaves()
                .Select(s => new
                {
                    s.SaveName,
                    s.Timestamp,
                    s.EngineVersion,
                    s.TickCount,
                    Mods = s.Mods?.Length ?? 0,
                    Command = "core.load_save",
                    Context = s.SaveName
                })
                .ToArray();
            ns.SendToConnection(ctx.ConnectionId, "OnSaveListReceived", saves);
        }
        /// <summary>
        /// The save dialog opens only from the in-game menu, meaning main_menu opened over a game.
        /// From the root menu, or with no navigation record, the request is silently ignored.
        /// </summary>
        private void HandleShowSaveDialog(CommandContext ctx)
        {
            if (_context == null)
                return;

            if (ctx.Services.GetService(typeof(INavigationState)) is not INavigationState navState)
                return;

            if (!navState.GetSnapshots().TryGetValue(ctx.ConnectionId, out var snapshot))
                return;

            if (!string.Equals(snapshot.ViewId, "main_menu", StringComparison.OrdinalIgnoreCase) ||
                snapshot.Mode != NavMode.Overlay)
                return;

            // Push keeps the in-game menu under the dialog in the navigation history.
            _context.Navigation.NavigateTo(ctx.ConnectionId, "save_game_dialog", ViewType.Screen, null, NavMode.Push);
        }

        /// <summary>
        /// Sends the same list as the save browser without navigating. A missing service only logs
        /// a warning.
        /// </summary>
        private void HandleRefreshSaveList(CommandContext ctx)
        {
            if (_context == null) return;

            if (ctx.Services.GetService(typeof(ISaveGameManager)) is not ISaveGameManager saveManager)
            {
                _context.Logger.Warn("Driver", "RefreshSaveList requested but ISaveGameManager is unavailable.");
                return;
            }

            if (ctx.Services.GetService(typeof(INetworkService)) is not INetworkService ns)
            {
                _context.Logger.Warn("Driver", "RefreshSaveList requested but INetworkService is unavailable.");
                return;
            }
            var saves = saveManager.ListSaves()
                .Select(s => new
                {
                    s.SaveName,
                    s.Timestamp,
                    s.EngineVersion,
                    s.TickCount,
                    Mods = s.Mods?.Length ?? 0,
                    Command = "core.load_save",
                    Context = s.SaveName
                })
                .ToArray();
            ns.SendToConnection(ctx.ConnectionId, "OnSaveListReceived", saves);
        }
    }
}

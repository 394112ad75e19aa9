/*
 * Adds an admin console to the left rail and registers its commands. Every command first checks
 * the caller's persisted profile for the ServerAdmin flag; non-admins get nothing back. Settings,
 * kick, ban and role changes go to a static ServerConsoleController that OnEnable creates and
 * OnDisable clears, so they only work between those two calls. Commit to disk saves the
 * configuration manager's state. A static per-connection map records whether the console is shown:
 * opening sets it, and closing or leaving clears it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torlavan.Api;
using Torlavan.Api.Configuration;
using Torlavan.Api.Network;
using Torlavan.Api.Server;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.Multiplayer
{
    /// <summary>
    /// Server Console feature for self-hosted server administration.
    /// Requires the ServerAdmin role to access.
    /// </summary>
    [Feature("torlavan4x.core.server_console")]
    [FeatureDependency(typeof(CoreFeature))]
    public sealed class ServerConsoleFeature : IFeature, IGameLifecycle
    {
        /// <summary>
        /// Only tells the shell which players see the rail entry; the command handlers below still
        /// check the role themselves.
        /// </summary>
        private static readonly string[] RequiredRoles = new[] { "ServerAdmin" };
        /// <summary>
        /// Keyed by connection id. MarkClosed sets a key to false rather than removing it, so a
        /// closed key stays in the map.
        /// </summary>
        internal static readonly Dictionary<string, bool> OpenByConnection = new();

        private IFeatureContext? _context;

        /// <summary>
        /// Controller for server console operations.
        /// </summary>
        internal static ServerConsoleController? Controller { get; private set; }

        /// <inheritdoc/>
        public void OnEnable(IFeatureContext context)
        {
            _context = context;
            // The system gets the network service and logger from this context.
            context.RegisterSystem(new ServerConsoleSystem(context.Network, context.Logger));

            // Register shell entry for the server console
            context.Shell.Register(new ShellEntry(
                Id: "server_console",
                Surface: ShellSurface.LeftRail,
                Title: "Admin Console",
                Icon: Icon.Font("⚙️"),
                OpenCommandId: "server.console.open",
                RequiredRoles: RequiredRoles,
                SortOrder: 1500));

            // Register commands for server console
            context.CommandDispatcher.Register(
                "server.console.open",
                (ctx, _) => HandleOpenConsole(context, ctx));

            context.CommandDispatcher.Register(
                "server.console.close",
                (ctx, _) => HandleCloseConsole(context, ctx));


            // The handler lambdas below read the static Controller when a command runs, not when
            // it is registered, so they use whatever instance exists at that moment.
            Controller = new ServerConsoleController();

            context.CommandDispatcher.Register(
                "server.console.save_settings",
                (ctx, payload) =>
                {
                    // A caller without the ServerAdmin role is ignored silently: no log entry and
                    // no reply.
                    if (IsServerAdmin(ctx))
                    {
                        Controller.HandleSaveSettings(context, ctx, payload);
                    }
                });

            // Unlike the other mutating commands, the role check for commit happens inside
            // HandleCommitToDisk.
            context.CommandDispatcher.Register(
                "server.console.commit_to_disk",
                (ctx, payload) => HandleCommitToDisk(context, ctx, payload));

            context.CommandDispatcher.Register(
                "server.console.kick_player",
                    (ctx, payload) =>
                    {
                        if (IsServerAdmin(ctx))
                        {
                            Controller.HandleKickPlayer(context, ctx, payload);
                        }
                    });

            context.CommandDispatcher.Register(
                "server.console.ban_player",
                    (ctx, payload) =>
                    {
                        if (IsServerAdmin(ctx))
                        {
                            Controller.HandleBanPlayer(context, ctx, payload);
                        }
                    });

            context.CommandDispatcher.Register(
                "server.console.toggle_role",
                    (ctx, payload) =>
                    {
                        if (IsServerAdmin(ctx))
                        {
                            Controller.HandleToggleRole(context, ctx, payload);
                        }
                    });
        }

        /// <summary>
        /// False when the service provider has no IPlayerPersistence, when no profile exists, or
        /// when the lookup throws. Otherwise it tests only the ServerAdmin flag, so holding other
        /// roles as well does not matter.
        /// </summary>
        private static bool IsServerAdmin(CommandContext ctx)
        {
            var persistence = ctx.Services.GetService(typeof(IPlayerPersistence)) as IPlayerPersistence;
            return persistence is not null
                && TryGetPlayerRoles(persistence, ctx.PlayerId, out PlayerRole roles)
                && roles.HasFlag(PlayerRole.ServerAdmin);
        }

        private void HandleCommitToDisk(IFeatureContext featureContext, CommandContext ctx, object? payload)
        {
            if (!IsServerAdmin(ctx))
            {
                return;
            }

            // The settings are only logged here. What gets saved is the configuration manager's
            // contents, which HandleSaveSettings already updated key by key.
            var currentSettings = Controller!.GetCurrentSettings();
            featureContext.Logger.Info("ServerConsole", $"Committing settings to disk: {currentSettings}");

            // Saves the server configuration, which the settings were written into, as
            // core.save_config does.
            var config = featureContext.Config as IConfigManager;
            // Success starts true only if Config implements IConfigManager. Otherwise nothing is
            // saved and the reply says false.
            var saved = config is not null;
            try
            {
                config?.Save();
            }
            catch (Exception ex)
            {
                featureContext.Logger.Error("ServerConsole", $"Failed to commit settings: {ex.Message}");
                // A throwing Save is logged with its message and reported as failure instead of
                // propagating to the dispatcher.
                saved = false;
            }

            var response = new Dictionary<string, object>
            {
                ["success"] = saved
            };

            // Sent to the requesting player's id; the handler has no other recipients.
            featureContext.Network.SendToPlayer(ctx.PlayerId, "server.committed", response);
        }

        /// <inheritdoc/>
        public void OnDisable()
        {
            // After this, Controller?.ShowConsole in the open paths does nothing, but those paths
            // still mark the connection as open.
            Controller = null;
            _context = null;
        }

        internal static void MarkClosed(string connectionId)
        {
            // Uses indexer assignment, so an id that was never opened is added as closed without
            // error.
            OpenByConnection[connectionId] = false;
        }

        /// <summary>
        /// Same gate as HandleOpenConsole but without logging. The result of TryGetPlayerRoles is
        /// ignored, because on failure roles keeps its default value and the same flag test
        /// decides.
        /// </summary>
        internal static void OpenServerConsole(IFeatureContext featureContext, CommandContext ctx)
        {
            var persistence = ctx.Services.GetService(typeof(IPlayerPersistence)) as IPlayerPersistence;
            if (persistence is null)
            {
                return;
            }

            PlayerRole roles;
            TryGetPlayerRoles(persistence, ctx.PlayerId, out roles);
            if (!roles.HasFlag(PlayerRole.ServerAdmin))
            {
                return;
            }

            // Ensure the navigation for this connection is cleared so the admin
            // always begins at the top-level server console view.
            StaticScreenNavigator.ClearState(ctx.ConnectionId);

            Controller?.ShowConsole(featureContext, ctx);
            // Set after ShowConsole, and also set when the template asset is missing and
            // ShowConsole returned early.
            OpenByConnection[ctx.ConnectionId] = true;
        }

        /// <inheritdoc/>
        public Task OnServerStart(IServerContext context) => Task.CompletedTask;

        /// <inheritdoc/>
        public Task OnPlayerJoin(IPlayerSession session)
        {
            _ = _context;
            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        public Task OnPlayerLeave(IPlayerSession session)
        {
            // Marks the session id as closed, whereas the open and close commands key the map by
            // connection id.
            MarkClosed(session.SessionId);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Each of the three rejections (no persistence, no profile or failed lookup, missing
        /// ServerAdmin) logs its own warning and sends nothing to the client.
        /// </summary>
        private void HandleOpenConsole(IFeatureContext featureContext, CommandContext ctx)
        {
            var persistence = ctx.Services.GetService(typeof(IPlayerPersistence)) as IPlayerPersistence;
            if (persistence is null)
            {
                featureContext.Logger.Warn("ServerConsole", $"Failed to retrieve persistence service for player {ctx.PlayerId} during open console request");
                return;
            }

            PlayerRole roles;
            if (!TryGetPlayerRoles(persistence, ctx.PlayerId, out roles))
            {
                featureContext.Logger.Warn("ServerConsole", $"Failed to retrieve roles for player {ctx.PlayerId} during open console request");
                return;
            }

            if (!roles.HasFlag(PlayerRole.ServerAdmin))
            {
                featureContext.Logger.Warn("ServerConsole", $"Player {ctx.PlayerId} attempted to open Server Console without ServerAdmin role");
                return;
            }

            // Clear any previous navigation so the admin doesn't reopen
            // inside a prior screen; always start at the server console root.
            StaticScreenNavigator.ClearState(ctx.ConnectionId);

            featureContext.Logger.Info("ServerConsole", $"Opening Server Console for admin: {ctx.PlayerId}");

            // Opened as a Push onto the navigation state that was just cleared, so it becomes the
            // only screen on the stack.
            Controller?.ShowConsole(featureContext, ctx);
            OpenByConnection[ctx.ConnectionId] = true;
        }

        private void HandleCloseConsole(IFeatureContext featureContext, CommandContext ctx)
        {
            var persistence = ctx.Services.GetService(typeof(IPlayerPersistence)) as IPlayerPersistence;
            if (persistence is null)
            {
                return;
            }

            PlayerRole roles;
            if (!TryGetPlayerRoles(persistence, ctx.PlayerId, out roles))
            {
                return;
            }

            if (!roles.HasFlag(PlayerRole.ServerAdmin))
            {
                return;
            }

            featureContext.Logger.Info("ServerConsole", $"Closing Server Console for admin: {ctx.PlayerId}");

            // Back to the world view while a game runs, otherwise to the main menu, as Settings does.
            StaticScreenNavigator.ReturnToConnectionRoot(featureContext, ctx);

            // Marked closed only after navigation returns, and only for admins; a non-admin's
            // close command leaves the map unchanged.
            MarkClosed(ctx.ConnectionId);
            return;
        }

        /// <summary>
        /// Gives null for missing persistence, a missing profile or any exception, so the caller
        /// cannot tell these cases apart. A found profile gives its Roles value.
        /// </summary>
        private static PlayerRole? TryGetPlayerRoles(
            IPlayerPersistence? persistence,
            string playerId)
        {
            if (persistence is null)
            {
                return null;
            }

            try
            {
                // Blocks the calling thread on the asynchronous profile lookup.
                // GetAwaiter().GetResult() rethrows the task's exception unwrapped, and the catch
                // below swallows it.
                var profile = persistence.GetProfile<PlayerProfile>(playerId).GetAwaiter().GetResult();

                return profile?.Roles;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The out form that the gates use. It returns true only when a profile was loaded. On a
        /// missing profile or an exception it returns false and roles stays at its default.
        /// </summary>
        private static bool TryGetPlayerRoles(
            IPlayerPersistence persistence,
            string playerId,
            out PlayerRole roles)
        {
            roles = default;
            try
            {
                var profile = persistence.GetProfile<PlayerProfile>(playerId).GetAwaiter().GetResult();

                if (profile is null)
                {
                    return false;
                }

                // Roles is copied only after the null check, so the out value is never read from a
                // missing profile.
                roles = profile.Roles;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}

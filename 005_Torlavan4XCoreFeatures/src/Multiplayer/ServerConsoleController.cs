using System;
using System.Collections.Concurrent;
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
using Torlavan4X.Core.Features.PlayerManagement;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.Multiplayer
{
    /// <summary>
    /// Controller for handling Server Console operations.
    /// Keeps the current server settings and sends responses to the requesting player. Settings go
    /// to the server configuration as <see cref="ServerAdministrationFeature"/> writes it; kick, ban
    /// and roles run the commands of <see cref="PlayerManagementFeature"/>.
    /// </summary>
    public sealed class ServerConsoleController
    {
        private static readonly PlayerManagementFeature PlayerManagement = new();

        /// <summary>The roles a player's row offers to grant and revoke.</summary>
        private static readonly (string Name, PlayerRole Role)[] ToggledRoles = [("ServerAdmin", PlayerRole.ServerAdmin), ("SpaceMaster", PlayerRole.SpaceMaster)];

        public IPlayerPersistence Persistence { get; set; } = default!;

        // Current server settings - updated from client messages
        private ServerSettings _currentSettings = new ServerSettings();

        /// <summary>
        /// Gets the current server settings.
        /// </summary>
        /// <returns>The current server settings.</returns>
        public ServerSettings GetCurrentSettings()
        {
            return _currentSettings;
        }

        /// <summary>
        /// Updates the cached server settings from external source if needed.
        /// </summary>
        /// <param name="settings">The settings to update.</param>
        public void UpdateSettings(ServerSettings settings)
        {
            _currentSettings = settings;
        }

        /// <summary>
        /// Shows the console on the connection: the settings as the server configuration holds
        /// them and the online players, whose rows offer kick, ban and role changes.
        /// </summary>
        public void ShowConsole(IFeatureContext featureContext, CommandContext ctx, NavMode mode = NavMode.Push)
        {
            var template = featureContext.Assets.Get<WidgetDefinition>("server_console");
            if (template is null)
            {
                featureContext.Logger.Warn("ServerConsole", "Missing UI asset: server_console");
                return;
            }

            var config = featureContext.Config;
            UpdateSettings(new ServerSettings
            {
                ServerName = config.Get<string>("Server", "ServerName") ?? _currentSettings.ServerName,
                ServerPassword = config.Get<string>("Server", "ServerPassword") ?? string.Empty,
                MaxPlayers = config.Get<int?>("Server", "MaxPlayers") ?? _currentSettings.MaxPlayers,
                AllowSpectators = config.Get<bool?>("Server", "AllowSpectators") ?? _currentSettings.AllowSpectators,
                ShadowSpectators = _currentSettings.ShadowSpectators
            });

            var root = WidgetUtils.CloneWidget(template);
            if (WidgetUtils.FindById(root, "txt_server_name") is InputDefinition name) name.Value = _currentSettings.ServerName;
            if (WidgetUtils.FindById(root, "slider_max_players") is SliderDefinition slider) slider.Value = _currentSettings.MaxPlayers;
            if (WidgetUtils.FindById(root, "chk_allow_spectators") is CheckboxDefinition allow) allow.IsChecked = _currentSettings.AllowSpectators;
            if (WidgetUtils.FindById(root, "chk_shadow_spectators") is CheckboxDefinition shadow) shadow.IsChecked = _currentSettings.ShadowSpectators;
            if (WidgetUtils.FindById(root, "grid_server_players") is DataGridDefinition grid) grid.Rows = BuildPlayerRows(featureContext, ctx);

            featureContext.Navigation.NavigateTo(ctx.ConnectionId, "server_console", ViewType.Screen, root, mode);
        }

        /// <summary>One row per player online on the game hub: id, name, roles and the row's actions.</summary>
        private static List<Dictionary<string, object?>> BuildPlayerRows(IFeatureContext featureContext, CommandContext ctx)
        {
            var network = featureContext.Network;
            var persistence = ctx.Services.GetService(typeof(IPlayerPersistence)) as IPlayerPersistence;
            var rows = new List<Dictionary<string, object?>>();
            var playerIds = network.GetAllConnections().Select(network.GetPlayerId).OfType<string>()
                .Distinct(StringComparer.Ordinal).Where(id => network.GetConnections(id).Length > 0).OrderBy(id => id, StringComparer.Ordinal);
            foreach (var playerId in playerIds)
            {
                var profile = persistence?.GetProfile<PlayerProfile>(playerId).GetAwaiter().GetResult();
                var roles = profile?.Roles ?? PlayerRole.None;
                var row = new Dictionary<string, object?>
                {
                    ["id"] = playerId,
                    ["name"] = string.IsNullOrWhiteSpace(profile?.DisplayName) ? playerId : profile!.DisplayName,
                    ["roles"] = roles.Names()
                };
                var actions = new List<MenuItemDefinition>
                {
                    new() { Text = "Kick", Command = "server.console.kick_player", CommandPayload = new { playerId } },
                    new() { Text = "Ban", Command = "server.console.ban_player", CommandPayload = new { playerId } }
                };
                foreach (var (role, flag) in ToggledRoles)
                {
                    var held = roles.HasRole(flag);
                    actions.Add(new() { Text = (held ? "Revoke " : "Grant ") + role, Command = "server.console.toggle_role", CommandPayload = new { playerId, role, enabled = !held } });
                }
                DataGridRowHelper.AddContextMenuItems(row, actions);
                rows.Add(row);
            }

            return rows;
        }

        /// <summary>Runs a <see cref="PlayerManagementFeature"/> command as the admin; true unless it answered with an error.</summary>
        private static bool RunPlayerCommand(IFeatureContext featureContext, CommandContext ctx, Func<ConsoleCommandContext, IReadOnlyList<string>, string> command, params string[] args)
        {
            var result = command(ConsoleCommandContext.FromUiCommand(ctx), args);
            featureContext.Logger.Info("ServerConsole", result);
            return !result.StartsWith("Error", StringComparison.Ordinal);
        }

        /// <summary>
        /// Handles save settings request from client.
        /// </summary>
        /// <param name="featureContext">Feature context.</param>
        /// <param name="ctx">Command context.</param>
        /// <param name="payload">Message payload.</param>
        public void HandleSaveSettings(IFeatureContext featureContext, CommandContext ctx, object payload)
        {
            // Anything other than a JSON object is dropped silently, with no reply, so a client
            // sending a bare value or array gets no confirmation.
            if (payload is not JsonElement element || element.ValueKind != JsonValueKind.Object)
                return;

            // Each null field means "not present in this message"; only non-null fields overwrite
            // the stored settings, so one message may carry a single field.
            string? serverName = null;
            string? serverPassword = null;
            int? maxPlayers = null;
            bool? allowSpectators = null;
            bool? shadowSpectators = null;

            // Parse text property updates
            if (element.TryGetProperty("senderId", out var senderIdElement) && senderIdElement.ValueKind == JsonValueKind.String)
            {
                // A message updates either the name or the password, never both, because one
                // senderId selects which of the two the "value" property feeds.
                var senderId = senderIdElement.GetString();
                
                // Handle text property updates
                if (string.Equals(senderId, "txt_server_name", StringComparison.OrdinalIgnoreCase))
                {
                    if (element.TryGetProperty("value", out var valueElement))
                    {
                        // A JSON null value becomes an empty string rather than staying null, so
                        // it clears the field instead of being treated as absent.
                        serverName = valueElement.GetString() ?? string.Empty;
                    }
                }
                else if (string.Equals(senderId, "txt_server_password", StringComparison.OrdinalIgnoreCase))
                {
                    if (element.TryGetProperty("value", out var valueElement))
                    {
                        serverPassword = valueElement.GetString() ?? string.Empty;
                    }
                }
            }

            // Parse max players update from slider
            if (element.TryGetProperty("slider_max_players", out var maxPlayersElement) &&
                maxPlayersElement.ValueKind == JsonValueKind.Number)
            {
                // GetInt32 throws when the number has a fraction or falls outside the Int32 range,
                // so a value such as 12.5 aborts the whole save.
                maxPlayers = maxPlayersElement.GetInt32();
            }
            // A widget's own change names it as the sender: the slider with its value, a checkbox
            // with isChecked.
            var sender = UiPayloadParser.TryGetStringProperty(element, "senderId", required: true);
            if (string.Equals(sender, "slider_max_players", StringComparison.OrdinalIgnoreCase) &&
                element.TryGetProperty("value", out var sliderValue) && sliderValue.ValueKind == JsonValueKind.Number)
            {
                maxPlayers = (int)sliderValue.GetDouble();
            }
            else if (string.Equals(sender, "chk_allow_spectators", StringComparison.OrdinalIgnoreCase))
            {
                allowSpectators = UiPayloadParser.TryParseCheckboxIsChecked(element);
            }
            else if (string.Equals(sender, "chk_shadow_spectators", StringComparison.OrdinalIgnoreCase))
            {
                shadowSpectators = UiPayloadParser.TryParseCheckboxIsChecked(element);
            }

            // Parse allow spectators toggle (checkbox - bool directly or object with isChecked)
            if (element.TryGetProperty("chk_allow_spectators", out var allowSpectatorsElement))
            {
                // The checkbox value arrives either as a bare boolean or as an object with
                // isChecked; any other kind leaves the field unchanged.
                if (allowSpectatorsElement.ValueKind == JsonValueKind.True || allowSpectatorsElement.ValueKind == JsonValueKind.False)
                {
                    allowSpectators = allowSpectatorsElement.GetBoolean();
                }
                else if (allowSpectatorsElement.ValueKind == JsonValueKind.Object)
                {
                    // Handle object format with isChecked property
                    if (allowSpectatorsElement.TryGetProperty("isChecked", out var isCheckedElement))
                    {
                        // GetBoolean throws if isChecked is not true or false, which aborts the
                        // save.
                        allowSpectators = isCheckedElement.GetBoolean();
                    }
                }
            }

            // Parse shadow spectators toggle (checkbox - bool directly or object with isChecked)
            if (element.TryGetProperty("chk_shadow_spectators", out var shadowSpectatorsElement))
            {
                // Same two accepted shapes as the allow-spectators checkbox.
                if (shadowSpectatorsElement.ValueKind == JsonValueKind.True || shadowSpectatorsElement.ValueKind == JsonValueKind.False)
                {
                    shadowSpectators = shadowSpectatorsElement.GetBoolean();
                }
                else if (shadowSpectatorsElement.ValueKind == JsonValueKind.Object)
                {
                    // Handle object format with isChecked property
                    if (shadowSpectatorsElement.TryGetProperty("isChecked", out var isCheckedElement))
                    {
                        shadowSpectators = isCheckedElement.GetBoolean();
                    }
                }
            }

            // Only update if something changed
            if (serverName != null || serverPassword != null || maxPlayers.HasValue || allowSpectators.HasValue || shadowSpectators.HasValue)
            {
                // Keep existing values for fields not being updated
                if (serverName == null)
                {
                    // Unset fields fall back to the stored values, so a message carrying only the
                    // slider keeps the name, password and both toggles.
                    serverName = _currentSettings.ServerName;
                }
                if (serverPassword == null)
                {
                    serverPassword = _currentSettings.ServerPassword;
                }
                if (!maxPlayers.HasValue)
                {
                    maxPlayers = _currentSettings.MaxPlayers;
                }
                if (!allowSpectators.HasValue)
                {
                    allowSpectators = _currentSettings.AllowSpectators;
                }
                if (!shadowSpectators.HasValue)
                {
                    shadowSpectators = _currentSettings.ShadowSpectators;
                }

                // A fresh record replaces the stored one rather than mutating it, so any caller
                // still holding the previous instance from GetCurrentSettings keeps seeing the old
                // values.
                _currentSettings = new ServerSettings
                {
                    ServerName = serverName!,
                    ServerPassword = serverPassword!,
                    MaxPlayers = maxPlayers.Value,
                    AllowSpectators = allowSpectators.Value,
                    ShadowSpectators = shadowSpectators.Value
                };

                // Into the server configuration, as core.update_server_config writes it; Commit
                // to Disk saves it to config.json. Shadow spectators have no setting there.
                var config = featureContext.Config as IConfigManager;
                config?.Set("Server", "ServerName", _currentSettings.ServerName);
                config?.Set("Server", "ServerPassword", _currentSettings.ServerPassword);
                config?.Set("Server", "MaxPlayers", _currentSettings.MaxPlayers);
                config?.Set("Server", "AllowSpectators", _currentSettings.AllowSpectators);

                // Log the save
                featureContext.Logger.Info("ServerConsole", $"Settings updated: {_currentSettings}");

                // Send confirmation back to client
                SendSaveSettingsResponse(featureContext, ctx, _currentSettings);
            }
        }

        /// <summary>
        /// Handles kicking a player.
        /// </summary>
        /// <param name="featureContext">Feature context.</param>
        /// <param name="ctx">Command context.</param>
        /// <param name="payload">Message payload.</param>
        public void HandleKickPlayer(IFeatureContext featureContext, CommandContext ctx, object payload)
        {
            // A non-object payload returns before any logging or reply.
            if (payload is not JsonElement element || element.ValueKind != JsonValueKind.Object)
                return;

            string? playerId = null;

            if (element.TryGetProperty("playerId", out var playerIdElement) && playerIdElement.ValueKind == JsonValueKind.String)
            {
                playerId = playerIdElement.GetString();
            }

            // A missing, non-string, null or empty playerId is logged as a warning and gets no
            // reply to the sender.
            if (string.IsNullOrEmpty(playerId))
            {
                featureContext.Logger.Warn("ServerConsole", "Kick player attempted without player ID");
                return;
            }

            // Kicks as core.kick_player does; the reply reports whether the player was online.
            featureContext.Logger.Info("ServerConsole", $"Kicking player: {playerId}");
            var kicked = RunPlayerCommand(featureContext, ctx, PlayerManagement.KickPlayer, playerId);

            // Send kick confirmation
            SendKickResponse(featureContext, ctx, playerId, kicked);
        }

        /// <summary>
        /// Handles banning a player.
        /// </summary>
        /// <param name="featureContext">Feature context.</param>
        /// <param name="ctx">Command context.</param>
        /// <param name="payload">Message payload.</param>
        public void HandleBanPlayer(IFeatureContext featureContext, CommandContext ctx, object payload)
        {
            // Same payload rules as the kick handler.
            if (payload is not JsonElement element || element.ValueKind != JsonValueKind.Object)
                return;

            string? playerId = null;

            if (element.TryGetProperty("playerId", out var playerIdElement) && playerIdElement.ValueKind == JsonValueKind.String)
            {
                playerId = playerIdElement.GetString();
            }

            // A missing, non-string, null or empty playerId is logged as a warning and gets no
            // reply to the sender.
            if (string.IsNullOrEmpty(playerId))
            {
                featureContext.Logger.Warn("ServerConsole", "Ban player attempted without player ID");
                return;
            }

            featureContext.Logger.Info("ServerConsole", $"Banning player: {playerId}");
            var banned = RunPlayerCommand(featureContext, ctx, PlayerManagement.BanPlayer, playerId);

            // Send ban confirmation
            SendBanResponse(featureContext, ctx, playerId, banned);
        }

        /// <summary>
        /// Handles toggling player role.
        /// </summary>
        /// <param name="featureContext">Feature context.</param>
        /// <param name="ctx">Command context.</param>
        /// <param name="payload">Message payload.</param>
        public void HandleToggleRole(IFeatureContext featureContext, CommandContext ctx, object payload)
        {
            // Same payload rules as the kick handler.
            if (payload is not JsonElement element || element.ValueKind != JsonValueKind.Object)
                return;

            string? playerId = null;
            string? role = null;
            bool? enabled = null;

            if (element.TryGetProperty("playerId", out var playerIdElement) && playerIdElement.ValueKind == JsonValueKind.String)
            {
                playerId = playerIdElement.GetString();
            }

            if (element.TryGetProperty("role", out var roleElement) && roleElement.ValueKind == JsonValueKind.String)
            {
                role = roleElement.GetString();
            }

            // Accepts a bare boolean or an object with isChecked, like the settings checkboxes.
            if (element.TryGetProperty("enabled", out var enabledElement))
            {
                if (enabledElement.ValueKind == JsonValueKind.True || enabledElement.ValueKind == JsonValueKind.False)
                {
                    enabled = enabledElement.GetBoolean();
                }
                else if (enabledElement.ValueKind == JsonValueKind.Object)
                {
                    // Handle object format with isChecked property
                    if (enabledElement.TryGetProperty("isChecked", out var isCheckedElement))
                    {
                        enabled = isCheckedElement.GetBoolean();
                    }
                }
            }

            // All three fields are required; the reply is sent only when each one is present and
            // non-empty.
            if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(role) || enabled == null)
            {
                featureContext.Logger.Warn("ServerConsole", "Toggle role attempted with incomplete data");
                return;
            }

            featureContext.Logger.Info("ServerConsole", $"Toggling role {role} for player {playerId} to {enabled}");
            // As core.assign_role does; a refused change (unknown player or role, the last role)
            // is not confirmed.
            if (!RunPlayerCommand(featureContext, ctx, PlayerManagement.AssignRole, playerId, role, enabled.Value ? "add" : "remove"))
                return;

            // Send role update confirmation
            SendRoleUpdateResponse(featureContext, ctx, playerId, role, enabled.Value);
            ShowConsole(featureContext, ctx, NavMode.Replace);
        }

        // ------------- Response Helpers -------------

        /// <summary>
        /// Sends a save settings response to the sender.
        /// </summary>
        private static void SendSaveSettingsResponse(IFeatureContext featureContext, CommandContext ctx, ServerSettings settings)
        {
            // The password is never included in the reply, only the public fields.
            var response = new Dictionary<string, object>
            {
                ["success"] = true,
                ["serverName"] = settings.ServerName,
                ["maxPlayers"] = settings.MaxPlayers,
                ["allowSpectators"] = settings.AllowSpectators,
                ["shadowSpectators"] = settings.ShadowSpectators
            };

            // The reply goes to the requesting player only, not to every connected player.
            featureContext.Network.SendToPlayer(ctx.PlayerId, "server.settings_saved", response);
        }

        /// <summary>
        /// Sends a commit response to the sender.
        /// </summary>
        private static void SendCommitResponse(IFeatureContext featureContext, CommandContext ctx, bool success)
        {
            var response = new Dictionary<string, object>
            {
                ["success"] = success
            };

            featureContext.Network.SendToPlayer(ctx.PlayerId, "server.committed", response);
        }

        /// <summary>
        /// Sends a kick response to the sender.
        /// </summary>
        private static void SendKickResponse(IFeatureContext featureContext, CommandContext ctx, string playerId, bool success)
        {
            var response = new Dictionary<string, object>
            {
                ["success"] = success,
                ["playerId"] = playerId
            };

            featureContext.Network.SendToPlayer(ctx.PlayerId, "player.kicked", response);
        }

        /// <summary>
        /// Sends a ban response to the sender.
        /// </summary>
        private static void SendBanResponse(IFeatureContext featureContext, CommandContext ctx, string playerId, bool success)
        {
            var response = new Dictionary<string, object>
            {
                ["success"] = success,
                ["playerId"] = playerId
            };

            featureContext.Network.SendToPlayer(ctx.PlayerId, "player.banned", response);
        }

        /// <summary>
        /// Sends a role update response to the sender.
        /// </summary>
        private static void SendRoleUpdateResponse(IFeatureContext featureContext, CommandContext ctx, string playerId, string role, bool enabled)
        {
            var response = new Dictionary<string, object>
            {
                ["success"] = true,
                ["playerId"] = playerId,
                ["role"] = role,
                ["enabled"] = enabled
            };

            featureContext.Network.SendToPlayer(ctx.PlayerId, "player.role_updated", response);
        }

        // ------------- Settings Types -------------

        /// <summary>
        /// Server configuration settings.
        /// </summary>
        public record ServerSettings
        {
            /// <summary>
            /// Server name.
            /// </summary>
            public string ServerName { get; init; } = string.Empty;

            /// <summary>
            /// Server password.
            /// </summary>
            public string ServerPassword { get; init; } = string.Empty;
            
            /// <summary>
            /// Maximum players allowed.
            /// </summary>
            public int MaxPlayers { get; init; } = 10;

            /// <summary>
            /// Whether to allow spectators to join.
            /// </summary>
            public bool AllowSpectators { get; init; } = true;

            /// <summary>
            /// Whether shadow spectators are enabled.
            /// </summary>
            public bool ShadowSpectators { get; init; }

            /// <summary>
            /// Prints the settings with the password masked.
            /// </summary>
            protected virtual bool PrintMembers(System.Text.StringBuilder builder)
            {
                // Replaces the generated record printer so ToString, used in the log lines, shows
                // "***" instead of the password; an empty password prints as nothing.
                builder.Append("ServerName = ").Append(ServerName);
                builder.Append(", ServerPassword = ").Append(string.IsNullOrEmpty(ServerPassword) ? string.Empty : "***");
                builder.Append(", MaxPlayers = ").Append(MaxPlayers);
                builder.Append(", AllowSpectators = ").Append(AllowSpectators);
                builder.Append(", ShadowSpectators = ").Append(ShadowSpectators);
                return true;
            }
        }
    }
}

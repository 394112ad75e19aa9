/*
 * Admin-only mod commands for changing the "Server" configuration section at runtime and for
 * saving the configuration. HandleUpdateServerConfig normalises the payload's keys, loads the
 * current section, writes each recognised setting through the config manager and reads it back to
 * confirm it, then broadcasts the reloaded values to all players. HandleSaveConfig logs the
 * current values and calls Save, replying only to the caller. Both commands share the context
 * stored by OnEnable and do nothing once OnDisable has cleared it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Configuration;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;

namespace Torlavan4X.Core.Features.Multiplayer
{
    /// <summary>
    /// Feature implementation for server administration
    /// Allows runtime adjustment of server settings via mod commands
    /// </summary>
    [Feature("torlavan4x.core.server_administration")]
    [FeatureDependency(typeof(CoreFeature))]
    public sealed class ServerAdministrationFeature : IFeature
    {
        /// <summary>
        /// Set by OnEnable and cleared by OnDisable; every handler checks it and returns early when
        /// it is null.
        /// </summary>
        private IFeatureContext? _context;

        public void OnEnable(IFeatureContext context)
        {
            _context = context;
        }

        public void OnDisable()
        {
            // After this the command handlers return early instead of touching config or network.
            _context = null;
        }

        /// <summary>
        /// Runs extraction, load, apply and broadcast in that order, all inside one try block.
        /// </summary>
        [ModCommand("core.update_server_config", PlayerRole.Admin)]
        public void HandleUpdateServerConfig(Torlavan.Api.UI.CommandContext ctx, object payload)
        {
            // A null payload is ignored without logging or replying.
            if (_context == null || payload == null)
                return;

            // The context exposes config through a wider type, and only an IConfigManager can Set
            // values.
            var cfg = _context.Config as IConfigManager;
            if (cfg == null)
            {
                _context.Logger.Error("ServerAdministration", "ConfigManager not available");
                return;
            }

            try
            {
                // Extraction runs before anything is written, so a throw here (such as a
                // fractional JSON number) reaches the catch with no setting changed.
                var configUpdates = ExtractConfigUpdates(payload);
                
                var serverConfig = LoadServerConfig(cfg);
                if (serverConfig == null)
                {
                    _context.Logger.Error("ServerAdministration", "Server config section not found");
                    return;
                }

                // The loaded ServerConfig is a local snapshot used for the mode comparison; the
                // config manager holds the values that count.
                ApplyConfigUpdates(cfg, configUpdates, serverConfig);

                _context.Logger.Info("ServerAdministration", $"Server configuration updated by {ctx.PlayerId}");
                // Broadcasts after every successful pass, even when no key matched a setting.
                BroadcastConfigChange(ctx.PlayerId);
            }
            catch (Exception ex)
            {
                _context.Logger.Error("ServerAdministration", $"Failed to update server config: {ex.Message}");
            }
        }

        /// <summary>
        /// Accepts either a JsonElement object or a string-keyed dictionary; any other payload
        /// yields an empty map, so nothing is applied.
        /// </summary>
        private Dictionary<string, object> ExtractConfigUpdates(object payload)
        {
            // With this comparer, duplicate keys differing only in case collapse to one entry: the
            // last value wins, but the first key's casing is kept.
            var configUpdates = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            if (payload is JsonElement jsonElement)
            {
                if (jsonElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (var property in jsonElement.EnumerateObject())
                    {
                        var pascalKey = ToPascalCase(property.Name);
                        // Numbers are read as Int32, so 3.5 or 5000000000 throws; null, array and
                        // object values stay JsonElement and match no case in ApplyConfigUpdates.
                        configUpdates[pascalKey] = property.Value.ValueKind switch
                        {
                            JsonValueKind.String => property.Value.GetString(),
                            JsonValueKind.Number => property.Value.GetInt32(),
                            JsonValueKind.True => true,
                            JsonValueKind.False => false,
                            _ => property.Value
                        };
                    }
                }
            }
            else if (payload is IDictionary<string, object> dict)
            {
                // Dictionary values are kept as given, so a MaxPlayers of 10L or 10.0 fails the
                // int pattern and is skipped.
                foreach (var kvp in dict)
                {
                    var pascalKey = ToPascalCase(kvp.Key);
                    configUpdates[pascalKey] = kvp.Value;
                }
            }

            return configUpdates;
        }

        /// <summary>
        /// Only the first letter is uppercased, so "maxPlayers" becomes "MaxPlayers" but
        /// "servername" becomes "Servername", which matches no case label.
        /// </summary>
        private string ToPascalCase(string camelCase)
        {
            if (string.IsNullOrEmpty(camelCase))
                return camelCase;

            // Any casing of "gamemode" is renamed to the "Mode" key used in the config section.
            if (camelCase.ToLower() == "gamemode")
                return "Mode";

            return char.ToUpper(camelCase[0]) + camelCase.Substring(1);
        }

        /// <summary>
        /// Each recognised key is checked for type and range, copied into the snapshot, written
        /// with Set, then read back with Get; a mismatch is logged but nothing is reverted.
        /// </summary>
        private void ApplyConfigUpdates(IConfigManager configManager, Dictionary<string, object> updates, ServerConfig serverConfig)
        {
            foreach (var kvp in updates)
            {
                var key = kvp.Key;

                // The match is case-sensitive and unknown keys fall through silently.
                switch (key)
                {
                    case "ServerName":
                        if (kvp.Value is string newName)
                        {
                            _context?.Logger.Info("ServerAdministration", $"Updating ServerName to: {newName}");
                            serverConfig.ServerName = newName;
                            configManager.Set("Server", "ServerName", newName);
                            
                            var verifyName = configManager.Get<string>("Server", "ServerName");
                            if (verifyName != newName)
                                _context?.Logger.Error("ServerAdministration", $"Failed to verify ServerName update. Expected: {newName}, Got: {verifyName}");
                            else
                                _context?.Logger.Info("ServerAdministration", $"Verified ServerName: {verifyName}");
                        }
                        break;

                    case "MaxPlayers":
                        // The range is inclusive: 1 and 100 are accepted, while 0 or 101 is
                        // skipped with no log entry.
                        if (kvp.Value is int newMax && newMax >= 1 && newMax <= 100)
                        {
                            _context?.Logger.Info("ServerAdministration", $"Updating MaxPlayers to: {newMax}");
                            serverConfig.MaxPlayers = newMax;
                            configManager.Set("Server", "MaxPlayers", newMax);
                            
                            var verifyMaxPlayers = configManager.Get<int>("Server", "MaxPlayers");
                            if (verifyMaxPlayers != newMax)
                                _context?.Logger.Error("ServerAdministration", $"Failed to verify MaxPlayers update. Expected: {newMax}, Got: {verifyMaxPlayers}");
                            else
                                _context?.Logger.Info("ServerAdministration", $"Verified MaxPlayers: {verifyMaxPlayers}");
                        }
                        break;

                    case "AllowSpectators":
                        // Only a JSON true/false or a boxed bool passes; the string "true" is
                        // skipped.
                        if (kvp.Value is bool newSpectators)
                        {
                            _context?.Logger.Info("ServerAdministration", $"Updating AllowSpectators to: {newSpectators}");
                            serverConfig.AllowSpectators = newSpectators;
                            configManager.Set("Server", "AllowSpectators", newSpectators);
                            
                            var verifySpectators = configManager.Get<bool>("Server", "AllowSpectators");
                            if (verifySpectators != newSpectators)
                                _context?.Logger.Error("ServerAdministration", $"Failed to verify AllowSpectators update. Expected: {newSpectators}, Got: {verifySpectators}");
                            else
                                _context?.Logger.Info("ServerAdministration", $"Verified AllowSpectators: {verifySpectators}");
                        }
                        break;

                    case "Mode":
                        // Enum.TryParse here is case-sensitive and also accepts numeric strings,
                        // so "2" parses if it fits GameMode's underlying type.
                        if (kvp.Value is string newModeStr &&
                            Enum.TryParse<GameMode>(newModeStr, out var newMode))
                        {
                            _context?.Logger.Info("ServerAdministration", $"Updating Mode to: {newMode}");
                            // Called before the snapshot is updated so it still sees the old mode;
                            // its broadcast goes out before the new mode is written to config.
                            HandleModeTransition(serverConfig.Mode, newMode);
                            serverConfig.Mode = newMode;
                            // The raw input string is stored, not newMode.ToString(), which keeps
                            // the read-back comparison on the same text.
                            configManager.Set("Server", "Mode", newModeStr);
                            
                            var verifyMode = configManager.Get<string>("Server", "Mode");
                            if (verifyMode != newModeStr)
                                _context?.Logger.Error("ServerAdministration", $"Failed to verify Mode update. Expected: {newModeStr}, Got: {verifyMode}");
                            else
                                _context?.Logger.Info("ServerAdministration", $"Verified Mode: {verifyMode}");
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Sends nothing when the mode is unchanged, so repeating the current mode produces no
        /// mode_changed event.
        /// </summary>
        private void HandleModeTransition(GameMode oldMode, GameMode newMode)
        {
            if (oldMode != newMode)
            {
                _context?.Logger.Info("ServerAdministration", $"Mode transition: {oldMode} -> {newMode}");

                var data = new Dictionary<string, object>
                {
                    ["oldMode"] = oldMode.ToString(),
                    ["newMode"] = newMode.ToString(),
                    ["resetRequired"] = true
                };
                // The event is sent to all players and includes a resetRequired flag that this
                // code always sets to true.
                _context?.Network.BroadcastEvent("server.mode_changed", data);
            }
        }

        /// <summary>
        /// Saving is separate from updating; update commands call only Set, and Save is called only
        /// here.
        /// </summary>
        [ModCommand("core.save_config", PlayerRole.Admin)]
        public void HandleSaveConfig(Torlavan.Api.UI.CommandContext ctx, object payload)
        {
            if (_context == null)
                return;

            var cfg = _context.Config as IConfigManager;
            if (cfg == null)
            {
                _context.Logger.Error("ServerAdministration", "ConfigManager not available");
                return;
            }

            try
            {
                // The load only feeds a log line; a null result is logged as an error but the save
                // still runs.
                var serverConfig = LoadServerConfig(cfg);
                if (serverConfig != null)
                {
                    _context.Logger.Info("ServerAdministration", $"Config values before save - ServerName: {serverConfig.ServerName}, MaxPlayers: {serverConfig.MaxPlayers}, AllowSpectators: {serverConfig.AllowSpectators}, Mode: {serverConfig.Mode}");
                }
                else
                {
                    _context.Logger.Error("ServerAdministration", "Failed to load config for verification");
                }

                cfg.Save();

                _context.Logger.Info("ServerAdministration", $"Server configuration saved to disk by {ctx.PlayerId}");

                var data = new Dictionary<string, object>
                {
                    ["success"] = true
                };
                // Success and failure use the same event name and are told apart by the success
                // flag; only the requesting player receives it.
                _context.Network.SendToPlayer(ctx.PlayerId, "server.config_saved", data);
            }
            catch (Exception ex)
            {
                _context.Logger.Error("ServerAdministration", $"Failed to save server config: {ex.Message}");

                var errorData = new Dictionary<string, object>
                {
                    ["success"] = false,
                    ["error"] = ex.Message
                };
                _context.Network.SendToPlayer(ctx.PlayerId, "server.config_saved", errorData);
            }
        }

        /// <summary>
        /// Reads the values back from config rather than reusing the update's snapshot, so players
        /// see what the manager now returns.
        /// </summary>
        private void BroadcastConfigChange(string? playerId)
        {
            if (_context == null)
            {
                return;
            }

            var cfg = _context.Config as IConfigManager;
            if (cfg == null)
            {
                return;
            }

            // Any null context, config manager or load result ends the broadcast silently.
            var serverConfig = LoadServerConfig(cfg);
            if (serverConfig == null)
            {
                return;
            }

            var configData = new Dictionary<string, object>
            {
                ["updatedBy"] = playerId!,
                ["ServerName"] = serverConfig.ServerName,
                ["MaxPlayers"] = serverConfig.MaxPlayers,
                ["AllowSpectators"] = serverConfig.AllowSpectators,
                ["Mode"] = serverConfig.Mode.ToString()
            };

            _context.Network.BroadcastEvent("server.config_changed", configData);
        }

        /// <summary>
        /// Builds a ServerConfig from the "Server" section, filling defaults for missing values;
        /// any exception from a Get returns null, which callers treat as a missing section.
        /// </summary>
        private ServerConfig? LoadServerConfig(IConfiguration config)
        {
            try
            {
                // Missing string values get defaults: "Torlavan Prime" for the name and
                // "SinglePlayer" for the mode.
                var serverName = config.Get<string>("Server", "ServerName") ?? "Torlavan Prime";
                var modeStr = config.Get<string>("Server", "Mode") ?? "SinglePlayer";
                // No fallback is applied here, so whatever Get<int> returns for a missing key
                // becomes MaxPlayers.
                var maxPlayers = config.Get<int>("Server", "MaxPlayers");
                // Reading as a nullable bool lets a missing value default to true instead of
                // false.
                var allowSpectators = config.Get<bool?>("Server", "AllowSpectators") ?? true;
                var serverPassword = config.Get<string?>("Server", "ServerPassword");
                var initialAdmin = config.Get<string?>("Server", "InitialAdmin");

                // An unparsable stored mode is logged at info level and replaced with SinglePlayer
                // in the snapshot only; the stored text is left as is.
                if (!Enum.TryParse<GameMode>(modeStr, out var mode))
                {
                    _context?.Logger.Info("ServerAdministration", $"Invalid GameMode value: {modeStr}, using default SinglePlayer");
                    mode = GameMode.SinglePlayer;
                }

                return new ServerConfig
                {
                    ServerName = serverName,
                    Mode = mode,
                    MaxPlayers = maxPlayers,
                    AllowSpectators = allowSpectators,
                    ServerPassword = serverPassword,
                    InitialAdmin = initialAdmin
                };
            }
            catch (Exception ex)
            {
                _context?.Logger.Error("ServerAdministration", $"Failed to load Server config: {ex.Message}");
                return null;
            }
        }

    }
}

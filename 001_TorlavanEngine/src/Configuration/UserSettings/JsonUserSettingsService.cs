/*
 * Stores per-player input binding overrides and audio, interface and network settings as JSON
 * files, and keeps each loaded player's parsed document with typed copies of its values in a
 * cache. Each public call takes one lock and fetches the player's state through GetOrLoadState,
 * which reads the file the first time. A getter returns a fresh copy of the typed values. A setter
 * updates them, rebuilds its own section under "core" in the cached JSON tree, and rewrites the
 * whole file. Keys in the file that no section writer touches stay in the tree, so they survive a
 * save.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Torlavan.Api;
using Torlavan.Api.Configuration;

namespace Torlavan.Engine.Configuration.UserSettings;

public sealed class JsonUserSettingsService : IUserSettingsService
{
    private readonly IGameLogger _logger;
    private readonly string _defaultFilePath;
    private readonly string _baseDir;
    private readonly object _gate = new();
    /// <summary>
    /// Player ids differ here only by case share one cached state. Entries are never removed, so
    /// once a player is loaded the file is not read again and later outside edits to it go unseen.
    /// </summary>
    private readonly Dictionary<string, PlayerState> _cache = new(StringComparer.OrdinalIgnoreCase);

    public JsonUserSettingsService(IGameLogger logger, string? filePath = null)
    {
        _logger = logger;
        // The explicit argument wins, then the environment variable, then a bare relative name
        // that is resolved against the current directory.
        _defaultFilePath = filePath
            ?? Environment.GetEnvironmentVariable("TORLAVAN_USER_SETTINGS_PATH")
            ?? "user_settings.json";
        // For the bare "user_settings.json", GetDirectoryName returns an empty string rather than
        // null, so _baseDir becomes "" and per-player paths built from it are relative to the
        // current directory.
        _baseDir = Environment.GetEnvironmentVariable("TORLAVAN_USER_SETTINGS_DIR")
            ?? Path.GetDirectoryName(_defaultFilePath)
            ?? Directory.GetCurrentDirectory();
    }

    public IReadOnlyDictionary<string, InputBindingOverride> GetInputBindingOverrides(string playerId)
    {
        lock (_gate)
        {
            // The cached dictionary is copied with the same case-insensitive comparer, so a caller
            // that adds or removes entries does not change the cache.
            return new Dictionary<string, InputBindingOverride>(GetOrLoadState(playerId).InputOverrides, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// This overload and the other id-less ones use the empty player id, which GetPathForPlayer
    /// maps to the default file path.
    /// </summary>
    public IReadOnlyDictionary<string, InputBindingOverride> GetInputBindingOverrides()
    {
        return GetInputBindingOverrides(string.Empty);
    }

    public void SetInputBindingOverride(string playerId, string actionId, InputBindingOverride? bindingOverride)
    {
        // A blank action id is ignored without saving anything.
        if (string.IsNullOrWhiteSpace(actionId))
        {
            return;
        }

        lock (_gate)
        {
            var state = GetOrLoadState(playerId);
            // A null override removes the action. Any other value replaces the existing entry,
            // matched without regard to case.
            if (bindingOverride is null)
            {
                state.InputOverrides.Remove(actionId);
            }
            else
            {
                state.InputOverrides[actionId] = bindingOverride;
            }

            // The overrides section is rebuilt from the dictionary before saving. Save takes the
            // same lock again, and C# lock allows re-entry on one thread. An override that formats
            // to no string stays in memory but is not written, so it is gone after a reload.
            WriteOverridesToRoot(state);
            Save(playerId);
        }
    }

    public void SetInputBindingOverride(string actionId, InputBindingOverride? bindingOverride)
    {
        SetInputBindingOverride(string.Empty, actionId, bindingOverride);
    }

    public AudioSettings GetAudioSettings(string playerId)
    {
        lock (_gate)
        {
            var state = GetOrLoadState(playerId);
            // A new object is returned, so changes the caller makes to it have no effect until
            // they are passed to SetAudioSettings.
            return new AudioSettings
            {
                MasterVolume = state.Audio.MasterVolume,
                MusicVolume = state.Audio.MusicVolume,
                SoundEffectsVolume = state.Audio.SoundEffectsVolume
            };
        }
    }

    public AudioSettings GetAudioSettings()
    {
        return GetAudioSettings(string.Empty);
    }

    public void SetAudioSettings(string playerId, AudioSettings settings)
    {
        if (settings is null)
        {
            return;
        }

        lock (_gate)
        {
            var state = GetOrLoadState(playerId);
            // Audio values are stored as given, with no range check.
            state.Audio.MasterVolume = settings.MasterVolume;
            state.Audio.MusicVolume = settings.MusicVolume;
            state.Audio.SoundEffectsVolume = settings.SoundEffectsVolume;
            WriteAudioSettingsToRoot(state);
            Save(playerId);
        }
    }

    public void SetAudioSettings(AudioSettings settings)
    {
        SetAudioSettings(string.Empty, settings);
    }

    public InterfaceSettings GetInterfaceSettings(string playerId)
    {
        lock (_gate)
        {
            var state = GetOrLoadState(playerId);
            // A copy is returned, as with audio, so the cached values change only through
            // SetInterfaceSettings.
            return new InterfaceSettings
            {
                UiScale = state.Interface.UiScale,
                HighContrastMode = state.Interface.HighContrastMode,
                ReduceMotion = state.Interface.ReduceMotion,
                ShowTooltips = state.Interface.ShowTooltips,
                AutoPauseEnabled = state.Interface.AutoPauseEnabled,
                Theme = state.Interface.Theme,
                SpecDisplay = state.Interface.SpecDisplay,
                MapLabelMode = state.Interface.MapLabelMode,
                NebulaCacheMax = state.Interface.NebulaCacheMax,
                CombatOverlay = state.Interface.CombatOverlay,
                PixiFleetEnabled = state.Interface.PixiFleetEnabled,
                PredictionSpeedLimit = state.Interface.PredictionSpeedLimit,
                AlphaAcknowledged = state.Interface.AlphaAcknowledged
            };
        }
    }

    public InterfaceSettings GetInterfaceSettings()
    {
        return GetInterfaceSettings(string.Empty);
    }

    public void SetInterfaceSettings(string playerId, InterfaceSettings settings)
    {
        if (settings is null)
        {
            return;
        }

        lock (_gate)
        {
            var state = GetOrLoadState(playerId);
            // All thirteen fields are copied one by one. A field added to InterfaceSettings must
            // also be added here, in the getter, and in both JSON reader and writer, or it will
            // not persist.
            state.Interface.UiScale = settings.UiScale;
            state.Interface.HighContrastMode = settings.HighContrastMode;
            state.Interface.ReduceMotion = settings.ReduceMotion;
            state.Interface.ShowTooltips = settings.ShowTooltips;
            state.Interface.AutoPauseEnabled = settings.AutoPauseEnabled;
            state.Interface.Theme = settings.Theme;
            state.Interface.SpecDisplay = settings.SpecDisplay;
            state.Interface.MapLabelMode = settings.MapLabelMode;
            state.Interface.NebulaCacheMax = settings.NebulaCacheMax;
            state.Interface.CombatOverlay = settings.CombatOverlay;
            state.Interface.PixiFleetEnabled = settings.PixiFleetEnabled;
            state.Interface.PredictionSpeedLimit = settings.PredictionSpeedLimit;
            state.Interface.AlphaAcknowledged = settings.AlphaAcknowledged;
            WriteInterfaceSettingsToRoot(state);
            Save(playerId);
        }
    }

    public void SetInterfaceSettings(InterfaceSettings settings)
    {
        SetInterfaceSettings(string.Empty, settings);
    }

    public NetworkSettings GetNetworkSettings(string playerId)
    {
        lock (_gate)
        {
            var state = GetOrLoadState(playerId);
            return new NetworkSettings
            {
                UpdateIntervalMs = state.Network.UpdateIntervalMs
            };
        }
    }

    public NetworkSettings GetNetworkSettings()
    {
        return GetNetworkSettings(string.Empty);
    }

    public void SetNetworkSettings(string playerId, NetworkSettings settings)
    {
        if (settings is null)
        {
            return;
        }

        lock (_gate)
        {
            var state = GetOrLoadState(playerId);
            // The interval is kept between 50 and 1000 ms. For example, 20 becomes 50, 5000
            // becomes 1000, and 250 stays 250.
            state.Network.UpdateIntervalMs = Math.Clamp(settings.UpdateIntervalMs, 50, 1000);
            WriteNetworkSettingsToRoot(state);
            Save(playerId);
        }
    }

    public void SetNetworkSettings(NetworkSettings settings)
    {
        SetNetworkSettings(string.Empty, settings);
    }

    /// <summary>
    /// The whole cached root is written, including keys this class never reads. Any exception, such
    /// as a permission or IO error, is logged and swallowed, so setters never throw because of disk
    /// failure and the in-memory change stays in place.
    /// </summary>
    public void Save(string playerId)
    {
        lock (_gate)
        {
            try
            {
                // Saving a player that is not yet cached loads the file first, so the file is
                // written back reformatted and otherwise unchanged.
                var state = GetOrLoadState(playerId);
                var filePath = GetPathForPlayer(playerId);
                var directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Indented output keeps the file readable. Property order follows the order in the
                // JsonObject.
                var text = state.Root.ToJsonString(new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                File.WriteAllText(filePath, text);
            }
            catch (Exception ex)
            {
                _logger.LogException("UserSettings", ex);
            }
        }
    }

    public void Save()
    {
        Save(string.Empty);
    }

    private PlayerState GetOrLoadState(string playerId)
    {
        // A null id is treated as the empty id, so it shares the default file's cache entry.
        var id = playerId ?? string.Empty;
        if (_cache.TryGetValue(id, out var state))
        {
            return state;
        }

        // The state is fully loaded, or left at its defaults, before it is cached, so a failed
        // read still caches defaults and is not retried.
        state = new PlayerState();
        LoadState(id, state);
        _cache[id] = state;
        return state;
    }

    private void LoadState(string playerId, PlayerState state)
    {
        // Every section is reset first, so any section missing from the file keeps the values of a
        // newly built settings object.
        state.Root = new JsonObject();
        state.InputOverrides.Clear();
        state.Audio = new AudioSettings();
        state.Interface = new InterfaceSettings();
        state.Network = new NetworkSettings();

        var filePath = GetPathForPlayer(playerId);
        if (File.Exists(filePath))
        {
            try
            {
                // If the file's top-level value is not an object, such as an array, the root stays
                // empty and nothing is logged. Malformed JSON throws and is logged. In both cases
                // the next save replaces the file with only the sections that have been written.
                if (JsonNode.Parse(File.ReadAllText(filePath)) is JsonObject root)
                {
                    state.Root = root;
                }
            }
            catch (Exception ex)
            {
                _logger.LogException("UserSettings", ex);
                state.Root = new JsonObject();
            }
        }

        // Each reader returns early when its path is missing, leaving the defaults from the reset
        // above. The order of the four calls does not matter.
        ReadOverridesFromRoot(state);
        ReadAudioSettingsFromRoot(state);
        ReadInterfaceSettingsFromRoot(state);
        ReadNetworkSettingsFromRoot(state);
    }

    private string GetPathForPlayer(string playerId)
    {
        // A null, empty or whitespace id uses the default file.
        if (string.IsNullOrWhiteSpace(playerId))
        {
            return _defaultFilePath;
        }

        // Each run of characters that are invalid in file names splits the id and is joined back
        // with underscores. For example, "a/b" becomes "a_b", since '/' is invalid on every
        // platform.
        var sanitized = string.Join("_", playerId.Split(Path.GetInvalidFileNameChars()));
        // The result is baseDir/Players/<sanitized id>/user_settings.json.
        return Path.Combine(_baseDir, "Players", sanitized, "user_settings.json");
    }

    /// <summary>
    /// Root is what gets saved. The typed members mirror its "core" sections and are written back
    /// into Root by the Write methods before each save.
    /// </summary>
    private sealed class PlayerState
    {
        public JsonObject Root { get; set; } = new();
        public Dictionary<string, InputBindingOverride> InputOverrides { get; } = new(StringComparer.OrdinalIgnoreCase);
        public AudioSettings Audio { get; set; } = new();
        public InterfaceSettings Interface { get; set; } = new();
        public NetworkSettings Network { get; set; } = new();
    }

    /// <summary>
    /// Overrides live at core.input.keybinds.overrides. Each value there is either a binding string
    /// or an object with key, mouse and modifiers properties.
    /// </summary>
    private void ReadOverridesFromRoot(PlayerState state)
    {
        if (state.Root["core"] is not JsonObject root)
        {
            return;
        }

        if (root["input"] is not JsonObject input)
        {
            return;
        }

        if (input["keybinds"] is not JsonObject keybinds)
        {
            return;
        }

        if (keybinds["overrides"] is not JsonObject overridesNode)
        {
            return;
        }

        foreach (var kvp in overridesNode)
        {
            if (string.IsNullOrWhiteSpace(kvp.Key))
            {
                continue;
            }

            var entry = new InputBindingOverride();
            // A non-blank string is parsed, and the entry is dropped if parsing fails. A blank
            // string falls through to the object check and is then skipped.
            if (kvp.Value is JsonValue jsonValue &&
                jsonValue.TryGetValue<string>(out var binding) &&
                !string.IsNullOrWhiteSpace(binding))
            {
                if (TryParseBindingString(binding, out entry))
                {
                    state.InputOverrides[kvp.Key] = entry;
                }
                continue;
            }

            if (kvp.Value is not JsonObject node)
            {
                continue;
            }

            // The Has flags record that a property is present even when its value is null. A
            // present null key therefore gives HasKey true with a null Key.
            if (node.TryGetPropertyValue("key", out var keyNode))
            {
                entry.HasKey = true;
                entry.Key = keyNode is JsonValue keyValue ? keyValue.GetValue<string?>() : null;
            }

            if (node.TryGetPropertyValue("mouse", out var mouseNode))
            {
                entry.HasMouse = true;
                entry.Mouse = mouseNode is JsonValue mouseValue ? mouseValue.GetValue<string?>() : null;
            }

            if (node.TryGetPropertyValue("modifiers", out var modifiersNode))
            {
                entry.HasModifiers = true;
                // A modifiers value that is not an array still sets HasModifiers, with an empty
                // list.
                if (modifiersNode is JsonArray modifiers)
                {
                    entry.Modifiers = NormalizeModifiers(modifiers
                        .Select(n => n?.GetValue<string?>())
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .Select(s => s!));
                }
                else
                {
                    entry.Modifiers = new List<string>();
                }
            }

            state.InputOverrides[kvp.Key] = entry;
        }
    }

    private void WriteOverridesToRoot(PlayerState state)
    {
        if (state.Root["core"] is not JsonObject root)
        {
            root = new JsonObject();
            state.Root["core"] = root;
        }

        if (root["input"] is not JsonObject input)
        {
            input = new JsonObject();
            root["input"] = input;
        }

        if (input["keybinds"] is not JsonObject keybinds)
        {
            keybinds = new JsonObject();
            input["keybinds"] = keybinds;
        }

        // The overrides object is rebuilt from scratch, sorted by action id without regard to
        // case, so the output is stable. Entries read in object form are written back as strings.
        var overridesNode = new JsonObject();
        foreach (var kvp in state.InputOverrides.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
        {
            // For example, Key "A" with modifiers ["Shift","Control"] is written as
            // "Ctrl+Shift+A".
            var bindingString = FormatBindingString(kvp.Value);
            if (string.IsNullOrWhiteSpace(bindingString))
            {
                continue;
            }

            overridesNode[kvp.Key] = bindingString;
        }

        keybinds["overrides"] = overridesNode;
    }

    private void ReadAudioSettingsFromRoot(PlayerState state)
    {
        if (state.Root["core"] is not JsonObject root)
        {
            return;
        }

        if (root["audio"] is not JsonObject audio)
        {
            return;
        }

        // These fallbacks apply only when the audio object exists but lacks a key. When the object
        // is missing, the values of a new AudioSettings stay in place.
        state.Audio.MasterVolume = audio["masterVolume"] is JsonValue master ? master.GetValue<double>() : 100;
        state.Audio.MusicVolume = audio["musicVolume"] is JsonValue music ? music.GetValue<double>() : 80;
        state.Audio.SoundEffectsVolume = audio["soundEffectsVolume"] is JsonValue effects ? effects.GetValue<double>() : 80;
    }

    private void WriteAudioSettingsToRoot(PlayerState state)
    {
        if (state.Root["core"] is not JsonObject root)
        {
            root = new JsonObject();
            state.Root["core"] = root;
        }

        var audio = new JsonObject
        {
            ["masterVolume"] = state.Audio.MasterVolume,
            ["musicVolume"] = state.Audio.MusicVolume,
            ["soundEffectsVolume"] = state.Audio.SoundEffectsVolume
        };
        root["audio"] = audio;
    }

    private void ReadInterfaceSettingsFromRoot(PlayerState state)
    {
        if (state.Root["core"] is not JsonObject root)
        {
            return;
        }

        if (root["interface"] is not JsonObject iface)
        {
            return;
        }

        // Missing booleans written with && default to false. Those written with "is not ... ||"
        // (showTooltips, autoPauseEnabled) default to true.
        state.Interface.UiScale = iface["uiScale"] is JsonValue scale ? scale.GetValue<double>() : 100;
        state.Interface.HighContrastMode = iface["highContrastMode"] is JsonValue hc && hc.GetValue<bool>();
        state.Interface.ReduceMotion = iface["reduceMotion"] is JsonValue rm && rm.GetValue<bool>();
        state.Interface.ShowTooltips = iface["showTooltips"] is not JsonValue tt || tt.GetValue<bool>();
        state.Interface.AutoPauseEnabled = iface["autoPauseEnabled"] is not JsonValue ap || ap.GetValue<bool>();
        state.Interface.Theme = iface["theme"] is JsonValue themeVal ? themeVal.GetValue<string>() ?? "mission-control" : "mission-control";
        // The older "classSpecDisplay" key is read when "specDisplay" is absent. The writer
        // replaces the whole interface object, so the old key disappears after the next save.
        state.Interface.SpecDisplay = (iface["specDisplay"] is JsonValue sdVal ? sdVal.GetValue<string>() : null)
            ?? (iface["classSpecDisplay"] is JsonValue csdVal ? csdVal.GetValue<string>() : null) ?? "card";
        state.Interface.MapLabelMode = iface["mapLabelMode"] is JsonValue mlmVal ? mlmVal.GetValue<string>() ?? "smart" : "smart";
        // The value is read as a double and truncated, so 20.9 becomes 20.
        state.Interface.NebulaCacheMax = iface["nebulaCacheMax"] is JsonValue nebulaVal ? (int)nebulaVal.GetValue<double>() : 20;
        state.Interface.CombatOverlay = iface["combatOverlay"] is JsonValue coVal ? coVal.GetValue<string>() ?? "bars" : "bars";
        state.Interface.PixiFleetEnabled = iface["pixiFleetEnabled"] is JsonValue pfVal ? pfVal.GetValue<bool>() : true;
        // The speed limit is kept as a string, with "3600" as the default.
        state.Interface.PredictionSpeedLimit = iface["predictionSpeedLimit"] is JsonValue pslVal ? pslVal.GetValue<string>() ?? "3600" : "3600";
        state.Interface.AlphaAcknowledged = iface["alphaAcknowledged"] is JsonValue aaVal && aaVal.GetValue<bool>();
    }

    private void WriteInterfaceSettingsToRoot(PlayerState state)
    {
        if (state.Root["core"] is not JsonObject root)
        {
            root = new JsonObject();
            state.Root["core"] = root;
        }

        // This replaces the whole interface object, so any other key under core.interface is
        // dropped on save.
        var iface = new JsonObject
        {
            ["uiScale"] = state.Interface.UiScale,
            ["highContrastMode"] = state.Interface.HighContrastMode,
            ["reduceMotion"] = state.Interface.ReduceMotion,
            ["showTooltips"] = state.Interface.ShowTooltips,
            ["autoPauseEnabled"] = state.Interface.AutoPauseEnabled,
            ["theme"] = state.Interface.Theme,
            ["specDisplay"] = state.Interface.SpecDisplay,
            ["mapLabelMode"] = state.Interface.MapLabelMode,
            ["nebulaCacheMax"] = state.Interface.NebulaCacheMax,
            ["combatOverlay"] = state.Interface.CombatOverlay,
            ["pixiFleetEnabled"] = state.Interface.PixiFleetEnabled,
            ["predictionSpeedLimit"] = state.Interface.PredictionSpeedLimit,
            ["alphaAcknowledged"] = state.Interface.AlphaAcknowledged
        };
        root["interface"] = iface;
    }

    private void ReadNetworkSettingsFromRoot(PlayerState state)
    {
        if (state.Root["core"] is not JsonObject root)
        {
            return;
        }

        if (root["network"] is not JsonObject net)
        {
            return;
        }

        // A value that is not an integer, such as 100.5 or a string, falls back to 100.
        state.Network.UpdateIntervalMs = net["updateIntervalMs"] is JsonValue intervalVal && intervalVal.TryGetValue<int>(out var interval) ? interval : 100;
    }

    private void WriteNetworkSettingsToRoot(PlayerState state)
    {
        if (state.Root["core"] is not JsonObject root)
        {
            root = new JsonObject();
            state.Root["core"] = root;
        }

        // The network object is replaced whole, as with audio and interface.
        var net = new JsonObject
        {
            ["updateIntervalMs"] = state.Network.UpdateIntervalMs
        };
        root["network"] = net;
    }

    private static string? FormatBindingString(InputBindingOverride binding)
    {
        // Modifiers are ignored unless HasModifiers is set. When it is set, a null list counts as
        // empty.
        var modifiers = binding.HasModifiers ? NormalizeModifiers(binding.Modifiers ?? new List<string>()) : new List<string>();
        string? key = null;
        // A key wins over a mouse button when both are set. A mouse button gets the "Mouse:"
        // prefix, so Mouse "Left" with Alt becomes "Alt+Mouse:Left".
        if (binding.HasKey && !string.IsNullOrWhiteSpace(binding.Key))
        {
            key = binding.Key;
        }
        else if (binding.HasMouse && !string.IsNullOrWhiteSpace(binding.Mouse))
        {
            key = $"Mouse:{binding.Mouse}";
        }

        // With neither key nor mouse, the result is null and the writer skips the entry.
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        return modifiers.Count == 0 ? key : $"{string.Join('+', modifiers)}+{key}";
    }

    private static bool TryParseBindingString(string binding, out InputBindingOverride entry)
    {
        entry = new InputBindingOverride();
        // Parts are trimmed and empty parts are dropped. For example, " Shift + ctrl + K " gives
        // ["Shift","ctrl","K"].
        var parts = binding.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
        {
            return false;
        }

        // The last part is the key and the rest are modifiers. For the example above, the
        // modifiers normalize to ["Ctrl","Shift"] and the key is "K".
        var keyToken = parts[^1];
        var modifierTokens = parts.Length > 1 ? parts[..^1].ToList() : new List<string>();
        modifierTokens = NormalizeModifiers(modifierTokens);

        // The prefix is matched without regard to case. "mouse:" followed by nothing fails the
        // parse.
        if (keyToken.StartsWith("Mouse:", StringComparison.OrdinalIgnoreCase))
        {
            var mouseToken = keyToken["Mouse:".Length..].Trim();
            if (string.IsNullOrWhiteSpace(mouseToken))
            {
                return false;
            }

            entry.HasMouse = true;
            entry.Mouse = mouseToken;
        }
        else
        {
            entry.HasKey = true;
            entry.Key = keyToken;
        }

        // HasModifiers is set only when at least one modifier survives normalization, which keeps
        // a string without modifiers the same after a round trip.
        entry.HasModifiers = modifierTokens.Count > 0;
        entry.Modifiers = modifierTokens;

        return true;
    }

    /// <summary>
    /// Maps aliases to one name, drops blanks, removes duplicates without regard to case (the first
    /// spelling wins), and sorts Ctrl, Shift, Alt and Super first, then other names alphabetically.
    /// For example, ["meta","shift","Control","ctrl","Fn"] becomes Super, Shift, Ctrl, Ctrl, Fn,
    /// then Super, Shift, Ctrl, Fn after removing duplicates, then Ctrl, Shift, Super, Fn after
    /// sorting.
    /// </summary>
    private static List<string> NormalizeModifiers(IEnumerable<string> mods)
    {
        static string NormalizeName(string m)
        {
            if (string.Equals(m, "Control", StringComparison.OrdinalIgnoreCase)) return "Ctrl";
            if (string.Equals(m, "Ctrl", StringComparison.OrdinalIgnoreCase)) return "Ctrl";
            if (string.Equals(m, "Meta", StringComparison.OrdinalIgnoreCase)) return "Super";
            if (string.Equals(m, "Super", StringComparison.OrdinalIgnoreCase)) return "Super";
            if (string.Equals(m, "Shift", StringComparison.OrdinalIgnoreCase)) return "Shift";
            if (string.Equals(m, "Alt", StringComparison.OrdinalIgnoreCase)) return "Alt";
            // Alias matching runs before trimming, so " meta " becomes "meta", which is not mapped
            // to Super and sorts with the other unknown names.
            return m.Trim();
        }

        static int Order(string m)
        {
            if (string.Equals(m, "Ctrl", StringComparison.OrdinalIgnoreCase)) return 0;
            if (string.Equals(m, "Shift", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(m, "Alt", StringComparison.OrdinalIgnoreCase)) return 2;
            if (string.Equals(m, "Super", StringComparison.OrdinalIgnoreCase)) return 3;
            // Unknown names all rank 100, so ThenBy sorts them alphabetically after the four known
            // modifiers.
            return 100;
        }

        return mods
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .Select(m => NormalizeName(m))
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(Order)
            .ThenBy(m => m, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}

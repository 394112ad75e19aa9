/*
 * Runs the server side of a per-connection settings screen. Opening navigates to a static
 * "settings" view and pushes the player's stored audio, interface and network values as one
 * "UI.Patch" message. Change commands from sliders, checkboxes and selects are validated, saved
 * through IUserSettingsService, sent back to the player as "Settings.*" messages, and may trigger
 * side effects such as the auto-pause flag on the player entity or the snapshot interval. Each
 * change then refreshes which reset buttons are enabled. Static dictionaries keyed by connection
 * id hold the open flag and active tab across calls, and search hides rows across tabs.
 */
using Torlavan.Api;
using Torlavan.Api.Configuration;
using Torlavan.Api.State;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign;
using Torlavan4X.Core.Features.ComponentDesigner;
using Torlavan4X.Core.Features.GroundCombat;
using Torlavan4X.Core.Features.Input;
using Torlavan4X.Core.Features.OrdnanceDesigner;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.SystemView;
using Torlavan4X.Core.Features.TurretDesigner;
using Torlavan4X.Core.Systems;

namespace Torlavan4X.Core.Features.Settings;

internal sealed class SettingsUiController
{
    internal record ReturnView(string ViewId, ViewType Type);

    private readonly IFeatureContext _featureContext;
    /// <summary>
    /// Static, so these maps are shared by every controller instance and outlive any one of them;
    /// entries are keyed by connection id, not player id.
    /// </summary>
    private static readonly Dictionary<string, bool> OpenByConnection = new();
    private static readonly Dictionary<string, ReturnView> ReturnViewByConnection = new();
    private static readonly Dictionary<string, int> ActiveTabByConnection = new();

    /// <summary>Call when the settings view is destroyed for a connection
    /// so the next toggle opens cleanly.</summary>
    internal static void MarkClosed(string connectionId)
    {
        // Sets the open flag to false rather than removing it, so ToggleSettings reads this
        // connection as closed and the tab index starts again from 0 on the next open.
        ReturnViewByConnection.Remove(connectionId);
        ActiveTabByConnection.Remove(connectionId);
        OpenByConnection[connectionId] = false;
    }

    // --- Default setting values (for reset buttons) ---
    private const double DefMasterVolume = 100.0;
    /// <summary>
    /// These defaults drive two things: ModifiedPatches compares current values against them to
    /// enable reset buttons, and HandleResetField writes them back for a single field.
    /// </summary>
    private const double DefMusicVolume = 80.0;
    private const double DefSfxVolume = 80.0;
    private const double DefUiScale = 100.0;
    private const int DefNebulaCache = 20;
    private const int DefNetworkInterval = 100;
    private const bool DefHighContrast = false;
    private const bool DefReduceMotion = false;
    private const bool DefShowTooltips = true;
    private const bool DefAutoPause = true;
    private const bool DefPixiFleet = true;
    private const string DefTheme = "mission-control";
    private const string DefSpecDisplay = "card";
    private const string DefMapLabelMode = "smart";
    private const string DefCombatOverlay = "bars";
    private const string DefPredictionSpeedLimit = "3600";
    /// <summary>
    /// Every lookup set uses an ordinal case-insensitive comparer, so "Fleet-Command" passes
    /// IsKnownTheme just as "fleet-command" does; the string is then stored exactly as the client
    /// sent it.
    /// </summary>
    private static readonly HashSet<string> KnownThemes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "mission-control",
        "fleet-command"
    };
    private static readonly HashSet<string> KnownSpecDisplays = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "card",
        "classic"
    };
    private static readonly HashSet<string> KnownMapLabelModes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "smart",
        "always"
    };
    private static readonly HashSet<string> KnownCombatOverlays = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "rings",
        "bars",
        "both",
        "none"
    };
    /// <summary>
    /// Prediction limits are kept as strings and matched as whole strings, so a numeric value not
    /// in this set (for example "60") is rejected even though it parses as a number.
    /// </summary>
    private static readonly HashSet<string> KnownPredictionSpeedLimits = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "off",
        "1",
        "5",
        "30",
        "120",
        "300",
        "1200",
        "3600",
        "10800",
        "28800",
        "86400"
    };

    /// <summary>
    /// Input category index. Search never keeps this tab active;
    /// it switches to the first tab with matching rows instead.
    /// </summary>
    private const int InputCategory = 4;

    public SettingsUiController(IFeatureContext featureContext)
    {
        _featureContext = featureContext;
    }

    /// <summary>
    /// A connection with no entry in OpenByConnection counts as closed, so the first toggle always
    /// opens.
    /// </summary>
    internal void ToggleSettings(IFeatureContext featureContext, CommandContext ctx)
    {
        if (OpenByConnection.TryGetValue(ctx.ConnectionId, out var isOpen) && isOpen)
        {
            CloseSettings(featureContext, ctx);
        }
        else
        {
            OpenSettings(featureContext, ctx);
        }
    }

    internal void OpenSettings(IFeatureContext featureContext, CommandContext ctx)
    {
        // Clears any earlier static-screen state for this connection before navigating, then marks
        // the view open and resets the tab to 0 before any values are pushed.
        StaticScreenNavigator.ClearState(ctx.ConnectionId);
        featureContext.Navigation.NavigateTo(ctx.ConnectionId, "settings", ViewType.Static, mode: NavMode.StaticScreen);
        OpenByConnection[ctx.ConnectionId] = true;
        ActiveTabByConnection[ctx.ConnectionId] = 0;
        // Values are pushed after navigation, so the patches go out with the settings view already
        // requested for this connection; keybind rows are reloaded last, and that step is skipped
        // when InputSettingsFeature.Ui is null.
        LoadCurrentSettings(featureContext, ctx);
        InputSettingsFeature.Ui?.ReloadKeybindSettings(featureContext, ctx);
    }

    internal void CloseSettings(IFeatureContext featureContext, CommandContext ctx)
    {
        // Closing a screen that is not marked open does nothing, so a repeated close neither
        // navigates nor touches the per-connection state.
        if (!OpenByConnection.TryGetValue(ctx.ConnectionId, out var isOpen) || !isOpen)
        {
            return;
        }

        // Navigation back to the connection root happens first; MarkClosed then drops the tab
        // index and sets the open flag to false.
        StaticScreenNavigator.ReturnToConnectionRoot(featureContext, ctx);
        MarkClosed(ctx.ConnectionId);
    }

    private void LoadCurrentSettings(IFeatureContext featureContext, CommandContext ctx)
    {
        // With no settings service registered, nothing is sent and the controls keep whatever
        // values the view was built with.
        var settingsService = ctx.Services.GetService(typeof(IUserSettingsService)) as IUserSettingsService;
        if (settingsService == null) return;

        var audio = settingsService.GetAudioSettings(ctx.PlayerId);
        var ui = settingsService.GetInterfaceSettings(ctx.PlayerId);
        var network = settingsService.GetNetworkSettings(ctx.PlayerId);

        // All values and reset-button states go out together in a single "UI.Patch" message.
        var patches = BuildStatePatches(audio, ui, network);

        featureContext.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { patches });
    }

    /// <summary>
    /// Builds one patch as an anonymous object whose member names targetId, property and value form
    /// the shape each patch entry is sent in.
    /// </summary>
    private static object P(string targetId, string property, object value) =>
        new { targetId, property, value };

    /// <summary>
    /// Returns 16 control patches followed by the 17 reset-button patches from ModifiedPatches, 33
    /// entries in all; the integer nebula cache and network interval are cast to double for their
    /// slider Value.
    /// </summary>
    private static List<object> BuildStatePatches(AudioSettings audio, InterfaceSettings ui, NetworkSettings network) =>
    [
        P("slider_master_volume", "Value", audio.MasterVolume),
        P("slider_music_volume", "Value", audio.MusicVolume),
        P("slider_sfx_volume", "Value", audio.SoundEffectsVolume),
        P("slider_ui_scale", "Value", ui.UiScale),
        P("slider_nebula_cache", "Value", (double)ui.NebulaCacheMax),
        P("slider_network_interval", "Value", (double)network.UpdateIntervalMs),
        P("check_high_contrast", "IsChecked", ui.HighContrastMode),
        P("check_reduce_motion", "IsChecked", ui.ReduceMotion),
        P("check_show_tooltips", "IsChecked", ui.ShowTooltips),
        P("check_auto_pause", "IsChecked", ui.AutoPauseEnabled),
        P("select_theme", "Value", ui.Theme),
        P("select_spec_display", "Value", ui.SpecDisplay),
        P("select_map_label_mode", "Value", ui.MapLabelMode),
        P("select_combat_overlay", "Value", ui.CombatOverlay),
        P("check_pixi_fleet", "IsChecked", ui.PixiFleetEnabled),
        P("select_prediction_speed", "Value", ui.PredictionSpeedLimit),
        ..ModifiedPatches(audio, ui, network)
    ];

    /// <summary>
    /// Doubles count as changed only when they differ from the default by more than 0.001: a master
    /// volume of 100.0004 leaves reset_master_volume disabled, while 99.5 enables it. Strings are
    /// compared case-insensitively, so a stored theme "Mission-Control" still counts as default.
    /// </summary>
    private static List<object> ModifiedPatches(AudioSettings audio, InterfaceSettings ui, NetworkSettings network)
    {
        var masterChanged = Math.Abs(audio.MasterVolume - DefMasterVolume) > 0.001;
        var musicChanged = Math.Abs(audio.MusicVolume - DefMusicVolume) > 0.001;
        var sfxChanged = Math.Abs(audio.SoundEffectsVolume - DefSfxVolume) > 0.001;
        var uiScaleChanged = Math.Abs(ui.UiScale - DefUiScale) > 0.001;
        var nebulaChanged = ui.NebulaCacheMax != DefNebulaCache;
        var networkChanged = network.UpdateIntervalMs != DefNetworkInterval;
        var contrastChanged = ui.HighContrastMode != DefHighContrast;
        var motionChanged = ui.ReduceMotion != DefReduceMotion;
        var tooltipsChanged = ui.ShowTooltips != DefShowTooltips;
        var pauseChanged = ui.AutoPauseEnabled != DefAutoPause;
        var themeChanged = !string.Equals(ui.Theme, DefTheme, StringComparison.OrdinalIgnoreCase);
        var specChanged = !string.Equals(ui.SpecDisplay, DefSpecDisplay, StringComparison.OrdinalIgnoreCase);
        var mapLabelChanged = !string.Equals(ui.MapLabelMode, DefMapLabelMode, StringComparison.OrdinalIgnoreCase);
        var combatOverlayChanged = !string.Equals(ui.CombatOverlay, DefCombatOverlay, StringComparison.OrdinalIgnoreCase);
        var pixiFleetChanged = ui.PixiFleetEnabled != DefPixiFleet;
        var predictionChanged = !string.Equals(ui.PredictionSpeedLimit, DefPredictionSpeedLimit, StringComparison.OrdinalIgnoreCase);
        // btn_reset_all is enabled when at least one of the 16 fields differs from its default.
        var anyModified = masterChanged || musicChanged || sfxChanged || uiScaleChanged
            || nebulaChanged || networkChanged || contrastChanged || motionChanged
            || tooltipsChanged || pauseChanged || themeChanged || specChanged
            || mapLabelChanged || combatOverlayChanged || pixiFleetChanged || predictionChanged;

        return
        [
            P("reset_master_volume", "IsEnabled", masterChanged),
            P("reset_music_volume", "IsEnabled", musicChanged),
            P("reset_sfx_volume", "IsEnabled", sfxChanged),
            P("reset_ui_scale", "IsEnabled", uiScaleChanged),
            P("reset_nebula_cache", "IsEnabled", nebulaChanged),
            P("reset_network_interval", "IsEnabled", networkChanged),
            P("reset_high_contrast", "IsEnabled", contrastChanged),
            P("reset_reduce_motion", "IsEnabled", motionChanged),
            P("reset_show_tooltips", "IsEnabled", tooltipsChanged),
            P("reset_auto_pause", "IsEnabled", pauseChanged),
            P("reset_theme", "IsEnabled", themeChanged),
            P("reset_spec_display", "IsEnabled", specChanged),
            P("reset_map_label_mode", "IsEnabled", mapLabelChanged),
            P("reset_combat_overlay", "IsEnabled", combatOverlayChanged),
            P("reset_pixi_fleet", "IsEnabled", pixiFleetChanged),
            P("reset_prediction_speed", "IsEnabled", predictionChanged),
            P("btn_reset_all", "IsEnabled", anyModified),
        ];
    }

    /// <summary>
    /// Re-reads all three settings groups from the service after a handler has saved, and sends
    /// only the reset-button enabled flags, not the control values.
    /// </summary>
    private void SendModifiedState(IFeatureContext featureContext, CommandContext ctx)
    {
        var settingsService = ResolveSettings(ctx);
        if (settingsService == null) return;

        var patches = ModifiedPatches(
            settingsService.GetAudioSettings(ctx.PlayerId),
            settingsService.GetInterfaceSettings(ctx.PlayerId),
            settingsService.GetNetworkSettings(ctx.PlayerId));

        featureContext.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { patches });
    }

    private IUserSettingsService? ResolveSettings(CommandContext ctx) =>
        ctx.Services.GetService(typeof(IUserSettingsService)) as IUserSettingsService;

    /// <summary>
    /// Only shows the confirmation modal; no setting changes until HandleResetAll runs.
    /// </summary>
    internal void HandleOpenResetAll(IFeatureContext featureContext, CommandContext ctx)
    {
        featureContext.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new
        {
            patches = new[]
            {
                P("reset_all_confirm", "IsVisible", true),
            }
        });
    }

    internal void HandleCancelResetAll(IFeatureContext featureContext, CommandContext ctx)
    {
        HideResetAllModal(featureContext, ctx);
    }

    private void HideResetAllModal(IFeatureContext featureContext, CommandContext ctx)
    {
        featureContext.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new
        {
            patches = new[]
            {
                P("reset_all_confirm", "IsVisible", false),
            }
        });
    }

    /// <summary>
    /// The interface settings are read before anything is overwritten, so the old spec display mode
    /// can be compared with the new one further down.
    /// </summary>
    internal void HandleResetAll(IFeatureContext featureContext, CommandContext ctx)
    {
        var settingsService = ResolveSettings(ctx);
        if (settingsService == null) return;

        var currentInterface = settingsService.GetInterfaceSettings(ctx.PlayerId);

        // Fresh instances from the parameterless constructors supply the reset values here, unlike
        // HandleResetField, which writes the Def* constants.
        var freshAudio = new AudioSettings();
        var freshInterface = new InterfaceSettings();
        var freshNetwork = new NetworkSettings();

        settingsService.SetAudioSettings(ctx.PlayerId, freshAudio);
        settingsService.SetInterfaceSettings(ctx.PlayerId, freshInterface);
        settingsService.SetNetworkSettings(ctx.PlayerId, freshNetwork);

        // The auto-pause flag and network interval also live outside the settings store, so both
        // are applied directly besides being saved.
        ApplyAutoPauseToPlayerEntity(featureContext.World, ctx.PlayerId, freshInterface.AutoPauseEnabled);
        ApplyNetworkSettings(ctx, freshNetwork.UpdateIntervalMs);
        // Open spec views in the design, organization and ground combat features are redrawn only
        // when the display mode actually changes; the comparison ignores case.
        if (!string.Equals(currentInterface.SpecDisplay, freshInterface.SpecDisplay, StringComparison.OrdinalIgnoreCase))
        {
            ClassDesignUiFeature.RefreshOpenSpecDisplays(featureContext, ctx);
            NavalOrganizationUiFeature.RefreshOpenSpecDisplays(featureContext, ctx);
            ComponentDesignerUiFeature.RefreshOpenSpecDisplays(featureContext, ctx);
            OrdnanceDesignerUiFeature.RefreshOpenSpecDisplays(featureContext, ctx);
            TurretDesignerUiFeature.RefreshOpenSpecDisplays(featureContext, ctx);
            GroundCombatFeature.RefreshOpenSpecDisplays(featureContext, ctx);
        }

        featureContext.Network.SendToPlayer(ctx.PlayerId, "Settings.Audio", freshAudio);
        featureContext.Network.SendToPlayer(ctx.PlayerId, "Settings.Interface", freshInterface);
        featureContext.Network.SendToPlayer(ctx.PlayerId, "Settings.Network", freshNetwork);

        // The modal is hidden before the full control and reset-button state is pushed to this
        // connection.
        HideResetAllModal(featureContext, ctx);

        var patches = BuildStatePatches(freshAudio, freshInterface, freshNetwork);

        featureContext.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { patches });
    }

    /// <summary>
    /// The payload id is the control id (for example "slider_master_volume"), not the reset button
    /// id; a payload without a string id, or with an id outside the switch, returns before anything
    /// is saved or sent.
    /// </summary>
    internal void HandleResetField(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var settingsService = ResolveSettings(ctx);
        if (settingsService == null) return;

        var resetId = TryExtractResetId(payload);
        if (resetId == null) return;

        var audio = settingsService.GetAudioSettings(ctx.PlayerId);
        var iface = settingsService.GetInterfaceSettings(ctx.PlayerId);
        var net = settingsService.GetNetworkSettings(ctx.PlayerId);

        // Flags record which settings groups were touched, so only those groups are saved and sent
        // to the player; the auto-pause and spec-display flags add their extra side effects.
        var audioChanged = false;
        var interfaceChanged = false;
        var networkChanged = false;
        var autoPauseChanged = false;
        var specDisplayChanged = false;

        switch (resetId)
        {
            case "slider_master_volume": audio.MasterVolume = DefMasterVolume; audioChanged = true; break;
            case "slider_music_volume": audio.MusicVolume = DefMusicVolume; audioChanged = true; break;
            case "slider_sfx_volume": audio.SoundEffectsVolume = DefSfxVolume; audioChanged = true; break;
            case "slider_ui_scale": iface.UiScale = DefUiScale; interfaceChanged = true; break;
            case "slider_nebula_cache": iface.NebulaCacheMax = DefNebulaCache; interfaceChanged = true; break;
            case "slider_network_interval": net.UpdateIntervalMs = DefNetworkInterval; networkChanged = true; break;
            case "check_high_contrast": iface.HighContrastMode = DefHighContrast; interfaceChanged = true; break;
            case "check_reduce_motion": iface.ReduceMotion = DefReduceMotion; interfaceChanged = true; break;
            case "check_show_tooltips": iface.ShowTooltips = DefShowTooltips; interfaceChanged = true; break;
            // Auto-pause is also stored on the player entity, so this case sets an extra flag for
            // ApplyAutoPauseToPlayerEntity below.
            case "check_auto_pause": iface.AutoPauseEnabled = DefAutoPause; interfaceChanged = true; autoPauseChanged = true; break;
            case "select_theme": iface.Theme = DefTheme; interfaceChanged = true; break;
            case "select_spec_display": iface.SpecDisplay = DefSpecDisplay; interfaceChanged = true; specDisplayChanged = true; break;
            case "select_map_label_mode": iface.MapLabelMode = DefMapLabelMode; interfaceChanged = true; break;
            case "select_combat_overlay": iface.CombatOverlay = DefCombatOverlay; interfaceChanged = true; break;
            case "check_pixi_fleet": iface.PixiFleetEnabled = DefPixiFleet; interfaceChanged = true; break;
            case "select_prediction_speed": iface.PredictionSpeedLimit = DefPredictionSpeedLimit; interfaceChanged = true; break;
            default: return;
        }

        if (audioChanged)
        {
            settingsService.SetAudioSettings(ctx.PlayerId, audio);
            featureContext.Network.SendToPlayer(ctx.PlayerId, "Settings.Audio", audio);
        }

        if (interfaceChanged)
        {
            settingsService.SetInterfaceSettings(ctx.PlayerId, iface);
            featureContext.Network.SendToPlayer(ctx.PlayerId, "Settings.Interface", iface);
            if (specDisplayChanged)
            {
                ClassDesignUiFeature.RefreshOpenSpecDisplays(featureContext, ctx);
                NavalOrganizationUiFeature.RefreshOpenSpecDisplays(featureContext, ctx);
                ComponentDesignerUiFeature.RefreshOpenSpecDisplays(featureContext, ctx);
                OrdnanceDesignerUiFeature.RefreshOpenSpecDisplays(featureContext, ctx);
                TurretDesignerUiFeature.RefreshOpenSpecDisplays(featureContext, ctx);
                GroundCombatFeature.RefreshOpenSpecDisplays(featureContext, ctx);
            }
        }

        if (networkChanged)
        {
            settingsService.SetNetworkSettings(ctx.PlayerId, net);
            // The restored interval is applied to replication and the system view right after
            // saving, and before the player is notified.
            ApplyNetworkSettings(ctx, net.UpdateIntervalMs);
            featureContext.Network.SendToPlayer(ctx.PlayerId, "Settings.Network", net);
        }

        if (autoPauseChanged)
        {
            ApplyAutoPauseToPlayerEntity(featureContext.World, ctx.PlayerId, iface.AutoPauseEnabled);
        }

        // The patch is rebuilt from the in-memory objects just modified, which refreshes every
        // control and reset button, not only the field that was reset.
        var patches = BuildStatePatches(audio, iface, net);

        featureContext.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { patches });
    }

    /// <summary>
    /// JsonElement.TryGetProperty matches names case-sensitively, so both "id" and "Id" are tried
    /// in that order; a non-object payload or a non-string id gives null.
    /// </summary>
    private static string? TryExtractResetId(object? payload)
    {
        if (payload is System.Text.Json.JsonElement element && element.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            foreach (var key in new[] { "id", "Id" })
            {
                if (element.TryGetProperty(key, out var idElement) && idElement.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    return idElement.GetString();
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Handles the three volume sliders. The payload must be a JSON object with a numeric "value";
    /// the control id is taken from "senderId" if that is a string, otherwise from "id".
    /// </summary>
    internal void HandleAudioCommand(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        if (payload == null) return;

        var settingsService = ctx.Services.GetService(typeof(IUserSettingsService)) as IUserSettingsService;
        if (settingsService is null) return;

        var audio = settingsService.GetAudioSettings(ctx.PlayerId);
        var changed = false;

        if (payload is System.Text.Json.JsonElement element)
        {
            if (element.ValueKind == System.Text.Json.JsonValueKind.Object
                && element.TryGetProperty("value", out var valueElem)
                && valueElem.ValueKind == System.Text.Json.JsonValueKind.Number)
            {
                double value = valueElem.GetDouble();

                // If "senderId" is present but not a string, the right side of the || retries with
                // "id", reusing senderElem as its out variable.
                if ((element.TryGetProperty("senderId", out var senderElem) && senderElem.ValueKind == System.Text.Json.JsonValueKind.String) ||
                    (element.TryGetProperty("id", out senderElem) && senderElem.ValueKind == System.Text.Json.JsonValueKind.String))
                {
                    var id = senderElem.GetString();
                    // Ids are matched case-insensitively; an unknown id leaves changed false, so
                    // nothing is saved or sent.
                    if (string.Equals(id, "slider_master_volume", StringComparison.OrdinalIgnoreCase))
                    {
                        audio.MasterVolume = value;
                        changed = true;
                    }
                    else if (string.Equals(id, "slider_music_volume", StringComparison.OrdinalIgnoreCase))
                    {
                        audio.MusicVolume = value;
                        changed = true;
                    }
                    else if (string.Equals(id, "slider_sfx_volume", StringComparison.OrdinalIgnoreCase))
                    {
                        audio.SoundEffectsVolume = value;
                        changed = true;
                    }
                }
            }
        }

        if (changed)
        {
            settingsService.SetAudioSettings(ctx.PlayerId, audio);
            featureContext.Network.SendToPlayer(ctx.PlayerId, "Settings.Audio", audio);
            // The player gets the full audio object, while this connection gets only the updated
            // reset-button flags.
            SendModifiedState(featureContext, ctx);
        }
    }

    /// <summary>
    /// Handles every interface control except auto-pause, which HandleAutoPauseToggle handles. The
    /// id comes from "senderId" or, failing that, "id"; each branch sets changed only when its own
    /// value parses and passes validation.
    /// </summary>
    internal void HandleInterfaceCommand(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        if (payload == null) return;

        var settingsService = ctx.Services.GetService(typeof(IUserSettingsService)) as IUserSettingsService;
        if (settingsService is null) return;

        var ui = settingsService.GetInterfaceSettings(ctx.PlayerId);
        var changed = false;
        var specDisplayChanged = false;

        if (payload is System.Text.Json.JsonElement element && element.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            if ((element.TryGetProperty("senderId", out var senderElem) && senderElem.ValueKind == System.Text.Json.JsonValueKind.String) ||
                (element.TryGetProperty("id", out senderElem) && senderElem.ValueKind == System.Text.Json.JsonValueKind.String))
            {
                var id = senderElem.GetString();
                if (string.Equals(id, "slider_ui_scale", StringComparison.OrdinalIgnoreCase))
                {
                    if (element.TryGetProperty("value", out var valueElem) && valueElem.ValueKind == System.Text.Json.JsonValueKind.Number)
                    {
                        ui.UiScale = valueElem.GetDouble();
                        changed = true;
                    }
                }
                else if (string.Equals(id, "check_high_contrast", StringComparison.OrdinalIgnoreCase))
                {
                    // Checkbox state is read by UiPayloadParser from the whole payload; a null
                    // result leaves the setting untouched.
                    var isChecked = UiPayloadParser.TryParseCheckboxIsChecked(payload);
                    if (isChecked.HasValue)
                    {
                        ui.HighContrastMode = isChecked.Value;
                        changed = true;
                    }
                }
                else if (string.Equals(id, "check_reduce_motion", StringComparison.OrdinalIgnoreCase))
                {
                    var isChecked = UiPayloadParser.TryParseCheckboxIsChecked(payload);
                    if (isChecked.HasValue)
                    {
                        ui.ReduceMotion = isChecked.Value;
                        changed = true;
                    }
                }
                else if (string.Equals(id, "check_show_tooltips", StringComparison.OrdinalIgnoreCase))
                {
                    var isChecked = UiPayloadParser.TryParseCheckboxIsChecked(payload);
                    if (isChecked.HasValue)
                    {
                        ui.ShowTooltips = isChecked.Value;
                        changed = true;
                    }
                }
                else if (string.Equals(id, "select_theme", StringComparison.OrdinalIgnoreCase))
                {
                    if (element.TryGetProperty("value", out var selectedValueElem) && selectedValueElem.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        var theme = selectedValueElem.GetString();
                        // IsKnownTheme rejects null, blank and unlisted names, so a bad select
                        // value changes nothing and sends nothing.
                        if (IsKnownTheme(theme))
                        {
                            ui.Theme = theme!;
                            changed = true;
                        }
                    }
                }
                else if (string.Equals(id, "select_spec_display", StringComparison.OrdinalIgnoreCase))
                {
                    if (element.TryGetProperty("value", out var selectedValueElem) && selectedValueElem.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        var mode = selectedValueElem.GetString();
                        // Only a valid spec display mode sets specDisplayChanged, which later
                        // triggers the refresh of open spec views in other features.
                        if (IsKnownSpecDisplay(mode))
                        {
                            ui.SpecDisplay = mode!;
                            changed = true;
                            specDisplayChanged = true;
                        }
                    }
                }
                else if (string.Equals(id, "select_map_label_mode", StringComparison.OrdinalIgnoreCase))
                {
                    if (element.TryGetProperty("value", out var selectedValueElem) && selectedValueElem.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        var mode = selectedValueElem.GetString();
                        if (IsKnownMapLabelMode(mode))
                        {
                            ui.MapLabelMode = mode!;
                            changed = true;
                        }
                    }
                }
                else if (string.Equals(id, "select_combat_overlay", StringComparison.OrdinalIgnoreCase))
                {
                    if (element.TryGetProperty("value", out var selectedValueElem) && selectedValueElem.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        var mode = selectedValueElem.GetString();
                        if (IsKnownCombatOverlay(mode))
                        {
                            ui.CombatOverlay = mode!;
                            changed = true;
                        }
                    }
                }
                else if (string.Equals(id, "check_pixi_fleet", StringComparison.OrdinalIgnoreCase))
                {
                    var isChecked = UiPayloadParser.TryParseCheckboxIsChecked(payload);
                    if (isChecked.HasValue)
                    {
                        ui.PixiFleetEnabled = isChecked.Value;
                        changed = true;
                    }
                }
                else if (string.Equals(id, "select_prediction_speed", StringComparison.OrdinalIgnoreCase))
                {
                    if (element.TryGetProperty("value", out var selectedValueElem) && selectedValueElem.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        var limit = selectedValueElem.GetString();
                        if (IsKnownPredictionSpeedLimit(limit))
                        {
                            ui.PredictionSpeedLimit = limit!;
                            changed = true;
                        }
                    }
                }
                else if (string.Equals(id, "slider_nebula_cache", StringComparison.OrdinalIgnoreCase))
                {
                    if (element.TryGetProperty("value", out var valueElem) && valueElem.ValueKind == System.Text.Json.JsonValueKind.Number)
                    {
                        // The slider value is clamped to 0..100 before storing: 150 becomes 100
                        // and -5 becomes 0.
                        ui.NebulaCacheMax = Math.Clamp(valueElem.GetInt32(), 0, 100);
                        changed = true;
                    }
                }
            }
        }

        if (changed)
        {
            settingsService.SetInterfaceSettings(ctx.PlayerId, ui);
            featureContext.Network.SendToPlayer(ctx.PlayerId, "Settings.Interface", ui);
            // Spec views are refreshed after the new interface settings are saved and sent, and
            // before the reset-button flags go out.
            if (specDisplayChanged)
            {
                ClassDesignUiFeature.RefreshOpenSpecDisplays(featureContext, ctx);
                NavalOrganizationUiFeature.RefreshOpenSpecDisplays(featureContext, ctx);
                ComponentDesignerUiFeature.RefreshOpenSpecDisplays(featureContext, ctx);
                OrdnanceDesignerUiFeature.RefreshOpenSpecDisplays(featureContext, ctx);
                TurretDesignerUiFeature.RefreshOpenSpecDisplays(featureContext, ctx);
                GroundCombatFeature.RefreshOpenSpecDisplays(featureContext, ctx);
            }
            SendModifiedState(featureContext, ctx);
        }
    }

    /// <summary>
    /// Unlike the other handlers, this one reads the control id only from "id", not "senderId", and
    /// ignores any id other than "check_auto_pause".
    /// </summary>
    internal void HandleAutoPauseToggle(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        if (payload == null)
        {
            return;
        }

        var settingsService = ctx.Services.GetService(typeof(IUserSettingsService)) as IUserSettingsService;
        if (settingsService == null)
        {
            return;
        }

        var ui = settingsService.GetInterfaceSettings(ctx.PlayerId);
        var changed = false;

        if (payload is System.Text.Json.JsonElement jsonElement
            && jsonElement.ValueKind == System.Text.Json.JsonValueKind.Object
            && jsonElement.TryGetProperty("id", out var idElem)
            && idElem.ValueKind == System.Text.Json.JsonValueKind.String
            && string.Equals(idElem.GetString(), "check_auto_pause", StringComparison.OrdinalIgnoreCase))
        {
            var isChecked = UiPayloadParser.TryParseCheckboxIsChecked(payload);
            if (isChecked.HasValue)
            {
                ui.AutoPauseEnabled = isChecked.Value;
                changed = true;
            }
        }

        if (!changed)
        {
            return;
        }

        // Saves the flag, then copies it onto the player entity so the change reaches the player
        // entity as well as the stored settings.
        settingsService.SetInterfaceSettings(ctx.PlayerId, ui);
        ApplyAutoPauseToPlayerEntity(featureContext.World, ctx.PlayerId, ui.AutoPauseEnabled);
        featureContext.Network.SendToPlayer(ctx.PlayerId, "Settings.Interface", ui);
        SendModifiedState(featureContext, ctx);
    }

    /// <summary>
    /// All five validators reject null, empty and whitespace-only input before the set lookup.
    /// </summary>
    private static bool IsKnownTheme(string? theme) =>
        !string.IsNullOrWhiteSpace(theme) && KnownThemes.Contains(theme);

    private static bool IsKnownSpecDisplay(string? mode) =>
        !string.IsNullOrWhiteSpace(mode) && KnownSpecDisplays.Contains(mode);

    private static bool IsKnownMapLabelMode(string? mode) =>
        !string.IsNullOrWhiteSpace(mode) && KnownMapLabelModes.Contains(mode);

    private static bool IsKnownCombatOverlay(string? mode) =>
        !string.IsNullOrWhiteSpace(mode) && KnownCombatOverlays.Contains(mode);

    private static bool IsKnownPredictionSpeedLimit(string? limit) =>
        !string.IsNullOrWhiteSpace(limit) && KnownPredictionSpeedLimits.Contains(limit);

    /// <summary>
    /// Finds the player entity whose PlayerComponent.Name equals playerId by an ordinal comparison
    /// over all players; if several match, the last one visited wins, and if none match nothing
    /// changes.
    /// </summary>
    private static void ApplyAutoPauseToPlayerEntity(IWorld world, string playerId, bool enabled)
    {
        if (string.IsNullOrWhiteSpace(playerId))
        {
            return;
        }

        var foundId = EntityId.Invalid;
        world.ForEach((EntityId id, ref PlayerComponent player) =>
        {
            if (player.Name == playerId)
            {
                foundId = id;
            }
        });

        if (foundId == EntityId.Invalid)
        {
            return;
        }

        // The entity can still be missing when fetched by id, so this step returns silently in
        // that case too.
        var entity = world.GetEntity(foundId);
        if (entity == null)
        {
            return;
        }

        // The changed component is written back with Set so the new flag is stored on the entity.
        var component = entity.Get<PlayerComponent>();
        component.AutoPauseEnabled = enabled;
        entity.Set(component);
    }

    /// <summary>
    /// The interval comes from a numeric "value" and is truncated toward zero by the int cast, so
    /// 99.7 becomes 99; the settings are read only once a valid slider payload has been found.
    /// </summary>
    internal void HandleNetworkCommand(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        if (payload == null) return;

        var settingsService = ctx.Services.GetService(typeof(IUserSettingsService)) as IUserSettingsService;
        if (settingsService is null) return;

        if (payload is System.Text.Json.JsonElement element)
        {
            if (element.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                if ((element.TryGetProperty("senderId", out var senderElem) && senderElem.ValueKind == System.Text.Json.JsonValueKind.String) ||
                    (element.TryGetProperty("id", out senderElem) && senderElem.ValueKind == System.Text.Json.JsonValueKind.String))
                {
                    var id = senderElem.GetString();
                    if (string.Equals(id, "slider_network_interval", StringComparison.OrdinalIgnoreCase))
                    {
                        if (element.TryGetProperty("value", out var valueElem) && valueElem.ValueKind == System.Text.Json.JsonValueKind.Number)
                        {
                            int intervalMs = (int)valueElem.GetDouble();

                            var net = settingsService.GetNetworkSettings(ctx.PlayerId);
                            net.UpdateIntervalMs = intervalMs;
                            settingsService.SetNetworkSettings(ctx.PlayerId, net);

                            // Applies the interval to the running systems right after saving, then
                            // notifies the player and refreshes the reset buttons.
                            ApplyNetworkSettings(ctx, intervalMs);

                            featureContext.Network.SendToPlayer(ctx.PlayerId, "Settings.Network", net);
                            SendModifiedState(featureContext, ctx);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The replication manager is optional; when it is not registered only the system view interval
    /// is set.
    /// </summary>
    private static void ApplyNetworkSettings(CommandContext ctx, int intervalMs)
    {
        (ctx.Services.GetService(typeof(IReplicationManager)) as IReplicationManager)?.ConfigureSnapshotInterval(intervalMs);
        // Integer division then clamping to 1..15: 100 ms gives 100/17 = 5, 10 ms gives 0 raised
        // to 1, and 300 ms gives 17 capped at 15. The field is static, so the last value applied
        // holds for every player in the process.
        SystemViewPresentationSystem.RuntimeFullUpdateInterval = Math.Clamp(intervalMs / 17, 1, 15);
    }

    /// <summary>
    /// A payload without a parseable tab index is ignored, and a missing previous tab counts as 0.
    /// </summary>
    internal void HandleTabChanged(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var tabIndex = TryParseTabIndex(payload);
        if (!tabIndex.HasValue) return;

        var previousTab = ActiveTabByConnection.TryGetValue(ctx.ConnectionId, out var prev) ? prev : 0;
        ActiveTabByConnection[ctx.ConnectionId] = tabIndex.Value;

        // Only a real tab change undoes search filtering and clears the search box, so
        // re-selecting the current tab keeps the filter.
        if (tabIndex.Value != previousTab)
        {
            RestoreAllRows(featureContext, ctx);
            featureContext.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new
            {
                patches = new object[]
                {
                    new { targetId = "settings_search", property = "Value", value = "" }
                }
            });
        }
    }

    /// <summary>Searchable rows across all tabs, for cross-tab filtering.</summary>
    private sealed record SearchableRow(int Category, string PanelId, string RowId, string Text);

    /// <summary>
    /// Search text is lowercase, which matches the lowercased query, because HandleSearch uses a
    /// case-sensitive Contains.
    /// </summary>
    private static readonly SearchableRow[] SearchableRows = new[]
    {
        new SearchableRow(0, "panel_audio_volume", "row_master_volume", "master volume audio"),
        new SearchableRow(0, "panel_audio_volume", "row_music_volume", "music volume audio"),
        new SearchableRow(0, "panel_audio_volume", "row_sfx_volume", "sound effects sfx volume audio"),
        new SearchableRow(1, "panel_display_appearance", "row_theme", "theme appearance visual interface mission control fleet command"),
        new SearchableRow(1, "panel_display_appearance", "row_ui_scale", "ui scale interface zoom size"),
        new SearchableRow(1, "panel_display_readout", "row_spec_display", "statistics readout spec design ship class component missile turret ground troops card classic"),
        new SearchableRow(1, "panel_display_map", "row_map_labels", "map labels minor body asteroid comet smart always"),
        new SearchableRow(1, "panel_display_map", "row_combat_overlay", "fleet combat overlay shield damage ring bar arcs health readout rings bars both none"),
        new SearchableRow(1, "panel_display_map", "row_pixi_fleet", "pixi fleet formation multi-ship representation triangle icon map toggle hide show immersion detail"),
        new SearchableRow(1, "panel_display_map", "row_prediction_speed", "prediction speed limit motion smoothing client prediction raw snapshot drift warp high speed 5m 20m 1h 3h 8h 1d game simulation"),
        new SearchableRow(1, "panel_display_map", "row_nebula_cache", "nebula cache memory loading"),
        new SearchableRow(2, "panel_gameplay_simulation", "row_auto_pause", "auto pause autopause simulation events gameplay"),
        new SearchableRow(3, "panel_accessibility_visual", "row_high_contrast", "high contrast mode accessibility visual"),
        new SearchableRow(3, "panel_accessibility_visual", "row_reduce_motion", "reduce motion animation accessibility"),
        new SearchableRow(3, "panel_accessibility_visual", "row_show_tooltips", "show tooltips hover help accessibility"),
        new SearchableRow(5, "panel_network_sync", "row_network_interval", "network update interval state bandwidth ms synchronization performance"),
    };

    /// <summary>
    /// Holds each distinct panel id once, in table order. It is built when the type initializes and
    /// must stay declared after SearchableRows, since static field initializers run in textual
    /// order and SearchableRows would still be null if this came first.
    /// </summary>
    private static readonly string[] AllPanels = SearchableRows.Select(r => r.PanelId).Distinct().ToArray();

    /// <summary>
    /// A null or blank query turns into "", so only the restore-all patches are sent and every row
    /// and panel becomes visible again.
    /// </summary>
    internal void HandleSearch(IFeatureContext featureContext, CommandContext ctx, object? payload)
    {
        var query = (UiPayloadParser.TryParseInputValue(payload) ?? "").Trim().ToLowerInvariant();
        var patches = new List<object>();

        // --- Always restore all rows to visible first ---
        foreach (var row in SearchableRows)
            patches.Add(new { targetId = row.RowId, property = "IsVisible", value = true });
        // The list always begins by making every row and panel visible; the hide patches appended
        // below cover only the chosen target tab.
        foreach (var panelId in AllPanels)
            patches.Add(new { targetId = panelId, property = "IsVisible", value = true });

        if (query.Length > 0)
        {
            // Find all matching rows across all categories.
            var allMatches = SearchableRows.Where(r => r.Text.Contains(query)).ToList();
            // Matching categories are sorted ascending so that, when the active tab has no match,
            // the lowest-numbered tab with matches is chosen.
            var matchCats = allMatches.Select(r => r.Category).Distinct().OrderBy(c => c).ToList();

            int active = ActiveTabByConnection.TryGetValue(ctx.ConnectionId, out var act) ? act : 0;
            int target;
            // Tab choice example: "motion" matches row_prediction_speed (tab 1) and
            // row_reduce_motion (tab 3). With tab 3 active it stays on 3; with tab 0 active it
            // moves to tab 1. The input tab is never kept, even if it is active.
            if (active != InputCategory && allMatches.Any(r => r.Category == active))
            {
                target = active;
            }
            else if (matchCats.Count > 0)
            {
                target = matchCats[0];
            }
            else
            {
                // With no match anywhere the active tab stays, and every one of its rows is then
                // hidden by the loop below.
                target = active;
            }

            if (target != active)
            {
                // Switches the client's tab control and records the new tab so that later searches
                // and tab events compare against it.
                patches.Add(new { targetId = "settings_tabs", property = "ActiveIndex", value = target });
                ActiveTabByConnection[ctx.ConnectionId] = target;
            }

            // Hide non-matching rows in the target tab.
            var rowsInTarget = SearchableRows.Where(r => r.Category == target).ToList();
            // Example: "motion" on tab 3 leaves row_reduce_motion visible and hides
            // row_high_contrast and row_show_tooltips; rows on other tabs stay visible.
            var matchingRowsInTarget = allMatches.Where(r => r.Category == target).Select(r => r.RowId).ToHashSet();
            foreach (var row in rowsInTarget)
            {
                if (!matchingRowsInTarget.Contains(row.RowId))
                    patches.Add(new { targetId = row.RowId, property = "IsVisible", value = false });
            }

            // Hide decorative panels that have no matching rows in the target tab.
            var matchedPanels = allMatches.Where(r => r.Category == target).Select(r => r.PanelId).Distinct().ToHashSet();
            // A panel in the target tab is hidden when none of its rows match, so "volume" on tab
            // 1 would move to tab 0, whereas "contrast" on tab 3 keeps panel_accessibility_visual
            // because one of its rows matches.
            var allPanelsInTarget = rowsInTarget.Select(r => r.PanelId).Distinct();
            foreach (var panelId in allPanelsInTarget)
            {
                if (!matchedPanels.Contains(panelId))
                    patches.Add(new { targetId = panelId, property = "IsVisible", value = false });
            }
        }

        featureContext.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { patches });
    }

    /// <summary>
    /// Sends the same visible-for-all patches that HandleSearch starts with, as a message of their
    /// own.
    /// </summary>
    private void RestoreAllRows(IFeatureContext featureContext, CommandContext ctx)
    {
        var patches = new List<object>();
        foreach (var row in SearchableRows)
            patches.Add(new { targetId = row.RowId, property = "IsVisible", value = true });
        foreach (var panelId in AllPanels)
            patches.Add(new { targetId = panelId, property = "IsVisible", value = true });
        featureContext.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { patches });
    }

    /// <summary>
    /// Accepts the tab index as a JSON integer or as a numeric string: 2 and "2" both give 2, while
    /// 2.5 fails TryGetInt32 and, being a number rather than a string, gives null.
    /// </summary>
    private static int? TryParseTabIndex(object? payload)
    {
        if (payload is System.Text.Json.JsonElement element)
        {
            if (element.ValueKind == System.Text.Json.JsonValueKind.Object
                && element.TryGetProperty("tabIndex", out var tabIndexElem))
            {
                if (tabIndexElem.ValueKind == System.Text.Json.JsonValueKind.Number
                    && tabIndexElem.TryGetInt32(out var idx))
                {
                    return idx;
                }

                if (tabIndexElem.ValueKind == System.Text.Json.JsonValueKind.String
                    && int.TryParse(tabIndexElem.GetString(), out var parsed))
                {
                    return parsed;
                }
            }
        }

        return null;
    }
}

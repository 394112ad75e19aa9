/*
 * Serves the keybind settings page over network commands: it stores a per-connection search
 * filter, opens and closes a capture modal, and writes or removes per-player binding overrides
 * through IUserSettingsService. A set-binding request is parsed, its modifiers put in canonical
 * order, and it is checked against every other action's binding. If nothing conflicts it is
 * stored. Escape takes the binding over from the conflicting action, and any other conflicting
 * trigger only shows an alert. After each store the player gets fresh Input.Definitions, and
 * InputUiController patches the affected rows. The static per-connection dictionaries are shared
 * with InputUiController, which reads the filter text from them.
 */
using Torlavan.Api;
using Torlavan.Api.Configuration;
using Torlavan.Api.Input;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan.Api.UI;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Torlavan4X.Core.Features.Input;

/// <summary>
/// Keybind settings feature:
/// - Dedicated keybind settings page (search + grouped table)
/// - Per-action capture modal (click-to-bind) with conflict preview
/// - Per-action reset override
///
/// Notes:
/// - Settings persist via IUserSettingsService overrides.
/// </summary>
[FeatureAttribute("torlavan4x.core.input_settings")]
[FeatureDependencyAttribute(typeof(CoreFeature))]
public sealed class InputSettingsFeature : IFeature
{
    /// <summary>
    /// A view id and view type kept per connection; the shown code only ever removes entries, in
    /// MarkClosed and ClearConnectionState.
    /// </summary>
    internal sealed record ReturnView(string ViewId, ViewType Type);

    /// <summary>
    /// Static maps keyed by ConnectionId, so every instance shares them, and OnDisable leaves them
    /// untouched.
    /// </summary>
    internal static readonly Dictionary<string, bool> OpenByConnection = new();
    internal static readonly Dictionary<string, string> FilterTextByConnection = new();
    internal static readonly Dictionary<string, ReturnView> ReturnViewByConnection = new();
    /// <summary>
    /// Null before OnEnable and after OnDisable; every caller goes through Ui?., so settings still
    /// save while disabled but no grid or row patch is sent.
    /// </summary>
    public static InputUiController Ui { get; private set; }

    public void OnEnable(IFeatureContext context)
    {
        Ui = new InputUiController();
    }

    public void OnDisable()
    {
        Ui = null;
    }

    /// <summary>
    /// Unlike ClearConnectionState, this keeps the stored filter text, so the search term is still
    /// there when the page is reloaded for that connection.
    /// </summary>
    internal static void MarkClosed(string connectionId)
    {
        ReturnViewByConnection.Remove(connectionId);
        OpenByConnection[connectionId] = false;
    }

    internal static void ClearConnectionState(string connectionId)
    {
        ReturnViewByConnection.Remove(connectionId);
        FilterTextByConnection.Remove(connectionId);
        OpenByConnection[connectionId] = false;
    }


    #region Commands

    [ModCommand("core.keybind_set_filter", requiredRole: PlayerRole.Player)]
    private void SetKeybindFilter(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        // A payload that yields no value is stored as an empty filter rather than null, so
        // ReloadKeybindSettings always gets a string.
        var text = UiPayloadParser.TryParseInputValue(payload) ?? "";
        FilterTextByConnection[ctx.ConnectionId] = text;

        // Rebuilds the whole grid with the new filter and also writes the text back into the
        // search box.
        Ui?.ReloadKeybindSettings(featureContext: featureContext, ctx: ctx);
    }

    [ModCommand("core.keybind_reset", requiredRole: PlayerRole.Player)]
    private void ResetKeybindOverrideCompat(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        // Compatibility handler for legacy clients while rolling updates.
        ResetKeybindOverride(featureContext: featureContext, ctx: ctx, payload: payload);
    }

    [ModCommand("core.keybind_bind", requiredRole: PlayerRole.Player)]
    private void StartKeybindCaptureCompat(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        // Compatibility handler for legacy clients while rolling updates.
        // Older/current BaseTemplate may emit core.keybind_bind for per-row Bind.
        StartKeybindCapture(featureContext: featureContext, ctx: ctx, payload: payload);
    }

    [ModCommand("core.input.start_capture", requiredRole: PlayerRole.Player)]
    private void StartKeybindCapture(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        var actionId = TryExtractActionId(payload);
        // A payload with no usable action id sends nothing, so the modal stays closed.
        if (string.IsNullOrWhiteSpace(actionId)) return;

        // The action id travels in CloseCommandPayload so the modal's close command knows which
        // row it belongs to; the conflict alert is hidden and cleared so a message from an earlier
        // attempt does not show.
        var ops = new List<object>
        {
            new { scope = "keybind_capture_modal", property = "IsVisible", value = true },
            new { scope = "keybind_capture_modal", property = "CloseCommandPayload", value = new { actionId } },
            new { scope = "keybind_capture_conflict_alert", property = "IsVisible", value = false },
            new { scope = "keybind_capture_conflict_alert", property = "Message", value = "" },
        };

        featureContext.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { ops });
    }

    [ModCommand("core.input.capture_cancel", requiredRole: PlayerRole.Player)]
    private void CancelKeybindCapture(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        // Only hides the modal and alert; no binding or override is touched.
        var ops = new List<object>
        {
            new { scope = "keybind_capture_modal", property = "IsVisible", value = false },
            new { scope = "keybind_capture_conflict_alert", property = "IsVisible", value = false },
            new { scope = "keybind_capture_conflict_alert", property = "Message", value = "" },
        };

        featureContext.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { ops });
    }

    [ModCommand("core.input.set_binding", requiredRole: PlayerRole.Player)]
    private void SetKeybindBinding(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        // Expected shape:
        // { "actionId": "...", "key": "W" | null, "mouse": "MB3"|"ScrollUp" | null, "modifiers": ["Ctrl","Shift",...] }
        // or PascalCase keys { "ActionId": "...", "Key": ..., "Mouse": ..., "Modifiers": [...] }
        if (!TryParseSetBindingPayload(payload, out var actionId, out var key, out var mouse, out var modifiers))
            return;

        // actionId must be a non-empty, canonical string (caller provides it)
        if (string.IsNullOrWhiteSpace(actionId))
            return;

        // Definitions (for conflict detection)
        var defs = (ctx.Services.GetService(typeof(IInputDefinitionsService)) as IInputDefinitionsService)?.GetDefinitions(ctx.PlayerId)
        ?? new InputDefinitionsPayload();

        // Normalize modifiers for comparison and storage
        var normalizedMods = NormalizeModifiers(modifiers);

        // Conflict check: same trigger already bound to another action
        var conflict = FindBindingConflict(defs, actionId, key, mouse, normalizedMods);

        // The conflict is found against the definitions as returned for this player, and the
        // action being rebound is skipped, so rebinding an action to its own current trigger never
        // counts as a conflict.
        if (conflict is not null)
        {
            // Esc override: force override the target action's default trigger.
            if (!string.IsNullOrWhiteSpace(key) && string.Equals(key, "Escape", System.StringComparison.OrdinalIgnoreCase))
            {
                // A missing settings service drops the request silently, and the modal stays open.
                var userSettingsSvcEsc = ctx.Services.GetService(typeof(IUserSettingsService)) as IUserSettingsService;
                if (userSettingsSvcEsc is null) return;

                // 1) Clear conflicting definition-default so it no longer triggers.
                // This is stored as an override with HasKey=true and Key=null, which explicitly unbinds the action.
                userSettingsSvcEsc.SetInputBindingOverride(ctx.PlayerId, conflict.Id, new InputBindingOverride
                {
                    HasKey = true,
                    Key = null,
                    HasModifiers = true,
                    Modifiers = new List<string>(),
                    HasMouse = false
                });

                // 2) Apply new override for target action.
                var ov = new InputBindingOverride
                {
                    HasKey = true,
                    Key = key,
                    HasMouse = true,
                    Mouse = string.IsNullOrWhiteSpace(mouse) ? null : mouse,
                    HasModifiers = true,
                    Modifiers = normalizedMods.ToList()
                };

                // Both overrides are written before the single Save call, so the unbinding of the
                // other action and the new binding are persisted together. The parser clears mouse
                // whenever a key is present, so Mouse ends up null here.
                userSettingsSvcEsc.SetInputBindingOverride(ctx.PlayerId, actionId, ov);
                userSettingsSvcEsc.Save(ctx.PlayerId);

                // Fresh definitions go to the player before the rows are patched; PatchKeybindRow
                // reads the services again itself.
                SendInputDefinitions(featureContext, ctx);

                // Patch single rows (avoid full rebuild)
                Ui?.PatchKeybindRow(featureContext, ctx, conflict.Id, preferModalClose: false);
                // The conflicting row is patched without closing the modal, then the target row
                // closes it, so one patch message per row is sent.
                Ui?.PatchKeybindRow(featureContext, ctx, actionId, preferModalClose: true);
                return;
            }

            // For any non-Escape conflict nothing is stored and the modal stays open showing the
            // other action's display name, e.g. "Already bound to: Move Forward".
            var alert = new List<object>
            {
                new { scope = "keybind_capture_conflict_alert", property = "IsVisible", value = true },
                new { scope = "keybind_capture_conflict_alert", property = "Message", value = $"Already bound to: {conflict.DisplayName}" },
            };

            featureContext.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { ops = alert });
            return;
        }

        // Both HasKey and HasMouse are set, so the new trigger replaces the default on both
        // fields. For example, mouse "MB3" on an action defaulting to key W stores Key null and
        // Mouse "MB3", which removes W.
        var userSettingsSvc = ctx.Services.GetService(typeof(IUserSettingsService)) as IUserSettingsService;
        if (userSettingsSvc is null) return;

        // NOTE: Esc is a valid bindable input. We store it as a normal override.

        var localOverride = new InputBindingOverride
        {
            HasKey = true,
            Key = string.IsNullOrWhiteSpace(key) ? null : key,
            HasMouse = true,
            Mouse = string.IsNullOrWhiteSpace(mouse) ? null : mouse,
            HasModifiers = true,
            Modifiers = normalizedMods.ToList()
        };

        // SetInputBindingOverride replaces any earlier override for this action; Save then
        // persists the player's settings.
        userSettingsSvc.SetInputBindingOverride(ctx.PlayerId, actionId, localOverride);
        userSettingsSvc.Save(ctx.PlayerId);

        // Refresh authoritative bindings on client.
        SendInputDefinitions(featureContext, ctx);

        // Patch this action row and close modal.
        Ui?.PatchKeybindRow(featureContext, ctx, actionId, preferModalClose: true);
    }

    [ModCommand("core.input.reset_binding", requiredRole: PlayerRole.Player)]
    private void ResetKeybindOverride(IFeatureContext featureContext, CommandContext ctx, object payload)
    {
        var actionId = TryExtractActionId(payload);
        if (string.IsNullOrWhiteSpace(actionId)) return;

        // As in SetKeybindBinding, a missing settings service ends the command without any client
        // update.
        var userSettingsSvc = ctx.Services.GetService(typeof(IUserSettingsService)) as IUserSettingsService;
        if (userSettingsSvc is null) return;

        // NOTE:
        // IUserSettingsService.SetInputBindingOverride treats null <action,override> as "remove override".
        userSettingsSvc.SetInputBindingOverride(ctx.PlayerId, actionId, null);
        userSettingsSvc.Save(ctx.PlayerId);

        // Sent before the row patch so the client's bindings already reflect the default when the
        // row shows it.
        SendInputDefinitions(featureContext, ctx);

        // Patch row: hide Reset, restore effective display.
        Ui?.PatchKeybindRow(featureContext, ctx, actionId, preferModalClose: false);
    }
    #endregion

    #region Helpers

    private static void SendInputDefinitions(IFeatureContext featureContext, CommandContext ctx)
    {
        var defsSvc = ctx.Services.GetService(typeof(IInputDefinitionsService)) as IInputDefinitionsService;
        if (defsSvc is not null)
        {
            // Goes to the player through SendToPlayer, unlike the UI patches, which go to the
            // single calling connection; with no definitions service nothing is sent.
            featureContext.Network.SendToPlayer(ctx.PlayerId, "Input.Definitions", defsSvc.GetDefinitions(ctx.PlayerId));
        }
    }

    private static InputActionDefinition? FindBindingConflict(
        InputDefinitionsPayload definitions,
        string actionId,
        string key,
        string mouse,
        IReadOnlyList<string> normalizedMods)
    {
        // Returns the first matching action in definition order, so when several actions share the
        // trigger only that first one is reported or unbound.
        foreach (var a in definitions.Actions)
        {
            if (string.Equals(a.Id, actionId, System.StringComparison.OrdinalIgnoreCase))
                continue;

            var b = a.Binding;
            if (BindingMatches(binding: b, key: key, mouse: mouse, normalizedMods: normalizedMods))
                return a;
        }

        return null;
    }

    private static bool BindingMatches(
        InputActionBinding binding,
        string key,
        string mouse,
        IReadOnlyList<string> normalizedMods)
    {
        // normalize binding
        var bKey = string.IsNullOrWhiteSpace(binding.Key) ? null : binding.Key;
        // Blank and null both become null, so a definition with Key "" and one with Key null
        // compare equal.
        var bMouse = string.IsNullOrWhiteSpace(binding.Mouse) ? null : binding.Mouse;

        var tKey = string.IsNullOrWhiteSpace(key) ? null : key;
        var tMouse = string.IsNullOrWhiteSpace(mouse) ? null : mouse;

        if (!string.Equals(bKey, tKey, System.StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.Equals(bMouse, tMouse, System.StringComparison.OrdinalIgnoreCase)) return false;

        // The stored modifiers are normalized on every call, but the caller's list must already be
        // normalized, because the lists are compared position by position. For example, stored
        // ["shift","Control"] becomes ["Ctrl","Shift"], which matches ["Ctrl","Shift"].
        var bMods = NormalizeModifiers(binding.Modifiers ?? new List<string>());
        if (bMods.Count != normalizedMods.Count) return false;
        for (int i = 0; i < bMods.Count; i++)
        {
            if (!string.Equals(bMods[i], normalizedMods[i], System.StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Maps aliases (Control to Ctrl, Meta to Super), trims and drops blanks, removes duplicates
    /// case-insensitively, then sorts Ctrl, Shift, Alt, Super, with unknown names after them in
    /// alphabetical order. For example, [" meta", "Ctrl", "control", "Fn"] gives ["Ctrl", "Super",
    /// "Fn"].
    /// </summary>
    private static List<string> NormalizeModifiers(IEnumerable<string> mods)
    {
        static string Canon(string m)
        {
            if (string.IsNullOrWhiteSpace(m)) return string.Empty;
            m = m.Trim();
            if (string.Equals(m, "Control", System.StringComparison.OrdinalIgnoreCase)) return "Ctrl";
            if (string.Equals(m, "Ctrl", System.StringComparison.OrdinalIgnoreCase)) return "Ctrl";
            if (string.Equals(m, "Meta", System.StringComparison.OrdinalIgnoreCase)) return "Super";
            if (string.Equals(m, "Super", System.StringComparison.OrdinalIgnoreCase)) return "Super";
            if (string.Equals(m, "Shift", System.StringComparison.OrdinalIgnoreCase)) return "Shift";
            if (string.Equals(m, "Alt", System.StringComparison.OrdinalIgnoreCase)) return "Alt";
            // Unrecognized modifiers are kept trimmed but in the casing sent, so they are stored
            // as given.
            return m;
        }

        static int Rank(string m)
        {
            // Canonical order: Ctrl, Shift, Alt, Super
            if (string.Equals(m, "Ctrl", System.StringComparison.OrdinalIgnoreCase)) return 0;
            if (string.Equals(m, "Shift", System.StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(m, "Alt", System.StringComparison.OrdinalIgnoreCase)) return 2;
            if (string.Equals(m, "Super", System.StringComparison.OrdinalIgnoreCase)) return 3;
            // Ranking unknown names at 100 puts them after all four known modifiers; ThenBy then
            // orders them among themselves.
            return 100;
        }

        // A null sequence yields an empty list, so callers can always count and index the result.
        if (mods is null) return new List<string>();

        return mods
            .Select(Canon)
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .OrderBy(Rank)
            .ThenBy(m => m, System.StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static bool TryParseSetBindingPayload(
        object payload,
        out string actionId,
        out string? key,
        out string? mouse,
        out List<string> modifiers)
    {
        // The out values are set up front so callers get empty defaults whenever the method
        // returns false.
        actionId = string.Empty;
        key = null;
        mouse = null;
        modifiers = new List<string>();

        if (payload is null)
            return false;

        // Most mod commands arrive as JsonElement; handle that first.
        if (payload is JsonElement je && je.ValueKind == JsonValueKind.Object)
        {
            // JsonElement property lookup is case-sensitive, so each name is tried camelCase first
            // and then PascalCase. The action id may also arrive as id or Id, and values that are
            // not strings are ignored.
            if (je.TryGetProperty("actionId", out var a1) && a1.ValueKind == JsonValueKind.String)
                actionId = a1.GetString() ?? "";
            else if (je.TryGetProperty("ActionId", out var a2) && a2.ValueKind == JsonValueKind.String)
                actionId = a2.GetString() ?? "";
            else if (je.TryGetProperty("id", out var a3) && a3.ValueKind == JsonValueKind.String)
                actionId = a3.GetString() ?? "";
            else if (je.TryGetProperty("Id", out var a4) && a4.ValueKind == JsonValueKind.String)
                actionId = a4.GetString() ?? "";

            if (je.TryGetProperty("key", out var k1) && k1.ValueKind == JsonValueKind.String)
                key = k1.GetString();
            else if (je.TryGetProperty("Key", out var k2) && k2.ValueKind == JsonValueKind.String)
                key = k2.GetString();

            if (je.TryGetProperty("mouse", out var m1) && m1.ValueKind == JsonValueKind.String)
                mouse = m1.GetString();
            else if (je.TryGetProperty("Mouse", out var m2) && m2.ValueKind == JsonValueKind.String)
                mouse = m2.GetString();

            // If a camelCase modifiers array is present, a PascalCase Modifiers array is ignored;
            // non-string and blank entries are dropped in both cases.
            if (je.TryGetProperty("modifiers", out var mods1) && mods1.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in mods1.EnumerateArray())
                {
                    if (el.ValueKind == JsonValueKind.String)
                    {
                        var ms = el.GetString();
                        if (!string.IsNullOrWhiteSpace(ms))
                            modifiers.Add(ms);
                    }
                }
            }
            else if (je.TryGetProperty("Modifiers", out var mods2) && mods2.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in mods2.EnumerateArray())
                {
                    if (el.ValueKind == JsonValueKind.String)
                    {
                        var ms = el.GetString();
                        if (!string.IsNullOrWhiteSpace(ms))
                            modifiers.Add(ms);
                    }
                }
            }

            // A request must carry a key or a mouse trigger; modifiers alone are rejected.
            if (string.IsNullOrWhiteSpace(key) && string.IsNullOrWhiteSpace(mouse))
                return false;

            // IMPORTANT: keep key and mouse mutually exclusive.
            // If a client ever sends both, prefer key (keyboard) and clear mouse.
            if (!string.IsNullOrWhiteSpace(key))
                mouse = null;
            // This runs after the key check, so it only fires when the key was blank; it turns a
            // whitespace-only key into null.
            if (!string.IsNullOrWhiteSpace(mouse))
                key = null;

            // A key never doubles as its own modifier.
            if (!string.IsNullOrWhiteSpace(key) && modifiers.Count > 0)
            {
                // The raw comparison is case-insensitive, so key "Shift" with modifiers
                // ["shift","Ctrl"] leaves ["Ctrl"].
                var filtered = new List<string>();
                foreach (var mod in modifiers)
                {
                    if (!string.Equals(mod, key, System.StringComparison.OrdinalIgnoreCase))
                        filtered.Add(mod);
                }
                modifiers = filtered;
            }

            // Everything above is parsed first, but a missing action id still makes the whole
            // payload invalid.
            return !string.IsNullOrWhiteSpace(actionId);
        }

        // Payloads that are not a JSON object, including plain strings, are rejected here.
        return false;
    }

    private static string? TryExtractActionId(object payload)
    {
        if (payload is null) return null;

        // Accepts a bare action id string, a JSON string, or an object with a camelCase actionId
        // or id; actionId wins when both are present.
        if (payload is string s) return s;

        if (payload is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.String)
                return je.GetString();

            if (je.ValueKind == JsonValueKind.Object)
            {
                if (je.TryGetProperty("actionId", out var a) && a.ValueKind == JsonValueKind.String)
                    return a.GetString();

                if (je.TryGetProperty("id", out var b) && b.ValueKind == JsonValueKind.String)
                    return b.GetString();
            }
        }

        return null;
    }

    #endregion

    }

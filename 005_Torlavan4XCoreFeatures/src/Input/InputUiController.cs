/*
 * Builds UI.Patch messages for the keybind settings page and sends them to the calling connection.
 * One method reloads the whole grid, using the filter text that InputSettingsFeature keeps per
 * connection. The other refreshes one action's row by merging its definition default with the
 * player's stored override. Both read definitions and overrides from the services on every call,
 * so they show whatever has been saved by then.
 */
using Torlavan.Api;
using Torlavan.Api.Configuration;
using Torlavan.Api.Input;
using Torlavan.Api.UI;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Torlavan4X.Core.Features.Input;

public sealed class InputUiController
{
    public void ReloadKeybindSettings(IFeatureContext featureContext, CommandContext ctx)
    {
        // Connections that never set a filter get an empty one.
        var filter = InputSettingsFeature.FilterTextByConnection.TryGetValue(ctx.ConnectionId, out var v) ? v : "";

        var defs = (ctx.Services.GetService(typeof(IInputDefinitionsService)) as IInputDefinitionsService)?.GetDefinitions(ctx.PlayerId)
                   ?? new InputDefinitionsPayload();

        var overrides = (ctx.Services.GetService(typeof(IUserSettingsService)) as IUserSettingsService)
            ?.GetInputBindingOverrides(ctx.PlayerId).Keys?.ToList();

        var vm = new KeybindSettingsViewModel { FilterText = filter };
        var rows = vm.BuildRows(defs, overrides);

        var ops = new List<object>
        {
            new { scope = "keybind_search", property = "Value", value = filter },
            new { scope = "keybind_grid", property = "Rows", value = rows }
        };

        featureContext.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { ops });
    }

    public void PatchKeybindRow(IFeatureContext featureContext, CommandContext ctx, string actionId, bool preferModalClose)
    {
        var defs = (ctx.Services.GetService(typeof(IInputDefinitionsService)) as IInputDefinitionsService)?.GetDefinitions(ctx.PlayerId)
                   ?? new InputDefinitionsPayload();

        // An action id that is not in the definitions sends no patch at all.
        var action = defs.Actions.FirstOrDefault(a => string.Equals(a.Id, actionId, System.StringComparison.OrdinalIgnoreCase));
        if (action is null) return;

        // Compute effective overridden state for lock UX
        var overrides = (ctx.Services.GetService(typeof(IUserSettingsService)) as IUserSettingsService)
            ?.GetInputBindingOverrides(ctx.PlayerId);

        bool isOverride = overrides?.ContainsKey(actionId) == true;

        // Effective binding for display
        var effective = action.Binding;
        if (overrides is not null && overrides.TryGetValue(actionId, out var o) && o is not null)
        {
            // Each field takes the override only when its Has flag is set. For example, default
            // Ctrl+S with HasKey true, Key null, HasModifiers true and an empty list gives no key
            // or modifiers, which displays as "Unbound".
            effective = new InputActionBinding
            {
                Key = o.HasKey ? o.Key : action.Binding.Key,
                Mouse = o.HasMouse ? o.Mouse : action.Binding.Mouse,
                Modifiers = o.HasModifiers ? (o.Modifiers ?? new List<string>()) : (action.Binding.Modifiers ?? new List<string>())
            };
        }

        // Scopes are built from the action id, so the row's element names must follow the
        // kb_binding_ and kb_reset_ pattern.
        var ops = new List<object>
        {
            new { scope = $"kb_binding_{actionId}", property = "Text", value = FormatBinding(effective) },
            new { scope = $"kb_reset_{actionId}", property = "IsVisible", value = isOverride },
            new { scope = $"kb_reset_{actionId}", property = "IsEnabled", value = isOverride },
        };

        if (preferModalClose)
        {
            ops.Add(new { scope = "keybind_capture_modal", property = "IsVisible", value = false });
            ops.Add(new { scope = "keybind_capture_conflict_alert", property = "IsVisible", value = false });
            ops.Add(new { scope = "keybind_capture_conflict_alert", property = "Message", value = "" });
        }

        featureContext.Network.SendToConnection(ctx.ConnectionId, "UI.Patch", new { ops });
    }

    private static string FormatBinding(InputActionBinding binding)
    {
        var mods = binding.Modifiers is { Count: > 0 } ? string.Join("+", binding.Modifiers) : string.Empty;
        // The key is shown in preference to the mouse, and modifiers are only prefixed when a key
        // or mouse exists. For example, ["Ctrl","Shift"] with W gives "Ctrl+Shift+W", while
        // modifiers with neither give "Unbound".
        var keyOrMouse = !string.IsNullOrWhiteSpace(binding.Key) ? binding.Key :
                         !string.IsNullOrWhiteSpace(binding.Mouse) ? binding.Mouse : null;

        if (string.IsNullOrWhiteSpace(keyOrMouse))
            return "Unbound";
        return string.IsNullOrWhiteSpace(mods) ? keyOrMouse : $"{mods}+{keyOrMouse}";
    }
}

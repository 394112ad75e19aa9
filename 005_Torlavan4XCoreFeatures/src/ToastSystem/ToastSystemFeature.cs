/*
 * Owns a single ToastManager. It is built on enable from the context's events, network, logger and
 * world, started, exposed statically, and disposed on disable. Client commands dismiss a toast or
 * edit the caller's per-player preferences (muted event types, global mute, default duration), and
 * each replies only to the calling connection. A console command pushes a test toast through the
 * manager.
 */
using Torlavan.Api;
using Torlavan.Api.Console;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.ToastSystem.Components;
using Torlavan4X.Core.Features.ToastSystem.Systems;
using System.Text.Json;

namespace Torlavan4X.Core.Features.ToastSystem;

[Feature("torlavan4x.core.toast_system")]
[FeatureDependency(typeof(CoreFeature))]
public sealed class ToastSystemFeature : IFeature
{
    /// <summary>
    /// Static so other code can reach the manager through Manager. It is null before OnEnable and
    /// after OnDisable.
    /// </summary>
    private static ToastManager? _toastManager;
    public static ToastManager? Manager => _toastManager;

    public void OnEnable(IFeatureContext context)
    {
        // context.World is passed both as IGameLoop and as itself. The cast yields null if the
        // world does not implement IGameLoop.
        _toastManager = new ToastManager(
            context.Events,
            context.Network,
            context.Logger,
            context.World as IGameLoop,
            context.World);

        _toastManager.Start();

        context.Logger.Debug("ToastSystem", "Toast system enabled.");
    }

    public void OnDisable()
    {
        _toastManager?.Dispose();
        _toastManager = null;
    }

    [ModCommand("core.toast.dismiss", requiredRole: PlayerRole.Observer)]
    private void DismissToast(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (payload is not JsonElement json) return;

        var id = json.TryGetProperty("id", out var idProp)
            ? idProp.GetString() : null;
        if (string.IsNullOrEmpty(id)) return;

        // Only echoes the id back to the caller; nothing is removed from the manager here.
        context.Network.SendToConnectionAsync(ctx.ConnectionId, "Toast.Dismissed", new { Id = id });
    }

    [ModCommand("core.toast.mute_type", requiredRole: PlayerRole.Observer)]
    private void MuteType(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (payload is not JsonElement json) return;

        var eventTypeId = json.TryGetProperty("event_type_id", out var etProp)
            ? etProp.GetInt32() : -1;
        // A missing property maps to -1 and is ignored, as is any other negative id.
        if (eventTypeId < 0) return;

        var prefs = ToastManager.GetPreferences(ctx.PlayerId);
        // Acts as a toggle. Remove returns false when the type was not muted, and the type is then
        // added, so sending the same id twice unmutes it.
        if (!prefs.MutedEventTypes.Remove(eventTypeId))
            prefs.MutedEventTypes.Add(eventTypeId);

        context.Network.SendToConnectionAsync(ctx.ConnectionId, "Toast.PreferencesUpdated",
            new { MutedEventTypes = prefs.MutedEventTypes.ToArray(), prefs.GlobalMute });
    }

    [ModCommand("core.toast.toggle_global_mute", requiredRole: PlayerRole.Observer)]
    private void ToggleGlobalMute(IFeatureContext context, CommandContext ctx, object? _)
    {
        var prefs = ToastManager.GetPreferences(ctx.PlayerId);
        prefs.GlobalMute = !prefs.GlobalMute;

        context.Network.SendToConnectionAsync(ctx.ConnectionId, "Toast.PreferencesUpdated",
            new { MutedEventTypes = prefs.MutedEventTypes.ToArray(), prefs.GlobalMute });
    }

    [ModCommand("core.toast.set_duration", requiredRole: PlayerRole.Observer)]
    private void SetDuration(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (payload is not JsonElement json) return;

        var ms = json.TryGetProperty("duration_ms", out var msProp)
            ? msProp.GetInt32() : -1;
        // Accepts 1000 to 30000 ms inclusive. A missing property gives -1, and values like 500 or
        // 45000 also leave preferences unchanged.
        if (ms < 1000 || ms > 30000) return;

        var prefs = ToastManager.GetPreferences(ctx.PlayerId);
        prefs.DefaultDurationMs = ms;

        context.Network.SendToConnectionAsync(ctx.ConnectionId, "Toast.PreferencesUpdated",
            new { MutedEventTypes = prefs.MutedEventTypes.ToArray(), prefs.GlobalMute, prefs.DefaultDurationMs });
    }

    [ConsoleCommand("debug.toast", "Shows a test toast notification", "debug.toast [message]", PlayerRole.Observer)]
    public string TestToast(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (_toastManager is null)
            return "ToastManager not available.";

        // Arguments are joined with single spaces, so "debug.toast hello world" shows "hello
        // world".
        var msg = args.Count > 0 ? string.Join(" ", args) : "This is a test toast notification.";

        // A millisecond timestamp plus a GUID keeps the ids of test toasts sent within the same
        // millisecond distinct.
        var toast = new ToastDto
        {
            Id = $"test_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{Guid.NewGuid():N}",
            Severity = "info",
            Title = "Test Toast",
            Message = msg,
            Persistent = false,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };

        _toastManager.ShowToast(toast);
        return $"Test toast sent: {msg}";
    }
}

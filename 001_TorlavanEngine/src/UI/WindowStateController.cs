/*
 * Provides minimize, maximize, restore, close and toggle actions for windows by driving
 * WindowRegistrySystem. Each action first checks that the window exists and returns true without
 * doing anything if the window is already in the requested state. Otherwise it updates the state
 * through the registry system, which broadcasts "Window.StateChanged", and then broadcasts its own
 * "Window.Action" event naming the action. False is returned only when the window Id is unknown,
 * and Close always returns true.
 */
using Torlavan.Api;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan.Engine.UI.Systems;

namespace Torlavan.Engine.UI;

/// <summary>
/// Controls window state changes (minimize/maximize/restore) and broadcasts
/// state changes to all connected clients.
/// </summary>
public class WindowStateController
{
    private readonly WindowRegistrySystem _registrySystem;
    private readonly INetworkService _network;
    private readonly IGameLogger _logger;

    public WindowStateController(WindowRegistrySystem registrySystem, INetworkService network, IGameLogger logger)
    {
        _registrySystem = registrySystem;
        _network = network;
        _logger = logger;
    }

    /// <summary>
    /// Minimizes the specified window.
    /// </summary>
    public bool Minimize(string windowId)
    {
        if (!_registrySystem.WindowRegistry.TryGet(windowId, out var entry))
        {
            _logger.Warn("WindowState", $"Cannot minimize unknown window: {windowId}");
            return false;
        }

        // An already-minimized window returns true without any event or broadcast.
        if (entry.State == Api.UI.Serialization.WindowState.Minimized)
            return true;

        // Minimizing does not refocus, so Z-order and active flags stay unchanged.
        _registrySystem.UpdateWindowState(windowId, Api.UI.Serialization.WindowState.Minimized);
        BroadcastStateChange(windowId, "Minimized");
        _logger.Debug("WindowState", $"Minimized window: {windowId}");
        return true;
    }

    /// <summary>
    /// Maximizes the specified window.
    /// </summary>
    public bool Maximize(string windowId)
    {
        if (!_registrySystem.WindowRegistry.TryGet(windowId, out var entry))
        {
            _logger.Warn("WindowState", $"Cannot maximize unknown window: {windowId}");
            return false;
        }

        if (entry.State == Api.UI.Serialization.WindowState.Maximized)
            return true;

        _registrySystem.UpdateWindowState(windowId, Api.UI.Serialization.WindowState.Maximized);
        // The state is updated before focusing, so clients receive two "Window.StateChanged"
        // broadcasts (state change, then raised Z and active flag), followed by "Window.Action"
        // with "Maximized".
        _registrySystem.FocusWindow(windowId);
        BroadcastStateChange(windowId, "Maximized");
        _logger.Debug("WindowState", $"Maximized window: {windowId}");
        return true;
    }

    /// <summary>
    /// Restores the specified window to normal size.
    /// </summary>
    public bool Restore(string windowId)
    {
        if (!_registrySystem.WindowRegistry.TryGet(windowId, out var entry))
        {
            _logger.Warn("WindowState", $"Cannot restore unknown window: {windowId}");
            return false;
        }

        if (entry.State == Api.UI.Serialization.WindowState.Normal)
            return true;

        _registrySystem.UpdateWindowState(windowId, Api.UI.Serialization.WindowState.Normal);
        _registrySystem.FocusWindow(windowId);
        // The action is sent as "Restored", not as the state name "Normal".
        BroadcastStateChange(windowId, "Restored");
        _logger.Debug("WindowState", $"Restored window: {windowId}");
        return true;
    }

    /// <summary>
    /// Closes the specified window.
    /// </summary>
    public bool Close(string windowId)
    {
        // No existence check is made here. For an unknown Id, the unregister does nothing, but
        // "Closed" is still broadcast and true is returned.
        _registrySystem.UnregisterWindow(windowId);
        BroadcastStateChange(windowId, "Closed");
        _logger.Debug("WindowState", $"Closed window: {windowId}");
        return true;
    }

    /// <summary>
    /// Toggles the minimize state of a window.
    /// </summary>
    public bool ToggleMinimize(string windowId)
    {
        if (!_registrySystem.WindowRegistry.TryGet(windowId, out var entry))
            return false;

        // Only a minimized window is restored. From Maximized or Normal, this call minimizes.
        return entry.State == Api.UI.Serialization.WindowState.Minimized
            ? Restore(windowId)
            : Minimize(windowId);
    }

    /// <summary>
    /// Toggles the maximize state of a window.
    /// </summary>
    public bool ToggleMaximize(string windowId)
    {
        if (!_registrySystem.WindowRegistry.TryGet(windowId, out var entry))
            return false;

        // Only a maximized window is restored. A minimized window is maximized directly.
        return entry.State == Api.UI.Serialization.WindowState.Maximized
            ? Restore(windowId)
            : Maximize(windowId);
    }

    /// <summary>
    /// Broadcasts a window state change to all connected clients.
    /// </summary>
    private void BroadcastStateChange(string windowId, string action)
    {
        // Blocks until the async broadcast completes, so callers see each event sent before the
        // action returns.
        _network.BroadcastEventAsync("Window.Action", new WindowActionPayload
        {
            WindowId = windowId,
            Action = action
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Action carries one of "Minimized", "Maximized", "Restored" or "Closed".
    /// </summary>
    public class WindowActionPayload
    {
        public string WindowId { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty;
    }
}

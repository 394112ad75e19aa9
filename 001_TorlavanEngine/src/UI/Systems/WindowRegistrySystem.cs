/*
 * Stores window entries in a shared WindowRegistry and keeps the desktop Z-order and focus flags
 * in step. Entries are immutable: every change builds a copy with `with` and re-registers it under
 * the same Id. Each change raises a local event and then broadcasts to clients, blocking until the
 * network send completes. New windows take increasing Z values from a counter, and focusing lifts
 * a window above the current maximum while clearing IsActive on all others. Update does nothing,
 * so changes happen only through direct calls to these methods.
 */
using Torlavan.Api;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;

namespace Torlavan.Engine.UI.Systems;

/// <summary>
/// Manages window lifecycle for the desktop UI paradigm.
/// Handles registration, unregistration, Z-order, and state transitions.
/// Broadcasts window state changes to connected clients.
/// </summary>
[RunPhase(SystemRunPhase.LateUpdate)]
public class WindowRegistrySystem : ISystem
{
    /// <summary>
    /// The same registry instance is exposed through WindowRegistry, and WindowStateController
    /// reads entries from it before calling back into this system.
    /// </summary>
    private readonly WindowRegistry _registry;
    private readonly INetworkService _network;
    private readonly IGameLogger _logger;

    public WindowRegistry WindowRegistry => _registry;

    public event Action<WindowEntry>? WindowRegistered;
    public event Action<string>? WindowUnregistered;
    public event Action<WindowEntry>? WindowStateChanged;

    /// <summary>
    /// Starts at 1 and is post-incremented per registration. FocusWindow also pushes it past the
    /// focused Z so that a later window opens on top.
    /// </summary>
    private int _nextZIndex = 1;

    public WindowRegistrySystem(WindowRegistry registry, INetworkService network, IGameLogger logger)
    {
        _registry = registry;
        _network = network;
        _logger = logger;
    }

    /// <summary>
    /// Registers a new window from a WindowDefinition.
    /// </summary>
    public void RegisterWindow(WindowDefinition definition)
    {
        // An empty Id is rejected with a warning: nothing is stored, and no event or broadcast is
        // sent.
        if (string.IsNullOrEmpty(definition.Id))
        {
            _logger.Warn("WindowRegistry", "Cannot register window with null or empty Id");
            return;
        }

        // A null title is stored as empty. With three registrations, the windows get ZIndex 1, 2
        // and 3.
        var entry = new WindowEntry(
            Id: definition.Id,
            Title: definition.Title ?? string.Empty,
            Icon: definition.Icon,
            State: definition.State,
            ZIndex: _nextZIndex++,
            IsActive: definition.IsActive
        );

        // The same Register call is used below to store updated copies of existing entries.
        _registry.Register(entry);
        WindowRegistered?.Invoke(entry);
        BroadcastWindowState(entry);
        _logger.Debug("WindowRegistry", $"Registered window: {entry.Id}");
    }

    /// <summary>
    /// Unregisters a window by its ID.
    /// </summary>
    public void UnregisterWindow(string windowId)
    {
        // The event and broadcast are sent only when the registry reports a removal, so an unknown
        // Id is a silent no-op.
        if (_registry.Unregister(windowId))
        {
            WindowUnregistered?.Invoke(windowId);
            _network.BroadcastEventAsync("Window.Unregistered", new { WindowId = windowId }).GetAwaiter().GetResult();
            _logger.Debug("WindowRegistry", $"Unregistered window: {windowId}");
        }
    }

    /// <summary>
    /// Sets the specified window as active (focused), bringing it to front.
    /// </summary>
    public void FocusWindow(string windowId)
    {
        if (!_registry.TryGet(windowId, out var entry))
        {
            _logger.Warn("WindowRegistry", $"Cannot focus unknown window: {windowId}");
            return;
        }

        // Example: with Z values 1, 2 and 3, focusing the window at 1 gives it 4, and _nextZIndex
        // becomes max(4, 5) = 5. Focusing the window already on top (Z 3) still raises it to 4.
        var maxZ = GetMaxZIndex();
        var newEntry = entry with { ZIndex = maxZ + 1, IsActive = true };
        _nextZIndex = Math.Max(_nextZIndex, newEntry.ZIndex + 1);

        // The other windows lose IsActive without any WindowStateChanged event or broadcast. Only
        // the focused entry is announced.
        DeactivateOtherWindows(windowId);
        _registry.Register(newEntry);
        WindowStateChanged?.Invoke(newEntry);
        BroadcastWindowState(newEntry);
    }

    /// <summary>
    /// Updates the state of a window (normal/minimized/maximized).
    /// </summary>
    public void UpdateWindowState(string windowId, WindowState state)
    {
        if (!_registry.TryGet(windowId, out var entry))
        {
            _logger.Warn("WindowRegistry", $"Cannot update state for unknown window: {windowId}");
            return;
        }

        var newEntry = entry with { State = state };
        _registry.Register(newEntry);
        WindowStateChanged?.Invoke(newEntry);
        BroadcastWindowState(newEntry);
    }

    /// <summary>
    /// Called each frame.
    /// </summary>
    public void Update(IWorld world, GameTime time)
    {
    }

    /// <summary>
    /// Gets all windows sorted by Z-order (ascending).
    /// </summary>
    public IReadOnlyList<WindowEntry> GetWindowsByZOrder()
    {
        // Sorts a copy of the values ascending, so the last item is the front-most window. The
        // returned list is detached from the registry.
        var list = new List<WindowEntry>(_registry.Windows.Values);
        list.Sort((a, b) => a.ZIndex.CompareTo(b.ZIndex));
        return list;
    }

    private int GetMaxZIndex()
    {
        // Starts at 0. FocusWindow only calls this after confirming an entry exists, so the result
        // reflects at least one window.
        var max = 0;
        foreach (var window in _registry.Windows.Values)
        {
            if (window.ZIndex > max)
                max = window.ZIndex;
        }
        return max;
    }

    private void DeactivateOtherWindows(string activeWindowId)
    {
        foreach (var kvp in _registry.Windows)
        {
            if (kvp.Key != activeWindowId && kvp.Value.IsActive)
            {
                var deactivated = kvp.Value with { IsActive = false };
                _registry.Register(deactivated);
            }
        }
    }

    /// <summary>
    /// Broadcasts a window state change to all connected clients.
    /// </summary>
    private void BroadcastWindowState(WindowEntry entry)
    {
        // Sends a full snapshot of the entry rather than just the changed field, and blocks until
        // the async send finishes.
        _network.BroadcastEventAsync("Window.StateChanged", new WindowStatePayload
        {
            WindowId = entry.Id,
            Title = entry.Title,
            Icon = entry.Icon,
            State = entry.State,
            ZIndex = entry.ZIndex,
            IsActive = entry.IsActive
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Payload for window state broadcast.
    /// </summary>
    public class WindowStatePayload
    {
        public string WindowId { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public Api.UI.Icon? Icon { get; set; }
        public WindowState State { get; set; }
        public int ZIndex { get; set; }
        public bool IsActive { get; set; }
    }
}

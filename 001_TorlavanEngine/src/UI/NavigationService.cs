/*
 * Drives per-connection UI navigation on the server. It resolves a view id into a widget
 * definition tree, optionally wraps it with a HUD, and strips controls the player's roles do not
 * allow. It then rebuilds the shared UI element tree from that definition and sends a "UI.Update"
 * payload to the connection. Each connection has its own snapshot, back stack and set of overlay
 * windows, and overlay changes go out separately as "UI.OverlayWindows". Connect and disconnect
 * events from the network service fill and clear this state. Every dictionary is keyed by the
 * connection id, which the public methods call the session id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Assets;
using Torlavan.Api.Network;
using Torlavan.Api.Server;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Helpers;
using Torlavan.Api.UI.Serialization;
using Torlavan.Engine.DevConsole;
using Torlavan.Engine.UI.Elements;

using Window = Torlavan.Engine.UI.Elements.Window;

namespace Torlavan.Engine.UI;

/// <summary>
/// Implements both the navigation commands and the read-only navigation state. The navigation state
/// is the current snapshot per session and the last world view. The element tree under
/// _uiSystem.Root is shared across sessions, so every change to it is made while holding
/// _uiSystem.UiTreeLock.
/// </summary>
public class NavigationService : INavigationService, INavigationState {
    private readonly INetworkService _network;
    private readonly IAssetManager _assets;
    private readonly UiSystem _uiSystem;
    private readonly IWorld _world;
    private readonly SafeModeState _safeMode;
    private readonly IPlayerPersistence _playerPersistence;
    private readonly IShellRegistry _shellRegistry;
    private readonly IShellState _shellStateReader;
    private readonly IShellStateController _shellState;

    /// <summary>
    /// Cache from connection id to player id, filled by OnPlayerConnected.
    /// GetRolesAndProfileForConnection reads it before asking the network service.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _connectionPlayerIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Current view per session, overwritten by NavigateTo, GoBack and static overlays. It is
    /// exposed directly through GetSnapshots.
    /// </summary>
    private readonly ConcurrentDictionary<string, NavigationSnapshot> _snapshots = new();
    /// <summary>
    /// Last view of type World navigated to by each session. It is written only in the non-overlay
    /// path of NavigateTo.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _lastWorldView = new(StringComparer.Ordinal);
    /// <summary>
    /// Back stack per session, bottom entry first. A List is not thread-safe, so every read or
    /// write goes through the matching per-session object from _navStackLocks.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<NavStackEntry>> _navStacks = new();
    /// <summary>
    /// One lock object per session, created on demand by GetNavStackLock and dropped on disconnect.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _navStackLocks = new();
    /// <summary>
    /// Open overlay windows per session, keyed by view id. Each inner Dictionary is itself the lock
    /// object guarding it, so every access must lock on the inner dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<string, Dictionary<string, OverlayEntry>> _overlayWindows = new(StringComparer.Ordinal);
    /// <summary>
    /// Snapshot that was current before the first static overlay opened in a session.
    /// CloseOverlayKind restores it when statics are closed, and ClearOverlayWindows discards it.
    /// </summary>
    private readonly ConcurrentDictionary<string, NavigationSnapshot> _staticOverlayRootSnapshot = new(StringComparer.Ordinal);

    public NavigationService(
        INetworkService network,
        IAssetManager assets,
        UiSystem uiSystem,
        IWorld world,
        SafeModeState safeMode,
        IPlayerPersistence playerPersistence,
        IShellRegistry shellRegistry,
        IShellState shellStateReader,
        IShellStateController shellState) {
        _network           = network;
        _assets            = assets;
        _uiSystem          = uiSystem;
        _world             = world;
        _safeMode          = safeMode;
        _playerPersistence = playerPersistence;
        _shellRegistry     = shellRegistry;
        _shellStateReader  = shellStateReader;
        _shellState        = shellState;

        // Subscribed for the service's lifetime. Connect fills the player id cache, and disconnect
        // tears down all per-connection state.
        _network.PlayerConnected    += OnPlayerConnected;
        _network.PlayerDisconnected += OnPlayerDisconnected;

    }

    /// <summary>
    /// Ignores events missing either id, so the cache never holds blank keys or values. A reconnect
    /// on the same connection id overwrites the earlier player id.
    /// </summary>
    private void OnPlayerConnected(string playerId, string connectionId) {
        if ( string.IsNullOrWhiteSpace(connectionId) ||
             string.IsNullOrWhiteSpace(playerId) ) {
            return;
        }

        _connectionPlayerIds[ connectionId ] = playerId;
    }

    /// <summary>
    /// Only the connection id is checked, because cleanup needs nothing else. Every per-connection
    /// dictionary loses its entry, and the shell state controller is told to drop the session as
    /// well.
    /// </summary>
    private void OnPlayerDisconnected(string playerId, string connectionId) {
        if ( string.IsNullOrWhiteSpace(connectionId) ) {
            return;
        }

        _connectionPlayerIds.TryRemove(connectionId, out _);
        _snapshots.TryRemove(connectionId, out _);
        _lastWorldView.TryRemove(connectionId, out _);
        _navStacks.TryRemove(connectionId, out _);
        _navStackLocks.TryRemove(connectionId, out _);
        _overlayWindows.TryRemove(connectionId, out _);
        _staticOverlayRootSnapshot.TryRemove(connectionId, out _);
        _shellState.ClearSession(connectionId);
    }

    /// <summary>
    /// Returns the live concurrent dictionary rather than a copy, so callers see later updates.
    /// </summary>
    public IReadOnlyDictionary<string, NavigationSnapshot> GetSnapshots() => _snapshots;

    public string? GetCurrentViewId(string sessionId) =>
        _snapshots.TryGetValue(sessionId, out var snapshot) ? snapshot.ViewId : null;

    public string? GetLastWorldViewId(string sessionId) =>
        _lastWorldView.TryGetValue(sessionId, out var viewId) ? viewId : null;

    /// <summary>
    /// Adds or replaces an overlay window and pushes the full overlay list to the client, focusing
    /// the new view. A blank view id or null layout is ignored.
    /// </summary>
    public void OpenOverlayWindow(
        string sessionId,
        string viewId,
        WidgetDefinition layout,
        OverlayKind kind = OverlayKind.Window) {
        if ( string.IsNullOrWhiteSpace(viewId) || layout == null ) {
            return;
        }

        // Creates the session's window map on first use, with ordinal view-id keys.
        var windows = _overlayWindows.GetOrAdd(
            sessionId,
            _ => new Dictionary<string, OverlayEntry>(StringComparer.Ordinal));
        lock (windows) {
            // Single-slot kinds: opening a new one of the same kind replaces
            // the existing window. Other kinds still stack freely. This is
            // enforced here because static overlays can also arrive via
            // overlay-mode navigation.
            if ( kind == OverlayKind.Static ) {
                // Passing viewId as the exception keeps a re-open of the same static from removing
                // itself before it is reassigned below.
                RemoveByKindLocked(windows, OverlayKind.Static, viewId);
            }

            // An existing entry with the same view id is replaced, so a view id appears at most
            // once per session.
            windows[ viewId ] = new OverlayEntry(layout, kind);
        }
        if ( kind == OverlayKind.Static ) {
            // Stash the prior snapshot the first time a static overlay opens
            // for this session, so closing the overlay snaps the current
            // snapshot back to what was there before.
            if ( !_staticOverlayRootSnapshot.ContainsKey(sessionId) &&
                 _snapshots.TryGetValue(sessionId, out var priorSnapshot) ) {
                _staticOverlayRootSnapshot[ sessionId ] = priorSnapshot;
            }

            // Marks the static overlay as the session's current view, in Overlay mode.
            _snapshots[ sessionId ] = new NavigationSnapshot(
                viewId,
                ViewType.Ui,
                NavMode.Overlay,
                HadCustomParameters: true);
        }

        // Sent after the lock is released, because SendOverlayWindows re-locks the dictionary via
        // GetOverlayWindows.
        SendOverlayWindows(sessionId, viewId);
    }

    /// <summary>
    /// Removes one overlay by view id and resends the list only if something was removed. Unlike
    /// CloseOverlayKind, it does not touch the stashed static root snapshot.
    /// </summary>
    public void CloseOverlayWindow(string sessionId, string viewId) {
        if ( string.IsNullOrWhiteSpace(viewId) ) {
            return;
        }

        if ( !_overlayWindows.TryGetValue(sessionId, out var windows) ) {
            return;
        }

        bool removed;
        lock (windows) {
            removed = windows.Remove(viewId);
        }

        if ( removed ) {
            SendOverlayWindows(sessionId);
        }
    }

    /// <summary>
    /// Closes every overlay of one kind. For Static it also puts back the snapshot saved when the
    /// first static opened, and only does so when at least one window was actually removed.
    /// </summary>
    public void CloseOverlayKind(string sessionId, OverlayKind kind) {
        if ( !_overlayWindows.TryGetValue(sessionId, out var windows) ) {
            return;
        }

        bool removed;
        lock (windows) {
            removed = RemoveByKindLocked(windows, kind);
        }

        if ( removed ) {
            SendOverlayWindows(sessionId);
            // After closing Static overlays, restore the nav snapshot that
            // was stashed when the first one opened.
            if (
                kind == OverlayKind.Static &&
                _staticOverlayRootSnapshot.TryRemove(sessionId, out var root)
            ) {
                _snapshots[ sessionId ] = root;
            }
        }
    }

    // Drop every overlay window of the given kind except the one named (the
    // newcomer in the case of a single-slot kind).
    private static bool RemoveByKindLocked(
        Dictionary<string, OverlayEntry> windows,
        OverlayKind kind,
        string? exceptViewId = null) {
        // Shared by OpenOverlayWindow and CloseOverlayKind. Callers must already hold the lock on
        // windows, as the Locked suffix indicates.
        if ( windows.Count == 0 ) {
            return false;
        }

        bool hasExcept = !string.IsNullOrEmpty(exceptViewId);
        // Matching keys are collected first and removed in a second pass, because removing from a
        // Dictionary while enumerating it throws InvalidOperationException. The list is allocated
        // only when there is a match.
        List<string>? toRemove = null;
        foreach ( var (viewId, entry) in windows ) {
            if ( entry.Kind != kind ) {
                continue;
            }

            // Example: with statics "a" and "b" open and exceptViewId "b", only "a" is queued for
            // removal. A null or empty exceptViewId spares nothing.
            if ( hasExcept && string.Equals(viewId, exceptViewId, StringComparison.Ordinal) ) {
                continue;
            }

            (toRemove ??= new List<string>()).Add(viewId);
        }

        if ( toRemove == null ) {
            return false;
        }

        foreach ( var viewId in toRemove ) {
            windows.Remove(viewId);
        }

        // True means at least one window was removed, which tells callers to resend the overlay
        // list.
        return true;
    }

    /// <summary>
    /// Returns a snapshot array of layouts, so callers can enumerate it without holding the lock. A
    /// session with no map or an empty map yields the shared empty array.
    /// </summary>
    public IReadOnlyList<WidgetDefinition> GetOverlayWindows(string sessionId) {
        if ( !_overlayWindows.TryGetValue(sessionId, out var windows) ||
             windows.Count == 0 ) {
            return Array.Empty<WidgetDefinition>();
        }

        lock (windows) {
            return windows.Values.Select(e => e.Layout).ToArray();
        }
    }

    /// <summary>
    /// Detaches the session's map first, then clears it under its lock so any caller still holding
    /// the old reference sees it empty. The stashed static root is discarded without being
    /// restored. A session with no overlay map sends nothing.
    /// </summary>
    private void ClearOverlayWindows(string sessionId) {
        if ( !_overlayWindows.TryRemove(sessionId, out var windows) ) {
            return;
        }

        lock (windows) {
            windows.Clear();
        }

        _staticOverlayRootSnapshot.TryRemove(sessionId, out _);

        // The map was just removed, so this sends an empty overlay list that tells the client to
        // close all windows.
        SendOverlayWindows(sessionId);
    }

    private void SendOverlayWindows(string sessionId, string? focusViewId = null) {
        var overlays = GetOverlayWindows(sessionId);
        // The payload carries the current layouts and the optional view id the client should
        // focus, which is null on closes.
        _network.SendToConnection(sessionId, "UI.OverlayWindows", new { overlays, focusViewId });
    }


    /// <summary>
    /// Raised with the session id after NavigateTo or GoBack sends a new non-overlay UI update.
    /// </summary>
    public event Action<string>? NavigationChanged;

    /// <summary>
    /// GetOrAdd can run the factory more than once under contention, but only one object is stored
    /// and returned, so all callers lock the same instance.
    /// </summary>
    private object GetNavStackLock(string sessionId) =>
        _navStackLocks.GetOrAdd(sessionId, _ => new object());

    public void NavigateTo(string sessionId, string viewId, ViewType type, object? parameters = null, NavMode mode = NavMode.Push) {
        // Safe mode lockout: only allow navigation to the safe console
        if ( _safeMode.IsSafeMode && !string.Equals(viewId, "safe_console", StringComparison.OrdinalIgnoreCase) ) {
            return;
        }

        // Overlay mode does not replace the main tree or touch the back stack. The definition is
        // gated, anchor-stripped and filled with live state, then opened as a static overlay
        // window.
        if ( mode == NavMode.Overlay ) {
            var overlayDef = parameters as WidgetDefinition ?? _assets.Get<WidgetDefinition>(viewId);
            if ( overlayDef == null ) {
                return;
            }

            // Gating works on a clone, so an asset definition is never mutated. A null result
            // means the player may not see the overlay's root.
            overlayDef = ApplyRoleGating(sessionId, overlayDef);
            if ( overlayDef == null ) {
                return;
            }

            overlayDef = UiAnchorResolver.Strip(overlayDef);

            // Snapshot current ECS state onto the definition values before
            // sending, so the overlay doesn't go out with the authored defaults.
            lock (_uiSystem.UiTreeLock) {
                var overlayEl = UiElementFactory.Create(overlayDef, _world);
                overlayEl.UpdateEcsBindings();
                ApplyElementStateToDefinition(overlayEl, overlayDef);
            }

            OpenOverlayWindow(sessionId, viewId, overlayDef, OverlayKind.Static);
            return;
        }

        // New navigation clears every overlay window first.
        ClearOverlayWindows(sessionId);

        if ( type == ViewType.World ) {
            _lastWorldView[ sessionId ] = viewId;
        }

        // Records whether the caller supplied parameters. This flag is carried into the back stack
        // and the shell history.
        _snapshots[ sessionId ] = new NavigationSnapshot(viewId, type, mode, HadCustomParameters: parameters != null);

        WidgetDefinition? rootDefinition = null;

        // UI views resolve in this order: a WidgetDefinition passed as parameters, then the asset
        // of the same id, then the two built-in screens. Any other id with no asset leaves the
        // root null.
        if ( type == ViewType.Ui ) {
            // Allow caller to push a WidgetDefinition directly (modal flows).
            if ( parameters is WidgetDefinition directDef ) {
                rootDefinition = directDef;
            }
            // Try rich UI definition from assets
            if ( rootDefinition == null ) {
                rootDefinition = _assets.Get<WidgetDefinition>(viewId);
            }

            // Fallback to hardcoded screens if asset missing
            if ( rootDefinition == null ) {
                if ( viewId == "main_menu" ) { rootDefinition = BuildMainMenu(); }
                else if ( viewId == "test_ui_framework" ) { rootDefinition = BuildTestUiFramework(); }
            }
        }
        else if ( type == ViewType.World ) {
            // Explicit WorldView layout asset, if any.
            _assets.TryGet<WidgetDefinition>(viewId, out rootDefinition);
        }

        if ( rootDefinition != null ) {
            rootDefinition = UiAnchorResolver.Strip(rootDefinition);
        }

        var hudDef = rootDefinition;
        // UI views reserve a HUD row in a grid. World views get a grid with the HUD and content as
        // unassigned children, so the HUD is placed over the world rather than in its own row.
        // Even with no content, a HUD-visible view still gets a tree.
        if ( IsHudVisible(viewId) ) {
            var reserveHudSpace = type == ViewType.Ui;
            hudDef = WrapWithHud(rootDefinition, viewId, reserveHudSpace);
        }

        // Role-based UI gating: strip controls the current player is not allowed to see
        if ( hudDef != null ) {
            // Gating runs after the HUD wrap, so HUD controls are filtered too. If the master node
            // itself is denied, hudDef becomes null and no tree or stack change follows.
            hudDef = ApplyRoleGating(sessionId, hudDef);
        }

        List<NavigationSnapshot>? updatedHistory = null;
        if ( hudDef != null ) {
            List<UiElement> previousTopLevel;
            // Only the child list is copied under the lock. The recursive walk of the old elements
            // then runs outside it.
            lock (_uiSystem.UiTreeLock) {
                previousTopLevel = new List<UiElement>(_uiSystem.Root.Children);
            }

            // Reads Select values and options from the tree about to be replaced, so
            // runtime-filled selects with the same id keep the player's choice in the new
            // definition.
            var preservedSelectState = new Dictionary<string, (object? Value, List<SelectOptionDefinition>? Options)>(StringComparer.Ordinal);
            foreach ( var element in previousTopLevel ) {
                CaptureLiveSelectStateRecursive(element, preservedSelectState);
            }
            InjectLiveSelectState(hudDef, preservedSelectState);

            // The new element is built outside the lock. The swap and refresh below happen in one
            // locked block, so other code locking UiTreeLock never sees a partly rebuilt tree.
            var uiElement = UiElementFactory.Create(hudDef, _world);
            lock (_uiSystem.UiTreeLock) {
                _uiSystem.Root.Children.Clear();
                _uiSystem.Root.Children.Add(uiElement);
                // Order matters here. The data context must exist before bindings resolve, Update
                // needs the current game time, and the definition is read back only after that so
                // it carries bound values. The client cache is primed last from that final state.
                _uiSystem.EnsureRootEcsDataContext(_world);
                _uiSystem.Root.UpdateEcsBindings();
                _uiSystem.Root.Update(ReadCurrentGameTime(_world));
                // Sync definition state back
                ApplyElementStateToDefinition(_uiSystem.Root, hudDef);
                // Seed the client state cache from the freshly-applied state
                // so subsequent patches diff against this baseline.
                _uiSystem.PrimeClientStateCache();
            }

            // The definition is cloned so the stored entry cannot be changed by later edits to
            // hudDef or the sent payload. GoBack rebuilds from this snapshot.
            var entry = new NavStackEntry(viewId, type, mode, parameters != null, CloneWidget(hudDef));
            lock (GetNavStackLock(sessionId)) {
                var stack = _navStacks.GetOrAdd(sessionId, _ => new List<NavStackEntry>());

                // Push and any other mode append. Replace swaps the top entry, or appends on an
                // empty stack. Root leaves only the new entry. Example: with [A,B], Replace C
                // gives [A,C] and Root D gives [D].
                switch ( mode ) {
                    default:
                        stack.Add(entry);
                        break;
                    case NavMode.Replace:
                        if ( stack.Count > 0 ) {
                            stack[ stack.Count - 1 ] = entry;
                        }
                        else {
                            stack.Add(entry);
                        }

                        break;
                    case NavMode.Root:
                        stack.Clear();
                        stack.Add(entry);
                        break;
                }

                // History is built while still holding the stack lock, so it matches the stack
                // exactly. The shell state sync then happens outside the lock.
                updatedHistory = CreateShellNavigation(stack);
            }

            _shellState.SynchronizeSession(sessionId, updatedHistory);
        }

        // Sent even when hudDef is null, for example a world view with no layout and no HUD, or a
        // denied root. In that case Root is null, and the history comes from the stored stack.
        var patch = CreateUiUpdatePayload(sessionId, viewId, hudDef, mode, updatedHistory);

        _network.SendToConnection(sessionId, "UI.Update", patch);
        NavigationChanged?.Invoke(sessionId);
    }

    /// <summary>
    /// Returns a gated deep copy of root, or null when the root itself is denied. The clone is
    /// required because FilterByRoles rewrites child lists in place.
    /// </summary>
    private WidgetDefinition? ApplyRoleGating(string connectionId, WidgetDefinition root) {
        var (roles, profile) = GetRolesAndProfileForConnection(connectionId);
        var clone = CloneWidget(root);
        return FilterByRoles(clone, roles, profile);
    }

    /// <summary>
    /// The main menu, both gallery views and the safe console run without the HUD. Every other view
    /// id gets one.
    /// </summary>
    private static bool IsHudVisible(string viewId) {
        return !string.Equals(viewId, "main_menu", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(viewId, "gallery", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(viewId, "gallery-v2", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(viewId, "safe_console", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A freshly built history is used as given. Otherwise the history is rebuilt from the
    /// session's stack under its lock, and a missing or empty stack yields an empty list.
    /// </summary>
    private IReadOnlyList<NavigationSnapshot> GetNavigationHistory(
        string sessionId,
        IReadOnlyList<NavigationSnapshot>? updatedHistory = null) {
        if ( updatedHistory != null ) {
            return updatedHistory;
        }

        lock (GetNavStackLock(sessionId)) {
            if (
                _navStacks.TryGetValue(sessionId, out var navStack) &&
                navStack.Count > 0
            ) {
                return CreateShellNavigation(navStack);
            }
        }

        return Array.Empty<NavigationSnapshot>();
    }

    /// <summary>
    /// Builds the full client update. Shell entries are filtered with the same roles, and the
    /// session's shell state is copied with a `with` expression so only the SM mode flag from the
    /// profile is overridden. A missing profile gives false.
    /// </summary>
    private UiUpdatePayload CreateUiUpdatePayload(
        string sessionId,
        string viewId,
        WidgetDefinition? root,
        NavMode mode,
        IReadOnlyList<NavigationSnapshot>? navigationHistory = null) {
        var (roles, profile) = GetRolesAndProfileForConnection(sessionId);
        return new UiUpdatePayload {
            ViewId          = viewId,
            Root            = root,
            Mode            = mode,
            HudVisible      = IsHudVisible(viewId),
            StaticScreens   = FilterShellEntries(
                _shellRegistry.GetEntries(ShellSurface.Static),
                roles,
                profile),
            ShellState      = _shellStateReader.GetSessionState(sessionId) with {
                IsSmModeActive = profile?.IsSmModeActive ?? false,
            },
            NavigationHistory = GetNavigationHistory(sessionId, navigationHistory),
            OverlayWindows  = GetOverlayWindows(sessionId),
        };
    }


    /// <summary>
    /// Returns the user's <see cref="PlayerRole"/> flags AND profile so the
    /// caller can render role-gated UI without re-loading the profile per
    /// element.
    /// </summary>
    /// <remarks>
    /// Cached <c>_connectionPlayerIds</c> short-circuits when available;
    /// falls back to <see cref="INetworkService.GetPlayerId"/> on cache miss.
    /// </remarks>
    private (PlayerRole roles, PlayerProfile? profile) GetRolesAndProfileForConnection(string connectionId) {
        if ( !_connectionPlayerIds.TryGetValue(connectionId, out var playerId) || string.IsNullOrWhiteSpace(playerId) ) {
            playerId = _network.GetPlayerId(connectionId);
        }

        // An unknown player gets None. That denies every widget that lists at least one valid
        // non-None role.
        if ( string.IsNullOrWhiteSpace(playerId) ) {
            return (PlayerRole.None, null);
        }

        try {
            // The async profile load is waited on synchronously. A null profile still counts as a
            // plain Player, while any exception during the load falls back to None with no
            // profile.
            var profile = _playerPersistence.GetProfile<PlayerProfile>(playerId).GetAwaiter().GetResult();
            return (profile?.Roles ?? PlayerRole.Player, profile);
        }
        catch {
            return (PlayerRole.None, null);
        }
    }

    /// <summary>
    /// Recursively filters a widget tree, removing any nodes whose
    /// <see cref="WidgetDefinition.RequiredRoles"/> don't intersect the
    /// user's roles. Also strips filtered children from container nodes.
    /// </summary>
    private static WidgetDefinition? FilterByRoles(WidgetDefinition def, PlayerRole roles, PlayerProfile? profile) {
        // Mutates def in place and returns the same instance. Callers pass a clone, as
        // ApplyRoleGating does.
        if ( !IsRoleAllowed(def, roles, profile) ) {
            return null;
        }

        // Modals are handled first because their footer children live in a separate list that
        // GetChildrenList does not return.
        if ( def is ModalDefinition m ) {
            m.Children = FilterChildren(m.Children, roles, profile);
            m.FooterChildren = FilterChildren(m.FooterChildren, roles, profile);
            return m;
        }

        var children = GetChildrenList(def);
        if ( children == null ) {
            return def;
        }

        // GetChildrenList returns the node's own list, so it is cleared and refilled rather than
        // reassigned. The filtered list is built first, so no list is modified while it is being
        // enumerated.
        var filtered = FilterChildren(children, roles, profile);
        children.Clear();
        children.AddRange(filtered);
        return def;
    }

    /// <summary>
    /// Each child is filtered recursively. Denied children and their whole subtrees are dropped.
    /// </summary>
    private static List<WidgetDefinition> FilterChildren(IEnumerable<WidgetDefinition> children, PlayerRole roles, PlayerProfile? profile) {
        var result = new List<WidgetDefinition>();
        foreach ( var child in children ) {
            var clone = FilterByRoles(child, roles, profile);
            if ( clone != null ) {
                result.Add(clone);
            }
        }

        return result;
    }

    /// <summary>
    /// Any one matching role is enough. Blank, unparseable or None entries are skipped, so a list
    /// such as ["", "Unknown"] matches nothing and hides the widget. Only an empty or null list
    /// means no restriction.
    /// </summary>
    private static bool IsRoleAllowed(WidgetDefinition def, PlayerRole roles, PlayerProfile? profile) {
        if ( def.RequiredRoles == null || def.RequiredRoles.Count == 0 ) {
            return true; // no restriction
        }

        foreach ( var roleStr in def.RequiredRoles ) {
            if ( string.IsNullOrWhiteSpace(roleStr) ) {
                continue;
            }

            if ( Enum.TryParse<PlayerRole>(roleStr.Trim(), ignoreCase: true, out var required) && required != PlayerRole.None ) {
                // SmMode is the one role that also needs runtime state: the account flag alone is
                // not enough without an active SM mode in the profile.
                if ( required == PlayerRole.SmMode ) {
                    // SmMode requires the account to have role SmMode and the player to be in SM mode
                    if ( roles.HasFlag(required) && profile is { IsSmModeActive: true } ) {
                        return true;
                    }
                }
                else if ( roles.HasFlag(required) ) {
                    return true;
                }
            }
        }

        return false;
    }

    // Same as IsRoleAllowed but for shell entries, where toggle entries
    // are shown to SmMode accounts even when SM mode is not active.
    private static IReadOnlyList<ShellEntry> FilterShellEntries(
        IReadOnlyList<ShellEntry> entries,
        PlayerRole roles,
        PlayerProfile? profile) {
        // An empty input is returned as-is. Otherwise a new list keeps the registry's order.
        if ( entries.Count == 0 ) {
            return entries;
        }

        var result = new List<ShellEntry>(entries.Count);
        foreach ( var entry in entries ) {
            if ( IsShellEntryAllowed(entry, roles, profile) ) {
                result.Add(entry);
            }
        }

        return result;
    }

    /// <summary>
    /// Same skip rules as IsRoleAllowed. The difference is that an entry marked IsToggle passes for
    /// any account with the SmMode flag even while SM mode is off, so the player can still reach
    /// the switch that turns it on.
    /// </summary>
    private static bool IsShellEntryAllowed(ShellEntry entry, PlayerRole roles, PlayerProfile? profile) {
        if ( entry.RequiredRoles == null || entry.RequiredRoles.Count == 0 ) {
            return true;
        }

        foreach ( var roleStr in entry.RequiredRoles ) {
            if ( string.IsNullOrWhiteSpace(roleStr) ) {
                continue;
            }

            if ( !Enum.TryParse<PlayerRole>(roleStr.Trim(), ignoreCase: true, out var required) ||
                 required == PlayerRole.None ) {
                continue;
            }

            if ( required == PlayerRole.SmMode ) {
                if ( !roles.HasFlag(required) ) {
                    continue;
                }

                if ( entry.IsToggle ) {
                    return true;
                }

                if ( profile?.IsSmModeActive == true ) {
                    return true;
                }
            }
            else if ( roles.HasFlag(required) ) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Container node types not listed here return null. Role filtering and select injection then
    /// treat them as leaves and do not descend into them.
    /// </summary>
    private static List<WidgetDefinition>? GetChildrenList(WidgetDefinition def) {
        return def switch {
            ModalDefinition m     => m.Children,
            PanelDefinition p     => p.Children,
            StackDefinition s     => s.Children,
            GridDefinition g      => g.Children,
            ScrollBoxDefinition x => x.Children,
            TabContainerDefinition t => t.Children,
            TabItemDefinition t      => t.Children,
            TooltipDefinition tt     => tt.Children,
            TaskbarDefinition tb     => tb.Children,
            StatusBarDefinition sb   => sb.Children,
            _ => null,
        };
    }

    // Select controls whose options and value are filled at runtime are
    // preserved across re-navigation so a player's choice doesn't snap
    // back to the authored default.
    private static Dictionary<string, (object? Value, List<SelectOptionDefinition>? Options)> CaptureLiveSelectState(
        UiElement? root) {
        var map = new Dictionary<string, (object? Value, List<SelectOptionDefinition>? Options)>(StringComparer.Ordinal);
        if ( root == null ) {
            return map;
        }

        CaptureLiveSelectStateRecursive(root, map);
        return map;
    }

    private static void CaptureLiveSelectStateRecursive(
        UiElement node,
        Dictionary<string, (object? Value, List<SelectOptionDefinition>? Options)> map) {
        // Only Selects with an id and at least one option are captured. Options are copied into
        // new definition objects so the map does not share them with the live element. A duplicate
        // id later in the walk overwrites the earlier capture.
        if (
            node is Select select &&
            !string.IsNullOrEmpty(select.Id)
        ) {
            var options = select.Options;
            if ( options is { Count: > 0 } ) {
                var snapshot = new List<SelectOptionDefinition>(select.Options.Count);
                foreach ( var option in select.Options ) {
                    snapshot.Add(new SelectOptionDefinition {
                        Label = option.Label,
                        Value = option.Value,
                        IsDisabled = option.IsDisabled,
                    });
                }
                map[ select.Id ] = (select.Value, snapshot);
            }
        }

        if ( node.Children != null ) {
            foreach ( var child in node.Children ) {
                CaptureLiveSelectStateRecursive(child, map);
            }
        }
    }

    /// <summary>
    /// Does nothing when there is no captured state.
    /// </summary>
    private static void InjectLiveSelectState(
        WidgetDefinition root,
        Dictionary<string, (object? Value, List<SelectOptionDefinition>? Options)> liveSelectState) {
        if ( root == null || liveSelectState.Count == 0 ) {
            return;
        }

        InjectLiveSelectStateRecursive(root, liveSelectState);
    }

    private static void InjectLiveSelectStateRecursive(
        WidgetDefinition node,
        Dictionary<string, (object? Value, List<SelectOptionDefinition>? Options)> liveSelectState) {
        // Only definitions whose options list exists and is empty receive captured state. Authored
        // options, and a null list, take priority. Example: an authored Select "sel_x" with
        // Options = [] and a captured (value "2", two options) gets both copied in.
        if ( node is SelectDefinition selectDef &&
             !string.IsNullOrEmpty(node.Id) &&
             selectDef.Options is { Count: 0 } &&
             liveSelectState.TryGetValue(node.Id, out var captured) ) {
            selectDef.Options = captured.Options;
            selectDef.Value = captured.Value;
        }

        var children = GetChildrenList(node);
        if ( children != null ) {
            foreach ( var child in children ) {
                InjectLiveSelectStateRecursive(child, liveSelectState);
            }
        }
    }

    /// <summary>
    /// Prefers the "hud_overlay" asset and builds a default HUD when it is missing. The result is
    /// always a master grid with id "master_" plus the view id.
    /// </summary>
    private WidgetDefinition WrapWithHud(WidgetDefinition? content, string viewId, bool reserveHudSpace) {
        // Try to load base HUD overlay from assets
        var hud = _assets.Get<WidgetDefinition>("hud_overlay");

        // Fallback if asset missing
        if ( hud == null ) {
            hud = new StackDefinition {
                Id                  = "hud_overlay",
                Orientation         = "Vertical",
                HorizontalAlignment = "Stretch",
                VerticalAlignment   = "Top",
                Margin              = "0",
                Gap                 = 0,
                Children = [
                    new LabelDefinition {
                        // Bound to the game time component's formatted date. The literal text only
                        // shows until the binding is applied.
                        Id                  = "lbl_time",
                        Text                = "00:00:00",
                        Style               = "Label.Mono",
                        HorizontalAlignment = "Right",
                        Margin              = "5 10 5 0",
                        VerticalAlignment   = "Center",
                        Bindings = [
                            new BindingDefinition("Text", "GameTimeComponent.FormattedDate")
                        ]
                    },
                    new StackDefinition {
                        Orientation         = "Horizontal",
                        HorizontalAlignment = "Left",
                        Margin              = "5 0 5 10",
                        Children = [
                            new ButtonDefinition {
                                Id                  = "btn_colony",
                                Text                = "Colony",
                                Command             = "core.toggle_colony",
                                Width               = "80px",
                                VerticalAlignment   = "Center"
                            }
                        ]
                    },

                    // Game speed controls
                    new StackDefinition {
                        Orientation = "Horizontal",
                        HorizontalAlignment = "Left",
                        Margin = "5 0 10 10",
                        Gap = 0,
                        Children = [
                            new StackDefinition {
                                // Each button sends "core.set_speed" with its integer as
                                // CommandPayload. The second argument only forms the id, such as
                                // "btn_speed_0x" for Pause.
                                Orientation = "Horizontal",
                                Gap = 4,
                                Children = [
                                    CreateSpeedBtn("Pause", "0x", 0),
                                    CreateSpeedBtn("1s", "1s", 1),
                                    CreateSpeedBtn("5s", "5s", 5),
                                    CreateSpeedBtn("30s", "30s", 30),
                                    CreateSpeedBtn("2m", "2m", 120),
                                    CreateSpeedBtn("5m", "5m", 300),
                                    CreateSpeedBtn("20m", "20m", 1200),
                                    CreateSpeedBtn("1h", "1h", 3600),
                                    CreateSpeedBtn("3h", "3h", 10800),
                                    CreateSpeedBtn("8h", "8h", 28800),
                                    CreateSpeedBtn("1d", "1d", 86400)
                                ]
                            }
                        ]
                    }
                ]
            };
        }

        // Views that reserve HUD space use a Grid: row 0 holds the HUD,
        // row 1 (when there is content) takes the remaining space.
        if ( reserveHudSpace ) {
            // Clones are placed in the rows, so setting GridRow and GridColumn never changes the
            // asset-loaded HUD or the caller's content.
            var topBarClone = CloneWidget(hud);
            topBarClone.GridRow = 0;
            topBarClone.GridColumn = 0;
            var rowChildren = new List<WidgetDefinition> { topBarClone };
            if ( content != null ) {
                var contentClone = CloneWidget(content);
                contentClone.GridRow = 1;
                contentClone.GridColumn = 0;
                rowChildren.Add(contentClone);
            }

            // Example: with content, the rows are ["auto","1fr"], the HUD sits in row 0 and the
            // content fills row 1. Without content there is a single auto row.
            List<string> rowDefinitions = content == null
                ?
                [
                    "auto",
                ]
                :
                ["auto", "1fr"];

            return new GridDefinition {
                Id = "master_" + viewId,
                Width = "100%",
                Height = "100%",
                HorizontalAlignment = "Stretch",
                VerticalAlignment = "Stretch",
                ColumnDefinitions = ["1fr"],
                RowDefinitions = rowDefinitions,
                Gap = 0,
                Children = rowChildren,
            };
        }

        // Without reserved space the grid has no row or column definitions. The content comes
        // first and the HUD second, and both are used without cloning.
        var stackChildren = new List<WidgetDefinition>();
        if ( content != null ) {
            stackChildren.Add(content);
        }

        stackChildren.Add(hud);

        return new GridDefinition {
            Id                  = "master_" + viewId,
            Width               = "100%",
            Height              = "100%",
            HorizontalAlignment = "Stretch",
            VerticalAlignment   = "Stretch",
            Gap                 = 0,
            Children            = stackChildren
        };
    }

    /// <summary>
    /// Deep copy by a JSON round trip, so the result shares no objects with def. A null
    /// deserialization result throws instead of returning null.
    /// </summary>
    private static WidgetDefinition CloneWidget(WidgetDefinition def) {
        var json = JsonSerializer.Serialize(def);
        return JsonSerializer.Deserialize<WidgetDefinition>(json)
            ?? throw new InvalidOperationException("Failed to clone WidgetDefinition");
    }

    /// <summary>
    /// Copies live element state back into the definition tree by matching ids case-insensitively.
    /// The definition sent to the client then shows bound and runtime values instead of authored
    /// ones.
    /// </summary>
    private static void ApplyElementStateToDefinition(UiElement rootElement, WidgetDefinition rootDefinition) {
        var elementById = new Dictionary<string, UiElement>(StringComparer.OrdinalIgnoreCase);
        CollectElements(rootElement, elementById);
        ApplyDefinitionRecursive(rootDefinition, elementById);
    }

    /// <summary>
    /// Indexes the whole element tree, including Modal and Window footer children. If two elements
    /// share an id, the one visited later wins.
    /// </summary>
    private static void CollectElements(UiElement element, Dictionary<string, UiElement> map) {
        map[ element.Id ] = element;
        foreach ( var child in element.Children ) {
            CollectElements(child, map);
        }

        if ( element is Modal modal ) {
            foreach ( var child in modal.FooterChildren ) {
                CollectElements(child, map);
            }
        }

        if ( element is Window window ) {
            foreach ( var child in window.FooterChildren ) {
                CollectElements(child, map);
            }
        }
    }

    /// <summary>
    /// Definitions without an id, or without a matching element, are left unchanged but their
    /// children are still visited.
    /// </summary>
    private static void ApplyDefinitionRecursive(WidgetDefinition def, Dictionary<string, UiElement> elementById) {
        // Update this node if we have a matching element
        if ( !string.IsNullOrWhiteSpace(def.Id) && elementById.TryGetValue(def.Id, out var element) ) {
            // Visibility is copied for every matched node. The switch below copies type-specific
            // live values only when the definition and element types pair up.
            def.IsVisible = element.IsVisible;

            switch ( def ) {
                case LabelDefinition ld when element is Label label:
                    ld.Text = label.Text;
                    break;
                case ButtonDefinition bd when element is Button button:
                    bd.Text = button.Text;
                    break;
                case TreeDefinition td when element is TreeView tree: {
                    td.Nodes = tree.ToNodeDefinitionsSnapshot();
                    break;
                }
                case OptionGroupDefinition ogd when element is OptionGroup og:
                    ogd.SelectedValue = og.SelectedValue;
                    break;
                case DateTimeDefinition tdpd when element is DateTimeElement dpe:
                    tdpd.Value = dpe.Value;
                    tdpd.Eta = dpe.Eta;
                    break;
                case StatusBarDefinition slbd when element is StatusBar slb:
                    slbd.FormattedDate = slb.FormattedDate;
                    slbd.FormattedResources = slb.FormattedResources;
                    slbd.FormattedWealth = slb.FormattedWealth;
                    slbd.FormattedWealthIncome = slb.FormattedWealthIncome;
                    slbd.FormattedWealthExpense = slb.FormattedWealthExpense;
                    slbd.FormattedWealthNet = slb.FormattedWealthNet;
                    slbd.FormattedMineralProduction = slb.FormattedMineralProduction;
                    slbd.FormattedMineralUsage = slb.FormattedMineralUsage;
                    slbd.FormattedPopulation = slb.FormattedPopulation;
                    slbd.FormattedPopulationGrowth = slb.FormattedPopulationGrowth;
                    break;
            }
        }

        // Recursively apply to children. Window / Modal's FooterChildren are
        // separate from the regular children, so reconcile those explicitly.
        if ( def is ModalDefinition modal ) {
            foreach ( var child in modal.Children ) {
                ApplyDefinitionRecursive(child, elementById);
            }

            foreach ( var child in modal.FooterChildren ) {
                ApplyDefinitionRecursive(child, elementById);
            }

            return;
        }

        if ( def is WindowDefinition window ) {
            foreach ( var child in window.FooterChildren ) {
                ApplyDefinitionRecursive(child, elementById);
            }
        }

        var children = def switch {
            PanelDefinition p     => p.Children,
            StackDefinition s     => s.Children,
            GridDefinition g      => g.Children,
            ScrollBoxDefinition x => x.Children,
            TabContainerDefinition t => t.Children,
            TabItemDefinition t      => t.Children,
            TooltipDefinition tt     => tt.Children,
            TaskbarDefinition tb     => tb.Children,
            StatusBarDefinition sb   => sb.Children,
            _ => null
        };

        if ( children == null ) {
            return;
        }

        foreach ( var child in children ) {
            ApplyDefinitionRecursive(child, elementById);
        }
    }

    /// <summary>
    /// Pops the top entry and rebuilds the tree from the stored entry below it. Safe mode blocks
    /// going back entirely.
    /// </summary>
    public void GoBack(string sessionId) {
        if ( _safeMode.IsSafeMode ) {
            return;
        }

        // Statics are scoped to the view they were opened on, so back-nav
        // clears overlays like any other navigation.
        ClearOverlayWindows(sessionId);

        NavStackEntry? restoredEntry = null;
        List<NavigationSnapshot>? updatedHistory = null;

        lock (GetNavStackLock(sessionId)) {
            // At least two entries are needed, so the root view is never popped. Example: [A,B,C]
            // becomes [A,B], B is restored and the history lists A and B.
            if (
                _navStacks.TryGetValue(sessionId, out var navStack) &&
                navStack.Count > 1
            ) {
                navStack.RemoveAt(navStack.Count - 1);
                restoredEntry = navStack[ navStack.Count - 1 ];
                updatedHistory = CreateShellNavigation(navStack);
            }
        }

        if ( restoredEntry != null ) {
            _shellState.SynchronizeSession(sessionId, updatedHistory);
            _snapshots[ sessionId ] = new NavigationSnapshot(
                restoredEntry.ViewId,
                restoredEntry.Type,
                restoredEntry.Mode,
                restoredEntry.HadCustomParameters);

            // Works on a copy so injection and state sync never alter the stored stack entry.
            var cloned = CloneWidget(restoredEntry.Root);

            // Preserve live Select state across back-navigation. The stored
            // entry was captured at push-time, so its options/value may be
            // stale or empty. Re-pull from the current UI tree.
            List<UiElement> previousTopLevel;
            lock (_uiSystem.UiTreeLock) {
                previousTopLevel = new List<UiElement>(_uiSystem.Root.Children);
            }

            var preservedSelectState = new Dictionary<string, (object? Value, List<SelectOptionDefinition>? Options)>(StringComparer.Ordinal);
            foreach ( var element in previousTopLevel ) {
                CaptureLiveSelectStateRecursive(element, preservedSelectState);
            }
            InjectLiveSelectState(cloned, preservedSelectState);

            var uiElement = UiElementFactory.Create(cloned, _world);
            // Same rebuild and refresh order as in NavigateTo: swap the root child, set the data
            // context, bind, update, read state back and prime the client cache.
            lock (_uiSystem.UiTreeLock) {
                _uiSystem.Root.Children.Clear();
                _uiSystem.Root.Children.Add(uiElement);
                _uiSystem.EnsureRootEcsDataContext(_world);
                _uiSystem.Root.UpdateEcsBindings();
                _uiSystem.Root.Update(ReadCurrentGameTime(_world));
                ApplyElementStateToDefinition(_uiSystem.Root, cloned);
                _uiSystem.PrimeClientStateCache();
            }

            // The restored entry's mode is reported, not a Back mode. The history passed is the
            // popped stack.
            var updatedPatch = CreateUiUpdatePayload(
                sessionId,
                restoredEntry.ViewId,
                cloned,
                restoredEntry.Mode,
                updatedHistory);

            _network.SendToConnection(sessionId, "UI.Update", updatedPatch);
            NavigationChanged?.Invoke(sessionId);
        }
    }

    /// <summary>
    /// Projects stack entries to snapshots in stack order, bottom first, without their widget
    /// trees.
    /// </summary>
    private static List<NavigationSnapshot> CreateShellNavigation(List<NavStackEntry> stack) {
        var result = new List<NavigationSnapshot>(stack.Count);

        foreach ( var entry in stack ) {
            result.Add(new NavigationSnapshot(
                entry.ViewId,
                entry.Type,
                entry.Mode,
                entry.HadCustomParameters));
        }

        return result;
    }

    /// <summary>
    /// Takes the first entity with a GameTimeComponent and ignores any others. With none, the
    /// default GameTime is returned. The middle constructor argument is always 0 here.
    /// </summary>
    private static GameTime ReadCurrentGameTime(IWorld world) {
        var snapshot = default(GameTime);
        var found = false;
        world.ForEach<GameTimeComponent>((EntityId _, ref GameTimeComponent component) => {
            if ( found ) {
                return;
            }

            snapshot = new GameTime(component.TotalTime, 0, component.SpeedFactor);
            found = true;
        });
        return snapshot;
    }

    /// <summary>
    /// Built-in main menu, used only when no "main_menu" asset exists.
    /// </summary>
    private WidgetDefinition BuildMainMenu() {
        return new StackDefinition {
            Id          = "screen_main_menu",
            Orientation = "Vertical",
            Children = [
                new LabelDefinition { Id = "lbl_title", Text = "Torlavan 4X (Server)" },
                new StackDefinition {
                    Id          = "container_buttons",
                    Orientation = "Horizontal",
                    Children = [
                        new ButtonDefinition { Id = "btn_new", Text = "New Game", Command = "core.new_game" },
                        new ButtonDefinition { Id = "btn_test_ui", Text = "Test UI", Command = "debug.test_ui", Classes = ["ps-btn--secondary"] },
                        new ButtonDefinition { Id = "btn_load", Text = "Load Game", Command = "core.load_game" },
                        new ButtonDefinition { Id = "btn_settings", Text = "Settings", Command = "core.settings" },
                        new ButtonDefinition { Id = "btn_exit", Text = "Exit", Command = "core.exit" }
                    ]
                }
            ]
        };
    }

    /// <summary>
    /// Built-in test screen, used only when no "test_ui_framework" asset exists. Several of its
    /// controls have no id, so state sync and select capture skip them.
    /// </summary>
    private WidgetDefinition BuildTestUiFramework() {
        return new StackDefinition {
            Id          = "test_root_stack",
            Orientation = "Vertical",
            Children = [
                new LabelDefinition { Id = "lbl_header", Text = "UI Framework Test" },
                new StackDefinition {
                    Id          = "nested_stack",
                    Orientation = "Horizontal",
                    Children = [
                        new ButtonDefinition { Id = "btn_action", Text = "Click Me", Command = "test.action" },
                        new LabelDefinition { Id = "lbl_status", Text = "Ready" },
                        new LabelDefinition { Id = "lbl_hidden", Text = "Hidden", IsVisible = false }
                    ]
                },
                new GridDefinition {
                    Id                = "grid_test",
                    ColumnDefinitions = ["1fr", "1fr"],
                    RowDefinitions    = ["100px", "auto"],
                    Children = [
                        new ImageDefinition { Id = "img_logo", Asset = "vue.svg", Stretch = "Uniform" },
                        new PrimitiveDefinition { Id = "rect_prim", Shape = "Rectangle", Color = "#ff0000", Width = "50px", Height = "50px" }
                    ]
                },
                new LabelDefinition { Text = "Form Controls Test", Style = "H3", Margin = "0 10 0 0" },
                new StackDefinition {
                    Orientation = "Vertical",
                    Children = [
                        new InputDefinition { Placeholder = "Test Input...", Width = "200px" },
                        new CheckboxDefinition { Label = "Test Checkbox", IsChecked = true },
                        new SliderDefinition { Value = 50, Min = 0, Max = 100 },
                        new SelectDefinition { Options = [ new SelectOptionDefinition { Label = "Option 1", Value = "1" }, new SelectOptionDefinition { Label = "Option 2", Value = "2" } ] },
                        new RadioDefinition { Name = "g1", Label = "Radio A", Value = "A", GroupValue = "A" },
                        new RadioDefinition { Name = "g1", Label = "Radio B", Value = "B", GroupValue = "A" }
                    ]
                }
            ]
        };
    }

    /// <summary>
    /// Builds a fixed-width speed button whose id is "btn_speed_" plus the suffix. The integer is
    /// sent as the command payload.
    /// </summary>
    private WidgetDefinition CreateSpeedBtn(string label, string idSuffix, int speed) {
        return new ButtonDefinition {
            Id = "btn_speed_" + idSuffix,
            Text = label,
            Command = "core.set_speed",
            CommandPayload = speed,
            Width = "40px"
        };
    }

    /// <summary>
    /// One back-stack entry. Root holds the gated, HUD-wrapped definition as it was when pushed,
    /// which GoBack clones and rebuilds from.
    /// </summary>
    private sealed record NavStackEntry(
        string ViewId,
        ViewType Type,
        NavMode Mode,
        bool HadCustomParameters,
        WidgetDefinition Root);

    /// <summary>
    /// An overlay layout paired with its kind. The kind decides single-slot replacement and closing
    /// by kind.
    /// </summary>
    private sealed record OverlayEntry(WidgetDefinition Layout, OverlayKind Kind);
}

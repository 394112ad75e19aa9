/*
 * Keeps a registry of shell entries, keyed by id without regard to case, and tracks for each
 * session which registered static screen and overlays its navigation stack shows. Entries are
 * registered either without an owner or under an owner id. The owner maps let UnregisterOwner drop
 * every entry that owner added and remove those ids from all session state. SynchronizeSession
 * rebuilds a session's view by looking up each view id in the registry, so an entry must be
 * registered before the sync that should show it. GetSessionState combines that view with the
 * window registry's floating windows.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Torlavan.Api.UI;

namespace Torlavan.Engine.UI;

public sealed class ShellService : IShellRegistry, IShellState, IShellStateController
{
    private static readonly IReadOnlyList<SessionShellEntry> EmptyOverlays = Array.Empty<SessionShellEntry>();

    private readonly WindowRegistry _windowRegistry;
    /// <summary>
    /// Registered entries by id; keys compare ignoring case, so "Menu" and "menu" are the same
    /// entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, ShellEntry> _entries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps an entry id to its owner id, for owned entries only; entries added through the unowned
    /// overload have no row here.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _entryOwners = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reverse of _entryOwners: owner id to the set of its entry ids; the byte value is unused, so
    /// the inner dictionary acts as a concurrent set.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _entryIdsByOwner = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Registration sequence number per entry id, used to break ties when two entries share a
    /// SortOrder.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _entryOrder = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, SessionShellEntry> _activeStaticScreens = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, IReadOnlyList<SessionShellEntry>> _overlaysBySession = new(StringComparer.OrdinalIgnoreCase);
    private long _nextEntryOrder;

    public ShellService(WindowRegistry windowRegistry)
    {
        _windowRegistry = windowRegistry;
    }

    public IReadOnlyList<ShellEntry> GetEntries(ShellSurface surface)
    {
        var result = new List<ShellEntry>();
        foreach (var entry in _entries.Values)
        {
            if (entry.Surface == surface)
            {
                result.Add(entry);
            }
        }

        // Orders by SortOrder, then by first registration, then by id ignoring case; e.g. two
        // entries with SortOrder 0 and sequence numbers 3 and 5 come out with 3 first.
        result.Sort((left, right) =>
        {
            var orderComparison = left.SortOrder.CompareTo(right.SortOrder);
            if (orderComparison != 0)
            {
                return orderComparison;
            }

            // An entry missing from _entryOrder, such as one removed by a concurrent unregister,
            // sorts after all numbered ones.
            var leftRegistrationOrder = _entryOrder.TryGetValue(left.Id, out var leftOrder) ? leftOrder : long.MaxValue;
            var rightRegistrationOrder = _entryOrder.TryGetValue(right.Id, out var rightOrder) ? rightOrder : long.MaxValue;
            var insertionComparison = leftRegistrationOrder.CompareTo(rightRegistrationOrder);
            return insertionComparison != 0
                ? insertionComparison
                : StringComparer.OrdinalIgnoreCase.Compare(left.Id, right.Id);
        });
        return result;
    }

    public bool TryGetEntry(string id, [NotNullWhen(true)] out ShellEntry? entry)
    {
        return _entries.TryGetValue(id, out entry);
    }

    public SessionShellState GetSessionState(string sessionId)
    {
        _activeStaticScreens.TryGetValue(sessionId, out var staticScreen);
        _overlaysBySession.TryGetValue(sessionId, out var overlays);
        // Floating windows are read fresh on each call, and the dock is always reported as not
        // ready here.
        return new SessionShellState(staticScreen, GetFloatingWindowsByZOrder(), overlays ?? EmptyOverlays, IsDockReady: false);
    }

    public void RegisterEntry(ShellEntry entry)
    {
        if (entry is null)
        {
            throw new ArgumentNullException(nameof(entry));
        }

        ValidateEntry(entry);
        // Registering without an owner detaches any previous owner, so a later UnregisterOwner of
        // that owner no longer removes this entry.
        ClearOwner(entry.Id);
        _entries[entry.Id] = entry;
        // TryAdd keeps the first sequence number, so replacing an entry with the same id keeps its
        // place among equal SortOrders.
        _entryOrder.TryAdd(entry.Id, Interlocked.Increment(ref _nextEntryOrder));
    }

    public void RegisterEntry(string ownerId, ShellEntry entry)
    {
        if (string.IsNullOrWhiteSpace(ownerId))
        {
            throw new ArgumentException("Owner id is required.", nameof(ownerId));
        }

        if (entry is null)
        {
            throw new ArgumentNullException(nameof(entry));
        }

        ValidateEntry(entry);
        AssignOwner(ownerId, entry.Id);
        _entries[entry.Id] = entry;
        _entryOrder.TryAdd(entry.Id, Interlocked.Increment(ref _nextEntryOrder));
    }

    public void UnregisterOwner(string ownerId)
    {
        if (string.IsNullOrWhiteSpace(ownerId))
        {
            return;
        }

        if (!_entryIdsByOwner.TryRemove(ownerId, out var entryIds))
        {
            return;
        }

        foreach (var entryId in entryIds.Keys)
        {
            // Removes the entry only if this owner still holds it; an id reassigned to another
            // owner in the meantime is left in place.
            if (_entryOwners.TryGetValue(entryId, out var currentOwnerId)
                && string.Equals(currentOwnerId, ownerId, StringComparison.OrdinalIgnoreCase))
            {
                _entries.TryRemove(entryId, out _);
                _entryOrder.TryRemove(entryId, out _);
                _entryOwners.TryRemove(entryId, out _);
                // Also drops the id from every session's static screen and overlays, so those
                // sessions stop showing the removed entry.
                RemoveEntryFromSessionState(entryId);
            }
        }
    }

    public void SynchronizeSession(string sessionId, IReadOnlyList<NavigationSnapshot> navigationStack)
    {
        SessionShellEntry? activeStaticScreen = null;
        List<SessionShellEntry>? overlays = null;

        foreach (var item in navigationStack)
        {
            // A view with no registered entry is skipped rather than treated as an error.
            if (!_entries.TryGetValue(item.ViewId, out var registryEntry))
            {
                continue;
            }

            var sessionEntry = new SessionShellEntry(
                registryEntry.Id,
                registryEntry.Title,
                registryEntry.Icon,
                item.Type,
                item.Mode,
                item.HadCustomParameters);

            switch (registryEntry.Surface)
            {
                case ShellSurface.StaticScreen:
                    // Each static screen overwrites the previous one, so the last in the stack
                    // wins; a stack of screen A, overlay B, screen C stores C with overlay B.
                    activeStaticScreen = sessionEntry;
                    break;

                case ShellSurface.Overlay:
                    overlays ??= new List<SessionShellEntry>();
                    overlays.Add(sessionEntry);
                    break;
            }
        }

        if (activeStaticScreen is null)
        {
            _activeStaticScreens.TryRemove(sessionId, out _);
        }
        else
        {
            _activeStaticScreens[sessionId] = activeStaticScreen;
        }

        if (overlays is null || overlays.Count == 0)
        {
            _overlaysBySession.TryRemove(sessionId, out _);
        }
        else
        {
            _overlaysBySession[sessionId] = overlays;
        }
    }

    public void ClearSession(string sessionId)
    {
        _activeStaticScreens.TryRemove(sessionId, out _);
        _overlaysBySession.TryRemove(sessionId, out _);
    }

    private static void ValidateEntry(ShellEntry entry)
    {
        if (string.IsNullOrWhiteSpace(entry.Id))
        {
            throw new ArgumentException("Shell entry id is required.", nameof(entry));
        }
    }

    private void AssignOwner(string ownerId, string entryId)
    {
        if (_entryOwners.TryGetValue(entryId, out var previousOwnerId)
            && !string.Equals(previousOwnerId, ownerId, StringComparison.OrdinalIgnoreCase))
        {
            RemoveEntryFromOwner(previousOwnerId, entryId);
        }

        _entryOwners[entryId] = ownerId;
        _entryIdsByOwner
            .GetOrAdd(ownerId, static _ => new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase))[entryId] = 0;
    }

    private void ClearOwner(string entryId)
    {
        if (_entryOwners.TryRemove(entryId, out var ownerId))
        {
            RemoveEntryFromOwner(ownerId, entryId);
        }
    }

    private void RemoveEntryFromOwner(string ownerId, string entryId)
    {
        if (!_entryIdsByOwner.TryGetValue(ownerId, out var entryIds))
        {
            return;
        }

        entryIds.TryRemove(entryId, out _);
        // An owner whose last entry has moved away is dropped entirely, so this path leaves no
        // empty set in _entryIdsByOwner.
        if (entryIds.IsEmpty)
        {
            _entryIdsByOwner.TryRemove(ownerId, out _);
        }
    }

    private void RemoveEntryFromSessionState(string entryId)
    {
        foreach (var pair in _activeStaticScreens)
        {
            if (string.Equals(pair.Value.Id, entryId, StringComparison.OrdinalIgnoreCase))
            {
                _activeStaticScreens.TryRemove(pair.Key, out _);
            }
        }

        foreach (var pair in _overlaysBySession)
        {
            // Overlay lists are replaced with a filtered array rather than changed in place;
            // sessions whose overlays lack the id keep their list unchanged.
            var filtered = pair.Value.Where(entry => !string.Equals(entry.Id, entryId, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (filtered.Length == pair.Value.Count)
            {
                continue;
            }

            if (filtered.Length == 0)
            {
                _overlaysBySession.TryRemove(pair.Key, out _);
            }
            else
            {
                _overlaysBySession[pair.Key] = filtered;
            }
        }
    }

    private IReadOnlyList<WindowEntry> GetFloatingWindowsByZOrder()
    {
        var floatingWindows = new List<WindowEntry>(_windowRegistry.Windows.Values);
        // Sorts ascending by ZIndex, so the lowest window comes first; List.Sort is unstable, so
        // windows with equal ZIndex may come out in any order.
        floatingWindows.Sort(static (left, right) => left.ZIndex.CompareTo(right.ZIndex));
        return floatingWindows;
    }

}

/*
 * Holds the event log's per-connection screen state and per-player display preferences, and builds
 * the system, row projector, publisher, workflows and stream service that share this object.
 * Connection state (open flag, published rows, selection, filter, color picker, screen epoch) and
 * player preferences sit in two case-insensitive dictionaries guarded by one lock. Most readers
 * get copies rather than the live objects. An entry passes a connection's filters only if its
 * category, hidden types, search text, race and space-master visibility, and time range all match.
 * Player preferences are loaded from the profile on first use and written back in full after each
 * change. Screen epochs let a delayed row refresh be dropped when the screen was closed or
 * reopened in the meantime.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Torlavan.Api;
using Torlavan.Api.Events;
using Torlavan.Api.Network;
using Torlavan.Api.Serialization;
using Torlavan.Api.Server;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.EventLog.Data;
using Torlavan4X.Core.Features.EventLog.Systems;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.EventLog;

internal sealed class EventLogRuntime : IDisposable
{
    private readonly IFeatureContext _featureContext;
    private readonly IGameLogger _logger;
    private readonly INetworkService _networkService;
    private readonly IWorld _world;
    private readonly EventStreamService _eventStreamService;
    /// <summary>
    /// One lock guards both dictionaries and the mutable objects inside them; the private *Locked
    /// helpers assume the caller already holds it.
    /// </summary>
    private readonly object _stateSync = new();
    /// <summary>
    /// Keys ignore case, so connection ids that differ only in case share one state.
    /// </summary>
    private readonly Dictionary<string, EventLogConnectionState> _connectionStates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-player cache of hidden types and colors, filled by EnsurePlayerPreferencesLoaded on
    /// first access for that player.
    /// </summary>
    private readonly Dictionary<string, EventLogPlayerPreferenceState> _playerPreferencesByPlayer = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays null until a command supplies a service provider; while null, preference loading and
    /// saving return early and defaults apply.
    /// </summary>
    private IPlayerPersistence? _playerPersistence;

    /// <summary>
    /// Order of construction matters: Definitions and State feed the system, the projector feeds
    /// the publisher, and the workflows take the publisher. The stream service gets three publisher
    /// delegates, to list open connections, to test an entry against one connection's filters and
    /// to append rows.
    /// </summary>
    internal EventLogRuntime(IFeatureContext featureContext, Dictionary<int, EventTypeDefinition> definitions)
    {
        _featureContext = featureContext;
        _logger = featureContext.Logger;
        _networkService = featureContext.Network;
        _world = featureContext.World;
        Definitions = definitions;
        State = new EventLogState();
        System = new EventLogSystem(featureContext.Events, featureContext.Logger, Definitions, State);
        RowProjector = new EventLogRowProjector(Definitions);
        Publisher = new EventLogPublisher(this, RowProjector);
        ScreenWorkflow = new EventLogScreenWorkflow(this, Publisher);
        FilterWorkflow = new EventLogFilterWorkflow(this, Publisher);
        PreferenceWorkflow = new EventLogPreferenceWorkflow(this, Publisher);
        NavigationWorkflow = new EventLogNavigationWorkflow();
        _eventStreamService = new EventStreamService(
            featureContext.Events,
            featureContext.Logger,
            featureContext.Network,
            Definitions,
            Publisher.GetOpenConnectionsSnapshot,
            Publisher.MatchesConnectionFilters,
            Publisher.AppendRowsToConnection);
    }

    internal EventLogSystem System { get; }

    internal EventLogState State { get; }

    internal Dictionary<int, EventTypeDefinition> Definitions { get; }

    internal EventLogRowProjector RowProjector { get; }

    internal EventLogPublisher Publisher { get; }

    internal EventLogScreenWorkflow ScreenWorkflow { get; }

    internal EventLogFilterWorkflow FilterWorkflow { get; }

    internal EventLogPreferenceWorkflow PreferenceWorkflow { get; }

    internal EventLogNavigationWorkflow NavigationWorkflow { get; }

    internal INetworkService NetworkService => _networkService;

    internal IWorld World => _world;

    internal IFeatureContext FeatureContext => _featureContext;

    internal void Start()
    {
        _eventStreamService.Start();
    }

    internal void FlushPendingEvents()
    {
        _eventStreamService.Flush();
    }

    internal void EnsurePlayerPersistence(CommandContext ctx)
    {
        // Because of ??=, the lookup repeats on each call until it yields a non-null service;
        // after that the reference is kept until Dispose.
        _playerPersistence ??= ctx.Services.GetService(typeof(IPlayerPersistence)) as IPlayerPersistence;
    }

    /// <summary>
    /// Creates a closed state with epoch 0 for an unseen id, so even read-only callers of the
    /// create path add an entry.
    /// </summary>
    internal EventLogConnectionState GetOrCreateConnectionState(string connectionId)
    {
        lock (_stateSync)
        {
            return GetOrCreateConnectionStateLocked(connectionId);
        }
    }

    internal EventLogPlayerPreferenceState GetOrCreatePlayerPreferenceState(string playerId)
    {
        lock (_stateSync)
        {
            return GetOrCreatePlayerPreferenceStateLocked(playerId);
        }
    }

    /// <summary>
    /// Unlike the create paths, this adds no entry; an unknown connection counts as closed.
    /// </summary>
    internal bool IsConnectionOpen(string connectionId)
    {
        lock (_stateSync)
        {
            return _connectionStates.TryGetValue(connectionId, out var state) && state.IsOpen;
        }
    }

    internal string GetPlayerId(string connectionId)
    {
        return _networkService.GetPlayerId(connectionId);
    }

    /// <summary>
    /// Keeps the entry but resets it, so IsOpen becomes false and the epoch returns to 0; a refresh
    /// queued before the close then fails ShouldRefreshRows.
    /// </summary>
    internal void MarkClosed(string connectionId)
    {
        lock (_stateSync)
        {
            GetOrCreateConnectionStateLocked(connectionId).ResetForClose();
        }
    }

    /// <summary>
    /// Drops the entry entirely; the next create-path call starts again from defaults.
    /// </summary>
    internal void RemoveConnectionState(string connectionId)
    {
        lock (_stateSync)
        {
            _connectionStates.Remove(connectionId);
        }
    }

    internal void ClearAllState()
    {
        lock (_stateSync)
        {
            _connectionStates.Clear();
            _playerPreferencesByPlayer.Clear();
        }
    }

    /// <summary>
    /// Copies the keys inside the lock, so callers can loop and call back into the runtime, which
    /// takes the lock again, without holding it.
    /// </summary>
    internal IReadOnlyList<string> GetOpenConnectionsSnapshot()
    {
        lock (_stateSync)
        {
            return _connectionStates
                .Where(pair => pair.Value.IsOpen)
                .Select(pair => pair.Key)
                .ToList();
        }
    }

    /// <summary>
    /// Bumping the epoch invalidates every refresh queued with the old value: a refresh queued at
    /// epoch 3 is skipped once this returns 4.
    /// </summary>
    internal int BeginScreenEpoch(string connectionId)
    {
        lock (_stateSync)
        {
            var state = GetOrCreateConnectionStateLocked(connectionId);
            state.ScreenEpoch++;
            return state.ScreenEpoch;
        }
    }

    /// <summary>
    /// Returns the current epoch without bumping it. The one exception is a fresh or closed state
    /// at 0, which is moved to 1 so a queued refresh has a nonzero value to compare.
    /// </summary>
    internal int GetOrBeginScreenEpoch(string connectionId)
    {
        lock (_stateSync)
        {
            var state = GetOrCreateConnectionStateLocked(connectionId);
            if (state.ScreenEpoch == 0)
            {
                state.ScreenEpoch = 1;
            }

            return state.ScreenEpoch;
        }
    }

    /// <summary>
    /// A queued refresh may run only if the connection still has state, is open, and no newer epoch
    /// has begun since it was queued.
    /// </summary>
    internal bool ShouldRefreshRows(string connectionId, int expectedEpoch)
    {
        lock (_stateSync)
        {
            return _connectionStates.TryGetValue(connectionId, out var state)
                && state.IsOpen
                && state.ScreenEpoch == expectedEpoch;
        }
    }

    /// <summary>
    /// Opening bumps the epoch, so refreshes still pending from an earlier open of the same
    /// connection are discarded.
    /// </summary>
    internal void MarkOpen(string connectionId)
    {
        lock (_stateSync)
        {
            var state = GetOrCreateConnectionStateLocked(connectionId);
            state.IsOpen = true;
            _ = state.FilterState;
            state.ScreenEpoch++;
        }
    }

    /// <summary>
    /// Returns a copy so the caller can read the filters outside the lock; changes have to go
    /// through MutateFilterState.
    /// </summary>
    internal EventLogFilterState CloneFilterState(string connectionId)
    {
        lock (_stateSync)
        {
            return CloneFilterState(GetOrCreateConnectionStateLocked(connectionId).FilterState);
        }
    }

    internal EventLogColorPickerState? CloneColorPickerState(string connectionId)
    {
        lock (_stateSync)
        {
            return CloneColorPickerState(GetOrCreateConnectionStateLocked(connectionId).ColorPickerState);
        }
    }

    internal string? GetSelectedRowId(string connectionId)
    {
        lock (_stateSync)
        {
            return GetOrCreateConnectionStateLocked(connectionId).SelectedRowId;
        }
    }

    internal void SetSelectedRowId(string connectionId, string? rowId)
    {
        lock (_stateSync)
        {
            GetOrCreateConnectionStateLocked(connectionId).SelectedRowId = rowId;
        }
    }

    /// <summary>
    /// Copies the list, so later publishes do not change what the caller holds.
    /// </summary>
    internal IReadOnlyList<string> GetRowIdsSnapshot(string connectionId)
    {
        lock (_stateSync)
        {
            return GetOrCreateConnectionStateLocked(connectionId).RowIds.ToList();
        }
    }

    /// <summary>
    /// Replaces the published row list wholesale. The selection is kept only when the caller says
    /// it is still visible and it is not blank; otherwise it is cleared.
    /// </summary>
    internal void UpdatePublishedRows(string connectionId, IReadOnlyList<string> rowIds, string? selectedRowId, bool selectionStillVisible)
    {
        lock (_stateSync)
        {
            var state = GetOrCreateConnectionStateLocked(connectionId);
            state.RowIds.Clear();
            state.RowIds.AddRange(rowIds);
            state.SelectedRowId = selectionStillVisible && !string.IsNullOrWhiteSpace(selectedRowId)
                ? selectedRowId
                : null;
        }
    }

    /// <summary>
    /// Compares the selected id with the stored rows using case-sensitive ordinal comparison,
    /// unlike the dictionary keys, and creates no state.
    /// </summary>
    internal bool HasSelectedVisible(string connectionId)
    {
        lock (_stateSync)
        {
            return _connectionStates.TryGetValue(connectionId, out var state)
                && !string.IsNullOrWhiteSpace(state.SelectedRowId)
                && state.RowIds.Contains(state.SelectedRowId!, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// The callback runs under the lock against the live filter object, so readers see its changes
    /// all at once; slow work inside it stalls every other state access.
    /// </summary>
    internal void MutateFilterState(string connectionId, Action<EventLogFilterState> mutate)
    {
        lock (_stateSync)
        {
            mutate(GetOrCreateConnectionStateLocked(connectionId).FilterState);
        }
    }

    internal void SetColorPickerState(string connectionId, EventLogColorPickerState? colorPickerState)
    {
        lock (_stateSync)
        {
            GetOrCreateConnectionStateLocked(connectionId).ColorPickerState = colorPickerState;
        }
    }

    /// <summary>
    /// Gives the picker's event type id only when a picker exists and is visible; an unknown
    /// connection or a hidden or absent picker gives null.
    /// </summary>
    internal int? GetActiveColorPickerEventTypeId(string connectionId)
    {
        lock (_stateSync)
        {
            return _connectionStates.TryGetValue(connectionId, out var state) && (state.ColorPickerState?.IsVisible ?? false)
                ? state.ColorPickerState.EventTypeId
                : null;
        }
    }

    /// <summary>
    /// Resolves visibility on each call; LoadFilteredEntries resolves it once and passes it in
    /// rather than repeating the lookup per entry.
    /// </summary>
    internal bool MatchesConnectionFilters(string connectionId, EventLogEntryDto entry)
    {
        return MatchesConnectionFilters(connectionId, entry, ResolveConnectionVisibility(connectionId));
    }

    /// <summary>
    /// Checks run in order and return false at the first failure: category, hidden types, search
    /// text, visibility, then time range. For example, with ShowHidden false and hidden types {7},
    /// an entry of type 7 fails at the hidden check even if its message matches the search.
    /// </summary>
    internal bool MatchesConnectionFilters(string connectionId, EventLogEntryDto entry, ConnectionVisibility visibility)
    {
        var filterState = CloneFilterState(connectionId);
        var playerId = GetPlayerId(connectionId);
        if (!string.IsNullOrWhiteSpace(playerId))
        {
            EnsurePlayerPreferencesLoaded(playerId);
        }

        // A blank player id yields null here, which skips the hidden-type check below.
        var hiddenTypeIds = GetHiddenTypesSnapshot(playerId!);
        if (filterState.Category != EventCategory.All)
        {
            // Compares the entry's category string with the enum member's name, ignoring case.
            if (!string.Equals(entry.Category, filterState.Category.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // ShowHidden bypasses the player's hidden list without changing it.
        if (!filterState.ShowHidden && hiddenTypeIds != null && hiddenTypeIds.Contains(entry.EventTypeId))
        {
            return false;
        }

        // A blank query applies no text filter; otherwise the message must contain the query,
        // ignoring case.
        if (!string.IsNullOrWhiteSpace(filterState.SearchQuery)
            && !entry.Message.Contains(filterState.SearchQuery, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!visibility.CanSee(entry))
        {
            return false;
        }

        // When GetMinimumTimestamp returns null, no time limit applies; otherwise an entry passes
        // only if its timestamp is equal to or later than the minimum.
        var minimumTimestamp = EventLogPublisher.GetMinimumTimestamp(filterState.TimeRange, World);
        return !minimumTimestamp.HasValue || entry.Timestamp >= minimumTimestamp.Value;
    }

    /// <summary>
    /// Combines the viewer's race scope, taken from the world, with the connection's space-master
    /// flag; ConnectionVisibility.CanSee uses both.
    /// </summary>
    internal ConnectionVisibility ResolveConnectionVisibility(string connectionId)
    {
        return new ConnectionVisibility
        {
            Scope = ActiveRaceResolver.ResolveViewerScope(_world, connectionId),
            IsSpaceMaster = SpaceMasterModeState.IsSpaceMasterMode(connectionId)
        };
    }

    /// <summary>
    /// Walks every bucket of the shared State in stored order, projects each entry to a DTO and
    /// keeps the DTOs that pass this connection's filters.
    /// </summary>
    internal List<EventLogEntryDto> LoadFilteredEntries(string connectionId)
    {
        var visibility = ResolveConnectionVisibility(connectionId);
        var results = new List<EventLogEntryDto>();
        foreach (var bucket in State.Buckets)
        {
            foreach (var entry in bucket.Entries)
            {
                var dto = RowProjector.ToDto(entry, _world);
                if (MatchesConnectionFilters(connectionId, dto, visibility))
                {
                    results.Add(dto);
                }
            }
        }

        return results;
    }

    /// <summary>
    /// A blank player id returns null without touching the cache; otherwise preferences are loaded
    /// first, so a player's first call reflects the stored profile.
    /// </summary>
    internal EventColorPreference? GetColorPreference(string? playerId, int eventTypeId)
    {
        if (string.IsNullOrWhiteSpace(playerId))
        {
            return null;
        }

        EnsurePlayerPreferencesLoaded(playerId);
        lock (_stateSync)
        {
            return _playerPreferencesByPlayer.TryGetValue(playerId, out var state)
                && state.ColorPreferences.TryGetValue(eventTypeId, out var colorPreference)
                    ? colorPreference
                    : null;
        }
    }

    /// <summary>
    /// Returns a new set so callers can use it outside the lock. It is null for a blank id, or when
    /// nothing was cached, for example before the persistence service is known.
    /// </summary>
    internal HashSet<int>? GetHiddenTypesSnapshot(string? playerId)
    {
        if (string.IsNullOrWhiteSpace(playerId))
        {
            return null;
        }

        EnsurePlayerPreferencesLoaded(playerId);
        lock (_stateSync)
        {
            return _playerPreferencesByPlayer.TryGetValue(playerId, out var state)
                ? new HashSet<int>(state.HiddenTypeIds)
                : null;
        }
    }

    /// <summary>
    /// Falls back to the default pair with HasCustomColors false both for a blank player and for a
    /// type with no stored preference.
    /// </summary>
    internal (string BackgroundColor, string TextColor, bool HasCustomColors) GetDisplayColorsForEventType(string? playerId, int eventTypeId)
    {
        if (string.IsNullOrWhiteSpace(playerId))
        {
            return ("#0b0d16", "#e2e6f0", false);
        }

        var colorPreference = GetColorPreference(playerId, eventTypeId);
        if (!colorPreference.HasValue)
        {
            return ("#0b0d16", "#e2e6f0", false);
        }

        return (colorPreference.Value.BackgroundColor, colorPreference.Value.TextColor, true);
    }

    /// <summary>
    /// Loads at most once per player while the cache holds that player. The profile read blocks on
    /// the async call, and it runs outside the lock.
    /// </summary>
    internal void EnsurePlayerPreferencesLoaded(string playerId)
    {
        if (_playerPersistence is null || string.IsNullOrWhiteSpace(playerId))
        {
            return;
        }

        lock (_stateSync)
        {
            if (_playerPreferencesByPlayer.ContainsKey(playerId))
            {
                return;
            }
        }

        var hiddenTypeIds = new HashSet<int>();
        var colorPreferences = new Dictionary<int, EventColorPreference>();

        // An exception leaves the empty sets, which are still cached below, so a failing profile
        // stops further load attempts until the cache is cleared.
        try
        {
            var profile = _playerPersistence.GetProfile<PlayerProfile>(playerId).GetAwaiter().GetResult();
            var preferences = profile?.EventLog;
            if (preferences is not null)
            {
                if (preferences.HiddenEventTypeIds is not null)
                {
                    hiddenTypeIds = new HashSet<int>(preferences.HiddenEventTypeIds);
                }

                if (preferences.ColorPreferences is not null)
                {
                    foreach (var pair in preferences.ColorPreferences)
                    {
                        // Both colors must normalize to non-null; an entry with either value
                        // invalid is dropped rather than stored half-filled.
                        var background = EventLogPayloadReader.NormalizeColorValue(pair.Value?.BackgroundColor);
                        var text = EventLogPayloadReader.NormalizeColorValue(pair.Value?.TextColor);
                        if (background != null && text != null)
                        {
                            colorPreferences[pair.Key] = new EventColorPreference
                            {
                                BackgroundColor = background,
                                TextColor = text
                            };
                        }
                    }
                }
            }
        }
        catch
        {
            // Ignore profile load failures and fall back to empty preferences.
        }

        // Replaces the cached contents under the lock. This runs after a failed load too, and that
        // is what marks the player as loaded.
        lock (_stateSync)
        {
            var state = GetOrCreatePlayerPreferenceStateLocked(playerId);
            state.HiddenTypeIds.Clear();
            state.ColorPreferences.Clear();
            foreach (var eventTypeId in hiddenTypeIds)
            {
                state.HiddenTypeIds.Add(eventTypeId);
            }

            foreach (var pair in colorPreferences)
            {
                state.ColorPreferences[pair.Key] = pair.Value;
            }
        }
    }

    /// <summary>
    /// Returns false with no change for a blank player or for colors that do not normalize. On
    /// success it updates the cache first and then saves the whole preference set.
    /// </summary>
    internal bool SetColorPreference(string playerId, int eventTypeId, string? backgroundColor, string? textColor)
    {
        if (string.IsNullOrWhiteSpace(playerId))
        {
            return false;
        }

        var normalizedBackground = EventLogPayloadReader.NormalizeColorValue(backgroundColor);
        var normalizedText = EventLogPayloadReader.NormalizeColorValue(textColor);
        if (normalizedBackground == null || normalizedText == null)
        {
            return false;
        }

        EnsurePlayerPreferencesLoaded(playerId);
        lock (_stateSync)
        {
            var state = GetOrCreatePlayerPreferenceStateLocked(playerId);
            state.ColorPreferences[eventTypeId] = new EventColorPreference
            {
                BackgroundColor = normalizedBackground,
                TextColor = normalizedText
            };
        }

        PersistPlayerPreferences(playerId);
        return true;
    }

    /// <summary>
    /// Removing a type with no stored color changes nothing in memory, but the save still runs.
    /// </summary>
    internal void RemoveColorPreference(string playerId, int eventTypeId)
    {
        if (string.IsNullOrWhiteSpace(playerId))
        {
            return;
        }

        EnsurePlayerPreferencesLoaded(playerId);
        lock (_stateSync)
        {
            var state = GetOrCreatePlayerPreferenceStateLocked(playerId);
            state.ColorPreferences.Remove(eventTypeId);
        }

        PersistPlayerPreferences(playerId);
    }

    /// <summary>
    /// The set ignores an id that is already hidden; the save runs either way.
    /// </summary>
    internal void HideType(string playerId, int eventTypeId)
    {
        EnsurePlayerPreferencesLoaded(playerId);
        lock (_stateSync)
        {
            var state = GetOrCreatePlayerPreferenceStateLocked(playerId);
            state.HiddenTypeIds.Add(eventTypeId);
        }

        PersistPlayerPreferences(playerId);
    }

    internal void ShowType(string playerId, int eventTypeId)
    {
        EnsurePlayerPreferencesLoaded(playerId);
        lock (_stateSync)
        {
            var state = GetOrCreatePlayerPreferenceStateLocked(playerId);
            state.HiddenTypeIds.Remove(eventTypeId);
        }

        PersistPlayerPreferences(playerId);
    }

    /// <summary>
    /// Snapshots the cache under the lock, then reads, edits and saves the profile outside it. The
    /// full hidden list and color map are overwritten, and hidden ids are sorted ascending, so
    /// {9,2,5} is saved as [2,5,9]. Save failures are swallowed, and the in-memory change stays.
    /// </summary>
    internal void PersistPlayerPreferences(string playerId)
    {
        if (_playerPersistence is null || string.IsNullOrWhiteSpace(playerId))
        {
            return;
        }

        List<int> hiddenTypeIds;
        Dictionary<int, EventColorPreference> colorPreferences;
        lock (_stateSync)
        {
            var state = GetOrCreatePlayerPreferenceStateLocked(playerId);
            hiddenTypeIds = state.HiddenTypeIds.OrderBy(eventTypeId => eventTypeId).ToList();
            colorPreferences = state.ColorPreferences.ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        try
        {
            // A missing profile becomes a new one. An existing PlayerId is kept and filled in only
            // when it is blank.
            var profile = _playerPersistence.GetProfile<PlayerProfile>(playerId).GetAwaiter().GetResult() ?? new PlayerProfile();
            profile.PlayerId = string.IsNullOrWhiteSpace(profile.PlayerId) ? playerId : profile.PlayerId;
            profile.EventLog ??= new PlayerEventLogPreferences();
            profile.EventLog.HiddenEventTypeIds = hiddenTypeIds;
            profile.EventLog.ColorPreferences = colorPreferences.ToDictionary(
                pair => pair.Key,
                pair => new PlayerEventLogColorPreference
                {
                    BackgroundColor = pair.Value.BackgroundColor,
                    TextColor = pair.Value.TextColor
                });
            profile.UpdatedAt = DateTime.UtcNow;
            _playerPersistence.SaveProfile(playerId, profile).GetAwaiter().GetResult();
        }
        catch
        {
            // Ignore persistence failures.
        }
    }

    /// <summary>
    /// Unknown type ids fall back to "#" followed by the number, so 42 becomes "#42".
    /// </summary>
    internal string ResolveEventTypeName(int eventTypeId)
    {
        return Definitions.TryGetValue(eventTypeId, out var definition)
            ? definition.Description
            : $"#{eventTypeId}";
    }

    /// <summary>
    /// Each toast id gets a new GUID in N format (32 hex digits, no hyphens), and the timestamp is
    /// in Unix milliseconds.
    /// </summary>
    internal void SendInfoToast(string connectionId, string message)
    {
        _networkService.SendToConnection(connectionId, "Toast.Show", new ToastDto
        {
            Id = $"event_log_toast_{Guid.NewGuid():N}",
            Severity = "info",
            Title = "Event Log",
            Message = message,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
    }

    /// <summary>
    /// Only the connection's state is dropped; the player's cached preferences stay for later
    /// connections.
    /// </summary>
    internal void OnPlayerDisconnected(string playerId, string connectionId)
    {
        RemoveConnectionState(connectionId);
    }

    /// <summary>
    /// Empties the game-wide log and republishes open screens, as a change does.
    /// </summary>
    internal void ClearLog()
    {
        State.Clear();
        foreach (var connectionId in GetOpenConnectionsSnapshot())
        {
            Publisher.RefreshConnection(connectionId);
        }
    }

    /// <summary>
    /// Only a successful load clears the log; a failed load leaves it unchanged.
    /// </summary>
    internal void OnLoadCompleted(object? sender, LoadCompletedEventArgs args)
    {
        if (args.Success)
        {
            ClearLog();
        }
    }

    /// <summary>
    /// Skips reloads that report an error. For each open screen, a new epoch drops pending
    /// refreshes, the overlay is navigated to again, and a fresh delayed refresh is queued under
    /// the new epoch.
    /// </summary>
    internal void HandleHotReload(HotReloadEvent evt)
    {
        if (!string.IsNullOrWhiteSpace(evt.Error))
        {
            return;
        }

        foreach (var connectionId in GetOpenConnectionsSnapshot())
        {
            BeginScreenEpoch(connectionId);
            ScreenWorkflow.NavigateToEventLog(connectionId);
            ScreenWorkflow.QueueRowsRefresh(connectionId);
        }
    }

    /// <summary>
    /// Stops the stream service before disposing the system and clearing state. Dropping the
    /// persistence reference means a later EnsurePlayerPersistence would look it up again.
    /// </summary>
    public void Dispose()
    {
        _eventStreamService.Dispose();
        System.Dispose();
        ClearAllState();
        _playerPersistence = null;
    }

    /// <summary>
    /// The caller must hold _stateSync.
    /// </summary>
    private EventLogConnectionState GetOrCreateConnectionStateLocked(string connectionId)
    {
        if (!_connectionStates.TryGetValue(connectionId, out var state))
        {
            state = new EventLogConnectionState();
            _connectionStates[connectionId] = state;
        }

        return state;
    }

    private EventLogPlayerPreferenceState GetOrCreatePlayerPreferenceStateLocked(string playerId)
    {
        if (!_playerPreferencesByPlayer.TryGetValue(playerId, out var state))
        {
            state = new EventLogPlayerPreferenceState();
            _playerPreferencesByPlayer[playerId] = state;
        }

        return state;
    }

    /// <summary>
    /// Copies field by field, so a property added to EventLogFilterState must be added here or
    /// clones will lose it.
    /// </summary>
    private static EventLogFilterState CloneFilterState(EventLogFilterState filterState)
    {
        return new EventLogFilterState
        {
            Category = filterState.Category,
            TimeRange = filterState.TimeRange,
            SearchQuery = filterState.SearchQuery,
            ShowHidden = filterState.ShowHidden,
            AutoScroll = filterState.AutoScroll
        };
    }

    private static EventLogColorPickerState? CloneColorPickerState(EventLogColorPickerState? colorPickerState)
    {
        if (colorPickerState is null)
        {
            return null;
        }

        return new EventLogColorPickerState
        {
            EventTypeId = colorPickerState.EventTypeId,
            EventTypeName = colorPickerState.EventTypeName,
            BackgroundColor = colorPickerState.BackgroundColor,
            TextColor = colorPickerState.TextColor,
            HasCustomColors = colorPickerState.HasCustomColors,
            IsVisible = colorPickerState.IsVisible
        };
    }
}

/// <summary>
/// Visibility is resolved once per connection and reused for every entry checked.
/// </summary>
internal readonly struct ConnectionVisibility
{
    internal ActiveRaceResolver.ViewerScope Scope { get; init; }

    internal bool IsSpaceMaster { get; init; }

    /// <summary>
    /// An SM-only entry needs space-master mode. An entry with a race id of 0 or below passes the
    /// race test; any other is checked against the viewer scope with an EntityId built from the
    /// race id and 0.
    /// </summary>
    internal bool CanSee(EventLogEntryDto entry)
    {
        if (entry.IsSmOnly && !IsSpaceMaster)
        {
            return false;
        }

        return entry.RaceId <= 0 || Scope.CanSee(new EntityId(entry.RaceId, 0));
    }
}

/// <summary>
/// The initializers set the same time range, search, hidden and auto-scroll defaults that Reset
/// restores; Reset also sets Category to All explicitly.
/// </summary>
internal sealed class EventLogFilterState
{
    public EventCategory Category { get; set; }

    public string TimeRange { get; set; } = "all";

    public string SearchQuery { get; set; } = string.Empty;

    public bool ShowHidden { get; set; }

    public bool AutoScroll { get; set; } = true;

    public void Reset()
    {
        Category = EventCategory.All;
        TimeRange = "all";
        SearchQuery = string.Empty;
        ShowHidden = false;
        AutoScroll = true;
    }
}

internal sealed class EventLogConnectionState
{
    public List<string> RowIds { get; } = new();

    public EventLogFilterState FilterState { get; } = new();

    public bool IsOpen { get; set; }

    public string? SelectedRowId { get; set; }

    public EventLogColorPickerState? ColorPickerState { get; set; }

    /// <summary>
    /// 0 means no screen epoch has begun; ResetForClose returns it to 0, and GetOrBeginScreenEpoch
    /// and MarkOpen move it past 0.
    /// </summary>
    public int ScreenEpoch { get; set; }

    /// <summary>
    /// Clears in place and keeps the same FilterState object, so existing references to it see the
    /// reset.
    /// </summary>
    public void ResetForClose()
    {
        IsOpen = false;
        RowIds.Clear();
        SelectedRowId = null;
        FilterState.Reset();
        ColorPickerState = null;
        ScreenEpoch = 0;
    }
}

internal sealed class EventLogPlayerPreferenceState
{
    public HashSet<int> HiddenTypeIds { get; } = new();

    public Dictionary<int, EventColorPreference> ColorPreferences { get; } = new();
}

/// <summary>
/// Runs open, close and refresh for the overlay by calling the runtime's state methods and the
/// publisher.
/// </summary>
internal sealed class EventLogScreenWorkflow
{
    private readonly EventLogRuntime _runtime;
    private readonly EventLogPublisher _publisher;

    internal EventLogScreenWorkflow(EventLogRuntime runtime, EventLogPublisher publisher)
    {
        _runtime = runtime;
        _publisher = publisher;
    }

    /// <summary>
    /// If the log is already open, this closes it: the publisher's connection state is cleared
    /// without a UI patch, the runtime state is reset, and the view returns to the default world
    /// view. Otherwise it opens the log the same way OpenEventLog does.
    /// </summary>
    internal void ToggleEventLog(IFeatureContext context, CommandContext ctx)
    {
        _runtime.EnsurePlayerPersistence(ctx);

        if (_runtime.IsConnectionOpen(ctx.ConnectionId))
        {
            _publisher.ClearConnectionState(ctx.ConnectionId, sendUiPatch: false);
            _runtime.MarkClosed(ctx.ConnectionId);
            StaticScreenNavigator.NavigateToDefaultWorldView(context, ctx);
            return;
        }

        // MarkOpen bumps the epoch before the refresh is queued, so QueueRowsRefresh captures the
        // new value.
        StaticScreenNavigator.ClearState(ctx.ConnectionId);
        _runtime.MarkOpen(ctx.ConnectionId);
        NavigateToEventLog(ctx.ConnectionId);
        QueueRowsRefresh(ctx.ConnectionId);
    }

    internal void OpenEventLog(IFeatureContext context, CommandContext ctx)
    {
        _runtime.EnsurePlayerPersistence(ctx);
        StaticScreenNavigator.ClearState(ctx.ConnectionId);
        _runtime.MarkOpen(ctx.ConnectionId);
        NavigateToEventLog(ctx.ConnectionId);
        QueueRowsRefresh(ctx.ConnectionId);
    }

    internal void RequestHistory(string connectionId)
    {
        _publisher.RefreshConnection(connectionId);
    }

    internal void NavigateToEventLog(string connectionId)
    {
        // With no event_log widget asset, navigation is skipped silently, but the connection stays
        // marked open.
        if (_runtime.FeatureContext.Assets.Get<WidgetDefinition>("event_log") is null)
        {
            return;
        }

        _runtime.FeatureContext.Navigation.NavigateTo(connectionId, "event_log", ViewType.Overlay, null, NavMode.PushHistory);
    }

    /// <summary>
    /// Captures the current epoch, waits 100 ms on the thread pool, and refreshes only if the
    /// screen is still open at that epoch. For example, a screen opened at epoch 2 and closed
    /// within 100 ms is back at epoch 0 and closed, so nothing is sent. The task is not awaited, so
    /// exceptions inside it are not observed here.
    /// </summary>
    internal void QueueRowsRefresh(string connectionId)
    {
        var epoch = _runtime.GetOrBeginScreenEpoch(connectionId);
        _ = Task.Run(async () =>
        {
            await Task.Delay(100).ConfigureAwait(false);
            if (_runtime.ShouldRefreshRows(connectionId, epoch))
            {
                _publisher.RefreshConnection(connectionId);
            }
        });
    }
}

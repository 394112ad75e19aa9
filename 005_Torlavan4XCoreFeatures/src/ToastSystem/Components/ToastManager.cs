using System.Collections.Concurrent;
using System.Globalization;
using Torlavan.Api;
using Torlavan.Api.Network;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.ToastSystem.Systems;

namespace Torlavan4X.Core.Features.ToastSystem.Components;

/// <summary>
/// A player's toast settings. Muted event types and the global mute are applied here; the duration
/// is shown by the client.
/// </summary>
public sealed class ToastPreferences
{
    public HashSet<int> MutedEventTypes { get; } = new();
    public bool GlobalMute { get; set; }
    public int DefaultDurationMs { get; set; } = 5000;
}

/// <summary>
/// Turns game events whose notification level asks for a toast into "Toast.Show" messages for the
/// players who may see them: the owner of the event's race, every connection for race-less events,
/// and connections in SpaceMaster mode for SM-only events. Repeats of one event within the
/// deduplication window are dropped, and bursts of one type are folded into a summary toast.
/// </summary>
public sealed class ToastManager : IDisposable
{
    private const string ShowEvent = "Toast.Show";

    /// <summary>Kept per player id for the life of the process, across manager instances.</summary>
    private static readonly ConcurrentDictionary<string, ToastPreferences> PreferencesByPlayer =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly IEventBus _events;
    private readonly INetworkService _network;
    private readonly IGameLogger _logger;
    private readonly IGameLoop? _gameLoop;
    private readonly IWorld _world;
    private readonly DeduplicationTracker _deduplication = new();
    private readonly SummaryBatcher _batcher;
    private bool _started;

    public ToastManager(IEventBus events, INetworkService network, IGameLogger logger, IGameLoop? gameLoop, IWorld world)
    {
        _events = events;
        _network = network;
        _logger = logger;
        _gameLoop = gameLoop;
        _world = world;
        _batcher = new SummaryBatcher(logger, (toast, raceId, isSmOnly, eventTypeId) => SendToRecipients(toast, raceId, isSmOnly, eventTypeId));
    }

    public static ToastPreferences GetPreferences(string playerId)
        => PreferencesByPlayer.GetOrAdd(playerId ?? string.Empty, _ => new ToastPreferences());

    public void Start()
    {
        if (_started)
            return;

        _started = true;
        _events.Subscribe<GameEventOccurred>(OnGameEventOccurred);
        _batcher.Start();
    }

    /// <summary>
    /// Shows a toast on every connection whose player has not muted all toasts.
    /// </summary>
    public void ShowToast(ToastDto toast)
    {
        foreach (var connectionId in _network.GetAllConnections())
        {
            if (!IsMuted(connectionId, eventTypeId: null))
                _network.SendToConnection(connectionId, ShowEvent, toast);
        }
    }

    public void Dispose()
    {
        if (_started)
            _events.Unsubscribe<GameEventOccurred>(OnGameEventOccurred);

        _started = false;
        _batcher.Dispose();
    }

    private void OnGameEventOccurred(GameEventOccurred evt)
    {
        var level = evt.NotificationLevel;
        if (string.IsNullOrWhiteSpace(level) || !level.StartsWith("toast", StringComparison.OrdinalIgnoreCase))
            return;

        // "toast_if_paused" only toasts while the simulation stands still; without a game loop to
        // ask, the toast is shown.
        if (string.Equals(level, "toast_if_paused", StringComparison.OrdinalIgnoreCase) &&
            _gameLoop is not null && _gameLoop.TimeScale != 0)
            return;

        var message = evt.Message ?? string.Empty;
        if (_deduplication.IsDuplicate($"{evt.EventTypeId}|{evt.RaceId.Id}|{message}"))
            return;

        var title = string.IsNullOrWhiteSpace(evt.EventDescription) ? "Event" : evt.EventDescription;
        var severity = ResolveSeverity(level);
        // From the threshold on, the batcher sends one summary for the burst instead.
        if (_batcher.TryBatch(evt.EventTypeId, evt.RaceId.Id, evt.IsSmOnly, title, message, severity))
            return;

        var toast = new ToastDto
        {
            Id = $"event_{evt.EventTypeId}_{Guid.NewGuid():N}",
            Severity = severity,
            Title = title,
            Message = message,
            Persistent = evt.Persistent,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        ApplyAction(toast, evt.ToastAction);

        SendToRecipients(toast, evt.RaceId.Id, evt.IsSmOnly, evt.EventTypeId);
    }

    private void SendToRecipients(ToastDto toast, long raceId, bool isSmOnly, int? eventTypeId)
    {
        IEnumerable<string> connections;
        if (isSmOnly)
        {
            connections = _network.GetAllConnections().Where(SpaceMasterModeState.IsSpaceMasterMode);
        }
        else if (raceId > 0)
        {
            var ownerPlayerId = ResolveOwnerPlayerId(raceId);
            if (string.IsNullOrWhiteSpace(ownerPlayerId))
                return;
            connections = _network.GetConnections(ownerPlayerId);
        }
        else
        {
            connections = _network.GetAllConnections();
        }

        foreach (var connectionId in connections)
        {
            if (IsMuted(connectionId, eventTypeId))
                continue;

            try
            {
                _network.SendToConnection(connectionId, ShowEvent, toast);
            }
            catch (Exception ex)
            {
                _logger.Warn("ToastSystem", $"Failed to send toast to {connectionId}: {ex.Message}");
            }
        }
    }

    private bool IsMuted(string connectionId, int? eventTypeId)
    {
        var playerId = _network.GetPlayerId(connectionId);
        if (string.IsNullOrWhiteSpace(playerId) || !PreferencesByPlayer.TryGetValue(playerId, out var preferences))
            return false;

        return preferences.GlobalMute || (eventTypeId is int id && preferences.MutedEventTypes.Contains(id));
    }

    /// <summary>
    /// The player id of the race's owner, which PlayerComponent.Name holds.
    /// </summary>
    private string? ResolveOwnerPlayerId(long raceId)
    {
        var race = _world.GetEntity(new EntityId(raceId));
        if (race is null || !race.Has<RaceComponent>())
            return null;

        var player = _world.GetEntity(race.Get<RaceComponent>().OwnerPlayerId);
        return player is not null && player.Has<PlayerComponent>()
            ? player.Get<PlayerComponent>().Name.ToString()
            : null;
    }

    /// <summary>
    /// "toast_success", "toast_warning" and "toast_error" give that severity; plain "toast" and the
    /// rest give "info".
    /// </summary>
    private static string ResolveSeverity(string level)
    {
        var suffix = level.Length > "toast_".Length ? level["toast_".Length..].ToLowerInvariant() : string.Empty;
        return suffix is "success" or "warning" or "error" or "info" ? suffix : "info";
    }

    /// <summary>
    /// A toast action reads "command:key:value:key:value", e.g. "core.goto_system:x:1.50:y:-2.00";
    /// the command becomes the toast's action and the pairs its payload, numbers as numbers.
    /// </summary>
    private static void ApplyAction(ToastDto toast, string? action)
    {
        if (string.IsNullOrWhiteSpace(action))
            return;

        var parts = action.Split(':');
        toast.ActionCommand = parts[0];
        toast.ActionText = "Go to";
        if (parts.Length < 3)
            return;

        var payload = new Dictionary<string, object>();
        for (var i = 1; i + 1 < parts.Length; i += 2)
        {
            payload[parts[i]] = double.TryParse(parts[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                ? number
                : parts[i + 1];
        }

        toast.ActionPayload = payload;
    }
}

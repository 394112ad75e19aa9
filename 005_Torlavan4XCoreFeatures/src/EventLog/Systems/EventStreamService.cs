using System.Collections.Concurrent;
using Torlavan.Api;
using Torlavan.Api.Network;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.EventLog.Data;

namespace Torlavan4X.Core.Features.EventLog.Systems;

/// <summary>
/// Streams event log row batches to clients over the pipe-delimited event-stream
/// channel. Subscribes to <see cref="GameEventOccurred"/>; events are cheap to enqueue
/// and flushed when <see cref="Flush"/> is called, where per-connection filtering
/// happens. Subscribers are the open event-stream connections
/// (player and admin connections alike), tracked by the feature facade.
/// </summary>
public sealed class EventStreamService : IDisposable
{
    /// <summary>
    /// Concurrent queue because events may be enqueued from any thread publishing on the bus while
    /// Flush drains it.
    /// </summary>
    private readonly ConcurrentQueue<EventLogEntryDto> _pendingEntries = new();
    private readonly ConcurrentDictionary<int, (int Count, DateTime WindowStart)> _throttleTracker = new();
    private readonly IEventBus _eventBus;
    private readonly IGameLogger _logger;
    private readonly Dictionary<int, EventTypeDefinition> _definitions;
    private readonly Func<IReadOnlyList<string>> _getOpenConnections;
    private readonly Func<string, EventLogEntryDto, bool> _matchesConnectionFilters;
    private readonly Action<string, IReadOnlyList<EventLogEntryDto>> _appendRowsToConnection;
    private bool _disposed;

    public EventStreamService(
        IEventBus eventBus,
        IGameLogger logger,
        INetworkService network,
        Dictionary<int, EventTypeDefinition> definitions)
        : this(
            eventBus,
            logger,
            network,
            definitions,
            EventLogFeature.GetOpenConnectionsSnapshot,
            EventLogFeature.MatchesConnectionFilters,
            EventLogFeature.AppendRowsToConnection)
    {
    }

    /// <summary>
    /// Connection access is injected as delegates so the service can run without the static feature
    /// facade.
    /// </summary>
    public EventStreamService(
        IEventBus eventBus,
        IGameLogger logger,
        INetworkService network,
        Dictionary<int, EventTypeDefinition> definitions,
        Func<IReadOnlyList<string>> getOpenConnections,
        Func<string, EventLogEntryDto, bool> matchesConnectionFilters,
        Action<string, IReadOnlyList<EventLogEntryDto>> appendRowsToConnection)
    {
        _eventBus = eventBus;
        _logger = logger;
        _definitions = definitions;
        _getOpenConnections = getOpenConnections;
        _matchesConnectionFilters = matchesConnectionFilters;
        _appendRowsToConnection = appendRowsToConnection;
    }

    /// <summary>
    /// Only subscribes; nothing is sent until Flush is called.
    /// </summary>
    public void Start()
    {
        _eventBus.Subscribe<GameEventOccurred>(OnGameEventOccurred);
        // No timer — flushing is driven by EventStreamFlushSystem at PostUpdate.
    }

    public void Stop()
    {
        // No timer — just remove subscription.
        _eventBus.Unsubscribe<GameEventOccurred>(OnGameEventOccurred);
    }

    /// <summary>
    /// Immediately flush all pending events to all open connections.
    /// Called by EventStreamFlushSystem at PostUpdate and as a final safety net on game end.
    /// </summary>
    public void Flush()
    {
        FlushAll(null);
    }

    private void OnGameEventOccurred(GameEventOccurred evt)
    {
        // Check throttle
        if (IsThrottled(evt.EventTypeId))
        {
            return;
        }

        var dto = new EventLogEntryDto
        {
            EventTypeId = evt.EventTypeId,
            Message = evt.Message,
            Timestamp = evt.Timestamp,
            RaceId = evt.RaceId.Id,
            SystemId = evt.SystemId.Id,
            Category = evt.Category.ToString(),
            X = evt.X,
            Y = evt.Y,
            PopulationId = evt.PopulationId.Id,
            CommanderId = evt.CommanderId.Id,
            DefaultBgColor = evt.DefaultBgColor,
            DefaultFgColor = evt.DefaultFgColor,
            EventDescription = evt.EventDescription,
            IsSmOnly = evt.IsSmOnly
        };

        _pendingEntries.Enqueue(dto);
    }

    /// <summary>
    /// Fixed one-second window per event type: with MaxPerSecond 3, the 4th and later events inside
    /// the same second are dropped, and the first event after the window restarts the count at 1.
    /// </summary>
    private bool IsThrottled(int eventTypeId)
    {
        // Unknown types and a limit of zero or less mean no throttling.
        if (!_definitions.TryGetValue(eventTypeId, out var definition) || definition.MaxPerSecond <= 0)
        {
            return false;
        }

        var now = DateTime.UtcNow;
        var tracker = _throttleTracker.GetOrAdd(eventTypeId, _ => (0, now));

        // Reset window if 1 second has passed
        if ((now - tracker.WindowStart).TotalSeconds >= 1)
        {
            // The reset counts the current event as the first of the new window.
            _throttleTracker[eventTypeId] = (1, now);
            return false;
        }

        // Check if under limit
        if (tracker.Count >= definition.MaxPerSecond)
        {
            return true;
        }

        // Read and write are separate steps, so concurrent callers can both pass the check and
        // slightly exceed the limit.
        _throttleTracker[eventTypeId] = (tracker.Count + 1, tracker.WindowStart);
        return false;
    }

    /// <summary>
    /// Drains the whole queue first; if no connection is open the drained events are discarded, not
    /// kept for later.
    /// </summary>
    private void FlushAll(object? state)
    {
        var batch = new List<EventLogEntryDto>();
        while (_pendingEntries.TryDequeue(out var entry))
        {
            batch.Add(entry);
        }

        if (batch.Count == 0)
        {
            return;
        }

        var connections = _getOpenConnections();
        if (connections.Count == 0)
        {
            return;
        }

        // Each connection gets only the rows its filters accept, in enqueue order; connections
        // with no matching rows get no call.
        foreach (var connectionKey in connections)
        {
            var connectionRows = new List<EventLogEntryDto>();
            foreach (var entry in batch)
            {
                if (_matchesConnectionFilters(connectionKey, entry))
                {
                    connectionRows.Add(entry);
                }
            }

            if (connectionRows.Count == 0)
            {
                continue;
            }

            // A failure on one connection is logged and does not stop delivery to the others.
            try
            {
                _appendRowsToConnection(connectionKey, connectionRows);
            }
            catch (Exception ex)
            {
                _logger.Warn("EventStream", $"Failed to flush event rows for {connectionKey}: {ex.Message}");
            }
        }
    }

    public void RegisterPlayer(string playerId)
    {
        // Event-stream connections are tracked by the feature facade itself;
        // nothing to do here.
    }

    public void UnregisterPlayer(string playerId)
    {
    }

    public void Dispose()
    {
        // Makes Dispose idempotent so the handler is unsubscribed only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Stop();
    }
}

/// <summary>
/// Event log entry in the pipe-delimited event stream format.
/// Single object rows.
/// </summary>
public sealed class EventLogEntryDto
{
    public int EventTypeId { get; set; }
    public string Message { get; set; } = "";
    public string? RaceName { get; set; }
    public long RaceId { get; set; }
    public string? SystemName { get; set; }
    public long SystemId { get; set; }
    public double Timestamp { get; set; }
    public string Category { get; set; } = "All";
    public double X { get; set; }
    public double Y { get; set; }
    public long PopulationId { get; set; }
    public long CommanderId { get; set; }
    public string? DefaultBgColor { get; set; }
    public string? DefaultFgColor { get; set; }
    public string? EventDescription { get; set; }
    public bool IsSmOnly { get; set; }
}

/// <summary>
/// Batch of event log entries to be sent as a pipe-delimited event-stream request.
/// This is a transport envelope; each item is a single EventLogEntryDto.
/// </summary>
public sealed class EventLogBatch
{
    public List<EventLogEntryDto> Entries { get; set; } = new();
}

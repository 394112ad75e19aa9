/*
 * Keeps track of which network connections belong to which player, queues incoming input batches,
 * and passes outgoing messages to delegates that are assigned from outside. HandleConnect and
 * HandleDisconnect update a map from player to connections and a reverse map from connection to
 * player, then raise the matching events. EnqueueInput accepts input only from connections that
 * appear in the reverse map, and TryDequeueInput drains that input in FIFO order. Each send method
 * does nothing when its delegate is unset. SendToPlayerAsync prefers delivery per connection and
 * falls back to OnSendToPlayer.
 */
using Torlavan.Api.Network;
using System.Collections.Concurrent;

namespace Torlavan.Engine.Network;

public class NetworkService : INetworkService
{
    /// <summary>
    /// Maps a player id to its connection ids. List&lt;string&gt; is not thread-safe, so every read
    /// and write of a list happens under a lock on that list. HandleDisconnect removes a connection
    /// but leaves the player's entry and its possibly empty list in place, and ConnectedPlayerCount
    /// is this map's entry count.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<string>> _playerConnections = new();
    /// <summary>
    /// Reverse map from connection to player. HandleConnect and MapConnection fill it,
    /// HandleDisconnect removes from it, and EnqueueInput uses it to decide which input to accept.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _connectionToPlayer = new();
    private readonly ConcurrentQueue<(string ConnectionId, string PlayerId, InputBatch Batch)> _incomingInput = new();
    /// <summary>
    /// Used as a set of player ids, so only the keys matter. TryAdd keeps an existing entry
    /// unchanged.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _e2eLoggedFirstGameStateSend = new();
    /// <summary>
    /// Highest player-map count seen so far. It only ever rises, through UpdatePeak.
    /// </summary>
    private int _peakPlayerCount;

    public int ConnectedPlayerCount => _playerConnections.Count;
    public int PeakPlayerCount => _peakPlayerCount;

    public event Action<string, string>? PlayerConnected;
    public event Action<string, string>? PlayerDisconnected;
    public event Action<string, string, InputBatch>? InputEnqueued;

    public Func<byte[], Task>? OnBroadcastState { get; set; }
    public Func<string, object?, Task>? OnBroadcastEvent { get; set; }
    public Func<string, string, object?, Task>? OnSendToPlayer { get; set; }
    public Func<string, string, object?, Task>? OnSendToConnection { get; set; }

    public async Task BroadcastStateAsync(byte[] data)
    {
        if (OnBroadcastState is not null)
        {
            await OnBroadcastState(data);
        }
    }

    public async Task BroadcastEventAsync(string eventType, object? payload)
    {
        if (OnBroadcastEvent is not null)
        {
            await OnBroadcastEvent(eventType, payload);
        }
    }

    public async Task SendToPlayerAsync(string playerId, string eventType, object? payload)
    {
        // The Count check means a player whose list has been emptied takes the OnSendToPlayer
        // fallback. For example, after a player's only connection disconnects, the message goes to
        // OnSendToPlayer instead.
        if (OnSendToConnection is not null && _playerConnections.TryGetValue(playerId, out var connections) && connections.Count > 0)
        {
            // The ids are copied under the lock so that the awaited sends below run without
            // holding it. The HashSet sends to a connection id that appears twice only once, and
            // blank ids are skipped.
            var connectionsSnapshot = new HashSet<string>(StringComparer.Ordinal);
            lock (connections)
            {
                foreach (var connectionId in connections)
                {
                    if (string.IsNullOrWhiteSpace(connectionId))
                    {
                        continue;
                    }

                    connectionsSnapshot.Add(connectionId);
                }
            }

            // Records the player only for "GameState" events, and only while E2E_VERBOSE is set to
            // "1".
            if (string.Equals(eventType, "GameState", StringComparison.Ordinal) && IsE2EVerbose())
            {
                _e2eLoggedFirstGameStateSend.TryAdd(playerId, 0);
            }

            // Sends are awaited one after another. If the delegate throws, the remaining
            // connections in the snapshot are not sent to.
            foreach (var connectionId in connectionsSnapshot)
            {
                await OnSendToConnection(connectionId, eventType, payload);
            }
            return;
        }

        if (OnSendToPlayer is not null)
        {
            await OnSendToPlayer(playerId, eventType, payload);
        }
    }

    public async Task SendToConnectionAsync(string connectionId, string eventType, object? payload)
    {
        if (OnSendToConnection is not null)
        {
            await OnSendToConnection(connectionId, eventType, payload);
        }
    }

    /// <summary>
    /// These wrappers start the async operation and return without waiting for it to finish.
    /// </summary>
    public void BroadcastState(byte[] data) => BroadcastStateAsync(data);
    public void BroadcastEvent(string eventType, object? payload) => BroadcastEventAsync(eventType, payload);
    public void SendToPlayer(string playerId, string eventType, object? payload) => SendToPlayerAsync(playerId, eventType, payload);
    public void SendToConnection(string connectionId, string eventType, object? payload) => SendToConnectionAsync(connectionId, eventType, payload);

    public string? GetPlayerId(string connectionId)
    {
        _connectionToPlayer.TryGetValue(connectionId, out var playerId);
        return playerId;
    }

    public string[] GetConnections(string playerId)
    {
        if (_playerConnections.TryGetValue(playerId, out var connections))
        {
            lock (connections)
            {
                return connections.ToArray();
            }
        }
        return Array.Empty<string>();
    }

    public string[] GetAllConnections() => _connectionToPlayer.Keys.ToArray();

    public void HandleConnect(string playerId, string connectionId)
    {
        // Creates a one-element list for a new player or appends to the existing list under its
        // lock. Connecting the same connection id twice leaves two entries in the list.
        _playerConnections.AddOrUpdate(playerId,
            _ => [connectionId],
            (_, list) =>
            {
                lock (list)
                {
                    list.Add(connectionId);
                }
                return list;
            });
        _connectionToPlayer[connectionId] = playerId;
        // Runs after both maps are updated, so the new player is already included in the count
        // being compared.
        UpdatePeak();

        PlayerConnected?.Invoke(playerId, connectionId);
    }

    /// <summary>
    /// Updates only the reverse map. The player's connection list, the peak count and
    /// PlayerConnected are untouched, so GetPlayerId and EnqueueInput see this connection but
    /// GetConnections and SendToPlayerAsync do not.
    /// </summary>
    public void MapConnection(string playerId, string connectionId)
    {
        _connectionToPlayer[connectionId] = playerId;
    }

    private void UpdatePeak()
    {
        var current = _playerConnections.Count;
        // Compare-and-swap loop. With peak 3 and current 5, the exchange writes 5 if the peak is
        // still 3. If another thread has meanwhile raised it to 6, the exchange fails, the
        // condition 5 > 6 is false, and the loop exits.
        while (current > Volatile.Read(ref _peakPlayerCount))
        {
            var previous = _peakPlayerCount;
            if (Interlocked.CompareExchange(ref _peakPlayerCount, current, previous) == previous)
            {
                break;
            }
        }
    }

    public void HandleDisconnect(string connectionId)
    {
        // TryRemove makes a repeated disconnect of the same id a no-op, so PlayerDisconnected
        // fires once per mapped connection.
        if (_connectionToPlayer.TryRemove(connectionId, out var playerId))
        {
            if (_playerConnections.TryGetValue(playerId, out var connections))
            {
                lock (connections)
                {
                    connections.Remove(connectionId);
                }
            }
            
            PlayerDisconnected?.Invoke(playerId, connectionId);
        }
    }

    public void EnqueueInput(string connectionId, InputBatch batch)
    {
        // Input from a connection without a player mapping is dropped without notice.
        if (_connectionToPlayer.TryGetValue(connectionId, out var playerId))
        {
            _incomingInput.Enqueue((connectionId, playerId, batch));
            // The item is queued before the event is raised, so a handler can already dequeue it.
            InputEnqueued?.Invoke(connectionId, playerId, batch);
        }
    }

    public bool TryDequeueInput(out string connectionId, out string playerId, out InputBatch batch)
    {
        if (_incomingInput.TryDequeue(out var item))
        {
            connectionId = item.ConnectionId;
            playerId = item.PlayerId;
            batch = item.Batch;
            return true;
        }

        // When the queue is empty, the out values are empty strings and a default batch, and the
        // method returns false.
        connectionId = string.Empty;
        playerId = string.Empty;
        batch = default;
        return false;
    }

    private static bool IsE2EVerbose()
    {
        // An unset variable gives null, which does not equal "1", so verbose mode is off.
        return string.Equals(Environment.GetEnvironmentVariable("E2E_VERBOSE"), "1", StringComparison.OrdinalIgnoreCase);
    }
}

namespace Torlavan.Api.Network;

/// <summary>
/// The server's connections: maps players to their connections, sends events to them and queues
/// the input they send. The host transport supplies the On* send delegates.
/// </summary>
public interface INetworkService
{
    int ConnectedPlayerCount { get; }

    int PeakPlayerCount { get; }

    /// <summary>Raised with (playerId, connectionId).</summary>
    event Action<string, string>? PlayerConnected;

    /// <summary>Raised with (playerId, connectionId).</summary>
    event Action<string, string>? PlayerDisconnected;

    /// <summary>Raised with (connectionId, playerId, batch).</summary>
    event Action<string, string, InputBatch>? InputEnqueued;

    Func<byte[], Task>? OnBroadcastState { get; set; }

    Func<string, object?, Task>? OnBroadcastEvent { get; set; }

    Func<string, string, object?, Task>? OnSendToPlayer { get; set; }

    Func<string, string, object?, Task>? OnSendToConnection { get; set; }

    Task BroadcastStateAsync(byte[] data);

    Task BroadcastEventAsync(string eventType, object? payload);

    Task SendToPlayerAsync(string playerId, string eventType, object? payload);

    Task SendToConnectionAsync(string connectionId, string eventType, object? payload);

    void BroadcastState(byte[] data);

    void BroadcastEvent(string eventType, object? payload);

    void SendToPlayer(string playerId, string eventType, object? payload);

    void SendToConnection(string connectionId, string eventType, object? payload);

    string? GetPlayerId(string connectionId);

    string[] GetConnections(string playerId);

    string[] GetAllConnections();

    void HandleConnect(string playerId, string connectionId);

    void MapConnection(string playerId, string connectionId);

    void HandleDisconnect(string connectionId);

    void EnqueueInput(string connectionId, InputBatch batch);

    bool TryDequeueInput(out string connectionId, out string playerId, out InputBatch batch);
}

/// <summary>
/// The commands one connection sent for one tick.
/// </summary>
public class InputBatch
{
    public int Tick { get; set; }

    /// <summary>The commands, each a <see cref="CommandPayload"/> or its JSON form.</summary>
    public List<object> Commands { get; set; } = new();
}

/// <summary>
/// One command: its type (the command id) and its JSON payload.
/// </summary>
public class CommandPayload
{
    public string Type { get; set; } = string.Empty;

    public System.Text.Json.JsonElement Payload { get; set; }
}

/// <summary>
/// Checks a player's roles.
/// </summary>
public interface IPermissionService
{
    Task<bool> HasPermissionAsync(string playerId, PlayerRole requiredRole);
}

/// <summary>
/// State of a player's connection.
/// </summary>
public enum ConnectionState
{
    Connected,
    Disconnected,
    Reconnecting,
    Timeout,
}

using Torlavan.Api.External.V1;

namespace Torlavan.Server.Services;

/// <summary>The most recent external command calls, newest last, up to <see cref="Capacity"/>.</summary>
public sealed class ExternalCommandAudit
{
    public const int Capacity = 1000;

    private readonly LinkedList<Entry> _entries = new();
    private readonly object _gate = new();

    public sealed record Entry(
        DateTimeOffset At,
        string PlayerId,
        string Verb,
        string? CommandId,
        string? ConnectionId,
        bool Ok,
        string? Code,
        bool Cached);

    public void Record(string playerId, string verb, string? commandId, string? connectionId, ExternalCommandResponse response)
    {
        var entry = new Entry(DateTimeOffset.UtcNow, playerId, verb, commandId, connectionId, response.Ok, response.Code, response.Cached);
        lock (_gate)
        {
            _entries.AddLast(entry);
            if (_entries.Count > Capacity)
                _entries.RemoveFirst();
        }
    }

    /// <summary>The newest <paramref name="limit"/> calls, newest first; of one player, or of all when null.</summary>
    public IReadOnlyList<Entry> Query(string? playerId, int limit)
    {
        lock (_gate)
        {
            return _entries.Reverse()
                .Where(e => playerId is null || e.PlayerId == playerId)
                .Take(Math.Max(0, limit))
                .ToList();
        }
    }
}

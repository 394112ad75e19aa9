using System.Collections.Concurrent;

namespace Torlavan.Server.Services;

/// <summary>
/// Allows each player at most <see cref="MaxCommandsPerWindow"/> external commands in any
/// <see cref="Window"/> (a sliding window).
/// </summary>
public sealed class ExternalCommandRateLimiter
{
    public const int MaxCommandsPerWindow = 60;
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(1);

    private readonly ConcurrentDictionary<string, Queue<DateTimeOffset>> _calls = new(StringComparer.Ordinal);

    /// <summary>Counts the call and returns true, or returns false when the player is over the limit.</summary>
    public bool TryAcquire(string playerId)
    {
        var now = DateTimeOffset.UtcNow;
        var calls = _calls.GetOrAdd(playerId, _ => new Queue<DateTimeOffset>());
        lock (calls)
        {
            while (calls.Count > 0 && now - calls.Peek() >= Window)
                calls.Dequeue();
            if (calls.Count >= MaxCommandsPerWindow)
                return false;
            calls.Enqueue(now);
            return true;
        }
    }
}

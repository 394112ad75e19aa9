/*
 * Reports whether a key was already seen within a time window (default two seconds) and records
 * the time of each key that is let through; expired entries are pruned on every check.
 */
using System.Collections.Concurrent;

namespace Torlavan4X.Core.Features.ToastSystem.Systems;

public sealed class DeduplicationTracker
{
    private readonly ConcurrentDictionary<string, DateTime> _recentKeys = new();
    private readonly TimeSpan _window;

    public DeduplicationTracker(TimeSpan? window = null)
    {
        _window = window ?? TimeSpan.FromSeconds(2);
    }

    public bool IsDuplicate(string key)
    {
        var now = DateTime.UtcNow;
        CleanExpired(now);

        // A repeat inside the window returns true without refreshing the stored time, so the
        // window counts from the last accepted sighting.
        if (_recentKeys.TryGetValue(key, out var time) && (now - time) < _window)
            return true;

        _recentKeys[key] = now;
        return false;
    }

    private void CleanExpired(DateTime now)
    {
        foreach (var kvp in _recentKeys)
        {
            if ((now - kvp.Value) >= _window)
                _recentKeys.TryRemove(kvp.Key, out _);
        }
    }
}

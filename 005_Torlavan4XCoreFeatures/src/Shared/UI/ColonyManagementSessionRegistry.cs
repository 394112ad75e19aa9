/*
 * Keeps per-connection session records for the colony management screen in one static dictionary
 * keyed by connection id. Each record holds an open flag, the Stopwatch timestamp of the last
 * synchronization and the cache of values last sent as patches. Records are immutable and are
 * replaced with `with` copies. Closing a session keeps its entry rather than removing it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Torlavan4X.Core.Features.Shared.UI;

internal static class ColonyManagementSessionRegistry
{
    private static readonly Dictionary<string, SessionState> SessionsByConnection = new();

    internal static bool IsOpen(string connectionId)
    {
        return SessionsByConnection.TryGetValue(connectionId, out var session) && session.IsOpen;
    }

    internal static IReadOnlyList<string> GetOpenConnections()
    {
        return SessionsByConnection
            .Where(static kvp => kvp.Value.IsOpen)
            .Select(static kvp => kvp.Key)
            .ToList();
    }

    /// <summary>
    /// Example: now 1000, last sync 400 and interval 500 give 600 &gt;= 500, so the connection is
    /// due. Closed sessions are never returned.
    /// </summary>
    internal static IReadOnlyList<string> GetConnectionsReadyForAutoRefresh(
        long nowTicks,
        long refreshIntervalTicks)
    {
        return SessionsByConnection
            .Where(kvp => kvp.Value.IsOpen
                && nowTicks - kvp.Value.LastSynchronizedTicks >= refreshIntervalTicks)
            .Select(static kvp => kvp.Key)
            .ToList();
    }

    /// <summary>
    /// Replaces any earlier record, so reopening always starts with an empty patch cache.
    /// </summary>
    internal static void MarkOpened(string connectionId, long synchronizedAtTicks)
    {
        SessionsByConnection[connectionId] = new SessionState(true, synchronizedAtTicks, new Dictionary<string, object?>());
    }

    internal static void MarkSynchronized(string connectionId, long synchronizedAtTicks)
    {
        if (SessionsByConnection.TryGetValue(connectionId, out var session))
        {
            SessionsByConnection[connectionId] = session with { LastSynchronizedTicks = synchronizedAtTicks };
            return;
        }

        // An unknown connection that is synchronized here is recorded as open.
        SessionsByConnection[connectionId] = new SessionState(true, synchronizedAtTicks, new Dictionary<string, object?>());
    }

    /// <summary>
    /// An unknown connection gets a closed record with timestamp 0, so the returned cache persists
    /// for later calls. Callers receive the live dictionary, so their changes stay in the record.
    /// </summary>
    internal static Dictionary<string, object?> GetPatchValueCache(string connectionId)
    {
        if (SessionsByConnection.TryGetValue(connectionId, out var session))
            return session.PatchValueCache;

        var cache = new Dictionary<string, object?>();
        SessionsByConnection[connectionId] = new SessionState(false, 0L, cache);
        return cache;
    }

    /// <summary>
    /// Swaps in a new empty dictionary. Cache references obtained earlier no longer reach the
    /// record.
    /// </summary>
    internal static void ClearPatchValueCache(string connectionId)
    {
        if (SessionsByConnection.TryGetValue(connectionId, out var session))
            SessionsByConnection[connectionId] = session with { PatchValueCache = new Dictionary<string, object?>() };
    }

    internal static void MarkClosed(string connectionId)
    {
        if (SessionsByConnection.TryGetValue(connectionId, out var session))
            SessionsByConnection[connectionId] = session with { IsOpen = false };
    }

    internal static void ResetForTests()
    {
        SessionsByConnection.Clear();
    }

    private sealed record SessionState(
        bool IsOpen,
        long LastSynchronizedTicks,
        Dictionary<string, object?> PatchValueCache);
}

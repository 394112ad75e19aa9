/*
 * Reverse index from race id to the connections currently viewing that race, read by
 * FactionConnectionResolver so race updates also reach viewers who are not the owner. Every read
 * and write takes the same lock.
 */
using System;
using System.Collections.Generic;

namespace Torlavan4X.Core.Features.Shared;

internal static class ActiveRaceViewerIndex
{
    private static readonly object Lock = new();
    private static readonly Dictionary<long, HashSet<string>> ConnectionsByRace = new();

    internal static void RegisterView(long raceId, string connectionId)
    {
        // Non-positive race ids and blank connection ids are ignored; registering twice keeps one
        // entry because the set drops duplicates.
        if (raceId <= 0 || string.IsNullOrWhiteSpace(connectionId))
            return;

        lock (Lock)
        {
            if (!ConnectionsByRace.TryGetValue(raceId, out var connections))
            {
                connections = new HashSet<string>(StringComparer.Ordinal);
                ConnectionsByRace[raceId] = connections;
            }

            connections.Add(connectionId);
        }
    }

    internal static void UnregisterView(long raceId, string connectionId)
    {
        if (raceId <= 0 || string.IsNullOrWhiteSpace(connectionId))
            return;

        lock (Lock)
        {
            if (ConnectionsByRace.TryGetValue(raceId, out var connections))
            {
                connections.Remove(connectionId);
                // Races whose last viewer leaves are dropped, so the map holds no empty sets.
                if (connections.Count == 0)
                    ConnectionsByRace.Remove(raceId);
            }
        }
    }

    internal static string[] GetConnections(long raceId)
    {
        lock (Lock)
        {
            if (!ConnectionsByRace.TryGetValue(raceId, out var connections))
                return Array.Empty<string>();

            // A copy is returned so callers can iterate after the lock is released while the index
            // keeps changing.
            var result = new string[connections.Count];
            connections.CopyTo(result);
            return result;
        }
    }

    /// <summary>
    /// Removes one connection from every race it viewed, for use when the connection goes away.
    /// </summary>
    internal static void ClearConnection(string connectionId)
    {
        if (string.IsNullOrWhiteSpace(connectionId))
            return;

        lock (Lock)
        {
            List<long>? emptyRaceIds = null;
            foreach (var (raceId, connections) in ConnectionsByRace)
            {
                if (!connections.Remove(connectionId))
                    continue;

                if (connections.Count == 0)
                    (emptyRaceIds ??= new List<long>()).Add(raceId);
            }

            if (emptyRaceIds is null)
                return;

            foreach (var raceId in emptyRaceIds)
                ConnectionsByRace.Remove(raceId);
        }
    }

    internal static void Clear()
    {
        lock (Lock)
            ConnectionsByRace.Clear();
    }
}

/*
 * Per-connection show-all-races flag read by ResolveViewerScope; a connection with no entry counts
 * as off.
 */
using System;
using System.Collections.Generic;

namespace Torlavan4X.Core.Features.Shared;

internal static class ShowAllRacesState
{
    private static readonly Dictionary<string, bool> StateByConnection = new(StringComparer.Ordinal);

    internal static bool IsShowAllRaces(string connectionId) =>
        StateByConnection.TryGetValue(connectionId, out var value) && value;

    /// <summary>
    /// Storing false keeps an entry; only Remove deletes it.
    /// </summary>
    internal static void Update(string connectionId, bool isActive) =>
        StateByConnection[connectionId] = isActive;

    internal static void Remove(string connectionId) =>
        StateByConnection.Remove(connectionId);

    internal static void Clear() => StateByConnection.Clear();
}

/*
 * Holds, per connection id compared ordinally and case-sensitively, the race id chosen as active;
 * ActiveRaceResolver checks HasActiveRace before trusting the stored value.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Torlavan.Api;

namespace Torlavan4X.Core.Features.Shared;

internal static class ActiveRaceSessionState
{
    private static readonly Dictionary<string, long> ActiveRaceByConnection =
        new(StringComparer.Ordinal);

    /// <summary>
    /// A missing key yields Invalid's Id instead of throwing.
    /// </summary>
    internal static long GetActiveRaceId(string connectionId) =>
        ActiveRaceByConnection.TryGetValue(connectionId, out var raceId)
            ? raceId
            : EntityId.Invalid.Id;

    internal static bool HasActiveRace(string connectionId) =>
        ActiveRaceByConnection.ContainsKey(connectionId);

    internal static void Set(string connectionId, long raceId) =>
        ActiveRaceByConnection[connectionId] = raceId;

    internal static void Remove(string connectionId) =>
        ActiveRaceByConnection.Remove(connectionId);

    internal static void Clear() => ActiveRaceByConnection.Clear();
}

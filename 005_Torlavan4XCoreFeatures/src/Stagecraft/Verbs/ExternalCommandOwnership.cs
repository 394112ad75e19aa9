/*
 * Finds the races owned by human players; the external fleet and production verbs reject commands
 * on anything outside this set.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// Ownership checks for external commands: the ids of races owned by human players.
/// </summary>
internal static class ExternalCommandOwnership
{
    /// <summary>
    /// Makes two full passes: the first collects player entities flagged IsHuman, the second keeps
    /// each race with a valid OwnerPlayerId among them. Only numeric Id parts are compared and
    /// returned.
    /// </summary>
    public static HashSet<long> ResolveCommandRaceIds(IWorld world)
    {
        var humanPlayers = new HashSet<long>();
        world.ForEach<PlayerComponent>((EntityId id, ref PlayerComponent p) =>
        {
            if (p.IsHuman)
                humanPlayers.Add(id.Id);
        });

        var raceIds = new HashSet<long>();
        world.ForEach<RaceComponent>((EntityId id, ref RaceComponent r) =>
        {
            if (r.OwnerPlayerId != EntityId.Invalid && humanPlayers.Contains(r.OwnerPlayerId.Id))
                raceIds.Add(id.Id);
        });

        return raceIds;
    }
}

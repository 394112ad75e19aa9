using Torlavan.Api;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core;

/// <summary>
/// In single-player the scenario's human player entity is named after the scenario's player, but
/// every lookup by player id (auto-pause, settings, race ownership) compares PlayerComponent.Name
/// with the id of the local user. This renames that entity to the local user's id.
/// </summary>
internal static class SinglePlayerIdentityFixup
{
    /// <summary>The player id the host gives the local user in single-player mode.</summary>
    internal const string LocalPlayerId = "00000000000000000000000000000001";

    /// <summary>
    /// Renames the one human player entity to the local user's id: the id of a connected player
    /// when one is connected, else <see cref="LocalPlayerId"/>. Outside single-player, or with no
    /// or several human players, nothing changes. True when the name was changed.
    /// </summary>
    internal static bool TryNormalizeLocalUserPlayerId(IFeatureContext featureContext)
    {
        var mode = featureContext.Config.Get<string>("Server", "Mode") ?? "SinglePlayer";
        if (!mode.Trim().Equals("SinglePlayer", StringComparison.OrdinalIgnoreCase))
            return false;

        var humans = new List<EntityId>();
        featureContext.World.ForEach((EntityId id, ref PlayerComponent player) =>
        {
            if (player.IsHuman)
                humans.Add(id);
        });
        if (humans.Count != 1)
            return false;

        // A connected player has connections of its own; the server's pseudo connections (stdin,
        // hot reload, the game-loop queue) are only mapped.
        var localPlayerId = featureContext.Network.GetAllConnections()
            .Select(featureContext.Network.GetPlayerId)
            .FirstOrDefault(id => !string.IsNullOrWhiteSpace(id) && featureContext.Network.GetConnections(id).Length > 0) ?? LocalPlayerId;

        var entity = featureContext.World.GetEntity(humans[0]);
        if (entity is null)
            return false;

        ref var human = ref entity.Get<PlayerComponent>();
        if (human.Name.ToString() == localPlayerId)
            return false;

        human.Name = localPlayerId;
        return true;
    }
}

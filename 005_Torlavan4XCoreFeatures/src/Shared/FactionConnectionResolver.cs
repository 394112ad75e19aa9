/*
 * Works out which connections should receive updates about a race: the owner player's connections
 * plus any viewers registered in ActiveRaceViewerIndex. The two lists are merged without
 * duplicates or blank ids. Owner connections are found by asking the network service by player
 * name first, then through the player id behind the player's last connection id.
 */
using System;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Network;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Shared;

internal static class FactionConnectionResolver
{
    public static string[] ResolveConnections(IWorld world, INetworkService network, long raceId, in RaceComponent race)
    {
        var ownerConnections = ResolveOwnerConnections(world, network, in race);
        var viewerConnections = ActiveRaceViewerIndex.GetConnections(raceId);
        // When either side is empty the other is returned without building a set; the owner list
        // is already free of blank ids, so only viewer ids need filtering.
        if (ownerConnections.Length == 0)
            return viewerConnections.Length == 0 ? Array.Empty<string>() : FilterValid(viewerConnections);
        if (viewerConnections.Length == 0)
            return ownerConnections;

        // The merged array follows HashSet order, not the order of either input.
        var merged = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        foreach (var connection in ownerConnections)
        {
            if (!string.IsNullOrWhiteSpace(connection))
                merged.Add(connection);
        }

        foreach (var connection in viewerConnections)
        {
            if (!string.IsNullOrWhiteSpace(connection))
                merged.Add(connection);
        }

        var result = new string[merged.Count];
        merged.CopyTo(result);
        return result;
    }

    private static string[] ResolveOwnerConnections(IWorld world, INetworkService network, in RaceComponent race)
    {
        if (race.OwnerPlayerId == EntityId.Invalid)
            return Array.Empty<string>();

        var playerEntity = world.GetEntity(race.OwnerPlayerId);
        if (playerEntity is null)
            return Array.Empty<string>();

        if (playerEntity.Has<PlayerComponent>())
        {
            var playerName = playerEntity.Get<PlayerComponent>().Name.ToString();
            if (!string.IsNullOrWhiteSpace(playerName))
            {
                // A name lookup that finds connections wins; with no name or no hits the code
                // falls back to the last stored connection id.
                var connectionsByPlayerName = network.GetConnections(playerName);
                if (connectionsByPlayerName.Length > 0)
                    return connectionsByPlayerName.Where(connectionId => !string.IsNullOrWhiteSpace(connectionId)).ToArray();
            }
        }

        if (!playerEntity.Has<ConnectionStatusComponent>())
            return Array.Empty<string>();

        var status = playerEntity.Get<ConnectionStatusComponent>();
        var connectionId = status.LastConnectionId.ToString();
        if (string.IsNullOrWhiteSpace(connectionId))
            return Array.Empty<string>();

        // If the network service knows no player for the last connection id, or that player has no
        // connections, the last connection id alone is returned.
        var playerId = network.GetPlayerId(connectionId);
        if (string.IsNullOrWhiteSpace(playerId))
            return new[] { connectionId };

        var connections = network.GetConnections(playerId);
        if (connections.Length > 0)
            return connections.Where(connectionId => !string.IsNullOrWhiteSpace(connectionId)).ToArray();

        return new[] { connectionId };
    }

    private static string[] FilterValid(string[] connections)
    {
        if (connections.Length == 0)
            return Array.Empty<string>();

        var valid = new System.Collections.Generic.List<string>(connections.Length);
        foreach (var connectionId in connections)
        {
            if (!string.IsNullOrWhiteSpace(connectionId))
                valid.Add(connectionId);
        }

        return valid.ToArray();
    }
}

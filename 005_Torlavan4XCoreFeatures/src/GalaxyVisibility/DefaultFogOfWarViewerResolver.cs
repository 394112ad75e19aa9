/*
 * Maps a replication viewer to a connection, a faction and a space-master flag, using the network
 * service's connection list and the active race resolver over the world.
 */
using Torlavan.Api;
using Torlavan.Api.Network;
using Torlavan4X.Core.Features.Shared;

namespace Torlavan4X.Core.Features.GalaxyVisibility;

internal sealed class DefaultFogOfWarViewerResolver : IFogOfWarViewerResolver
{
    private readonly IWorld _world;
    private readonly INetworkService _network;

    public DefaultFogOfWarViewerResolver(IWorld world, INetworkService network)
    {
        _world = world;
        _network = network;
    }

    /// <summary>
    /// Blank player ids and players without connections give null. With several connections, only
    /// the first one returned is used.
    /// </summary>
    public string? GetConnectionId(string playerId)
    {
        if (string.IsNullOrWhiteSpace(playerId))
            return null;

        string[] connections = _network.GetConnections(playerId);
        return connections is { Length: > 0 } ? connections[0] : null;
    }

    public long GetFactionId(string connectionId)
    {
        // A null connection is looked up as an empty string. No active race gives faction 0, which
        // the indexes treat as knowing nothing.
        EntityId raceId = ActiveRaceResolver.GetActiveRaceId(_world, connectionId ?? string.Empty);
        return raceId == EntityId.Invalid ? 0 : raceId.Id;
    }

    public bool IsSpaceMaster(string? connectionId)
        => !string.IsNullOrWhiteSpace(connectionId)
        && SpaceMasterModeState.IsSpaceMasterMode(connectionId!);
}

namespace Torlavan4X.Core.Features.GalaxyVisibility;

/// <summary>
/// Maps a transport-level player id to the game faction/connection identity Fog of War
/// needs. Not game save data — pure runtime service.
/// </summary>
public interface IFogOfWarViewerResolver
{
    /// <summary>Transport player id → transport connection id, or null if unregistered.</summary>
    string GetConnectionId(string playerId);

    /// <summary>Connection id → game FactionId (as long), or -1 if unregistered.</summary>
    long GetFactionId(string connectionId);

    /// <summary>True when this connection id was the launched Space Master.</summary>
    bool IsSpaceMaster(string connectionId);
}

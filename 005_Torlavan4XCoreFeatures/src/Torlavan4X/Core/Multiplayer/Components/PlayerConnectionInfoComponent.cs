using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Multiplayer.Components;

/// <summary>
/// Per-connected-player component. Holds server-side connection state.
/// </summary>
[ModComponent("core.player_connection_info")]
public struct PlayerConnectionInfoComponent : IComponent
{
    public FixedString32 PlayerId;
    public FixedString32 DisplayName;
    /// <summary>
    /// Roles is a PlayerRole value, so one player may hold several roles if it is a flag set.
    /// </summary>
    public PlayerRole Roles;

    // Server-side
    public FixedString32 Status; // "Connected", "Reconnecting", "Disconnected"
    public FixedString32 SpeedRequest; // current speed level name requested by this player

    // Latency
    public float LatencyMs;
    public long LastPingTimestamp; // gameTime.Now when PING was sent
    public long LastPongTimestamp; // gameTime.Now when PONG received
    /// <summary>
    /// Counts consecutive ping failures, resetting the streak when a reply arrives.
    /// </summary>
    public int TimeoutCount; // consecutive ping failures
}

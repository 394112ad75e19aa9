/*
 * Holds a player's assigned faction and ready flag in the lobby.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.player_lobby_data")]
public struct PlayerLobbyDataComponent : IComponent
{
    public EntityId AssignedFactionId;
    public bool IsReady;
}

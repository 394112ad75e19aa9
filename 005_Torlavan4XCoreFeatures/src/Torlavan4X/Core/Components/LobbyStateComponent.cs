/*
 * Stores the lobby status; Waiting is 0, so the default is Waiting.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.lobby_state")]
public struct LobbyStateComponent : IComponent
{
    public LobbyStatus Status;
}

public enum LobbyStatus
{
    Waiting,
    InGame
}

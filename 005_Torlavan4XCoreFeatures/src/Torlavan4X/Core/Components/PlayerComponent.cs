/*
 * Holds a player's name, whether the player is human, an auto-pause switch and a default active
 * race.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.player")]
public struct PlayerComponent : IComponent
{
    public FixedString32 Name;
    public bool IsHuman;
    public bool AutoPauseEnabled;
    public EntityId DefaultActiveRaceId;
}

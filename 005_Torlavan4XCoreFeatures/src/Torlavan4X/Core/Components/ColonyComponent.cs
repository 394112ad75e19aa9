/*
 * Marks a colony with its owning race, a fighter destination fleet and whether it is the capital.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.colony")]
public struct ColonyComponent : IComponent
{
    public EntityId OwnerRaceId;
    public EntityId FighterDestFleetEntityId;
    public bool IsCapital;
}

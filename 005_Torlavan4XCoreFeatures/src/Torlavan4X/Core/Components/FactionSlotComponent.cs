/*
 * Describes one faction slot by its index, the player id holding it and whether it is available.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.faction_slot")]
public struct FactionSlotComponent : IComponent
{
    public int SlotIndex;
    public FixedString32 PlayerId;
    public bool IsAvailable;
}

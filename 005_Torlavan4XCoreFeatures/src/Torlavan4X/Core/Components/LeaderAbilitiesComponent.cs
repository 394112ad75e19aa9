/*
 * Holds four float bonus values for a leader and a trait count.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.leader_abilities")]
public struct LeaderAbilitiesComponent : IComponent
{
    public float PrimaryBonus;
    public float SecondaryBonus;
    public float TertiaryBonus;
    public float QuaternaryBonus;
    public int TraitCount;
}

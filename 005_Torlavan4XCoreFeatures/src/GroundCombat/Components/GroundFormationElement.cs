using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.GroundCombat.Components;

/// <summary>
/// One row per unit-class composition line in a formation instance. SPEC.md Section 19.3.5.
/// </summary>
[ModComponent("torlavan4x.core.ground_formation_element")]
public struct GroundFormationElement : IComponent
{
    public EntityId FormationEntityId;          // owning GroundFormation
    public EntityId UnitClassDefEntityId;           // ground unit class design
    public int UnitCount;                       // how many of this class in the formation
    public EntityId SpeciesEntityId;
    /// <summary>
    /// The rank the element's units hold, 0 for none. The colony unit list merges elements of one
    /// class only while their ranks match.
    /// </summary>
    public int Rank;

    // Per-element runtime state.
    public int Morale;                          // 0-100 (SPEC.md 21.17)
    /// <summary>
    /// Fortification is a double, so the tiny gain of each 1/60 s step is kept; damage is a float,
    /// while morale and supply are ints.
    /// </summary>
    public double FortificationLevel;           // (SPEC.md Section 15.7)
    public int CurrentSupply;                   // (SPEC.md 21.10/21.15)
    public float DamageAccumulation;            // (SPEC.md 21.18/21.19)

    // Per-element STO Fire Control mode (SPEC.md Section 19.7).
    public StoTargetingMode StoTargetSelection;
    /// <summary>
    /// The firing distribution must stay within 1–5.
    /// </summary>
    public int StoFiringDistribution;           // 1-5 (SPEC.md Section 19.7)
}

using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.GroundCombat.Components;

/// <summary>
/// Per-(race, location) escalation tracker. One entity per race combating at a body.
/// SPEC.md Section 20.26 (4)-(6).
/// </summary>
[ModComponent("torlavan4x.core.ground_combat_state")]
public struct GroundCombatState : IComponent
{
    /// <summary>
    /// There is one entry per race and body pair, and it counts consecutive rounds to drive
    /// escalation.
    /// </summary>
    public EntityId RaceEntityId;
    public EntityId SystemBodyEntityId;
    public int ConsecutiveCombatRounds;
    public double AccumulatedSeconds;
}

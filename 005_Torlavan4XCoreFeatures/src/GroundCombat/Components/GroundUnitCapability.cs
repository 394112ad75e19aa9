using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.GroundCombat.Components;

/// <summary>
/// Child table: one row per capability of a unit class (SPEC.md Section 19.3.1).
/// </summary>
[ModComponent("torlavan4x.core.ground_unit_capability")]
public struct GroundUnitCapability : IComponent
{
    /// <summary>
    /// A unit class has one row per capability, so several rows may share a UnitClassDefEntityId.
    /// </summary>
    public EntityId UnitClassDefEntityId;
    public int CapabilityType;
}

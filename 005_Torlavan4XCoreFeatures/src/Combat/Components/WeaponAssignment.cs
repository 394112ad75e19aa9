using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>
/// Per-weapon fire-control assignment override. Carries the ship-component entity of the manually-assigned
/// fire-control, not the design-type id.
/// </summary>
[ModComponent("torlavan4x.core.weapon_assignment")]
public struct WeaponAssignment : IComponent
{
    /// <summary>
    /// This is a ship-component fire-control id, so it must match
    /// ShipFireControlInstance.ClassComponentEntityId and not a design id.
    /// </summary>
    public EntityId AssignedFCId;
}

using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

/// <summary>
/// Fleet-level combat orders (Aurora C#: fleet.MaintainDistance, fleet.BearingOffset, fleet.SpecificThreat, etc.).
/// Attached only when a fleet has non-default combat orders.
/// </summary>
[ModComponent("torlavan4x.core.formation_orders")]
public struct FormationOrdersComponent : IComponent
{
    /// <summary>
    /// Attached only for non-default orders, so once every field returns to default the component
    /// can be removed.
    /// </summary>
    public long FleetEntityId;
    /// <summary>
    /// Raw id of another fleet; FormationDistance and FormationBearingOffset are measured from it.
    /// </summary>
    public long AnchorFleetEntityId;
    public int FormationDistance; // km offset from anchor (0 = close formation)
    public int FormationBearingOffset; // degree offset from anchor
    public long SpecificThreatEntityId; // 0 = none (independent guard)
    public bool GuardNearestHostileWarship;
    public bool GuardNearestHostileContact;
    public bool UseAnchorDestination; // true = move to anchor position each turn
}

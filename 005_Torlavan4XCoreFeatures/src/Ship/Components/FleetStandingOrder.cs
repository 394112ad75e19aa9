using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

[ModComponent("torlavan4x.core.fleet_standing_order")]
public struct FleetStandingOrder : IComponent
{
    public long FleetEntityId; // Stable raw entity ID — EntityId only has the .Raw accessor and Id fields.
    /// <summary>
    /// Several standing orders may share one fleet; OrderIndex tells them apart.
    /// </summary>
    public int OrderIndex;
    public int StandingOrderType; // (int)RestrictedStandingOrder
    /// <summary>
    /// A disabled order stays with the fleet but is not listed as one of its orders. Orders are
    /// created enabled.
    /// </summary>
    public bool IsEnabled = true;

    public FleetStandingOrder()
    {
    }
}

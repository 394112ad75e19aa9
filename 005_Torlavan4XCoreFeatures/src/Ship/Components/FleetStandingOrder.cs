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
}

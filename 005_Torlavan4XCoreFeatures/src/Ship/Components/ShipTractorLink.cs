using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

/// <summary>
/// Tracks which ship or shipyard a source ship is tractoring.
/// Attached only to ships with an active tractor link.
/// </summary>
[ModComponent("torlavan4x.core.ship_tractor_link")]
public struct ShipTractorLink : IComponent
{
    public EntityId TowedShipId;
    public EntityId TowedShipyardId;
    /// <summary>
    /// Selects which of the two ids above is the live target.
    /// </summary>
    public bool TargetIsShipyard;
}

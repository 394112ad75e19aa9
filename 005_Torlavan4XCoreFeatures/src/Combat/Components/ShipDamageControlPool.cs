using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>
/// A ship's per-combat MSP-based repair pool.
/// </summary>
[ModComponent("torlavan4x.core.ship_damage_control_pool")]
public struct ShipDamageControlPool : IComponent
{
    /// <summary>
    /// Repairs draw from this pool, so at zero no further MSP-based repair is possible during this
    /// combat.
    /// </summary>
    public double MSPRemaining;
    public double DCRating;
}

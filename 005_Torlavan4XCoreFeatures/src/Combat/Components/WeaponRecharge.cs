using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>
/// Cools down a weapon between shots (SPEC BR p.113 / p.116).
/// </summary>
[ModComponent("torlavan4x.core.weapon_recharge")]
public struct WeaponRecharge : IComponent
{
    /// <summary>
    /// The weapon cannot fire again until this count has reached zero.
    /// </summary>
    public double RechargeRemainingSeconds;
}

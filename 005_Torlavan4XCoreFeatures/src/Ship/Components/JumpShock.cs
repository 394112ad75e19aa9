using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

/// <summary>Jump shock penalty applied to a vessel after transit. Weapon cooldown delays firing; transit block prevents an immediate second jump.</summary>
[ModComponent("torlavan4x.core.jump_shock")]
public struct JumpShock : IComponent
{
    /// <summary>
    /// The shock bases in JumpTransitConfig are in seconds, for example 36000 for a standard
    /// transit.
    /// </summary>
    public double WeaponCooldown;
    public double TransitBlockDuration;
    public bool JustTransited;
    public double LastTransitTime;
}

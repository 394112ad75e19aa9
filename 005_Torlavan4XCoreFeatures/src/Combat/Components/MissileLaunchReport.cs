/*
 * Captures one missile launch for the current tick: launching ship, launcher weapon, ordnance
 * design, target, missile count, range and estimated hit chance in percent.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>
/// Private per-tick report: missiles launched; never persisted.
/// </summary>
[ModComponent("torlavan4x.core.missile_launch_report")]
internal struct MissileLaunchReport : IComponent
{
    public EntityId LaunchShipEntityId;
    public EntityId OrdnanceDesignEntityId;
    public EntityId LauncherWeaponEntityId;
    public EntityId TargetEntityId;
    public int MissileCount;
    public double RangeKm;
    public double EstimatedHitChancePercent;
}

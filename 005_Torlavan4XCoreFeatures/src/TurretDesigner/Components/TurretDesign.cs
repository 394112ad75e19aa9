/*
 * Component holding a turret design's figures: owner race, base weapon and weapon count, tracking
 * speed, armour, size, cost, crew, hit points, and weapon stats such as power, recharge, range and
 * damage. It also holds per-material costs, name strings and a JSON stats string. The struct must
 * be unsafe because of its fixed-size material cost buffer.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.TurretDesigner.Components;

/// <summary>
/// Value object describing a turret. Companion to <see cref="TurretDesignStatus"/>.
/// </summary>
[ModComponent("torlavan4x.core.turret_design")]
public unsafe struct TurretDesign : IComponent
{
    public EntityId OwnerRaceId;
    public long BaseWeaponEntityId;
    public int WeaponCount;
    public double TrackingSpeed;
    public double ArmourStrength;
    public double Size;
    public double Cost;
    public int Crew;
    public double Htk;
    public double DevelopmentCost;
    public double GearSize;
    public double GearRatioPercent;
    public double Power;
    public double Recharge;
    public double FiringInterval;
    public double MaxRange;
    public double Damage;
    public double RangeModifier;
    /// <summary>
    /// Eleven doubles stored inline, so valid indices are 0 to 10. Fixed buffers are not
    /// bounds-checked, so callers must keep to that range.
    /// </summary>
    public fixed double MaterialCosts[11];
    public FixedString128 DesignName;
    public FixedString128 CompanyName;
    public FixedString128 AutoDesignation;
    public FixedString512 StatsJson;
}

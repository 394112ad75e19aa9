using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Base calculator for direct-fire beam weapons (lasers, PDLs, gauss cannons).
/// Applies clean base calculation pattern with weapon-specific overrides.
/// Standard base implementation handles: damage, range, and RoF formulas.
/// </summary>
public abstract class DirectFireWeaponBase : CalculatorBase
{
    /// <summary>
    /// The template method that derives every stat from the virtual hooks below, so subclasses
    /// override parts rather than the whole.
    /// </summary>
    public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
    {
        var stats = new ComponentStats(new Dictionary<string, double>());

        // Calculate base stats
        var damage = CalculateDamage(input, registry);
        var range = CalculateRange(input, registry);
        var rateOfFire = CalculateRateOfFire(input, registry);

        // Weapon size (likely from tech param or fixed per weapon type)
        var sizeHs = CalculateWeaponSize(input, registry);

        // Cost calculation
        var cost = CalculateWeaponCost(input, registry, sizeHs);

        // Crew and HTK
        var htk = CalculateHtk(sizeHs);
        var crew = CalculateCrew(sizeHs);

        // Recharge time (inverse of rate of fire)
        var rechargeTime = rateOfFire > 0 ? 5.0 / rateOfFire : 0;

        // Development cost
        var developmentCost = CalculateDevelopmentCost(input, registry);

        // Set stats
        stats.Set("damage", damage);
        stats.Set("range", range);
        stats.Set("rate_of_fire", rateOfFire);
        stats.Set("recharge_time", rechargeTime);
        stats.Set("size_hs", sizeHs);
        stats.Set("size_tons", HsToTons(sizeHs));
        stats.Set("htk", htk);
        stats.Set("cost", cost);
        stats.Set("crew", crew);
        stats.Set("development_cost", developmentCost);

        return stats;
    }

    #region Virtual Methods - Override for weapon-specific behavior

    protected virtual double CalculateDamage(CalculationInput input, IGameRegistry registry)
    {
        var crystalTechHandle = GetTechHandle(input, 0);
        var tuningTechHandle = GetTechHandle(input, 1);
        var baseDamage = GetTechParam(registry, crystalTechHandle, 1, 1);
        // Slot 1's parameter 1 feeds both damage and range tuning, so changing that tech moves
        // both stats.
        var damageTuning = GetTechParam(registry, tuningTechHandle, 1, 1);
        return baseDamage * damageTuning * GetDamageModifier();
    }

    protected virtual double CalculateRange(CalculationInput input, IGameRegistry registry)
    {
        var crystalTechHandle = GetTechHandle(input, 0);
        var tuningTechHandle = GetTechHandle(input, 1);
        var baseRange = GetTechParam(registry, crystalTechHandle, 2, 1);
        var rangeTuning = GetTechParam(registry, tuningTechHandle, 1, 1);
        // Range scales by 10000. For example, crystal param 2 = 3 with tuning 1 and modifier 1
        // gives 30000.
        return baseRange * rangeTuning * GetRangeModifier() * 10000;
    }

    protected virtual double CalculateRateOfFire(CalculationInput input, IGameRegistry registry)
    {
        var capacitorTechHandle = GetTechHandle(input, CapacitorSlotIndex);

        var rateOfFire = GetTechParam(registry, capacitorTechHandle, 1, 1);
        // For example, capacitor parameter 5 gives a rate of fire of 1, which makes the recharge
        // time 5.
        return rateOfFire / 5; // Aurora: rate = capacitor / 5
    }

    /// <summary>
    /// Calculate weapon size - may vary by weapon type or be tech-driven.
    /// </summary>
    protected abstract double CalculateWeaponSize(CalculationInput input, IGameRegistry registry);

    /// <summary>
    /// Protected method: Calculate weapon cost.
    /// </summary>
    protected virtual double CalculateWeaponCost(
        CalculationInput input,
        IGameRegistry registry,
        double sizeHs)
        => sizeHs * 2.5; // Default fallback

    /// <summary>
    /// Get damage modifier for weapon type.
    /// </summary>
    protected abstract double GetDamageModifier();

    /// <summary>
    /// Get range modifier for weapon type.
    /// </summary>
    protected abstract double GetRangeModifier();

    /// <summary>
    /// Index of the Capacitor tech slot.
    /// </summary>
    protected abstract int CapacitorSlotIndex { get; }

    #endregion
}

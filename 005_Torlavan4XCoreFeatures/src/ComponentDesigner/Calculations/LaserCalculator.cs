using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Calculator for laser (Laser) component type.
/// Uses pi-based damage calculation, research-driven sizing, and spinal weapon flag.
///
/// Calculation Rules:
/// 1. Damage = Round((CrystalDamage * SpinalFactor / 2)^2 * pi / 30)
/// 2. Size = Round(Sqrt(Damage) * 2), min 1.5 HS, scaled by range modifier if below 1
/// 3. RoF = Ceiling(Damage / RechargeRate * 5), rounded up to next 5
/// 4. Range = Damage * RangeTuning
/// 5. Cost = Round(Sqrt(Damage) * (RangeTuning / 10000) * Recharge, 1), DevCost = Floor(Sqrt(Cost * 5000))
/// 6. Crew = Floor(S*3), HTK = Floor(S/2)
/// 7. Power Requirement = Damage
/// 8. If SpinalFactor > 1.0: spinal weapon flag = 1
/// </summary>
public sealed class LaserCalculator : CalculatorBase
{
    public const string CalculationId = "laser";

    // Physics and formula constants
    private const double Pi = 3.1416;
    private const double DamageDivisor = 30.0;
    private const double MinSize = 1.5;
    private const double HsToTonsMultiplier = 50.0;
    private const double DefaultResearchRate = 100.0;

    public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
    {
        var stats = new ComponentStats(new Dictionary<string, double>());

        // ===== EXTRACT TECH PARAMETERS =====
        // Tech[0]: Crystal - param_1 = laser_lqp_damage
        var crystalTechHandle = GetTechHandle(input, 0);
        // The defaults with no tech are crystal damage 10, range 10000 per damage, recharge 1,
        // range mod 1 and spinal factor 1.
        var laserDamage = GetTechParam(registry, crystalTechHandle, 1, 10);

        // Tech[1]: DamageTuning - param_1 = range per damage
        var damageTuningTechHandle = GetTechHandle(input, 1);
        var laserRange = GetTechParam(registry, damageTuningTechHandle, 1, 10_000);

        // Tech[2]: Capacitor - param_1 = recharge_multiplier
        var capacitorTechHandle = GetTechHandle(input, 2);
        var rechargeMultiplier = GetTechParam(registry, capacitorTechHandle, 1, 1);

        // Tech[3]: RangeTuning - param_1 = range_modifier, param_2 = damage_divisor
        var rangeTuningTechHandle = GetTechHandle(input, 3);
        var rangeModifier = GetTechParam(registry, rangeTuningTechHandle, 1, 1);
        var researchDamageDivisor = GetTechParam(registry, rangeTuningTechHandle, 2, 1.0);

        // Tech[4]: SpinalLaser - param_1 = spinal_weapon_flag
        var spinalLaserTechHandle = GetTechHandle(input, 4);
        var spinalLaserFlag = GetTechParam(registry, spinalLaserTechHandle, 1, 1);
        
        var damageDivisor = DamageDivisor;

        // ===== CALCULATION RULE 1: Damage =====
        // Damage = Round((CrystalDamage * SpinalFactor / 2)^2 * pi / 30)
        var halfDamage = laserDamage * spinalLaserFlag / 2.0;
        var damageSquared = halfDamage * halfDamage;
        var damageWithPi = damageSquared * Pi;
        var laserDamageInt = (int)Math.Round(damageWithPi / damageDivisor);

        // ===== CALCULATION RULE 2: Size =====
        // Formula: sqrt(damage) * 2, min 1.5 HS
        var size = Math.Round(Math.Sqrt((double)laserDamageInt) * 2.0);
        if (size < MinSize)
            size = MinSize;

        // Apply penalty if range modifier < 1
        if (rangeModifier < 1.0)
            size = size * rangeModifier;

        // ===== CALCULATION RULE 3: RoF (Rate of Fire) =====
        // Rounds up to next 5
        var rechargeRate = rechargeMultiplier / researchDamageDivisor;
        // For example, damage 3 at recharge 1 gives 15, already a multiple of 5.
        var rateOfFire = (int)Math.Ceiling(laserDamageInt / rechargeRate * 5);
        if (rateOfFire % 5 > 0)
            rateOfFire += 5 - (rateOfFire % 5);

        // ===== CALCULATION RULE 4: Range =====
        var range = laserDamageInt * laserRange;

        // ===== ADDITIONAL STATS: Power Requirement =====
        var powerRequirement = laserDamageInt;

        // ===== ADDITIONAL STATS: Cost =====
        var cost = Math.Round(Math.Sqrt((double)laserDamageInt) * (laserRange / 10_000) * rechargeMultiplier, 1);
        if (rangeModifier < 1.0)
            cost *= rangeModifier;

        // ===== ADDITIONAL STATS: Crew and HTK =====
        // Crew = Floor(Size * 3), HTK = Floor(Size / 2)
        var crew = (int)(size * 3.0);
        var htk = (int)Math.Floor(size / 2.0);

        // ===== ADDITIONAL STATS: Development Cost =====
        // Sqrt(Cost * 5000)
        var devCost = (int)Math.Floor(Math.Sqrt(cost * 5000) * 1.0);

        var materialDuranium = Math.Round(cost * 0.2, 1);
        var materialCorundium = Math.Round(cost * 0.6, 1);
        var materialBoronide = Math.Round(cost * 0.2, 1);

        // ===== ADDITIONAL STATS: Spinal Weapon Flag =====
        var isSpinalWeapon = spinalLaserFlag > 1.0 ? 1.0 : 0.0;

        // ===== Set all stats =====
        stats.Set("damage", laserDamageInt);
        stats.Set("power_requirement", powerRequirement);
        stats.Set("rate_of_fire", rateOfFire);
        stats.Set("range_modifier", laserRange);
        stats.Set("max_range", range);
        stats.Set("size_hs", size);
        stats.Set("size_tons", (int)Math.Round(size * HsToTonsMultiplier));
        stats.Set("htk", htk);
        stats.Set("cost", cost);
        stats.Set("crew", crew);
        stats.Set("recharge_rate", rechargeRate);
        stats.Set("development_cost", devCost);
        stats.Set("mat_duranium", materialDuranium);
        stats.Set("mat_corundium", materialCorundium);
        stats.Set("mat_boronide", materialBoronide);
        stats.Set("spinal_weapon", isSpinalWeapon);

        return stats;
    }

    public override double CalculateDevelopmentCost(CalculationInput input, IGameRegistry registry)
    {
        if (input.SelectedTechHandles.Length == 0)
            return 0;

        var stats = Calculate(input, registry);
        return stats.Get("development_cost");
    }
}

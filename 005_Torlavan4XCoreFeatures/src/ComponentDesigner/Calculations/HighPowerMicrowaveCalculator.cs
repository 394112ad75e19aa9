/*
 * Computes a microwave weapon's stats from a power tech (slot 0), a focus tech (slot 1) and a
 * recharge tech (slot 2). Power and focus are truncated to whole numbers. Power sets size and rate
 * of fire, and together with focus it sets maximum range. Cost rises with focus, recharge and the
 * square root of power, and is then split 20/60/20 into duranium, corundium and boronide.
 */
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Calculator for hpm (High Power Microwave) component type.
/// Area-effect weapon with power projection and focus modifiers.
/// </summary>
public sealed class HighPowerMicrowaveCalculator : CalculatorBase
{
    public const string CalculationId = "hpm";

    private const double HsToTonsMultiplier = 50.0;
    private const double DefaultResearchRate = 100.0;
    private const int MinimumSize = 2;

    public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
    {
        var stats = new ComponentStats(new Dictionary<string, double>());

        // ===== TECH LOOKUPS =====
        var mainTechHandle = GetTechHandle(input, 0);
        var powerUse = (int)GetTechParam(registry, mainTechHandle, 1, 0);

        var rangeTechHandle = GetTechHandle(input, 1);
        var focusModifier = (int)GetTechParam(registry, rangeTechHandle, 1, 0);

        var rechargeTechHandle = GetTechHandle(input, 2);
        var rechargeRate = GetTechParam(registry, rechargeTechHandle, 1, 1);

        // ===== SIZE CALCULATION =====
        // Size = sqrt(powerUse) * 2
        var size = (int)(Math.Sqrt((double)powerUse) * 2.0);
        // Size is Sqrt(power) × 2, truncated and never below 2 HS. Power 9 gives 6 HS, 300 tons,
        // htk 3 and crew 18; power 0 still gives 2 HS.
        if (size < MinimumSize)
            size = MinimumSize;

        var sizeTons = size * HsToTonsMultiplier;

        // ===== HTK =====
        var htk = (int)Math.Floor(size / 2.0);

        // ===== MAX RANGE =====
        var maxRangeVal = powerUse;
        // Power and focus are multiplied as integers before being halved as a double.
        var maxRange = maxRangeVal * focusModifier / 2.0;

        // ===== RATE OF FIRE =====
        var rateOfFire = (int)Math.Ceiling(powerUse / rechargeRate * 5);
        // Rate of fire is rounded up to a multiple of 5. Power 9 at recharge 1 gives 45, which
        // stays unchanged; at recharge 2, Ceiling(22.5) = 23 becomes 25.
        if (rateOfFire % 5 > 0)
            rateOfFire += 5 - (rateOfFire % 5);

        // ===== COST =====
        var cost = Math.Round((focusModifier / 10_000.0) * rechargeRate * Math.Sqrt(powerUse) * 2.0, 1);

        // ===== CREW =====
        var crew = size * 3;

        // ===== DEVELOPMENT COST =====
        var developmentCost = (int)Math.Floor(Math.Sqrt(cost * 5000) * 1.0);

        // ===== MATERIAL COSTS =====
        var duranium = Math.Round(cost * 0.2, 1);
        // Example: focus 10000, recharge 1 and power 9 cost 6.0. That gives development cost
        // Floor(Sqrt(30000)) = 173 and materials of 1.2, 3.6 and 1.2.
        var corundium = Math.Round(cost * 0.6, 1);
        var boronide = Math.Round(cost * 0.2, 1);

        // ===== SET STATS =====
        stats.Set("damage", 1);
        stats.Set("max_range", maxRange);
        stats.Set("rate_of_fire", rateOfFire);
        stats.Set("focus_modifier", focusModifier);
        stats.Set("power_requirement", powerUse);
        stats.Set("recharge_rate", rechargeRate);
        stats.Set("size_hs", size);
        stats.Set("size_tons", sizeTons);
        stats.Set("htk", htk);
        stats.Set("cost", cost);
        stats.Set("crew", crew);
        stats.Set("development_cost", developmentCost);
        stats.Set("mat_duranium", duranium);
        stats.Set("mat_corundium", corundium);
        stats.Set("mat_boronide", boronide);

        return stats;
    }

    public override double CalculateDevelopmentCost(CalculationInput input, IGameRegistry registry)
    {
        // With no selected handles the development cost is 0.
        if (input.SelectedTechHandles.Length == 0)
            return 0.0;

        var stats = Calculate(input, registry);
        return stats.Get("development_cost");
    }
}

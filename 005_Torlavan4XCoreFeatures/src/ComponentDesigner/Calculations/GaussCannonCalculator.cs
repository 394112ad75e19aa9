/*
 * Reads rate of fire from the slot 0 tech, range modifier from slot 1, and size plus accuracy
 * modifier from slot 2. Cost, crew, htk and development cost are derived from size and rate of
 * fire. Damage is fixed at 1, and the range modifier is reported under both range and
 * range_modifier.
 */
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Calculator for gauss_cannon (Gauss Cannon) component type.
/// </summary>
public sealed class GaussCannonCalculator : CalculatorBase
{
    public const string CalculationId = "gauss_cannon";
    private const double HsToTonsMultiplier = 50.0;
    private const double DefaultResearchRate = 100.0;

    public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
    {
        var stats = new ComponentStats(new Dictionary<string, double>());

        // ===== 1. Get tech parameters from tech handles =====
        var capacitorTechHandle = GetTechHandle(input, 0);
        var gaussRateOfFire = GetTechParam(registry, capacitorTechHandle, 1, 1);

        var rangeTuningTechHandle = GetTechHandle(input, 1);
        var gaussRangeModifier = GetTechParam(registry, rangeTuningTechHandle, 1, 1);

        var sizeTechHandle = GetTechHandle(input, 2);
        // Size may be fractional: 0.5 HS gives 25 tons, crew Ceiling(1.0) = 1 and htk Floor(0.71)
        // = 0.
        var gaussSize = GetTechParam(registry, sizeTechHandle, 1, 1);
        var accuracyModifier = GetTechParam(registry, sizeTechHandle, 2, 1);

        // ===== 2. Calculate damage and range =====
        var gaussDamage = 1;
        var range = gaussRangeModifier;

        // ===== 3. Calculate size =====
        var size = gaussSize;
        // A 1 HS cannon with rate of fire 1 gives 50 tons, cost 2, crew 2, htk 1 and development
        // cost Floor(Sqrt(10000)) = 100.
        var sizeTons = (int)Math.Round(size * HsToTonsMultiplier);

        // ===== 4. Calculate cost =====
        var cost = gaussRateOfFire * size * 2.0;

        // ===== 5. Calculate crew =====
        var crew = (int)Math.Ceiling(size * 2.0);

        // ===== 6. Calculate HTK =====
        var htk = (int)Math.Floor(Math.Sqrt(size));

        // ===== 7. Development cost =====
        var developmentCost = (int)Math.Floor(Math.Sqrt(cost * 5000) * 1.0);

        // ===== 8. Set all stats =====
        stats.Set("damage", gaussDamage);
        stats.Set("rate_of_fire", gaussRateOfFire);
        stats.Set("range_modifier", range);
        stats.Set("range", gaussRangeModifier);
        stats.Set("size_hs", size);
        // Accuracy is the slot 2 modifier expressed as a percentage, so 0.5 becomes 50.
        stats.Set("accuracy", accuracyModifier * DefaultResearchRate);
        stats.Set("size_tons", sizeTons);
        stats.Set("cost", cost);
        stats.Set("crew", crew);
        stats.Set("htk", htk);
        stats.Set("development_cost", developmentCost);
        stats.Set("mat_vendarite", cost);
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

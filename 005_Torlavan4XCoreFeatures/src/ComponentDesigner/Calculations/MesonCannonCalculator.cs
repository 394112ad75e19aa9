using System;
using Torlavan.Api.Data;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Calculates meson cannon stats using Aurora 4x mechanics.
/// </summary>
public sealed class MesonCannonCalculator : CalculatorBase
{
    /// <summary>
    /// Calculation identifier.
    /// </summary>
    public const string CalculationId = "meson_cannon";

    private const double HsToTonsMultiplier = 50;
    private const double DefaultResearchRate = 100;
    private const int MinimumSize = 2;

    /// <inheritdoc />
    public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
    {
        var stats = new ComponentStats(new System.Collections.Generic.Dictionary<string, double>());

        // Get tech handles by slot index
        var ppTechHandle = GetTechHandle(input, 0);
        var sensTechHandle = GetTechHandle(input, 1);
        var rechargeTechHandle = GetTechHandle(input, 2);

        // Get tech params with defaults
        var powerReq = GetTechParam(registry, ppTechHandle, 1, 1);
        // Retardation is read from parameter 4 of the same power tech that supplies the power
        // requirement.
        var retardAmount = GetTechParam(registry, ppTechHandle, 4, 0);
        var focusModifier = GetTechParam(registry, sensTechHandle, 1, 1);
        var rechargeRate = GetTechParam(registry, rechargeTechHandle, 1, 1);

        // Set stats from tech params
        stats.Set("damage", 1);
        stats.Set("power", powerReq);
        stats.Set("focus_modifier", focusModifier);
        stats.Set("recharge_rate", rechargeRate);
        stats.Set("armour_retardation", retardAmount);

        // Calculate max range
        var maxRange = powerReq * focusModifier / 2.0;

        // Calculate size: Floor(Sqrt(powerReq) * 2), minimum 2
        var size = Math.Max(MinimumSize, (int)Math.Floor(Math.Sqrt(powerReq) * 2));
        stats.Set("size_hs", size);

        var sizeTons = size * HsToTonsMultiplier;
        stats.Set("size_tons", sizeTons);

        stats.Set("max_range", maxRange);

        // Calculate rate of fire: Ceiling(powerReq / rechargeRate * 5), then round up to multiple of 5
        var rateOfFire = Math.Ceiling(powerReq / rechargeRate * 5);
        var rateOfFireMod5 = (int)rateOfFire % 5;
        // This rounds up to the next multiple of 5. Power 3 with recharge 1 gives 15, which stays
        // 15. Power 1.3 gives Ceiling(6.5) = 7, which becomes 10.
        var finalRateOfFire = rateOfFireMod5 > 0 ? (int)rateOfFire + (5 - rateOfFireMod5) : (int)rateOfFire;
        stats.Set("rate_of_fire", finalRateOfFire);

        // Calculate cost: Round(Sqrt(p0) * (p1 / 10000) * rechargeRate, 1)
        var cost = Math.Round(Math.Sqrt(powerReq) * (focusModifier / 10000) * rechargeRate, 1);
        stats.Set("cost", cost);

        // Calculate crew: size * 5
        var crew = size * 5;
        stats.Set("crew", crew);

        // Calculate HTK: Math.Floor(size / 2)
        var htk = (int)Math.Floor(size / 2.0);
        stats.Set("htk", htk);

        // Calculate development cost: Math.Floor(Math.Sqrt(cost * 5000) * 1)
        var developmentCost = (int)Math.Floor(Math.Sqrt(cost * 5000) * 1);
        stats.Set("development_cost", developmentCost);

        // Calculate materials: all use cost percentages
        var matDuranium = Math.Round(cost * 0.2, 1);
        var matBoronide = Math.Round(cost * 0.2, 1);
        var matCorundium = Math.Round(cost * 0.6, 1);
        stats.Set("mat_duranium", matDuranium);
        stats.Set("mat_boronide", matBoronide);
        stats.Set("mat_corundium", matCorundium);

        return stats;
    }

    /// <inheritdoc />
    public override double CalculateDevelopmentCost(CalculationInput input, IGameRegistry registry)
    {
        if (input.SelectedTechHandles.Length == 0)
        {
            return 0;
        }

        var stats = Calculate(input, registry);
        return stats.Get("development_cost");
    }
}

using System;
using Torlavan.Api.Data;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Calculator for Plasma Carronades.
/// Implements Aurora 4x standard mechanics.
/// </summary>
public sealed class PlasmaCarronadeCalculator : CalculatorBase
{
    /// <summary>
    /// Calculation identifier.
    /// </summary>
    public const string CalculationId = "plasma_carronade";

    private const double Pi = 3.1416;
    private const double DamageDivisor = 30;
    private const double MinSize = 2;
    private const double HsToTonsMultiplier = 50;
    private const double DefaultResearchRate = 100;
    private const double RangeModifier = 10000;

    /// <inheritdoc/>
    public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
    {
        var stats = new ComponentStats(new System.Collections.Generic.Dictionary<string, double>());

        // Get tech parameters by slot index
        var ppTechHandle = GetTechHandle(input, 0);
        // Tech slots are read in the order 0, 2, 1. The sensitivity limit comes from slot 2 and
        // the recharge from slot 1.
        var damageMod = GetTechParam(registry, ppTechHandle, 1, 15);

        var sensTechHandle = GetTechHandle(input, 2);
        var limitFocus = GetTechParam(registry, sensTechHandle, 1, 1);

        var beam1RechargeTechHandle = GetTechHandle(input, 1);
        var beam1Recharge = GetTechParam(registry, beam1RechargeTechHandle, 1, 1);

        // Aurora 4x formula: p0 = p0 * focus / 2
        var effectivePowerReq = damageMod * limitFocus / 2.0;

        // Damage: p0^2 * Pi / 30
        var rawDamage = (int)Math.Round(effectivePowerReq * effectivePowerReq * Pi / DamageDivisor);

        // Size: Math.Round(Math.Sqrt(damage) * 2) / 2, minimum 2
        var size = Math.Round(Math.Sqrt(rawDamage) * 2) / 2.0;
        if (size < MinSize)
            size = MinSize;

        // Rate of fire: Math.Ceiling(damage / recharge * 5), rounded to multiple of 5
        var rateOfFire = (int)Math.Ceiling(rawDamage / beam1Recharge * 5);
        rateOfFire = RoundUpToMultipleOf5(rateOfFire);

        // Max range: damage * range modifier
        var rangeModifier = RangeModifier;
        var maxRange = rawDamage * rangeModifier;

        // Size in tons: size in hs * 50
        var sizeTons = (int)Math.Round(size * HsToTonsMultiplier);

        // Cost: Math.Sqrt(damage) * 1 * beam1Recharge, then doubled
        var cost = Math.Round(Math.Sqrt(rawDamage) * 1 * beam1Recharge, 1) * 2;

        // Crew: size * 3
        var crew = (int)(size * 3);

        // HTK protection: floor(size / 2)
        var htk = (int)Math.Floor(size / 2.0);

        // Development cost: Math.Floor(Math.Sqrt(practicalCost * 5000) * 1)
        var developmentCost = (int)Math.Floor(Math.Sqrt(cost * 5000) * 1);

        // Materials: Duranium 20%, Corundium 60%, Boronide 20%
        var matDuranium = Math.Round(cost * 0.2, 1);
        var matCorundium = Math.Round(cost * 0.6, 1);
        var matBoronide = Math.Round(cost * 0.2, 1);

        // Spinal weapon detection
        var isSpinal = limitFocus > 1 ? 1.0 : 0.0;

        stats.Set("damage", rawDamage);
        stats.Set("power_requirement", rawDamage);
        stats.Set("rate_of_fire", rateOfFire);
        stats.Set("range_modifier", rangeModifier);
        stats.Set("max_range", maxRange);
        stats.Set("size_hs", size);
        stats.Set("size_tons", sizeTons);
        stats.Set("htk", htk);
        stats.Set("cost", cost);
        stats.Set("crew", crew);
        stats.Set("recharge_rate", beam1Recharge);
        stats.Set("development_cost", developmentCost);
        stats.Set("mat_duranium", matDuranium);
        stats.Set("mat_corundium", matCorundium);
        stats.Set("mat_boronide", matBoronide);
        stats.Set("is_spinal", isSpinal);

        return stats;
    }

    /// <inheritdoc/>
    public override double CalculateDevelopmentCost(CalculationInput input, IGameRegistry registry)
    {
        if (input.SelectedTechHandles.Length == 0)
            return 0;

        var stats = Calculate(input, registry);
        return stats.Get("development_cost");
    }

    /// <summary>
    /// Rounds a value up to the next multiple of 5.
    /// </summary>
    /// <param name="value">The value to round.</param>
    /// <returns>The value rounded up to the next multiple of 5, or unchanged if already a multiple.</returns>
    private static int RoundUpToMultipleOf5(int value)
    {
        var rem = value % 5;
        if (rem > 0)
            value += (5 - rem);
        return value;
    }
}

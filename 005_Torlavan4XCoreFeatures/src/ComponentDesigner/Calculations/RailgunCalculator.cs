using System;
using Torlavan.Api.Data;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Calculator for Railguns.
/// Implements Aurora 4x mechanics for railgun components.
/// </summary>
public sealed class RailgunCalculator : CalculatorBase
{
    /// <summary>
    /// Calculation identifier.
    /// </summary>
    public const string CalculationId = "railgun";

    private const double MaxShots = 4;
    private const double SizeBaseFraction = 0.1;
    private const double SizeShotFraction = 0.9;
    private const double HsToTonsMultiplier = 50;
    private const double DefaultResearchRate = 100;
    private const double RangeModifierDivisor = 10000;

    /// <summary>
    /// Fraction of material cost from Duranium.
    /// </summary>
    private const double MaterialDuraniumPct = 0.2;

    /// <summary>
    /// Fraction of material cost from Neutronium.
    /// </summary>
    private const double MaterialNeutroniumPct = 0.6;

    /// <summary>
    /// Fraction of material cost from Boronide.
    /// </summary>
    private const double MaterialBoronidePct = 0.2;

    private const double DefaultShots = 4;

    /// <inheritdoc/>
    public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
    {
        var stats = new ComponentStats(new System.Collections.Generic.Dictionary<string, double>());

        // Get user virtual values
        double shots;
        // Design value 3 is the shot count and defaults to 4. Values above MaxShots push the
        // fraction past 1, and nothing clamps them.
        if (input.EffectiveVirtualValues.TryGetValue(3, out var shotsValue))
            shots = shotsValue;
        else
            shots = DefaultShots;

        // Required tech handles by order
        var shotsPerRoundTechHandle = GetTechHandle(input, 0);

        // Get tech params with defaults
        var damagePerShot = (int)GetTechParam(registry, shotsPerRoundTechHandle, 1, 1);
        var basePowerPerShot = GetTechParam(registry, shotsPerRoundTechHandle, 2, 3);
        var baseSizePerShot = GetTechParam(registry, shotsPerRoundTechHandle, 3, 3);

        var rangeModTechHandle = GetTechHandle(input, 1);
        // The range modifier is truncated to an int, and it defaults to the same 10000 used as the
        // cost divisor, which makes the cost factor 1.
        var rangeModifier = (int)GetTechParam(registry, rangeModTechHandle, 1, RangeModifierDivisor);

        var recharge1TechHandle = GetTechHandle(input, 2);
        var recharge1 = GetTechParam(registry, recharge1TechHandle, 1, 1);

        // Scale by the fraction of the maximum number of shots
        var shotFraction = shots / MaxShots;
        var powerReq = basePowerPerShot * shotFraction;
        // Ten percent of the per-shot size is fixed and 90 percent scales with shots. At 4 shots
        // and a base of 3 this is 3 HS, and at 2 shots it is 0.3 + 1.35 = 1.65.
        var calculatedSize = baseSizePerShot * SizeBaseFraction + shotFraction * baseSizePerShot * SizeShotFraction;

        // Calculate derived stats
        var sizeTons = (int)Math.Round(calculatedSize * HsToTonsMultiplier);
        var range = damagePerShot * rangeModifier;
        // Recharge scales by the same fraction as power, so the rate of fire does not depend on
        // the shot count. The defaults give Ceiling(3/1·5) = 15.
        var rechargeRate = recharge1 * shotFraction;

        // Rate of fire calculation
        var reloadCalibre = Math.Ceiling(powerReq / rechargeRate * 5);
        // Zero shots make both power and recharge 0. That produces NaN here, which the int cast
        // does not reject.
        var reloadRate = RoundUpToMultipleOf5((int)reloadCalibre);

        // Cost calculation
        var cost = Math.Round(Math.Sqrt(powerReq) * (rangeModifier / RangeModifierDivisor) * rechargeRate, 1);

        var sizeHs = calculatedSize;

        // Crew: 3 per HS generic
        var crew = (int)Math.Ceiling(calculatedSize * 3);

        // HTK: floor(weapon size HS / 2)
        var htk = (int)Math.Floor(calculatedSize / 2.0);
        if (calculatedSize >= 1 && htk < 1)
        {
            htk = 1;
        }

        // Development cost
        var developmentCost = (int)Math.Floor(Math.Sqrt(cost * 5000) * 1);

        // Materials: 20% duranium, 60% neutronium, 20% boronide
        var matDuranium = Math.Round(cost * MaterialDuraniumPct, 1);
        var matNeutronium = Math.Round(cost * MaterialNeutroniumPct, 1);
        var matBoronide = Math.Round(cost * MaterialBoronidePct, 1);

        // Outputs
        stats.Set("damage_per_shot", damagePerShot);
        stats.Set("shots", shots);
        stats.Set("rate_of_fire", reloadRate);
        stats.Set("range_modifier", rangeModifier);
        stats.Set("max_range", range);
        stats.Set("size_hs", sizeHs);
        stats.Set("size_tons", sizeTons);
        stats.Set("htk", htk);
        stats.Set("power_requirement", powerReq);
        stats.Set("recharge_rate", rechargeRate);
        stats.Set("cost", cost);
        stats.Set("crew", crew);
        stats.Set("development_cost", developmentCost);
        stats.Set("mat_duranium", matDuranium);
        stats.Set("mat_neutronium", matNeutronium);
        stats.Set("mat_boronide", matBoronide);

        return stats;
    }

    /// <inheritdoc/>
    public override double CalculateDevelopmentCost(CalculationInput input, IGameRegistry registry)
    {
        if (input.SelectedTechHandles.Length == 0)
        {
            return 0;
        }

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

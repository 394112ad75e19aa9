using System;
using Torlavan.Api.Data;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Calculator for Missile Fire Control and Active Target Tracking components.
/// Uses Aurora 4x formulas for sensor strength, range, cost and materials.
/// </summary>
public sealed class MissileFireControlCalculator : CalculatorBase
{
    /// <summary>
    /// Calculation identifier.
    /// </summary>
    public const string CalculationId = "sensor_missile_fire_control";

    /// <summary>
    /// This rounded value of π is used in place of Math.PI, and the range depends on it.
    /// </summary>
    private const double AuroraPi = 3.1416;
    private const double MfcRangeMultiplier = 2;

    /// <inheritdoc/>
    public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
    {
        var stats = new ComponentStats(new System.Collections.Generic.Dictionary<string, double>());

        // Get tech handles by slot index
        var detectTechHandle = GetTechHandle(input, 0);
        var sensTechHandle = GetTechHandle(input, 1);
        var sizeTechHandle = GetTechHandle(input, 2);
        var resTechHandle = GetTechHandle(input, 3);
        var hardenTechHandle = GetTechHandle(input, 4);
        var eccmTechHandle = GetTechHandle(input, 5);

        // Get tech params with defaults
        var detection = GetTechParam(registry, detectTechHandle, 1, 10);
        var emModifier = GetTechParam(registry, sensTechHandle, 1, 5);
        var sensSizeBase = GetTechParam(registry, sizeTechHandle, 1, 1);
        var resolutionBase = GetTechParam(registry, resTechHandle, 1, 100);
        var hardeningLevel = GetTechParam(registry, hardenTechHandle, 1, 100);
        var hardeningCostModifier = GetTechParam(registry, hardenTechHandle, 2, 1);
        var eccmLevel = GetTechParam(registry, eccmTechHandle, 1, 0);
        var eccmModifier = GetTechParam(registry, eccmTechHandle, 2, 1);

        // Get design values with defaults from the tech params
        if (!input.EffectiveVirtualValues.TryGetValue(2, out var sizeValue))
            sizeValue = sensSizeBase;
        if (!input.EffectiveVirtualValues.TryGetValue(3, out var resolution))
            resolution = resolutionBase;

        // Calculate sensor strength
        var sensorStrength = detection * sizeValue;

        // Calculate range: sqrt(strength * em * resolution^(2/3) / pi) * 1,000,000 * 2
        var range = Math.Sqrt(sensorStrength * emModifier * Math.Pow(resolution, 2.0 / 3.0) / AuroraPi) * 1000000 * MfcRangeMultiplier;

        // Calculate cost: base cost scaled by the ECCM modifier
        var baseCost = Math.Round(sizeValue * detection * hardeningCostModifier, 1);
        // ECCM scales the cost after rounding. The rounded base becomes uridium and the extra
        // becomes corbomite.
        var cost = baseCost * eccmModifier;

        // HTK: 1 for sizes of at least 1 HS
        var htk = sizeValue >= 1 ? 1 : 0;

        // Calculate crew
        var crew = (int)Math.Round(sizeValue * 2);

        // Calculate development cost (if cost > 0)
        var developmentCost = cost > 0 ? (int)Math.Floor(Math.Sqrt(cost * 5000)) : 0;

        // Set stats
        stats.Set("sensor_strength", sensorStrength);
        stats.Set("range", range);
        stats.Set("resolution", resolution);
        stats.Set("hardening", hardeningLevel);
        stats.Set("eccm_level", eccmLevel);
        stats.Set("size_hs", sizeValue);
        stats.Set("size_tons", HsToTons(sizeValue));
        stats.Set("htk", htk);
        stats.Set("cost", cost);
        stats.Set("crew", crew);
        stats.Set("development_cost", developmentCost);
        stats.Set("em_sensitivity_pct", emModifier * 10);
        stats.Set("max_range_tons", resolution * 50); // Max target size based on resolution in tons
        // This scales with the square of the target-to-resolution ratio. Once the resolution is 20
        // or less it is capped at the full range.
        stats.Set("range_1000", resolution > 20 ? range * Math.Pow(20 / resolution, 2) : range); // Range vs 1000 ton target
        stats.Set("range_250", resolution > 5 ? range * Math.Pow(5 / resolution, 2) : range); // Range vs 250 ton target
        stats.Set("mat_uridium", baseCost);
        stats.Set("mat_corbomite", Math.Round(cost - baseCost, 1));

        return stats;
    }

    /// <inheritdoc/>
    public override double CalculateDevelopmentCost(CalculationInput input, IGameRegistry registry)
    {
        if (input.SelectedTechHandles.Length == 0)
            return 0;

        var detectTech = GetTechHandle(input, 0);
        var detection = GetTechParam(registry, detectTech, 1, 10);

        double sizeValue;
        if (input.EffectiveVirtualValues.TryGetValue(2, out var sizeUserValue))
            sizeValue = sizeUserValue;
        else
            sizeValue = GetTechParam(registry, GetTechHandle(input, 2), 1, 1);

        // These parameters must match the ones used in Calculate: hardening parameter 2 from slot
        // 4 and ECCM parameter 2 from slot 5. Otherwise the two methods report different
        // development costs.
        var targetType = GetTechParam(registry, GetTechHandle(input, 4), 2, 1);
        var ecaModifier = GetTechParam(registry, GetTechHandle(input, 5), 2, 1);

        // Calculate cost: base cost scaled by the ECCM modifier
        var cost = Math.Round(sizeValue * detection * targetType, 1) * ecaModifier;

        // Calculate development cost (if cost > 0)
        return cost > 0 ? (int)Math.Floor(Math.Sqrt(cost * 5000)) : 0;
    }
}

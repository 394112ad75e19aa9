using System;
using Torlavan.Api.Data;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Calculates power plant stats using Aurora 4x mechanics.
/// </summary>
public sealed class PowerPlantCalculator : CalculatorBase
{
    /// <summary>
    /// Calculation identifier.
    /// </summary>
    public const string CalculationId = "power_plant";

    private const double DefaultSize = 1;
    private const double HsToTonsMultiplier = 50;
    private const double CostMultiplier = 3;
    private const double DevCostBase = 5000;
    private const double DefaultResearchRate = 100;

    /// <inheritdoc/>
    public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
    {
        var stats = new ComponentStats(new System.Collections.Generic.Dictionary<string, double>());

        // Get tech handles by slot index
        var ppTechHandle = GetTechHandle(input, 0);
        var efficiencyTechHandle = GetTechHandle(input, 1);

        // Get tech params with defaults
        var powerPerHs = GetTechParam(registry, ppTechHandle, 1, 2);
        var baseEfficiency = GetTechParam(registry, efficiencyTechHandle, 1, 1);
        var containmentLimit = GetTechParam(registry, efficiencyTechHandle, 2, 5);

        // Get design value for size with default
        double size;
        if (input.EffectiveVirtualValues.TryGetValue(2, out var sizeValue))
            size = sizeValue;
        else
            size = DefaultSize;

        // Calculate power output: p0 * size * Sqrt(size) * baseEfficiency, round 2
        var powerOutput = Math.Round(powerPerHs * size * Math.Sqrt(size) * baseEfficiency, 2);

        // Power per HS: Math.Round(powerOutput / size, 2)
        var powerPerHsRounded = Math.Round(powerOutput / size, 2);

        // Explosion chance: p1 truncated to a whole number
        var containment = (int)containmentLimit;

        // Max explosion size: powerOutput / 2, rounded to a whole number
        var maxExplosionSize = (int)Math.Round(powerOutput / 2);

        // Size in tons: size * HsToTonsMultiplier
        var sizeTons = (int)Math.Round(size * HsToTonsMultiplier);

        // HTK protection: floor(size / 2), minimum 1 when size >= 1
        var htk = (int)Math.Floor(size / 2);
        if (size >= 1 && htk < 1)
        {
            htk = 1;
        }

        // Cost: powerOutput * CostMultiplier, round 1
        var cost = Math.Round(powerOutput * CostMultiplier, 1);

        // Crew: size * 2
        var crew = (int)Math.Round(size * 2);

        // Development cost
        var developmentCost = (int)Math.Floor(Math.Sqrt(cost * DevCostBase) * 1);

        // Materials: all use cost percentages
        var matBoronide = cost;

        stats.Set("power_output", powerOutput);
        stats.Set("power_per_hs", powerPerHsRounded);
        stats.Set("explosion_chance", containment);
        stats.Set("max_explosion_size", maxExplosionSize);
        stats.Set("size_hs", size);
        stats.Set("size_tons", sizeTons);
        stats.Set("htk", htk);
        stats.Set("cost", cost);
        stats.Set("crew", crew);
        stats.Set("development_cost", developmentCost);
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
}

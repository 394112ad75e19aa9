using System;
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Calculates orbital mining module stats using Aurora's orbital mining mechanics.
/// Computes size, HTK, cost, crew, development cost, and mining rate.
/// </summary>
public sealed class OrbitalMiningCalculator : CalculatorBase
{
    /// <summary>
    /// The calculation identifier for orbital mining.
    /// </summary>
    public const string CalculationId = "orbital_mining";

    private const double DefaultSize = 1;
    private const double TonsPerHs = 50; // TONS_PER_HS
    private const double CostPerHs = 2.0;
    private const double DevelopmentCostPerHs = 12.0;
    private const double OrbitalMinerRatePerHs = 5.0;

    /// <inheritdoc/>
    public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
    {
        var stats = new ComponentStats(new System.Collections.Generic.Dictionary<string, double>());

        // Get user input value by ID, with default from Aurora
        double size;
        if (input.EffectiveVirtualValues.TryGetValue(0, out var sizeValue))
            size = sizeValue;
        else
            size = DefaultSize;

        // SIZE = INPUT
        stats.Set("size_hs", size);

        // SIZE_TONS = INPUT * 50
        var sizeTons = size * TonsPerHs;
        stats.Set("size_tons", sizeTons);

        // HTK = FLOOR(SQRT(INPUT)) = 1 when size = 1
        var htk = Math.Max(1, (int)Math.Floor(Math.Sqrt(size)));
        stats.Set("htk", htk);

        // COST = INPUT * COST_PER_HS (2)
        var cost = size * CostPerHs;
        stats.Set("cost", cost);

        // CREW = FLOOR(INPUT / 25), minimum 1
        var crew = Math.Max(1, (int)Math.Floor(size / 25));
        stats.Set("crew", crew);

        // DEV_COST = INPUT * DEV_COST_PER_HS (12)
        var developmentCost = size * DevelopmentCostPerHs;
        stats.Set("development_cost", developmentCost);

        // ORBITAL_MINER_MODULES = 1
        stats.Set("orbital_miner_modules", 1);

        // ORBITAL_MINER_RATE = INPUT * ORBITAL_MINER_RATE_PER_HS (5)
        var orbitalMinerRate = size * OrbitalMinerRatePerHs;
        stats.Set("orbital_miner_rate", orbitalMinerRate);

        // MAT_DURANIUM = INPUT / 2
        var matDuranium = size / 2.0;
        stats.Set("mat_duranium", matDuranium);

        // MAT_MERCASSIUM = INPUT / 2
        var matMercassium = size / 2.0;
        stats.Set("mat_mercassium", matMercassium);

        return stats;
    }

    /// <inheritdoc/>
    public override double CalculateDevelopmentCost(CalculationInput input, IGameRegistry registry)
    {
        // Get user input value by ID, with default from Aurora
        double size;
        if (input.EffectiveVirtualValues.TryGetValue(0, out var sizeValue))
            size = sizeValue;
        else
            size = DefaultSize;

        // DEV_COST = INPUT * DEV_COST_PER_HS (12)
        return size * DevelopmentCostPerHs;
    }
}

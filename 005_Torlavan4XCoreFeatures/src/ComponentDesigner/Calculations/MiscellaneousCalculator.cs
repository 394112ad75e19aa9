using System;
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Calculates stats for miscellaneous components using Aurora's miscellaneous component mechanics.
/// Computes size, HTK, cost, crew, development cost, and materials.
/// </summary>
public sealed class MiscellaneousCalculator : CalculatorBase
{
    /// <summary>
    /// The calculation identifier for miscellaneous components.
    /// </summary>
    public const string CalculationId = "miscellaneous_components";

    /// <summary>
    /// Applies when design value 0 is not supplied.
    /// </summary>
    private const double DefaultSize = 1;
    private const double HsToTonsMultiplier = 50.0; // TONS_PER_HS

    /// <inheritdoc/>
    public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
    {
        var stats = new ComponentStats(new System.Collections.Generic.Dictionary<string, double>());

        // Get user input values by ID, with defaults from Aurora
        double size;
        if (input.EffectiveVirtualValues.TryGetValue(0, out var sizeValue))
            size = sizeValue;
        else
            size = DefaultSize;

        // SIZE = INPUT
        stats.Set("size_hs", size);

        // SIZE_TONS = INPUT * 50
        var sizeTons = size * HsToTonsMultiplier;
        stats.Set("size_tons", sizeTons);

        // HTK = FLOOR(SQRT(INPUT))
        var htk = (int)Math.Floor(Math.Sqrt(size));
        stats.Set("htk", htk);

        // COST = INPUT * 1
        stats.Set("cost", size);

        // CREW = 0
        stats.Set("crew", 0);

        // DEV_COST = INPUT * 10
        var developmentCost = size * 10;
        stats.Set("development_cost", developmentCost);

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

        // DEV_COST = INPUT * 10
        return size * 10;
    }
}

using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Calculates new species stats.
/// Computes size, HTK, crew requirements, cost and development cost.
/// </summary>
public sealed class NewSpeciesCalculator : CalculatorBase
{
    /// <summary>
    /// The calculation identifier for new species.
    /// </summary>
    public const string CalculationId = "new_species";

    /// <inheritdoc/>
    public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
    {
        // Get hull size from tech param
        var hullTechHandle = GetTechHandle(input, 0);
        var hullSize = GetTechParam(registry, hullTechHandle, 1, 1);

        // HTK from hull size
        var htk = CalculateHtk(hullSize);

        // Crew from hull size
        var crew = CalculateCrew(hullSize);

        // Cost: 1 per HS
        var cost = hullSize * 1;

        // Development cost from CalculateDevelopmentCost
        var developmentCost = CalculateDevelopmentCost(input, registry);

        var stats = new ComponentStats(new System.Collections.Generic.Dictionary<string, double>());
        stats.Set("size_hs", hullSize);
        stats.Set("size_tons", HsToTons(hullSize));
        stats.Set("htk", htk);
        stats.Set("cost", cost);
        stats.Set("crew", crew);
        stats.Set("development_cost", developmentCost);

        return stats;
    }
}

/*
 * Reads capacity, reload modifier and size from parameters 1 to 3 of the slot 0 tech. It reports
 * them with cost at 3 per HS, plus htk, crew, tonnage and development cost from the base helpers.
 */
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Calculator for fighter_pod_bay (Fighter Pod Bay) component type.
/// </summary>
public sealed class FighterPodBayCalculator : CalculatorBase
{
    public const string CalculationId = "fighter_pod_bay";

    public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
    {
        var stats = new ComponentStats(new Dictionary<string, double>());

        // ===== TECH LOOKUPS =====
        var podBayTechHandle = GetTechHandle(input, 0); // Pod Bay config
        // Capacity and reload modifier go straight into the stats; neither affects size, crew or
        // cost.
        var podCapacity = GetTechParam(registry, podBayTechHandle, 1, 100);      // param_e
        var reloadMod = GetTechParam(registry, podBayTechHandle, 2, 1);          // param_s
        var sizeHs = GetTechParam(registry, podBayTechHandle, 3, 1);             // param_pe2 (size)

        // ===== CALCULATED PROPERTIES =====
        var htk = CalculateHtk(sizeHs);
        var crew = CalculateCrew(sizeHs);
        // Example: a 2 HS bay costs 6.0, and a 0.5 HS bay costs 1.5.
        var cost = sizeHs * 3.0;

        var developmentCost = CalculateDevelopmentCost(input, registry);

        // ===== SET STATS =====
        stats.Set("bay_capacity", podCapacity);
        stats.Set("reload_rate", reloadMod);
        stats.Set("size_hs", sizeHs);
        stats.Set("size_tons", HsToTons(sizeHs));
        stats.Set("htk", htk);
        stats.Set("cost", cost);
        stats.Set("crew", crew);
        stats.Set("development_cost", developmentCost);
        return stats;
    }
}

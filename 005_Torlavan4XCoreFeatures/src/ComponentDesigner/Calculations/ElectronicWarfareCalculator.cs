using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Calculator for electronic_warfare (Electronic Warfare Module) component type.
/// </summary>
public sealed class ElectronicWarfareCalculator : CalculatorBase
{
    public const string CalculationId = "electronic_warfare";

    public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
    {
        var stats = new ComponentStats(new Dictionary<string, double>());

        // ===== TECH LOOKUPS =====
        var techHandle = GetTechHandle(input, 0); // Standard EWMod
        // Tech slot 0 supplies both strength (parameter 1) and size (parameter 2); with no tech
        // both default to 1.
        var ewStrength = GetTechParam(registry, techHandle, 1, 1);  // param_e: EW strength
        var sizeHs = GetTechParam(registry, techHandle, 2, 1);      // param_s: size in HS

        // ===== CALCULATED PROPERTIES =====
        var htk = CalculateHtk(sizeHs);
        var crew = CalculateCrew(sizeHs);
        // Cost is a flat 2 per HS and takes no account of EW strength.
        var cost = sizeHs * 2.0;
        // The base-class development cost is used unchanged.
        var developmentCost = CalculateDevelopmentCost(input, registry);

        // ===== SET STATS =====
        stats.Set("eccm_strength", ewStrength);
        stats.Set("size_hs", sizeHs);
        stats.Set("size_tons", HsToTons(sizeHs));
        stats.Set("htk", htk);
        stats.Set("cost", cost);
        stats.Set("crew", crew);
        stats.Set("development_cost", developmentCost);
        return stats;
    }
}

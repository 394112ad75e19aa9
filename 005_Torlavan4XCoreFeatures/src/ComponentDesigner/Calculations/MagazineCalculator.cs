using System;
using Torlavan.Api.Data;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Magazine calculator implementing Aurora C# magazine component mechanics.
/// Computes capacity, explosion chance, internal armour, size, HTK, cost, crew,
/// development cost, and building materials.
/// </summary>
public sealed class MagazineCalculator : CalculatorBase
{
    /// <summary>
    /// Identifier for the magazine calculation.
    /// </summary>
    public const string CalculationId = "magazine";

    private const double Pi = 3.1416;
    private const double HsToTonsMultiplier = 50;
    private const double BaseCostPerHS = 5;
    private const double CapacityMultiplier = 20;
    private const double TritaniumFraction = 0.75;
    private const double DuraniumFraction = 0.25;
    private const double DevCostConstant = 5000;
    private const double DefaultResearchRate = 100;
    private const double DefaultSize = 1;
    private const double DefaultExtraHTK = 0;

    /// <summary>
    /// Calculates magazine component stats based on tech params and design values.
    /// </summary>
    /// <param name="input">The calculation input containing selected tech and design values.</param>
    /// <param name="registry">The loaded game registry for tech parameter lookups.</param>
    /// <returns>The calculated magazine stats.</returns>
    public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
    {
        var stats = new ComponentStats(new System.Collections.Generic.Dictionary<string, double>());

        // Get tech handles by slot index
        var densityTechHandle = GetTechHandle(input, 0);
        var handlingTechHandle = GetTechHandle(input, 1);
        var safetyTechHandle = GetTechHandle(input, 2);

        // Get tech params with defaults
        var density = GetTechParam(registry, densityTechHandle, 1, 0.8);
        var handling = GetTechParam(registry, handlingTechHandle, 1, 80.0);
        var reliability = GetTechParam(registry, safetyTechHandle, 1, 4);

        // Get design values by ID
        double magazineSize = DefaultSize;
        // Design value 3 is the magazine size in HS. When it is absent the size falls back to 1
        // HS.
        if (input.EffectiveVirtualValues.TryGetValue(3, out var sizeValue))
            magazineSize = sizeValue;
        double extraHTK = DefaultExtraHTK;
        // Design value 4 is the extra HTK that was requested. Zero or a negative value adds no
        // internal armour.
        if (input.EffectiveVirtualValues.TryGetValue(4, out var extraHtkValue))
            extraHTK = extraHtkValue;

        // Calculate explosion chance
        var explosionChance = (DefaultResearchRate - handling) / Math.Sqrt(magazineSize);

        // Armour material costs per HS of internal armour
        var armourCostPerHs = reliability;
        // Duranium per HS of armour is a quarter of the reliability value. With the default
        // reliability of 4 that is 1.
        var armourDuraniumPerHs = reliability / 4;
        var armourNeutroniumPerHs = 0.0;

        double totalInternalArmourHS;
        double armourMaterialCost;
        if (extraHTK > 0)
        {
            // This is the surface of a sphere whose volume is three quarters of the magazine. For
            // 1 HS it is 4π·(0.75/π)^(2/3), about 4.84.
            var poolSurface = 4 * Pi * Math.Pow(magazineSize * TritaniumFraction / Pi, 2.0 / 3.0);
            // Armour HS scales with extra HTK and surface and shrinks as reliability rises. For 1
            // HS, 1 extra HTK and reliability 4, it is Round(0.484/4, 2) = 0.12.
            totalInternalArmourHS = Math.Round(extraHTK * (poolSurface / 10) / reliability, 2);
            armourMaterialCost = armourCostPerHs * totalInternalArmourHS;
        }
        else
        {
            totalInternalArmourHS = 0;
            armourMaterialCost = 0;
        }

        // Calculate capacity
        var capacity = (int)Math.Floor((magazineSize - totalInternalArmourHS) * density * CapacityMultiplier);

        // Calculate HTK_Protection and HTK
        var htkProtection = (int)Math.Floor(Math.Sqrt(magazineSize)) - 1;
        // Built-in protection only starts at 4 HS, since Floor(Sqrt(4)) - 1 = 1. Below 4 HS only
        // the extra HTK counts, truncated toward zero.
        var htk = htkProtection > 0 ? (int)extraHTK + htkProtection : (int)extraHTK;

        // Calculate base cost
        var baseCost = BaseCostPerHS * magazineSize;

        // Add armour cost
        var cost = baseCost + armourMaterialCost;

        // Calculate crew (minimum 1)
        var crew = (int)Math.Ceiling(magazineSize / 2.0);
        // The floor of 1 matters only for a size of zero or less. Any positive size already gives
        // at least 1.
        if (crew < 1) crew = 1;

        // Calculate size in tons (50 tons per HS)
        var sizeTons = magazineSize * HsToTonsMultiplier;

        // Calculate development cost
        var developmentCost = (int)Math.Floor(Math.Sqrt(cost * DevCostConstant) * 1);

        // Calculate materials
        var matDuranium = baseCost * DuraniumFraction + armourDuraniumPerHs * totalInternalArmourHS;
        var matNeutronium = armourNeutroniumPerHs * totalInternalArmourHS;
        var matTritanium = baseCost * TritaniumFraction;

        stats.Set("capacity", capacity);
        stats.Set("explosion_chance", explosionChance);
        stats.Set("internal_armour_hs", totalInternalArmourHS);
        stats.Set("size_hs", magazineSize);
        stats.Set("size_tons", sizeTons);
        stats.Set("htk", htk);
        stats.Set("cost", cost);
        stats.Set("crew", crew);
        stats.Set("development_cost", developmentCost);
        stats.Set("mat_duranium", matDuranium);
        stats.Set("mat_neutronium", matNeutronium);
        stats.Set("mat_tritanium", matTritanium);

        return stats;
    }

    /// <summary>
    /// Calculates the development cost for the magazine.
    /// </summary>
    /// <param name="input">The calculation input.</param>
    /// <param name="registry">The loaded game registry.</param>
    /// <returns>The calculated development cost, or 0 if no tech is selected.</returns>
    public override double CalculateDevelopmentCost(CalculationInput input, IGameRegistry registry)
    {
        // With no techs selected this returns 0 without running Calculate, even though Calculate
        // has defaults for every slot.
        if (input.SelectedTechHandles.Length == 0)
            return 0;

        var stats = Calculate(input, registry);
        return stats.Get("development_cost");
    }
}

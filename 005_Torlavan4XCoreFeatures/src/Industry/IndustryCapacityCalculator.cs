/*
 * Turns a colony's facility counts into per-category production capacities, effective mine counts
 * and a financial value. Most categories add dedicated facilities to conventional industry
 * weighted by a small per-category fraction, then scale by the race rate and the production
 * multiplier. Every input to the Compute methods is clamped at zero, so a negative count, rate or
 * multiplier yields zero rather than negative output. GetConfiguredCapacity reads capacities
 * already stored on the component, while ComputeFallbackCapacity derives them from the counts, and
 * both share one category mapping. The class holds no state, so calls need no particular order.
 */
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry.Components;

namespace Torlavan4X.Core.Features.Industry;

internal static class IndustryCapacityCalculator
{
    /// <summary>
    /// Applied only in ComputeMspCapacity, after the race rate and production multiplier.
    /// </summary>
    public const double MspOutputMultiplier = 4.0;

    /// <summary>
    /// Each conventional industry unit counts as this fraction of one dedicated facility; for
    /// example, 100 units add the equivalent of 10 factories to construction.
    /// </summary>
    private const double ConventionalIndustryConstructionValue = 0.1;
    private const double ConventionalIndustryOrdnanceValue = 0.05;
    private const double ConventionalIndustryFighterValue = 0.025;
    private const double ConventionalIndustryRefineryValue = 0.05;
    /// <summary>
    /// Internal rather than private, so it is visible to other code in this assembly.
    /// </summary>
    internal const double ConventionalIndustryMiningValue = 0.15;
    private const double ConventionalIndustryFinancialValue = 0.025;

    public static double ComputeConstructionCapacity(in ColonyIndustryCapacityComponent capacity, in RaceProductionRates raceRates, double productionMultiplier)
    {
        // Example: 50 factories, 100 conventional industry, rate 1.2 and multiplier 1.0 give (50 +
        // 10) * 1.2 * 1.0 = 72.
        return (Math.Max(0.0, capacity.FactoryCount) + Math.Max(0.0, capacity.ConventionalIndustryCount) * ConventionalIndustryConstructionValue)
            * Math.Max(0.0, raceRates.ConstructionRate)
            * Math.Max(0.0, productionMultiplier);
    }

    public static double ComputeOrdnanceCapacity(in ColonyIndustryCapacityComponent capacity, in RaceProductionRates raceRates, double productionMultiplier)
    {
        return (Math.Max(0.0, capacity.OrdnanceFactoryCount) + Math.Max(0.0, capacity.ConventionalIndustryCount) * ConventionalIndustryOrdnanceValue)
            * Math.Max(0.0, raceRates.OrdnanceProductionRate)
            * Math.Max(0.0, productionMultiplier);
    }

    public static double ComputeFighterCapacity(in ColonyIndustryCapacityComponent capacity, in RaceProductionRates raceRates, double productionMultiplier)
    {
        return (Math.Max(0.0, capacity.FighterFactoryCount) + Math.Max(0.0, capacity.ConventionalIndustryCount) * ConventionalIndustryFighterValue)
            * Math.Max(0.0, raceRates.FighterProductionRate)
            * Math.Max(0.0, productionMultiplier);
    }

    public static double ComputeRefineryCapacity(in ColonyIndustryCapacityComponent capacity, in RaceProductionRates raceRates, double productionMultiplier)
    {
        return (Math.Max(0.0, capacity.FuelRefineryCount) + Math.Max(0.0, capacity.ConventionalIndustryCount) * ConventionalIndustryRefineryValue)
            * Math.Max(0.0, raceRates.RefineryRate)
            * Math.Max(0.0, productionMultiplier);
    }

    public static double ComputeMspCapacity(in ColonyIndustryCapacityComponent capacity, in RaceProductionRates raceRates, double productionMultiplier)
    {
        // Conventional industry adds nothing here; 10 facilities at rate 1.0 and multiplier 1.0
        // give 10 * 4 = 40.
        return Math.Max(0.0, capacity.MaintenanceFacilityCount)
            * Math.Max(0.0, raceRates.MspProductionRate)
            * Math.Max(0.0, productionMultiplier)
            * MspOutputMultiplier;
    }

    public static double ComputeGroundTrainingCapacity(in ColonyIndustryCapacityComponent capacity, in RaceProductionRates raceRates, double productionMultiplier)
    {
        // Only dedicated complexes count, with no conventional industry share.
        return Math.Max(0.0, capacity.GroundForceConstructionComplexCount)
            * Math.Max(0.0, raceRates.GroundFormationConstructionRate)
            * Math.Max(0.0, productionMultiplier);
    }

    public static double ComputeEffectiveMannedMineCount(in ColonyIndustryCapacityComponent capacity)
    {
        // Example: 20 mines plus 100 conventional industry give 20 + 15 = 35 effective manned
        // mines; no race rate or multiplier is applied.
        return Math.Max(0.0, capacity.MineCount) + Math.Max(0.0, capacity.ConventionalIndustryCount) * ConventionalIndustryMiningValue;
    }

    public static double ComputeEffectiveAutomatedMineCount(in ColonyIndustryCapacityComponent capacity)
    {
        // Automated mines get no conventional industry share and are kept apart from the manned
        // count.
        return Math.Max(0.0, capacity.AutomatedMineCount);
    }

    public static double ComputeEffectiveMineCount(in ColonyIndustryCapacityComponent capacity)
    {
        // Returns the manned count only, so automated mines are excluded from this total.
        return ComputeEffectiveMannedMineCount(capacity);
    }

    public static double ComputeFinancialProductionValue(in ColonyIndustryCapacityComponent capacity, double financialCentreProductionValue)
    {
        // The conventional industry share is a fixed 0.025 per unit, not scaled by
        // financialCentreProductionValue; 100 units add 2.5 regardless of that value.
        return Math.Max(0.0, capacity.FinancialCentreCount) * Math.Max(0.0, financialCentreProductionValue)
            + Math.Max(0.0, capacity.ConventionalIndustryCount) * ConventionalIndustryFinancialValue;
    }

    public static double GetConfiguredCapacity(in ColonyIndustryCapacityComponent capacity, ProductionCategory category)
    {
        // Returns stored values without clamping; Conversion shares the construction capacity, and
        // any unlisted category yields 0.
        return category switch
        {
            ProductionCategory.Construction => capacity.ConstructionCapacity,
            ProductionCategory.Ordnance => capacity.OrdnanceCapacity,
            ProductionCategory.Fighter => capacity.FighterCapacity,
            ProductionCategory.Refinery => capacity.RefineryCapacity,
            ProductionCategory.Maintenance => capacity.MspCapacity,
            ProductionCategory.GroundTraining => capacity.GroundTrainingCapacity,
            ProductionCategory.Conversion => capacity.ConstructionCapacity,
            _ => 0.0
        };
    }

    public static double ComputeFallbackCapacity(in ColonyIndustryCapacityComponent capacity, in RaceProductionRates raceRates, double productionMultiplier, ProductionCategory category)
    {
        // Recomputes from counts and rates using the same category mapping as
        // GetConfiguredCapacity, so Conversion again falls back to construction and unlisted
        // categories yield 0.
        return category switch
        {
            ProductionCategory.Construction => ComputeConstructionCapacity(capacity, raceRates, productionMultiplier),
            ProductionCategory.Ordnance => ComputeOrdnanceCapacity(capacity, raceRates, productionMultiplier),
            ProductionCategory.Fighter => ComputeFighterCapacity(capacity, raceRates, productionMultiplier),
            ProductionCategory.Refinery => ComputeRefineryCapacity(capacity, raceRates, productionMultiplier),
            ProductionCategory.Maintenance => ComputeMspCapacity(capacity, raceRates, productionMultiplier),
            ProductionCategory.GroundTraining => ComputeGroundTrainingCapacity(capacity, raceRates, productionMultiplier),
            ProductionCategory.Conversion => ComputeConstructionCapacity(capacity, raceRates, productionMultiplier),
            _ => 0.0
        };
    }
}

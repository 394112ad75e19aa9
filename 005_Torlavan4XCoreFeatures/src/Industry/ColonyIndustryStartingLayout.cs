/*
 * Builds the industry capacity a colony starts with. If a seed request is present, its counts are
 * used directly. Otherwise the owner race's starting level selects a layout. Conventional tiers
 * get conventional industry and a little civilian infrastructure, pre-industrial colonies get
 * nothing, and every other level, including an unresolved owner, gets a factory-based spacefaring
 * layout scaled by population in millions. Every layout stores a per-second build rate derived
 * from the race's yearly construction rate.
 */
using System;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry.Components;

namespace Torlavan4X.Core.Features.Industry;

internal static class ColonyIndustryStartingLayout
{
    /// <summary>
    /// A 365-day year, used to turn a yearly construction rate into a per-second one.
    /// </summary>
    private const double SecondsPerYear = 365.0 * 86_400.0;

    /// <summary>
    /// The request is passed by `in` together with a flag, because a default request would be
    /// indistinguishable from a real one; when hasRequest is false its contents are ignored.
    /// </summary>
    public static ColonyIndustryCapacityComponent CreateCapacity(
        IWorld world,
        IEntityRef colonyEntity,
        bool hasRequest,
        in ColonyStartupIndustrySeedRequestComponent request)
    {
        if (hasRequest)
            return CreateRequestedCapacity(request);

        double bpPerFactoryPerSecond = ResolveBpPerFactoryPerSecond(world, colonyEntity);
        double populationMillions = GetPopulationMillions(colonyEntity);
        RaceStartingLevel startingLevel = ResolveStartingLevel(world, colonyEntity);

        // ConventionalNPR uses the same builder as Conventional and differs only through the isNPR
        // flag.
        return startingLevel switch
        {
            RaceStartingLevel.Conventional or RaceStartingLevel.ConventionalNPR
                => CreateLowTechCapacity(populationMillions, bpPerFactoryPerSecond, isNPR: startingLevel == RaceStartingLevel.ConventionalNPR),

            // ── Pre-Industrial ─────────────────────────────────────────────────
            // No industry, no infrastructure, no research.
            RaceStartingLevel.PreIndustrial
                => CreateEmptyCapacity(bpPerFactoryPerSecond),

            // ── Spacefaring / Spacefaring Master ──────────────────────────────
            _ => CreateSpacefaringCapacity(populationMillions, bpPerFactoryPerSecond),
        };
    }

    // ── starting-level builders ─────────────────────────────────────────

    private static ColonyIndustryCapacityComponent CreateEmptyCapacity(double bpPerFactoryPerSecond)
    {
        // Every count and capacity keeps its default; only the build rate is filled in.
        return new ColonyIndustryCapacityComponent
        {
            BpPerFactoryPerSecond = bpPerFactoryPerSecond,
        };
    }

    private static ColonyIndustryCapacityComponent CreateRequestedCapacity(
        in ColonyStartupIndustrySeedRequestComponent request)
    {
        // A zero or negative requested rate falls back to 1.0 per factory per second instead of
        // producing nothing.
        double effectiveBpPerFactoryPerSecond = request.BpPerFactoryPerSecond > 0
            ? request.BpPerFactoryPerSecond
            : 1.0;

        // Only factories, mines, academies and research labs come from the request, each clamped
        // to at least 0; every other count is zeroed.
        return new ColonyIndustryCapacityComponent
        {
            FactoryCount = Math.Max(0, request.FactoryCount),
            OrdnanceFactoryCount = 0,
            FighterFactoryCount = 0,
            FuelRefineryCount = 0,
            MaintenanceFacilityCount = 0,
            AutomatedMineCount = 0,
            InfrastructureCount = 0,
            ConventionalIndustryCount = 0,
            MineCount = Math.Max(0, request.MineCount),
            AcademyCount = Math.Max(0, request.AcademyCount),
            ResearchLabCount = Math.Max(0, request.ResearchLabCount),
            ConstructionCapacity = 0,
            OrdnanceCapacity = 0,
            FighterCapacity = 0,
            RefineryCapacity = 0,
            MspCapacity = 0,
            BpPerFactoryPerSecond = effectiveBpPerFactoryPerSecond,
        };
    }

    /// <summary>Conventional / Conventional-NPR: conventional industry, basic civilian
    /// infrastructure, no factories.</summary>
    private static ColonyIndustryCapacityComponent CreateLowTechCapacity(
        double populationMillions, double bpPerFactoryPerSecond, bool isNPR)
    {
        // A colony with no population gets no fixed buildings, so a dead colony does not receive a
        // spaceport or an academy.
        bool hasPopulation = populationMillions > 0;
        // For example, 120 million people give 192 conventional industry and, for a non-NPR race,
        // 2 research labs; an NPR gets 5 times the maintenance facilities and 3 times the tracking
        // stations and construction complexes, but no labs.
        return new ColonyIndustryCapacityComponent
        {
            // Conventional industry is the only production building at this tier
            FactoryCount = 0,
            OrdnanceFactoryCount = 0,
            FighterFactoryCount = 0,
            FuelRefineryCount = 0,
            MaintenanceFacilityCount = hasPopulation ? (isNPR ? 25 : 5) : 0,
            AutomatedMineCount = 0,
            InfrastructureCount = 0,
            ConventionalIndustryCount = FloorToInt(populationMillions * 1.6),

            // Resource extraction
            MineCount = 0,

            // Civilian infrastructure
            AcademyCount = hasPopulation ? 1 : 0,
            GroundForceConstructionComplexCount = hasPopulation ? (isNPR ? 3 : 1) : 0,
            NavalHQCount = hasPopulation ? 1 : 0,
            SpaceportCount = hasPopulation ? 1 : 0,
            TrackingStationCount = hasPopulation ? (isNPR ? 3 : 1) : 0,

            // Research — population-limited
            ResearchLabCount = isNPR
                ? 0
                : FloorToInt(populationMillions / 60.0),

            // Empty capacity buckets
            ConstructionCapacity = 0,
            OrdnanceCapacity = 0,
            FighterCapacity = 0,
            RefineryCapacity = 0,
            MspCapacity = 0,

            BpPerFactoryPerSecond = bpPerFactoryPerSecond,
        };
    }

    /// <summary>Spacefaring / Spacefaring Master: full infrastructure, mines,
    /// research and factory-based production.</summary>
    private static ColonyIndustryCapacityComponent CreateSpacefaringCapacity(
        double populationMillions, double bpPerFactoryPerSecond)
    {
        // At 100 million people this gives 80 factories, 20 ordnance factories, 8 fighter
        // factories, 20 refineries, 30 maintenance facilities, 16 automated mines, 20
        // infrastructure, 80 mines, 4 labs, 1 academy and 40 financial centres.
        int factories = FloorToInt(populationMillions * 0.8);
        // One lab per 25 million people, capped at 50 labs from 1250 million upward.
        int researchLabs = Math.Min(50, FloorToInt(populationMillions / 25.0));

        // Unlike the low-tech layout, the single-instance facilities here are granted even when
        // the population is zero.
        return new ColonyIndustryCapacityComponent
        {
            FactoryCount = factories,
            OrdnanceFactoryCount = RoundToInt(factories / 4.0),
            FighterFactoryCount = RoundToInt(factories / 10.0),
            FuelRefineryCount = RoundToInt(factories / 4.0),
            MaintenanceFacilityCount = FloorToInt(populationMillions * 0.3),
            AutomatedMineCount = RoundToInt(factories / 5.0),
            InfrastructureCount = FloorToInt(populationMillions * 0.2),

            // No Conventional industry at Spacefaring+ — factories do all production
            ConventionalIndustryCount = 0,

            // Resource extraction
            MineCount = FloorToInt(populationMillions * 0.8),

            // Infrastructure
            AcademyCount = researchLabs <= 0
                ? 0
                : RoundUpToInt(researchLabs / 20.0),
            ResearchLabCount = researchLabs,
            FinancialCentreCount = RoundToInt(factories / 2.0),
            SpaceportCount = 1,
            NavalHQCount = 1,
            RefuellingStationCount = 1,
            CargoShuttleStationCount = 1,
            OrdnanceTransferStationCount = 1,
            GroundForceConstructionComplexCount = populationMillions > 0 ? 4 : 0,
            MassDriverCount = 1,

            ConstructionCapacity = 0,
            OrdnanceCapacity = 0,
            FighterCapacity = 0,
            RefineryCapacity = 0,
            MspCapacity = 0,

            BpPerFactoryPerSecond = bpPerFactoryPerSecond,
        };
    }

    // ── helpers ─────────────────────────────────────────────────────────

    private static RaceStartingLevel ResolveStartingLevel(IWorld world, IEntityRef colonyEntity)
    {
        // A missing colony component, owner or race component all fall back to Spacefaring, so an
        // unresolved colony gets the full layout.
        if (!colonyEntity.Has<ColonyComponent>())
            return RaceStartingLevel.Spacefaring;

        var ownerId = colonyEntity.Get<ColonyComponent>().OwnerRaceId;
        if (ownerId == EntityId.Invalid)
            return RaceStartingLevel.Spacefaring;

        var raceEntity = world.GetEntity(ownerId);
        if (raceEntity is null || !raceEntity.Has<RaceComponent>())
            return RaceStartingLevel.Spacefaring;

        return raceEntity.Get<RaceComponent>().StartingLevel;
    }


    private static double ResolveBpPerFactoryPerSecond(IWorld world, IEntityRef colonyEntity)
    {
        RaceProductionRates rates = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colonyEntity);
        // A negative yearly rate counts as 0; for example, 10 per year becomes about 3.17e-7 per
        // second.
        return Math.Max(0, rates.ConstructionRate) / SecondsPerYear;
    }

    private static double GetPopulationMillions(IEntityRef colonyEntity)
    {
        if (!colonyEntity.Has<PopulationComponent>())
            return 0;

        // Count holds individuals, so 2,500,000 people yield 2.5.
        return Math.Max(0, colonyEntity.Get<PopulationComponent>().Count / 1_000_000.0);
    }

    /// <summary>
    /// Each rounding helper maps non-positive input to 0 and saturates at int.MaxValue instead of
    /// overflowing the cast.
    /// </summary>
    private static int FloorToInt(double value)
    {
        if (value <= 0)
            return 0;
        return value >= int.MaxValue ? int.MaxValue : (int)Math.Floor(value);
    }

    private static int RoundToInt(double value)
    {
        if (value <= 0)
            return 0;
        // Midpoints round up, so 10 factories / 4 = 2.5 gives 3 ordnance factories.
        return value >= int.MaxValue ? int.MaxValue : (int)Math.Round(value, MidpointRounding.AwayFromZero);
    }

    private static int RoundUpToInt(double value)
    {
        if (value <= 0)
            return 0;
        return value >= int.MaxValue ? int.MaxValue : (int)Math.Ceiling(value);
    }
}

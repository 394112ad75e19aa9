/*
 * Static formulas that turn a body's environment and a species' tolerances into a colony cost.
 * They also turn population, colony cost and infrastructure into capacity, infrastructure need and
 * an annual growth rate. Colony lookups fall back from the colony entity to its orbit parent, and
 * species lookups fall back to the owner race or to a default species. ComputeColonyCost keeps the
 * largest single penalty rather than a sum, and linked gas entries can override the component's
 * pressure values or end the calculation early. ComputeAnnualGrowthRate chains the natural rate,
 * government modifier, infrastructure shortfall, radiation and capacity taper in that order.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Colony;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Government;
using Torlavan4X.Core.Features.Terraforming;
using Torlavan4X.Core.Features.Terraforming.Components;

namespace Torlavan4X.Core.Features.Economy;

/// <summary>
/// Shared economy/colony formulas ported 1:1 from the Delphi legacy
/// ColonySpecies + ColonyPops implementations.
/// Pure static helpers.
/// </summary>
internal static class PopulationGrowthRules
{
    // ── Constants ──

    public const double UncolonizableColonyCost = 10000.0;
    public const double DangerousAtmosphereColonyCost = 3.0;
    public const double BreathabilityFailureColonyCost = 2.0;
    public const double ExcessPressureColonyCost = 2.0;
    public const double LowGravityColonyCostFloor = 1.0;
    public const double HydroExtentPenalty = 2.0;
    public const double BaseGrowthFactor = 20.0;
    public const double MaxGrowthRate = 0.12;
    public const double DeclineRate = 25.0;
    public const double InfrastructurePerPopulationUnit = 100.0;
    public const double PopulationCapacityFactor = 100.0;
    /// <summary>
    /// Lower bound for divisors, so a zero tolerance or zero density never divides by zero.
    /// </summary>
    public const double MinimumTolerance = 0.001;
    /// <summary>
    /// Populations are divided by this before use, so 2,000,000 people count as 2 units.
    /// </summary>
    public const double PopulationUnitScale = 1000000.0;
    public const double RadiationCasualtyRate = 0.0025;
    public const double RadiationColonyCostDivisor = 50.0;
    /// <summary>
    /// SurfaceTemperature is treated as kelvin; subtracting this gives Celsius for the cold floor
    /// check.
    /// </summary>
    public const double KelvinOffset = 273.0;
    public const double ColdFloorThresholdCelsius = 20.0;
    /// <summary>
    /// Also divides the hydro shortfall in ComputeColonyCost, not only the cold floor.
    /// </summary>
    public const double ColdFloorColonyCostDivisor = 10.0;

    /// <summary>
    /// Radiation casualty faction: 250 points at rads=100000. Used by the daily
    /// growth integrator (NaturalGrowthSystem).
    /// </summary>
    public static double ComputeRadiationGrowthPenaltyPoints(double radiationLevel)
    {
        // Negative radiation is clamped to zero, so it never adds growth.
        return Math.Max(0.0, radiationLevel) * RadiationCasualtyRate;
    }

    public static double ComputeRadiationGrowthPenaltyFraction(double radiationLevel)
    {
        // Points become a rate fraction: rads=100000 gives 250 points, so 2.5 is subtracted from
        // the annual rate.
        return ComputeRadiationGrowthPenaltyPoints(radiationLevel) / 100.0;
    }

    /// <summary>
    /// Radiation adds directly to the colony cost cube source. At rads=50,
    /// this adds exactly +1 colony-cost unit before density, hydro, and
    /// infrastructure multipliers.
    /// </summary>
    public static double ComputeRadiationColonyCostAddition(double radiationLevel)
    {
        // Negative radiation counts as zero; rads=125 adds 2.5.
        return Math.Max(0.0, radiationLevel) / RadiationColonyCostDivisor;
    }

    public static IEntityRef ResolveColonyBody(IWorld world, EntityId colonyId)
    {
        // An invalid id resolves to null, so the result is null too.
        return ResolveColonyBody(world, ResolveEntity(world, colonyId));
    }

    /// <summary>
    /// The colony entity is itself the body when it has any environment, dimensions or celestial
    /// component. Otherwise an orbiting colony resolves to its orbit parent, one step only, without
    /// checking that the parent is a body. Anything else yields null.
    /// </summary>
    public static IEntityRef ResolveColonyBody(IWorld world, IEntityRef? colonyEntity)
    {
        if (colonyEntity == null)
        {
            return null;
        }

        if (colonyEntity.Has<BodyEnvironmentComponent>()
            || colonyEntity.Has<DimensionsComponent>()
            || colonyEntity.Has<CelestialBodyComponent>())
        {
            return colonyEntity;
        }

        if (colonyEntity.Has<OrbitComponent>())
        {
            var parentId = colonyEntity.Get<OrbitComponent>().Parent;
            return ResolveEntity(world, parentId);
        }

        return null;
    }

    /// <summary>
    /// Search order is the colony's own SpeciesComponent, then its owner race's, then a default
    /// species. speciesId is the id where the search landed and feeds the government lookup.
    /// </summary>
    public static SpeciesComponent ResolveSpeciesOrDefault(
        IWorld world,
        IEntityRef colonyEntity,
        out EntityId speciesId)
    {
        speciesId = EntityId.Invalid;

        if (colonyEntity != null && colonyEntity.Has<SpeciesComponent>())
        {
            speciesId = colonyEntity.Id;
            return colonyEntity.Get<SpeciesComponent>();
        }

        if (colonyEntity != null && colonyEntity.Has<ColonyComponent>())
        {
            // speciesId stays set to the owner race even when that race has no SpeciesComponent,
            // so the default species is paired with the race's government modifier.
            speciesId = colonyEntity.Get<ColonyComponent>().OwnerRaceId;
            var ownerEntity = ResolveEntity(world, speciesId);
            if (ownerEntity != null && ownerEntity.Has<SpeciesComponent>())
            {
                return ownerEntity.Get<SpeciesComponent>();
            }
        }

        return SpeciesComponent.CreateDefault();
    }

    // ── Colony Cost ──

    /// <summary>
    /// Computes colony cost from body environment and species viability.
    /// Mirrors Delphi ComputeColonyCost in ColonySpecies.pas.
    /// </summary>
    public static double ComputeColonyCost(
        IWorld world,
        IEntityRef bodyEntity,
        in BodyEnvironmentComponent environment,
        in SpeciesComponent species,
        double colonizationSkill = 1.0)
    {
        // A body without a celestial component is treated as a planet, so only the environment
        // checks decide.
        var bodyType = bodyEntity != null && bodyEntity.Has<CelestialBodyComponent>()
            ? bodyEntity.Get<CelestialBodyComponent>().Type
            : CelestialType.Planet;

        // These early returns skip ApplyColonizationSkill, so skill never lowers the uncolonizable
        // cost.
        if (bodyType == CelestialType.Star || bodyType == CelestialType.Ring
            || environment.FixedBody)
        {
            return UncolonizableColonyCost;
        }

        if (environment.SurfaceGravity > species.MaxGravity)
        {
            return UncolonizableColonyCost;
        }

        // Start-up values come from the components: breathable pressure is oxygen fraction times
        // total pressure, and the percentage is the oxygen fraction times 100.
        var atmPressure = ResolveAtmosphericPressure(bodyEntity, in environment);
        var breathPressure = environment.OxygenFraction * atmPressure;
        var breathPercentage = environment.OxygenFraction * 100.0;
        var hasExtendedEnvData = HasExtendedEnvironmentData(in environment);

        if (bodyEntity != null)
        {
            // Linked gas entries override the total pressure only when it is positive. They
            // override the breathable values only when an entry for the species' gas was found,
            // since the partial pressure sentinel is -1.
            var atmData = GetAtmosphereData(world, bodyEntity.Id, species.BreathableGasId);
            if (atmData.TotalPressure > 0.0)
            {
                atmPressure = atmData.TotalPressure;
            }
            if (atmData.BreathablePartialPressure >= 0.0)
            {
                breathPressure = atmData.BreathablePartialPressure;
                breathPercentage = atmData.BreathablePercentage;
            }
            if (atmData.HasDangerousGas)
            {
                // A dangerous gas ends the calculation with its level divided by skill, skipping
                // every other term including the cold floor.
                return ApplyColonizationSkill(atmData.MaxDangerousLevel, colonizationSkill);
            }
        }

        var gravityCost = ComputeGravityColonyCost(environment.SurfaceGravity, in species);
        var temperatureCost = ComputeTemperatureColonyCost(
            environment.SurfaceTemperature, environment.TidalLocked, in species);
        // Pressure above the species maximum adds a flat 2, however far above it is.
        var pressureCost = atmPressure > species.MaxPressure ? ExcessPressureColonyCost : 0.0;
        // Compare partial pressure (O2 atm) against species limits in atm too.
        var breathMinLimit = species.MinOxygen;
        var breathMaxLimit = species.MaxOxygen;
        var breathCost = breathPressure < breathMinLimit || breathPressure > breathMaxLimit
            ? BreathabilityFailureColonyCost : 0.0;
        // A breathable gas share above 30 percent adds a flat 2.
        var dangerousGasCost = breathPercentage > 30.0 ? ExcessPressureColonyCost : 0.0;
        var hydroCost = 0.0;
        // The hydro term applies only when extended data is present; HydroExtent 5 gives (20 - 5)
        // / 10 = 1.5.
        if (hasExtendedEnvData && environment.HydroExtent < 20.0)
        {
            hydroCost = (20.0 - environment.HydroExtent) / ColdFloorColonyCostDivisor;
        }

        // The worst term wins: gravity 0.3, temperature 1.5 and breathability 2 give 2, not 3.8.
        var totalCost = Math.Max(
            Math.Max(gravityCost, temperatureCost),
            Math.Max(Math.Max(pressureCost, breathCost),
                Math.Max(dangerousGasCost, hydroCost)));

        // Below minimum gravity the cost is raised to at least 1: min 0.1 and gravity 0.05 give a
        // gravity cost of 0.05, which becomes 1.
        if (environment.SurfaceGravity < species.MinGravity && totalCost < LowGravityColonyCostFloor)
        {
            totalCost = LowGravityColonyCostFloor;
        }

        // Non-homeworld bodies colder than 20 C get a floor: 263 K is -10 C, so (20 - -10) / 10 =
        // 3.
        if ((bodyEntity == null || !bodyEntity.Has<HomeworldTag>()))
        {
            var temperatureCelsius = environment.SurfaceTemperature - KelvinOffset;
            if (temperatureCelsius < ColdFloorThresholdCelsius)
            {
                var coldFloor = (ColdFloorThresholdCelsius - temperatureCelsius) / ColdFloorColonyCostDivisor;
                totalCost = Math.Max(totalCost, coldFloor);
            }
        }

        // Skill 2 halves the cost; a skill of zero or less is treated as 1.
        return ApplyColonizationSkill(totalCost, colonizationSkill);
    }

    // ── Population Economy ──

    /// <summary>
    /// Mirrors Delphi ColonyPop.Init capacity, Colony.ComputeColonyCost infrastructure terms,
    /// Colony.ComputeColonyPops ComputePopulationGrowth, and Colony.UpdateSite semantics.
    /// </summary>
    public static double ComputePopulationCapacity(double diameterInKm, double colonyCost)
    {
        // Capacity is the area of a disc with the body's diameter, times 100, divided by (1 +
        // cost). A diameter of 10000 km at cost 0 gives about 7.85e9, and cost 1 halves it. A
        // negative cost is clamped to 0.
        if (diameterInKm <= 0.0)
        {
            return 0.0;
        }

        var clampedColonyCost = Math.Max(0.0, colonyCost);
        return diameterInKm * diameterInKm * Math.PI / 4.0 * PopulationCapacityFactor / (1.0 + clampedColonyCost);
    }

    /// <summary>
    /// The rate falls with the cube root of population in millions. With modifier 1, 8,000,000
    /// people give 20 / 2 / 100 = 0.1, while 1,000,000 give 0.2 capped to 0.12. The 1e-9 floor
    /// keeps zero population finite; it then hits the cap.
    /// </summary>
    public static double ComputeNaturalGrowthRate(double population, double growthModifier)
    {
        var populationInUnits = Math.Max(1e-09, population / PopulationUnitScale);
        var clampedGrowthModifier = Math.Max(0.0, growthModifier);
        return Math.Min(
            BaseGrowthFactor / Math.Cbrt(populationInUnits) * clampedGrowthModifier / 100.0,
            MaxGrowthRate);
    }

    /// <summary>
    /// Resolves the annual growth rate for a colony/species, applying the same
    /// gates as NaturalGrowthSystem without mutating any state.
    /// </summary>
    public static double ComputeAnnualGrowthRate(
        IWorld world,
        IEntityRef colonyEntity,
        double population)
    {
        // Zero or negative population has no rate, so no component is read.
        if (population <= 0.0)
        {
            return 0.0;
        }

        var species = ResolveSpeciesOrDefault(world, colonyEntity, out var speciesId);
        var bodyEntity = ResolveColonyBody(world, colonyEntity);

        // A missing race or government gives 1, leaving the natural rate unchanged.
        var govTypeGrowthMod = ResolveGovTypeGrowthMod(world, speciesId);

        var baseRate = ComputeNaturalGrowthRate(population, species.GrowthModifier) * govTypeGrowthMod;

        // Infrastructure deficit decline.
        if (colonyEntity != null && colonyEntity.Has<ColonyCostComponent>())
        {
            var colonyCostComp = colonyEntity.Get<ColonyCostComponent>();
            if (colonyCostComp.ColonyCost > 0.0
                && colonyEntity.Has<InfrastructureComponent>())
            {
                var infra = colonyEntity.Get<InfrastructureComponent>();
                if (infra.Needed > 0.0 && infra.Current < infra.Needed)
                {
                    // A shortfall replaces the natural rate rather than adding to it. For example,
                    // half the infrastructure at cost 2 with modifier 1 gives -(0.5*2*25)*1/100 = -0.25.
                    baseRate = -(ComputeInfrastructureDeficitRatio(infra.Current, infra.Needed)
                        * colonyCostComp.ColonyCost * DeclineRate)
                        * Math.Max(0.0, species.GrowthModifier) / 100.0;
                }
            }
        }

        // Radiation casualty faction.
        if (bodyEntity != null && bodyEntity.Has<BodyEnvironmentComponent>())
        {
            var radLevel = bodyEntity.Get<BodyEnvironmentComponent>().RadiationLevel;
            // Radiation is subtracted after any shortfall decline, so it deepens a negative rate
            // as well.
            baseRate -= ComputeRadiationGrowthPenaltyFraction(radLevel);
        }

        // Diminishing-returns taper.
        if (colonyEntity != null && colonyEntity.Has<ColonyCostComponent>())
        {
            var capacity = colonyEntity.Get<ColonyCostComponent>().PopulationCapacity;
            baseRate = ApplyCapacityTaper(baseRate, population, capacity);
        }

        return baseRate;
    }

    /// <summary>
    /// Applies the Delphi Colony.ComputeColonyPops diminishing-returns taper:
    /// fraction = (capacity - pop) / (capacity * (2/3)), clamped [0,1].
    /// </summary>
    public static double ApplyCapacityTaper(double growthRate, double population, double capacity)
    {
        // Example: capacity 900 and population 600 give (900 - 600) / 600 = 0.5. Populations up to
        // 300 keep the full rate, and a population at or above capacity gets 0.
        if (growthRate <= 0.0)
        {
            return growthRate;
        }

        if (capacity <= 0.0 || population <= capacity / 3.0)
        {
            return growthRate;
        }

        var fraction = Math.Clamp(
            (capacity - population) / (capacity * (2.0 / 3.0)),
            0.0,
            1.0);
        return growthRate * fraction;
    }

    /// <summary>
    /// Example: 2,000,000 people at cost 1.5 and density 1 need 2 * 100 * 1.5 = 300; cold doubles
    /// that to 600. A density below 0.001 is clamped, and zero population or cost needs none.
    /// </summary>
    public static double ComputeInfrastructureNeeded(
        double population,
        double colonyCost,
        double densityModifier,
        bool coldInfrastructurePenalty)
    {
        if (population <= 0.0 || colonyCost <= 0.0)
        {
            return 0.0;
        }

        var populationInUnits = Math.Max(0.0, population) / PopulationUnitScale;
        var clampedDensity = Math.Max(MinimumTolerance, densityModifier);
        var infrastructureMultiplier = coldInfrastructurePenalty ? 2.0 : 1.0;
        return populationInUnits
            * InfrastructurePerPopulationUnit
            * colonyCost
            * infrastructureMultiplier
            / clampedDensity;
    }

    /// <summary>
    /// Returns the missing share: current 25 of 100 gives 0.75. Negative current counts as 0, and a
    /// current above needed gives 0.
    /// </summary>
    public static double ComputeInfrastructureDeficitRatio(double current, double needed)
    {
        if (needed <= 0.0)
        {
            return 0.0;
        }

        return Math.Clamp((needed - Math.Max(0.0, current)) / needed, 0.0, 1.0);
    }

    /// <summary>
    /// Matches the legacy ambient-only cold representative check:
    /// SurfaceTemperature &lt; IdealTemperature - (TemperatureTolerance * 2).
    /// </summary>
    public static bool RequiresColdInfrastructure(
        in BodyEnvironmentComponent environment,
        in SpeciesComponent species)
    {
        // Example: ideal 295 K and tolerance 10 mark bodies below 275 K as cold.
        return environment.SurfaceTemperature < (species.IdealTemperature - (species.TemperatureTolerance * 2.0));
    }

    /// <summary>
    /// Resolves the colonization skill for a species by looking up RaceComponent.
    /// Matches the pattern used in TerraformingSystem.ResolveColonizationSkill.
    /// </summary>
    public static double ResolveColonizationSkill(IWorld world, EntityId speciesId)
    {
        // A missing race, or a skill of zero or less, falls back to 1, which leaves colony costs
        // unchanged.
        var raceEntity = ResolveEntity(world, speciesId);
        if (raceEntity != null && raceEntity.Has<RaceComponent>())
        {
            var skill = raceEntity.Get<RaceComponent>().ColonizationSkill;
            if (skill > 0.0)
            {
                return skill;
            }
        }

        return 1.0;
    }

    /// <summary>
    /// The raw tolerance is subtracted but the clamped one divides. Actual 310, ideal 295 and
    /// tolerance 10 give 5 / 10 = 0.5, and anything within tolerance gives 0.
    /// </summary>
    public static double ComputeNormalizedDeviation(double actual, double ideal, double tolerance)
    {
        var clampedTolerance = Math.Max(MinimumTolerance, tolerance);
        return Math.Max(0.0, Math.Abs(actual - ideal) - tolerance) / clampedTolerance;
    }

    /// <summary>
    /// Returns 1 when the race or its government type cannot be found.
    /// </summary>
    private static double ResolveGovTypeGrowthMod(IWorld world, EntityId speciesId)
    {
        var raceEntity = ResolveEntity(world, speciesId);
        if (raceEntity == null)
        {
            return 1.0;
        }

        var govType = GovernmentTypeLookup.GetGovernmentType(raceEntity);
        if (govType == null)
        {
            return 1.0;
        }

        return govType.GrowthMod;
    }

    // ── Helpers ──

    internal static double ComputeGravityColonyCost(double gravity, in SpeciesComponent species)
    {
        // The cost is the linear distance outside the range: min 0.1 and gravity 0.05 give 0.05.
        if (gravity >= species.MinGravity && gravity <= species.MaxGravity)
        {
            return 0.0;
        }

        return gravity < species.MinGravity
            ? species.MinGravity - gravity
            : gravity - species.MaxGravity;
    }

    /// <summary>
    /// The distance outside the temperature range is divided by the tolerance, or by 1 when the
    /// tolerance is not positive. Max 310, temperature 330 and tolerance 10 give 2.
    /// </summary>
    internal static double ComputeTemperatureColonyCost(
        double temperature,
        bool tidalLocked,
        in SpeciesComponent species)
    {
        if (temperature >= species.MinTemperature && temperature <= species.MaxTemperature)
        {
            return 0.0;
        }

        var divisor = species.TemperatureTolerance > 0.0
            ? species.TemperatureTolerance
            : 1.0;

        // The divisor is always positive here, so tidal locking always multiplies it by 5, turning
        // 2 into 0.4.
        if (tidalLocked && divisor > 0.0)
        {
            divisor *= 5.0;
        }

        return temperature < species.MinTemperature
            ? (species.MinTemperature - temperature) / divisor
            : (temperature - species.MaxTemperature) / divisor;
    }

    /// <summary>
    /// An AtmosphereComponent's total pressure takes precedence over the environment's own value.
    /// </summary>
    internal static double ResolveAtmosphericPressure(IEntityRef bodyEntity, in BodyEnvironmentComponent environment)
    {
        if (bodyEntity != null && bodyEntity.Has<AtmosphereComponent>())
        {
            return bodyEntity.Get<AtmosphereComponent>().TotalPressureAtm;
        }

        return environment.AtmosphericPressure;
    }

    /// <summary>
    /// A zero or negative cost returns 0 before dividing.
    /// </summary>
    private static double ApplyColonizationSkill(double colonyCost, double colonizationSkill)
    {
        if (colonyCost <= 0.0)
        {
            return 0.0;
        }

        var skill = colonizationSkill > 0.0 ? colonizationSkill : 1.0;
        var adjusted = colonyCost / skill;
        return adjusted;
    }

    /// <summary>
    /// If any extended field is set, the environment counts as fully populated. A body whose
    /// extended fields are all zero therefore gets no hydro term.
    /// </summary>
    internal static bool HasExtendedEnvironmentData(in BodyEnvironmentComponent environment)
    {
        return environment.BaseTemperature > 0.0
            || environment.Albedo > 0.0
            || environment.GHFactor > 0.0
            || environment.AGHFactor > 0.0
            || environment.HydroExtent > 0.0
            || environment.DustLevel > 0.0
            || environment.TidalLocked
            || environment.FixedBody;
    }

    /// <summary>
    /// Scans every gas entry linked to the body by numeric id, so the generation is ignored, and
    /// skips frozen-out gases. Partial pressures are summed into the total. The breathable gas is
    /// recorded, with a later duplicate overwriting an earlier one, and is never tested for danger.
    /// Other gases count as dangerous when their percentage times 10000 reaches the toxic
    /// threshold, and the highest level is kept.
    /// </summary>
    internal static AtmosphereData GetAtmosphereData(IWorld world, EntityId bodyId, int breathableGasId)
    {
        var result = new AtmosphereData
        {
            BreathablePartialPressure = -1.0,
            BreathablePercentage = 0.0,
            TotalPressure = 0.0,
            HasDangerousGas = false,
            MaxDangerousLevel = 0,
        };

        world.ForEach<GasEntry, AtmosphereBodyLink>(
            (EntityId _, ref GasEntry gas, ref AtmosphereBodyLink link) =>
            {
                if (link.BodyEntityId != bodyId.Id || gas.FrozenOut)
                {
                    return;
                }

                result.TotalPressure += gas.PartialPressureAtm;

                if (gas.GasId == breathableGasId)
                {
                    result.BreathablePartialPressure = gas.PartialPressureAtm;
                    result.BreathablePercentage = gas.Percentage;
                    return;
                }

                var gasType = GasCatalog.GetById(gas.GasId);
                var percent = gas.Percentage * UncolonizableColonyCost;
                if (gasType.DangerousLevel > 0 && percent >= gasType.ToxicThreshold)
                {
                    result.HasDangerousGas = true;
                    if (gasType.DangerousLevel > result.MaxDangerousLevel)
                    {
                        result.MaxDangerousLevel = gasType.DangerousLevel;
                    }
                }
            });

        return result;
    }

    /// <summary>
    /// Results of one atmosphere scan; BreathablePartialPressure stays -1 when no breathable entry
    /// was found.
    /// </summary>
    internal struct AtmosphereData
    {
        public double TotalPressure;
        public double BreathablePartialPressure;
        public double BreathablePercentage;
        public bool HasDangerousGas;
        public int MaxDangerousLevel;
    }

    /// <summary>
    /// An invalid id gives null. A miss with a nonzero generation is retried with generation 0.
    /// </summary>
    private static IEntityRef? ResolveEntity(IWorld world, EntityId entityId)
    {
        if (entityId == EntityId.Invalid)
        {
            return null;
        }

        var entity = world.GetEntity(entityId);
        if (entity == null && entityId.Generation != 0)
        {
            entity = world.GetEntity(new EntityId(entityId.Id, 0));
        }

        return entity;
    }
}

/*
 * Each tick, this code works out production modifiers, capacities and output rates for every
 * colony entity, and gives industry capacity to colonies that have none. Update resolves facility
 * worker demands and the economic modifier once per tick. It then walks the colonies and combines
 * governor and sector-commander bonuses, staffing efficiency, radiation, political status and
 * unrest. Capacity and mining fields are written straight into each colony's
 * ColonyIndustryCapacityComponent through a ref. The new modifier and rate components are queued
 * and set only after the walk. The seeding system follows the same collect-then-apply order to
 * create missing capacity components.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Colony.Components;
using Torlavan4X.Core.Features.Colony.Data;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Leaders;
using Torlavan4X.Core.Features.Mining;
using Torlavan4X.Core.Features.Ship;
using System;
using System.Collections.Generic;



namespace Torlavan4X.Core.Features.Industry.Systems;

/// <summary>
/// Runs in the pre-simulation group during the Systems phase, with run order -100.
/// </summary>
[ModSystem(SystemGroup.PreSimulation)]
[RunPhase(SystemRunPhase.Systems)]
[RunOrder(-100)]
public sealed class ColonyProductionModifierSystem : ISystem {
    /// <summary>
    /// Worker counts per facility, used only when neither template id gives a positive Workers
    /// value. Automated mines and infrastructure default to 0, so they add no staffing demand
    /// unless a template sets a positive value.
    /// </summary>
    private const int DefaultFactoryWorkers = 50000;
    private const int DefaultMineWorkers = 50000;
    private const int DefaultAcademyWorkers = 50000;
    private const int DefaultResearchFacilityWorkers = 500000;
    private const int DefaultFinancialCentreWorkers = 50000;
    private const int DefaultOrdnanceFactoryWorkers = 50000;
    private const int DefaultFighterFactoryWorkers = 50000;
    private const int DefaultFuelRefineryWorkers = 50000;
    private const int DefaultMaintenanceFacilityWorkers = 50000;
    private const int DefaultAutomatedMineWorkers = 0;
    private const int DefaultInfrastructureWorkers = 0;
    private const int DefaultConventionalIndustryWorkers = 50000;
    private const int DefaultGroundForceConstructionComplexWorkers = 1;
    /// <summary>
    /// Category ids passed to the leader bonus lookups and to the registry defaults.
    /// </summary>
    private const int ShipbuildingBonusCategory = 4;
    private const int IndustryBonusCategory = 5;
    private const int MiningBonusCategory = 6;
    private const int PopulationGrowthBonusCategory = 8;
    private const int TerraformingBonusCategory = 9;
    private const int GroundConstructionBonusCategory = 11;
    private const int WealthBonusCategory = 20;
    /// <summary>
    /// Each facility has a dotted legacy id and a colon-separated canonical id. GetWorkerDemand
    /// tries the canonical one first.
    /// </summary>
    private const string MineTemplateIdLegacy = "p4x.construction.mine";
    private const string MineTemplateIdCanonical = "p4x:construction.mine";
    private const string FactoryTemplateIdLegacy = "p4x.construction.factory";
    private const string FactoryTemplateIdCanonical = "p4x:construction.factory";
    private const string AcademyTemplateIdLegacy = "p4x.construction.academy";
    private const string AcademyTemplateIdCanonical = "p4x:construction.academy";
    private const string ResearchFacilityTemplateIdLegacy = "p4x.construction.research_facility";
    private const string ResearchFacilityTemplateIdCanonical = "p4x:construction.research_facility";
    private const string FinancialCentreTemplateIdLegacy = "p4x.construction.financial_centre";
    private const string FinancialCentreTemplateIdCanonical = "p4x:construction.financial_centre";
    private const string OrdnanceFactoryTemplateIdLegacy = "p4x.construction.ordnance_factory";
    private const string OrdnanceFactoryTemplateIdCanonical = "p4x:construction.ordnance_factory";
    private const string FighterFactoryTemplateIdLegacy = "p4x.construction.fighter_factory";
    private const string FighterFactoryTemplateIdCanonical = "p4x:construction.fighter_factory";
    private const string FuelRefineryTemplateIdLegacy = "p4x.construction.fuel_refinery";
    private const string FuelRefineryTemplateIdCanonical = "p4x:construction.fuel_refinery";
    private const string MaintenanceFacilityTemplateIdLegacy = "p4x.construction.maintenance_facility";
    private const string MaintenanceFacilityTemplateIdCanonical = "p4x:construction.maintenance_facility";
    private const string AutomatedMineTemplateIdLegacy = "p4x.construction.automated_mine";
    private const string AutomatedMineTemplateIdCanonical = "p4x:construction.automated_mine";
    private const string InfrastructureTemplateIdLegacy = "p4x.construction.infrastructure";
    private const string InfrastructureTemplateIdCanonical = "p4x:construction.infrastructure";
    private const string ConventionalIndustryTemplateIdLegacy = "p4x.construction.conventional_industry";
    private const string ConventionalIndustryTemplateIdCanonical = "p4x:construction.conventional_industry";
    private const string GroundForceConstructionComplexTemplateIdLegacy = "p4x.construction.ground_force_construction_complex";
    private const string GroundForceConstructionComplexTemplateIdCanonical = "p4x:construction.ground_force_construction_complex";
    /// <summary>
    /// 31,536,000 seconds, used to turn a yearly construction rate into a per-second one. A race
    /// rate of 10 gives about 3.17e-7 BP per factory per second.
    /// </summary>
    private const double SecondsPerYear = 365.0 * 24.0 * 60.0 * 60.0;

    private readonly IndustryTemplateProvider _templates;
    /// <summary>
    /// Buffer reused across ticks and cleared at the start of each Update. It holds each colony's
    /// new modifiers and rates so the Set calls run only after ForEach has finished enumerating
    /// colonies.
    /// </summary>
    private readonly List<(EntityId id, ColonyProductionModifiers modifiers, ColonyProductionRates rates)> _pendingUpdates = new();

    public ColonyProductionModifierSystem(IndustryTemplateProvider templates) {
        _templates = templates;
    }

    public void Update(IWorld world, GameTime time) {
        // Looked up once per tick and copied into every colony's modifiers.
        float economicProdModifier = GetEconomicProdModifier(world);
        // Worker demand is resolved from templates once per tick, not once per colony.
        double factoryWorkers = GetWorkerDemand(FactoryTemplateIdCanonical, FactoryTemplateIdLegacy, DefaultFactoryWorkers);
        double mineWorkers = GetWorkerDemand(MineTemplateIdCanonical, MineTemplateIdLegacy, DefaultMineWorkers);
        double academyWorkers = GetWorkerDemand(AcademyTemplateIdCanonical, AcademyTemplateIdLegacy, DefaultAcademyWorkers);
        double researchFacilityWorkers = GetWorkerDemand(ResearchFacilityTemplateIdCanonical, ResearchFacilityTemplateIdLegacy, DefaultResearchFacilityWorkers);
        double financialCentreWorkers = GetWorkerDemand(FinancialCentreTemplateIdCanonical, FinancialCentreTemplateIdLegacy, DefaultFinancialCentreWorkers);
        double ordnanceFactoryWorkers = GetWorkerDemand(OrdnanceFactoryTemplateIdCanonical, OrdnanceFactoryTemplateIdLegacy, DefaultOrdnanceFactoryWorkers);
        double fighterFactoryWorkers = GetWorkerDemand(FighterFactoryTemplateIdCanonical, FighterFactoryTemplateIdLegacy, DefaultFighterFactoryWorkers);
        double fuelRefineryWorkers = GetWorkerDemand(FuelRefineryTemplateIdCanonical, FuelRefineryTemplateIdLegacy, DefaultFuelRefineryWorkers);
        double maintenanceFacilityWorkers = GetWorkerDemand(MaintenanceFacilityTemplateIdCanonical, MaintenanceFacilityTemplateIdLegacy, DefaultMaintenanceFacilityWorkers);
        double automatedMineWorkers = GetWorkerDemand(AutomatedMineTemplateIdCanonical, AutomatedMineTemplateIdLegacy, DefaultAutomatedMineWorkers);
        double infrastructureWorkers = GetWorkerDemand(InfrastructureTemplateIdCanonical, InfrastructureTemplateIdLegacy, DefaultInfrastructureWorkers);
        double conventionalIndustryWorkers = GetWorkerDemand(ConventionalIndustryTemplateIdCanonical, ConventionalIndustryTemplateIdLegacy, DefaultConventionalIndustryWorkers);
        double groundForceConstructionComplexWorkers = GetWorkerDemand(GroundForceConstructionComplexTemplateIdCanonical, GroundForceConstructionComplexTemplateIdLegacy, DefaultGroundForceConstructionComplexWorkers);

        _pendingUpdates.Clear();
        world.ForEach((EntityId colonyId, ref ColonyComponent _) => {
            // The colony is skipped if its entity can no longer be resolved, so nothing is queued
            // for it.
            IEntityRef? colonyEntity = world.GetEntity(colonyId);
            if (colonyEntity is null) {
                return;
            }

            // Unpopulated colonies keep these default rates. Populated ones replace them with the
            // result of ComputeProductionRates.
            ColonyProductionRates rates = ColonyProductionRates.CreateDefault();
            ColonyProductionModifiers modifiers = ColonyProductionModifiers.CreateDefault();
            modifiers.EconomicProdModifier = economicProdModifier;

            RaceProductionRates raceRates = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colonyEntity);
            // A colony counts as populated only if it has a PopulationComponent and
            // PopulationStatus reports population in it.
            bool hasPopulation = colonyEntity.Has<PopulationComponent>()
                && PopulationStatus.HasPopulation(colonyEntity.Get<PopulationComponent>());
            // Set before the population branch, so an unpopulated colony gets 0. A negative race
            // construction rate is clamped to 0 before dividing by SecondsPerYear.
            if (colonyEntity.Has<ColonyIndustryCapacityComponent>()) {
                ref ColonyIndustryCapacityComponent capacity = ref colonyEntity.Get<ColonyIndustryCapacityComponent>();
                capacity.BpPerFactoryPerSecond = hasPopulation
                    ? Math.Max(0.0, raceRates.ConstructionRate) / SecondsPerYear
                    : 0.0;
            }

            // For an unpopulated colony, efficiency is 0 and the leader, radiation, political and
            // unrest steps are skipped. The modifiers keep their defaults apart from the economic
            // modifier.
            if (!hasPopulation) {
                modifiers.ColonyEfficiency = 0f;
                if (colonyEntity.Has<ColonyIndustryCapacityComponent>()) {
                    ref ColonyIndustryCapacityComponent capacity = ref colonyEntity.Get<ColonyIndustryCapacityComponent>();
                    capacity.ConstructionCapacity = 0.0;
                    capacity.OrdnanceCapacity = 0.0;
                    capacity.FighterCapacity = 0.0;
                    capacity.RefineryCapacity = 0.0;
                    capacity.MspCapacity = 0.0;
                    capacity.MannedMiningModifier = 0.0;
                    capacity.AutomatedMiningModifier = 0.0;
                    // Runs after the manned and automated mining modifiers are zeroed, because
                    // Calculate reads the capacity it is given. Only the orbital part is kept, and
                    // it also becomes the total mining rate.
                    MiningRateBreakdown zeroPopulationMining = MiningRateCalculator.Calculate(
                        world,
                        colonyEntity,
                        in capacity,
                        raceRates,
                        modifiers);
                    capacity.OrbitalMiningRate = zeroPopulationMining.OrbitalRate;
                    capacity.TotalMiningRate = zeroPopulationMining.OrbitalRate;
                }

                // Still queued, so the colony's modifier and rate components are overwritten this
                // tick.
                _pendingUpdates.Add((colonyId, modifiers, rates));
                return;
            }

            // Invalid when the colony has no leader assignment component. GetLeaderBonus then
            // returns the registry default for each category.
            EntityId assignedLeaderId = GetAssignedLeader(colonyEntity);
            modifiers.GovernorIndustryBonus = GetLeaderBonus(world, assignedLeaderId, IndustryBonusCategory);
            modifiers.GovernorShipbuildingBonus = GetLeaderBonus(world, assignedLeaderId, ShipbuildingBonusCategory);
            modifiers.GovernorMiningBonus = GetLeaderBonus(world, assignedLeaderId, MiningBonusCategory);
            modifiers.GovernorWealthBonus = GetLeaderBonus(world, assignedLeaderId, WealthBonusCategory);
            modifiers.GovernorPopulationGrowthBonus = GetLeaderBonus(world, assignedLeaderId, PopulationGrowthBonusCategory);
            modifiers.GovernorTerraformingBonus = GetLeaderBonus(world, assignedLeaderId, TerraformingBonusCategory);
            modifiers.GovernorGroundConstructionBonus = GetLeaderBonus(world, assignedLeaderId, GroundConstructionBonusCategory);

            // The same seven categories are looked up for the sector commander, at the fixed
            // strength used in GetSectorBonus.
            EntityId sectorCommanderId = ResolveSectorCommander(world, colonyId);
            modifiers.SectorIndustryBonus = GetSectorBonus(world, sectorCommanderId, IndustryBonusCategory);
            modifiers.SectorShipbuildingBonus = GetSectorBonus(world, sectorCommanderId, ShipbuildingBonusCategory);
            modifiers.SectorMiningBonus = GetSectorBonus(world, sectorCommanderId, MiningBonusCategory);
            modifiers.SectorWealthBonus = GetSectorBonus(world, sectorCommanderId, WealthBonusCategory);
            modifiers.SectorPopulationGrowthBonus = GetSectorBonus(world, sectorCommanderId, PopulationGrowthBonusCategory);
            modifiers.SectorTerraformingBonus = GetSectorBonus(world, sectorCommanderId, TerraformingBonusCategory);
            modifiers.SectorGroundConstructionBonus = GetSectorBonus(world, sectorCommanderId, GroundConstructionBonusCategory);
            // Staffing ratio of total population to the workers its facilities need, in the range
            // 0..1.
            modifiers.ColonyEfficiency = ComputeColonyEfficiency(
                colonyEntity,
                PopulationStatus.GetTotalPopulation(colonyEntity.Get<PopulationComponent>()),
                factoryWorkers,
                mineWorkers,
                academyWorkers,
                researchFacilityWorkers,
                financialCentreWorkers,
                ordnanceFactoryWorkers,
                fighterFactoryWorkers,
                fuelRefineryWorkers,
                maintenanceFacilityWorkers,
                automatedMineWorkers,
                infrastructureWorkers,
                conventionalIndustryWorkers,
                groundForceConstructionComplexWorkers);

            // The radiation modifier stays at its default when no colonized body is found or the
            // body has no environment component.
            IEntityRef? colonizedBody = PopulationGrowthRules.ResolveColonyBody(world, colonyEntity);
            if (colonizedBody is not null && colonizedBody.Has<BodyEnvironmentComponent>()) {
                modifiers.RadiationModifier = ComputeRadiationModifier(colonizedBody.Get<BodyEnvironmentComponent>().RadiationLevel);
            }

            // StatusDefId is looked up through TryGetByAuroraId. An unknown id leaves both
            // political modifiers at their defaults.
            if (colonyEntity.Has<PoliticalStatusComponent>()
                && PoliticalStatusRegistry.TryGetByAuroraId(colonyEntity.Get<PoliticalStatusComponent>().StatusDefId, out PoliticalStatusDefinition politicalStatusDefinition)) {
                modifiers.PoliticalStatusProdMod = (float)politicalStatusDefinition.ProductionMod;
                modifiers.PoliticalStatusWealthMod = (float)politicalStatusDefinition.WealthMod;
            }

            if (colonyEntity.Has<ColonyUnrestComponent>()) {
                modifiers.UnrestModifier = (float)colonyEntity.Get<ColonyUnrestComponent>().UnrestModifier;
            }

            // Runs after every modifier is set, because GetIndustryMultiplier combines them into
            // one factor. Mining is calculated after the capacity fields are updated, so it sees
            // this tick's values.
            if (colonyEntity.Has<ColonyIndustryCapacityComponent>()) {
                ref ColonyIndustryCapacityComponent capacity = ref colonyEntity.Get<ColonyIndustryCapacityComponent>();
                double combinedModifier = modifiers.GetIndustryMultiplier();
                capacity.ConstructionCapacity = IndustryCapacityCalculator.ComputeConstructionCapacity(in capacity, raceRates, combinedModifier);
                capacity.OrdnanceCapacity = IndustryCapacityCalculator.ComputeOrdnanceCapacity(in capacity, raceRates, combinedModifier);
                capacity.FighterCapacity = IndustryCapacityCalculator.ComputeFighterCapacity(in capacity, raceRates, combinedModifier);
                capacity.RefineryCapacity = IndustryCapacityCalculator.ComputeRefineryCapacity(in capacity, raceRates, combinedModifier);
                capacity.MspCapacity = IndustryCapacityCalculator.ComputeMspCapacity(in capacity, raceRates, combinedModifier);
                MiningRateBreakdown miningBreakdown = MiningRateCalculator.Calculate(
                    world,
                    colonyEntity,
                    in capacity,
                    raceRates,
                    modifiers);
                capacity.MannedMiningModifier = miningBreakdown.MannedMiningModifier;
                capacity.AutomatedMiningModifier = miningBreakdown.AutomatedMiningModifier;
                capacity.OrbitalMiningRate = miningBreakdown.OrbitalRate;
                capacity.TotalMiningRate = miningBreakdown.TotalRate;
            }

            // Reads the capacity fields written just above, including TotalMiningRate.
            rates = ComputeProductionRates(world, colonyEntity, raceRates, modifiers);

            _pendingUpdates.Add((colonyId, modifiers, rates));
        });

        // Applies the queued results. Colonies whose entity vanished since the walk are skipped.
        for (int i = 0; i < _pendingUpdates.Count; i++) {
            (EntityId id, ColonyProductionModifiers modifiers, ColonyProductionRates rates) = _pendingUpdates[i];
            IEntityRef? updateEntity = world.GetEntity(id);
            if (updateEntity is not null) {
                updateEntity.Set(modifiers);
                updateEntity.Set(rates);
            }
        }
    }

    /// <summary>
    /// Builds the four rates from the capacity component. A colony without one gets default rates.
    /// Every rate is clamped to be non-negative.
    /// </summary>
    internal static ColonyProductionRates ComputeProductionRates(IWorld world, IEntityRef colonyEntity, in RaceProductionRates raceRates, in ColonyProductionModifiers modifiers) {
        if (!colonyEntity.Has<ColonyIndustryCapacityComponent>()) {
            return ColonyProductionRates.CreateDefault();
        }

        ref ColonyIndustryCapacityComponent capacity = ref colonyEntity.Get<ColonyIndustryCapacityComponent>();
        double miningRate = capacity.TotalMiningRate;
        // Mining is calculated directly only when no positive total is stored and the calculator
        // reports that rates were not computed yet. A stored zero that was already computed is
        // kept as it is.
        if (miningRate <= 0.0 && !MiningRateCalculator.HasComputedRates(in capacity)) {
            MiningRateBreakdown mining = MiningRateCalculator.Calculate(world, colonyEntity, in capacity, raceRates, modifiers);
            miningRate = mining.TotalRate;
        }

        // Research rate is labs × race research rate × research multiplier. For example, 3 labs at
        // rate 200 with a multiplier of 1.2 gives 720.
        return new ColonyProductionRates {
            IndustryRate = (float)Math.Max(0.0, capacity.ConstructionCapacity),
            MiningRate = (float)Math.Max(0.0, miningRate),
            ResearchRate = (float)(Math.Max(0.0, capacity.ResearchLabCount) * Math.Max(0.0, raceRates.ResearchRate) * modifiers.GetResearchMultiplier()),
            GroundTrainingRate = (float)Math.Max(0.0, capacity.GroundTrainingCapacity)
        };
    }

    /// <summary>
    /// Falls linearly from 1 at radiation 0 to 0 at radiation 10,000 and stays at 0 above that. A
    /// level of 2,500 gives 0.75. A negative level counts as 0, which gives 1.
    /// </summary>
    internal static float ComputeRadiationModifier(double radiationLevel) {
        return (float)Math.Max(0.0, 1.0 - Math.Max(0.0, radiationLevel) / 10000.0);
    }

    /// <summary>
    /// Sums facility count × workers per facility over all thirteen facility types, with negative
    /// counts treated as 0, and returns population divided by that sum, clamped to 0..1. For
    /// example, 10 factories × 50,000 plus 2 research labs × 500,000 need 1,500,000 workers. A
    /// population of 900,000 then gives 0.6.
    /// </summary>
    internal static float ComputeColonyEfficiency(
        IEntityRef colonyEntity,
        double populationCount,
        double factoryWorkers,
        double mineWorkers,
        double academyWorkers,
        double researchFacilityWorkers,
        double financialCentreWorkers,
        double ordnanceFactoryWorkers,
        double fighterFactoryWorkers,
        double fuelRefineryWorkers,
        double maintenanceFacilityWorkers,
        double automatedMineWorkers,
        double infrastructureWorkers,
        double conventionalIndustryWorkers,
        double groundForceConstructionComplexWorkers) {
        // A colony without a capacity component is treated as fully staffed.
        if (!colonyEntity.Has<ColonyIndustryCapacityComponent>()) {
            return 1f;
        }

        ref ColonyIndustryCapacityComponent capacity = ref colonyEntity.Get<ColonyIndustryCapacityComponent>();
        double workersRequired =
            (Math.Max(0.0, capacity.FactoryCount) * factoryWorkers) +
            (Math.Max(0.0, capacity.OrdnanceFactoryCount) * ordnanceFactoryWorkers) +
            (Math.Max(0.0, capacity.FighterFactoryCount) * fighterFactoryWorkers) +
            (Math.Max(0.0, capacity.FuelRefineryCount) * fuelRefineryWorkers) +
            (Math.Max(0.0, capacity.MaintenanceFacilityCount) * maintenanceFacilityWorkers) +
            (Math.Max(0.0, capacity.MineCount) * mineWorkers) +
            (Math.Max(0.0, capacity.AutomatedMineCount) * automatedMineWorkers) +
            (Math.Max(0.0, capacity.AcademyCount) * academyWorkers) +
            (Math.Max(0.0, capacity.ResearchLabCount) * researchFacilityWorkers) +
            (Math.Max(0.0, capacity.FinancialCentreCount) * financialCentreWorkers) +
            (Math.Max(0.0, capacity.InfrastructureCount) * infrastructureWorkers) +
            (Math.Max(0.0, capacity.ConventionalIndustryCount) * conventionalIndustryWorkers) +
            (Math.Max(0.0, capacity.GroundForceConstructionComplexCount) * groundForceConstructionComplexWorkers);

        // This check comes before the population check, so a colony with no facilities that need
        // workers gets 1 even when its population is 0.
        if (workersRequired <= 0.0) {
            return 1f;
        }

        if (populationCount <= 0.0) {
            return 0f;
        }

        return (float)Math.Clamp(populationCount / workersRequired, 0.0, 1.0);
    }

    /// <summary>
    /// Visits entities with a GameTimeComponent and reads the WealthComponent of those that have
    /// one. If several qualify, the last one visited wins. A non-positive value, or no such entity,
    /// gives 1.
    /// </summary>
    private float GetEconomicProdModifier(IWorld world) {
        float modifier = 1f;
        world.ForEach((EntityId id, ref GameTimeComponent _) => {
            IEntityRef? entity = world.GetEntity(id);
            if (entity is null || !entity.Has<WealthComponent>()) {
                return;
            }

            WealthComponent wealth = entity.Get<WealthComponent>();
            modifier = wealth.EconomicProdModifier > 0.0 ? (float)wealth.EconomicProdModifier : 1f;
        });
        return modifier;
    }

    /// <summary>
    /// Returns the colony's current leader in normalized form, or Invalid when no assignment
    /// component exists.
    /// </summary>
    private static EntityId GetAssignedLeader(IEntityRef colonyEntity) {
        if (!colonyEntity.Has<LeaderAssignmentTargetComponent>()) {
            return EntityId.Invalid;
        }

        return NormalizeEntityId(colonyEntity.Get<LeaderAssignmentTargetComponent>().CurrentLeader);
    }

    /// <summary>
    /// Tries, in order: the leader of the sector assigned to the colony's system for the owner
    /// race, then the system's SectorCommandComponent, then the system's own leader assignment. A
    /// sector that has the assignment component ends the search even if its leader is Invalid.
    /// </summary>
    private static EntityId ResolveSectorCommander(IWorld world, EntityId colonyId) {
        IEntityRef? colonyEntity = world.GetEntity(colonyId);
        // The owner race is Invalid when the colony component is absent, and it is still passed to
        // the sector resolver.
        EntityId ownerRaceId = colonyEntity?.Has<ColonyComponent>() == true ? NormalizeEntityId(colonyEntity.Get<ColonyComponent>().OwnerRaceId) : EntityId.Invalid;
        // No star system, or an unresolvable system entity, means no sector commander, so every
        // sector bonus falls back to its default.
        EntityId systemId = FleetFactory.ResolveSystemEntityId(world, colonyId);
        if (systemId == EntityId.Invalid) {
            return EntityId.Invalid;
        }

        IEntityRef? systemEntity = world.GetEntity(systemId);
        if (systemEntity is null) {
            return EntityId.Invalid;
        }

        IEntityRef? assignedSector = Colony.SectorAssignmentResolver.ResolveAssignedSectorEntity(world, systemId, ownerRaceId);
        if (assignedSector is not null && assignedSector.Has<LeaderAssignmentTargetComponent>()) {
            return NormalizeEntityId(assignedSector.Get<LeaderAssignmentTargetComponent>().CurrentLeader);
        }

        if (systemEntity.Has<SectorCommandComponent>()) {
            return NormalizeEntityId(systemEntity.Get<SectorCommandComponent>().SectorCommander);
        }

        return systemEntity.Has<LeaderAssignmentTargetComponent>()
            ? NormalizeEntityId(systemEntity.Get<LeaderAssignmentTargetComponent>().CurrentLeader)
            : EntityId.Invalid;
    }

    /// <summary>
    /// An Invalid leader gets the category's registry default instead of a lookup.
    /// </summary>
    private static float GetLeaderBonus(IWorld world, EntityId leaderId, int categoryId) {
        return leaderId == EntityId.Invalid
            ? LeaderBonusTypeRegistry.GetDefaultValue(categoryId)
            : LeaderBonusLookup.GetBonus(world, leaderId, categoryId);
    }

    /// <summary>
    /// Like GetLeaderBonus, but the bonus is taken at a fixed strength of 4.0.
    /// </summary>
    private static float GetSectorBonus(IWorld world, EntityId leaderId, int categoryId) {
        return leaderId == EntityId.Invalid
            ? LeaderBonusTypeRegistry.GetDefaultValue(categoryId)
            : LeaderBonusLookup.GetBonusAtStrength(world, leaderId, categoryId, 4.0f);
    }

    /// <summary>
    /// Invalid passes through unchanged. Any other id is rebuilt with the same Id and 0 as its
    /// second constructor argument, so ids from different components compare the same way.
    /// </summary>
    private static EntityId NormalizeEntityId(EntityId entityId) {
        return entityId == EntityId.Invalid
            ? EntityId.Invalid
            : new EntityId(entityId.Id, 0);
    }

    /// <summary>
    /// Canonical template first, then legacy, then the constant default. A template whose Workers
    /// is zero or negative is ignored. If the canonical factory template has 0 workers and the
    /// legacy one has 40,000, the result is 40,000.
    /// </summary>
    private double GetWorkerDemand(string canonicalId, string legacyId, int fallback) {
        if (_templates.TryGet(canonicalId, out IndustryTemplateDefinition canonical)
            && canonical.Workers > 0) {
            return canonical.Workers;
        }

        if (_templates.TryGet(legacyId, out IndustryTemplateDefinition legacy)
            && legacy.Workers > 0) {
            return legacy.Workers;
        }

        return fallback;
    }

}

/// <summary>
/// Gives colonies without a ColonyIndustryCapacityComponent a starting capacity, using a pending
/// seed request when there is one.
/// </summary>
[ModSystem(SystemGroup.PreSimulation)]
public sealed class ColonyStartupIndustrySeedingSystem : ISystem {
    /// <summary>
    /// Seeds one colony right away, outside the per-tick walk. It does nothing if capacity already
    /// exists, so repeated calls are harmless.
    /// </summary>
    internal static void ApplyIfMissing(IWorld world, IEntityRef colonyEntity) {
        if (colonyEntity.Has<ColonyIndustryCapacityComponent>()) {
            return;
        }

        bool hasRequest = colonyEntity.Has<ColonyStartupIndustrySeedRequestComponent>();
        // Without a request, a default request value is passed together with hasRequest false.
        ColonyStartupIndustrySeedRequestComponent request = hasRequest
            ? colonyEntity.Get<ColonyStartupIndustrySeedRequestComponent>()
            : default;

        // The capacity is set before the request is removed, and the request is removed only when
        // it existed.
        colonyEntity.Set(ColonyIndustryStartingLayout.CreateCapacity(world, colonyEntity, hasRequest, in request));
        if (hasRequest) {
            colonyEntity.Remove<ColonyStartupIndustrySeedRequestComponent>();
        }
    }

    /// <summary>
    /// Builds every missing capacity while walking the colonies, then sets the components and
    /// removes the requests afterwards.
    /// </summary>
    public void Update(IWorld world, GameTime time) {
        List<(EntityId id, ColonyIndustryCapacityComponent capacity, bool removeRequest)> toSeed = new();
        world.ForEach((EntityId id, ref ColonyComponent _) => {
            IEntityRef? entity = world.GetEntity(id);
            if (entity is null) {
                return;
            }

            if (entity.Has<ColonyIndustryCapacityComponent>()) {
                return;
            }

            // Whether a request existed is recorded with the capacity, so the apply loop removes
            // only requests that were actually read.
            bool hasRequest = entity.Has<ColonyStartupIndustrySeedRequestComponent>();
            ColonyStartupIndustrySeedRequestComponent request = hasRequest
                ? entity.Get<ColonyStartupIndustrySeedRequestComponent>()
                : default;

            // The capacity is created during the walk but attached only in the loop below.
            toSeed.Add((id, ColonyIndustryStartingLayout.CreateCapacity(world, entity, hasRequest, in request), hasRequest));
        });

        for (int i = 0; i < toSeed.Count; i++) {
            (EntityId id, ColonyIndustryCapacityComponent capacity, bool removeRequest) = toSeed[i];
            // An entity removed between the walk and this loop is skipped without seeding.
            IEntityRef? entity = world.GetEntity(id);
            if (entity is null) {
                continue;
            }

            entity.Set(capacity);
            if (removeRequest) {
                entity.Remove<ColonyStartupIndustrySeedRequestComponent>();
            }
        }
    }
}

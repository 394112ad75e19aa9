/*
 * Creates, resets and reports on game sessions held in the world. StartNewSession checks the
 * scenario id, restarts the simulation clock and clears the world. It then seeds game settings,
 * runs the scenario and applies the player's race choices. After that it generates survey
 * topology, applies home-system survey choices, queues and spawns starting NPRs, and finally
 * records the session as active. Session state lives in a SessionLifecycleComponent on one entity
 * that EnsureLifecycleEntity finds or creates, plus the process-wide ActiveSessionStartedAtUtc.
 * Every reader takes the first lifecycle component the world yields. Race overrides must run
 * before topology generation, and survey overrides after it.
 */
using Torlavan.Api;
using Torlavan.Api.Assets;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Colony;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Systems;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Naming;
using Torlavan4X.Core.Features.NamingPolicy;
using Torlavan4X.Core.Features.Npc;
using Torlavan4X.Core.Features.Race;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.Scenarios;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Features.Shipyard;
using Torlavan4X.Core.Features.SpaceMasterSpawn;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Survey.Systems;
using Torlavan4X.Core.Features.SystemGeneration.Systems;
using Torlavan4X.Core.Features.SystemView;
using System;
using System.Collections.Generic;

namespace Torlavan4X.Core;

/// <summary>
/// Session lifecycle authority. Stores the current session
/// envelope in world state and owns session-bound instance data creation and
/// reset.
///
/// Session data reset authority lives here.
/// </summary>
internal static class SessionLifecycleAuthority
{
    /// <summary>
    /// Used as the default scenario for StartNewSession and as the fallback in GetRestartScenarioId
    /// when no active scenario id is recorded.
    /// </summary>
    internal const string DefaultScenarioId = "p4x.sol_system";

    /// <summary>
    /// A static field rather than world state, so world snapshots and saves do not carry it.
    /// SetLifecycle sets it to the current UTC time when a session becomes active and to null when
    /// it goes inactive. MarkLoadedSaveActive stamps it with the load time.
    /// </summary>
    internal static DateTime? ActiveSessionStartedAtUtc;

    /// <summary>
    /// Multiplier applied to the population term of the mineral seed in SeedAuroraStartMinerals. At
    /// 1.0 that term equals ten units per million population.
    /// </summary>
    private const double AuroraMineralAvailability = 1.0;

    /// <summary>
    /// Clearing comes first so the lifecycle entity written by MarkInactive lands in the emptied
    /// world. TryClearWorld only logs a failed clear, so the session is still marked inactive even
    /// when Clear threw.
    /// </summary>
    internal static void ResetToInactiveSession(IFeatureContext featureContext)
    {
        TryClearWorld(featureContext);
        MarkInactive(featureContext.World);
    }

    internal static void StartNewSession(
        IFeatureContext featureContext,
        string scenarioId = DefaultScenarioId,
        GameSettingsComponent? gameSettings = null,
        RaceCreationRequest? raceRequest = null)
    {
        // An unknown scenario is refused before the running world is touched.
        var scenarios = featureContext.Registry.Get<ScenarioDefinition>();
        // The id is tried as given, then with every ':' replaced by '.'. For example,
        // "p4x:sol_system" passes if "p4x.sol_system" is registered. The id as given, not the
        // replaced form, is what ScenarioLoader.Run and SetLifecycle receive.
        if (!scenarios.TryGet(scenarioId, out _) && !scenarios.TryGet(scenarioId.Replace(':', '.'), out _))
            throw new KeyNotFoundException($"Scenario '{scenarioId}' not found in registry.");

        // Every new session starts its clock at 0, so it does not inherit the previous game's
        // elapsed time; the speed is left as the caller set it.
        ((featureContext as IFeatureServiceContext)?.Services?.GetService(typeof(IGameLoop)) as IGameLoop)?.RestoreSimulationClock(0);

        // The world is cleared only after the scenario id has passed the check above. A failed
        // clear is logged, not thrown, so the steps below then run against whatever the world
        // still holds.
        TryClearWorld(featureContext);

        // Reset the system view cache when a concrete session starts, before
        // scenario entities are created and survey topology is generated.
        SystemViewContext.Reset();
        // The event and combat logs are not part of the world; a new session starts them empty.
        Torlavan4X.Core.Features.EventLog.EventLogFeature.ClearLog();
        Torlavan4X.Core.Features.Combat.CombatFeature.ClearCombatLog();

        // Seed the session's GameSettingsComponent before scenario runs so that
        // starting NPR counts and other NPR settings are available during scenario
        // setup and post-survey processing.
        EnsureGameSettingsEntity(featureContext.World, gameSettings);

        // By this point the settings entity exists, so scenario code can read NPR counts from it.
        // The adapter hands the scenario the same world, registry, catalog, assets and logger as
        // the feature context.
        ScenarioLoader.Run(new FeatureScenarioContext(featureContext), scenarioId);
        // Apply race overrides BEFORE survey generation so that the homeworld
        // system is always included in the generated survey topology.
        if (raceRequest != null)
        {
            ApplyRaceOverrides(featureContext, raceRequest);
        }
        SinglePlayerIdentityFixup.TryNormalizeLocalUserPlayerId(featureContext);
        // ApplyRaceOverrides removes the stored per-race-name naming policy when any theme was
        // picked. That is why the configured policies applied here do not overwrite the start-game
        // theme choices.
        DefaultNamingPolicyService.ApplyConfiguredPolicies(featureContext);
        EnsureSurveyTopologyGenerated(featureContext);
        // Apply survey-completion overrides AFTER topology generation so that
        // the home system's survey locations and grav-survey states already
        // exist in the world (ApplyRaceOverridesPostSurvey assumes this).
        if (raceRequest != null)
        {
            ApplyRaceOverridesPostSurvey(featureContext, raceRequest);
        }

        // Spawn starting NPRs immediately after topology is ready so they
        // exist before the new game view is returned.
        CreateStartingNprs(featureContext);
        // CreateStartingNprs only queues spawn requests; they are processed here, still before the
        // session is marked active.
        NprSpawner.ProcessPendingSpawns(featureContext.World);

        // The lifecycle records the scenario id exactly as the caller passed it and stamps
        // ActiveSessionStartedAtUtc.
        SetLifecycle(featureContext.World, hasActiveSession: true, scenarioId);

        // Stagecraft's reset goes back to the world as the session started.
        if (Torlavan4X.Core.Features.Stagecraft.StagecraftFeature.Registry != null)
        {
            // The snapshot is taken last, so the saved fixture already holds the active lifecycle
            // component, the spawned NPRs and the survey topology. When the Stagecraft registry is
            // null, no fixture is saved.
            Torlavan4X.Core.Features.Stagecraft.StagecraftFeature.Fixtures.Save(
                Torlavan4X.Core.Features.Stagecraft.Verbs.ResetVerb.ScenarioStartFixture,
                featureContext.World.CreateSnapshot());
        }
    }

    /// <summary>
    /// Finds the race owned by the human player and rewrites its race, species, starting-resource,
    /// auto-assign and naming components from the request. It then rewrites the homeworld colony's
    /// name, population, installations and stockpiles. Finally it runs start-level zeroing, tech
    /// pruning, wealth seeding and mineral seeding. Without a human race nothing changes. Without a
    /// homeworld colony, the race-level changes stay but none of the homeworld or seeding steps
    /// run.
    /// </summary>
    private static void ApplyRaceOverrides(IFeatureContext featureContext, RaceCreationRequest request)
    {
        var world = featureContext.World;

        // Locate the race entity. Human races are the race whose OwnerPlayerId
        // points to a PlayerComponent with IsHuman = true.
        var raceEntityId = default(EntityId);
        RaceComponent raceComp = default;
        bool foundRace = false;
        // ForEach cannot be broken out of, so the foundRace flag makes every later callback return
        // at once and the first match wins. A race with an Invalid owner, a missing owner or a
        // non-human player owner is skipped.
        world.ForEach<RaceComponent>((id, ref rc) =>
        {
            if (foundRace) return;
            if (rc.OwnerPlayerId == EntityId.Invalid) return;
            var owner = world.GetEntity(rc.OwnerPlayerId);
            if (owner is null || !owner.Has<PlayerComponent>()) return;
            if (!owner.Get<PlayerComponent>().IsHuman) return;
            raceEntityId = id;
            raceComp = rc;
            foundRace = true;
        });

        if (!foundRace)
        {
            featureContext.Logger.Warn(
                "Race",
                "ApplyRaceOverrides: No player race entity found. Overrides will not be applied.");
            return;
        }

        featureContext.Logger.Debug(
            "Race",
            $"ApplyRaceOverrides: Found race entity [{raceEntityId}] '{raceComp.Name}'.");
        // The entity was just yielded by ForEach, so it is expected to resolve here.
        var raceEntity = world.GetEntity(raceEntityId)!;

        // --- 1. Update RaceComponent ---
        raceComp.Name = request.RaceName;
        raceComp.PluralName = request.ShortName;
        raceComp.StartingLevel = request.StartingLevel;
        // The edited copy only reaches the entity through Set.
        raceEntity.Set(raceComp);
        // A new MetadataComponent replaces the old one, so it carries only the race name and every
        // other field takes its default value.
        raceEntity.Set(new MetadataComponent { Name = request.RaceName });

        // --- 2. Update SpeciesComponent (if required by Economy feature) ---
        if (raceEntity.Has<SpeciesComponent>())
        {
            var speciesComp = raceEntity.Get<SpeciesComponent>();
            speciesComp.IdealGravity = request.Gravity;
            speciesComp.GravityTolerance = request.GravityTolerance;
            // Derive Min/Max from ideal ± tolerance
            speciesComp.MinGravity = request.Gravity - request.GravityTolerance;
            // For Gravity 1.0 and tolerance 0.3 this gives MinGravity 0.7 and MaxGravity 1.3. A
            // tolerance larger than the ideal gives a negative minimum.
            speciesComp.MaxGravity = request.Gravity + request.GravityTolerance;
            speciesComp.IdealTemperature = request.IdealTemperatureKelvin;
            speciesComp.TemperatureTolerance = request.TemperatureTolerance;
            speciesComp.IdealOxygen = request.IdealOxygen;
            speciesComp.OxygenTolerance = request.OxygenTolerance;
            speciesComp.MaxPressure = request.MaxPressure;

            // Behavioural psychology from the wizard.
            speciesComp.Determination = request.Determination;
            speciesComp.Militancy = request.Militancy;
            speciesComp.Xenophobia = request.Xenophobia;
            speciesComp.Diplomacy = request.Diplomacy;
            speciesComp.Expansionism = request.Expansionism;
            speciesComp.Trade = request.Trade;
            speciesComp.Translation = request.Translation;
            speciesComp.OfficerGraduationAge = request.OfficerGraduationAge;

            // Economic modifiers — wired in alongside psychology.
            speciesComp.GrowthModifier = request.GrowthModifier;
            speciesComp.DensityModifier = request.DensityModifier;
            speciesComp.ResearchRateModifier = request.ResearchModifier;
            speciesComp.ProductionRateModifier = request.ProductionModifier;

            raceEntity.Set(speciesComp);
        }

        // --- 2b / 2c. Starting resources and auto-assign rules are updated
        //         only when the race already carries those components.

        // 2b. RaceStartingResourcesComponent — tech + BP + fuel/MSP starting stockpiles.
        if (raceEntity.Has<RaceStartingResourcesComponent>())
        {
            var resources = raceEntity.Get<RaceStartingResourcesComponent>();
            // FuelStockpile and MspStockpile are stored here on the race and are also applied to
            // the homeworld reserves further down.
            resources.TechPoints = request.TechPoints;
            resources.ShipBuildPoints = request.ShipBuildPoints;
            resources.FuelStockpile = request.FuelStockpile;
            resources.MspStockpile = request.MspStockpile;
            raceEntity.Set(resources);
        }

        // 2c. RaceAutoAssignComponent.
        if (raceEntity.Has<RaceAutoAssignComponent>())
        {
            var auto = raceEntity.Get<RaceAutoAssignComponent>();
            auto.AutoAssignCommanders = request.AutoAssignTechPoints;
            raceEntity.Set(auto);
        }

        // 2d. DefaultNamingPolicyComponent — system / class / name / rank themes
        //     from the start-game picks.
        var request_systemTheme = ResolveTheme(featureContext.Registry, request.SystemThemeId);
        // Each handle is -1 when the request leaves that id blank. The checks below treat any
        // negative handle as no pick.
        var request_classTheme  = ResolveTheme(featureContext.Registry, request.ClassThemeId);
        var request_nameTheme   = ResolveTheme(featureContext.Registry, request.NameThemeId);
        // Rank themes are resolved through their own registry lookup, separate from the system,
        // class and name themes.
        var request_rankTheme   = ResolveRankTheme(featureContext.Registry, request.RankThemeId);
        // Themes picked here replace the policy an earlier game stored for a race of this name,
        // which ApplyConfiguredPolicies would otherwise put back over them.
        if (request_systemTheme >= 0 || request_classTheme >= 0 || request_nameTheme >= 0 || request_rankTheme >= 0)
            featureContext.ModSettings.GetSettings<Configuration.CoreModSettings>("torlavan4x.core").NamingPolicyByRaceName.Remove(request.RaceName);

        // A blank rank theme keeps the rank profile the scenario gave the race (its fallback is
        // the first registered theme), so the race still has ranks.
        var rankThemeForComponent = request_rankTheme < 0 && raceEntity.Has<FactionRankProfileComponent>()
            ? raceEntity.Get<FactionRankProfileComponent>().RankThemeHandle
            : request_rankTheme;
        // The whole naming policy is replaced. Ship names, colony names and leader first names get
        // -1, and leader names use sequential numbering. For example, with a blank rank id and an
        // existing rank profile holding handle 3, both this component and the rank profile below
        // get 3. With a blank rank id and no profile, both get -1.
        raceEntity.Set(new DefaultNamingPolicyComponent
        {
            ShipClassThemeHandle = request_classTheme,
            ShipNameThemeHandle = -1,
            ColonyNameThemeHandle = -1,
            RaceNameThemeHandle = request_systemTheme,
            LeaderFirstNameThemeHandle = -1,
            LeaderLastNameThemeHandle = request_nameTheme,
            LeaderUseSequential = true,
            RankThemeHandle = rankThemeForComponent,
        });

        // FactionRankProfileComponent — faction-level rank profile override.
        raceEntity.Set(new FactionRankProfileComponent
        {
            RankThemeHandle = rankThemeForComponent,
        });

        // --- 3. Update the homeworld colony entity ---
        var homeworldId = default(EntityId);
        // The homeworld is the first HomeworldTag body whose colony belongs to this race.
        // default(EntityId) doubles as the not-found marker, and owners are compared by full
        // EntityId equality.
        world.ForEach<HomeworldTag>((bodyId, ref tag) =>
        {
            if (homeworldId != default(EntityId)) return;
            var body = world.GetEntity(bodyId);
            if (body is not null
                && body.Has<ColonyComponent>()
                && body.Get<ColonyComponent>().OwnerRaceId == raceEntityId)
            {
                homeworldId = bodyId;
            }
        });

        if (homeworldId == default(EntityId))
        {
            featureContext.Logger.Warn(
                "Race",
                $"ApplyRaceOverrides: No homeworld colony found for race [{raceEntityId}]. Installations/population will not be overridden.");
            return;
        }

        featureContext.Logger.Debug(
            "Race",
            $"ApplyRaceOverrides: Found homeworld [{homeworldId}].");
        var homeworld = world.GetEntity(homeworldId)!;

        // Update homeworld name if specified
        if (!string.IsNullOrWhiteSpace(request.HomeworldName) && homeworld.Has<MetadataComponent>())
        {
            var metadata = homeworld.Get<MetadataComponent>();
            metadata.Name = request.HomeworldName;
            homeworld.Set(metadata);
        }

        // Update population
        if (request.PopulationMillions > 0 && homeworld.Has<PopulationComponent>())
        {
            // Only a positive PopulationMillions replaces the scenario's population; zero or less
            // keeps it. For 12.5 the product is computed as a double, 12,500,000.0, and truncated
            // to a long by the cast.
            var pop = homeworld.Get<PopulationComponent>();
            // Population is stored as a raw head count.
            pop.Count = (long)(request.PopulationMillions * 1_000_000L);
            homeworld.Set(pop);
        }

        // Update installations
        if (homeworld.Has<ColonyIndustryCapacityComponent>())
        {
            // Unlike population, every installation count is assigned even when the request holds
            // 0. ApplyNonTnStartZeroing below may then overwrite some of these counts, depending
            // on the starting level.
            ref var cap = ref homeworld.Get<ColonyIndustryCapacityComponent>();
            cap.FactoryCount = request.ConstructionFactories;
            cap.OrdnanceFactoryCount = request.OrdnanceFactories;
            cap.FighterFactoryCount = request.FighterFactories;
            cap.MineCount = request.Mines;
            cap.AutomatedMineCount = request.AutomatedMines;
            cap.FuelRefineryCount = request.FuelRefineries;
            cap.FinancialCentreCount = request.FinancialCentres;
            cap.MaintenanceFacilityCount = request.MaintenanceFacilities;
            cap.GroundForceConstructionComplexCount = request.GroundForceConstructionComplexes;
            cap.TrackingStationCount = request.DeepSpaceTrackingStations;
            cap.AcademyCount = request.MilitaryAcademies;
            cap.ResearchLabCount = request.ResearchFacilities;
            cap.ConventionalIndustryCount = request.ConventionalIndustry;
            cap.InfrastructureCount = request.Infrastructure;
            homeworld.Set(cap);
        }

        // Update stockpiles
        if (request.FuelStockpile > 0)
        {
            // A zero or negative request leaves the existing reserve untouched. A newly created
            // reserve has fuel production enabled. For Elevated, PreIndustrial and Conservative
            // starts, ApplyNonTnStartZeroing sets this amount back to 0 right after.
            if (!homeworld.Has<ColonyFuelReserves>())
            {
                homeworld.Set(new ColonyFuelReserves
                {
                    FuelAmount = request.FuelStockpile,
                    FuelProductionEnabled = true
                });
            }
            else
            {
                var fuel = homeworld.Get<ColonyFuelReserves>();
                fuel.FuelAmount = request.FuelStockpile;
                homeworld.Set(fuel);
            }
        }

        // Follows the same rules as fuel: a positive request sets or creates the MSP stockpile
        // with production enabled, and the three non-TN start levels zero it again below.
        if (request.MspStockpile > 0)
        {
            if (!homeworld.Has<ColonyMSPStockpile>())
            {
                homeworld.Set(new ColonyMSPStockpile
                {
                    MSPAmount = request.MspStockpile,
                    MSPProductionEnabled = true
                });
            }
            else
            {
                var msp = homeworld.Get<ColonyMSPStockpile>();
                msp.MSPAmount = request.MspStockpile;
                homeworld.Set(msp);
            }
        }

        // Apply non-trans-Newtonian start zeroing before the economic seeds run,
        // then prune tech records, seed opening wealth and seed the homeworld
        // mineral stockpiles.
        ApplyNonTnStartZeroing(world, raceEntityId, homeworld, request.StartingLevel);
        // Tech pruning does not depend on the race or homeworld. It acts only on completed-tech
        // records that belong to no race.
        PruneNonGrantUniversalTechRecords(world, featureContext.Registry, request.StartingLevel);

        // Wealth is seeded after zeroing, so for a pre-industrial start opening wealth is computed
        // from zeroed financial centres and industry.
        SeedAuroraStartWealth(world, raceEntityId, homeworld);

        // The mineral seed depends only on the requested population, whatever the starting level.
        SeedAuroraStartMinerals(
            world,
            featureContext.Registry, homeworld, request.PopulationMillions);
    }

    /// <summary>
    /// Does nothing unless the starting level is Elevated, PreIndustrial or Conservative. It
    /// destroys completed-technology entities whose RaceId is 0. Elevated and Conservative keep
    /// those whose handle is in the conventional technology set; PreIndustrial keeps none of them.
    /// Records tied to a race are left alone.
    /// </summary>
    internal static void PruneNonGrantUniversalTechRecords(
        IWorld world,
        IGameRegistry registry,
        RaceStartingLevel startingLevel)
    {
        if (startingLevel is not (RaceStartingLevel.Elevated
            or RaceStartingLevel.PreIndustrial
            or RaceStartingLevel.Conservative))
        {
            return;
        }

        // Remove race-less completed-tech records, keeping conventional-tech
        // grants for the starting levels that receive them.
        HashSet<int>? grantHandles = null;
        if (startingLevel is RaceStartingLevel.Elevated or RaceStartingLevel.Conservative)
        {
            grantHandles = new HashSet<int>(
                TechnologyRegistry.GetConventionalTechnologies(registry, 0, 0));
        }

        // Ids are collected first and destroyed after ForEach returns, so entities are not removed
        // from the set while it is being iterated.
        var toDestroy = new List<EntityId>();
        world.ForEach<CompletedTechnologyComponent>((id, ref completed) =>
        {
            if (completed.RaceId != 0)
            {
                return;
            }

            // A technology id the registry cannot resolve gives a negative handle. Such a record
            // is destroyed even at levels that keep conventional grants.
            int handle = TechnologyRegistry.GetTechHandle(registry, completed.TechnologyId.ToString());
            if (grantHandles is not null && handle >= 0 && grantHandles.Contains(handle))
            {
                return;
            }

            toDestroy.Add(id);
        });

        for (int i = 0; i < toDestroy.Count; i++)
        {
            world.DestroyEntity(toDestroy[i]);
        }
    }

    /// <summary>
    /// Applies to the same three starting levels as the pruning. All of them lose logistics
    /// infrastructure and their fuel and MSP amounts. PreIndustrial also loses every production
    /// count, spaceports, naval HQs and all its shipyards. Elevated and Conservative get exactly
    /// one spaceport and one naval HQ, whatever count the homeworld had. Their homeworld yards are
    /// also replaced with one Naval and one Commercial yard.
    /// </summary>
    internal static void ApplyNonTnStartZeroing(
        IWorld world,
        EntityId raceEntityId,
        IEntityRef homeworld,
        RaceStartingLevel startingLevel)
    {
        if (startingLevel is not (RaceStartingLevel.Elevated
            or RaceStartingLevel.PreIndustrial
            or RaceStartingLevel.Conservative))
        {
            return;
        }
        // Only the PreIndustrial level takes the harsher branches below; Elevated and Conservative
        // share the other path.
        bool isPreIndustrial = startingLevel == RaceStartingLevel.PreIndustrial;

        // --- Industry capacities, fuel refineries, MSP fuel reserve ---
        if (homeworld.Has<ColonyIndustryCapacityComponent>())
        {
            ref var cap = ref homeworld.Get<ColonyIndustryCapacityComponent>();
            // Logistics infrastructure is cleared for these starts.
            cap.InfrastructureCount = 0;
            cap.MassDriverCount = 0;
            cap.RefuellingStationCount = 0;
            cap.CargoShuttleStationCount = 0;
            cap.OrdnanceTransferStationCount = 0;

            if (isPreIndustrial)
            {
                // Pre-industrial starts lose every production capacity.
                cap.FactoryCount = 0;
                cap.OrdnanceFactoryCount = 0;
                cap.FighterFactoryCount = 0;
                cap.MineCount = 0;
                cap.AutomatedMineCount = 0;
                cap.FuelRefineryCount = 0;
                cap.FinancialCentreCount = 0;
                cap.ConventionalIndustryCount = 0;
                cap.ResearchLabCount = 0;
                cap.MaintenanceFacilityCount = 0;
                cap.AcademyCount = 0;
                cap.GroundForceConstructionComplexCount = 0;
                cap.TrackingStationCount = 0;
                cap.SpaceportCount = 0;
                cap.NavalHQCount = 0;
            }
            else
            {
                // Other starts keep their industry plus a spaceport and naval HQ.
                cap.SpaceportCount = 1;
                cap.NavalHQCount = 1;
            }

            homeworld.Set(cap);
        }

        if (homeworld.Has<ColonyFuelReserves>())
        {
            // Only the amount is zeroed; the production-enabled flag keeps its value.
            ref var fuelReserves = ref homeworld.Get<ColonyFuelReserves>();
            fuelReserves.FuelAmount = 0;
            homeworld.Set(fuelReserves);
        }

        if (homeworld.Has<ColonyMSPStockpile>())
        {
            ref var mspReserves = ref homeworld.Get<ColonyMSPStockpile>();
            mspReserves.MSPAmount = 0;
            homeworld.Set(mspReserves);
        }

        // Yards owned by the race on the homeworld body are removed. Pre-industrial
        // starts get none; all other starts get a new Naval plus Commercial yard.
        var colonyId = new EntityId(homeworld.Id.Id, 0);
        // The colony id reuses the homeworld body's Id with a zero second part. Yards are matched
        // on the Id parts alone, so a yard is removed whatever the second part of its colony or
        // race id is.
        var toDestroy = new List<EntityId>();
        world.ForEach<Torlavan4X.Core.Features.Shipyard.Components.Shipyard>((id, ref yard) =>
        {
            if (yard.ColonyId.Id == colonyId.Id && yard.RaceId.Id == raceEntityId.Id)
            {
                toDestroy.Add(id);
            }
        });
        for (int i = 0; i < toDestroy.Count; i++)
        {
            world.DestroyEntity(toDestroy[i]);
        }

        if (!isPreIndustrial)
        {
            // The naval yard keeps whatever capacity ShipyardEntityFactory gives it; only the
            // commercial yard's capacity is set here.
            var navalYard = ShipyardEntityFactory.CreateShipyard(world, colonyId, raceEntityId, ShipyardType.Naval);
            ShipyardCommandSupport.ApplyEntityName(world.GetEntity(navalYard)!, ShipyardCommandSupport.GenerateShipyardName(homeworld, ShipyardType.Naval));

            // Commercial yard starts with a capacity of 10,000.
            var commercialYard = ShipyardEntityFactory.CreateShipyard(
                world, colonyId, raceEntityId, ShipyardType.Commercial);
            var commercialYardRef = world.GetEntity(commercialYard);
            // The commercial yard is named and resized only if its entity resolves and carries a
            // Shipyard component.
            if (commercialYardRef is not null && commercialYardRef.Has<Torlavan4X.Core.Features.Shipyard.Components.Shipyard>())
            {
                ShipyardCommandSupport.ApplyEntityName(commercialYardRef, ShipyardCommandSupport.GenerateShipyardName(homeworld, ShipyardType.Commercial));
                ref var commercialYardState = ref commercialYardRef.Get<Torlavan4X.Core.Features.Shipyard.Components.Shipyard>();
                commercialYardState.Capacity = 10000;
                commercialYardRef.Set(commercialYardState);
            }
        }
    }

    /// <summary>
    /// Opening wealth is one year of worker tax plus financial-centre income, scaled by the
    /// colony's wealth multiplier. The creation rate falls back to 100 when the wealth entity has
    /// no WealthComponent or its rate is zero or less. For example, tax 400 and centre income 100
    /// with multiplier 1.2 give 600. A negative multiplier gives 0. It returns early if the
    /// homeworld lacks capacity or colony data, or no wealth entity can be ensured.
    /// </summary>
    internal static void SeedAuroraStartWealth(
        IWorld world,
        EntityId raceEntityId,
        IEntityRef homeworld)
    {
        if (!homeworld.Has<ColonyIndustryCapacityComponent>() || !homeworld.Has<ColonyComponent>())
        {
            return;
        }

        var capacity = homeworld.Get<ColonyIndustryCapacityComponent>();
        var wealthEntity = WealthEntityResolver.EnsureForRace(world, raceEntityId);
        if (wealthEntity is null)
        {
            return;
        }

        double wealthCreationRate = wealthEntity.Has<WealthComponent>()
            ? wealthEntity.Get<WealthComponent>().WealthCreationRate
            : 100.0;
        if (wealthCreationRate <= 0)
        {
            wealthCreationRate = 100.0;
        }

        double annualWorkerTax = WealthGenerationSystem.ComputeAnnualWorkerTax(capacity, wealthCreationRate);
        double annualFinancialCentreIncome = WealthGenerationSystem.ComputeAnnualFinancialCentreIncome(capacity, wealthCreationRate);
        double wealthMultiplier = ColonyProductionModifiers.FromEntity(homeworld).GetWealthMultiplier();
        double openingWealth =
            (annualWorkerTax + annualFinancialCentreIncome) * Math.Max(0.0, wealthMultiplier);

        WealthLedger.Initialize(wealthEntity, openingWealth, 0L);
    }

    /// <summary>
    /// Sets the homeworld stockpile of every registered GameResource to the same seed amount.
    /// Existing stockpile entities for the colony are reused and new ones are created for the rest.
    /// Zero or negative population seeds nothing.
    /// </summary>
    internal static void SeedAuroraStartMinerals(
        IWorld world,
        IGameRegistry registry,
        IEntityRef homeworld,
        double populationMillions)
    {
        // Credit the homeworld stockpile with a starting amount of every mineral,
        // scaled by population, so construction orders can draw on real mass.
        if (populationMillions <= 0)
        {
            return;
        }

        // Stockpiles are matched on this colony id with full equality, so the second part must be
        // 0 to match.
        var colonyId = new EntityId(homeworld.Id.Id, 0);

        // Seed amount: ten per million population (times availability), with a
        // floor of two per million population.
        double fertileSeed = Math.Max(
            (populationMillions / 4.0) * 40.0 * AuroraMineralAvailability,
            populationMillions * 2.0);

        // Gather existing stockpiles so we don't destroy ones created by other features.
        var registry_mineral = registry.Get<GameResource>();
        var existing = new Dictionary<int, EntityId>();
        // If several stockpiles share a resource handle, the dictionary keeps the last one
        // visited, so only that one is updated below.
        world.ForEach<ColonyStockpileComponent>((id, ref stock) =>
        {
            if (stock.ColonyId == colonyId)
            {
                existing[stock.ResourceHandle] = id;
            }
        });

        // Resources with a blank id or no registry index are skipped. Existing amounts are
        // replaced, not added to, and existing Reserve values are left as they were.
        foreach (var resource in registry_mineral.GetAll())
        {
            if (string.IsNullOrWhiteSpace(resource.Id))
            {
                continue;
            }

            var resourceHandle = registry_mineral.GetIndex(resource.Id);
            if (resourceHandle < 0)
            {
                continue;
            }

            if (existing.TryGetValue(resourceHandle, out var stockId))
            {
                var stockRef = world.GetEntity(stockId);
                if (stockRef is not null && stockRef.Has<ColonyStockpileComponent>())
                {
                    ref var stock = ref stockRef.Get<ColonyStockpileComponent>();
                    // The new amount is written through the reference Get returns.
                    stock.Amount = fertileSeed;
                }
            }
            else
            {
                var newEntity = world.CreateEntity();
                newEntity.Set(new ColonyStockpileComponent
                {
                    ColonyId = colonyId,
                    ResourceHandle = resourceHandle,
                    Amount = fertileSeed,
                    Reserve = 0.0,
                });
            }
        }
    }

    /// <summary>
    /// A blank id returns -1 without a registry lookup; other ids return whatever handle the
    /// naming-theme registry gives.
    /// </summary>
    private static int ResolveTheme(IGameRegistry registry, string themeId)
    {
        if (string.IsNullOrWhiteSpace(themeId))
            return -1;

        return NamingThemeRegistry.GetThemeHandle(registry, themeId);
    }

    /// <summary>
    /// Works like ResolveTheme but uses the rank-theme lookup.
    /// </summary>
    private static int ResolveRankTheme(IGameRegistry registry, string themeId)
    {
        if (string.IsNullOrWhiteSpace(themeId))
            return -1;

        return NamingThemeRegistry.GetRankThemeHandle(registry, themeId);
    }

    /// <summary>
    /// Applies post-survey-completion overrides based on request flags.
    /// Called AFTER EnsureSurveyTopologyGenerated creates the survey locations
    /// and grav-survey states that these overrides reference.
    /// </summary>
    private static void ApplyRaceOverridesPostSurvey(IFeatureContext featureContext, RaceCreationRequest request)
    {
        // Nothing is done unless at least one survey flag is set.
        if (!request.HomeSystemGravSurveyed && !request.HomeSystemGeoSurveyed)
            return;

        var world = featureContext.World;

        // Find the human player's race entity.
        long raceId = 0;
        // The race is tracked by its bare Id, with 0 meaning not found. As in ApplyRaceOverrides,
        // the first race owned by a human player wins.
        world.ForEach<RaceComponent>((id, ref rc) =>
        {
            if (raceId != 0) return;
            if (rc.OwnerPlayerId == EntityId.Invalid) return;
            var owner = world.GetEntity(rc.OwnerPlayerId);
            if (owner is not null && owner.Has<PlayerComponent>() && owner.Get<PlayerComponent>().IsHuman)
                raceId = id.Id;
        });
        if (raceId == 0) return;

        // Find the homeworld body and determine its parent system root.
        var homeworldId = default(EntityId);
        world.ForEach<HomeworldTag>((bodyId, ref tag) =>
        {
            if (homeworldId != default(EntityId)) return;
            var body = world.GetEntity(bodyId);
            if (body is not null
                && body.Has<ColonyComponent>()
                && body.Get<ColonyComponent>().OwnerRaceId.Id == raceId)
            {
                homeworldId = bodyId;
            }
        });
        if (homeworldId == default(EntityId)) return;

        // A result of 0 stops the whole method, so neither survey flag is applied.
        long homeSystemId = FindSystemRoot(world, homeworldId);
        if (homeSystemId == 0) return;

        // --- HomeSystemGravSurveyed ---
        if (request.HomeSystemGravSurveyed)
        {
            // Mark existing progress entities for locations in this system as complete.
            world.ForEach<GravSurveyProgressComponent>((progressId, ref progress) =>
            {
                // Only this faction's unfinished progress is touched. Location ids are stored as
                // bare Ids and rebuilt with a zero second part, and the location must resolve to
                // the same system root.
                if (progress.FactionEntityId != raceId) return;
                if (progress.Completed) return;
                var locRef = world.GetEntity(new EntityId(progress.LocationEntityId, 0));
                if (locRef is null) return;
                if (FindSystemRoot(world, new EntityId(progress.LocationEntityId, 0)) != homeSystemId) return;
                // 999999.0 is written as the accumulated points of a forced completion.
                progress.PointsAccumulated = 999999.0;
                progress.Completed = true;
                world.GetEntity(progressId)!.Set(progress);
            });

            // Create progress entities for any location in the home system that
            // doesn't already have one for this faction.
            var existingProgressLocations = new HashSet<long>();
            // This pass runs after the completion pass and counts all of the faction's progress
            // entries, finished or not. Locations that already have an entry are therefore not
            // duplicated below.
            world.ForEach<GravSurveyProgressComponent>((_, ref p) =>
            {
                if (p.FactionEntityId == raceId)
                    existingProgressLocations.Add(p.LocationEntityId);
            });
            world.ForEach<SurveyLocationComponent>((locationId, ref loc) =>
            {
                if (loc.SystemEntityId != homeSystemId) return;
                if (existingProgressLocations.Contains(locationId.Id)) return;
                world.CreateEntity().Set(new GravSurveyProgressComponent
                {
                    FactionEntityId = raceId,
                    LocationEntityId = locationId.Id,
                    PointsAccumulated = 999999.0,
                    Completed = true,
                });
            });

            // Set SurveyComplete on the system state.
            bool systemStateFound = false;
            // Every matching system state is flagged through the ref parameter. A fresh state with
            // zero surveyed locations is created only when none matched.
            world.ForEach<GravSurveySystemStateComponent>((_, ref state) =>
            {
                if (state.FactionEntityId != raceId) return;
                if (state.SystemEntityId != homeSystemId) return;
                state.SurveyComplete = true;
                systemStateFound = true;
            });
            if (!systemStateFound)
            {
                world.CreateEntity().Set(new GravSurveySystemStateComponent
                {
                    FactionEntityId = raceId,
                    SystemEntityId = homeSystemId,
                    LocationsSurveyed = 0,
                    SurveyComplete = true,
                });
            }
        }

        // --- HomeSystemGeoSurveyed ---
        if (request.HomeSystemGeoSurveyed)
        {
            // Bodies and moons that belong to the home system.
            var homeSystemBodies = new HashSet<long>();
            // Home-system membership is decided by walking each orbiting entity up to its root.
            // This works for moons as well as planets.
            world.ForEach<OrbitComponent>((bodyId, ref orbit) =>
            {
                if (FindSystemRoot(world, bodyId) == homeSystemId)
                    homeSystemBodies.Add(bodyId.Id);
            });

            // Set all existing progress entities for home-system bodies to completed.
            world.ForEach<GeoSurveyProgressComponent>((progressId, ref progress) =>
            {
                if (progress.FactionEntityId != raceId) return;
                if (progress.Completed) return;
                if (!homeSystemBodies.Contains(progress.BodyEntityId)) return;
                // Existing progress gets the fixed 999999.0 whatever the body's PointsRequired;
                // only newly created entries below use the larger of the two.
                progress.PointsAccumulated = 999999.0;
                progress.Completed = true;
                world.GetEntity(progressId)!.Set(progress);
            });

            // Create a completed progress entity for any home-system body that
            // doesn't already have one for this faction.
            world.ForEach<GeoSurveyStateComponent>((bodyId, ref state) =>
            {
                if (!homeSystemBodies.Contains(bodyId.Id)) return;

                bool hasProgress = false;
                world.ForEach<GeoSurveyProgressComponent>((_, ref p) =>
                {
                    if (p.FactionEntityId == raceId && p.BodyEntityId == bodyId.Id)
                        hasProgress = true;
                });
                if (!hasProgress)
                {
                    // Math.Max keeps the stored points at or above the requirement. For example,
                    // PointsRequired 1,500,000 stores 1,500,000, while 2000 stores 999999.
                    world.CreateEntity().Set(new GeoSurveyProgressComponent
                    {
                        FactionEntityId = raceId,
                        BodyEntityId = bodyId.Id,
                        PointsAccumulated = Math.Max(999999.0, state.PointsRequired),
                        Completed = true,
                    });
                }
            });
        }
    }

    /// <summary>
    /// Walks up the OrbitComponent parent chain until the root system entity.
    /// </summary>
    private static long FindSystemRoot(IWorld world, EntityId entityId)
    {
        // Stops at the first entity with no OrbitComponent, a default parent or a parent that does
        // not resolve, and returns that entity's Id. For example, moon to planet to star returns
        // the star's Id. A start entity that does not resolve returns its own Id. At most 20 hops
        // are taken, so a parent cycle ends and returns whatever entity it reached.
        var current = entityId;
        for (int depth = 0; depth < 20; depth++)
        {
            var entity = world.GetEntity(current);
            if (entity is null) break;
            if (!entity.Has<OrbitComponent>()) return current.Id;
            var parent = entity.Get<OrbitComponent>().Parent;
            if (parent == default(EntityId)) return current.Id;
            if (world.GetEntity(parent) is null) return current.Id;
            current = parent;
        }
        return current.Id;
    }

    /// <summary>
    /// Reads the first GameSettingsComponent. It returns 0 without seeding designs when there is
    /// none or the NPR count is zero or less. Otherwise it queues one spawn per configured NPR and
    /// returns that count. The count is of queued requests, not of NPRs actually created.
    /// </summary>
    internal static int CreateStartingNprs(IFeatureContext featureContext)
    {
        var world = featureContext.World;
        var registry = featureContext.Registry;

        // Locate the session's game settings for NPR config.
        var foundSettings = false;
        var settings = default(GameSettingsComponent);
        world.ForEach<GameSettingsComponent>((_, ref gs) =>
        {
            if (!foundSettings)
            {
                settings = gs;
                foundSettings = true;
            }
        });

        if (!foundSettings || settings.NumberOfNonPlayerRaces <= 0)
        {
            return 0;
        }

        // The basic system designs (Transport / Outpost / Colony Ship) must
        // exist for every race, not just for the human player.
        try
        {
            // A failure here is logged and the NPR loop still runs.
            StartingDesignSeeding.EnsureBasicSystemDesigns(featureContext);
        }
        catch (Exception ex)
        {
            featureContext.Logger.Error(
                "NPR",
                "CreateStartingNprs: EnsureBasicSystemDesigns failed — " +
                "NPR ships will lack components. " + ex.Message);
        }

        // A single unseeded Random is shared by every slot, so home system generation differs from
        // run to run.
        var random = new Random();
        var config = settings.NumberOfNonPlayerRaces; // number of NPRs to create

        // Each NPR gets its own generated home system, allocated by
        // NprHomeSystemAllocator away from the player's starting system. If a
        // slot exhausts the retry budget without producing a system, the spawn
        // is enqueued without a home system and falls back to an existing one.
        var playerSystemId = NprHomeSystemAllocator.FindPlayerSystem(world);
        int dedicatedSystemCount = 0;

        for (int i = 0; i < config; i++)
        {
            var nprConfig = NpcGameCreationSettings.ToCreationConfig(settings);

            var homeSystemId = EntityId.Invalid;
            // The slot index i is passed with each attempt. The generated system id and the
            // home-system id come back separately, and only a returned home-system id counts as a
            // dedicated system.
            var (generatedSystemId, allocatedHomeSystemId) = NprHomeSystemAllocator.GenerateWithRetry(
                world, registry, settings, random, playerSystemId, i);
            if (allocatedHomeSystemId.HasValue)
            {
                homeSystemId = allocatedHomeSystemId.Value;
                dedicatedSystemCount++;

                // Link the generated system to the player's system so the
                // galaxy stays connected.
                if (generatedSystemId != EntityId.Invalid && playerSystemId != EntityId.Invalid)
                {
                    // The link is made only when both the player's system and the generated system
                    // are valid.
                    NprHomeSystemAllocator.LinkSystemToGalaxy(world, playerSystemId, generatedSystemId);
                }
            }
            else
            {
                featureContext.Logger.Warn(
                    "NPR",
                    $"NPR {i + 1}: dedicated system generation failed after retries; " +
                    $"falling back to existing-system search.");
            }

            // On a failed allocation the spawn is queued with EntityId.Invalid as its home system.
            NprSpawner.EnqueueSpawn(settings, nprConfig, homeSystemId);
        }

        featureContext.Logger.Debug(
            "NPR",
            $"Enqueued {config} starting NPR spawn(s) " +
            $"({dedicatedSystemCount} dedicated system(s), " +
            $"{config - dedicatedSystemCount} fallback). ");

        return config;
    }

    /// <summary>
    /// Runs only when the survey feature id is among the active feature ids, compared without
    /// regard to case. Survey locations are generated first, then jump points. Both systems get a
    /// default value for their second argument.
    /// </summary>
    internal static void EnsureSurveyTopologyGenerated(IFeatureContext featureContext)
    {
        var hasSurvey = false;
        foreach (var featureId in featureContext.FeatureManager.GetActiveIds())
        {
            if (string.Equals(featureId, "torlavan4x.core.survey", StringComparison.OrdinalIgnoreCase))
            {
                hasSurvey = true;
                break;
            }
        }

        if (!hasSurvey)
        {
            featureContext.Logger.Warn(
                "Survey",
                "Survey feature not in active features — skipping topology generation.");
            return;
        }

        new SurveyLocationGenerationSystem().Update(featureContext.World, default);

        // Jump points are generated at game start as well.
        new JumpPointGenerationSystem().Update(featureContext.World, default);
    }

    /// <summary>
    /// Writes an inactive lifecycle with an empty scenario id and clears ActiveSessionStartedAtUtc.
    /// </summary>
    internal static void MarkInactive(IWorld world)
    {
        SetLifecycle(world, hasActiveSession: false, scenarioId: null);
    }

    /// <summary>
    /// Sets only the active flag, so a loaded save keeps the scenario id it stored. If the world
    /// has no lifecycle entity, one is created with an empty id. GetActiveScenarioId then returns
    /// null, and a restart falls back to DefaultScenarioId.
    /// </summary>
    internal static void MarkLoadedSaveActive(IWorld world)
    {
        var lifecycleEntity = EnsureLifecycleEntity(world);
        var lifecycle = lifecycleEntity.Get<SessionLifecycleComponent>();
        lifecycle.HasActiveSession = true;
        lifecycleEntity.Set(lifecycle);
        ActiveSessionStartedAtUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Reads only the first lifecycle component; a world with none counts as having no active
    /// session.
    /// </summary>
    internal static bool HasActiveSession(IWorld world)
    {
        var found = false;
        var hasActiveSession = false;

        world.ForEach<SessionLifecycleComponent>((_, ref lifecycle) =>
        {
            if (found)
            {
                return;
            }

            found = true;
            hasActiveSession = lifecycle.HasActiveSession;
        });

        return found && hasActiveSession;
    }

    /// <summary>
    /// Returns null when there is no lifecycle component, when the session is inactive, or when the
    /// stored id is blank.
    /// </summary>
    internal static string? GetActiveScenarioId(IWorld world)
    {
        var found = false;
        var activeScenarioId = string.Empty;

        world.ForEach<SessionLifecycleComponent>((_, ref lifecycle) =>
        {
            if (found)
            {
                return;
            }

            found = true;

            if (!lifecycle.HasActiveSession)
            {
                return;
            }

            activeScenarioId = lifecycle.ActiveScenarioId.ToString();
        });

        return string.IsNullOrWhiteSpace(activeScenarioId)
            ? null
            : activeScenarioId;
    }

    internal static string GetRestartScenarioId(IWorld world)
    {
        return GetActiveScenarioId(world) ?? DefaultScenarioId;
    }

    /// <summary>
    /// If a settings entity already exists and settings were supplied, the listed fields are copied
    /// onto every existing GameSettingsComponent. If an entity exists and nothing was supplied, it
    /// is left as it is. Otherwise a new entity is created from the supplied settings or
    /// AuroraDefaults.
    /// </summary>
    private static void EnsureGameSettingsEntity(IWorld world, GameSettingsComponent? gameSettings)
    {
        var exists = false;
        world.ForEach<GameSettingsComponent>((id, ref gs) => exists = true);

        if (exists)
        {
            // A settings entity already exists: copy the explicitly supplied
            // values over it so the supplied configuration wins.
            if (gameSettings is not null)
            {
                // Copying field by field means any GameSettingsComponent field not named below
                // keeps its existing value.
                var inbound = gameSettings.Value;
                world.ForEach<GameSettingsComponent>((_, ref existing) =>
                {
                    // The assignments go through the ref parameter, so they change the stored
                    // component directly.
                    existing.MaximumNumberOfSystems = inbound.MaximumNumberOfSystems;
                    existing.LocalSystemGenerationChance = inbound.LocalSystemGenerationChance;
                    existing.LocalSystemGenerationSpread = inbound.LocalSystemGenerationSpread;
                    existing.ConstructionCycleTime = inbound.ConstructionCycleTime;
                    existing.DifficultyModifier = inbound.DifficultyModifier;
                    existing.SurveySpeed = inbound.SurveySpeed;
                    existing.TerraformingSpeed = inbound.TerraformingSpeed;
                    existing.ResearchSpeed = inbound.ResearchSpeed;
                    existing.RuinGenerationChance = inbound.RuinGenerationChance;
                    existing.MinimumCometsPerSystem = inbound.MinimumCometsPerSystem;
                    existing.TruceCountdown = inbound.TruceCountdown;
                    existing.DetectionMode = inbound.DetectionMode;
                    existing.SolDisaster = inbound.SolDisaster;
                    existing.AutoJumpGates = inbound.AutoJumpGates;
                    existing.CivilianShippingLinesActive = inbound.CivilianShippingLinesActive;
                    existing.SpacemasterPassword = inbound.SpacemasterPassword;
                    existing.NPRGenerationChanceByPlayer = inbound.NPRGenerationChanceByPlayer;
                    existing.NPRGenerationChanceByNPR = inbound.NPRGenerationChanceByNPR;
                    existing.MinorTransNewtonianNPRChance = inbound.MinorTransNewtonianNPRChance;
                    existing.HostilityModifier = inbound.HostilityModifier;
                    existing.StartingYear = inbound.StartingYear;
                    existing.NPRBaseExploredTransits = inbound.NPRBaseExploredTransits;
                    existing.NPRRandomExploredTransits = inbound.NPRRandomExploredTransits;
                    existing.NPRMaxStartSystems = inbound.NPRMaxStartSystems;
                    existing.PreIndustrialNPRChance = inbound.PreIndustrialNPRChance;
                    existing.ConventionalNPRChance = inbound.ConventionalNPRChance;
                    existing.GenerateNewRacesAsNPRs = inbound.GenerateNewRacesAsNPRs;
                    existing.AllowHumanNPRs = inbound.AllowHumanNPRs;
                    existing.GeneratePreIndustrialOnly = inbound.GeneratePreIndustrialOnly;
                    existing.GeneratePrecursors = inbound.GeneratePrecursors;
                    existing.GenerateStarSwarm = inbound.GenerateStarSwarm;
                    existing.GenerateInvaders = inbound.GenerateInvaders;
                    existing.EnhancedPrecursors = inbound.EnhancedPrecursors;
                    existing.EnhancedSwarm = inbound.EnhancedSwarm;
                    existing.EnhancedInvaders = inbound.EnhancedInvaders;
                    existing.GenerateRakhas = inbound.GenerateRakhas;
                    existing.GenerateAetherRaiders = inbound.GenerateAetherRaiders;
                    existing.AncientRelics = inbound.AncientRelics;
                    existing.NPRsGeneratePrecursors = inbound.NPRsGeneratePrecursors;
                    existing.NPRsGenerateStarSwarm = inbound.NPRsGenerateStarSwarm;
                    existing.NPRsGenerateAetherRifts = inbound.NPRsGenerateAetherRifts;
                    existing.NPRsEncounterRaiders = inbound.NPRsEncounterRaiders;
                    existing.UseKnownStars = inbound.UseKnownStars;
                    existing.UseConstellationNames = inbound.UseConstellationNames;
                    existing.OrbitalMotion = inbound.OrbitalMotion;
                    existing.OrbitalMotionAst = inbound.OrbitalMotionAst;
                    existing.RealisticCommanderPromotions = inbound.RealisticCommanderPromotions;
                    existing.LimitedResearchAdministration = inbound.LimitedResearchAdministration;
                    existing.InexperiencedFleetPenalties = inbound.InexperiencedFleetPenalties;
                    existing.CommanderPoliticalBonuses = inbound.CommanderPoliticalBonuses;
                    existing.NoMaintenanceRequired = inbound.NoMaintenanceRequired;
                    existing.AllowCivilianMines = inbound.AllowCivilianMines;
                    existing.AllowCivilianHarvesters = inbound.AllowCivilianHarvesters;
                    existing.TechFromConquest = inbound.TechFromConquest;
                    existing.EccentricOrbits = inbound.EccentricOrbits;
                    existing.GasGiantEffects = inbound.GasGiantEffects;
                    existing.OneSecondSubPulse = inbound.OneSecondSubPulse;
                    existing.LimitedPlanetDistance = inbound.LimitedPlanetDistance;
                    existing.UseThemeInKnownStars = inbound.UseThemeInKnownStars;
                    existing.NumberOfPlayerRaces = inbound.NumberOfPlayerRaces;
                    existing.NumberOfNonPlayerRaces = inbound.NumberOfNonPlayerRaces;
                    existing.MinimumSolJumpPoints = inbound.MinimumSolJumpPoints;
                    existing.EarthMineralDeposits = inbound.EarthMineralDeposits;
                    existing.MinimumNPRDistance = inbound.MinimumNPRDistance;
                    existing.MaximumNPRDistance = inbound.MaximumNPRDistance;
                    existing.PlayerKnownSystemsForSwarm = inbound.PlayerKnownSystemsForSwarm;
                    existing.PlayerKnownSystemsForRaiders = inbound.PlayerKnownSystemsForRaiders;
                    existing.PlayerKnownSystemsForInvaders = inbound.PlayerKnownSystemsForInvaders;
                    existing.MinimumPrecursorRP = inbound.MinimumPrecursorRP;
                    existing.MinimumSwarmRP = inbound.MinimumSwarmRP;
                    existing.MinimumRaiderRP = inbound.MinimumRaiderRP;
                    existing.MinimumInvaderRP = inbound.MinimumInvaderRP;
                    existing.CustomisedNPRs = inbound.CustomisedNPRs;
                    existing.AddPlanetX = inbound.AddPlanetX;
                });
            }

            return;
        }

        var settings = gameSettings ?? GameSettingsComponent.AuroraDefaults;
        var entity = world.CreateEntity();
        entity.Set(settings);
        // The new settings entity is also tagged with replication group 0.
        entity.Set(new Torlavan.Api.State.ReplicationGroup { GroupId = 0 });
    }

    private static void SetLifecycle(IWorld world, bool hasActiveSession, string? scenarioId)
    {
        // The timestamp is written before the component, on every call, so marking a session
        // active again restarts the clock.
        ActiveSessionStartedAtUtc = hasActiveSession ? DateTime.UtcNow : null;

        var lifecycleEntity = EnsureLifecycleEntity(world);
        // The whole component is replaced. The scenario id is kept only for an active session with
        // a non-blank id; otherwise it is stored as empty.
        lifecycleEntity.Set(new SessionLifecycleComponent
        {
            HasActiveSession = hasActiveSession,
            ActiveScenarioId = hasActiveSession && !string.IsNullOrWhiteSpace(scenarioId)
                ? scenarioId
                : string.Empty,
        });
    }

    /// <summary>
    /// Returns the first lifecycle entity found. When none exists, it creates one in the inactive
    /// state with an empty scenario id.
    /// </summary>
    private static IEntityRef EnsureLifecycleEntity(IWorld world)
    {
        var found = EntityId.Invalid;

        world.ForEach<SessionLifecycleComponent>((id, ref lifecycle) =>
        {
            if (found == EntityId.Invalid)
            {
                found = id;
            }
        });

        if (found != EntityId.Invalid)
        {
            return world.GetEntity(found)!;
        }

        var entity = world.CreateEntity();
        entity.Set(new SessionLifecycleComponent
        {
            HasActiveSession = false,
            ActiveScenarioId = string.Empty,
        });

        return entity;
    }

    /// <summary>
    /// Any exception from Clear is caught and logged with the innermost exception's message, so
    /// callers always continue.
    /// </summary>
    private static void TryClearWorld(IFeatureContext featureContext)
    {
        try
        {
            featureContext.World.Clear();
            featureContext.Logger.Debug(
                "Game",
                "World cleared.");
        }
        catch (Exception ex)
        {
            featureContext.Logger.Warn(
                "Game",
                $"World clear attempt failed: {ex.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// Adapts the feature context to the scenario interface for ScenarioLoader.Run by copying its
    /// world, registry, catalog, assets and logger references once at construction.
    /// </summary>
    private sealed class FeatureScenarioContext : IScenarioContext
    {
        public IWorld World { get; }
        public IGameRegistry Registry { get; }
        public ICatalog Catalog { get; }
        public IAssetManager Assets { get; }
        public IGameLogger Logger { get; }

        public FeatureScenarioContext(IFeatureContext featureContext)
        {
            World = featureContext.World;
            Registry = featureContext.Registry;
            Catalog = featureContext.Catalog;
            Assets = featureContext.Assets;
            Logger = featureContext.Logger;
        }
    }
}

/*
 * Builds a game world from a scenario definition. It resolves base-scenario inheritance, spawns or
 * generates the bodies and lays out their orbits. It then seeds jump points, minerals,
 * environments, ruins, the player faction, colonies, technology, fleets and ground forces. Every
 * public entry point ends in RunWithResult(context, scenario), which fills a case-insensitive
 * key-to-entity map that later steps use to find bodies by the keys the scenario names. The steps
 * are ordered because later ones read components that earlier ones wrote, such as survey state
 * read by colonies, or population and environment read by infrastructure seeding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.State;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features;
using Torlavan4X.Core.Features.Academy.Components;
using Torlavan4X.Core.Features._Shared;
using Torlavan4X.Core.Features.CivilianShipping;
using Torlavan4X.Core.Features.CivilianShipping.Components;
using Torlavan4X.Core.Features.Colony;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Economy.Systems;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Industry.Systems;
using Torlavan4X.Core.Features.Leaders;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Mining.Systems;
using Torlavan4X.Core.Features.Naming;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.Ruins;
using Torlavan4X.Core.Features.Ruins.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.SystemGeneration;
using Torlavan4X.Core.Features.Terraforming;
using Torlavan4X.Core.Features.Terraforming.Components;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Survey.Systems;
using Torlavan4X.Core.Systems;

namespace Torlavan4X.Core.Features.Scenarios;

public static class ScenarioLoader
{
    private static readonly DateTime DefaultSimulationDate = new DateTime(2050, 1, 1);
    /// <summary>
    /// Used with EarthRadiusKm in ComputeSurfaceGravity to express a body's mass and radius in
    /// Earth units.
    /// </summary>
    private const double EarthMassKg = 5.972e24;
    private const double EarthRadiusKm = 6378.0;

    /// <summary>
    /// Convenience wrapper that discards the key map returned by RunWithResult.
    /// </summary>
    public static void Run(IScenarioContext context, string scenarioId)
    {
        RunWithResult(context, scenarioId);
    }

    /// <summary>
    /// Looks up the scenario by id and runs it. An id missing from the registry is retried with
    /// every ':' replaced by '.', so 'a:b' also finds an entry stored as 'a.b'. If neither form
    /// exists, a KeyNotFoundException is thrown. A null, empty or whitespace id throws
    /// ArgumentException before any lookup.
    /// </summary>
    public static IReadOnlyDictionary<string, IEntityRef> RunWithResult(IScenarioContext context, string scenarioId)
    {
        if (string.IsNullOrWhiteSpace(scenarioId))
        {
            throw new ArgumentException("Scenario id must not be empty.", nameof(scenarioId));
        }

        var registry = context.Registry.Get<ScenarioDefinition>();
        if (!registry.TryGet(scenarioId, out var scenario))
        {
            var dotIdVariant = scenarioId.Replace(':', '.');
            if (!registry.TryGet(dotIdVariant, out scenario))
            {
                throw new KeyNotFoundException($"Scenario '{scenarioId}' not found in registry.");
            }
        }

        return RunWithResult(context, scenario);
    }

    /// <summary>
    /// Runs the given definition and drops the returned map, like the id-based wrapper.
    /// </summary>
    public static void Run(IScenarioContext context, ScenarioDefinition scenario)
    {
        RunWithResult(context, scenario);
    }

    public static IReadOnlyDictionary<string, IEntityRef> RunWithResult(IScenarioContext context, ScenarioDefinition scenario)
    {
        // Inheritance is resolved first, so every later read of Instances, Colonies, Faction and
        // the rest sees the merged definition rather than the child alone.
        scenario = ResolveEffectiveScenario(scenario, context.Registry);
        context.Logger.Debug("Scenarios", $"Initializing Scenario '{scenario.Id}' ({scenario.Name})...");

        // Null collections are treated as empty so the loops below need no null checks.
        var instances = scenario.Instances ?? Array.Empty<ScenarioInstance>();
        var orbits = scenario.Orbits ?? Array.Empty<ScenarioOrbitLink>();
        var jumpPoints = scenario.JumpPoints ?? Array.Empty<ScenarioJumpPoint>();
        var mineralDeposits = scenario.MineralDeposits ?? Array.Empty<ScenarioMineralDeposit>();
        var colonies = scenario.Colonies ?? Array.Empty<ScenarioColony>();
        var researchedTechs = scenario.ResearchedTechs ?? Array.Empty<string>();
        var startingDesignNames = scenario.StartingDesignNames ?? Array.Empty<string>();
        var hostileTestFleets = scenario.HostileTestFleets ?? Array.Empty<ScenarioHostileTestFleet>();
        context.Logger.Debug(
            "Scenarios",
            $"Scenario '{scenario.Id}' contains {instances.Length} instances and {colonies.Length} colonies.");

        var world = context.World;
        var catalog = context.Catalog;
        // The clock starts on the session's starting year, which the settings seeded before the
        // scenario runs hold.
        EnsureGameTimeEntity(world);
        // Keys compare without regard to case, so 'Earth' and 'earth' name the same entity. A
        // later write under an existing key makes the map point at the newer entity instead of the
        // earlier one.
        var references = new Dictionary<string, IEntityRef>(StringComparer.OrdinalIgnoreCase);
        var orbitLinks = new List<ScenarioOrbitLink>(orbits.Length);

        // Instances without a key or blueprint are skipped silently; each valid one is spawned
        // from the catalog into the world.
        foreach (var instance in instances)
        {
            if (string.IsNullOrWhiteSpace(instance.Key) || string.IsNullOrWhiteSpace(instance.BlueprintId))
            {
                continue;
            }

            references[instance.Key] = catalog.Spawn(instance.BlueprintId, world);
        }

        // Authored orbit links are added before the generator's links, so all three passes below
        // visit hand-written links first.
        orbitLinks.AddRange(orbits);
        // Generated entities are merged after the spawned instances, so a generated key that
        // matches an instance key replaces it in the map.
        var generated = ProceduralScenarioGenerator.Generate(context, scenario);
        foreach (var kvp in generated.Entities)
        {
            references[kvp.Key] = kvp.Value;
        }

        orbitLinks.AddRange(generated.OrbitLinks);

        // First pass: points each child's orbit, and its celestial-body record when present, at
        // the parent. Links with an unknown key, or whose child has no OrbitComponent, are
        // ignored.
        foreach (var link in orbitLinks)
        {
            if (references.TryGetValue(link.Child, out var child) &&
                references.TryGetValue(link.Parent, out var parent) &&
                child.Has<OrbitComponent>())
            {
                child.Get<OrbitComponent>().Parent = parent.Id;
                if (child.Has<CelestialBodyComponent>())
                    child.Get<CelestialBodyComponent>().ParentId = parent.Id.Id;
            }
        }

        // Second pass: computes DisplayDistance, a stretched radius for satellites that sit very
        // close to their parent. Both orbits need a positive Distance; otherwise DisplayDistance
        // is left as it was.
        foreach (var link in orbitLinks)
        {
            if (!references.TryGetValue(link.Child, out var child)
                || !references.TryGetValue(link.Parent, out var parent)
                || !child.Has<OrbitComponent>()
                || !parent.Has<OrbitComponent>())
            {
                continue;
            }

            ref var childOrbit = ref child.Get<OrbitComponent>();
            ref var parentOrbit = ref parent.Get<OrbitComponent>();
            if (childOrbit.Distance <= 0 || parentOrbit.Distance <= 0)
            {
                continue;
            }

            // The child's distance is brought into the parent's unit. It is divided by 1.496e8
            // when only the child is in km and multiplied by 1.496e8 when only the parent is. When
            // both use the same unit, no conversion happens.
            var childDistanceAu = childOrbit.Distance;
            if (childOrbit.DistanceInKm && !parentOrbit.DistanceInKm)
            {
                childDistanceAu = childOrbit.Distance / 1.496e8f;
            }
            else if (!childOrbit.DistanceInKm && parentOrbit.DistanceInKm)
            {
                childDistanceAu = childOrbit.Distance * 1.496e8f;
            }

            // Scale is 0.04 divided by the distance ratio, clamped to 1..400; the 0.0001 floor
            // keeps a zero ratio from dividing by zero. Example: a child at 384,400 km around a
            // parent at 1 AU gives a ratio of about 0.00257, a scale of about 15.6 and a
            // DisplayDistance of about 5.98 million km. Satellites at or beyond 0.04 of the
            // parent's distance keep scale 1.
            var ratio = childDistanceAu / parentOrbit.Distance;
            var scale = 0.04f / Math.Max(ratio, 0.0001f);
            if (scale < 1f)
            {
                scale = 1f;
            }

            const float maxDisplayScale = 400f;
            if (scale > maxDisplayScale)
            {
                scale = maxDisplayScale;
            }

            // The stretched value stays in the child's own unit, since it multiplies the child's
            // raw Distance.
            childOrbit.DisplayDistance = childOrbit.Distance * scale;
        }

        // Third pass: places each child at its parent's position plus an orbital offset. Links are
        // handled in list order, so a moon is placed from its planet's position as it stands at
        // that moment. A planet's link must therefore come before its moons' links for the moons
        // to follow it.
        foreach (var link in orbitLinks)
        {
            if (!references.TryGetValue(link.Child, out var child) ||
                !references.TryGetValue(link.Parent, out var parent) ||
                !child.Has<OrbitComponent>() ||
                !child.Has<PositionComponent>())
            {
                continue;
            }

            ref var childOrbit = ref child.Get<OrbitComponent>();
            ref var pos = ref child.Get<PositionComponent>();
            if (childOrbit.Distance > 0 && parent.Has<PositionComponent>())
            {
                ref var parentPos = ref parent.Get<PositionComponent>();
                // DisplayDistance is used when the second pass set it to a positive value;
                // otherwise the raw Distance is used.
                var dist = childOrbit.DisplayDistance > 0 ? childOrbit.DisplayDistance : childOrbit.Distance;
                var inKm = childOrbit.DistanceInKm;
                var (x, y) = OrbitalMath.ComputePosition(
                    dist,
                    childOrbit.Eccentricity,
                    childOrbit.ArgumentOfPerihelion,
                    childOrbit.InitialAngle,
                    inKm);
                pos.X = parentPos.X + (float)x;
                pos.Y = parentPos.Y + (float)y;
            }
        }

        // These calls run in a fixed order. Jump points come first. Explicit deposits then give
        // their bodies survey state and MineralDepositsGeneratedComponent before pending
        // generation runs. The survey pass then covers every remaining non-star body, whose
        // PointsRequired the colony loop reads later.
        SeedScenarioJumpPoints(world, references, jumpPoints);
        SeedScenarioMineralDeposits(context, references, mineralDeposits);
        MineralGenerationRules.GenerateAllPendingDeposits(world, context.Registry);
        EnsureAllBodiesHaveGeoSurveyState(world);

        // Environments are set before colonies are seeded, because SeedStartingInfrastructure
        // returns early for a body without BodyEnvironmentComponent.
        SeedScenarioBodyEnvironments(world, references, instances);
        RuinGenerationRules.SeedProceduralRuins(context, references, scenario.Generation);

        IEntityRef? playerEntity = null;
        IEntityRef? raceEntity = null;
        // With no Faction block, no player or race is created. Colonies then get no
        // ColonyComponent, fuel or shipyards, and technology, designs, fleets, ground forces and
        // shipping are all skipped.
        if (scenario.Faction != null)
        {
            // The player is added to the returned map under PlayerKey, and the race under RaceKey
            // further down.
            playerEntity = world.CreateEntity();
            playerEntity.Set(new PlayerComponent
            {
                Name = scenario.Faction.PlayerName,
                IsHuman = true,
                AutoPauseEnabled = true
            });
            playerEntity.Set(new AutoPauseConfigComponent { EnabledEvents = AutoPauseEventType.All });
            playerEntity.Set(MapDisplaySettingsComponent.Default());
            playerEntity.Set(new ReplicationGroup { GroupId = ReplicationGroupId.GameState });
            references[scenario.Faction.PlayerKey] = playerEntity;

            raceEntity = world.CreateEntity();
            raceEntity.Set(new RaceComponent
            {
                Name = scenario.Faction.RaceName,
                PluralName = scenario.Faction.RacePluralName,
                OwnerPlayerId = playerEntity.Id,
                StartingLevel = scenario.Faction.StartingLevel,
                GovTypeID = 1,
                ColonizationSkill = 1.0
            });
            raceEntity.Set(new MetadataComponent { Name = scenario.Faction.RaceName });
            var raceProductionRates = RaceProductionRates.CreateDefault();
            // The pattern matches only a non-null rate above zero; a null, zero or negative value
            // keeps the rate from RaceProductionRates.CreateDefault.
            if (scenario.Faction.TerraformingRate is > 0d)
            {
                raceProductionRates.TerraformingRate = scenario.Faction.TerraformingRate.Value;
            }
            raceEntity.Set(raceProductionRates);
            raceEntity.Set(new RaceAutoAssignComponent { AutoAssignCommanders = false });
            raceEntity.Set(CreateSpeciesComponent(scenario.Faction.Species));
            raceEntity.Set(new KnownRuinRacesComponent());
            raceEntity.Set(new ReplicationGroup { GroupId = ReplicationGroupId.GameState });

            var rankRegistry = context.Registry.Get<RankThemeDefinition>();
            // A missing theme gives a negative index, which is replaced by 0 so the stored handle
            // is never negative. The same rule applies to the two leader name themes below.
            var rankHandle = rankRegistry.GetIndex("Core:United_States");
            if (rankHandle < 0)
            {
                rankHandle = 0;
            }

            raceEntity.Set(new FactionRankProfileComponent { RankThemeHandle = rankHandle });

            var namingRegistry = context.Registry.Get<NamingThemeDefinition>();
            var firstNameHandle = namingRegistry.GetIndex("Core:American_FirstNames");
            var lastNameHandle = namingRegistry.GetIndex("Core:American_LastNames");

            if (firstNameHandle < 0)
            {
                firstNameHandle = 0;
            }

            if (lastNameHandle < 0)
            {
                lastNameHandle = 0;
            }

            raceEntity.Set(new FactionLeaderNamingDefaultsComponent
            {
                FirstNameThemeHandle = firstNameHandle,
                LastNameThemeHandle = lastNameHandle,
                UseSequential = false
            });

            // The ship class theme falls back in three steps. It tries the first id, then the
            // second id, then the first ShipClass-category theme that has at least one name. If
            // all three fail, the handle stays negative.
            var shipClassHandle = namingRegistry.GetIndex("Aurora:Class_Theme_United_States");
            if (shipClassHandle < 0)
            {
                shipClassHandle = namingRegistry.GetIndex("Core:US_Naval_ShipClasses");
            }

            if (shipClassHandle < 0)
            {
                foreach (var handle in Torlavan4X.Core.Features.Naming.NamingThemeRegistry.GetThemesByCategory(
                    context.Registry,
                    Torlavan4X.Core.Features.Naming.NamingThemeCategory.ShipClass))
                {
                    if (Torlavan4X.Core.Features.Naming.NamingThemeRegistry.GetThemeNames(context.Registry, handle).Length > 0)
                    {
                        shipClassHandle = handle;
                        break;
                    }
                }
            }

            // Ship name themes use one preferred id and then the same category scan with ShipName.
            // Unlike the rank and leader handles, this handle is not reset to 0.
            var shipNameHandle = namingRegistry.GetIndex("Core:Name_Plus_Number");
            if (shipNameHandle < 0)
            {
                foreach (var handle in Torlavan4X.Core.Features.Naming.NamingThemeRegistry.GetThemesByCategory(
                    context.Registry,
                    Torlavan4X.Core.Features.Naming.NamingThemeCategory.ShipName))
                {
                    if (Torlavan4X.Core.Features.Naming.NamingThemeRegistry.GetThemeNames(context.Registry, handle).Length > 0)
                    {
                        shipNameHandle = handle;
                        break;
                    }
                }
            }

            // The naming policy repeats the handles chosen above, so its leader and rank choices
            // match those stored in the separate rank and leader components.
            raceEntity.Set(new DefaultNamingPolicyComponent
            {
                ShipClassThemeHandle = shipClassHandle,
                ShipNameThemeHandle = shipNameHandle,
                LeaderFirstNameThemeHandle = firstNameHandle,
                LeaderLastNameThemeHandle = lastNameHandle,
                LeaderUseSequential = false,
                RankThemeHandle = rankHandle
            });

            references[scenario.Faction.RaceKey] = raceEntity;

            // Optional components are added only for positive values. A zero or negative count
            // leaves the component absent rather than present with zero.
            if (scenario.Faction.ShipBuildPoints > 0)
            {
                raceEntity.Set(new RaceStartingResourcesComponent
                {
                    ShipBuildPoints = scenario.Faction.ShipBuildPoints
                });
            }

            if (scenario.Faction.InitialLeaderCount > 0)
            {
                raceEntity.Set(new InitialLeaderSeedRequestComponent
                {
                    Count = scenario.Faction.InitialLeaderCount
                });
            }

            // Wealth is set up for every faction, including one whose InitialWealth is zero.
            WealthLedger.Initialize(raceEntity, scenario.Faction.InitialWealth, 0L);
        }

        // For each race, this remembers the colony body with the largest population; only that
        // body later gets the political state with the true flag. A later colony replaces the
        // stored one only when its population is strictly larger, so on a tie the first listed
        // wins.
        var colonizedMarkerTargets = new Dictionary<EntityId, (EntityId BodyId, long Population)>();
        foreach (var colonyDef in colonies)
        {
            // A colony naming an unknown body key is skipped without error.
            if (!references.TryGetValue(colonyDef.Body, out var bodyRef))
            {
                continue;
            }

            if (raceEntity != null)
            {
                // Every colony of the race is created with IsCapital false and a HomeworldTag; the
                // most populous body is singled out only after the loop.
                bodyRef.Set(new ColonyComponent
                {
                    OwnerRaceId = raceEntity.Id,
                    FighterDestFleetEntityId = EntityId.Invalid,
                    IsCapital = false
                });
                ColonyPoliticalDefaults.EnsurePoliticalState(bodyRef, false);
                bodyRef.Set(new ColonyAcademyComponent { TrainingLevel = CrewTrainingLevel.Level1 });
                bodyRef.Set(new ColonySignature());
                bodyRef.Set(default(HomeworldTag));

                if (!colonizedMarkerTargets.TryGetValue(raceEntity.Id, out var existing)
                    || colonyDef.Population > existing.Population)
                {
                    colonizedMarkerTargets[raceEntity.Id] = (bodyRef.Id, colonyDef.Population);
                }

                // PointsRequired comes from the survey state set earlier in this run; a body
                // without one uses 1.0. Progress is written as complete with at least 1 point, and
                // a matching surveyed-body record is created, so the race starts with its colony
                // bodies surveyed.
                var cost = bodyRef.Has<GeoSurveyStateComponent>()
                    ? bodyRef.Get<GeoSurveyStateComponent>().PointsRequired
                    : 1.0;
                var progress = world.CreateEntity();
                progress.Set(new GeoSurveyProgressComponent
                {
                    FactionEntityId = raceEntity.Id.Id,
                    BodyEntityId = bodyRef.Id.Id,
                    PointsAccumulated = Math.Max(1.0, cost),
                    Completed = true
                });

                var record = world.CreateEntity();
                record.Set(new SurveyedBodyRecordComponent
                {
                    FactionEntityId = raceEntity.Id.Id,
                    BodyEntityId = bodyRef.Id.Id
                });
            }

            // A zero or negative population sets no PopulationComponent. Unless the body already
            // has one, SeedStartingInfrastructure then returns early for it.
            if (colonyDef.Population > 0)
            {
                bodyRef.Set(new PopulationComponent { Count = colonyDef.Population });
            }

            // The stored number is cast directly to ColonistDestinationType, so it must match that
            // enum's values.
            if (colonyDef.ColonistDestination.HasValue)
            {
                bodyRef.Set(new ColonistDestination
                {
                    Value = (ColonistDestinationType)colonyDef.ColonistDestination.Value,
                    ManualOverride = true
                });
            }

            if (colonyDef.Industry != null)
            {
                // The seed request is followed straight away by ApplyIfMissing. The lines after it
                // touch ColonyIndustryCapacityComponent only when that component is present.
                bodyRef.Set(new ColonyStartupIndustrySeedRequestComponent
                {
                    FactoryCount = colonyDef.Industry.FactoryCount,
                    MineCount = colonyDef.Industry.MineCount,
                    AcademyCount = colonyDef.Industry.AcademyCount,
                    ResearchLabCount = colonyDef.Industry.ResearchLabCount,
                    BpPerFactoryPerSecond = colonyDef.Industry.BpPerFactoryPerSecond
                });
            }

            ColonyStartupIndustrySeedingSystem.ApplyIfMissing(world, bodyRef);

            if (bodyRef.Has<ColonyIndustryCapacityComponent>())
            {
                ref var industryForGround = ref bodyRef.Get<ColonyIndustryCapacityComponent>();
                // Training capacity is 250 per ground force construction complex, with negative
                // counts treated as 0; two complexes give 500.
                industryForGround.GroundTrainingCapacity = Math.Max(0.0, industryForGround.GroundForceConstructionComplexCount) * 250.0;
            }

            if (colonyDef.Industry != null && bodyRef.Has<ColonyIndustryCapacityComponent>())
            {
                // Terraforming installations are taken from the scenario and clamped at 0, but
                // only when an Industry block exists.
                bodyRef.Get<ColonyIndustryCapacityComponent>().TerraformingInstallationCount =
                    Math.Max(0, colonyDef.Industry.TerraformingInstallationCount);
            }

            // This runs after population and industry are in place, because it needs both
            // components and returns early without them.
            SeedStartingInfrastructure(world, bodyRef);

            if (bodyRef.Has<ColonyIndustryCapacityComponent>())
            {
                var industry = bodyRef.Get<ColonyIndustryCapacityComponent>();
                // Research labs from industry are mirrored into a research component, with all
                // labs free and no output yet. A colony with no labs gets no research component.
                if (industry.ResearchLabCount > 0)
                {
                    bodyRef.Set(new ColonyResearchComponent
                    {
                        LabCount = industry.ResearchLabCount,
                        AvailableLabs = industry.ResearchLabCount,
                        TotalResearchOutput = 0,
                        AllocatedRP = 0
                    });
                }
            }

            // Reserves are seeded before the per-colony stockpile overrides, so an override's
            // Amount and Reserve replace the seeded values. Without an IndustryReserves block,
            // each resource gets 10000.
            if (colonyDef.SeedReserves)
            {
                SeedIndustryReserves(
                    context,
                    bodyRef,
                    scenario.IndustryReserves?.AmountPerResource ?? 10000f);
            }

            ApplyColonyStockpileOverrides(context, bodyRef, colonyDef.Stockpiles);

            // Fuel scales with population: 50,000,000 colonists are 50 million, giving 50 × 24,000
            // = 1,200,000 fuel.
            if (colonyDef.Population > 0 && raceEntity != null)
            {
                var populationMillions = colonyDef.Population / 1_000_000.0;
                bodyRef.Set(new ColonyFuelReserves
                {
                    FuelAmount = populationMillions * 24_000.0,
                    FuelProductionEnabled = true
                });
            }

            // Shipyards need the race id, so they are seeded only when a faction exists.
            if (colonyDef.Shipyards.Length > 0 && raceEntity != null)
            {
                ScenarioFleetSeeder.SeedShipyards(world, bodyRef, raceEntity.Id, colonyDef.Shipyards);
            }
        }

        // At most one entry exists here, since only one race is ever created. A body no longer
        // found in the world is skipped.
        foreach (var (raceId, (bodyId, _)) in colonizedMarkerTargets)
        {
            var bodyRef = world.GetEntity(bodyId);
            if (bodyRef != null)
            {
                ColonyPoliticalDefaults.EnsurePoliticalState(bodyRef, true);
            }
        }

        // Runs only after every colony has been seeded, so the derived values come from the
        // finished colonies.
        PrimePopulationState(world);

        if (raceEntity != null)
        {
            // Technology is recorded before designs and fleets are seeded. Civilian shipping needs
            // the body chosen in colonizedMarkerTargets, so it is skipped when no colony of the
            // race was seeded.
            SeedPreResearchedTech(world, context.Registry, researchedTechs);
            ScenarioFleetSeeder.SeedStartingDesigns(context, startingDesignNames);
            SeedGroundCombat(world, raceEntity);
            ScenarioFleetSeeder.SeedShipClassesAndFleets(context, scenario, references, raceEntity);
            ScenarioFleetSeeder.SeedHostileTestFleets(context, references, hostileTestFleets);

            if ((scenario.Faction?.CivilianShippingLinesActive ?? false)
                && colonizedMarkerTargets.TryGetValue(raceEntity.Id, out var capitalForShipping)
                && capitalForShipping.BodyId != EntityId.Invalid)
            {
                CivilianShippingBootstrap.SeedScenarioShipping(
                    context,
                    raceEntity,
                    capitalForShipping.BodyId,
                    initialWealth: 0,
                    taxRate: scenario.Faction.CivilianShippingTaxRate);
            }
        }

        // Stars are gathered in one pass and changed after it, so the ForEach adds no components
        // while it runs. A star that already has a galactic position keeps it; the others are
        // placed at 0, 0.
        var starsNeedingGalacticPosition = new List<EntityId>();
        context.World.ForEach((EntityId id, ref CelestialBodyComponent body) =>
        {
            if (body.Type == CelestialType.Star)
            {
                starsNeedingGalacticPosition.Add(id);
            }
        });

        foreach (var starId in starsNeedingGalacticPosition)
        {
            var star = context.World.GetEntity(starId);
            if (star != null && !star.Has<GalacticPositionComponent>())
            {
                star.Set(new GalacticPositionComponent { X = 0, Y = 0 });
            }
        }

        context.Logger.Debug("Scenarios", "Scenario initialization completed.");
        // The map holds the instance keys and the generated keys, plus the player and race keys
        // when a faction exists.
        return references;
    }

    /// <summary>
    /// Returns the definition unchanged when it names no base. Otherwise it walks the chain to its
    /// root and merges each level over the resolved level beneath it, giving a definition with
    /// BaseScenarioId cleared.
    /// </summary>
    internal static ScenarioDefinition ResolveEffectiveScenario(ScenarioDefinition scenario, IGameRegistry gameRegistry)
    {
        if (string.IsNullOrWhiteSpace(scenario.BaseScenarioId))
        {
            return scenario;
        }

        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The depth limit of 16 allows a chain of 17 definitions (depths 0 to 16). The visited set
        // catches cycles: A based on B based on A fails when A is met a second time.
        return ResolveEffectiveScenarioCore(scenario, gameRegistry, visited, 0, maxDepth: 16);
    }

    private static ScenarioDefinition ResolveEffectiveScenarioCore(
        ScenarioDefinition child,
        IGameRegistry gameRegistry,
        HashSet<string> visited,
        int depth,
        int maxDepth)
    {
        // Depth is checked before the cycle test, so an overly long chain with no repeats fails
        // here rather than as a cycle.
        if (depth > maxDepth)
        {
            throw new InvalidOperationException(
                $"Scenario '{child.Id}' base-scenario inheritance exceeds max depth {maxDepth} (cycle or overly deep chain).");
        }

        if (!visited.Add(child.Id))
        {
            throw new InvalidOperationException($"Scenario '{child.Id}' base-scenario inheritance cycle detected.");
        }

        if (string.IsNullOrWhiteSpace(child.BaseScenarioId))
        {
            return child;
        }

        // The base id gets the same ':' to '.' retry as the top-level lookup.
        var scenarioRegistry = gameRegistry.Get<ScenarioDefinition>();
        ScenarioDefinition baseScenario;
        if (!scenarioRegistry.TryGet(child.BaseScenarioId, out baseScenario!))
        {
            var dotIdVariant = child.BaseScenarioId.Replace(':', '.');
            if (!scenarioRegistry.TryGet(dotIdVariant, out baseScenario!))
            {
                throw new KeyNotFoundException(
                    $"Scenario '{child.Id}' references unknown baseScenarioId '{child.BaseScenarioId}'.");
            }
        }

        // The base is resolved fully before merging. For C based on B based on A, B is first
        // merged over A, and C is then merged over that result.
        var resolvedBase = ResolveEffectiveScenarioCore(baseScenario, gameRegistry, visited, depth + 1, maxDepth);
        return MergeWithBase(resolvedBase, child);
    }

    /// <summary>
    /// The child wins field by field. Strings fall back to the base when null or whitespace,
    /// collections and objects when null, Aliases when empty and SortOrder when zero. Audience
    /// always comes from the child. An empty but non-null child collection therefore replaces the
    /// base's collection.
    /// </summary>
    private static ScenarioDefinition MergeWithBase(ScenarioDefinition baseScenario, ScenarioDefinition child)
    {
        return new ScenarioDefinition
        {
            Id = child.Id,
            Name = string.IsNullOrWhiteSpace(child.Name) ? baseScenario.Name : child.Name,
            Description = string.IsNullOrWhiteSpace(child.Description) ? baseScenario.Description : child.Description,
            Aliases = child.Aliases.Length > 0 ? child.Aliases : baseScenario.Aliases,
            BaseScenarioId = null,
            Category = string.IsNullOrWhiteSpace(child.Category) ? baseScenario.Category : child.Category,
            PreviewImage = child.PreviewImage ?? baseScenario.PreviewImage,
            SortOrder = child.SortOrder == 0 ? baseScenario.SortOrder : child.SortOrder,
            Audience = child.Audience,
            Generation = child.Generation ?? baseScenario.Generation,
            Instances = child.Instances ?? baseScenario.Instances,
            Orbits = child.Orbits ?? baseScenario.Orbits,
            JumpPoints = child.JumpPoints ?? baseScenario.JumpPoints,
            MineralDeposits = child.MineralDeposits ?? baseScenario.MineralDeposits,
            Faction = child.Faction ?? baseScenario.Faction,
            Colonies = child.Colonies ?? baseScenario.Colonies,
            IndustryReserves = child.IndustryReserves ?? baseScenario.IndustryReserves,
            ResearchedTechs = child.ResearchedTechs ?? baseScenario.ResearchedTechs,
            StartingDesignNames = child.StartingDesignNames ?? baseScenario.StartingDesignNames,
            ShipClasses = child.ShipClasses ?? baseScenario.ShipClasses,
            StartingFleets = child.StartingFleets ?? baseScenario.StartingFleets,
            HostileTestFleets = child.HostileTestFleets ?? baseScenario.HostileTestFleets
        };
    }

    /// <summary>
    /// Raises the colony's infrastructure to what its population needs on this body, never lowering
    /// an existing count. It returns early without population or industry components, with no
    /// population, when the body or its environment is missing, or when the colony cost is zero or
    /// less.
    /// </summary>
    private static void SeedStartingInfrastructure(IWorld world, IEntityRef colony)
    {
        if (!colony.Has<PopulationComponent>() || !colony.Has<ColonyIndustryCapacityComponent>())
        {
            return;
        }

        var population = colony.Get<PopulationComponent>();
        // Fractional growth already accumulated counts toward the population used for the cost.
        var popForCost = population.Count + population.GrowthAccumulator;
        if (popForCost <= 0.0)
        {
            return;
        }

        var species = PopulationGrowthRules.ResolveSpeciesOrDefault(world, colony, out _);
        var body = PopulationGrowthRules.ResolveColonyBody(world, colony);
        if (body == null || !body.Has<BodyEnvironmentComponent>())
        {
            return;
        }

        var environment = body.Get<BodyEnvironmentComponent>();
        var cost = PopulationGrowthRules.ComputeColonyCost(world, body, in environment, in species);
        if (cost <= 0.0)
        {
            return;
        }

        var requiresCold = PopulationGrowthRules.RequiresColdInfrastructure(in environment, in species);
        var infrastructureNeeded = PopulationGrowthRules.ComputeInfrastructureNeeded(popForCost, cost, species.DensityModifier, requiresCold);
        ref var industry = ref colony.Get<ColonyIndustryCapacityComponent>();
        // Needed infrastructure is rounded up: 12.3 needed with 5 present gives 13, while 20
        // present stays 20.
        industry.InfrastructureCount = Math.Max(industry.InfrastructureCount, (int)Math.Ceiling(infrastructureNeeded));
    }

    /// <summary>
    /// Runs the colony cost, population capacity and infrastructure status systems once with a zero
    /// game time, so their derived values are computed from the seeded colonies at once.
    /// </summary>
    private static void PrimePopulationState(IWorld world)
    {
        var gameTime = new GameTime(0d, 0d, 0d);
        new ColonyCostSystem().Update(world, gameTime);
        new PopulationCapacitySystem().Update(world, gameTime);
        new InfrastructureStatusSystem().Update(world, gameTime);
    }

    /// <summary>
    /// Starts from the default species and overwrites only the traits the scenario gives; a null
    /// definition returns the default unchanged.
    /// </summary>
    private static SpeciesComponent CreateSpeciesComponent(ScenarioSpeciesDefinition? definition)
    {
        var species = SpeciesComponent.CreateDefault();
        if (definition == null)
        {
            return species;
        }

        if (definition.BreathableGasId is { } breathableGasId)
        {
            species.BreathableGasId = breathableGasId;
        }

        if (definition.Determination is { } determination)
        {
            species.Determination = determination;
        }

        if (definition.MaxPressure is { } maxPressure)
        {
            species.MaxPressure = maxPressure;
        }

        if (definition.IdealGravity is { } idealGravity)
        {
            species.IdealGravity = idealGravity;
        }

        if (definition.GravityTolerance is { } gravityTolerance)
        {
            species.GravityTolerance = gravityTolerance;
        }

        // Explicit Min and Max gravity are used only when both are given. Otherwise, if ideal
        // gravity or tolerance was given, the range is ideal ± tolerance using the values after
        // overrides: ideal 1.0 with tolerance 0.5 gives 0.5 to 1.5. With only one of Min or Max
        // and neither of the others, the default range is kept.
        if (definition.MinGravity is { } minGravity && definition.MaxGravity is { } maxGravity)
        {
            species.MinGravity = minGravity;
            species.MaxGravity = maxGravity;
        }
        else if (definition.GravityTolerance is not null || definition.IdealGravity is not null)
        {
            species.MinGravity = species.IdealGravity - species.GravityTolerance;
            species.MaxGravity = species.IdealGravity + species.GravityTolerance;
        }

        if (definition.IdealTemperature is { } idealTemperature)
        {
            species.IdealTemperature = idealTemperature;
        }

        if (definition.TemperatureTolerance is { } temperatureTolerance)
        {
            species.TemperatureTolerance = temperatureTolerance;
        }

        if (definition.IdealOxygen is { } idealOxygen)
        {
            species.IdealOxygen = idealOxygen;
        }

        if (definition.Militancy is { } militancy)
        {
            species.Militancy = militancy;
        }

        if (definition.OxygenTolerance is { } oxygenTolerance)
        {
            species.OxygenTolerance = oxygenTolerance;
        }

        if (definition.GrowthModifier is { } growthModifier)
        {
            species.GrowthModifier = growthModifier;
        }

        if (definition.DensityModifier is { } densityModifier)
        {
            species.DensityModifier = densityModifier;
        }

        if (definition.ResearchRateModifier is { } researchRateModifier)
        {
            species.ResearchRateModifier = researchRateModifier;
        }

        if (definition.ProductionRateModifier is { } productionRateModifier)
        {
            species.ProductionRateModifier = productionRateModifier;
        }

        if (definition.Xenophobia is { } xenophobia)
        {
            species.Xenophobia = xenophobia;
        }

        if (definition.Diplomacy is { } diplomacy)
        {
            species.Diplomacy = diplomacy;
        }

        if (definition.Expansionism is { } expansionism)
        {
            species.Expansionism = expansionism;
        }

        if (definition.Trade is { } trade)
        {
            species.Trade = trade;
        }

        return species;
    }

    /// <summary>
    /// Gives non-star bodies an environment and the scenario's atmosphere. Overrides and gases come
    /// only from authored instances, looked up by key, but every body in the map is visited,
    /// generated ones included.
    /// </summary>
    private static void SeedScenarioBodyEnvironments(
        IWorld world,
        IReadOnlyDictionary<string, IEntityRef> entities,
        IReadOnlyList<ScenarioInstance> instances)
    {
        var definitionsByKey = new Dictionary<string, ScenarioBodyEnvironmentDefinition>(StringComparer.OrdinalIgnoreCase);
        var atmosphereByKey = new Dictionary<string, ScenarioAtmosphereGasDefinition[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var instance in instances)
        {
            if (string.IsNullOrWhiteSpace(instance.Key))
            {
                continue;
            }

            // An instance may carry both field overrides and an atmosphere; each goes into its own
            // lookup.
            if (instance.BodyEnvironment != null && instance.BodyEnvironment.HasEnvironmentOverrides)
            {
                definitionsByKey[instance.Key] = instance.BodyEnvironment;
            }

            if (instance.BodyEnvironment != null && instance.BodyEnvironment.HasAtmosphere)
            {
                atmosphereByKey[instance.Key] = instance.BodyEnvironment.Atmosphere!;
            }
        }

        foreach (var (key, entity) in entities)
        {
            if (!entity.Has<CelestialBodyComponent>())
            {
                continue;
            }

            var body = entity.Get<CelestialBodyComponent>();
            // Stars get neither an environment nor gases.
            if (body.Type == CelestialType.Star || entity.Has<BodyEnvironmentComponent>())
            {
                // A body whose blueprint brings its environment keeps it; only the scenario's
                // gases are given to it.
                if (body.Type != CelestialType.Star && atmosphereByKey.TryGetValue(key, out var blueprintBodyGases))
                {
                    ReplaceScenarioAtmosphere(world, entity, blueprintBodyGases);
                }

                continue;
            }

            // Only body types known to TryCreateFallbackBodyEnvironment get an environment here.
            // Any other body without one is left as it is, and its scenario overrides and gases
            // are not applied.
            if (!TryCreateFallbackBodyEnvironment(in body, out var environment))
            {
                continue;
            }

            if (definitionsByKey.TryGetValue(key, out var definition))
            {
                environment = MergeBodyEnvironment(environment, definition);
            }

            entity.Set(environment);

            if (atmosphereByKey.TryGetValue(key, out var atmosphereList))
            {
                ReplaceScenarioAtmosphere(world, entity, atmosphereList);
            }

            BodyEnvironmentGenerator.AssignDominantTerrain(world, entity);
        }
    }

    /// <summary>
    /// Copies each scenario gas into a GasEntry and hands the whole set to
    /// AtmosphereUtility.ReplaceAtmosphere in one call.
    /// </summary>
    private static void ReplaceScenarioAtmosphere(IWorld world, IEntityRef entity, ScenarioAtmosphereGasDefinition[] atmosphereList)
    {
        var entries = atmosphereList
            .Select(entry => new GasEntry
            {
                GasId = entry.GasId,
                PartialPressureAtm = entry.PartialPressureAtm,
                Percentage = entry.Percentage,
                FrozenOut = entry.FrozenOut
            })
            .ToArray();
        AtmosphereUtility.ReplaceAtmosphere(world, entity, entries);
    }

    /// <summary>
    /// Each override the scenario gives replaces the matching field; null fields keep the fallback
    /// value.
    /// </summary>
    private static BodyEnvironmentComponent MergeBodyEnvironment(
        BodyEnvironmentComponent baseline,
        ScenarioBodyEnvironmentDefinition definition)
    {
        if (definition.SurfaceGravity is { } surfaceGravity)
        {
            baseline.SurfaceGravity = surfaceGravity;
        }

        if (definition.SurfaceTemperature is { } surfaceTemperature)
        {
            baseline.SurfaceTemperature = surfaceTemperature;
        }

        if (definition.BaseTemperature is { } baseTemperature)
        {
            baseline.BaseTemperature = baseTemperature;
        }

        if (definition.Albedo is { } albedo)
        {
            baseline.Albedo = albedo;
        }

        if (definition.GHFactor is { } ghFactor)
        {
            baseline.GHFactor = ghFactor;
        }

        if (definition.AGHFactor is { } aghFactor)
        {
            baseline.AGHFactor = aghFactor;
        }

        if (definition.HydroExtent is { } hydroExtent)
        {
            baseline.HydroExtent = hydroExtent;
        }

        if (definition.DustLevel is { } dustLevel)
        {
            baseline.DustLevel = dustLevel;
        }

        if (definition.RadiationLevel is { } radiationLevel)
        {
            baseline.RadiationLevel = radiationLevel;
        }

        if (definition.OxygenFraction is { } oxygenFraction)
        {
            baseline.OxygenFraction = oxygenFraction;
        }

        if (definition.AtmosphericPressure is { } atmosphericPressure)
        {
            baseline.AtmosphericPressure = atmosphericPressure;
        }

        if (definition.TidalLocked is { } tidalLocked)
        {
            baseline.TidalLocked = tidalLocked;
        }

        if (definition.FixedBody is { } fixedBody)
        {
            baseline.FixedBody = fixedBody;
        }

        if (definition.TectonicActivity is { } tectonicActivity)
        {
            baseline.TectonicActivity = tectonicActivity;
        }

        if (definition.MagneticField is { } magneticField)
        {
            baseline.MagneticField = magneticField;
        }

        if (definition.DayLengthHours is { } dayLengthHours)
        {
            baseline.DayLengthHours = dayLengthHours;
        }

        if (definition.AxialTilt is { } axialTilt)
        {
            baseline.AxialTilt = axialTilt;
        }

        return baseline;
    }

    /// <summary>
    /// Builds a default environment from the body type alone, with gravity from mass and radius.
    /// Gas giants, clouds and comets get FixedBody false. Asteroids, moons and debris get FixedBody
    /// true, and gravity 2.0 when the computed gravity is zero. Any other type returns false with a
    /// default environment.
    /// </summary>
    private static bool TryCreateFallbackBodyEnvironment(in CelestialBodyComponent body, out BodyEnvironmentComponent environment)
    {
        environment = default;

        var surfaceGravity = ComputeSurfaceGravity(in body);
        switch (body.Type)
        {
            case CelestialType.GasGiant:
            case CelestialType.GasGiantAsteroids:
            case CelestialType.Cloud:
            case CelestialType.Comet:
            case CelestialType.DustCloud:
                environment = new BodyEnvironmentComponent
                {
                    SurfaceGravity = surfaceGravity,
                    SurfaceTemperature = 120.0,
                    BaseTemperature = 120.0,
                    Albedo = 1.0,
                    GHFactor = 1.0,
                    AGHFactor = 1.0,
                    HydroExtent = 0.0,
                    DustLevel = 0.0,
                    RadiationLevel = 0.0,
                    OxygenFraction = 0.0,
                    AtmosphericPressure = 0.0,
                    TidalLocked = false,
                    FixedBody = false
                };
                break;
            case CelestialType.Asteroid:
            case CelestialType.Moon:
            case CelestialType.Debris:
            case CelestialType.TemporaryDebris:
                environment = new BodyEnvironmentComponent
                {
                    SurfaceGravity = surfaceGravity > 0 ? surfaceGravity : 2.0,
                    SurfaceTemperature = 120.0,
                    BaseTemperature = 120.0,
                    Albedo = 1.0,
                    GHFactor = 1.0,
                    AGHFactor = 1.0,
                    HydroExtent = 0.0,
                    DustLevel = 0.0,
                    RadiationLevel = 0.0,
                    OxygenFraction = 0.0,
                    AtmosphericPressure = 0.0,
                    TidalLocked = false,
                    FixedBody = true
                };
                break;
            default:
                return false;
        }

        return true;
    }

    /// <summary>
    /// Gravity in Earth units is the mass ratio over the squared radius ratio; 2 Earth masses at 2
    /// Earth radii gives 2 / 4 = 0.5. Radius is compared with EarthRadiusKm, and a missing mass or
    /// radius returns 0.
    /// </summary>
    private static double ComputeSurfaceGravity(in CelestialBodyComponent body)
    {
        if (body.Mass <= 0 || body.Radius <= 0)
        {
            return 0;
        }

        var massEarth = body.Mass / EarthMassKg;
        var radiusEarth = body.Radius / EarthRadiusKm;
        if (radiusEarth <= 0)
        {
            return 0;
        }

        return massEarth / (radiusEarth * radiusEarth);
    }

    /// <summary>
    /// Records each non-blank technology id as completed, passing 0 for both numeric arguments; a
    /// null or empty list does nothing.
    /// </summary>
    private static void SeedPreResearchedTech(IWorld world, IGameRegistry registry, string[]? techIds)
    {
        if (techIds == null || techIds.Length == 0)
        {
            return;
        }

        foreach (var techId in techIds)
        {
            if (!string.IsNullOrWhiteSpace(techId))
            {
                TechnologyUnlockState.RecordCompletedTechnology(world, techId, 0, 0);
            }
        }
    }

    /// <summary>
    /// Creates one jump point entity per definition whose System key is known. Its X and Y are
    /// offsets added to the system's position, or to a default PositionComponent when the system
    /// has none.
    /// </summary>
    private static void SeedScenarioJumpPoints(IWorld world, IReadOnlyDictionary<string, IEntityRef> entities, ScenarioJumpPoint[] jumpPoints)
    {
        if (jumpPoints == null || jumpPoints.Length == 0)
        {
            return;
        }

        foreach (var def in jumpPoints)
        {
            if (string.IsNullOrWhiteSpace(def.System)
                || !entities.TryGetValue(def.System, out var systemEntity))
            {
                continue;
            }

            var parentPos = systemEntity.Has<PositionComponent>()
                ? systemEntity.Get<PositionComponent>()
                : default(PositionComponent);

            // A positive Distance is multiplied by OrbitalMath.AU_KM; otherwise the length of the
            // offset is used, so X 3 and Y 4 give 5.
            var distanceAu = def.Distance > 0
                ? def.Distance * OrbitalMath.AU_KM
                : Math.Sqrt(def.X * def.X + def.Y * def.Y);

            var jumpEntity = world.CreateEntity();
            jumpEntity.Set(new ReplicationGroup { GroupId = ReplicationGroupId.GameState });
            jumpEntity.Set(new JumpPointComponent
            {
                SystemEntityId = systemEntity.Id.Id,
                X = parentPos.X + def.X,
                Y = parentPos.Y + def.Y,
                LinkedSystemEntityId = def.LinkedSystemEntityId,
                LinkedJumpPointEntityId = def.LinkedJumpPointEntityId,
                Distance = distanceAu,
                Bearing = def.Bearing,
                JumpGateStrength = def.JumpGateStrength,
                JumpGateBuilderFactionId = def.JumpGateBuilderFactionId
            });
        }
    }

    /// <summary>
    /// Adds authored deposits as hidden MineralDepositComponent entities. A definition is skipped
    /// if its body or resource is blank, its amount is not positive, its key is unknown, its entity
    /// is not a celestial body or its resource is unregistered.
    /// </summary>
    private static void SeedScenarioMineralDeposits(
        IScenarioContext context,
        IReadOnlyDictionary<string, IEntityRef> entities,
        ScenarioMineralDeposit[] mineralDeposits)
    {
        if (mineralDeposits == null || mineralDeposits.Length == 0)
        {
            return;
        }

        var resourceRegistry = context.Registry.Get<GameResource>();
        var bodiesWithDeposits = new HashSet<long>();
        foreach (var depositDef in mineralDeposits)
        {
            if (string.IsNullOrWhiteSpace(depositDef.Body)
                || string.IsNullOrWhiteSpace(depositDef.ResourceId)
                || depositDef.Amount <= 0
                || !entities.TryGetValue(depositDef.Body, out var bodyRef))
            {
                continue;
            }

            if (!bodyRef.Has<CelestialBodyComponent>())
            {
                continue;
            }

            var resourceHandle = resourceRegistry.GetIndex(depositDef.ResourceId);
            if (resourceHandle < 0)
            {
                continue;
            }

            // The body id is rebuilt with 0 as its second part, and deposits refer to the body in
            // this form.
            var bodyEntityId = new EntityId(bodyRef.Id.Id, 0);
            // Accessibility is clamped to 0.1..1.0, so 0.05 becomes 0.1 and 1.4 becomes 1.0; the
            // original and current values start equal.
            var accessibility = Math.Clamp(depositDef.Accessibility, 0.1, 1.0);

            var depositRef = context.World.CreateEntity();
            depositRef.Set(new MineralDepositComponent
            {
                BodyId = bodyEntityId,
                MineralId = resourceHandle,
                OriginalAmount = depositDef.Amount,
                CurrentAmount = depositDef.Amount,
                Accessibility = accessibility,
                OriginalAccessibility = accessibility
            });
            depositRef.Set(default(MineralHiddenComponent));

            // Only the first deposit on a body sets its survey state and the generated marker;
            // later deposits for the same body only add entities.
            if (bodiesWithDeposits.Add(bodyEntityId.Id))
            {
                ref readonly var body = ref bodyRef.Get<CelestialBodyComponent>();
                bodyRef.Set(new GeoSurveyStateComponent
                {
                    PointsRequired = MineralGenerationRules.CalculateGeoSurveyPointsRequired(in body)
                });
                bodyRef.Set(new MineralDepositsGeneratedComponent());
            }
        }
    }

    /// <summary>
    /// Gives every non-star body that lacks survey state a PointsRequired computed from its
    /// CelestialBodyComponent, leaving existing states untouched. Bodies are collected during
    /// ForEach and written after it, so no components are added while the pass runs.
    /// </summary>
    private static void EnsureAllBodiesHaveGeoSurveyState(IWorld world)
    {
        var toUpdate = new List<(EntityId bodyId, double pointsRequired)>();
        world.ForEach((EntityId bodyId, ref CelestialBodyComponent body) =>
        {
            if (body.Type == CelestialType.Star)
            {
                return;
            }

            if (world.GetEntity(bodyId) is not { } bodyRef
                || bodyRef.Has<GeoSurveyStateComponent>())
            {
                return;
            }

            toUpdate.Add((bodyId, MineralGenerationRules.CalculateGeoSurveyPointsRequired(in body)));
        });

        foreach (var (bodyId, pointsRequired) in toUpdate)
        {
            if (world.GetEntity(bodyId) is { } bodyRef)
            {
                bodyRef.Set(new GeoSurveyStateComponent { PointsRequired = pointsRequired });
            }
        }
    }

    /// <summary>
    /// Applies a colony's stockpile list exactly. An existing stockpile for a resource has its
    /// Amount and Reserve overwritten, even downward, and a missing one is created. Blank or
    /// unregistered resource ids are skipped.
    /// </summary>
    private static void ApplyColonyStockpileOverrides(
        IScenarioContext context,
        IEntityRef colonyBody,
        ScenarioColonyStockpile[] stockpiles)
    {
        if (stockpiles == null || stockpiles.Length == 0)
        {
            return;
        }

        // Stockpiles are matched by comparing their ColonyId with an id rebuilt with 0 as its
        // second part.
        var colonyId = new EntityId(colonyBody.Id.Id, 0);
        var resourceRegistry = context.Registry.Get<GameResource>();
        var existing = new Dictionary<int, EntityId>();
        context.World.ForEach((EntityId id, ref ColonyStockpileComponent stock) =>
        {
            if (stock.ColonyId == colonyId)
            {
                existing[stock.ResourceHandle] = id;
            }
        });

        foreach (var def in stockpiles)
        {
            if (string.IsNullOrWhiteSpace(def.ResourceId))
            {
                continue;
            }

            var handle = resourceRegistry.GetIndex(def.ResourceId);
            if (handle < 0)
            {
                continue;
            }

            if (existing.TryGetValue(handle, out var stockpileId))
            {
                if (context.World.GetEntity(stockpileId) is { } stockpile
                    && stockpile.Has<ColonyStockpileComponent>())
                {
                    ref var comp = ref stockpile.Get<ColonyStockpileComponent>();
                    comp.Amount = def.Amount;
                    comp.Reserve = def.Reserve;
                }
                continue;
            }

            var entity = context.World.CreateEntity();
            entity.Set(new ColonyStockpileComponent
            {
                ColonyId = colonyId,
                ResourceHandle = handle,
                Amount = def.Amount,
                Reserve = def.Reserve
            });
        }
    }

    /// <summary>
    /// Ensures the colony holds at least amountPerResource of every registered resource. An
    /// existing stockpile is only raised: with an amount of 10000, 4000 becomes 10000 and 15000
    /// stays 15000. Missing stockpiles are created with that amount and Reserve 0.
    /// </summary>
    private static void SeedIndustryReserves(IScenarioContext context, IEntityRef colonyBody, float amountPerResource)
    {
        var colonyId = new EntityId(colonyBody.Id.Id, 0);
        var existing = new Dictionary<int, EntityId>();
        context.World.ForEach((EntityId id, ref ColonyStockpileComponent stock) =>
        {
            if (stock.ColonyId != colonyId)
            {
                return;
            }

            existing[stock.ResourceHandle] = id;
        });

        var resourceRegistry = context.Registry.Get<GameResource>();
        var resources = resourceRegistry.GetAll();
        foreach (var resource in resources)
        {
            if (string.IsNullOrWhiteSpace(resource.Id))
            {
                continue;
            }

            var handle = resourceRegistry.GetIndex(resource.Id);
            if (handle < 0)
            {
                continue;
            }

            if (existing.TryGetValue(handle, out var stockpileId))
            {
                if (context.World.GetEntity(stockpileId) is { } stockpile
                    && stockpile.Has<ColonyStockpileComponent>())
                {
                    ref var comp = ref stockpile.Get<ColonyStockpileComponent>();
                    comp.Amount = Math.Max(comp.Amount, amountPerResource);
                }
                continue;
            }

            var entity = context.World.CreateEntity();
            entity.Set(new ColonyStockpileComponent
            {
                ColonyId = colonyId,
                ResourceHandle = handle,
                Amount = amountPerResource,
                Reserve = 0
            });
        }
    }

    /// <summary>
    /// Reuses the GameTime entity with the lowest numeric id when any exist, so repeated runs on
    /// the same world add no second clock. Otherwise it creates one with zero time and speed,
    /// taking its ticks from the world's simulation start date.
    /// </summary>
    private static IEntityRef EnsureGameTimeEntity(IWorld world)
    {
        var gameTimeEntityId = EntityId.Invalid;
        world.ForEach((EntityId id, ref GameTimeComponent _) =>
        {
            if (gameTimeEntityId == EntityId.Invalid || id.Id < gameTimeEntityId.Id)
            {
                gameTimeEntityId = id;
            }
        });

        if (gameTimeEntityId != EntityId.Invalid)
        {
            return world.GetEntity(gameTimeEntityId)!;
        }

        var entity = world.CreateEntity();
        entity.Set(new GameTimeComponent
        {
            TotalTime = 0,
            SpeedFactor = 0,
            Ticks = GameTimeHelper.GetSimulationStartDate(world).Ticks
        });
        return entity;
    }

    /// <summary>
    /// Gives the race one infantry unit class and one formation template, both named Infantry,
    /// joined by an element of 12 units of that class. The element links the two by entity id, so
    /// the class and the template must be created first.
    /// </summary>
    private static void SeedGroundCombat(IWorld world, IEntityRef race)
    {
        var infantryClass = world.CreateEntity();
        infantryClass.Set(new MetadataComponent { Name = "Infantry" });
        infantryClass.Set(new GroundUnitClassDef
        {
            BaseType = GroundUnitBaseType.Infantry,
            ArmourType = 10,
            ComponentA = 27,
            ComponentB = 2,
            ComponentC = -1,
            ComponentD = -1,
            Size = 1.75f,
            Cost = 0.0525f,
            ArmourStrengthMod = 1.0f,
            WeaponStrengthMod = 1.0f,
            HitPoints = 1.0f,
            ToHitMod = 0.0f,
            MaxSelfFort = 1.0f,
            MaxFort = 0.2f,
            ComponentSlots = 4,
            HQCapacity = 0,
            ConstructionRating = 0.0f,
            UnitSupplyCost = 0.5f,
            NonCombat = false,
            PointDefence = false,
            GUClassType = GroundUnitClassType.Invalid,
            RaceEntityId = race.Id,
            StoWeaponDesignEntityId = EntityId.Invalid
        });

        var infantryTemplate = world.CreateEntity();
        infantryTemplate.Set(new MetadataComponent { Name = "Infantry" });
        infantryTemplate.Set(new GroundFormationTemplate
        {
            RaceEntityId = race.Id,
            Abbreviation = "INF",
            RequiredRank = 0,
            FormationsTrained = 0,
            Obsolete = false,
            AutomatedTemplateId = 0,
            ReplacementTemplateEntityId = EntityId.Invalid,
            ReplacementPriority = 0
        });

        var element = world.CreateEntity();
        element.Set(new GroundFormationTemplateElement
        {
            FormationTemplateEntityId = infantryTemplate.Id,
            UnitClassDefEntityId = infantryClass.Id,
            Units = 12
        });
        // It joins the organisation template tree, as a template made on the ground forces screen does.
        Torlavan4X.Core.Features.GroundCombat.UI.GroundOrganizationSupport.EnsureTemplateRootNode(world, race.Id, infantryTemplate.Id, "Infantry");
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Academy.Components;
using Torlavan4X.Core.Features.Colony;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Economy.Systems;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Industry.Systems;
using Torlavan4X.Core.Features.Npc;
using Torlavan4X.Core.Features.Race;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Ship.Systems;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Scenarios;

namespace Torlavan4X.Core.Features.SpaceMasterSpawn;

/// <summary>
/// Orchestrates NPR spawning with Aurora C# starting conditions.
/// </summary>
public static class NprSpawner
{
    private static IGameRegistry? _registry;
    // ── Deferred spawn queue ──
    private static readonly System.Collections.Concurrent.ConcurrentQueue<DeferredSpawn> _pendingSpawns = new();

    /// <summary>Store the game registry for later use.</summary>
    public static void Initialize(IGameRegistry registry)
    {
        _registry = registry;
    }

    private sealed record DeferredSpawn(GameSettingsComponent Settings, NpcCreationConfig Config, EntityId HomeBodyEntityId, Random Random);

    /// <summary>Enqueue an NPR spawn to run with the next SimulationTick.</summary>
    public static void EnqueueSpawn(GameSettingsComponent settings, NpcCreationConfig config, EntityId homeBodyEntityId)
    {
        // Each queued spawn gets its own unseeded Random at enqueue time, and that Random is
        // reused when the spawn runs.
        _pendingSpawns.Enqueue(new DeferredSpawn(settings, config, homeBodyEntityId, new Random()));
    }

    /// <summary>
    /// Process all pending NPR spawns. Must be called from world context
    /// (main thread) — not from async context. Called after SimulationTick.
    /// </summary>
    public static List<NprSpawnResult> ProcessPendingSpawns(IWorld world)
    {
        var results = new List<NprSpawnResult>();
        // The queue is drained until empty, so spawns enqueued while this loop runs are processed
        // in the same call.
        while (_pendingSpawns.TryDequeue(out var pending))
        {
            results.Add(Spawn(world, pending.Settings, pending.Random, pending.Config, pending.HomeBodyEntityId));
        }
        return results;
    }

    /// <summary>Create a new NPR (non-player race) in an existing game world. Direct call.</summary>
    public static NprSpawnResult Spawn(
        IWorld world,
        GameSettingsComponent settings,
        Random random,
        NpcCreationConfig? config,
        EntityId homeBodyEntityId)
    {
        var messages = new List<string>();

        // Resolve home body
        EntityId bodyId;
        // Resolve home body via Aurora scoring algorithm
        bodyId = ResolveHomeBodyAurora(world, homeBodyEntityId, messages);

        // ── Terraform NPR home system planets (Aurora: homeworld always meets criteria) ──
        if (bodyId != EntityId.Invalid)
        {
            // Terraforming runs before the colony and installations are seeded, so the
            // infrastructure cost computed later reads the post-terraform environment.
            NprHomeworldTerraformer.TerraformForHomeworld(world, bodyId, random);
            messages.Add($"  Terraformed body {bodyId.Id} for NPR homeworld.");

            // ── Aurora: ensure all 11 varieties on homeworld (starting zone guarantee) ──
            if (_registry != null)
            {
                NprHomeworldTerraformer.EnsureHomeworldMinerals(world, bodyId, _registry.Get<GameResource>(), random);
                messages.Add("  Ensured all 11 minerals on homeworld (Aurora guarantee).");

                // ── Aurora: seed homeworld mineral stockpiles (all starts except PreIndustrial) ──
                if (config?.StartingLevel != RaceStartingLevel.PreIndustrial)
                {
                    NprHomeworldTerraformer.SeedHomeworldStockpile(world, bodyId, _registry.Get<GameResource>(), random);
                    messages.Add("  Seeded homeworld mineral stockpile (Aurora established-empire amounts).");
                }
            }
        }

        // Create race + systems on NPR faction entity
        var pipeline = new NpcCreationPipeline();
        var raceId = pipeline.CreateNpr(world, settings, random, bodyId, config);
        var raceEntity = world.GetEntity(raceId);
        // This assumes CreateNpr always returns the id of an existing entity carrying
        // RaceComponent and NpcDesignPhilosophyComponent.
        var raceName = raceEntity!.Get<RaceComponent>().Name.ToString();
        var philosophy = raceEntity.Get<NpcDesignPhilosophyComponent>();
        var philosophyId = philosophy.PhilosophyId.ToString();

        messages.Add($"NPR race '{raceName}' created (ID: {raceId.Id})");
        messages.Add($"  Philosophy: {philosophyId}");

        if (bodyId == EntityId.Invalid)
        {
            messages.Add("  WARNING: No habitable planet found. NPR created without colony.");
            // Spacefaring is passed here whatever the config says, so ship-class design still runs
            // when there is no colony.
            return BuildResult(world, raceEntity, raceId, raceName, philosophyId, in philosophy, messages, RaceStartingLevel.Spacefaring);
        }

        // Colonize the best planet
        var bodyEntity = world.GetEntity(bodyId);
        var bodyName = bodyEntity!.Get<MetadataComponent>().Name.ToString();
        // Population defaults to 500 million when no config is given, then the starting-level
        // modifier is applied.
        var effectivePopMillions = StartingInstallationCalculator.ApplyPopulationModifier(
            config?.PopulationMillions ?? 500.0, config?.StartingLevel ?? RaceStartingLevel.Spacefaring);
        var systemName = GetStarSystemName(world, bodyId);
        messages.Add($"  Home colony: {bodyName} in {systemName} (pop: {(long)(effectivePopMillions * 1_000_000):N0}, start: {config?.StartingLevel ?? RaceStartingLevel.Spacefaring})");

        // This fails only when the body entity is missing or already colonized; the race exists
        // either way, and the result is still built.
        var (colonized, colonyMsg) = EstablishNprColony(world, raceId, bodyId, effectivePopMillions);
        if (colonized)
        {
            // Installations must follow colony creation, because the infrastructure step reads the
            // PopulationComponent set there.
            SeedNprStartingInstallations(world, bodyEntity!, effectivePopMillions, config?.StartingLevel ?? RaceStartingLevel.Spacefaring);

            // Aurora: every populated body has a BaseAdmin — the top-level command,
            // structurally unavoidable. Creating the single root guarantees that no
            // new people or ships arrive unassigned and no unit is a command orphan.
            AdminCommandSeedingSystem.EnsureRootAdminCommand(world, raceId, bodyId);

            // Seed empire radius — pre-explore neighbor systems.
            var homeStarId = NprHomeSystemAllocator.FindParentStar(world, bodyId);
            // Without a parent star or a registry, no NpcExplorationStateComponent is set on the
            // race.
            if (homeStarId != EntityId.Invalid && _registry != null)
            {
                int additionalExplored = NprHomeSystemAllocator.SeedEmpireRadius(
                    world, _registry, settings, random, raceId, homeStarId, philosophyId);

                // The count includes the home system itself, hence the 1 added to the neighbors.
                raceEntity.Set(new NpcExplorationStateComponent
                {
                    ExploredSystemCount = 1 + additionalExplored,
                    LastExpansionTime = 0.0,
                    HomeSystemEntityId = homeStarId.Id,
                    ExplorationRuleSet = (FixedString32)philosophyId,
                    BaseTransitsApplied = true
                });

                if (additionalExplored > 0)
                    messages.Add($"  Empire radius: {additionalExplored} neighbor system(s) pre-explored.");
            }
        }
        else
        {
            messages.Add($"  WARNING: Colony creation failed: {colonyMsg}");
        }

        return BuildResult(world, raceEntity, raceId, raceName, philosophyId, in philosophy, messages, config?.StartingLevel ?? RaceStartingLevel.Spacefaring);
    }

    /// <summary>Aurora-faithful home body resolution.
    /// 1. If a valid body is requested, use it (after colonized/colonizable checks).
    /// 2. Otherwise, find the best uncolonized planet that meets the homeworld criteria.</summary>
    private static EntityId ResolveHomeBodyAurora(IWorld world, EntityId requestedBodyId, List<string> messages)
    {
        // A negative Id means no body was requested, and auto-selection runs instead.
        if (requestedBodyId.Id >= 0)
        {
            var requested = world.GetEntity(requestedBodyId);
            if (requested == null || !requested.Has<CelestialBodyComponent>())
            {
                messages.Add($"  Requested body not found, auto-selecting...");
            }
            else if (requested.Has<ColonyComponent>())
            {
                var name = requested.Get<MetadataComponent>().Name.ToString();
                messages.Add($"  Body '{name}' already colonized, finding alternative...");
            }
            else if (requested.Has<BodyEnvironmentComponent>())
            {
                // Aurora homeworld guarantee: ALL NPR homeworlds (Spacefaring, ConventionalNPR, PreIndus)
                // start on a habitable world. If the requested body fails criteria, terraform it
                // to meet the guarantee, regardless of species tolerance.
                var env = requested.Get<BodyEnvironmentComponent>();
                if (NprHomeworldTerraformer.MeetsHomeworldCriteria(in env))
                    return requestedBodyId;

                var name = requested.Get<MetadataComponent>().Name.ToString();
                messages.Add($"  Body '{name}' will be terraformed (pre-terraform temp={env.SurfaceTemperature:F0}K, grav={env.SurfaceGravity:F2}G, hydro={env.HydroExtent:F0}%)");
                // The requested body is returned even when it fails the criteria; the terraforming
                // step in Spawn is what brings it up to homeworld conditions.
                return requestedBodyId;
            }
            else
            {
                // Bodies without environment data skip the criteria check entirely and are used as
                // requested.
                return requestedBodyId;  // No BodyEnvironmentComponent -- accept as-is
            }
        }

        // Aurora-faithful: find the best overall habitable planet (pure distance to ideal)
        return FindBestAuroraPlanet(world);
    }

    /// <summary>Find the best uncolonized planet that meets the homeworld criteria.
    /// Aurora picks the habitable planet with the smallest distance to ideal
    /// conditions (temperature + gravity).
    /// No player species tolerance — NPRs pick the best planet regardless.</summary>
    private static EntityId FindBestAuroraPlanet(IWorld world)
    {
        EntityId best = EntityId.Invalid;
        double bestScore = double.MaxValue;

        world.ForEach<BodyEnvironmentComponent, CelestialBodyComponent>((EntityId id, ref BodyEnvironmentComponent env, ref CelestialBodyComponent body) =>
        {
            if (body.Type != CelestialType.Planet) return;

            var bodyEntity = world.GetEntity(id);
            if (bodyEntity == null || bodyEntity.Has<ColonyComponent>()) return;

            if (!NprHomeworldTerraformer.MeetsHomeworldCriteria(in env)) return;

            // Distance to ideal: sum of |tempDist|/100 and |gravDist|. Lower is better.
            // Aurora: habitable worlds near ideal get the smallest distance values.
            // No hydro/atmo in the score -- matches Aurora's smallest-distance rule.
            var tempDist = Math.Abs(env.SurfaceTemperature - 288.0) / 100.0;
            var gravDist = Math.Abs(env.SurfaceGravity - 1.0);
            var score = tempDist + gravDist;

            // The strict comparison keeps the first planet visited when two scores tie.
            if (score < bestScore)
            {
                bestScore = score;
                best = id;
            }
        });

        return best;
    }

    /// <summary>Find the best habitable body given species tolerances.
    /// Aurora uses binary suitability (infinite cost vs finite score).
    /// PopulationGrowthRules returns ColonyCost >= 10000 for uncolonizable bodies.</summary>
    private static EntityId ResolveHomeBody(IWorld world, EntityId requestedBodyId, SpeciesComponent species, List<string> messages)
    {
        if (requestedBodyId.Id >= 0)
        {
            var requested = world.GetEntity(requestedBodyId);
            if (requested == null || !requested.Has<CelestialBodyComponent>())
                messages.Add($"  Requested body not found, auto-selecting...");
            else if (requested.Has<ColonyComponent>())
            {
                var name = requested.Get<MetadataComponent>().Name.ToString();
                messages.Add($"  Body '{name}' already colonized, finding alternative...");
            }
            else if (requested.Has<BodyEnvironmentComponent>())
            {
                // Use PopulationGrowthRules.ComputeColonyCost — the ONLY formula that handles
                // all Aurora constraints. Returns >= 10000 if the species cannot colonize this body.
                try
                {
                    var env = requested.Get<BodyEnvironmentComponent>();
                    var cost = PopulationGrowthRules.ComputeColonyCost(world, requested, in env, in species, 1.0);
                    // Costs of 10000 or more are treated as uncolonizable by the species.
                    if (cost >= 10000.0)
                    {
                        var name = requested.Get<MetadataComponent>().Name.ToString();
                        messages.Add($"  Body '{name}' is uncolonizable (cost {cost:F1}), finding habitable alternative...");
                    }
                    else
                    {
                        return requestedBodyId;
                    }
                }
                catch
                {
                    // Fallback: if cost computation fails, accept the body
                    return requestedBodyId;
                }
            }
            else
            {
                return requestedBodyId;  // No BodyEnvironmentComponent — accept as-is
            }
        }

        return FindBestUncolonizedPlanet(world, species);
    }

    /// <summary>Find the best uncolonized planet for the given species, avoiding Sol where possible.</summary>
    public static EntityId FindBestUncolonizedPlanet(IWorld world, SpeciesComponent species, long? preferredSystemId = null)
    {
        // Collect all habitable planets, score each by distance to ideal conditions
        var candidates = new List<(EntityId Id, double Score, long SystemId)>();
        // Exclude Sol (player's system GP-1) from NPR candidates — Aurora NPRs never
        // start colonized in the player's own home system.
        var solStarId = FindStarByName(world, "Sol");

        world.ForEach<CelestialBodyComponent, MetadataComponent, PositionComponent>((EntityId id, ref CelestialBodyComponent body, ref MetadataComponent meta, ref PositionComponent pos) =>
        {
            if (body.Type != CelestialType.Planet) return;

            var entity = world.GetEntity(id);
            if (entity == null || entity.Has<ColonyComponent>()) return;

            // Must have environment data
            if (!entity.Has<BodyEnvironmentComponent>()) return;

            // No habitability filter needed — PopulationGrowthRules.ComputeColonyCost
            // already returns >= 10000 for species that cannot colonize this body.
            // The lowest ColonyCost score naturally selects the best available habitable body.
            var env = entity.Get<BodyEnvironmentComponent>();
            var colonizeScore = PopulationGrowthRules.ComputeColonyCost(world, entity, in env, in species, 1.0);
            if (colonizeScore >= 10000.0) return; // Uncolonizable by home pop

            var parentStarId = NprHomeSystemAllocator.FindParentStar(world, id);
            candidates.Add((id, colonizeScore, parentStarId.Id));
        });

        // Returning here keeps systemIds non-empty below, which Random.Next and First() both rely
        // on.
        if (candidates.Count == 0) return EntityId.Invalid;

        // Aurora-faithful selection:
        // 1. If preferred system specified, use its best planet (scored by ColonyCost)
        if (preferredSystemId.HasValue)
        {
            var preferred = candidates.Where(c => c.SystemId == preferredSystemId.Value).ToList();
            if (preferred.Count > 0)
                return preferred.OrderBy(c => c.Score).First().Id;
        }

        // 2. Otherwise pick a random star system among the candidates and return its
        //    best planet by ColonyCost.
        //    Exclude Sol (player's system GP-1) when other systems are available.
        var nonSol = candidates.Where(c => c.SystemId != solStarId.Id).ToList();
        // If every candidate lies in Sol, Sol is used after all rather than returning no planet.
        var pool = nonSol.Count > 0 ? nonSol : candidates;
        // Systems are deduplicated before the draw, so a system with many candidate planets is no
        // more likely to be picked than one with a single candidate.
        var systemIds = pool.Select(c => c.SystemId).Distinct().ToList();
        // The system is drawn with a fresh unseeded Random rather than the spawn's Random, so
        // repeated calls with the same world can return planets in different systems.
        var chosenSystem = systemIds[new Random().Next(systemIds.Count)];
        // The pool is never empty at this point, so First() always finds a planet in the chosen
        // system.
        return pool.Where(c => c.SystemId == chosenSystem).OrderBy(c => c.Score).First().Id;
    }

    /// <summary>Find an uncolonized planet using the default species.</summary>
    public static EntityId FindUncolonizedPlanet(IWorld world)
        => FindBestUncolonizedPlanet(world, SpeciesComponent.CreateDefault());

    /// <summary>Find any uncolonized planet, with optional preferred system.</summary>
    public static EntityId FindUncolonizedPlanet(IWorld world, long? preferredSystemId)
        => FindBestUncolonizedPlanet(world, SpeciesComponent.CreateDefault(), preferredSystemId);

    private static double ComputeHabitabilityScore(IWorld world, IEntityRef body, SpeciesComponent species)
    {
        // Returning 10000 puts bodies without environment data at the uncolonizable threshold.
        if (!body.Has<BodyEnvironmentComponent>()) return 10000.0; // Worst possible cost
        var env = body.Get<BodyEnvironmentComponent>();
        return PopulationGrowthRules.ComputeColonyCost(world, body, in env, in species, 1.0);
    }

    private static string GetStarSystemName(IWorld world, EntityId bodyId)
    {
        var body = world.GetEntity(bodyId);
        if (body == null) return "unknown system";
        var starId = NprHomeSystemAllocator.FindParentStar(world, bodyId);
        if (starId == EntityId.Invalid) return "unknown system";
        var star = world.GetEntity(starId);
        return star != null && star.Has<MetadataComponent>()
            ? star.Get<MetadataComponent>().Name.ToString()
            : "unknown system";
    }

    private static EntityId FindNearestStar(IWorld world, PositionComponent pos)
    {
        EntityId nearest = EntityId.Invalid; float minDist = float.MaxValue;
        world.ForEach<CelestialBodyComponent, PositionComponent>((EntityId id, ref CelestialBodyComponent body, ref PositionComponent starPos) =>
        {
            if (body.Type != CelestialType.Star) return;
            var dx = starPos.X - pos.X; var dy = starPos.Y - pos.Y;
            // Squared distance is compared directly; skipping the root does not change which star
            // is nearest.
            var dist = dx * dx + dy * dy;
            if (dist < minDist) { minDist = dist; nearest = id; }
        });
        return nearest;
    }

    /// <summary>Find a star entity by its metadata name (e.g. "Sol").</summary>
    private static EntityId FindStarByName(IWorld world, string name)
    {
        EntityId found = EntityId.Invalid;
        world.ForEach<CelestialBodyComponent, MetadataComponent>((EntityId id, ref CelestialBodyComponent body, ref MetadataComponent meta) =>
        {
            // The first matching star wins, and the name match ignores case.
            if (found != EntityId.Invalid) return;
            if (body.Type == CelestialType.Star && string.Equals(meta.Name.ToString(), name, StringComparison.OrdinalIgnoreCase))
                found = id;
        });
        return found;
    }

    private static NprSpawnResult BuildResult(IWorld world, IEntityRef raceEntity, EntityId raceId, string raceName,
        string philosophyId, in NpcDesignPhilosophyComponent philosophy, List<string> messages, RaceStartingLevel startingLevel = RaceStartingLevel.Spacefaring)
    {
        // TN starts get auto-designed ship classes; PreIndustrial and
        // NanotechEnhanced starts skip ship-class auto-design.
        if (startingLevel is RaceStartingLevel.PreIndustrial or RaceStartingLevel.NanotechEnhanced)
        {
            messages.Add($"  Skipping ship-class auto-design (non-TN start)");
        }
        else
        {
            var shipDesignService = new NpcShipDesignService(_registry);
            var createdClasses = shipDesignService.DesignAllMandatoryClasses(world, raceId, in philosophy);
            messages.Add($"  Auto-designed {createdClasses.Count} ship class(es)");
        }

        var completedOgCount = 0;
        // Counts stay zero when the race lacks these components.
        if (raceEntity.Has<NpcResolvedOperationalGroupsComponent>())
            completedOgCount = raceEntity.Get<NpcResolvedOperationalGroupsComponent>().Count;

        var techCount = 0;
        if (raceEntity.Has<NpcTechProgressionStateComponent>())
            techCount = raceEntity.Get<NpcTechProgressionStateComponent>().TotalEntries;

        messages.Add($"  Operational groups: {completedOgCount}");
        messages.Add($"  Tech progression entries: {techCount}");

        return new NprSpawnResult(
            raceId, raceName, philosophyId, completedOgCount, techCount, messages);
    }

    /// <summary>Seed the home body with a standard BP-funded industrial set.</summary>
    private static void SeedConventionalNprInstallations(IWorld world, IEntityRef body, double effectivePopulationMillions)
    {
        // ConventionalNPR uses 1.6 conventional industry per million; for example, 500 million
        // gives 800.
        int factoryCount = (int)Math.Floor(effectivePopulationMillions * 1.6);
        // Only one academy is requested from the seeding system; the industry counts are written
        // directly into capacity afterwards.
        body.Set(new ColonyStartupIndustrySeedRequestComponent
        {
            FactoryCount = 0,
            MineCount = 0,
            AcademyCount = 1,
            ResearchLabCount = 0,
            BpPerFactoryPerSecond = 12.0
        });
        ColonyStartupIndustrySeedingSystem.ApplyIfMissing(world, body);

        // The overrides apply only if seeding produced a capacity component.
        if (body.Has<ColonyIndustryCapacityComponent>())
        {
            ref var capacity = ref body.Get<ColonyIndustryCapacityComponent>();
            capacity.ConventionalIndustryCount = factoryCount;
            capacity.GroundForceConstructionComplexCount = 3;
            capacity.TrackingStationCount = 3;
            capacity.MaintenanceFacilityCount = 25;
            capacity.SpaceportCount = 1;
        }
    }

    private static (bool Success, string Message) EstablishNprColony(
        IWorld world, EntityId raceId, EntityId bodyId, double populationMillions)
    {
        var body = world.GetEntity(bodyId);
        if (body == null) return (false, $"Body entity {bodyId.Id} not found");
        // Checking for an existing colony first keeps an owned body from being overwritten with a
        // new owner.
        if (body.Has<ColonyComponent>()) return (false, "Body already has a colony");

        body.Set(new ColonyComponent { OwnerRaceId = raceId, FighterDestFleetEntityId = EntityId.Invalid, IsCapital = true });
        Features.Colony.ColonyPoliticalDefaults.EnsurePoliticalState(body, isCapital: true);
        body.Set(new ColonyAcademyComponent { TrainingLevel = CrewTrainingLevel.Level1 });
        body.Set(new ColonySignature());
        body.Set(new HomeworldTag());

        // Millions are converted to persons; for example, 500.0 becomes 500,000,000.
        var popPersons = (long)(populationMillions * 1_000_000);
        body.Set(new PopulationComponent { Count = popPersons });

        // Seed complete geo survey so this body is immediately available
        // for industry and missions. Home system bodies are "known" from day 0.
        var pointsRequired = body.Has<GeoSurveyStateComponent>()
            ? body.Get<GeoSurveyStateComponent>().PointsRequired
            : 1.0;

        // Create progress entity (complete)
        var progressEnt = world.CreateEntity();
        // Math.Max makes the survey count as complete with at least 1 point, even when
        // PointsRequired is zero or negative.
        progressEnt.Set(new GeoSurveyProgressComponent
        {
            FactionEntityId = raceId.Id,
            BodyEntityId = bodyId.Id,
            PointsAccumulated = Math.Max(1.0, pointsRequired),
            Completed = true
        });

        // Create surveyed body record
        var recordEnt = world.CreateEntity();
        recordEnt.Set(new SurveyedBodyRecordComponent
        {
            FactionEntityId = raceId.Id,
            BodyEntityId = bodyId.Id
        });

        return (true, "OK");
    }

    private static void SeedNprStartingInstallations(IWorld world, IEntityRef body, double effectivePopulationMillions, RaceStartingLevel startingLevel)
    {
        // PreIndustrial: default startup installations only.
        if (startingLevel == RaceStartingLevel.PreIndustrial)
        {
            ColonyStartupIndustrySeedingSystem.ApplyIfMissing(world, body); // The default installations
            return;
        }

        // ConventionalNPR: standard BP-funded industry (no industrial chains).
        if (startingLevel == RaceStartingLevel.ConventionalNPR)
        {
            SeedConventionalNprInstallations(world, body, effectivePopulationMillions);
            return;
        }

        // Worked example at 500 million: 400 factories, 400 mines and min(20, 100) = 20 labs.
        int factoryCount = (int)Math.Floor(effectivePopulationMillions * 0.8);
        int mineCount = (int)Math.Floor(effectivePopulationMillions * 0.8);
        // The lab cap of 100 is reached at 2,500 million population.
        int labCount = Math.Min((int)Math.Floor(effectivePopulationMillions / 25.0), 100);
        // Academies: ~1 per 5 labs
        int academyCount = (int)Math.Ceiling(labCount / 5.0);

        // Math.Round rounds halves to even, so 10 factories give 2 refineries (2.5 becomes 2). At
        // 400 factories the ratios give 100 refineries, 100 ordnance factories, 200 financial
        // centres, 80 automated mines and 40 fighter factories.
        int fuelRefineryCount = (int)Math.Round(factoryCount / 4.0);
        int ordnanceFactoryCount = (int)Math.Round(factoryCount / 4.0);
        int financialCentreCount = (int)Math.Round(factoryCount / 2.0);
        int automatedMineCount = (int)Math.Round(factoryCount / 5.0);
        int fighterFactoryCount = (int)Math.Round(factoryCount / 10.0);

        body.Set(new ColonyStartupIndustrySeedRequestComponent
        {
            FactoryCount = factoryCount,
            MineCount = mineCount,
            AcademyCount = academyCount,
            ResearchLabCount = labCount,
            BpPerFactoryPerSecond = 12.0
        });
        ColonyStartupIndustrySeedingSystem.ApplyIfMissing(world, body);

        // Post-seed: set capacity overrides and infrastructure sufficient for the population
        GameTime gt;
        if (body.Has<ColonyIndustryCapacityComponent>())
        {
            ref var cap = ref body.Get<ColonyIndustryCapacityComponent>();
            // Infrastructure: baseline, raised to the exact requirement below
            cap.InfrastructureCount = 200; // baseline

            // Also ensure infrastructure >= pop-based need for the current population
            if (body.Has<PopulationComponent>())
            {
                try
                {
                    var needPop = body.Get<PopulationComponent>().Count;
                    var speciesForInf = PopulationGrowthRules.ResolveSpeciesOrDefault(world, body, out _);
                    var colonyBodyForInf = PopulationGrowthRules.ResolveColonyBody(world, body);
                    if (colonyBodyForInf != null && colonyBodyForInf.Has<BodyEnvironmentComponent>())
                    {
                        var infBody = colonyBodyForInf.Get<BodyEnvironmentComponent>();
                        var infCost = PopulationGrowthRules.ComputeColonyCost(world, colonyBodyForInf, in infBody, in speciesForInf, 1.0);
                        // A cost of zero or less leaves infrastructure at the baseline.
                        if (infCost > 0)
                        {
                            var needsCold = PopulationGrowthRules.RequiresColdInfrastructure(in infBody, in speciesForInf);
                            var infNeeded = PopulationGrowthRules.ComputeInfrastructureNeeded(needPop, infCost, speciesForInf.DensityModifier, needsCold);
                            cap.InfrastructureCount = Math.Max(cap.InfrastructureCount, (int)Math.Ceiling(infNeeded));
                        }
                    }
                }
                catch { /* species/cost unavailable at spawn time */ }
            }
            cap.FuelRefineryCount = fuelRefineryCount;
            cap.OrdnanceFactoryCount = ordnanceFactoryCount;
            cap.FinancialCentreCount = financialCentreCount;
            cap.AutomatedMineCount = automatedMineCount;
            cap.FighterFactoryCount = fighterFactoryCount;
            // Ground force construction complexes are set equal to the factory count.
            cap.GroundForceConstructionComplexCount = factoryCount;
        }

        // Fuel reserves: enough for maintenance + initial operations
        body.Set(new ColonyFuelReserves
        {
            FuelAmount = factoryCount * 30000.0,
            FuelProductionEnabled = true
        });

        // Research output
        if (body.Has<ColonyIndustryCapacityComponent>())
        {
            // This is a copy taken after the ref writes above, so it sees the updated capacity.
            // The lab count comes from whatever the seeding system stored, not from labCount.
            var cap = body.Get<ColonyIndustryCapacityComponent>();
            // Colonies with no labs (under 25 million population for Spacefaring) get no
            // ColonyResearchComponent.
            if (cap.ResearchLabCount > 0)
            {
                body.Set(new ColonyResearchComponent
                {
                    LabCount = cap.ResearchLabCount,
                    AvailableLabs = cap.ResearchLabCount,
                    TotalResearchOutput = 0, // computed per-tick
                    AllocatedRP = 0
                });
            }
        }

        // Force economic simulation recompute so budgets are immediately available.
        // ColonyCostSystem, PopulationCapacitySystem, InfrastructureStatusSystem
        // all read the capacity we just set above.
        gt = new GameTime(0.0, 0.0, 0.0);
        // These three run in this order at time zero, reading the capacity just written.
        new ColonyCostSystem().Update(world, gt);
        new PopulationCapacitySystem().Update(world, gt);
        new InfrastructureStatusSystem().Update(world, gt);
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Console;
using Torlavan.Api.Data;
using Torlavan.Api.Network;
using Torlavan.Api.Server;
using Torlavan.Api.State;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Driver;
using Torlavan4X.Core.Features.Colony;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Mining.Systems;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Survey.Systems;
using Torlavan4X.Core.Features.SystemGeneration.Data;
using Torlavan4X.Core.Features.SystemGeneration;
using Torlavan4X.Core.Features.SystemGeneration.Systems;
using Torlavan4X.Core.Features.Terraforming;
using Torlavan4X.Core.Features.Terraforming.Components;
using Torlavan4X.Core.Features.SystemView;
using Torlavan4X.Core.Features.Npc;
using Torlavan4X.Core.Features.Npc.Data;
using Torlavan4X.Core.Features.SpaceMasterSpawn;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Systems;
using Torlavan4X.Core.Systems;

namespace Torlavan4X.Core.Features.SpaceMasterSpawn;

/// <summary>
/// Provides Space Master console commands for spawning entities at specific locations.
/// Space Masters can spawn fleets, planets, and colonies for map management and testing.
/// </summary>
[Feature("torlavan4x.core.spacemaster.spawn")]
[FeatureDependency(typeof(CoreDriverFeature))]
public sealed class SpaceMasterSpawnFeature : IFeature
{
    private IWorld? _world;
    private IGameRegistry? _registry;

    /// <summary>
    /// Spawns a full NPR with AI systems, home colony on an uncolonized habitable planet, and
    /// auto-designed ships using the specified NPC design philosophy.
    /// </summary>
    [ConsoleCommand(
        "core.sm_spawn_npr",
        "Spawns a full NPR with AI systems, home colony, and auto-designed ships",
        "core.sm_spawn_npr [philosophy_id] [population_millions] [race_name] [body_entity_id]",
        PlayerRole.SpaceMaster)]
    public string SpawnNpr(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (!ValidateSpaceMasterMode(ctx, out var validationError))
        {
            return validationError;
        }

        if (_world == null)
        {
            return "Error: World not available.";
        }

        // Parse optional arguments FIRST
        var philosophyId = args.Count >= 1 && !string.IsNullOrWhiteSpace(args[0]) ? args[0] : null;

        var populationMillions = 500.0;
        if (args.Count >= 2 && double.TryParse(args[1], out var parsedPopulationMillions))
        {
            // Parsed values are clamped to at least 1 million. Text that does not parse leaves the
            // default of 500 in place and raises no error.
            populationMillions = Math.Max(1.0, parsedPopulationMillions);
        }

        var raceName = args.Count >= 3 && !string.IsNullOrWhiteSpace(args[2]) ? args[2] : null;

        // ALWAYS resolve body upfront: explicit arg, selected system, or any uncolonized habitable planet
        EntityId bodyEntityId;
        // An id that does not parse is not an error here; it falls through to auto-selection.
        if (args.Count >= 4 && TryParseEntityId(args[3], out var parsedBodyEntityId))
        {
            bodyEntityId = parsedBodyEntityId;
        }
        else
        {
            // Resolve system from session state if available
            long? sessionSystemId = null;
            // Only a selected system with an id above zero counts; otherwise the search covers
            // every system.
            if (SystemViewerFeature.SessionStateByConnection.TryGetValue(ctx.SessionId, out var viewerState) && viewerState.SelectedSystemId > 0)
            {
                sessionSystemId = viewerState.SelectedSystemId;
            }

            // EntityId.Invalid means the search found nothing, so no spawn is queued.
            bodyEntityId = NprSpawner.FindUncolonizedPlanet(_world, sessionSystemId);
            if (bodyEntityId == EntityId.Invalid)
            {
                return "Error: No uncolonized habitable planets found. " +
                       (sessionSystemId.HasValue
                           ? "Try viewing a system with habitable planets, or provide a body_entity_id."
                           : "Provide a body_entity_id argument.");
            }
        }

        // Validate philosophy if provided
        if (philosophyId != null)
        {
            // Initialize runs before the lookup so the registry is filled even if no earlier
            // command has loaded it.
            NpcDesignPhilosophyRegistry.Initialize();
            if (!NpcDesignPhilosophyRegistry.TryGetById(philosophyId, out _))
            {
                var availableIds = string.Join(", ", NpcDesignPhilosophyRegistry.GetAll().Select(p => p.Id));
                return $"Error: Unknown philosophy '{philosophyId}'. Available: {availableIds}";
            }
        }

        // Build the config directly
        var config = new NpcCreationConfig
        {
            PhilosophyId = philosophyId,
            PopulationMillions = populationMillions,
            RaceName = raceName,
        };

        // Use the shared spawner for both arg-provided and auto-resolved cases.
        NprSpawner.EnqueueSpawn(GameSettingsComponent.AuroraDefaults, config, bodyEntityId);

        // Ids parsed from the argument can be negative, because TryParseEntityId accepts any long.
        var bodyInfo = bodyEntityId.Id >= 0
            ? $"Body: {bodyEntityId.Id} (will auto-pick habitable alternative if uncolonizable)"
            : "Body: auto-select (most habitable)";

        // Success only means the spawn was queued. NprSpawnSystem does the actual creation later,
        // so a failure there will not show up in this reply.
        return $"NPR spawn queued. Philosophy: {philosophyId ?? "random"}, " +
               $"Population: {populationMillions}M, {bodyInfo}. " +
               $"The NPR will appear next frame.";
    }

    /// <summary>
    /// Debug command: Spawns an NPR in a catalog system near home with a jump point and
    /// habitable conditions applied to the selected body for easy terraforming testing.
    /// Uses a real catalog system entry near Sol.
    /// </summary>
    [ConsoleCommand(
        "core.sm_debug_spawn_npr",
        "DEBUG: Creates a habitable system near Sol with JP link and spawns an NPR",
        "core.sm_debug_spawn_npr [philosophy_id] [population_millions]",
        PlayerRole.SpaceMaster | PlayerRole.TestDirector)]
    public string DebugSpawnNprWithSystem(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (_world == null || _registry == null)
        {
            return "Error: World or registry not available.";
        }

        var philosophyId = args.Count >= 1 && !string.IsNullOrWhiteSpace(args[0]) ? args[0] : null;

        var populationMillions = 500.0;
        if (args.Count >= 2 && double.TryParse(args[1], out var parsedPopulationMillions))
        {
            populationMillions = Math.Max(1.0, parsedPopulationMillions);
        }

        // Step 1: Find Sol (G2V) as home system
        var solStarId = EntityId.Invalid;
        var solX = 0f;
        var solY = 0f;
        // If several stars are named "Sol", the last one visited wins.
        _world.ForEach((EntityId id, ref CelestialBodyComponent body, ref MetadataComponent meta, ref PositionComponent pos) =>
        {
            if (body.Type == CelestialType.Star && meta.Name.ToString() == "Sol")
            {
                solStarId = id;
                solX = pos.X;
                solY = pos.Y;
            }
        });

        if (solStarId == EntityId.Invalid)
        {
            return "Error: Could not find Sol star.";
        }

        // Step 2: Pick a catalog system near Sol (within 20 LY)
        var allCatalogEntries = _registry.Get<KnownStarSystemDefinition>().GetAll().ToList();
        if (allCatalogEntries.Count == 0)
        {
            return "Error: No known star catalog entries.";
        }

        // The lower bound drops entries with a distance of zero or less, which keeps Sol's own
        // entry out. The upper bound keeps only entries closer than 20.
        var nearbyEntries = allCatalogEntries.Where(c => c.DistanceFromSol > 0 && c.DistanceFromSol < 20.0).ToList();
        if (nearbyEntries.Count == 0)
        {
            // If nothing lies within 20, the command falls back to the first 20 entries with a
            // positive distance, in registry order, not the 20 nearest ones.
            nearbyEntries = allCatalogEntries.Where(c => c.DistanceFromSol > 0).Take(20).ToList();
        }
        if (nearbyEntries.Count == 0)
        {
            return "Error: No suitable catalog entries found.";
        }

        // This first pick is only a fallback for the reported name; the loop below replaces it on
        // success.
        var targetCatalogEntry = nearbyEntries[new Random().Next(nearbyEntries.Count)];

        // Step 3: Generate catalog system and ensure habitable body exists
        const double kmPerAu = 1.495978707e8;
        IEntityRef? targetSystem = null;
        EntityId? habitableBody = null;
        const int maxCatalogAttempts = 5;

        for (var catalogAttempt = 0; catalogAttempt < maxCatalogAttempts; catalogAttempt++)
        {
            // Each attempt draws its own catalog entry; the entry picked before the loop survives
            // only if every attempt fails, and then the method returns an error anyway, so the
            // reported entry always matches the system that was generated.
            var shuffled = nearbyEntries[new Random().Next(nearbyEntries.Count)];
            // The distance is 300 to 599 hundredths of kmPerAu, so 3.00 to 5.99 times that
            // constant. For example, a draw of 150 gives (300 + 150) * 1.495978707e8 / 100 =
            // 6.73e8 km from Sol.
            var distKm = (300 + new Random().Next(300)) * kmPerAu / 100.0;
            // The angle is a whole degree from 0 to 359, converted to radians for Math.Cos and
            // Math.Sin.
            var angle = new Random().Next(360) * Math.PI / 180.0;
            var systemX = solX + (distKm * Math.Cos(angle));
            var systemY = solY + (distKm * Math.Sin(angle));

            // A null result means generation failed for this entry; that attempt counts toward the
            // five and the loop moves on to another draw.
            var candidateSystem = ProceduralScenarioGenerator.GenerateKnownSystem(_world, _registry, shuffled, systemX, systemY);
            if (candidateSystem == null)
            {
                continue;
            }

            // Try to find habitable planet without terraforming
            var candidateBody = FindBestPlanetInSystem(_world, candidateSystem.Id.Id);
            if (!candidateBody.HasValue)
            {
                // Apply habitable conditions to the first planet orbiting the candidate system
                _world.ForEach((EntityId id, ref OrbitComponent orbit, ref CelestialBodyComponent b) =>
                {
                    // The !candidateBody.HasValue check limits the change to the first matching
                    // planet ForEach visits. Without it, every planet of the system would be
                    // overwritten, and candidateBody would end on the last one.
                    if (orbit.Parent.Id == candidateSystem.Id.Id && b.Type == CelestialType.Planet && !candidateBody.HasValue)
                    {
                        // This changes the world in place. If a later step fails, the altered
                        // planet keeps its new atmosphere and temperature.
                        ApplyHabitableConditions(_world, _world.GetEntity(id));
                        candidateBody = id;
                    }
                });
            }

            if (candidateBody.HasValue)
            {
                targetSystem = candidateSystem;
                habitableBody = candidateBody;
                targetCatalogEntry = shuffled;
                break;
            }

            // No planet to settle - delete and retry, as the NPR home system allocator does, so a
            // failed attempt leaves no unreachable system behind.
            NprHomeSystemAllocator.DeleteSystem(_world, candidateSystem.Id);
        }

        if (targetSystem == null || !habitableBody.HasValue)
        {
            // The number 5 in this message has to match maxCatalogAttempts.
            return "Error: Failed to find a catalog system with habitable planets after 5 attempts.";
        }

        // Step 4: Generate mineral deposits for all pending bodies (creates S&S static hex data)
        MineralGenerationRules.GenerateAllPendingDeposits(_world, _registry);

        // Step 5: Create JP link between Sol and new system
        CreateJumpPointLink(_world, solStarId, targetSystem.Id);

        // Step 6: Mark new system as explored
        MarkSystemExplored(_world, targetSystem.Id.Id);

        // Step 7: Get system name
        var systemName = GetStarSystemName(_world, targetSystem.Id);

        // Enqueue NPR spawn on the chosen body using the shared spawner.
        var config = new NpcCreationConfig
        {
            PhilosophyId = philosophyId,
            PopulationMillions = populationMillions,
        };
        NprSpawner.EnqueueSpawn(GameSettingsComponent.AuroraDefaults, config, habitableBody.Value);

        return $"DEBUG: Created system '{systemName}' ({targetCatalogEntry.Name}) with JP to Sol. " +
               $"NPR spawn queued on body {habitableBody.Value.Id}. " +
               $"Philosophy: {philosophyId ?? "random"}, Pop: {populationMillions}M.";
    }

    private static void ApplyHabitableConditions(IWorld world, IEntityRef body)
    {
        // Set Earth-like atmosphere for testing
        var targetAtmPsi = 0.75 + (System.Random.Shared.NextDouble() * 0.5); // 0.75-1.25 atm
        var oxygenFraction = 0.15 + (System.Random.Shared.NextDouble() * 0.15); // 15-30%
        // The two gases make up the whole atmosphere, so their fractions always sum to 1.
        var n2Fraction = 1.0 - oxygenFraction;

        var gases = new List<GasEntry>
        {
            new() { GasId = 7, PartialPressureAtm = targetAtmPsi * n2Fraction, Percentage = n2Fraction, FrozenOut = false },
            new() { GasId = 10, PartialPressureAtm = targetAtmPsi * oxygenFraction, Percentage = oxygenFraction, FrozenOut = false },
        };
        // The atmosphere is replaced before the environment fields below are written, so those
        // fields finish with the values set here.
        AtmosphereUtility.ReplaceAtmosphere(world, body, gases);

        // Set liquid water temperature
        ref var env = ref body.Get<BodyEnvironmentComponent>();
        env.SurfaceTemperature = 250 + (System.Random.Shared.NextDouble() * 60); // 250-310 K (liquid water ~0-50C)
        // BaseTemperature copies the rolled surface temperature, so both start out equal.
        env.BaseTemperature = env.SurfaceTemperature;
        env.OxygenFraction = oxygenFraction;
        env.AtmosphericPressure = targetAtmPsi;
        env.TidalLocked = false;

        // Add hydrosphere for liquid water
        env.HydroExtent = Math.Min(70.0, 50.0 + System.Random.Shared.NextDouble() * 20.0); // 50-70% hydro coverage
    }

    /// <summary>
    /// Creates a jump point link between two systems.
    /// </summary>
    /// <param name="world">The game world.</param>
    /// <param name="systemA">First system entity ID.</param>
    /// <param name="systemB">Second system entity ID.</param>
    internal static void CreateJumpPointLink(IWorld world, EntityId systemA, EntityId systemB)
    {
        var rng = System.Random.Shared;

        // Get system centers for bearing calculation
        var (centerAx, centerAy) = GetSystemCenter(world, systemA);
        var (centerBx, centerBy) = GetSystemCenter(world, systemB);

        // Roll placement for jump point in system A (authoritative via OrbitalMath conversions)
        var (xA, yA, distanceA, bearingA) = RollJumpPointPlacement(world, systemA, (centerAx, centerAy), rng);

        // Create jump point in system A with bearing from system A's star center
        var jpA = world.CreateEntity();
        // Both jump points use replication group 0, like the other entities this feature spawns.
        jpA.Set(new ReplicationGroup { GroupId = 0 });
        // The link fields start at 0 because the partner jump point does not exist yet. They are
        // filled in once both entities have been created.
        jpA.Set(new JumpPointComponent
        {
            SystemEntityId = systemA.Id,
            X = xA,
            Y = yA,
            Distance = distanceA,
            Bearing = bearingA,
            LinkedSystemEntityId = 0,
            LinkedJumpPointEntityId = 0,
        });

        // Roll placement for jump point in system B (independent placement ensures mutual reachability)
        var (xB, yB, distanceB, bearingB) = RollJumpPointPlacement(world, systemB, (centerBx, centerBy), rng);

        // Create jump point in system B with bearing from system B's star center
        var jpB = world.CreateEntity();
        jpB.Set(new ReplicationGroup { GroupId = 0 });
        jpB.Set(new JumpPointComponent
        {
            SystemEntityId = systemB.Id,
            X = xB,
            Y = yB,
            Distance = distanceB,
            Bearing = bearingB,
            LinkedSystemEntityId = 0,
            LinkedJumpPointEntityId = 0,
        });

        // Link them to each other
        ref var comp1 = ref jpA.Get<JumpPointComponent>();
        comp1.LinkedSystemEntityId = systemB.Id;
        // The partner link stores the entity index (Id.Id), while system links store EntityId.Id;
        // code that reads these fields has to compare against the same form.
        comp1.LinkedJumpPointEntityId = jpB.Id.Id; // Use Id.Id (entity index) instead of full composite packed value
        ref var comp2 = ref jpB.Get<JumpPointComponent>();
        comp2.LinkedSystemEntityId = systemA.Id;
        comp2.LinkedJumpPointEntityId = jpA.Id.Id;
    }

    /// <summary>
    /// Hook for marking a system as explored; currently performs no action.
    /// </summary>
    /// <param name="world">The game world.</param>
    /// <param name="systemId">The system entity ID to mark as explored.</param>
    private static void MarkSystemExplored(IWorld world, long systemId)
    {
    }

    /// <summary>
    /// Gets the star system name from a system entity.
    /// </summary>
    private static string GetStarSystemName(IWorld world, EntityId starId)
    {
        var starEntity = world.GetEntity(starId);
        if (starEntity != null && starEntity.Has<MetadataComponent>())
        {
            return starEntity.Get<MetadataComponent>().Name.ToString();
        }
        // A missing entity or missing metadata falls back to a name built from the id, so this
        // method never returns null.
        return $"Star-{starId.Id}";
    }

    /// <summary>
    /// Rolls a jump point placement around a system star using Aurora formulas.
    /// Uses OrbitalMath to convert bearing/distance to deltaX/deltaY in km and returns absolute coordinates.
    /// </summary>
    private static (double X, double Y, double Distance, int Bearing) RollJumpPointPlacement(
        IWorld world,
        EntityId systemId,
        (float X, float Y) center,
        Random rng)
    {
        // Use Aurora formulas via JumpPointGenerationSystem authoritative helpers
        var (starMassSolar, starRadiusKm) = ResolveStarMassAndRadius(world, systemId);

        // The bearing is a whole degree from 0 to 359; the roll runs from 1 to 4000 and the
        // multiplier from 1 to 10, because the upper bounds of Random.Next are exclusive.
        var bearing = rng.Next(360);
        var roll = rng.Next(1, 4001);
        var mult = rng.Next(1, 11);

        var distance = JumpPointGenerationSystem.RollDistanceKm(starMassSolar, starRadiusKm, roll, mult);

        // Convert bearing + distance to absolute coordinates using OrbitalMath (authoritative)
        var (deltaX, deltaY) = OrbitalMath.BearingToDeltaKm(distance, bearing);

        // The deltas are added to the star's absolute position, so the returned X and Y are world
        // coordinates, while Distance and Bearing are relative to the star.
        return (center.X + deltaX, center.Y + deltaY, distance, bearing);
    }

    /// <summary>
    /// Computes a jump point distance around a system star using Aurora formulas.
    /// </summary>
    private static double ComputeJumpPointDistance(IWorld world, EntityId systemId, Random rng)
    {
        var (starMassSolar, starRadiusKm) = ResolveStarMassAndRadius(world, systemId);

        var roll = rng.Next(1, 4001);
        var mult = rng.Next(1, 11);

        return JumpPointGenerationSystem.RollDistanceKm(starMassSolar, starRadiusKm, roll, mult);
    }

    /// <summary>
    /// Resolves star primary mass (solar masses) and radius for JP science.
    /// Uses the System star's CelestialBodyComponent.
    /// </summary>
    private static (double PrimaryMassSolar, double RadiusKm) ResolveStarMassAndRadius(
        IWorld world,
        EntityId systemId)
    {
        var systemEntity = world.GetEntity(systemId);
        if (systemEntity != null && systemEntity.Has<CelestialBodyComponent>())
        {
            var star = systemEntity.Get<CelestialBodyComponent>();
            // Normalize UWP mass via shared helper (to solar masses)
            var massSolar = JumpPointGenerationSystem.NormalizeStarMass(star.Mass);
            // A radius of zero or less falls back to 696340 km.
            var radius = star.Radius > 0 ? star.Radius : 696340.0; // km fallback
            return (massSolar, radius);
        }

        // When the system entity or its body data is missing, the method assumes 1 solar mass and
        // a radius of 696340 km.
        return (1.0, 696340.0);
    }

    /// <summary>
    /// Gets the absolute X,Y center of a system star (PositionComponent at system entity).
    /// Falls back to (0,0) if not found.
    /// </summary>
    private static (float X, float Y) GetSystemCenter(IWorld world, EntityId systemId)
    {
        var systemEntity = world.GetEntity(systemId);
        if (systemEntity != null && systemEntity.Has<PositionComponent>())
        {
            var pos = systemEntity.Get<PositionComponent>();
            return (pos.X, pos.Y);
        }

        // A system without a position is treated as sitting at the origin, so its jump point is
        // placed around (0, 0).
        return (0f, 0f);
    }

    /// <inheritdoc/>
    public void OnEnable(IFeatureContext context)
    {
        _world = context.World;
        _registry = context.Registry;

        // Initialize NprSpawner's cached registry for database-driven design
        NprSpawner.Initialize(context.Registry);

        // Register the NPR spawn system to process pending spawns
        context.RegisterSystem(new NprSpawnSystem());
    }

    /// <inheritdoc/>
    public void OnDisable()
    {
        // Clearing these fields makes later commands return "World not available" instead of
        // touching a disabled world.
        _world = null;
        _registry = null;
    }

    /// <summary>
    /// Console command to spawn a fleet at a specific position.
    /// Usage: core.spawn_fleet &lt;x&gt; &lt;y&gt; [shipCount] [ownerPlayerId]
    /// </summary>
    [ConsoleCommand(
        name: "core.spawn_fleet",
        description: "Spawns a fleet at the specified position",
        usage: "core.spawn_fleet <x> <y> [shipCount] [ownerPlayerId]",
        requiredRole: PlayerRole.SpaceMaster)]
    public string SpawnFleet(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        // Validate SpaceMaster mode
        if (!ValidateSpaceMasterMode(ctx, out var validationError))
        {
            return validationError;
        }

        // Parse arguments
        if (args.Count < 2)
        {
            return "Error: Usage: core.spawn_fleet <x> <y> [shipCount] [ownerPlayerId]";
        }

        if (!TryParsePosition(args[0], args[1], out var position, out var positionError))
        {
            return positionError;
        }

        var shipCount = 1;
        if (args.Count >= 3)
        {
            // A failed int.TryParse sets shipCount to 0, but the method returns right away, so
            // that value is never used.
            if (!int.TryParse(args[2], out shipCount))
            {
                return "Error: shipCount must be a valid integer.";
            }

            if (shipCount <= 0)
            {
                return "Error: shipCount must be greater than 0.";
            }
        }

        var ownerId = ctx.PlayerId;
        if (args.Count >= 4)
        {
            // Any text is taken as the owner's player id. Blank text is rejected below, and an id
            // that owns no race when the fleet is created.
            ownerId = args[3];
        }

        if (string.IsNullOrWhiteSpace(ownerId))
        {
            return "Error: Owner player ID is required.";
        }

        // Create fleet entity
        return CreateFleetEntity(ctx, position, shipCount, ownerId);
    }

    /// <summary>
    /// Console command to spawn a planet at a specific position.
    /// Usage: core.spawn_planet &lt;x&gt; &lt;y&gt; [mass] [radius]
    /// </summary>
    [ConsoleCommand(
        name: "core.spawn_planet",
        description: "Spawns a planet at the specified position",
        usage: "core.spawn_planet <x> <y> [mass] [radius]",
        requiredRole: PlayerRole.SpaceMaster)]
    public string SpawnPlanet(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        // Validate SpaceMaster mode
        if (!ValidateSpaceMasterMode(ctx, out var validationError))
        {
            return validationError;
        }

        // Parse arguments
        if (args.Count < 2)
        {
            return "Error: Usage: core.spawn_planet <x> <y> [mass] [radius]";
        }

        if (!TryParsePosition(args[0], args[1], out var position, out var positionError))
        {
            return positionError;
        }

        var mass = 5.972e24; // Earth mass in kg
        if (args.Count >= 3)
        {
            // On a failed parse, TryParse overwrites the Earth default with 0, and the method
            // returns an error.
            if (!double.TryParse(args[2], out mass))
            {
                return "Error: mass must be a valid number.";
            }

            if (mass <= 0)
            {
                return "Error: mass must be greater than 0.";
            }
        }

        var radius = 6371.0; // Earth radius in km
        if (args.Count >= 4)
        {
            if (!double.TryParse(args[3], out radius))
            {
                return "Error: radius must be a valid number.";
            }

            if (radius <= 0)
            {
                return "Error: radius must be greater than 0.";
            }
        }

        // Create planet entity
        return CreatePlanetEntity(ctx, position, mass, radius);
    }

    /// <summary>
    /// Console command to spawn a colony at a specific position.
    /// Usage: core.spawn_colony &lt;x&gt; &lt;y&gt; &lt;ownerRaceId&gt; [population] [bodyEntityId]
    /// </summary>
    [ConsoleCommand(
        name: "core.spawn_colony",
        description: "Spawns a colony at the specified position",
        usage: "core.spawn_colony <x> <y> <ownerRaceId> [population] [bodyEntityId] [--skip-survey]",
        requiredRole: PlayerRole.SpaceMaster)]
    public string SpawnColony(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        // Validate SpaceMaster mode
        if (!ValidateSpaceMasterMode(ctx, out var validationError))
        {
            return validationError;
        }

        // Parse arguments
        if (args.Count < 3)
        {
            // This usage text leaves out the optional body id and --skip-survey flag that the loop
            // below accepts.
            return "Error: Usage: core.spawn_colony <x> <y> <ownerRaceId> [population]";
        }

        if (!TryParsePosition(args[0], args[1], out var position, out var positionError))
        {
            return positionError;
        }

        var ownerRaceIdArg = args[2];
        if (!TryParseEntityId(ownerRaceIdArg, out var ownerRaceId))
        {
            return "Error: ownerRaceId must be a valid entity ID in format 'id,generation' (e.g., '42,0').";
        }

        var population = 1000000L; // 1 million
        if (args.Count >= 4)
        {
            if (!long.TryParse(args[3], out population))
            {
                return "Error: population must be a valid integer.";
            }

            if (population <= 0)
            {
                return "Error: population must be greater than 0.";
            }
        }

        // Parse optional bodyEntityId and --skip-survey flag (can come after population)
        var bodyEntityId = EntityId.Invalid;
        var skipSurvey = false;
        // The optional arguments after population can come in any order. Only the first valid id
        // is taken; a second id, or any other text, is an error.
        for (var i = 4; i < args.Count; i++)
        {
            var arg = args[i];
            if (string.Equals(arg, "--skip-survey", StringComparison.OrdinalIgnoreCase))
            {
                skipSurvey = true;
            }
            else if (bodyEntityId == EntityId.Invalid && TryParseEntityId(arg, out var parsedBodyId))
            {
                bodyEntityId = parsedBodyId;
            }
            else
            {
                return $"Error: Unrecognized argument '{arg}'.";
            }
        }

        // Create colony entity
        return CreateColonyEntity(ctx, position, ownerRaceId, population, bodyEntityId, skipSurvey);
    }

    /// <summary>
    /// Console command to spawn a hostile NPR fleet with armed ships.
    /// Usage: core.sm_spawn_hostile_fleet &lt;x_km&gt; &lt;y_km&gt; [composition] [fleet_name] [race_name]
    /// Compositions: balanced (default), missile, beam, picket
    /// </summary>
    [ConsoleCommand(
        name: "core.sm_spawn_hostile_fleet",
        description: "Spawns a hostile NPR fleet with armed ships",
        usage: "core.sm_spawn_hostile_fleet <x_km> <y_km> [composition] [fleet_name] [race_name]",
        requiredRole: PlayerRole.SpaceMaster)]
    public string SpawnHostileFleet(ConsoleCommandContext ctx, IReadOnlyList<string> args)
    {
        if (!ValidateSpaceMasterMode(ctx, out var validationError))
        {
            return validationError;
        }

        if (args.Count < 2)
        {
            return "Error: Usage: core.sm_spawn_hostile_fleet <x_km> <y_km> [composition] [fleet_name] [race_name]\nCompositions: balanced (default), missile, beam, picket";
        }

        if (!double.TryParse(args[0], out var x))
        {
            return "Error: X coordinate must be a valid number.";
        }

        if (!double.TryParse(args[1], out var y))
        {
            return "Error: Y coordinate must be a valid number.";
        }

        var composition = FleetComposition.Balanced;
        if (args.Count >= 3)
        {
            // Any unrecognized composition name, including a typo, quietly becomes Balanced.
            composition = args[2].ToLowerInvariant() switch
            {
                "missile" => FleetComposition.MissileHeavy,
                "beam" => FleetComposition.BeamHeavy,
                "picket" => FleetComposition.SensorPicket,
                _ => FleetComposition.Balanced,
            };
        }

        var fleetName = args.Count >= 4 && !string.IsNullOrWhiteSpace(args[3]) ? args[3] : "Hostile Fleet";
        var raceName = args.Count >= 5 && !string.IsNullOrWhiteSpace(args[4]) ? args[4] : "Unknown Hostiles";

        var request = new SpawnRequest(x, y, composition, fleetName, raceName);
        // The null-forgiving operators assume the feature is enabled; this command does not check
        // _world or _registry before using them.
        var result = HostileFleetSpawner.Spawn(_world!, _registry!, request);

        // An invalid race id signals failure, and the spawner's messages explain why.
        if (result.RaceEntityId == EntityId.Invalid)
        {
            return string.Join("\n", result.Messages);
        }

        return $"{string.Join("\n", result.Messages)}\nRace ID: {result.RaceEntityId.Id}, Fleet ID: {result.FleetEntityId.Id}";
    }

    #region Helper Methods

    /// <summary>
    /// Validates that the player executing the command is in SpaceMaster mode.
    /// </summary>
    private bool ValidateSpaceMasterMode(ConsoleCommandContext ctx, [NotNullWhen(false)] out string? error)
    {
        error = null;

        // Get player persistence service
        var persistence = ctx.Services.GetService(typeof(IPlayerPersistence)) as IPlayerPersistence;
        if (persistence == null)
        {
            error = "Error: PlayerPersistence service not available.";
            return false;
        }

        // Get player ID
        var playerId = ctx.PlayerId;
        if (string.IsNullOrWhiteSpace(playerId))
        {
            error = "Error: Player ID not found in context.";
            return false;
        }

        // Get player profile to check SM mode
        try
        {
            // This blocks on the async profile lookup so the synchronous console command can use
            // the result.
            var profile = persistence.GetProfile<PlayerProfile>(playerId).GetAwaiter().GetResult();
            if (profile == null)
            {
                error = "Error: Player profile not found.";
                return false;
            }

            // Check if player has SpaceMaster role
            if (!profile.Roles.HasFlag(PlayerRole.SpaceMaster))
            {
                error = "Error: You must have the SpaceMaster role to use this command.";
                return false;
            }

            // Check if SM mode is active
            if (!profile.IsSmModeActive)
            {
                error = "Error: Space Master mode is not active. Use 'sm.toggle' to activate it.";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            error = $"Error: Failed to validate Space Master mode - {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Parses position arguments from strings.
    /// </summary>
    private bool TryParsePosition(string xArg, string yArg, out PositionComponent position, [NotNullWhen(false)] out string? error)
    {
        error = null;
        position = default;

        // These use the current culture's number format and accept only values that fit a float.
        if (!float.TryParse(xArg, out var x))
        {
            error = "Error: X coordinate must be a valid number.";
            return false;
        }

        if (!float.TryParse(yArg, out var y))
        {
            error = "Error: Y coordinate must be a valid number.";
            return false;
        }

        position = new PositionComponent { X = x, Y = y };
        return true;
    }

    /// <summary>
    /// Parses an entity ID from a string.
    /// </summary>
    private bool TryParseEntityId(string idArg, out EntityId entityId)
    {
        entityId = EntityId.Invalid;
        // The expected format is exactly "id,generation", for example "42,0"; a missing or extra
        // comma fails.
        var parts = idArg.Split(',');
        if (parts.Length != 2)
        {
            return false;
        }

        if (!long.TryParse(parts[0], out var id))
        {
            return false;
        }

        if (!int.TryParse(parts[1], out var generation))
        {
            return false;
        }

        entityId = new EntityId(id, generation);
        return true;
    }

    /// <summary>
    /// Creates a fleet entity at the specified position.
    /// </summary>
    private string CreateFleetEntity(ConsoleCommandContext ctx, PositionComponent position, int shipCount, string ownerId)
    {
        if (_world == null)
        {
            return "Error: World not available.";
        }

        var ownerRaceId = ResolveOwnerRaceId(ctx, ownerId);
        if (ownerRaceId == EntityId.Invalid)
        {
            return $"Error: No race found for owner '{ownerId}'.";
        }

        try
        {
            var entity = _world.CreateEntity();

            // The name includes the entity index, so it can only be built after the entity exists.
            var fleetName = $"SM-Fleet-{entity.Id.Id}";
            var fleetData = new FleetComponent
            {
                Name = (FixedString128)fleetName,
                RaceEntityId = ownerRaceId.Id,
                AdminCommandEntityId = 0,
                SystemEntityId = ResolveSpawnSystemId(ownerRaceId),
                X = position.X,
                Y = position.Y,
                Speed = 1,
                ShipCount = shipCount,
            };

            entity.Set(position);
            entity.Set(fleetData);
            // The same name is cut down to FixedString32 here but kept as FixedString128 in the
            // fleet.
            entity.Set(new MetadataComponent { Name = (FixedString32)fleetName });
            entity.Set(new ReplicationGroup { GroupId = 0 });

            ctx.Logger.Info("SpaceMasterSpawn", $"Fleet spawned at ({position.X}, {position.Y}) with {shipCount} ships");

            return $"Fleet spawned successfully. Entity ID: {entity.Id}";
        }
        catch (Exception ex)
        {
            ctx.Logger.Error("SpaceMasterSpawn", $"Failed to spawn fleet: {ex.Message}");
            return $"Error: Failed to spawn fleet - {ex.Message}";
        }
    }

    /// <summary>
    /// The race a spawned fleet belongs to: for the caller, the race the caller is playing; for
    /// another player id (a player's name), the first race that player owns. Invalid when none is
    /// found.
    /// </summary>
    private EntityId ResolveOwnerRaceId(ConsoleCommandContext ctx, string ownerId)
    {
        if (ownerId == ctx.PlayerId)
        {
            return ActiveRaceResolver.GetActiveRaceId(_world!, ctx.SessionId);
        }

        var playerEntityId = EntityId.Invalid;
        _world!.ForEach((EntityId id, ref PlayerComponent player) =>
        {
            if (playerEntityId == EntityId.Invalid && player.Name.ToString() == ownerId)
                playerEntityId = id;
        });

        var raceId = EntityId.Invalid;
        _world.ForEach((EntityId id, ref RaceComponent race) =>
        {
            // A computer-run race is its own player.
            if (raceId == EntityId.Invalid && playerEntityId != EntityId.Invalid && (race.OwnerPlayerId.Id == playerEntityId.Id || id.Id == playerEntityId.Id))
                raceId = id;
        });
        return raceId;
    }

    /// <summary>
    /// The system a spawned fleet stands in: the system being viewed, else the system of the
    /// owner's first colony.
    /// </summary>
    private long ResolveSpawnSystemId(EntityId ownerRaceId)
    {
        if (SystemViewContext.CurrentViewedSystemId > 0)
        {
            return SystemViewContext.CurrentViewedSystemId;
        }

        return FleetFactory.ResolveSystemEntityId(_world!, AdminCommandSeedingSystem.FindHomeColonyId(_world!, ownerRaceId)).Id;
    }

    /// <summary>
    /// Creates a planet entity at the specified position.
    /// </summary>
    private string CreatePlanetEntity(ConsoleCommandContext ctx, PositionComponent position, double mass, double radius)
    {
        if (_world == null)
        {
            return "Error: World not available.";
        }

        try
        {
            var entity = _world.CreateEntity();

            var celestialBody = new CelestialBodyComponent
            {
                Type = CelestialType.Planet,
                Mass = mass,
                Radius = radius,
            };

            entity.Set(position);
            entity.Set(celestialBody);
            // Unlike fleets and colonies, spawned planets get no ReplicationGroup.
            entity.Set(new MetadataComponent { Name = (FixedString32)$"SM-Planet-{entity.Id.Id}" });

            ctx.Logger.Info("SpaceMasterSpawn", $"Planet spawned at ({position.X}, {position.Y}) with mass {mass} and radius {radius}");

            return $"Planet spawned successfully. Entity ID: {entity.Id}";
        }
        catch (Exception ex)
        {
            ctx.Logger.Error("SpaceMasterSpawn", $"Failed to spawn planet: {ex.Message}");
            return $"Error: Failed to spawn planet - {ex.Message}";
        }
    }

    /// <summary>
    /// Creates a colony entity at the specified position.
    /// </summary>
    private string CreateColonyEntity(
        ConsoleCommandContext ctx,
        PositionComponent position,
        EntityId ownerRaceId,
        long population,
        EntityId bodyEntityId,
        bool skipSurvey)
    {
        if (_world == null)
        {
            return "Error: World not available.";
        }

        try
        {
            // A given body takes the full establishment path, which checks habitability. Without
            // one, the colony is created directly with no checks at all.
            if (bodyEntityId != EntityId.Invalid)
            {
                // Use the full establishment command, which honors habitability checks and
                // initializes survey/fleet components for space masters.
                var establishment = ColonyEstablishmentCommand.TryEstablishColony(
                    _world,
                    bodyEntityId,
                    ownerRaceId,
                    !skipSurvey,
                    population);

                if (!establishment.Success)
                {
                    ctx.Logger.Log(
                        "SpaceMasterSpawn",
                        LogLevel.Warning,
                        $"Failed to establish colony on body {bodyEntityId}: {establishment.Message}");
                    return $"Error: {establishment.Message}";
                }

                ctx.Logger.Info(
                    "SpaceMasterSpawn",
                    $"Colony established on body {bodyEntityId} with {population} population");

                // Return the colony's actual entity ID for testing/integration tests
                return $"Colony spawned successfully. Entity ID: {establishment.ColonyId}";
            }
            else
            {
                // Spawn a standalone colony at the specified position (no body attached).
                // This is useful for rapidly bootstrapping test/demo worlds.
                var entity = _world.CreateEntity();

                var celestialBody = new CelestialBodyComponent
                {
                    Type = CelestialType.Planet,
                    Mass = 5.972e24,
                    Radius = 6371.0,
                };

                var colony = new ColonyComponent
                {
                    OwnerRaceId = ownerRaceId,
                };

                var populationData = new PopulationComponent
                {
                    Count = population,
                    GrowthAccumulator = 0.0,
                };

                entity.Set(position);
                entity.Set(celestialBody);
                entity.Set(colony);
                entity.Set(populationData);
                entity.Set(new MetadataComponent { Name = (FixedString32)$"SM-Colony-{entity.Id.Id}" });
                // Standalone colonies use replication group 0.
                entity.Set(new ReplicationGroup { GroupId = 0 });

                ctx.Logger.Info("SpaceMasterSpawn", $"Colony spawned at ({position.X}, {position.Y}) with {population} population");

                return $"Colony spawned successfully. Entity ID: {entity.Id}";
            }
        }
        catch (Exception ex)
        {
            ctx.Logger.Error("SpaceMasterSpawn", $"Failed to spawn colony: {ex.Message}");
            return $"Error: Failed to spawn colony - {ex.Message}";
        }
    }

    /// <summary>
    /// Finds the most suitable habitable planet in a target system for NPR spawning.
    /// Evaluates the colony cost of each candidate planet and returns the one with the lowest cost below 10000.
    /// </summary>
    internal static EntityId? FindBestPlanetInSystem(IWorld world, long starId)
    {
        EntityId? best = null;
        var bestCost = double.MaxValue;
        // Cost is judged against the default species, not the race that will actually spawn.
        var species = SpeciesComponent.CreateDefault();

        world.ForEach((EntityId id, ref OrbitComponent orbit, ref CelestialBodyComponent body, ref BodyEnvironmentComponent env) =>
        {
            // Only planets whose orbit parent is the given star count; moons of those planets are
            // skipped.
            if (orbit.Parent.Id != starId || body.Type != CelestialType.Planet)
            {
                return;
            }

            var entity = world.GetEntity(id);
            if (entity == null)
            {
                return;
            }

            // Evaluate colony cost on the raw environment
            var colonyCost = PopulationGrowthRules.ComputeColonyCost(world, entity, in env, species);
            // A cost of 10000 or more rules a planet out. On equal costs the first planet visited
            // is kept, since the comparison is strict. Null means no planet qualified.
            if (colonyCost < bestCost && colonyCost < 10000)
            {
                bestCost = colonyCost;
                best = id;
            }
        });

        return best;
    }

    #endregion
}

using Torlavan.Api;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan.Api.Data;
using Torlavan.Api.State;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan.AuroraImporter.IR;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Systems;
using Torlavan.AuroraImporter;
using Torlavan4X.Core.Features.SystemGeneration.Systems;

namespace Torlavan4X.Core.Features.AuroraImporter;

/// <summary>
/// Maps a parsed <see cref="AuroraGameModel"/> onto a target Torlavan world
/// by writing components directly.
/// Coverage: systems -> bodies -> races -> populations -> minerals -> techs,
/// plus the game clock. Data that cannot be mapped is noted in the
/// <see cref="ImportReport"/> rather than silently dropped.
/// </summary>
public static class AuroraWorldBuilder
{
    /// <summary>
    /// Converts degrees to radians, e.g. 90 degrees * (π/180) ≈ 1.5708.
    /// </summary>
    private const double DegToRad = Math.PI / 180.0;
    /// <summary>
    /// E.g. 2 hours * 3600 = 7200 seconds.
    /// </summary>
    private const double HoursToSeconds = 3600.0;

    /// <param name="world">
    /// Target world — normally a fresh isolated <see cref="Torlavan.Api.World"/>
    /// (see <c>World.Create(...)</c>), so mapping a parse result twice never
    /// appends the same Aurora entities to an already-populated world.
    /// </param>
    /// <param name="registry">
    /// Needed by <see cref="MapMinerals"/> (to resolve mineral type by content
    /// id -> stable Torlavan resource index, never a raw Aurora id) and
    /// <see cref="MapTechs"/> (<see cref="TechnologyRegistry.GetHandleByAuroraTechId"/>/
    /// <see cref="TechnologyRegistry.GetTechId"/>). Has no effect on the rest of
    /// the import — systems/bodies/jump-points/races/populations/the clock
    /// don't touch it (a race's NPR flag comes straight from
    /// <see cref="AuroraRace.IsNpr"/>/<see cref="AuroraRace.IsSpecialNpr"/>, not
    /// a registry lookup).
    /// </param>
    /// <param name="logger">
    /// Optional. Warns when the save's runtime tables look stale (never fails
    /// the import) and logs a summary of the import counts.
    /// </param>
    /// <param name="gameLoop">
    /// Optional. The running loop, whose simulation clock is set to the imported game time so
    /// the game goes on from the imported date.
    /// </param>
    public static ImportReport Map(IWorld world, AuroraGameModel model, IGameRegistry registry, IGameLogger? logger = null, IGameLoop? gameLoop = null)
    {
        ImportReport report = new ImportReport();
        // Staleness only flags the report and warns; the import still runs in full.
        if (model.Staleness?.IsStale == true)
        {
            report.Stale = true;
            report.StaleReason = model.Staleness.Reason;
            logger?.Warn("AuroraImporter", "STALE DB detected — runtime tables (race_techs/ship_classes) unreliable. " + model.Staleness.Reason);
        }
        // The clock depends on none of the id maps, so it can be set before any entities are
        // mapped.
        SetGameClock(world, model, report, gameLoop);

        // Keyed by Aurora ids, so later steps resolve references through these maps instead of
        // using raw ids as entities.
        Dictionary<int, EntityId> systemToStar = new Dictionary<int, EntityId>();
        Dictionary<int, EntityId> bodyToEntity = new Dictionary<int, EntityId>();
        Dictionary<int, EntityId> raceToEntity = new Dictionary<int, EntityId>();

        // Order matters: each step fills or reads the id maps above, so systems precede orbit
        // linking and jump points, bodies precede orbits, populations and minerals, and races
        // precede populations and techs.
        MapSystems(world, model, report, systemToStar);
        MapBodies(world, model, report, bodyToEntity);
        LinkOrbitPositions(world, model, report, systemToStar, bodyToEntity);
        MapJumpPoints(world, model, report, systemToStar);
        MapRaces(world, model, report, raceToEntity);
        MapPopulations(world, model, report, bodyToEntity, raceToEntity);
        MapMinerals(world, model, registry, report, bodyToEntity);
        MapTechs(world, model, registry, report, raceToEntity);

        logger?.Info("AuroraImporter", $"Imported systems/bodies/jumps/races/pops/minerals/techs; mapped={report.Mapped} approx={report.Approximated} unmapped={report.Unmapped} dropped={report.Dropped}.");
        return report;
    }

    private static void SetGameClock(IWorld world, AuroraGameModel model, ImportReport report, IGameLoop? gameLoop)
    {
        EntityId clockId = EntityId.Invalid;
        // Reuses an existing clock entity rather than adding a second one; if several exist, the
        // last one visited wins, and if none exist clockId stays Invalid.
        world.ForEach<GameTimeComponent>((EntityId id, ref GameTimeComponent _) => clockId = id);
        // Falls back to a new entity when the lookup yields null, so the clock is always written.
        IEntityRef clock = world.GetEntity(clockId) ?? world.CreateEntity();
        clock.Set(new GameTimeComponent
        {
            TotalTime = model.Meta.GameTimeSeconds,
            SpeedFactor = 0.0, // imported games always start paused
            // The imported game time counted from the game's own start year, as every other date
            // (GameTimeHelper) is, since the imported StartYear is not mapped (see below).
            Ticks = Torlavan4X.Core.Features._Shared.GameTimeHelper.SecondsToDateTime(world, model.Meta.GameTimeSeconds).Ticks,
        });
        // The loop's clock drives the world's, so it is set to the imported time as well.
        gameLoop?.RestoreSimulationClock(model.Meta.GameTimeSeconds, 0.0);
        // One Dropped count covers all three settings together, not one count for each setting.
        report.Dropped++; // Meta.StartYear/Difficulty/ResearchSpeed have no Torlavan component to land in.
        report.Notes.Add($"game settings (StartYear={model.Meta.StartYear}, Difficulty={model.Meta.DifficultyModifier}, " +
                          $"ResearchSpeed={model.Meta.ResearchSpeed}) deferred (GameSettingsComponent mapping).");
    }

    private const double SolarMassKg = 1.989e30;
    /// <summary>A star of one solar luminosity has one solar mass; L = M^3.5 on the main sequence.</summary>
    private const double MassLuminosityExponent = 3.5;

    /// <summary>One primary star entity per Aurora system, at the system's galactic position.</summary>
    private static void MapSystems(IWorld world, AuroraGameModel model, ImportReport report, Dictionary<int, EntityId> systemToStar)
    {
        foreach (AuroraSystem system in model.Systems)
        {
            IEntityRef star = world.CreateEntity();
            // The IR has no star mass, so it is derived from the luminosity; without one the star
            // gets a solar mass.
            double luminosity = system.Luminosity ?? 0.0;
            double massSolar = luminosity > 0 ? Math.Pow(luminosity, 1.0 / MassLuminosityExponent) : 1.0;
            star.Set(new CelestialBodyComponent { Type = CelestialType.Star, Mass = massSolar * SolarMassKg });
            star.Set(new MetadataComponent { Name = system.StarName ?? $"System {system.SystemId}" });
            star.Set(new GalacticPositionComponent { X = system.GalacticX ?? 0.0, Y = system.GalacticY ?? 0.0 });
            star.Set(new PositionComponent());
            star.Set(new ReplicationGroup { GroupId = ReplicationGroupId.GameState });

            systemToStar[system.SystemId] = star.Id;
            report.AuroraToTorlavanId[$"system:{system.SystemId}"] = star.Id.Id;
            report.Mapped++;
            if (luminosity <= 0)
                report.NoteApproximated($"system {system.SystemId} has no luminosity; its star is given one solar mass.");
        }
    }

    /// <summary>One entity per system body; orbits and positions are linked afterwards.</summary>
    private static void MapBodies(IWorld world, AuroraGameModel model, ImportReport report, Dictionary<int, EntityId> bodyToEntity)
    {
        foreach (AuroraSystemBody body in model.Bodies)
        {
            CelestialType? type = CelestialTypeFromBodyTypeId(body.BodyTypeId);
            if (type is null)
                report.NoteApproximated($"body {body.SystemBodyId} has unknown body type {body.BodyTypeId}; imported as a planet.");

            IEntityRef entity = world.CreateEntity();
            entity.Set(new CelestialBodyComponent
            {
                Type = type ?? CelestialType.Planet,
                Mass = body.Mass ?? 0.0,
                Radius = body.Radius ?? 0.0,
            });
            entity.Set(new MetadataComponent { Name = body.Name ?? $"Body {body.SystemBodyId}" });
            entity.Set(new ReplicationGroup { GroupId = ReplicationGroupId.GameState });

            bodyToEntity[body.SystemBodyId] = entity.Id;
            report.AuroraToTorlavanId[$"body:{body.SystemBodyId}"] = entity.Id.Id;
            report.Mapped++;
        }
    }

    /// <summary>
    /// Gives each body its orbit around its parent body (distance in km) or its system's star
    /// (distance in AU) and its position at its starting bearing. Bodies around stars are placed
    /// first, so a moon is placed relative to its planet's position.
    /// </summary>
    private static void LinkOrbitPositions(
        IWorld world,
        AuroraGameModel model,
        ImportReport report,
        Dictionary<int, EntityId> systemToStar,
        Dictionary<int, EntityId> bodyToEntity)
    {
        foreach (AuroraSystemBody body in model.Bodies.OrderBy(b => OrbitsBody(b, bodyToEntity) ? 1 : 0))
        {
            if (!bodyToEntity.TryGetValue(body.SystemBodyId, out EntityId bodyId) || world.GetEntity(bodyId) is not IEntityRef entity)
                continue;

            bool aroundBody = OrbitsBody(body, bodyToEntity);
            EntityId parentId = aroundBody
                ? bodyToEntity[body.ParentBodyId!.Value]
                : systemToStar.GetValueOrDefault(body.SystemId, EntityId.Invalid);
            if (parentId == EntityId.Invalid)
            {
                report.NoteUnmapped($"body {body.SystemBodyId} has no known parent (system {body.SystemId}); left without an orbit.");
                continue;
            }

            OrbitComponent orbit = new OrbitComponent
            {
                Parent = parentId,
                Distance = (float)(body.OrbitalDistance ?? 0.0),
                Eccentricity = (float)(body.Eccentricity ?? 0.0),
                InitialAngle = (body.Bearing ?? 0.0) * DegToRad,
                ArgumentOfPerihelion = (body.EccentricityDirection ?? 0.0) * DegToRad,
                OrbitalPeriod = (body.OrbitalPeriodHours ?? 0.0) * HoursToSeconds,
                DistanceInKm = aroundBody,
            };
            entity.Set(orbit);

            IEntityRef? parent = world.GetEntity(parentId);
            PositionComponent parentPosition = parent is not null && parent.Has<PositionComponent>()
                ? parent.Get<PositionComponent>()
                : default;
            (double dx, double dy) = OrbitalMath.ComputePosition(orbit.Distance, orbit.Eccentricity, orbit.ArgumentOfPerihelion, orbit.InitialAngle, orbit.DistanceInKm);
            entity.Set(new PositionComponent { X = (float)(parentPosition.X + dx), Y = (float)(parentPosition.Y + dy) });
        }
    }

    /// <summary>
    /// One jump point per Aurora jump point, linked to the one its WpLink names. The IR carries no
    /// coordinates, so each is placed at a rolled bearing and distance from its star; gate builders
    /// are Aurora race ids and are not kept.
    /// </summary>
    private static void MapJumpPoints(IWorld world, AuroraGameModel model, ImportReport report, Dictionary<int, EntityId> systemToStar)
    {
        Dictionary<int, IEntityRef> jumpPointById = new Dictionary<int, IEntityRef>();
        foreach (AuroraJumpPoint jumpPoint in model.JumpPoints)
        {
            if (!systemToStar.TryGetValue(jumpPoint.SystemId, out EntityId starId))
            {
                report.NoteUnmapped($"jump point {jumpPoint.JumpPointId} is in unknown system {jumpPoint.SystemId}.");
                continue;
            }

            IEntityRef entity = JumpPointGenerationSystem.CreateUnlinkedJumpPoint(world, starId, Random.Shared);
            ref JumpPointComponent jp = ref entity.Get<JumpPointComponent>();
            jp.JumpGateStrength = jumpPoint.JumpGateStrength ?? 0;
            entity.Set(new ReplicationGroup { GroupId = ReplicationGroupId.GameState });

            jumpPointById[jumpPoint.JumpPointId] = entity;
            report.AuroraToTorlavanId[$"jump_point:{jumpPoint.JumpPointId}"] = entity.Id.Id;
        }

        if (jumpPointById.Count > 0)
            report.NoteApproximated($"{jumpPointById.Count} jump points placed at rolled positions (the IR has no coordinates).");

        foreach (AuroraJumpPoint jumpPoint in model.JumpPoints)
        {
            if (!jumpPointById.TryGetValue(jumpPoint.JumpPointId, out IEntityRef? entity) ||
                jumpPoint.WpLink == 0 ||
                !jumpPointById.TryGetValue(jumpPoint.WpLink, out IEntityRef? far))
                continue;

            ref JumpPointComponent jp = ref entity.Get<JumpPointComponent>();
            jp.LinkedJumpPointEntityId = far.Id.Id;
            jp.LinkedSystemEntityId = far.Get<JumpPointComponent>().SystemEntityId;
            report.Mapped++;
        }
    }

    /// <summary>
    /// One race entity per Aurora race, with its wealth. NPRs get a non-human player component,
    /// as generated NPRs have; player races are left without an owner until a player takes them.
    /// </summary>
    private static void MapRaces(IWorld world, AuroraGameModel model, ImportReport report, Dictionary<int, EntityId> raceToEntity)
    {
        foreach (AuroraRace race in model.Races)
        {
            string name = race.RaceName ?? $"Race {race.RaceId}";
            SpecialNPRType special = SpecialNPRType.None;
            if (race.IsSpecialNpr && !Enum.TryParse(race.SpecialNprType, ignoreCase: true, out special))
                report.NoteApproximated($"race {race.RaceId} special NPR type '{race.SpecialNprType}' not known; imported as a plain NPR.");

            IEntityRef entity = world.CreateEntity();
            entity.Set(new RaceComponent
            {
                Name = name,
                PluralName = name,
                OwnerPlayerId = EntityId.Invalid,
                StartingLevel = RaceStartingLevel.Spacefaring,
                SpecialNPR = special,
                GovTypeID = race.GovTypeId ?? 1,
                ColonizationSkill = race.ColonizationSkill ?? 1.0,
            });
            entity.Set(new MetadataComponent { Name = name });
            WealthComponent wealth = WealthComponent.CreateDefault(race.WealthPoints ?? 0.0);
            wealth.WealthCreationRate = race.WealthCreationRate ?? wealth.WealthCreationRate;
            wealth.EconomicProdModifier = race.EconomicProdModifier ?? wealth.EconomicProdModifier;
            entity.Set(wealth);
            if (race.IsNpr || race.IsSpecialNpr)
                entity.Set(new PlayerComponent { Name = name, IsHuman = false, AutoPauseEnabled = false });
            entity.Set(new ReplicationGroup { GroupId = ReplicationGroupId.GameState });

            raceToEntity[race.RaceId] = entity.Id;
            report.AuroraToTorlavanId[$"race:{race.RaceId}"] = entity.Id.Id;
            report.Mapped++;
        }
    }

    /// <summary>
    /// A population becomes a colony on its body: the body entity carries the colony and its
    /// population (Aurora counts millions). A body holds one colony, so a second population on it
    /// is dropped.
    /// </summary>
    private static void MapPopulations(
        IWorld world,
        AuroraGameModel model,
        ImportReport report,
        Dictionary<int, EntityId> bodyToEntity,
        Dictionary<int, EntityId> raceToEntity)
    {
        foreach (AuroraPopulation population in model.Populations)
        {
            if (population.SystemBodyId is not int bodyKey ||
                !bodyToEntity.TryGetValue(bodyKey, out EntityId bodyId) ||
                world.GetEntity(bodyId) is not IEntityRef body)
            {
                report.NoteUnmapped($"population {population.PopulationId} is on an unknown body.");
                continue;
            }

            if (!raceToEntity.TryGetValue(population.RaceId, out EntityId raceId))
            {
                report.NoteUnmapped($"population {population.PopulationId} belongs to unknown race {population.RaceId}.");
                continue;
            }

            if (body.Has<ColonyComponent>())
            {
                report.NoteDropped($"population {population.PopulationId} shares body {bodyKey} with another colony.");
                continue;
            }

            body.Set(new ColonyComponent { OwnerRaceId = raceId, IsCapital = population.Capital });
            body.Set(new PopulationComponent { Count = (long)((population.Population ?? 0.0) * 1_000_000.0) });
            report.AuroraToTorlavanId[$"population:{population.PopulationId}"] = body.Id.Id;
            report.Mapped++;
        }
    }

    /// <summary>
    /// Mineral deposits, with the Aurora mineral resolved by name to the registry's resource
    /// handle. Every imported body is marked as having its deposits, so generation adds none to
    /// what the save holds.
    /// </summary>
    private static void MapMinerals(
        IWorld world,
        AuroraGameModel model,
        IGameRegistry registry,
        ImportReport report,
        Dictionary<int, EntityId> bodyToEntity)
    {
        IRegistry<GameResource> resources = registry.Get<GameResource>();
        Dictionary<string, int> handleByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (GameResource resource in resources.GetAll())
        {
            int handle = resources.GetIndex(resource.Id);
            if (handle >= 0 && !string.IsNullOrWhiteSpace(resource.Name))
                handleByName.TryAdd(resource.Name, handle);
        }

        foreach (EntityId bodyId in bodyToEntity.Values)
            world.GetEntity(bodyId)?.Set(new MineralDepositsGeneratedComponent());

        foreach (AuroraMineralDeposit deposit in model.MineralDeposits)
        {
            if (!bodyToEntity.TryGetValue(deposit.SystemBodyId, out EntityId bodyId))
            {
                report.NoteUnmapped($"mineral deposit on unknown body {deposit.SystemBodyId}.");
                continue;
            }

            string mineralName = deposit.MineralName ?? AuroraMinerals.Name(deposit.MineralId);
            if (!handleByName.TryGetValue(mineralName, out int mineralHandle))
            {
                report.NoteUnmapped($"mineral '{mineralName}' on body {deposit.SystemBodyId} has no resource.");
                continue;
            }

            IEntityRef entity = world.CreateEntity();
            entity.Set(new MineralDepositComponent
            {
                BodyId = bodyId,
                MineralId = mineralHandle,
                CurrentAmount = deposit.Amount ?? 0.0,
                OriginalAmount = deposit.OriginalAmount ?? deposit.Amount ?? 0.0,
                Accessibility = deposit.Accessibility ?? 0.0,
                OriginalAccessibility = deposit.OriginalAccessibility ?? deposit.Accessibility ?? 0.0,
            });
            report.Mapped++;
        }
    }

    /// <summary>
    /// Each race's researched technologies, found by Aurora tech id in the technology registry.
    /// </summary>
    private static void MapTechs(
        IWorld world,
        AuroraGameModel model,
        IGameRegistry registry,
        ImportReport report,
        Dictionary<int, EntityId> raceToEntity)
    {
        foreach (AuroraRaceTechState tech in model.RaceTechs)
        {
            if (!raceToEntity.TryGetValue(tech.RaceId, out EntityId raceId))
            {
                report.NoteUnmapped($"tech {tech.TechId} belongs to unknown race {tech.RaceId}.");
                continue;
            }

            int handle = TechnologyRegistry.GetHandleByAuroraTechId(registry, tech.TechId);
            if (handle < 0)
            {
                report.NoteUnmapped($"tech {tech.TechId} ({tech.TechName}) has no technology definition.");
                continue;
            }

            TechnologyUnlockState.RecordCompletedTechnology(world, TechnologyRegistry.GetTechId(registry, handle), (int)raceId.Id, 0);
            report.Mapped++;
        }
    }

    /// <summary>
    /// A body orbits another body (a moon) when its parent is a known body and the parent type says
    /// so; otherwise it orbits its system's star.
    /// </summary>
    private static bool OrbitsBody(AuroraSystemBody body, Dictionary<int, EntityId> bodyToEntity)
        => body.ParentBodyType == 1 && body.ParentBodyId is int parent && bodyToEntity.ContainsKey(parent);

    // Aurora BodyTypeList: 1=Asteroid, 2=Planet, 3=Dwarf, 4=Gas Giant, 7=Natural Satellite, 14=Comet.
    private static CelestialType? CelestialTypeFromBodyTypeId(int? bodyTypeId) => bodyTypeId switch
    {
        1 => CelestialType.Asteroid,
        2 => CelestialType.Planet,
        3 => CelestialType.DwarfPlanet,
        4 => CelestialType.GasGiant,
        7 => CelestialType.Moon,
        14 => CelestialType.Comet,
        _ => null,
    };
}

/*
 * Converts the live world into an AuroraGameModel. It first builds lookup maps for entity names,
 * race names, resource handles and Aurora mineral ids. It then exports systems, bodies, races,
 * jump points, populations, minerals and techs in a fixed order. Each step hands out sequential
 * 1-based synthetic ids and records entity-to-synthetic maps, and later steps rewrite their
 * references through these maps. Unresolved references mostly become 0 through GetValueOrDefault.
 * Registry failures are swallowed, so missing data yields empty maps or skipped techs rather than
 * an exception.
 */
using Torlavan.Api;
using Torlavan.AuroraImporter;
using Torlavan.AuroraImporter.IR;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.Survey.Components;

namespace Torlavan4X.Core.Features.AuroraImporter;

public static class AuroraWorldExporter
{
    /// <summary>
    /// Multiplier for turning orbit angles in radians into degrees.
    /// </summary>
    private const double RadToDeg = 180.0 / Math.PI;
    /// <summary>
    /// Multiplier for turning seconds into hours, e.g. an orbital period of 7200 s becomes 2.0
    /// hours.
    /// </summary>
    private const double SecondsToHours = 1.0 / 3600.0;

    public static AuroraGameModel Export(IWorld world, IGameRegistry registry, IGameLogger? logger = null)
    {
        var model = new AuroraGameModel { IrVersion = "1.0" };
        ExportMeta(world, model);

        var nameById = new Dictionary<long, string>();
        // Indexer assignment means a repeated id keeps the last name seen instead of throwing.
        world.ForEach<MetadataComponent>((id, ref m) => nameById[id.Id] = m.Name.ToString());

        var raceNameByEntity = new Dictionary<long, string>();
        world.ForEach<RaceComponent>((id, ref r) => raceNameByEntity[id.Id] = r.Name.ToString());

        // Handle -> GameResource for mineral export.
        var resourceByHandle = BuildResourceMap(registry);
        // Static map from Aurora mineral name to Aurora mineral id, matched by exact ordinal
        // comparison.
        var auroraMineralIdByName = BuildAuroraMineralIdMap();

        var systemByStarEntity = new Dictionary<long, int>();
        // Systems come first because body export resolves each body's system through
        // systemByStarEntity.
        ExportSystems(world, model, nameById, systemByStarEntity);

        var syntheticIdByBodyEntity = new Dictionary<long, int>();
        // The body map filled here is what populations and minerals use to rewrite their body
        // references.
        ExportBodies(world, model, nameById, systemByStarEntity, syntheticIdByBodyEntity);

        // Races must be exported before jump points, populations and techs so gate builder and
        // owner references can be rewritten to synthetic ids.
        var syntheticIdByRaceEntity = new Dictionary<long, int>();
        ExportRaces(world, model, raceNameByEntity, syntheticIdByRaceEntity);
        ExportJumpPoints(world, model, systemByStarEntity, syntheticIdByRaceEntity);
        ExportPopulations(world, model, nameById, raceNameByEntity, syntheticIdByBodyEntity, syntheticIdByRaceEntity);

        ExportMinerals(world, model, resourceByHandle, auroraMineralIdByName, syntheticIdByBodyEntity);
        ExportTechs(world, model, registry, syntheticIdByRaceEntity);

        // The log line reports counts for every collection except jump points.
        logger?.Info("AuroraExporter",
            $"Exported systems/bodies/jumps/races/pops/minerals/techs " +
            $"(systems={model.Systems.Count} bodies={model.Bodies.Count} races={model.Races.Count} " +
            $"pops={model.Populations.Count} minerals={model.MineralDeposits.Count} techs={model.RaceTechs.Count}).");
        return model;
    }

    private static void ExportMeta(IWorld world, AuroraGameModel model)
    {
        // If several entities carry a GameTimeComponent, the last one visited wins; with none,
        // GameTimeSeconds keeps its default. The cast drops fractional seconds.
        world.ForEach<GameTimeComponent>((id, ref t) => model.Meta.GameTimeSeconds = (long)t.TotalTime);
    }

    /// <summary>One system per star entity.</summary>
    private static void ExportSystems(
        IWorld world,
        AuroraGameModel model,
        Dictionary<long, string> nameById,
        Dictionary<long, int> systemByStarEntity)
    {
        // Ids start at 1 and follow ForEach visit order, so the 0 that GetValueOrDefault returns
        // for an unknown star never matches a real system.
        int next = 1;
        world.ForEach<CelestialBodyComponent>((EntityId id, ref CelestialBodyComponent b) =>
        {
            if (b.Type != CelestialType.Star)
                return;
            // A star without a GalacticPositionComponent is exported at (0, 0).
            double x = 0, y = 0;
            IEntityRef? star = world.GetEntity(id);
            if (star is not null && star.Has<GalacticPositionComponent>())
            {
                ref GalacticPositionComponent gp = ref star.Get<GalacticPositionComponent>();
                x = gp.X;
                y = gp.Y;
            }

            systemByStarEntity[id.Id] = next;
            model.Systems.Add(new AuroraSystem
            {
                SystemId = next++,
                StarName = nameById.GetValueOrDefault(id.Id),
                GalacticX = x,
                GalacticY = y,
            });
        });
    }

    private static void ExportBodies(
        IWorld world,
        AuroraGameModel model,
        Dictionary<long, string> nameById,
        Dictionary<long, int> systemByStarEntity,
        Dictionary<long, int> syntheticIdByBodyEntity)
    {
        int next = 1;
        world.ForEach<CelestialBodyComponent>((EntityId id, ref CelestialBodyComponent b) =>
        {
            // Stars are skipped here because each one was already exported as a system.
            if (b.Type == CelestialType.Star)
                return;
            IEntityRef body = world.GetEntity(id);
            // A body without an orbit is not exported and gets no synthetic id, so populations and
            // deposits on it later export body id 0.
            if (body is null || !body.Has<OrbitComponent>())
                return;

            ref OrbitComponent o = ref body.Get<OrbitComponent>();
            // Yields 0 when no star is reached up the parent chain.
            int systemId = ResolveSystem(world, o.Parent, systemByStarEntity);
            syntheticIdByBodyEntity[id.Id] = next;

            // For example, an InitialAngle of π/2 gives a Bearing of 90, and an OrbitalPeriod of
            // 86400 s gives 24 hours. ParentBodyType is 1 when the orbit distance is in kilometres
            // and 0 otherwise.
            model.Bodies.Add(new AuroraSystemBody
            {
                SystemBodyId = next++,
                SystemId = systemId,
                Name = nameById.GetValueOrDefault(id.Id),
                Mass = b.Mass,
                Radius = b.Radius,
                OrbitalDistance = (double)o.Distance,
                Eccentricity = o.Eccentricity,
                // Radians -> degrees.
                Bearing = RadToDeg * o.InitialAngle,
                EccentricityDirection = RadToDeg * o.ArgumentOfPerihelion,
                OrbitalPeriodHours = o.OrbitalPeriod * SecondsToHours,
                ParentBodyType = o.DistanceInKm ? 1 : 0,
                BodyTypeId = BodyTypeIdFromCelestial(b.Type),
            });
        });
    }

    /// <summary>Walk up the orbit chain until a star entity has a system id. The loop is depth-capped to defend
    /// against bad data.</summary>
    private static int ResolveSystem(IWorld world, EntityId startParent, Dictionary<long, int> systemByStarEntity)
    {
        // The walk starts at the body's direct parent. A moon of a planet of a star resolves on
        // the second step: the planet is not in the map, but its OrbitComponent.Parent is the
        // star.
        EntityId cursor = startParent;
        for (int i = 0; i < 24 && cursor != EntityId.Invalid; i++)
        {
            if (systemByStarEntity.TryGetValue(cursor.Id, out int sys))
                return sys;
            IEntityRef? e = world.GetEntity(cursor);
            // A parent that is missing or has no orbit ends the walk; that case, a cycle and an
            // over-deep chain all return 0.
            if (e is null || !e.Has<OrbitComponent>())
                break;
            cursor = e.Get<OrbitComponent>().Parent;
        }
        return 0;
    }

    /// <summary>A jump point's system is its star entity, written as that star's synthetic system id.</summary>
    private static void ExportJumpPoints(
        IWorld world,
        AuroraGameModel model,
        Dictionary<long, int> systemByStarEntity,
        Dictionary<long, int> syntheticIdByRaceEntity)
    {
        // SystemEntityId and JumpGateBuilderFactionId are raw entity ids, and either one that is
        // unknown becomes 0. WpLink is always written as 0.
        world.ForEach<JumpPointComponent>((EntityId _, ref JumpPointComponent jp) =>
            model.JumpPoints.Add(new AuroraJumpPoint
            {
                SystemId = systemByStarEntity.GetValueOrDefault(jp.SystemEntityId),
                WpLink = 0,
                JumpGateStrength = jp.JumpGateStrength,
                JumpGateRaceId = syntheticIdByRaceEntity.GetValueOrDefault(jp.JumpGateBuilderFactionId),
            }));
    }

    private static void ExportRaces(
        IWorld world,
        AuroraGameModel model,
        Dictionary<long, string> raceNameByEntity,
        Dictionary<long, int> syntheticIdByRaceEntity)
    {
        int next = 1;
        world.ForEach<RaceComponent>((EntityId id, ref RaceComponent r) =>
        {
            // A race without a WealthComponent exports 0 wealth.
            double wealth = 0;
            IEntityRef? e = world.GetEntity(id);
            if (e is not null && e.Has<WealthComponent>())
                wealth = e.Get<WealthComponent>().Balance;

            // This map must be complete before jump points, populations and techs run, since they
            // read it to rewrite owner and builder references.
            syntheticIdByRaceEntity[id.Id] = next;
            model.Races.Add(new AuroraRace
            {
                RaceId = next++,
                RaceName = r.Name.ToString(),
                WealthPoints = wealth,
            });
        });
    }

    private static void ExportPopulations(
        IWorld world,
        AuroraGameModel model,
        Dictionary<long, string> nameById,
        Dictionary<long, string> raceNameByEntity,
        Dictionary<long, int> syntheticIdByBodyEntity,
        Dictionary<long, int> syntheticIdByRaceEntity)
    {
        // Every colony yields one population, even if its body or owner race was not exported;
        // such references become 0.
        world.ForEach<ColonyComponent>((EntityId id, ref ColonyComponent c) =>
        {
            // PopulationComponent.Count is in people; the IR stores millions.
            long people = 0;
            IEntityRef? e = world.GetEntity(id);
            if (e is not null && e.Has<PopulationComponent>())
                people = e.Get<PopulationComponent>().Count;

            // For example, a Count of 2,500,000 people exports as a Population of 2.5; a colony
            // without a PopulationComponent exports 0.
            model.Populations.Add(new AuroraPopulation
            {
                SystemBodyId = syntheticIdByBodyEntity.GetValueOrDefault(id.Id),
                RaceId = syntheticIdByRaceEntity.GetValueOrDefault(c.OwnerRaceId.Id),
                PopName = nameById.GetValueOrDefault(id.Id),
                Population = people / 1_000_000.0,
            });
        });
    }

    private static void ExportMinerals(
        IWorld world,
        AuroraGameModel model,
        Dictionary<int, GameResource> resourceByHandle,
        Dictionary<string, int> auroraMineralIdByName,
        Dictionary<long, int> syntheticIdByBodyEntity)
    {
        world.ForEach<MineralDepositComponent>((EntityId _, ref MineralDepositComponent d) =>
        {
            // An unknown handle gives a null name and mineral id 0. A known name that is not in
            // AuroraMinerals keeps its name but also gets id 0.
            string? name = resourceByHandle.TryGetValue(d.MineralId, out GameResource? res) ? res.Name : null;
            int auroraId = name is not null && auroraMineralIdByName.TryGetValue(name, out int id) ? id : 0;
            model.MineralDeposits.Add(new AuroraMineralDeposit
            {
                SystemBodyId = syntheticIdByBodyEntity.GetValueOrDefault(d.BodyId.Id),
                MineralId = auroraId,
                MineralName = name,
                Amount = d.CurrentAmount,
                OriginalAmount = d.OriginalAmount,
                Accessibility = d.Accessibility,
                OriginalAccessibility = d.OriginalAccessibility,
            });
        });
    }

    private static void ExportTechs(
        IWorld world,
        AuroraGameModel model,
        IGameRegistry registry,
        Dictionary<long, int> syntheticIdByRaceEntity)
    {
        // All techs are skipped when the registry holds no technology definitions or the check
        // throws.
        if (!TechDataAvailable(registry))
            return; // technology data not populated
        world.ForEach<CompletedTechnologyComponent>((EntityId _, ref CompletedTechnologyComponent c) =>
        {
            int handle;
            // Any exception from the handle or Aurora id lookup skips only this tech, and so does
            // a negative handle.
            try { handle = TechnologyRegistry.GetTechHandle(registry, c.TechnologyId.ToString()); }
            catch { return; }
            if (handle < 0)
                return;

            // The derived Aurora tech id.
            int auroraTechId;
            try { auroraTechId = TechnologyRegistry.GetAuroraTechId(registry, handle); }
            catch { return; }

            // Unlike the other references, an unknown race falls back to the raw RaceId rather
            // than 0.
            int raceId = syntheticIdByRaceEntity.TryGetValue(c.RaceId, out int sid) ? sid : c.RaceId;
            model.RaceTechs.Add(new AuroraRaceTechState { RaceId = raceId, TechId = auroraTechId });
        });
    }

    private static Dictionary<int, GameResource> BuildResourceMap(IGameRegistry? registry)
    {
        var map = new Dictionary<int, GameResource>();
        // Each resource is keyed by its registry index, and negative indexes are skipped. An
        // exception keeps whatever entries were added before it.
        try
        {
            IRegistry<GameResource>? resources = registry?.Get<GameResource>();
            if (resources is null)
                return map;
            foreach (GameResource r in resources.GetAll())
            {
                int handle = resources.GetIndex(r.Id);
                if (handle >= 0)
                    map[handle] = r;
            }
        }
        catch
        {
            // registry not populated
        }
        return map;
    }

    private static Dictionary<string, int> BuildAuroraMineralIdMap()
    {
        var map = new Dictionary<string, int>(StringComparer.Ordinal);
        // If two Aurora ids share a name, the later entry overwrites the earlier one.
        foreach ((int auroraId, string name) in AuroraMinerals.ById)
            map[name] = auroraId;
        return map;
    }

    private static bool TechDataAvailable(IGameRegistry? registry)
    {
        try
        {
            IRegistry<Features.Research.Data.TechnologyDefinition>? r = registry?.Get<Features.Research.Data.TechnologyDefinition>();
            // A registry that exists but holds no technology ids counts as unavailable.
            return r is not null && r.GetAllIds().Any();
        }
        catch { return false; }
    }

    // Aurora BodyTypeList: 1=Asteroid, 2=Planet, 3=Dwarf, 4=Gas Giant, 7=Natural Satellite, 14=Comet.
    private static int BodyTypeIdFromCelestial(CelestialType type) => type switch
    {
        CelestialType.Asteroid => 1,
        CelestialType.Planet => 2,
        CelestialType.DwarfPlanet => 3,
        CelestialType.GasGiant => 4,
        CelestialType.Comet => 14,
        CelestialType.Moon => 7,
        _ => 2,
    };
}

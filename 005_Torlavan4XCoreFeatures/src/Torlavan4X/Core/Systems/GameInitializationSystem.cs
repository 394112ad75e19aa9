/*
 * Seeds one-time game state on the first Update after initialization: crew pools on races,
 * academies and research labs on colonies, starting positions of orbiting bodies, and a base set
 * of completed technologies. Update runs InitializeGame once and then sets a per-instance flag, so
 * later ticks return at once. Each seeding step collects entity IDs in a ForEach pass and changes
 * them in a separate loop. A step adds a component only when it is absent, so entities that
 * already have it keep it unchanged. Starting technologies are skipped when there is no registry
 * or when any race uses a restricted starting level.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Academy.Components;
using Torlavan4X.Core.Features.Research.Components;

namespace Torlavan4X.Core.Systems;

/// <summary>
/// System that initializes systems that need to run once at start.
/// </summary>
[Torlavan.Api.Modding.ModSystem(Torlavan.Api.Modding.SystemGroup.Initialization)]
[RunPhase(SystemRunPhase.PostInitialization)]
public class GameInitializationSystem : ISystem
{
    private readonly Torlavan.Api.Data.IGameRegistry? _registry;
    /// <summary>
    /// The flag is set only after InitializeGame returns, so an exception leaves it false and the
    /// next Update runs every step again.
    /// </summary>
    private bool _initialized = false;

    public GameInitializationSystem(Torlavan.Api.Data.IGameRegistry? registry)
    {
        _registry = registry;
    }

    public void Update(IWorld world, GameTime time)
    {
        if (_initialized)
            return;
        
        InitializeGame(world, time);
        _initialized = true;
    }

    private void InitializeGame(IWorld world, GameTime time)
    {
        // No step reads what another writes. Steps that add components check for them first, so a
        // repeated run does not replace existing ones, while orbital positions are simply
        // recomputed.
        InitializeAcademies(world);
        InitializeResearchLabs(world);
        InitializeOrbitalPositions(world, time);
        InitializeStartingTechnologies(world);
    }

    private void InitializeStartingTechnologies(IWorld world)
    {
        if (_registry == null)
            return;

        // Determine whether this game uses 'Intermediate', 'Advanced', or 'Expert' starting conditions.
        bool restrictStartingTechs                          = false;
        // One race at Intermediate, Advanced or Expert is enough to skip the base set for every
        // race. Any other level leaves the flag as it is.
        world.ForEach((EntityId id, ref RaceComponent race) =>
        {
            switch (race.StartingLevel)
            {
                case RaceStartingLevel.Intermediate:
                case RaceStartingLevel.Advanced:
                case RaceStartingLevel.Expert:
                    restrictStartingTechs                   = true;
                    break;
            }
        });

        if (restrictStartingTechs)
            return;

        var baseTechIds = new[]
        {
            "tech.aurora_27434_trans_newtonian_technology",
            "tech.aurora_3136_duranium_armour",
            "tech.aurora_3148_alpha_shields",
            "tech.aurora_3150_shield_regeneration_rate_1",
            "tech.aurora_65900_conventional_advanced_composite_armour",
            "tech.aurora_65901_conventional_composite_armour",
            "tech.aurora_27436_10cm_meson_focal_size_40_percent_ar",
            "tech.aurora_27435_meson_focusing_technology_1",
            "tech.aurora_27437_10cm_microwave_focal_size",
            "tech.aurora_27438_microwave_focusing_technology_1",
            "tech.aurora_27439_gauss_cannon_rate_of_fire_2",
            "tech.aurora_27440_gauss_cannon_launch_velocity_10000",
            "tech.aurora_27441_troop_transport_bay_large",
            "tech.aurora_27442_troop_transport_bay_standard",
            "tech.aurora_27443_troop_transport_bay_very_small",
            "tech.aurora_27444_troop_transport_bay_small",
            "tech.aurora_27445_troop_transport_bay_very_large",
            "tech.aurora_27446_laser_warhead_damage_efficiency_20_percent",
            "tech.aurora_27447_magazine_neutralization_system_70_percent_chance",
            "tech.aurora_27448_magazine_feed_system_efficiency_75_percent",
            "tech.aurora_27449_radioisotope_thermal_generator",
            "tech.aurora_27450_nuclear_radioisotope_engine",
            "tech.aurora_27451_active_grv_sensor_strength_10"
        };

        // An ID the registry cannot resolve (handle below 0) is skipped silently. A resolved tech
        // is recorded by its ID string, not by its handle.
        foreach (var techId in baseTechIds)
        {
            int techHandle = Features.Research.Data.TechnologyRegistry.GetTechHandle(_registry, techId);
            if (techHandle >= 0)
                Features.Research.Data.TechnologyUnlockState.RecordCompletedTechnology(world, techId, 0, 0);
        }
    }

    private void InitializeAcademies(IWorld world)
    {
        // Collect entity IDs first to avoid modifying storage while iterating.
        var racesNeedingCrewPool = new List<EntityId>();
        world.ForEach((EntityId id, ref RaceComponent _) =>
        {
            var raceRef = world.GetEntity(id);
            if (raceRef == null)
                return;

            if (!raceRef.Has<CrewPoolComponent>())
                racesNeedingCrewPool.Add(id);
        });

        for (int i = 0; i < racesNeedingCrewPool.Count; i++)
        {
            var raceRef = world.GetEntity(racesNeedingCrewPool[i]);
            // Has is checked again before Set, so an entity that already holds a pool keeps it.
            if (raceRef != null && !raceRef.Has<CrewPoolComponent>())
                raceRef.Set(new CrewPoolComponent());
        }

        // Collect colonies that need an academy
        var coloniesNeedingAcademy = new List<EntityId>();
        world.ForEach((EntityId id, ref ColonyComponent _) =>
        {
            var colonyRef = world.GetEntity(id);
            if (colonyRef == null)
                return;

            if (!colonyRef.Has<ColonyAcademyComponent>())
                coloniesNeedingAcademy.Add(id);
        });

        for (int i = 0; i < coloniesNeedingAcademy.Count; i++)
        {
            var colonyRef = world.GetEntity(coloniesNeedingAcademy[i]);
            if (colonyRef == null)
                continue;

            if (!colonyRef.Has<ColonyAcademyComponent>())
            {
                // A new academy starts at Level1 with no commandant and with every counter and
                // accumulator at zero.
                colonyRef.Set(new ColonyAcademyComponent
                {
                    TrainingLevel = CrewTrainingLevel.Level1,
                    CommandantId = default,
                    CommandantType = LeaderType.NavalCommander,
                    CrewProductionAccumulator = 0,
                    LeaderGenerationAccumulator = 0,
                    TotalLeadersGenerated = 0,
                    TotalCrewGenerated = 0
                });
            }
        }
    }

    private void InitializeResearchLabs(IWorld world)
    {
        var toSeed = new List<EntityId>();
        world.ForEach((EntityId id, ref ColonyComponent _) =>
        {
            var colonyRef = world.GetEntity(id);
            if (colonyRef == null)
                return;
            if (colonyRef.Has<ColonyResearchComponent>())
                return;
            toSeed.Add(id);
        });

        for (int i = 0; i < toSeed.Count; i++)
        {
            var lid             = toSeed[i];
            var colonyRef       = world.GetEntity(lid);
            if (colonyRef == null)
                continue;
            var rates           = Features.Economy.RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colonyRef);
            // Each seeded colony starts with one lab. Output is the race research rate truncated
            // to int, so a rate of 1.5 gives 1 and a rate below 1 gives 0.
            colonyRef.Set(new ColonyResearchComponent
            {
                LabCount          = 1,
                AvailableLabs     = 1,
                AllocatedRP       = 0,
                TotalResearchOutput = (int)(1 * rates.ResearchRate),
            });
        }
    }

    private void InitializeOrbitalPositions(IWorld world, GameTime time)
    {
        // Collect all orbital entities with their depth in the orbital hierarchy
        var entries = new List<(EntityId Id, int Depth)>();
        // Depth counts the parent links whose entity has an OrbitComponent, capped at 10. Skipped
        // centre bodies keep whatever position they already had.
        world.ForEach<OrbitComponent, PositionComponent>((id, ref orbit, ref _) =>
        {
            // Skip parent entities (Distance == 0 means it's a star or central body)
            if (orbit.Distance <= 0.0001f)
                return;

            int depth = ComputeOrbitDepth(world, orbit.Parent, 10);
            entries.Add((id, depth));
        });

        // Sort by depth ascending — parents first so their positions are correct
        entries.Sort((a, b) => a.Depth.CompareTo(b.Depth));

        // Because entries are sorted by depth, a moon one level deeper than its planet is placed
        // after that planet has moved, so the moon reads the planet's new position.
        foreach (var (id, _) in entries)
        {
            var entityRef = world.GetEntity(id);
            if (entityRef == null)
                continue;

            var orbit = entityRef.Get<OrbitComponent>();
            // pos is taken by ref, so the assignments below write straight into the entity's
            // PositionComponent.
            ref var pos = ref entityRef.Get<PositionComponent>();

            // A non-positive OrbitalPeriod falls back to 31,536,000. Bearing grows linearly with
            // TotalTime, so at a quarter of the period it equals InitialAngle plus π/2.
            double period   = orbit.OrbitalPeriod > 0 ? orbit.OrbitalPeriod : 31_536_000;
            double bearing  = orbit.InitialAngle + 2 * Math.PI * time.TotalTime / period;

            // Resolve parent offset
            float parentX = 0f, parentY = 0f;
            // A parent that is missing or has no position leaves the offset at the origin.
            var parentRef = world.GetEntity(orbit.Parent);
            if (parentRef != null && parentRef.Has<PositionComponent>())
            {
                var parentPos = parentRef.Get<PositionComponent>();
                parentX = parentPos.X;
                parentY = parentPos.Y;
            }

            // DistanceInKm selects the moon branch of ComputePosition, which returns the
            // distance-scaled offset without multiplying by AU_KM.
            bool isMoon         = orbit.DistanceInKm;
            var (dx, dy)        = OrbitalMath.ComputePosition(
                                    (double)orbit.Distance,
                                    (double)orbit.Eccentricity,
                                    orbit.ArgumentOfPerihelion,
                                    bearing,
                                    isMoon);

            pos.X = parentX + (float)dx;
            pos.Y = parentY + (float)dy;
        }
    }

    private static int ComputeOrbitDepth(IWorld world, EntityId parentId, int maxDepth = 10)
    {
        // maxDepth bounds the recursion, so a cyclic parent chain stops after 10 links. Example: a
        // moon whose planet orbits a star without an OrbitComponent gets depth 1 from the planet
        // link, and the planet gets 0.
        if (maxDepth <= 0)
            return 0;

        var parentRef = world.GetEntity(parentId);
        if (parentRef == null || !parentRef.Has<OrbitComponent>())
            return 0;

        var orbit = parentRef.Get<OrbitComponent>();
        return 1 + ComputeOrbitDepth(world, orbit.Parent, maxDepth - 1);
    }
}

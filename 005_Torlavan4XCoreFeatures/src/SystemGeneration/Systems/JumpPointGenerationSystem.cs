using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.State;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.SystemGeneration.Components;
using Torlavan4X.Core.Systems;

namespace Torlavan4X.Core.Features.SystemGeneration.Systems;

/// <summary>
/// Gives each star system its unexplored jump points once: every primary star without a
/// <see cref="JumpPointsGeneratedComponent"/> gets a rolled number of unlinked jump points at rolled
/// bearings and distances, and is then marked. A system that already holds jump points (from a
/// scenario) is only marked. Links are made later, when a jump point is first explored
/// (<see cref="JumpPointLinkResolver"/>).
/// </summary>
[ModSystem(group: SystemGroup.Simulation)]
public sealed class JumpPointGenerationSystem : ISystem
{
    private const double SolarMassKg = 1.989e30;
    private const double SolarRadiusKm = 696340.0;
    /// <summary>Kilometres per unit of roll x multiplier for a star of one solar mass.</summary>
    private const double DistanceScaleKm = 1.0e5;
    /// <summary>No jump point lies closer to its star than this many star radii.</summary>
    private const double MinimumStarRadii = 10.0;

    private readonly Random _random;

    public JumpPointGenerationSystem()
        : this(Random.Shared)
    {
    }

    public JumpPointGenerationSystem(Random random)
    {
        _random = random;
    }

    /// <summary>
    /// Star masses are stored in kilograms or in solar masses; values above 1000 are taken as
    /// kilograms. A mass of zero or less counts as one solar mass.
    /// </summary>
    public static double NormalizeStarMass(double mass)
    {
        if (mass <= 0)
            return 1.0;

        return mass > 1000.0 ? mass / SolarMassKg : mass;
    }

    /// <summary>
    /// The distance of a jump point from its star: the square root of the star's mass (in solar
    /// masses) times <paramref name="roll"/> (1..4000) times <paramref name="multiplier"/> (1..10)
    /// times 100,000 km, so a Sol-like star gives 0.1 million to 4 billion km. The result is never
    /// closer than ten star radii.
    /// </summary>
    public static double RollDistanceKm(double starMassSolar, double starRadiusKm, int roll, int multiplier)
    {
        var mass = starMassSolar > 0 ? starMassSolar : 1.0;
        var radius = starRadiusKm > 0 ? starRadiusKm : SolarRadiusKm;
        var distance = Math.Sqrt(mass) * Math.Max(1, roll) * Math.Max(1, multiplier) * DistanceScaleKm;
        return Math.Max(distance, radius * MinimumStarRadii);
    }

    public void Update(IWorld world, GameTime time)
    {
        var pending = new List<EntityId>();
        world.ForEach((EntityId id, ref CelestialBodyComponent body) =>
        {
            if (body.Type == CelestialType.Star && IsPrimaryStar(world, id))
                pending.Add(id);
        });

        if (pending.Count == 0)
            return;

        var systemsWithJumpPoints = new HashSet<long>();
        world.ForEach((EntityId _, ref JumpPointComponent jp) => systemsWithJumpPoints.Add(jp.SystemEntityId));
        var minimumSolJumpPoints = ReadMinimumSolJumpPoints(world);

        foreach (var systemId in pending)
        {
            var system = world.GetEntity(systemId);
            if (system is null || system.Has<JumpPointsGeneratedComponent>())
                continue;

            if (!systemsWithJumpPoints.Contains(systemId.Id))
            {
                var count = RollJumpPointCount(system, minimumSolJumpPoints);
                for (var i = 0; i < count; i++)
                    CreateUnlinkedJumpPoint(world, systemId, _random);
            }

            system.Set(new JumpPointsGeneratedComponent());
        }
    }

    /// <summary>
    /// Creates a jump point of the system at a random whole-degree bearing and a rolled distance
    /// from the star, with no link and no gate.
    /// </summary>
    internal static IEntityRef CreateUnlinkedJumpPoint(IWorld world, EntityId systemId, Random random)
    {
        var system = world.GetEntity(systemId);
        var star = system is not null && system.Has<CelestialBodyComponent>()
            ? system.Get<CelestialBodyComponent>()
            : default;
        var center = system is not null && system.Has<PositionComponent>()
            ? system.Get<PositionComponent>()
            : default;

        var bearing = random.Next(360);
        var distance = RollDistanceKm(NormalizeStarMass(star.Mass), star.Radius, random.Next(1, 4001), random.Next(1, 11));
        var (dx, dy) = OrbitalMath.BearingToDeltaKm(distance, bearing);

        var entity = world.CreateEntity();
        entity.Set(new ReplicationGroup { GroupId = 0 });
        entity.Set(new JumpPointComponent
        {
            SystemEntityId = systemId.Id,
            X = center.X + dx,
            Y = center.Y + dy,
            Distance = distance,
            Bearing = bearing,
        });
        return entity;
    }

    /// <summary>
    /// A star is the primary of its system unless it orbits another star.
    /// </summary>
    internal static bool IsPrimaryStar(IWorld world, EntityId starId)
    {
        var star = world.GetEntity(starId);
        if (star is null || !star.Has<OrbitComponent>())
            return true;

        var parent = world.GetEntity(star.Get<OrbitComponent>().Parent);
        return parent is null
               || !parent.Has<CelestialBodyComponent>()
               || parent.Get<CelestialBodyComponent>().Type != CelestialType.Star;
    }

    /// <summary>
    /// One to three jump points, one more for a star of at least a solar mass, plus the extra jump
    /// points of a generated system; Sol gets at least the game's minimum.
    /// </summary>
    private int RollJumpPointCount(IEntityRef system, int minimumSolJumpPoints)
    {
        var count = 1 + _random.Next(3);
        if (system.Has<CelestialBodyComponent>() && NormalizeStarMass(system.Get<CelestialBodyComponent>().Mass) >= 1.0)
            count++;

        if (system.Has<GeneratedSystemComponent>())
            count += Math.Max(0, system.Get<GeneratedSystemComponent>().ExtraJumpPoints);

        if (system.Has<MetadataComponent>() &&
            string.Equals(system.Get<MetadataComponent>().Name.ToString().Trim(), "Sol", StringComparison.OrdinalIgnoreCase))
            count = Math.Max(count, minimumSolJumpPoints);

        return count;
    }

    private static int ReadMinimumSolJumpPoints(IWorld world)
    {
        var minimum = 0;
        world.ForEach((EntityId _, ref GameSettingsComponent settings) => minimum = settings.MinimumSolJumpPoints);
        return minimum;
    }
}

using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.State;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.SystemGeneration.Systems;
using Torlavan4X.Core.Systems;

namespace Torlavan4X.Core.Features.Survey.Systems;

/// <summary>
/// Gives each star system its gravitational survey locations once: thirty locations on three rings
/// around the primary star (six, twelve and twelve), evenly spaced on each ring. Ring distances
/// grow with the square root of the star's mass, like jump point distances, and the outer ring lies
/// beyond the farthest jump point, so every jump point has a location outside it that reveals it. A
/// system that already holds survey locations (from a scenario) is only marked.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
public sealed class SurveyLocationGenerationSystem : ISystem
{
    /// <summary>Distance between rings for a star of one solar mass.</summary>
    private const double RingSpacingKm = 1.5e9;

    private static readonly int[] LocationsPerRing = { 6, 12, 12 };

    /// <summary>
    /// Star masses in solar masses, by the same rule as jump point generation: values above 1000
    /// are kilograms, and zero or less counts as one solar mass.
    /// </summary>
    public static double NormalizeStarMass(double mass) => JumpPointGenerationSystem.NormalizeStarMass(mass);

    /// <summary>
    /// How survey work scales with the star's mass (in solar masses): its square root, so a survey
    /// location of a Sol-like star needs the base 400 points and one of a quarter-mass star 200.
    /// </summary>
    public static double MassFunction(double starMassSolar) => Math.Sqrt(Math.Max(0.0, starMassSolar));

    public void Update(IWorld world, GameTime time)
    {
        var pending = new List<EntityId>();
        world.ForEach((EntityId id, ref CelestialBodyComponent body) =>
        {
            if (body.Type == CelestialType.Star && JumpPointGenerationSystem.IsPrimaryStar(world, id))
                pending.Add(id);
        });
        if (pending.Count == 0)
            return;

        var systemsWithLocations = new HashSet<long>();
        world.ForEach((EntityId _, ref SurveyLocationComponent location) => systemsWithLocations.Add(location.SystemEntityId));

        // Locations are created after the walks, so no entity is added while the world is
        // enumerated.
        foreach (var systemId in pending)
        {
            var system = world.GetEntity(systemId);
            if (system is null || system.Has<SurveyLocationsGeneratedComponent>())
                continue;

            if (!systemsWithLocations.Contains(systemId.Id))
                CreateLocations(world, system);

            system.Set(new SurveyLocationsGeneratedComponent());
        }
    }

    private static void CreateLocations(IWorld world, IEntityRef system)
    {
        var star = system.Get<CelestialBodyComponent>();
        var center = system.Has<PositionComponent>() ? system.Get<PositionComponent>() : default;
        var ringSpacingKm = RingSpacingKm * MassFunction(NormalizeStarMass(star.Mass));

        var locationIndex = 0;
        for (var ring = 0; ring < LocationsPerRing.Length; ring++)
        {
            var count = LocationsPerRing[ring];
            var distanceKm = ringSpacingKm * (ring + 1);
            for (var i = 0; i < count; i++)
            {
                var (dx, dy) = OrbitalMath.BearingToDeltaKm(distanceKm, 360.0 * i / count);
                var entity = world.CreateEntity();
                entity.Set(new ReplicationGroup { GroupId = 0 });
                entity.Set(new SurveyLocationComponent
                {
                    LocationIndex = locationIndex++,
                    SystemEntityId = system.Id.Id,
                    X = center.X + dx,
                    Y = center.Y + dy,
                    RingNumber = ring + 1,
                });
            }
        }
    }
}

using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;
using Torlavan4X.Core.Features.SystemGeneration.Data;

namespace Torlavan4X.Core.Features.SystemGeneration;

/// <summary>
/// Rolls the physical conditions of generated bodies and picks their dominant terrain.
/// Temperatures are in kelvin, pressure in atmospheres, gravity in g and hydrosphere in percent of
/// the surface.
/// </summary>
public static class BodyEnvironmentGenerator
{
    private const double KmPerAu = 1.496e8;
    private const double EarthMassKg = 5.972e24;
    private const double EarthRadiusKm = 6371.0;
    /// <summary>Equilibrium temperature of a body 1 AU from a star of one solar luminosity.</summary>
    private const double OneAuTemperatureK = 278.6;

    /// <summary>
    /// Sets the body's <see cref="BodyEnvironmentComponent"/> from its star and its own size: the
    /// base temperature follows the star's luminosity (brightening from the class minimum to its
    /// maximum over ten billion years) and the distance to the star; atmosphere, water, rotation
    /// and tectonics are rolled within what the body's gravity, temperature and age allow. Gas
    /// giants and stars get no surface. The dominant terrain is chosen last.
    /// </summary>
    public static void GenerateEnvironmentRandom(
        IWorld world,
        IEntityRef body,
        IEntityRef star,
        StellarClassDefinition stellarClass,
        double starAgeBillionYears,
        IGameRegistry registry)
    {
        if (!body.Has<CelestialBodyComponent>())
            return;

        var random = Random.Shared;
        var celestial = body.Get<CelestialBodyComponent>();

        var ageFraction = Math.Clamp(starAgeBillionYears / 10.0, 0.0, 1.0);
        var luminosity = stellarClass.LuminosityMinSolar
                         + (stellarClass.LuminosityMaxSolar - stellarClass.LuminosityMinSolar) * ageFraction;
        var distanceAu = Math.Max(0.01, DistanceKm(body, star) / KmPerAu);
        var baseTemperature = OneAuTemperatureK * Math.Pow(Math.Max(luminosity, 0.0), 0.25) / Math.Sqrt(distanceAu);

        var environment = new BodyEnvironmentComponent
        {
            SurfaceGravity = SurfaceGravity(in celestial),
            BaseTemperature = baseTemperature,
            Albedo = 0.9 + random.NextDouble() * 0.2,
            GHFactor = 1.0,
            AGHFactor = 1.0,
            AxialTilt = random.NextDouble() * 45.0,
        };

        if (celestial.Type is CelestialType.Star or CelestialType.GasGiant or CelestialType.Superjovian)
        {
            environment.SurfaceTemperature = baseTemperature * environment.Albedo;
            environment.DayLengthHours = 8.0 + random.NextDouble() * 16.0;
            body.Set(environment);
            return;
        }

        // Only bodies of some mass hold an atmosphere, and every atmosphere warms the surface.
        environment.AtmosphericPressure = environment.SurfaceGravity >= 0.3 ? random.NextDouble() * 3.0 : 0.0;
        environment.GHFactor = 1.0 + environment.AtmosphericPressure / 10.0;
        environment.SurfaceTemperature = baseTemperature * environment.Albedo * environment.GHFactor;

        // Liquid water needs an atmosphere and a temperature between freezing and boiling; ice caps
        // form on colder worlds that have one.
        if (environment.AtmosphericPressure >= 0.01 && environment.SurfaceTemperature < 373.15)
            environment.HydroExtent = environment.SurfaceTemperature >= 273.15 ? random.NextDouble() * 80.0 : random.NextDouble() * 20.0;

        environment.TidalLocked = celestial.Type == CelestialType.Moon || distanceAu < 0.3;
        environment.DayLengthHours = environment.TidalLocked ? 0.0 : 8.0 + random.NextDouble() * 52.0;

        // Large, young bodies are still geologically active, and only active cores make a field.
        var massEarth = celestial.Mass / EarthMassKg;
        environment.TectonicActivity = massEarth >= 0.5 && starAgeBillionYears < 5.0 ? 1 + random.Next(3) : random.Next(2);
        environment.MagneticField = environment.TectonicActivity > 0 ? random.NextDouble() * 2.0 : 0.0;

        body.Set(environment);
        AssignDominantTerrain(world, body);
    }

    /// <summary>
    /// Picks the body's dominant terrain from its environment and the terrain types of the ground
    /// combat data, matched by name: active airless worlds are rift valleys, other airless ones
    /// barren; strong tectonics raise mountains; cold worlds are ice fields; dry ones deserts; warm
    /// wet ones jungle and other wet ones forest. Each choice falls back to the next plainer one the
    /// data holds. Bodies without an environment, and gas giants, are left unchanged.
    /// </summary>
    public static void AssignDominantTerrain(IWorld world, IEntityRef body)
    {
        if (!body.Has<BodyEnvironmentComponent>())
            return;

        if (body.Has<CelestialBodyComponent>() &&
            body.Get<CelestialBodyComponent>().Type is CelestialType.Star or CelestialType.GasGiant or CelestialType.Superjovian)
            return;

        ref var environment = ref body.Get<BodyEnvironmentComponent>();
        string[] preference;
        if (environment.AtmosphericPressure < 0.01)
            preference = environment.TectonicActivity >= 2 ? new[] { "Rift", "Mountain", "Barren" } : new[] { "Barren" };
        else if (environment.TectonicActivity >= 3)
            preference = new[] { "Mountain", "Barren" };
        else if (environment.SurfaceTemperature < 248.15)
            preference = new[] { "Ice", "Barren" };
        else if (environment.HydroExtent < 10.0)
            preference = new[] { "Desert", "Barren" };
        else if (environment.SurfaceTemperature >= 298.15 && environment.HydroExtent >= 50.0)
            preference = new[] { "Jungle", "Forest", "Barren" };
        else
            preference = new[] { "Forest", "Barren" };

        var terrainId = FindTerrainId(preference);
        if (terrainId > 0)
            environment.DominantTerrain = terrainId;
    }

    private static int FindTerrainId(string[] namesInPreference)
    {
        foreach (var name in namesInPreference)
        {
            foreach (var terrain in GroundCombatDataRegistry.TerrainTypes)
            {
                if (terrain.Id > 0 && terrain.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
                    return terrain.Id;
            }
        }

        return 0;
    }

    /// <summary>
    /// Distance between the two bodies' positions; a moon is taken at its planet's distance, which
    /// its position is close to.
    /// </summary>
    private static double DistanceKm(IEntityRef body, IEntityRef star)
    {
        var a = body.Has<PositionComponent>() ? body.Get<PositionComponent>() : default;
        var b = star.Has<PositionComponent>() ? star.Get<PositionComponent>() : default;
        var dx = (double)a.X - b.X;
        var dy = (double)a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>Mass in kg and radius in km scaled to Earth units give gravity in g.</summary>
    private static double SurfaceGravity(in CelestialBodyComponent body)
    {
        if (body.Mass <= 0 || body.Radius <= 0)
            return 0;

        var radiusEarth = body.Radius / EarthRadiusKm;
        return body.Mass / EarthMassKg / (radiusEarth * radiusEarth);
    }
}

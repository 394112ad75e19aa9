/*
 * Fills the body-detail widgets of the system viewer: a mineral deposit grid, a colony cost
 * breakdown, and a grid that projects colony cost around the orbit. It also provides a surface
 * temperature range helper. Each populate method finds its widget by id and returns quietly when
 * the widget is absent or of another type. Orbit-based values start from FindStarOrbitData, which
 * climbs the orbit chain to the first star. Star mass then gives a luminosity and temperature
 * scale, which rescales the body's current surface temperature to other orbital distances, and
 * PopulationGrowthRules turns each rescaled temperature into a colony cost.
 */
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan.AuroraImporter;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Survey;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.SystemView;

internal sealed partial class SystemViewerController
{
    /// <summary>
    /// Returns the surface temperature range across an elliptical orbit, or (null, null) when there
    /// is no star data, no positive base temperature, or a non-positive distance or star mass.
    /// </summary>
    private static (double? MinTemp, double? MaxTemp) ComputeSurfaceTempRange(IWorld world, IEntityRef entity, in BodyEnvironmentComponent env)
    {
        var starData = FindStarOrbitData(world, entity);
        if (starData is null || env.BaseTemperature <= 0)
            return (null, null);

        var (distance, eccentricity, starMass) = starData.Value;
        if (distance <= 0 || starMass <= 0)
            return (null, null);

        // For a near-circular orbit the distance barely changes, so the current surface
        // temperature serves as both minimum and maximum.
        if (eccentricity <= 1E-06)
            return (env.SurfaceTemperature, env.SurfaceTemperature);

        // The ratio of surface to base temperature carries the body's own heating over to the
        // rescaled temperatures; for example, a surface of 300 over a base of 250 multiplies every
        // result by 1.2.
        var tempRatio = env.SurfaceTemperature / env.BaseTemperature;
        var starMassSuns = starMass / 1.989E30;
        // Star mass in suns is raised to 3.5 for luminosity, with both mass and luminosity floored
        // at 0.1; a 0.05-sun star gives 0.1^3.5, about 0.0003, which is clamped to 0.1, so
        // effectiveTemp is about 278 * 0.562 = 156.
        var luminosity = Math.Max(0.1, Math.Pow(Math.Max(0.1, starMassSuns), 3.5));
        var effectiveTemp = 278.0 * Math.Pow(luminosity, 0.25);
        var periDistance = distance * (1.0 - eccentricity);
        var apoDistance = distance * (1.0 + eccentricity);
        // Temperature falls with the square root of distance; with a one-sun star, distance 1 and
        // eccentricity 0.2, the peri distance is 0.8, giving max = 278 / 0.894 * ratio ≈ 311 *
        // ratio, and the apo distance of 1.2 gives min ≈ 254 * ratio.
        var maxTemp = effectiveTemp / Math.Sqrt(Math.Max(0.1, periDistance)) * tempRatio;
        var minTemp = effectiveTemp / Math.Sqrt(Math.Max(0.1, apoDistance)) * tempRatio;

        return (minTemp, maxTemp);
    }

    private static void PopulateMineralDetailGrid(WidgetDefinition layout, IFeatureContext context, EntityId bodyId, EntityId viewerRaceId)
    {
        if (WidgetUtils.FindById(layout, "sv_mineral_detail_grid") is not DataGridDefinition grid)
            return;

        IRegistry<GameResource> resources = context.Registry.Get<GameResource>();
        // Deposits refer to minerals by registry index, so names are looked up by that integer
        // handle.
        Dictionary<int, string> mineralNameByHandle = BuildMineralNameLookup(resources);

        // The visibility index is built once from the whole world and shared by every deposit
        // check below.
        SurveyVisibilityIndex surveyVisibility = SurveyVisibilityIndex.Build(context.World);

        List<Dictionary<string, object?>> rows = [];
        // Each visible deposit on the body becomes one row.
        var rowBuilder = new MineralRowBuilder
        {
            bodyId = NormalizeEntityId(bodyId),
            context = context,
            surveyVisibility = surveyVisibility,
            viewerRaceId = viewerRaceId,
            mineralNameByHandle = mineralNameByHandle,
            rows = rows
        };
        // Every mineral deposit in the world is passed to the builder, which appends its rows into
        // the same list assigned above, so rows is complete once ForEach returns.
        context.World.ForEach<Mining.Components.MineralDepositComponent>(rowBuilder.AddDeposit);

        // Rows sort by accessibility, highest first, then by mineral name ignoring case; a missing
        // name sorts as an empty string.
        rows = rows
            .OrderByDescending(row => row["accessibilitySort"])
            .ThenBy(row => row["mineral"]?.ToString() ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToList();

        grid.Rows = rows;
        // The footer reports the row count, or a placeholder message and an empty right side when
        // no deposit was visible.
        grid.FooterLeftText = rows.Count == 0
            ? "No visible mineral deposits"
            : rows.Count.ToString(CultureInfo.InvariantCulture) + " deposits";
        grid.FooterRightText = rows.Count == 0 ? string.Empty : "Visible survey data";
    }

    /// <summary>
    /// Fills the colony cost grid for the selected species with the overall cost, the individual
    /// factor values, and the perihelion and aphelion costs.
    /// </summary>
    private static void PopulateColonyCostBreakdown(WidgetDefinition layout, IWorld world, IEntityRef entity, SpeciesComponent selectedSpecies)
    {
        if (WidgetUtils.FindById(layout, "sv_colony_cost_grid") is not PropertyGridDefinition grid)
            return;

        if (!entity.Has<BodyEnvironmentComponent>())
        {
            // Stars and other non-body entities have no atmospheric data -- show only overall colony cost
            string valueText = entity.Has<ColonyCostComponent>()
                ? entity.Get<ColonyCostComponent>().ColonyCost.ToString("0.0000", CultureInfo.InvariantCulture)
                : "N/A";
            grid.Sections = PropertyGridBuilder.Create()
                .Section()
                .Field("Overall Colony Cost", valueText)
                .Build();
            return;
        }

        BodyEnvironmentComponent environment = entity.Get<BodyEnvironmentComponent>();

        double gravity = environment.SurfaceGravity;
        // Asteroid belts and gas clouds count as fixed bodies here, in addition to the
        // environment's own FixedBody flag.
        bool isFixedBody = entity.Has<CelestialBodyComponent>()
            && entity.Get<CelestialBodyComponent>().Type is CelestialType.AsteroidBelt
                or CelestialType.GasCloud;
        // A fixed body or gravity above the species maximum forces the overall cost to N/A,
        // whatever a stored or computed cost would be.
        bool isUnacceptableForGasGiant = isFixedBody
            || environment.FixedBody
            || gravity > selectedSpecies.MaxGravity;
        bool isLowGravity = gravity < selectedSpecies.MinGravity;
        string colonyCost;
        if (isUnacceptableForGasGiant)
        {
            colonyCost = "N/A";
        }
        else if (entity.Has<ColonyCostComponent>())
        {
            double cost = entity.Get<ColonyCostComponent>().ColonyCost;
            // Gravity below the species minimum keeps the cost but appends an LG marker to it.
            colonyCost = $"{cost:0.0000}{(isLowGravity ? " LG" : "")}";
        }
        else
        {
            // Without a stored cost the cost is computed directly; a result of 10000 or more is
            // displayed as N/A.
            double cost = PopulationGrowthRules.ComputeColonyCost(world, entity, environment, selectedSpecies, 1.0);
            colonyCost = cost >= 10000 ? "N/A" : $"{cost:0.0000}{(isLowGravity ? " LG" : "")}";
        }
        // Gravity above the maximum is checked first, so a species whose minimum exceeds its
        // maximum would read No rather than LG.
        string gravAcceptable = gravity > selectedSpecies.MaxGravity ? "No"
            : isLowGravity ? "1.0000 LG"
            : "Yes";

        double tempCCFactor = PopulationGrowthRules.ComputeTemperatureColonyCost(
            environment.SurfaceTemperature, environment.TidalLocked, selectedSpecies);

        double pressure = PopulationGrowthRules.ResolveAtmosphericPressure(entity, environment);
        // These oxygen-fraction values are fallbacks, replaced when the atmosphere data for the
        // species' breathable gas reports them.
        double breathablePressure = environment.OxygenFraction * pressure;
        double dangerousGasPercent = environment.OxygenFraction * 100.0;

        PopulationGrowthRules.AtmosphereData atmosphere = PopulationGrowthRules.GetAtmosphereData(
            world, entity.Id, selectedSpecies.BreathableGasId);
        if (atmosphere.TotalPressure > 0)
            pressure = atmosphere.TotalPressure;
        // A negative breathable partial pressure means no data for that gas, so the fallback
        // pressure and percentage stay in use.
        if (atmosphere.BreathablePartialPressure >= 0)
        {
            breathablePressure = atmosphere.BreathablePartialPressure;
            dangerousGasPercent = atmosphere.BreathablePercentage;
        }

        // The factor is 0 only when the breathable pressure lies inside the species range and the
        // gas makes up at most 30 percent; otherwise it is 2.
        double breathability = breathablePressure >= selectedSpecies.MinOxygen
            && breathablePressure <= selectedSpecies.MaxOxygen
            && dangerousGasPercent <= 30
            ? 0.0
            : 2.0;

        double dgValue = atmosphere.MaxDangerousLevel;

        // Over the maximum, the penalty is the pressure ratio with a floor of 2; for example, 6
        // against a maximum of 4 gives ratio 1.5 and penalty 2, and 10 gives 2.5.
        double pressurePenalty = pressure > selectedSpecies.MaxPressure
            ? Math.Max(2.0, pressure / selectedSpecies.MaxPressure)
            : 0.0;

        bool hasExtendedData = PopulationGrowthRules.HasExtendedEnvironmentData(environment);
        // Below 20 hydrosphere extent the penalty rises by 0.1 per point; for example, an extent
        // of 5 gives (20 - 5) / 10 = 1.5, and bodies without extended data get 0.
        double waterPenalty = hasExtendedData && environment.HydroExtent < 20
            ? (20.0 - environment.HydroExtent) / 10.0
            : 0.0;

        var (periCost, apoCost) = ComputePerihelionAphelionCost(world, entity, environment, selectedSpecies);
        string periCostText = FormatColonyCostValue(periCost, isLowGravity);
        string apoCostText = FormatColonyCostValue(apoCost, isLowGravity);

        // Atmosphere retention reads Yes at surface gravity of 0.1 or more.
        PropertyGridBuilder builder = PropertyGridBuilder.Create()
            .Section()
            .Field("Overall Colony Cost", colonyCost)
            .Field("Acceptable Gravity", gravAcceptable)
            .Field("Temperature Factor", $"{tempCCFactor:0.0000}")
            .Field("Breathable Atmosphere", $"{breathability:0.0000}")
            .Field("Dangerous Atmosphere", $"{dgValue.ToString("0", CultureInfo.InvariantCulture)}")
            .Field("Atmospheric Pressure", $"{pressurePenalty:0.0000}")
            .Field("Atmosphere Retention", gravity >= 0.1 ? "Yes" : "No")
            .Field("Water Available", $"{waterPenalty:0.0000}")
            .Field("Perihelion Colony Cost", periCostText)
            .Field("Aphelion Colony Cost", apoCostText);
        grid.Sections = builder.Build();
    }

    private static string FormatColonyCostValue(double cost, bool isLowGravity)
    {
        // Negative values are the -1 sentinel from ComputePerihelionAphelionCost, and 10000 or
        // more marks an uninhabitable cost, so both display as N/A.
        if (cost < 0d || cost >= 10000d)
            return "N/A";
        return $"{cost:0.0000}{(isLowGravity ? " LG" : "")}";
    }

    /// <summary>
    /// Recomputes the colony cost at the planet's perihelion (closest approach to
    /// its star) and aphelion (farthest approach) using textbook two-body orbital
    /// mechanics. Star luminosity is approximated as <c>M^3.5</c> (suns).
    /// </summary>
    private static (double PeriCost, double ApoCost) ComputePerihelionAphelionCost(
        IWorld world,
        IEntityRef entity,
        in BodyEnvironmentComponent environment,
        in SpeciesComponent species)
    {
        var starData = FindStarOrbitData(world, entity);
        // A cost of -1 on both sides signals missing orbit data to FormatColonyCostValue.
        if (starData is null) return (-1d, -1d);

        var (distance, eccentricity, starMass) = starData.Value;
        if (distance <= 0 || starMass <= 0)
            return (-1d, -1d);

        // For a circular orbit both scenarios produce the same cost.
        if (eccentricity <= 1E-06)
        {
            double cost = entity.Has<ColonyCostComponent>()
                ? entity.Get<ColonyCostComponent>().ColonyCost
                : PopulationGrowthRules.ComputeColonyCost(world, entity, environment, species, 1.0);
            return (cost, cost);
        }

        // This check follows the circular case, so a circular orbit still yields a cost when the
        // base temperature is zero.
        if (environment.BaseTemperature <= 0)
            return (-1d, -1d);

        double tempRatio = environment.SurfaceTemperature / environment.BaseTemperature;
        double starMassSuns = starMass / 1.989E30;
        double luminosity = Math.Max(0.1, Math.Pow(Math.Max(0.1, starMassSuns), 3.5));
        double effectiveTemp = 278.0 * Math.Pow(luminosity, 0.25);

        double periDist = distance * (1.0 - eccentricity);
        double apoDist = distance * (1.0 + eccentricity);

        // Closer to the star => higher surface T (using the planet's current tempRatio
        // as the atmospheric/albedo scaling factor).
        BodyEnvironmentComponent hotEnv = environment;
        // The copy receives the peri-distance temperature, while every other field stays as given,
        // so only temperature differs from the current cost.
        hotEnv.SurfaceTemperature = (effectiveTemp / Math.Sqrt(Math.Max(0.1, periDist))) * tempRatio;
        double periCost = PopulationGrowthRules.ComputeColonyCost(world, entity, hotEnv, species, 1.0);

        BodyEnvironmentComponent coldEnv = environment;
        coldEnv.SurfaceTemperature = (effectiveTemp / Math.Sqrt(Math.Max(0.1, apoDist))) * tempRatio;
        double apoCost = PopulationGrowthRules.ComputeColonyCost(world, entity, coldEnv, species, 1.0);

        return (periCost, apoCost);
    }

    /// <summary>
    /// Walks the orbit-parent chain to find the governing star.
    /// Returns (distance, eccentricity, starMass) or null if no star is found.
    /// </summary>
    private static (double Distance, double Eccentricity, double StarMass)? FindStarOrbitData(IWorld world, IEntityRef entity)
    {
        var current = entity;
        // The walk climbs through non-star parents, so a moon reports its planet's distance and
        // eccentricity around the star rather than its own orbit.
        while (current is not null && current.Has<OrbitComponent>())
        {
            OrbitComponent orbit = current.Get<OrbitComponent>();
            IEntityRef? parent = world.GetEntity(orbit.Parent);
            if (parent is null) break;
            if (parent.Has<CelestialBodyComponent>()
                && parent.Get<CelestialBodyComponent>().Type == CelestialType.Star)
            {
                // A star parent with a non-positive distance or a distance in kilometres ends the
                // search with null instead of returning unusable values.
                if (orbit.Distance <= 0 || orbit.DistanceInKm)
                    break;
                return (
                    Distance: (double)orbit.Distance,
                    Eccentricity: (double)orbit.Eccentricity,
                    StarMass: parent.Get<CelestialBodyComponent>().Mass);
            }
            current = parent;
        }
        return null;
    }

    private static Dictionary<int, string> BuildMineralNameLookup(IRegistry<GameResource> resources)
    {
        Dictionary<int, string> lookup = new();
        // Ids that fail to resolve or have a negative index are skipped; if two resources share a
        // handle, the later one overwrites the earlier.
        foreach (string id in resources.GetAllIds())
        {
            if (!resources.TryGet(id, out GameResource? resource))
                continue;

            int handle = resources.GetIndex(resource.Id);
            if (handle < 0)
                continue;

            lookup[handle] = resource.Name;
        }

        return lookup;
    }

    private static void PopulateCCProjectionGrid(WidgetDefinition layout, IWorld world, IEntityRef entity, SpeciesComponent species)
    {
        if (WidgetUtils.FindById(layout, "sv_cc_projection_grid") is not DataGridDefinition grid)
            return;

        // The rows are cleared first so that each early return below leaves an empty grid rather
        // than a previous body's projection.
        grid.Rows = [];

        // Compute point samples along the orbit and colony cost at each point in time
        var starData = FindStarOrbitData(world, entity);
        if (starData is null)
            return;
        var (distance, eccentricity, starMass) = starData.Value;

        // Circular orbits are skipped because every sample would give the same cost.
        if (distance <= 0 || eccentricity <= 1E-06)
            return;

        if (!entity.Has<BodyEnvironmentComponent>())
            return;
        BodyEnvironmentComponent environment = entity.Get<BodyEnvironmentComponent>();

        if (environment.BaseTemperature <= 0)
            return;

        OrbitComponent orbit = entity.Has<OrbitComponent>() ? entity.Get<OrbitComponent>() : default;

        // The span of each row is scaled against this period, so a body without a positive period
        // gets no projection.
        double period = orbit.OrbitalPeriod;
        if (period <= 0)
            return;

        double tempRatio = environment.SurfaceTemperature / environment.BaseTemperature;
        double starMassSuns = starMass / 1.989E30;
        double luminosity = Math.Max(0.1, Math.Pow(Math.Max(0.1, starMassSuns), 3.5));
        double effectiveTemp = 278.0 * Math.Pow(luminosity, 0.25);

        // 8 sample points: Period/8 through Period
        int pointCount = 8;

        // Standard orbital periods; only include those at or below the planet's own period
        (string Label, double PeriodSeconds)[] standards =
        [
            ("Week", 604800.0),
            ("Month", period / 12.0),
            ("Quarter", period / 4.0),
            ("Year", period),
            ("5Y", period * 5.0),
            ("25Y", period * 25.0),
            ("100Y", period * 100.0)
        ];

        List<Dictionary<string, object?>> rows = [];

        // Period header row: label in "period" column, "1".."8" in value columns
        Dictionary<string, object?> headerRow = new()
        {
            ["period"] = "Period"
        };
        // The header row labels the value columns 1 to 8, which match the keys v1 to v8 used by
        // the data rows.
        for (int p = 1; p <= pointCount; p++)
            headerRow[$"v{p}"] = p.ToString();
        rows.Add(headerRow);

        foreach ((string label, double orbitPeriod) in standards)
        {
            // Any span longer than the orbit is skipped, and the remaining spans are still checked.
            if (orbitPeriod > period) continue;
            Dictionary<string, object?> values = new()
            {
                ["period"] = label
            };
            for (int i = 0; i < pointCount; i++)
            {
                // Samples are evenly spaced in angle, at 1/8 through 8/8 of the row's span taken
                // as a share of a full turn, not in time.
                double fraction = (double)(i + 1) / pointCount;
                // Each row covers its own span, so shorter spans sample a smaller arc of the orbit.
                double trueAnomaly = orbit.InitialAngle + (fraction * (orbitPeriod / period) * 2.0 * Math.PI) - orbit.ArgumentOfPerihelion;

                // The orbit equation gives distance from true anomaly; for example, with distance
                // 1 and eccentricity 0.2, an anomaly of 0 gives 0.96 / 1.2 = 0.8 (perihelion) and
                // an anomaly of π gives 0.96 / 0.8 = 1.2 (aphelion).
                double r = distance * (1.0 - (eccentricity * eccentricity)) / (1.0 + (eccentricity * Math.Cos(trueAnomaly)));

                // This uses the same luminosity and distance scaling as the perihelion and
                // aphelion costs, here applied at each sampled distance.
                double temp = (effectiveTemp / Math.Sqrt(Math.Max(0.1, r))) * tempRatio;

                BodyEnvironmentComponent envCopy = environment;
                envCopy.SurfaceTemperature = temp;

                double cost = PopulationGrowthRules.ComputeColonyCost(world, entity, envCopy, species, 1.0);

                string key = $"v{i + 1}";
                // Negative or 10000-and-above costs show as "--"; others are shown to two decimals
                // in invariant culture.
                if (cost < 0 || cost >= 10000)
                    values[key] = "--";
                else
                    values[key] = cost.ToString("0.00", CultureInfo.InvariantCulture);
            }

            rows.Add(values);
        }

        grid.Rows = rows;
    }
}

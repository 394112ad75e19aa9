/*
 * Builds the system viewer's body grid. BuildBodyRow reads a body's orbit, environment,
 * colony-cost and population components, turns each value into a display string, and packs them
 * into a column-keyed dictionary. That dictionary also carries the selection flag, a habitability
 * CSS class, the double-click and context-menu commands, and a tooltip. Each row is wrapped in a
 * BodyRowModel that records the body type, sort keys and whether minerals are visible, and
 * ApplyBodyFilters later trims that list. BuildVisibleDepositsByBody scans every mineral deposit
 * into per-id counts. In many columns a missing component or a non-positive value is shown as
 * "--".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Survey;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Terraforming.Components;

namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// Controller for the System Viewer screen. Builds the Serialized Tree payload
/// from the current world state and selected system.
/// </summary>
internal sealed partial class SystemViewerController
{
    /// <summary>
    /// Resolves the raw values first, because several of them feed more than one column. Colony
    /// cost, for example, drives the cost text, the population capacity and the habitability class,
    /// and the survey flag controls both the status text and the tooltip.
    /// </summary>
    private static BodyRowModel BuildBodyRow(
        IWorld world,
        IGameRegistry registry,
        IEntityRef entity,
        EntityId bodyId,
        string name,
        CelestialBodyComponent body,
        SystemViewerSessionState state,
        EntityId viewerRaceId,
        SpeciesComponent selectedSpecies,
        int visibleDepositCount,
        SurveyVisibilityIndex surveyVisibility)
    {
        ResolveParentName(world, entity);
        var orbitalPeriod = ResolveOrbitalPeriod(entity);
        var surfaceGravity = ResolveSurfaceGravity(entity, body);
        var colonyCost = ResolveColonyCost(entity, selectedSpecies, out var hasExplicitColonyCost);
        var population = ResolvePopulation(entity);
        var populationCapacity = ResolvePopulationCapacity(entity, colonyCost);
        var habitabilityClass = ResolveHabitabilityClass(entity, colonyCost, hasExplicitColonyCost, selectedSpecies);
        // A row counts as surveyed only when a viewer race is known and the visibility index holds
        // a survey of this body by that race; with an invalid race id the index is never queried.
        var isSelected = state.SelectedBodyId == bodyId;
        var isSurveyed = viewerRaceId != EntityId.Invalid &&
                         surveyVisibility.HasSurveyedBody(viewerRaceId, bodyId);
        var hasActiveGroundCombat = HasActiveGroundCombat(world, bodyId);
        var colonyAction = BodyContextMenuController.ResolveColonyActionState(world, bodyId, viewerRaceId);
        var distances = ResolveBodyOrbitDistances(entity);
        var distanceDisplay = distances.Current;
        var displayColonyCost = colonyCost;
        // The max-cost toggle swaps the distance column to the aphelion value. If an environment
        // exists and the computed maximum is not negative, it also swaps the shown colony cost to
        // that maximum; otherwise the base cost stays.
        if (state.ShowMaxCCTemp)
        {
            distanceDisplay = distances.Aphelion;
            if (entity.Has<BodyEnvironmentComponent>())
            {
                var env = entity.Get<BodyEnvironmentComponent>();
                var (_, maxCost) = ComputePerihelionAphelionCost(world, entity, in env, in selectedSpecies);
                if (maxCost >= 0)
                    displayColonyCost = maxCost;
            }
        }

        // The keys are the grid's column ids. Distance, perihelion, aphelion and orbital period
        // are already formatted strings, and IsSelected is the only raw boolean.
        var row = new Dictionary<string, object>
        {
            ["id"] = bodyId.Id,
            ["entityId"] = bodyId.Id,
            ["DataId"] = new { Id = bodyId.Id, Generation = 0 },
            ["name"] = name,
            ["body_type"] = FormatBodyTypeDetailed(body.Type, entity),
            ["status"] = BuildStatusText(entity, isSurveyed, visibleDepositCount, hasActiveGroundCombat, state, world, bodyId, viewerRaceId),
            ["colony_cost"] = FormatColonyCost(state.ShowMaxCCTemp ? displayColonyCost : colonyCost, hasExplicitColonyCost),
            ["population"] = FormatPopulation(world, entity, population),
            ["terrain"] = FormatTerrain(entity, body),
            ["hydrosphere"] = FormatHydrosphere(entity),
            ["atmosphere"] = FormatAtmosphere(world, entity),
            ["pressure"] = FormatPressure(entity),
            ["temperature"] = FormatTemperature(entity),
            ["gravity"] = FormatGravity(surfaceGravity),
            ["distance"] = distanceDisplay,
            ["diameter"] = FormatDiameter(entity, body),
            ["tidal_lock"] = FormatTidalLock(entity),
            ["max_pop"] = populationCapacity > 0 ? PopulationFormatter.Format(populationCapacity) : "--",
            ["perihelion"] = distances.Perihelion,
            ["aphelion"] = distances.Aphelion,
            ["eccentric"] = FormatEccentricity(entity),
            ["inclination"] = FormatInclination(entity),
            ["orbital_period"] = orbitalPeriod,
            ["tectonics"] = FormatTectonics(entity),
            ["mag_field"] = FormatMagneticField(entity),
            ["hgh_factor"] = FormatEnvironmentDouble(entity, e => e.Get<BodyEnvironmentComponent>().GHFactor),
            ["agh_factor"] = FormatEnvironmentDouble(entity, e => e.Get<BodyEnvironmentComponent>().AGHFactor),
            ["albedo"] = FormatEnvironmentDouble(entity, e => e.Get<BodyEnvironmentComponent>().Albedo),
            ["day_length"] = FormatDayLength(entity),
            ["mass"] = FormatMass(body),
            ["density"] = FormatDensity(body),
            ["escape_velocity"] = FormatEscapeVelocity(body),
            ["axial_tilt"] = FormatAxialTilt(entity),
            ["base_temp"] = FormatBaseTemp(entity),
            ["radiation"] = FormatEnvironmentDouble(entity, e => e.Get<BodyEnvironmentComponent>().RadiationLevel),
            ["dust"] = FormatEnvironmentDouble(entity, e => e.Get<BodyEnvironmentComponent>().DustLevel),
            ["lg_time"] = FormatLgTime(entity),
            ["IsSelected"] = isSelected,
        };

        // An empty class from ResolveHabitabilityClass leaves the Classes key out entirely rather
        // than adding an empty entry.
        if (!string.IsNullOrWhiteSpace(habitabilityClass))
        {
            row["Classes"] = new[] { habitabilityClass };
        }

        // Double-clicking a row sends the same center-on-body command and payload as the "Show on
        // Map" menu entry.
        DataGridRowHelper.SetDoubleClickCommand(row, "core.system_viewer.center_on_body", new
        {
            entityId = bodyId.Id
        });
        DataGridRowHelper.AddContextMenuItems(row, BuildContextMenu(bodyId, viewerRaceId, colonyAction));

        // Attach tooltip payload
        row["_row_tooltip_content"] = BodyTooltipBuilder.BuildTooltip(
            world,
            registry,
            bodyId,
            viewerRaceId,
            selectedSpecies,
            isSurveyed,
            visibleDepositCount);
        // The severity depends only on the body type and whether a colony exists, not on survey
        // state.
        row["_row_tooltip_severity"] = BodyTooltipBuilder.GetSeverity(body.Type, entity.Has<ColonyComponent>());

        // The mineral flag, type, sort tier and sort distance are kept outside the dictionary so
        // that filtering and sorting can work without reading the formatted cells.
        return new BodyRowModel(
            bodyId,
            name,
            row,
            visibleDepositCount > 0,
            body.Type,
            ResolveSortTier(body.Type),
            ResolveSortDistance(entity));
    }

    /// <summary>
    /// Builds the fixed per-row menu. Only "Establish Colony" changes from row to row, through the
    /// resolved colony action state, and it carries both the body and viewer race ids.
    /// </summary>
    private static List<MenuItemDefinition> BuildContextMenu(
        EntityId bodyId,
        EntityId viewerRaceId,
        BodyColonyActionState colonyAction)
    {
        return new List<MenuItemDefinition>
        {
            new()
            {
                // Uses the same command as the row's double-click.
                Text = "Show on Map",
                Command = "core.system_viewer.center_on_body",
                CommandPayload = new { entityId = bodyId.Id }
            },
            new()
            {
                Text = "Establish Colony",
                Command = "core.establish_colony",
                CommandPayload = new { bodyEntityId = bodyId.Id, raceEntityId = viewerRaceId.Id },
                IsDisabled = !colonyAction.IsEnabled
            },
            new()
            {
                // The fleet is the one selected in naval organization.
                Text = "Geological Survey",
                Command = "torlavan4x.core.survey.order_geo",
                CommandPayload = new { bodyEntityId = bodyId.Id }
            },
            MenuItemDefinition.Separator(),
            new()
            {
                Text = "Rename Body",
                IsDisabled = true
            }
        };
    }

    /// <summary>
    /// Chains the three type filters and the optional name search as deferred LINQ predicates, and
    /// materializes them once with ToList. A blank or whitespace search string skips name matching,
    /// and the match is a case-insensitive substring test.
    /// </summary>
    private static List<BodyRowModel> ApplyBodyFilters(List<BodyRowModel> bodyRows, SystemViewerSessionState state)
    {
        IEnumerable<BodyRowModel> filtered = bodyRows;

        filtered = filtered.Where(model => ApplyBodyTypeFilter(model, state.MoonFilter, CelestialType.Moon));
        filtered = filtered.Where(model => ApplyBodyTypeFilter(model, state.AsteroidFilter, CelestialType.Asteroid));
        filtered = filtered.Where(model => ApplyBodyTypeFilter(model, state.CometFilter, CelestialType.Comet));

        if (!string.IsNullOrWhiteSpace(state.BodySearch))
        {
            filtered = filtered.Where(model => model.Name.Contains(state.BodySearch, StringComparison.OrdinalIgnoreCase));
        }

        return filtered.ToList();
    }

    /// <summary>
    /// Rows of any other body type always pass. For the target type, the minerals filter keeps only
    /// rows with visible deposits, the hide filter drops them all, and any other filter value keeps
    /// them all.
    /// </summary>
    private static bool ApplyBodyTypeFilter(BodyRowModel model, string filter, CelestialType targetType)
    {
        return model.BodyType != targetType || filter switch
        {
            FilterMinerals => model.HasVisibleMinerals,
            FilterHide => false,
            _ => true
        };
    }

    /// <summary>
    /// Counts are keyed by the long id. The scope object carries the world, visibility index and
    /// viewer race into the per-deposit callback, which writes into the same dictionary that is
    /// returned.
    /// </summary>
    private static IReadOnlyDictionary<long, int> BuildVisibleDepositsByBody(
        IWorld world,
        SurveyVisibilityIndex visibilityIndex,
        EntityId viewerRaceId)
    {
        var counts = new Dictionary<long, int>();
        var depositCounts = new VisibleDepositCountScope { world = world, visibilityIndex = visibilityIndex, viewerRaceId = viewerRaceId, counts = counts };
        world.ForEach<MineralDepositComponent>(depositCounts.CountDeposit);

        return counts;
    }

    /// <summary>
    /// Collects status tokens in a fixed order: colony, ground combat, unsurveyed, minerals, survey
    /// potential, OM eligibility. They are joined with " · ", so a surveyed colony with three
    /// visible deposits and the minerals flag on reads "Colony · 3 minerals". With no tokens the
    /// result is "--".
    /// </summary>
    private static string BuildStatusText(
        IEntityRef entity,
        bool isSurveyed,
        int visibleDepositCount,
        bool hasActiveGroundCombat,
        SystemViewerSessionState state,
        IWorld world,
        EntityId bodyId,
        EntityId viewerRaceId)
    {
        var tokens = new List<string>();

        if (entity.Has<ColonyComponent>())
        {
            tokens.Add("Colony");
        }

        if (hasActiveGroundCombat)
        {
            tokens.Add("Ground Combat");
        }

        // The "Unsurveyed" token is controlled by a session flag, so turning that flag off hides
        // it even for bodies that have not been surveyed.
        if (state.ShowNoSurveyFlag && !isSurveyed)
        {
            tokens.Add("Unsurveyed");
        }

        // Deposit counts are shown only for surveyed bodies. A count of one uses the singular
        // form, and larger counts use invariant digits.
        if (state.ShowMineralsFlag && isSurveyed && visibleDepositCount > 0)
        {
            tokens.Add(visibleDepositCount == 1
                ? "1 mineral"
                : visibleDepositCount.ToString(global::System.Globalization.CultureInfo.InvariantCulture) + " minerals");
        }

        if (state.ShowGroundSurveyPotential && isSurveyed)
        {
            var potentialLevel = ResolveGroundSurveyPotential(entity);
            if (potentialLevel != null)
                tokens.Add(potentialLevel);
        }

        // Unlike the mineral and potential tokens, OM eligibility does not require the body to be
        // surveyed.
        if (state.ShowOmEligible && IsOmEligible(world, entity, viewerRaceId))
        {
            tokens.Add("OM Eligible");
        }

        return tokens.Count > 0
            ? string.Join(" · ", tokens)
            : "--";
    }

    /// <summary>
    /// Scans every GroundCombatState in the world through a scope object that holds the normalized
    /// body id. The callback sets the scope's active flag, which is read once the scan ends.
    /// </summary>
    private static bool HasActiveGroundCombat(IWorld world, EntityId bodyId)
    {
        var normalizedBodyId = NormalizeEntityId(bodyId);
        var groundCombat = new GroundCombatScope { normalizedBodyId = normalizedBodyId };
        world.ForEach<GroundCombatState>(groundCombat.CheckGroundCombat);
        return groundCombat.active;
    }

    /// <summary>
    /// Returns null when there is no survey component or the level is zero or negative, so
    /// BuildStatusText adds no token in those cases. Positive levels are used directly as an index
    /// into LevelNames.
    /// </summary>
    private static string? ResolveGroundSurveyPotential(IEntityRef entity)
    {
        if (!entity.Has<GroundMineralSurveyComponent>())
        {
            return null;
        }

        var level = entity.Get<GroundMineralSurveyComponent>().Level;
        if (level <= 0)
        {
            return null;
        }

        return GroundMineralSurveyComponent.LevelNames[level];
    }

    /// <summary>
    /// Takes the diameter from DimensionsComponent or, failing that, from twice the celestial body
    /// radius; a body with neither, or with a non-positive diameter, is not eligible. The limit
    /// defaults to 100 km and is replaced by the race's MaxOrbitalMiningDiameter when that value is
    /// positive. An 80 km asteroid therefore qualifies by default, and a race limit of 500 admits
    /// bodies up to 500 km.
    /// </summary>
    private static bool IsOmEligible(IWorld world, IEntityRef body, EntityId viewerRaceId)
    {
        double diameterKm;
        if (body.Has<DimensionsComponent>())
        {
            diameterKm = body.Get<DimensionsComponent>().DiameterInKm;
        }
        else if (body.Has<CelestialBodyComponent>())
        {
            var bodyComponent = body.Get<CelestialBodyComponent>();
            diameterKm = bodyComponent.Radius * 2.0;
        }
        else
        {
            return false;
        }

        if (diameterKm <= 0)
        {
            return false;
        }

        var maxDiameterKm = 100.0;
        if (viewerRaceId != EntityId.Invalid)
        {
            var viewerRace = world.GetEntity(viewerRaceId);
            if (viewerRace is not null && viewerRace.Has<RaceProductionRates>())
            {
                var raceRange = viewerRace.Get<RaceProductionRates>().MaxOrbitalMiningDiameter;
                if (raceRange > 0)
                {
                    maxDiameterKm = raceRange;
                }
            }
        }

        return diameterKm <= maxDiameterKm;
    }

    /// <summary>
    /// Maps each known type to its grid label; any other enum value falls back to its name.
    /// </summary>
    private static string FormatBodyType(CelestialType type)
    {
        return type switch
        {
            CelestialType.Star => "Star",
            CelestialType.Planet => "Planet - Terrestrial",
            CelestialType.DwarfPlanet => "Planet - Dwarf",
            CelestialType.GasGiant => "Planet - Gas Giant",
            CelestialType.Superjovian => "Planet - Super Jovian",
            CelestialType.Moon => "Moon",
            CelestialType.Asteroid => "Asteroid",
            CelestialType.Comet => "Comet",
            _ => type.ToString()
        };
    }

    /// <summary>
    /// Only moons get a size-based label; all other types use the plain type label.
    /// </summary>
    private static string FormatBodyTypeDetailed(CelestialType type, IEntityRef entity)
    {
        if (type == CelestialType.Moon)
        {
            return FormatMoonSubtype(entity);
        }
        return FormatBodyType(type);
    }

    /// <summary>
    /// Uses the same diameter fallback as IsOmEligible, with zero when both components are missing.
    /// Examples: 150 km gives "Moon - Small", 1000 km gives plain "Moon" because the 200–2000 band
    /// has an empty subtype, 3000 km gives "Moon - Large", and 7000 km gives "Moon - Terrestrial".
    /// </summary>
    private static string FormatMoonSubtype(IEntityRef entity)
    {
        var diameterKm = entity.Has<DimensionsComponent>()
            ? entity.Get<DimensionsComponent>().DiameterInKm
            : entity.Has<CelestialBodyComponent>()
                ? entity.Get<CelestialBodyComponent>().Radius * 2.0
                : 0.0;

        if (diameterKm <= 0)
            return "Moon";

        var sub = diameterKm switch
        {
            < 200 => "Small",
            < 2000 => "",
            < 4000 => "Large",
            < 6000 => "Small Terrestrial",
            _ => "Terrestrial"
        };

        return string.IsNullOrEmpty(sub) ? "Moon" : $"Moon - {sub}";
    }

    /// <summary>
    /// Returns "--" when there is no orbit or the normalized parent id is invalid; otherwise it
    /// looks up the parent's name by raw id.
    /// </summary>
    private static string ResolveParentName(IWorld world, IEntityRef entity)
    {
        if (!entity.Has<OrbitComponent>())
        {
            return "--";
        }

        var orbit = entity.Get<OrbitComponent>();
        var parentId = NormalizeEntityId(orbit.Parent);
        if (parentId == EntityId.Invalid)
        {
            return "--";
        }

        return ResolveEntityName(world, parentId.Id);
    }

    /// <summary>
    /// The stored period is in seconds and is divided by 86,400 to get days. Periods of 365 days or
    /// more are shown in 365-day years: 31,557,600 s is 365.25 days, shown as "1.00 yr". Shorter
    /// periods stay in days, so 2,592,000 s is shown as "30.0 d".
    /// </summary>
    private static string ResolveOrbitalPeriod(IEntityRef entity)
    {
        if (!entity.Has<OrbitComponent>())
        {
            return "--";
        }

        var orbit = entity.Get<OrbitComponent>();
        var periodSeconds = orbit.OrbitalPeriod;
        if (periodSeconds <= 0)
        {
            return "--";
        }

        var periodDays = periodSeconds / 86_400.0;
        if (periodDays >= 365.0)
        {
            return FormatHelper.FormatFixedDecimal(periodDays / 365.0, 2) + " yr";
        }

        return FormatHelper.FormatFixedDecimal(periodDays, 1) + " d";
    }

    /// <summary>
    /// A stored environment gravity always wins. Otherwise surface gravity is estimated as mass
    /// over radius squared, both in Earth units: 2 Earth masses at 1.2 Earth radii gives 2 / 1.44 ≈
    /// 1.39 G. A zero or negative mass or radius yields 0, which FormatGravity shows as "--".
    /// </summary>
    private static double ResolveSurfaceGravity(IEntityRef entity, CelestialBodyComponent body)
    {
        if (entity.Has<BodyEnvironmentComponent>())
        {
            return entity.Get<BodyEnvironmentComponent>().SurfaceGravity;
        }

        if (body.Mass <= 0 || body.Radius <= 0)
        {
            return 0;
        }

        var massEarths = body.Mass / EarthMassKg;
        var radiusEarths = body.Radius / EarthRadiusKm;
        if (radiusEarths <= 0)
        {
            return 0;
        }

        return massEarths / (radiusEarths * radiusEarths);
    }

    /// <summary>
    /// An explicit ColonyCostComponent value is clamped at zero and marks the cost as explicit.
    /// Otherwise the cost is estimated as the sum of three normalized deviations from the selected
    /// species' ideals, with the tolerance widened ×2 for temperature, ×4 for gravity and ×2 for
    /// oxygen. A body with no environment costs 0.
    /// </summary>
    private static double ResolveColonyCost(IEntityRef entity, SpeciesComponent selectedSpecies, out bool hasExplicitColonyCost)
    {
        hasExplicitColonyCost = entity.Has<ColonyCostComponent>();
        if (hasExplicitColonyCost)
        {
            return Math.Max(0, entity.Get<ColonyCostComponent>().ColonyCost);
        }

        if (!entity.Has<BodyEnvironmentComponent>())
        {
            return 0;
        }

        var environment = entity.Get<BodyEnvironmentComponent>();
        var temperatureDeviation = PopulationGrowthRules.ComputeNormalizedDeviation(
            environment.SurfaceTemperature,
            selectedSpecies.IdealTemperature,
            selectedSpecies.TemperatureTolerance * 2.0);
        var gravityDeviation = PopulationGrowthRules.ComputeNormalizedDeviation(
            environment.SurfaceGravity,
            selectedSpecies.IdealGravity,
            selectedSpecies.GravityTolerance * 4.0);
        var oxygenDeviation = PopulationGrowthRules.ComputeNormalizedDeviation(
            environment.OxygenFraction,
            selectedSpecies.IdealOxygen,
            selectedSpecies.OxygenTolerance * 2.0);
        return temperatureDeviation + gravityDeviation + oxygenDeviation;
    }

    /// <summary>
    /// For colonies the clamped population is prefixed with the owning race's name when that name
    /// is not blank. Bodies without a colony show "--" for zero population, so an uncolonized body
    /// with stray population still displays its count.
    /// </summary>
    private static string FormatPopulation(IWorld world, IEntityRef entity, double population)
    {
        if (entity.Has<ColonyComponent>())
        {
            var colonyPopulation = PopulationFormatter.Format(Math.Max(0, population));
            var colony = entity.Get<ColonyComponent>();
            var ownerRaceId = colony.OwnerRaceId;
            var raceName = ResolveEntityName(world, ownerRaceId.Id);
            if (!string.IsNullOrWhiteSpace(raceName))
            {
                return $"{raceName} {colonyPopulation}";
            }

            return colonyPopulation;
        }

        if (population <= 0)
        {
            return "--";
        }

        return PopulationFormatter.Format(population);
    }

    /// <summary>
    /// Adds the fractional growth accumulator to the whole count and floors the sum at zero.
    /// </summary>
    private static double ResolvePopulation(IEntityRef entity)
    {
        if (!entity.Has<PopulationComponent>())
        {
            return 0;
        }

        var pop = entity.Get<PopulationComponent>();
        return Math.Max(0, pop.Count + pop.GrowthAccumulator);
    }

    /// <summary>
    /// An explicit capacity is clamped at zero. Otherwise capacity is computed from the diameter
    /// and the colony cost, and a body with no positive diameter gets 0, which the max_pop column
    /// shows as "--".
    /// </summary>
    private static double ResolvePopulationCapacity(IEntityRef entity, double colonyCost)
    {
        if (entity.Has<ColonyCostComponent>())
        {
            return Math.Max(0, entity.Get<ColonyCostComponent>().PopulationCapacity);
        }

        var diameterKm = ResolveDiameterInKm(entity);
        return diameterKm > 0
            ? PopulationGrowthRules.ComputePopulationCapacity(diameterKm, colonyCost)
            : 0;
    }

    /// <summary>
    /// Estimated costs get extra penalties that explicit costs skip: 1.5 for pressure at or below
    /// 0.05 atm and 0.75 when cold infrastructure is required. An estimated cost of 3.0 on a
    /// near-vacuum body therefore becomes 4.5 and gets no class, while 0.5 or less is ideal and 4.0
    /// or less is tolerable.
    /// </summary>
    private static string ResolveHabitabilityClass(
        IEntityRef entity,
        double colonyCost,
        bool hasExplicitColonyCost,
        SpeciesComponent selectedSpecies)
    {
        var effectiveColonyCost = colonyCost;
        if (!hasExplicitColonyCost && entity.Has<BodyEnvironmentComponent>())
        {
            var environment = entity.Get<BodyEnvironmentComponent>();
            var vacuumPenalty = environment.AtmosphericPressure <= 0.05 ? 1.5 : 0.0;
            var coldInfrastructurePenalty = PopulationGrowthRules.RequiresColdInfrastructure(in environment, in selectedSpecies) ? 0.75 : 0.0;
            effectiveColonyCost += vacuumPenalty + coldInfrastructurePenalty;
        }

        if (effectiveColonyCost <= 0.5)
        {
            return "ps-grid-row--hab-ideal";
        }

        if (effectiveColonyCost <= 4.0)
        {
            return "ps-grid-row--hab-tolerable";
        }

        return string.Empty;
    }

    /// <summary>
    /// Zero or negative costs print as "0.00". Positive estimated costs carry a "~" prefix to
    /// separate them from explicit ones, so an estimate shows as "~" followed by two decimals.
    /// </summary>
    private static string FormatColonyCost(double colonyCost, bool hasExplicitColonyCost)
    {
        if (colonyCost <= 0)
        {
            return "0.00";
        }

        var formatted = FormatHelper.FormatFixedDecimal(colonyCost, 2);
        return hasExplicitColonyCost ? formatted : "~" + formatted;
    }

    private static string FormatGravity(double surfaceGravity)
    {
        // The negated comparison sends NaN to "--" as well as zero and negative values.
        if (!(surfaceGravity > 0))
        {
            return "--";
        }

        return FormatHelper.FormatFixedDecimal(surfaceGravity, 2) + " G";
    }

    private static string FormatTemperature(IEntityRef entity)
    {
        if (!entity.Has<BodyEnvironmentComponent>())
        {
            return "--";
        }

        var environment = entity.Get<BodyEnvironmentComponent>();
        // The surface temperature is in kelvin and is shifted to Celsius, so 288.15 K is formatted
        // as 15 with one decimal.
        var celsius = environment.SurfaceTemperature - 273.15;
        return FormatHelper.FormatDecimal(celsius, 1) + "°C";
    }

    /// <summary>
    /// A body with no atmosphere returns "--" before the world-wide gas scan. The scan walks every
    /// GasEntry with an AtmosphereBodyLink and collects the gases that the scope matches to this
    /// entity. Names are listed from highest to lowest percentage, joined with " - ", and the
    /// percentages themselves are not shown.
    /// </summary>
    private static string FormatAtmosphere(IWorld world, IEntityRef entity)
    {
        if (!entity.Has<BodyEnvironmentComponent>())
            return "--";

        var env = entity.Get<BodyEnvironmentComponent>();
        if (env.AtmosphericPressure <= 0)
            return "--";

        var gases = new List<(string name, double percentage)>();

        world.ForEach<GasEntry, AtmosphereBodyLink>(new AtmosphereGasScope { entity = entity, gases = gases }.CollectGas);

        if (gases.Count == 0)
            return "--";

        gases.Sort((a, b) => b.percentage.CompareTo(a.percentage));

        return string.Join(" - ", gases.Select(g => g.name));
    }

    private static string FormatPressure(IEntityRef entity)
    {
        if (!entity.Has<BodyEnvironmentComponent>())
        {
            return "--";
        }

        var atmospheres = entity.Get<BodyEnvironmentComponent>().AtmosphericPressure;
        return !(atmospheres <= 0)
            ? FormatHelper.FormatDecimal(atmospheres, 2) + " atm"
            : "--";
    }

    /// <summary>
    /// Falls back to twice the component radius when ResolveDiameterInKm gives no positive value,
    /// and shows "--" only when both are non-positive.
    /// </summary>
    private static string FormatDiameter(IEntityRef entity, CelestialBodyComponent body)
    {
        var diameterKm = ResolveDiameterInKm(entity);
        if (diameterKm <= 0)
        {
            diameterKm = Math.Max(0, body.Radius * 2.0);
        }

        return diameterKm > 0
            ? FormatHelper.FormatInteger(diameterKm) + " km"
            : "--";
    }

    /// <summary>
    /// Stars are expressed in solar masses; every other body type uses Earth masses.
    /// </summary>
    private static string FormatMass(CelestialBodyComponent body)
    {
        if (body.Mass <= 0)
        {
            return "--";
        }

        return body.Type == CelestialType.Star
            ? FormatHelper.FormatFixedDecimal(body.Mass / SolarMassKg, 2) + " SM"
            : FormatHelper.FormatFixedDecimal(body.Mass / EarthMassKg, 2) + " EM";
    }

    /// <summary>
    /// Converts the radius from km to metres and divides mass by sphere volume to get kg/m³;
    /// dividing that by 1000 gives g/cm³. An Earth-like 5.97e24 kg at 6371 km shows about "5.51
    /// g/cc".
    /// </summary>
    private static string FormatDensity(CelestialBodyComponent body)
    {
        if (body.Mass <= 0 || body.Radius <= 0)
        {
            return "--";
        }

        var radiusMeters = body.Radius * 1000.0;
        var volume = 4.0 / 3.0 * Math.PI * Math.Pow(radiusMeters, 3);
        if (volume <= 0)
        {
            return "--";
        }

        var densityKgPerM3 = body.Mass / volume;
        return (densityKgPerM3 / 1000.0).ToString("0.00", global::System.Globalization.CultureInfo.InvariantCulture) + " g/cc";
    }

    /// <summary>
    /// Escape velocity is sqrt(2GM/r) with r in metres, then converted to km/s; Earth's mass and
    /// radius give roughly "11.19 km/s".
    /// </summary>
    private static string FormatEscapeVelocity(CelestialBodyComponent body)
    {
        if (body.Mass <= 0 || body.Radius <= 0)
        {
            return "--";
        }

        const double gravitationalConstant = 6.67430e-11;
        var radiusMeters = body.Radius * 1000.0;
        var escapeMetersPerSecond = Math.Sqrt(2 * gravitationalConstant * body.Mass / radiusMeters);
        return (escapeMetersPerSecond / 1000.0).ToString("0.00", global::System.Globalization.CultureInfo.InvariantCulture) + " km/s";
    }

    /// <summary>
    /// Returns the current, perihelion and aphelion strings together. With no eccentricity all
    /// three are identical, and otherwise the distances are a(1−e) and a(1+e): 1.0 AU with e = 0.1
    /// gives "134.6m km" and "164.6m km".
    /// </summary>
    private static (string Current, string Perihelion, string Aphelion) ResolveBodyOrbitDistances(IEntityRef entity)
    {
        if (!entity.Has<OrbitComponent>())
            return ("--", "--", "--");

        var orbit = entity.Get<OrbitComponent>();
        if (orbit.Distance <= 0)
            return ("--", "--", "--");

        var current = FormatOrbitDistance(orbit.Distance, orbit.DistanceInKm);
        if (orbit.Eccentricity <= 0)
            return (current, current, current);

        var perihelion = FormatOrbitDistance(orbit.Distance * (1f - orbit.Eccentricity), orbit.DistanceInKm);
        var aphelion = FormatOrbitDistance(orbit.Distance * (1f + orbit.Eccentricity), orbit.DistanceInKm);

        return (current, perihelion, aphelion);
    }

    /// <summary>
    /// Distances flagged as km are shown in millions once they reach 1,000,000, so 2,500,000 km
    /// becomes "2.5m km"; smaller ones are shown as whole km. Other distances are treated as AU and
    /// multiplied by 149.6 to get millions of km.
    /// </summary>
    private static string FormatOrbitDistance(float distance, bool isInKm)
    {
        if (isInKm)
        {
            var km = (double)distance;
            return km >= 1_000_000.0
                ? (km / 1_000_000.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "m km"
                : FormatHelper.FormatInteger(distance) + " km";
        }

        var millionKm = distance * 149.6;
        return millionKm.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "m km";
    }

    private static string FormatEccentricity(IEntityRef entity)
    {
        if (!entity.Has<OrbitComponent>())
            return "--";

        // Shows three decimals; zero or negative eccentricity is shown as "--".
        double ecc = entity.Get<OrbitComponent>().Eccentricity;
        return !(ecc <= 0)
            ? ecc.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)
            : "--";
    }

    private static string FormatInclination(IEntityRef entity)
    {
        if (!entity.Has<OrbitComponent>())
            return "--";

        // Reads ArgumentOfPerihelion in radians and converts it to degrees, so π/2 shows as
        // "90.0°"; values that are zero or negative show "--".
        var argRadians = entity.Get<OrbitComponent>().ArgumentOfPerihelion;
        if (argRadians <= 0)
            return "--";

        var degrees = argRadians * (180.0 / Math.PI);
        return degrees.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "°";
    }

    private static string FormatHydrosphere(IEntityRef entity)
    {
        if (!entity.Has<BodyEnvironmentComponent>())
            return "--";

        var env = entity.Get<BodyEnvironmentComponent>();
        var hydroExtent = env.HydroExtent;
        if (hydroExtent <= 0)
            return "--";

        // Values above 1.0 are taken as percentages already, and values at or below 1.0 as
        // fractions: 0.7 and 70 both display "70.0%". The label switches to ice below water's
        // freezing point of 273.15 K.
        var pct = hydroExtent > 1.0 ? hydroExtent : hydroExtent * 100.0;
        string label = env.SurfaceTemperature < 273.15 ? "Ice Sheet" : "Liquid";

        return label + " " + pct.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// "No" covers unlocked bodies, and "Yes - M" is used only for locked moons; any other locked
    /// body shows plain "Yes".
    /// </summary>
    private static string FormatTidalLock(IEntityRef entity)
    {
        if (!entity.Has<BodyEnvironmentComponent>())
            return "--";

        var env = entity.Get<BodyEnvironmentComponent>();
        if (!env.TidalLocked)
            return "No";

        if (!entity.Has<CelestialBodyComponent>())
            return "Yes";

        var body = entity.Get<CelestialBodyComponent>();
        if (body.Type != CelestialType.Moon)
            return "Yes";

        return "Yes - M";
    }

    /// <summary>
    /// The selector is called only after the environment component is confirmed, so each lambda's
    /// direct Get is covered. An exact zero prints as "0" rather than "0.00".
    /// </summary>
    private static string FormatEnvironmentDouble(IEntityRef entity, Func<IEntityRef, double> selector)
    {
        if (!entity.Has<BodyEnvironmentComponent>())
            return "--";

        var value = selector(entity);
        return value != 0
            ? value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            : "0";
    }
}

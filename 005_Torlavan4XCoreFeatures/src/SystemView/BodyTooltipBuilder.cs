/*
 * Turns one celestial-body entity into the widget rows of a system-map tooltip. BuildTooltip loads
 * the body and its name, picks a per-type builder from the body's CelestialType, appends a colony
 * section when a ColonyComponent is present, and hands the rows to TooltipBuilder.Wrap. Each
 * per-type builder stacks a badge header, optional tags, field sections and a footer hint. Their
 * values come from shared resolvers that prefer explicit components (ColonyCostComponent,
 * BodyEnvironmentComponent, DimensionsComponent) and otherwise derive figures from the body's mass
 * and radius. Most formatting helpers use the invariant culture and show missing or non-positive
 * values as "--".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features._Shared.UI;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Survey;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Terraforming;
using Torlavan4X.Core.Features.Terraforming.Components;

namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// Builds a Torlavan tooltip widget list for a system-map body.
/// Follows Stellaris-style planet tooltips: type header, habitability tags,
/// grouped field rows, colony section, and footer hint.
/// </summary>
internal static class BodyTooltipBuilder
{
    /// <summary>
    /// Mass in kilograms used as the unit for "EM" readouts and for the fallback gravity estimate,
    /// so a body of exactly this mass shows "1.00 EM".
    /// </summary>
    private const double EarthMassKg = 5.972e24;
    /// <summary>
    /// Mass in kilograms used as the unit for "SM" readouts, which FormatMass applies only when the
    /// body type is Star.
    /// </summary>
    private const double SolarMassKg = 1.98847e30;

    /// <summary>
    /// Builds the tooltip for the given body.
    /// </summary>
    public static List<WidgetDefinition> BuildTooltip(
        IWorld world,
        IGameRegistry registry,
        EntityId bodyId,
        EntityId viewerRaceId,
        SpeciesComponent? selectedSpecies,
        bool isSurveyed,
        int visibleDepositCount)
    {
        // A missing entity, or one lacking either the body or metadata component, yields an empty
        // list that is returned without passing through TooltipBuilder.Wrap.
        IEntityRef? entity = world.GetEntity(bodyId);
        if (entity == null || !entity.Has<CelestialBodyComponent>() || !entity.Has<MetadataComponent>())
            return new List<WidgetDefinition>();

        CelestialBodyComponent body = entity.Get<CelestialBodyComponent>();
        string name = entity.Get<MetadataComponent>().Name.ToString();
        // Read up front so the colony section can be appended after whichever per-type builder
        // runs.
        bool hasColony = entity.Has<ColonyComponent>();

        // Planets and dwarf planets share one builder and gas giants and superjovians share
        // another; any type without an arm, Star included, gets only a title row.
        List<WidgetDefinition> widgets = body.Type switch
        {
            CelestialType.Planet or CelestialType.DwarfPlanet =>
                BuildPlanetTooltip(world, entity, bodyId, body, name, selectedSpecies, viewerRaceId, isSurveyed),
            CelestialType.Moon =>
                BuildMoonTooltip(world, entity, bodyId, body, name, selectedSpecies, viewerRaceId, isSurveyed),
            CelestialType.GasGiant or CelestialType.Superjovian =>
                BuildGasGiantTooltip(world, entity, bodyId, body, name),
            CelestialType.Asteroid =>
                BuildAsteroidTooltip(world, entity, bodyId, body, name, viewerRaceId, isSurveyed),
            CelestialType.Comet =>
                BuildCometTooltip(world, entity, bodyId, body, name),
            _ =>
                BuildGenericTooltip(name),
        };

        // The colony rows land after the per-type rows, and therefore after the footer hint those
        // builders add.
        if (hasColony)
        {
            AppendColonySection(world, widgets, entity, body, bodyId, selectedSpecies);
        }

        return TooltipBuilder.Wrap(widgets);
    }

    /// <summary>
    /// Returns the severity style key (e.g. "info", "warning", "success", "muted", "danger")
    /// for the given body type.
    /// </summary>
    public static string GetSeverity(CelestialType type, bool isColony)
    {
        // A colony overrides the type mapping, so a colonised asteroid gets "success" rather than
        // "danger".
        if (isColony) return "success";
        return type switch
        {
            CelestialType.Planet or CelestialType.DwarfPlanet => "info",
            CelestialType.GasGiant or CelestialType.Superjovian => "warning",
            CelestialType.Moon => "muted",
            CelestialType.Asteroid => "danger",
            CelestialType.Comet => "info",
            _ => "info",
        };
    }

    // --- Per-type builders ---

    private static List<WidgetDefinition> BuildPlanetTooltip(
        IWorld world,
        IEntityRef entity,
        EntityId bodyId,
        CelestialBodyComponent body,
        string name,
        SpeciesComponent? selectedSpecies,
        EntityId viewerRaceId,
        bool isSurveyed)
    {
        List<WidgetDefinition> rows = new();

        // Any type routed here other than DwarfPlanet is labelled a terrestrial world.
        string typeStr = body.Type == CelestialType.DwarfPlanet ? "Dwarf Planet" : "Terrestrial World";
        rows.Add(BuildTypeHeader("PLN", "planet", name, typeStr));

        // The out flag saying whether the cost came from a ColonyCostComponent is discarded; only
        // the numeric cost drives the tags, the cost row and the capacity estimate.
        double colonyCost = ResolveColonyCost(entity, selectedSpecies, out _);
        List<(string Label, string Variant)> habitabilityTags = BuildHabitabilityTags(
            colonyCost, entity.Has<ColonyComponent>());
        // Only an infinite or NaN cost with no colony leaves the tag list empty, so the Tags
        // widget is skipped then.
        if (habitabilityTags.Count > 0)
        {
            rows.Add(TooltipBuilder.Tags(habitabilityTags.ToArray()));
        }

        rows.Add(TooltipBuilder.Section());
        rows.Add(TooltipBuilder.SectionTitle("Planetary Data"));
        rows.Add(TooltipBuilder.FieldRow("Mass", FormatMass(body)));
        rows.Add(TooltipBuilder.FieldRow("Diameter", FormatDiameter(entity, body)));

        // Environment gravity wins when present; otherwise it is estimated from mass and radius in
        // ResolveSurfaceGravity.
        double gravity = ResolveSurfaceGravity(entity, body);
        rows.Add(TooltipBuilder.FieldRow("Gravity", FormatGravity(gravity)));

        rows.Add(TooltipBuilder.FieldRow("Temperature", FormatTemperature(entity)));
        rows.Add(TooltipBuilder.FieldRow("Colony Cost", FormatColonyCost(colonyCost)));

        // A zero capacity, for example from an unknown diameter, hides the Max Population row
        // rather than showing zero.
        double capacity = ResolvePopulationCapacity(entity, colonyCost);
        if (capacity > 0d)
        {
            rows.Add(TooltipBuilder.FieldRow("Max Population", PopulationFormatter.Format(capacity)));
        }

        // Every environment row depends on BodyEnvironmentComponent, so the whole section is
        // skipped rather than filled with "--" values.
        if (entity.Has<BodyEnvironmentComponent>())
        {
            rows.Add(TooltipBuilder.Section());
            rows.Add(TooltipBuilder.SectionTitle("Environment"));
            rows.Add(TooltipBuilder.FieldRow("Atmosphere", FormatAtmosphere(world, entity)));
            rows.Add(TooltipBuilder.FieldRow("Pressure", FormatPressure(entity)));
            rows.Add(TooltipBuilder.FieldRow("Hydro Extent", FormatHydrosphere(entity)));
            rows.Add(TooltipBuilder.FieldRow("Day Length", FormatDayLength(entity)));
            rows.Add(TooltipBuilder.FieldRow("Tidal Lock", FormatTidalLock(entity)));
            rows.Add(TooltipBuilder.FieldRow("Tectonics", FormatTectonics(entity)));
            rows.Add(TooltipBuilder.FieldRow("Magnetic Field", FormatMagneticField(entity)));
        }

        // The orbital section and the mineral section each decide for themselves whether to add
        // anything.
        AppendOrbitalSection(rows, entity);
        AppendMineralSurveySection(rows, world, bodyId, viewerRaceId, isSurveyed);
        rows.Add(TooltipBuilder.FooterHint("Click to select body"));

        return rows;
    }

    /// <summary>
    /// Mirrors the planet layout, but the header subtitle names the parent body and the environment
    /// section leaves out tectonics and the magnetic field.
    /// </summary>
    private static List<WidgetDefinition> BuildMoonTooltip(
        IWorld world,
        IEntityRef entity,
        EntityId bodyId,
        CelestialBodyComponent body,
        string name,
        SpeciesComponent? selectedSpecies,
        EntityId viewerRaceId,
        bool isSurveyed)
    {
        List<WidgetDefinition> rows = new();

        // ResolveParentName returns "--" when there is no orbit or no valid parent, and that
        // sentinel is treated like an empty name here.
        string parentName = ResolveParentName(world, entity);
        // For example a parent named "Kessa" gives "Moon of Kessa", while an unresolvable parent
        // id gives "Moon of Entity 42" because ResolveEntityName falls back to that form.
        string typeStr = string.IsNullOrEmpty(parentName) || parentName == "--"
            ? "Moon"
            : $"Moon of {parentName}";
        rows.Add(BuildTypeHeader("MN", "moon", name, typeStr));

        double colonyCost = ResolveColonyCost(entity, selectedSpecies, out _);
        List<(string Label, string Variant)> moonTags = BuildHabitabilityTags(
            colonyCost, entity.Has<ColonyComponent>());
        if (moonTags.Count > 0)
        {
            rows.Add(TooltipBuilder.Tags(moonTags.ToArray()));
        }

        rows.Add(TooltipBuilder.Section());
        rows.Add(TooltipBuilder.SectionTitle("Planetary Data"));
        rows.Add(TooltipBuilder.FieldRow("Mass", FormatMass(body)));
        rows.Add(TooltipBuilder.FieldRow("Diameter", FormatDiameter(entity, body)));

        double gravity = ResolveSurfaceGravity(entity, body);
        rows.Add(TooltipBuilder.FieldRow("Gravity", FormatGravity(gravity)));

        rows.Add(TooltipBuilder.FieldRow("Temperature", FormatTemperature(entity)));
        rows.Add(TooltipBuilder.FieldRow("Colony Cost", FormatColonyCost(colonyCost)));

        double capacity = ResolvePopulationCapacity(entity, colonyCost);
        if (capacity > 0d)
        {
            rows.Add(TooltipBuilder.FieldRow("Max Population", PopulationFormatter.Format(capacity)));
        }

        if (entity.Has<BodyEnvironmentComponent>())
        {
            rows.Add(TooltipBuilder.Section());
            rows.Add(TooltipBuilder.SectionTitle("Environment"));
            rows.Add(TooltipBuilder.FieldRow("Atmosphere", FormatAtmosphere(world, entity)));
            rows.Add(TooltipBuilder.FieldRow("Pressure", FormatPressure(entity)));
            rows.Add(TooltipBuilder.FieldRow("Hydro Extent", FormatHydrosphere(entity)));
            rows.Add(TooltipBuilder.FieldRow("Day Length", FormatDayLength(entity)));
            rows.Add(TooltipBuilder.FieldRow("Tidal Lock", FormatTidalLock(entity)));
        }

        AppendOrbitalSection(rows, entity);
        AppendMineralSurveySection(rows, world, bodyId, viewerRaceId, isSurveyed);
        rows.Add(TooltipBuilder.FooterHint("Click to select body"));

        return rows;
    }

    /// <summary>
    /// Gas giants get no habitability calculation, environment or mineral section; they show
    /// physical data, orbit and a count of bodies orbiting them.
    /// </summary>
    private static List<WidgetDefinition> BuildGasGiantTooltip(
        IWorld world,
        IEntityRef entity,
        EntityId bodyId,
        CelestialBodyComponent body,
        string name)
    {
        List<WidgetDefinition> rows = new();

        string typeStr = body.Type == CelestialType.Superjovian ? "Super-Jovian" : "Gas Giant";
        rows.Add(BuildTypeHeader("GAS", "gasgiant", name, typeStr));

        // The tag is fixed, regardless of colony cost or species.
        rows.Add(TooltipBuilder.Tags(new[] { ("Uninhabitable", "Default") }));

        rows.Add(TooltipBuilder.Section());
        rows.Add(TooltipBuilder.SectionTitle("Physical Data"));
        rows.Add(TooltipBuilder.FieldRow("Mass", FormatMass(body)));
        rows.Add(TooltipBuilder.FieldRow("Diameter", FormatDiameter(entity, body)));

        AppendOrbitalSection(rows, entity);

        // CountChildBodies counts every entity whose orbit names this body as parent, so the Moons
        // figure includes any orbiting entity with an OrbitComponent.
        int moonCount = CountChildBodies(world, bodyId);
        if (moonCount > 0)
        {
            rows.Add(TooltipBuilder.Section());
            rows.Add(TooltipBuilder.SectionTitle("Satellites"));
            rows.Add(TooltipBuilder.FieldRow("Moons", moonCount.ToString()));
        }

        rows.Add(TooltipBuilder.FooterHint("Click to select body"));

        return rows;
    }

    /// <summary>
    /// Asteroids skip habitability and the orbital section; their tags reflect only the caller's
    /// surveyed flag.
    /// </summary>
    private static List<WidgetDefinition> BuildAsteroidTooltip(
        IWorld world,
        IEntityRef entity,
        EntityId bodyId,
        CelestialBodyComponent body,
        string name,
        EntityId viewerRaceId,
        bool isSurveyed)
    {
        List<WidgetDefinition> rows = new();

        rows.Add(BuildTypeHeader("AST", "asteroid", name, "Asteroid"));

        List<(string Label, string Variant)> astTags = new();
        if (isSurveyed)
        {
            astTags.Add(("Surveyed", "Success"));
        }

        if (astTags.Count > 0)
        {
            rows.Add(TooltipBuilder.Tags(astTags.ToArray()));
        }

        rows.Add(TooltipBuilder.Section());
        rows.Add(TooltipBuilder.SectionTitle("Physical Data"));
        rows.Add(TooltipBuilder.FieldRow("Diameter", FormatDiameter(entity, body)));

        // Mass is shown only when known, unlike planets, where an unknown mass is still listed as
        // "--".
        if (body.Mass > 0d)
        {
            rows.Add(TooltipBuilder.FieldRow("Mass", FormatMass(body)));
        }

        AppendMineralSurveySection(rows, world, bodyId, viewerRaceId, isSurveyed);
        rows.Add(TooltipBuilder.FooterHint("Click to select body"));

        return rows;
    }

    /// <summary>
    /// Comets show perihelion and aphelion in place of the single orbital distance used for other
    /// bodies.
    /// </summary>
    private static List<WidgetDefinition> BuildCometTooltip(
        IWorld world,
        IEntityRef entity,
        EntityId bodyId,
        CelestialBodyComponent body,
        string name)
    {
        List<WidgetDefinition> rows = new();

        rows.Add(BuildTypeHeader("CMT", "comet", name, "Comet"));

        if (entity.Has<OrbitComponent>())
        {
            _ = entity.Get<OrbitComponent>();
            rows.Add(TooltipBuilder.Section());
            rows.Add(TooltipBuilder.SectionTitle("Orbital"));

            // When the orbit distance is zero or negative both values come back as "--", since
            // this branch does not apply the distance check that AppendOrbitalSection does.
            var (peri, aphe) = ResolvePerihelionAphelion(entity);
            rows.Add(TooltipBuilder.FieldRow("Perihelion", peri));
            rows.Add(TooltipBuilder.FieldRow("Aphelion", aphe));
            rows.Add(TooltipBuilder.FieldRow("Eccentricity", FormatEccentricity(entity)));
            rows.Add(TooltipBuilder.FieldRow("Period", FormatOrbitalPeriod(entity)));
        }

        rows.Add(TooltipBuilder.FooterHint("Click to select body"));

        return rows;
    }

    /// <summary>
    /// Fallback for types the switch does not cover: just the name, with no badge, sections or
    /// footer.
    /// </summary>
    private static List<WidgetDefinition> BuildGenericTooltip(string name)
    {
        return new List<WidgetDefinition>
        {
            TooltipBuilder.Title(name),
        };
    }

    // --- Shared sections ---

    private static void AppendColonySection(
        IWorld world,
        List<WidgetDefinition> rows,
        IEntityRef entity,
        CelestialBodyComponent body,
        EntityId bodyId,
        SpeciesComponent? selectedSpecies)
    {
        // Guards direct calls; BuildTooltip already checks for the colony before calling.
        if (!entity.Has<ColonyComponent>())
            return;

        ColonyComponent colony = entity.Get<ColonyComponent>();
        double population = ResolvePopulation(entity);

        rows.Add(TooltipBuilder.Section());
        rows.Add(TooltipBuilder.SectionTitle("Colony"));

        // The owner row is dropped only when the name is null or empty; an unknown owner id still
        // appears as "Entity N".
        string? ownerName = ResolveEntityName(world, colony.OwnerRaceId.Id);
        if (!string.IsNullOrEmpty(ownerName))
        {
            rows.Add(TooltipBuilder.FieldRow("Owner", ownerName));
        }

        rows.Add(TooltipBuilder.FieldRow("Population", PopulationFormatter.Format(Math.Max(0.0, population))));

        // Capacity is recomputed here from the same inputs the per-type builder used, so the two
        // capacity figures agree for planets and moons.
        double colonyCost = ResolveColonyCost(entity, selectedSpecies, out _);
        double capacity = ResolvePopulationCapacity(entity, colonyCost);
        if (capacity > 0d)
        {
            rows.Add(TooltipBuilder.FieldRow("Capacity", PopulationFormatter.Format(capacity)));
        }

        if (colony.IsCapital)
        {
            rows.Add(TooltipBuilder.Tags(new[] { ("Capital", "Accent") }));
        }
    }

    /// <summary>
    /// Indexed by MineralDepositComponent.MineralId and parallel to MineralAbbrevs: both hold 11
    /// entries, so valid ids are 0 to 10.
    /// </summary>
    private static readonly string[] MineralNames =
    {
        "Duranium", "Neutronium", "Corbomite", "Tritanium", "Boronide",
        "Mercassium", "Vendarite", "Sorium", "Uridium", "Corundium", "Gallicite"
    };

    /// <summary>
    /// Two-letter badge texts, matched to MineralNames by position; reordering one array without
    /// the other mislabels the badges.
    /// </summary>
    private static readonly string[] MineralAbbrevs =
    {
        "Du", "Nt", "Cb", "Tr", "Bo", "Mc", "Vn", "So", "Ur", "Co", "Ga"
    };

    private static void AppendMineralSurveySection(
        List<WidgetDefinition> rows,
        IWorld world,
        EntityId bodyId,
        EntityId viewerRaceId,
        bool isSurveyed)
    {
        // Built from the whole world on each call; it decides whether hidden deposits are visible
        // to the viewer race.
        SurveyVisibilityIndex surveyVisibility = SurveyVisibilityIndex.Build(world);
        List<(string Name, string Abbrev, string Severity, double Amount, double Accessibility)> deposits = new();

        // Scans every mineral deposit in the world and keeps those attached to this body.
        world.ForEach((EntityId id, ref MineralDepositComponent deposit) =>
        {
            // Deposit body ids of zero or less normalise to Invalid and so never match a real body
            // id.
            if (NormalizeEntityId(deposit.BodyId) != bodyId)
                return;

            IEntityRef? e = world.GetEntity(id);
            // A deposit marked hidden is shown only once the viewer race has surveyed this body;
            // unmarked deposits are always listed.
            if (e != null && e.Has<MineralHiddenComponent>() &&
                !surveyVisibility.HasSurveyedBody(viewerRaceId, bodyId))
                return;

            // Out-of-range mineral ids are dropped rather than indexing past the name arrays.
            if (deposit.MineralId < 0 || deposit.MineralId >= MineralNames.Length)
                return;

            string name = MineralNames[deposit.MineralId];
            // The lower-cased name doubles as a CSS suffix, for example "duranium" for the badge
            // class. Amount is floored at zero and accessibility clamped to the 0–1 range before
            // display.
            deposits.Add((
                name,
                MineralAbbrevs[deposit.MineralId],
                name.ToLowerInvariant(),
                Math.Max(0d, deposit.CurrentAmount),
                Math.Clamp(deposit.Accessibility, 0d, 1d)));
        });

        // No visible deposits and no survey gives a "Survey required" placeholder; a surveyed body
        // with none omits the section entirely.
        if (deposits.Count == 0 && !isSurveyed)
        {
            rows.Add(TooltipBuilder.Section());
            rows.Add(TooltipBuilder.SectionTitle("Mineral Deposits"));
            rows.Add(TooltipBuilder.Body("Survey required"));
            return;
        }

        if (deposits.Count == 0)
            return;

        // Sort by accessibility descending, then by amount descending.
        deposits.Sort((a, b) =>
        {
            // Descending accessibility first, so a 0.9 deposit of 100 sorts above a 0.4 deposit of
            // 50,000; equal accessibility falls back to the larger amount.
            int byAcc = b.Accessibility.CompareTo(a.Accessibility);
            return byAcc != 0 ? byAcc : b.Amount.CompareTo(a.Amount);
        });

        rows.Add(TooltipBuilder.Section());
        rows.Add(TooltipBuilder.SectionTitle("Mineral Deposits"));

        foreach (var (name, abbrev, severity, amount, accessibility) in deposits)
        {
            string badgeClass = $"ps-tooltip-mineral-badge--{severity}";
            // Amount with thousands separators and accessibility to one decimal, for example 12500
            // and 0.75 render as "12,500 (0.8)".
            string valueStr = amount.ToString("N0", CultureInfo.InvariantCulture)
                + " (" + accessibility.ToString("0.0", CultureInfo.InvariantCulture) + ")";

            // Hand-built row: a badge-plus-name group on the left and the value label on the
            // right, styled with the same field-row classes as the TooltipBuilder rows.
            rows.Add(new StackDefinition
            {
                Orientation = "Horizontal",
                Gap = 8f,
                Classes = new List<string> { "ps-tooltip-field-row" },
                Children =
                {
                    new StackDefinition
                    {
                        Orientation = "Horizontal",
                        Gap = 6f,
                        Width = "auto",
                        Children =
                        {
                            new LabelDefinition { Text = abbrev, Classes = new List<string> { "ps-tooltip-mineral-badge", badgeClass } },
                            new LabelDefinition { Text = name, Classes = new List<string> { "ps-tooltip-field-label" } },
                        }
                    },
                    new LabelDefinition { Text = valueStr, Classes = new List<string> { "ps-tooltip-field-value" } },
                }
            });
        }
    }

    private static void AppendOrbitalSection(List<WidgetDefinition> rows, IEntityRef entity)
    {
        if (!entity.Has<OrbitComponent>())
            return;

        OrbitComponent orbit = entity.Get<OrbitComponent>();
        // A zero or negative distance hides the whole orbital section, even if eccentricity and
        // period are known.
        if (orbit.Distance <= 0f)
            return;

        rows.Add(TooltipBuilder.Section());
        rows.Add(TooltipBuilder.SectionTitle("Orbital"));
        rows.Add(TooltipBuilder.FieldRow("Distance", FormatOrbitDistance(orbit)));
        rows.Add(TooltipBuilder.FieldRow("Eccentricity", FormatEccentricity(entity)));
        rows.Add(TooltipBuilder.FieldRow("Period", FormatOrbitalPeriod(entity)));
    }

    // --- Header builder ---

    private static WidgetDefinition BuildTypeHeader(string badge, string badgeClass, string title, string subtitle)
    {
        // The badge text is the short type code ("PLN", "GAS" and so on) and its CSS class is
        // keyed by the badgeClass argument, for example "ps-tooltip-body-type-badge--moon".
        return new StackDefinition
        {
            Orientation = "Horizontal",
            Gap = 6f,
            Children =
            {
                new BadgeDefinition
                {
                    Text = badge,
                    Variant = "Default",
                    Size = "Small",
                    Shape = "Square",
                    Classes = new List<string> { $"ps-tooltip-body-type-badge--{badgeClass}" },
                },
                new LabelDefinition
                {
                    Text = title,
                    Classes = new List<string> { "ps-tooltip-title" },
                },
            },
        };
    }

    // --- Habitability tags ---

    private static List<(string Label, string Variant)> BuildHabitabilityTags(double colonyCost, bool hasColony)
    {
        List<(string Label, string Variant)> tags = new();

        // The colony tag is added alongside, not instead of, the habitability tag.
        if (hasColony)
        {
            tags.Add(("Colony", "Success"));
        }

        // Thresholds on colony cost: up to 0.5 is Habitable, up to 4.0 Tolerable, anything larger
        // Hostile. For example 2.3 gives "Tolerable". A cost of 0, which ResolveColonyCost returns
        // when no species or environment is available, also counts as Habitable.
        if (colonyCost <= 0.5)
        {
            tags.Add(("Habitable", "Success"));
        }
        else if (colonyCost <= 4.0)
        {
            tags.Add(("Tolerable", "Default"));
        }
        else if (colonyCost <= double.MaxValue)
        {
            tags.Add(("Hostile", "Danger"));
        }

        return tags;
    }

    // --- Formatting helpers ---

    private static int CountChildBodies(IWorld world, EntityId parentBodyId)
    {
        int count = 0;
        // Walks every OrbitComponent in the world; parent ids of zero or less normalise to Invalid
        // and never match a real body.
        world.ForEach((EntityId id, ref OrbitComponent orbit) =>
        {
            if (NormalizeEntityId(orbit.Parent) == parentBodyId)
                count++;
        });
        return count;
    }

    private static string FormatMass(CelestialBodyComponent body)
    {
        if (body.Mass <= 0d)
            return "--";

        // For example a mass of 1.1944e25 kg on a planet gives "2.00 EM"; stars are measured in
        // solar masses instead.
        return body.Type == CelestialType.Star
            ? FormatFixed(body.Mass / SolarMassKg, 2) + " SM"
            : FormatFixed(body.Mass / EarthMassKg, 2) + " EM";
    }

    private static string FormatDiameter(IEntityRef entity, CelestialBodyComponent body)
    {
        // Prefers DimensionsComponent, then twice the radius; the outer fallback below uses the
        // passed body's radius when the entity lookup yields nothing positive.
        double diameterInKm = ResolveDiameterInKm(entity);
        if (diameterInKm <= 0d)
        {
            diameterInKm = Math.Max(0d, body.Radius * 2d);
        }

        // FormatInteger truncates, so 12,742.7 km displays as "12,742 km".
        return diameterInKm <= 0d
            ? "--"
            : FormatInteger(diameterInKm) + " km";
    }

    private static string FormatGravity(double gravity)
    {
        // Zero or negative gravity means unknown and shows "--" rather than "0.00 G".
        return gravity <= 0d ? "--" : FormatFixed(gravity, 2) + " G";
    }

    private static string FormatTemperature(IEntityRef entity)
    {
        if (!entity.Has<BodyEnvironmentComponent>())
            return "--";

        // Surface temperature is held in kelvin; 288.15 K displays as "15.0°C".
        return FormatDecimal(entity.Get<BodyEnvironmentComponent>().SurfaceTemperature - 273.15, 1) + "°C";
    }

    private static string FormatColonyCost(double cost)
    {
        // Non-positive costs, including the zero used when no cost can be derived, display as
        // "0.00".
        return cost <= 0d ? "0.00" : FormatFixed(cost, 2);
    }

    private static string FormatAtmosphere(IWorld world, IEntityRef entity)
    {
        if (!entity.Has<BodyEnvironmentComponent>())
            return "--";

        BodyEnvironmentComponent env = entity.Get<BodyEnvironmentComponent>();
        // No pressure means no atmosphere, so the gas scan is skipped.
        if (env.AtmosphericPressure <= 0d)
            return "--";

        var gases = new List<(string Symbol, double Percentage)>();
        // Gas entries are separate entities linked to a body by id; frozen-out or zero-share gases
        // are excluded.
        world.ForEach((EntityId id, ref GasEntry gas, ref AtmosphereBodyLink link) =>
        {
            if (link.BodyEntityId == entity.Id.Id && !gas.FrozenOut && gas.Percentage > 0d)
            {
                gases.Add((GasCatalog.GetById(gas.GasId).Name, gas.Percentage));
            }
        });

        if (gases.Count == 0)
            return "--";

        // Largest share first, so the string reads like "Nitrogen - Oxygen - Argon", using
        // catalogue names with no percentages.
        gases.Sort((a, b) => b.Percentage.CompareTo(a.Percentage));
        return string.Join(" - ", gases.Select(g => g.Symbol));
    }

    private static string FormatPressure(IEntityRef entity)
    {
        if (!entity.Has<BodyEnvironmentComponent>())
            return "--";

        double pressure = entity.Get<BodyEnvironmentComponent>().AtmosphericPressure;
        return pressure <= 0d ? "--" : FormatDecimal(pressure, 2) + " atm";
    }

    private static string FormatHydrosphere(IEntityRef entity)
    {
        if (!entity.Has<BodyEnvironmentComponent>())
            return "--";

        BodyEnvironmentComponent env = entity.Get<BodyEnvironmentComponent>();
        double extent = env.HydroExtent;
        if (extent <= 0d)
            return "--";

        // Below the freezing point of water (273.15 K) the surface water is reported as ice.
        string type = env.SurfaceTemperature < 273.15 ? "Ice Sheet" : "Liquid";
        // Values above 1 are taken as already being percentages and values up to 1 as fractions,
        // so both 0.71 and 71 display as "71.0%", and exactly 1 displays as "100.0%".
        double pct = extent > 1d ? extent : extent * 100d;
        return type + " " + pct.ToString("0.0", CultureInfo.InvariantCulture) + "%";
    }

    private static string FormatDayLength(IEntityRef entity)
    {
        if (!entity.Has<BodyEnvironmentComponent>())
            return "--";

        double dayLengthHours = entity.Get<BodyEnvironmentComponent>().DayLengthHours;
        if (dayLengthHours <= 0d)
            return "--";

        // Under a day shows hours, up to a year shows days, beyond that years: 10 h gives "10.0
        // h", 36 h gives "1.5 d", 9,125 h gives "1.0 yr".
        if (dayLengthHours < 24d)
        {
            return dayLengthHours.ToString("0.0", CultureInfo.InvariantCulture) + " h";
        }

        double days = dayLengthHours / 24d;
        return days >= 365d
            ? (days / 365d).ToString("0.0", CultureInfo.InvariantCulture) + " yr"
            : days.ToString("0.0", CultureInfo.InvariantCulture) + " d";
    }

    private static string FormatTidalLock(IEntityRef entity)
    {
        if (!entity.Has<BodyEnvironmentComponent>())
            return "--";

        return entity.Get<BodyEnvironmentComponent>().TidalLocked ? "Yes" : "No";
    }

    private static string FormatTectonics(IEntityRef entity)
    {
        if (!entity.Has<BodyEnvironmentComponent>())
            return "--";

        // Activity codes 2 to 6 have labels; code 1 and any other value show "--".
        return entity.Get<BodyEnvironmentComponent>().TectonicActivity switch
        {
            1 => "--",
            2 => "Hot Spot",
            3 => "Plastic",
            4 => "Plate Tectonics",
            5 => "Platelet Tectonics",
            6 => "Extreme",
            _ => "--"
        };
    }

    private static string FormatMagneticField(IEntityRef entity)
    {
        if (!entity.Has<BodyEnvironmentComponent>())
            return "--";

        double field = entity.Get<BodyEnvironmentComponent>().MagneticField;
        // Printed without a unit, to two decimals.
        return field <= 0d ? "--" : field.ToString("0.00", CultureInfo.InvariantCulture);
    }

    private static string FormatOrbitDistance(OrbitComponent orbit)
    {
        if (orbit.Distance <= 0f)
            return "--";

        // Distance is stored either in kilometres or, when the flag is clear, in astronomical
        // units.
        if (orbit.DistanceInKm)
        {
            double km = orbit.Distance;
            // Kilometre values of a million or more switch to millions: 384,400 shows "384,400 km"
            // and 2,500,000 shows "2.5m km".
            return km >= 1e6
                ? (km / 1e6).ToString("0.0", CultureInfo.InvariantCulture) + "m km"
                : FormatInteger(orbit.Distance) + " km";
        }

        double au = orbit.Distance;
        // One AU is taken as 149.6 million km, so 1.0 AU shows "149.6m km" and 5.2 AU shows
        // "778.0m km".
        double mkm = au * 149.6;
        return mkm.ToString("0.0", CultureInfo.InvariantCulture) + "m km";
    }

    private static string FormatEccentricity(IEntityRef entity)
    {
        if (!entity.Has<OrbitComponent>())
            return "--";

        double ecc = entity.Get<OrbitComponent>().Eccentricity;
        // A perfectly circular orbit (0) shows "--" rather than "0.000".
        return ecc <= 0d ? "--" : ecc.ToString("0.000", CultureInfo.InvariantCulture);
    }

    private static string FormatOrbitalPeriod(IEntityRef entity)
    {
        if (!entity.Has<OrbitComponent>())
            return "--";

        double periodSeconds = entity.Get<OrbitComponent>().OrbitalPeriod;
        if (periodSeconds <= 0d)
            return "--";

        // The period is held in seconds; 2,360,000 s is about 27.3 days and shows "27.3 d", while
        // 31,557,600 s (365.25 days) shows "1.00 yr".
        double periodDays = periodSeconds / 86400d;
        return periodDays >= 365d
            ? FormatFixed(periodDays / 365d, 2) + " yr"
            : FormatFixed(periodDays, 1) + " d";
    }

    private static double ResolveSurfaceGravity(IEntityRef entity, CelestialBodyComponent body)
    {
        if (entity.Has<BodyEnvironmentComponent>())
        {
            // The environment value is returned as stored, zero included, with no fallback to the
            // mass estimate.
            return entity.Get<BodyEnvironmentComponent>().SurfaceGravity;
        }

        if (body.Mass <= 0d || body.Radius <= 0d)
            return 0d;

        // Surface gravity scales as mass over radius squared in Earth units, with radius read in
        // km against 6371. For example one Earth mass at radius 3185.5 gives 1 / 0.5² = 4.0 G.
        double massInEarths = body.Mass / EarthMassKg;
        double radiusInEarths = body.Radius / 6371d;
        return radiusInEarths <= 0d ? 0d : massInEarths / (radiusInEarths * radiusInEarths);
    }

    private static double ResolveColonyCost(
        IEntityRef entity,
        SpeciesComponent? selectedSpecies,
        out bool hasExplicit)
    {
        // An explicit ColonyCostComponent always takes precedence over a species-based estimate,
        // and its cost is floored at zero.
        hasExplicit = entity.Has<ColonyCostComponent>();
        if (hasExplicit)
        {
            return Math.Max(0d, entity.Get<ColonyCostComponent>().ColonyCost);
        }

        // Without a selected species or environment data the cost is 0, which the tag logic then
        // treats as Habitable.
        if (!selectedSpecies.HasValue || !entity.Has<BodyEnvironmentComponent>())
            return 0d;

        BodyEnvironmentComponent environment = entity.Get<BodyEnvironmentComponent>();
        // The cost is the sum of three normalised deviations from the species ideals. The
        // temperature and oxygen tolerances are doubled and the gravity tolerance quadrupled
        // before they are passed as the allowed range.
        double temperatureDeviation = PopulationGrowthRules.ComputeNormalizedDeviation(
            environment.SurfaceTemperature,
            selectedSpecies.Value.IdealTemperature,
            selectedSpecies.Value.TemperatureTolerance * 2.0);
        double gravityDeviation = PopulationGrowthRules.ComputeNormalizedDeviation(
            environment.SurfaceGravity,
            selectedSpecies.Value.IdealGravity,
            selectedSpecies.Value.GravityTolerance * 4.0);
        double oxygenDeviation = PopulationGrowthRules.ComputeNormalizedDeviation(
            environment.OxygenFraction,
            selectedSpecies.Value.IdealOxygen,
            selectedSpecies.Value.OxygenTolerance * 2.0);

        return temperatureDeviation + gravityDeviation + oxygenDeviation;
    }

    private static double ResolvePopulation(IEntityRef entity)
    {
        if (!entity.Has<PopulationComponent>())
            return 0d;

        PopulationComponent population = entity.Get<PopulationComponent>();
        // Includes the fractional growth accumulator, so 1.0 plus 0.4 pending shows as 1.4, and
        // negative totals are floored at zero.
        return Math.Max(0d, population.Count + population.GrowthAccumulator);
    }

    private static double ResolvePopulationCapacity(IEntityRef entity, double colonyCost)
    {
        // Explicit capacity wins; otherwise capacity is derived from diameter and colony cost by
        // PopulationGrowthRules.
        if (entity.Has<ColonyCostComponent>())
        {
            return Math.Max(0d, entity.Get<ColonyCostComponent>().PopulationCapacity);
        }

        double diameterInKm = ResolveDiameterInKm(entity);
        // An unknown diameter yields zero, which callers treat as "hide the row".
        return diameterInKm <= 0d
            ? 0d
            : PopulationGrowthRules.ComputePopulationCapacity(diameterInKm, colonyCost);
    }

    private static double ResolveDiameterInKm(IEntityRef entity)
    {
        // DimensionsComponent takes priority over the body's radius; negative values in either
        // source become zero.
        if (entity.Has<DimensionsComponent>())
        {
            return Math.Max(0d, entity.Get<DimensionsComponent>().DiameterInKm);
        }

        if (entity.Has<CelestialBodyComponent>())
        {
            return Math.Max(0d, entity.Get<CelestialBodyComponent>().Radius * 2d);
        }

        return 0d;
    }

    private static string ResolveParentName(IWorld world, IEntityRef entity)
    {
        if (!entity.Has<OrbitComponent>())
            return "--";

        // Parent ids of zero or less count as no parent.
        EntityId parentId = NormalizeEntityId(entity.Get<OrbitComponent>().Parent);
        if (parentId == EntityId.Invalid)
            return "--";

        return ResolveEntityName(world, parentId.Id);
    }

    private static (string Peri, string Aphe) ResolvePerihelionAphelion(IEntityRef entity)
    {
        if (!entity.Has<OrbitComponent>())
            return ("--", "--");

        OrbitComponent orbit = entity.Get<OrbitComponent>();
        if (orbit.Distance <= 0f)
            return ("--", "--");

        // A circular orbit has equal perihelion and aphelion, so the single distance string serves
        // for both.
        if (orbit.Eccentricity <= 0d)
        {
            string dist = FormatOrbitDistance(orbit);
            return (dist, dist);
        }

        // Closest and farthest points are distance times (1 − e) and (1 + e): 1.0 AU with e = 0.2
        // gives 119.7m km and 179.5m km. The arithmetic is in float.
        float perihelion = orbit.Distance * (1f - orbit.Eccentricity);
        float aphelion = orbit.Distance * (1f + orbit.Eccentricity);
        return (
            FormatOrbitDistance(perihelion, orbit.DistanceInKm),
            FormatOrbitDistance(aphelion, orbit.DistanceInKm)
        );
    }

    /// <summary>
    /// Same unit rules as the OrbitComponent overload, applied to a computed distance with its unit
    /// flag passed in.
    /// </summary>
    private static string FormatOrbitDistance(float distance, bool isInKm)
    {
        if (isInKm)
        {
            double km = distance;
            return km >= 1e6
                ? (km / 1e6).ToString("0.0", CultureInfo.InvariantCulture) + "m km"
                : FormatInteger(distance) + " km";
        }

        double mkm = distance * 149.6;
        return mkm.ToString("0.0", CultureInfo.InvariantCulture) + "m km";
    }

    private static string ResolveEntityName(IWorld world, long entityId)
    {
        // Looks the id up with a second EntityId argument of 0; an entity that cannot be found is
        // labelled "Entity N" with its numeric id.
        IEntityRef? entity = world.GetEntity(new EntityId(entityId, 0));
        if (entity == null)
        {
            return "Entity " + entityId;
        }

        // Metadata name first, then race name, then the same "Entity N" fallback.
        return entity.Has<MetadataComponent>()
            ? entity.Get<MetadataComponent>().Name.ToString()
            : entity.Has<RaceComponent>()
                ? entity.Get<RaceComponent>().Name.ToString()
                : "Entity " + entityId;
    }

    private static EntityId NormalizeEntityId(EntityId entityId)
    {
        // Zero and negative ids become EntityId.Invalid so unset references compare equal to
        // Invalid and not to a real body.
        return entityId.Id <= 0 ? EntityId.Invalid : entityId;
    }

    private static string FormatFixed(double value, int decimals)
    {
        // Invariant culture keeps "." as the decimal separator whatever the player's locale; 1.005
        // with 2 decimals formats per the standard "F" rules.
        return value.ToString($"F{decimals}", CultureInfo.InvariantCulture);
    }

    private static string FormatDecimal(double value, int decimals)
    {
        return value.ToString($"F{decimals}", CultureInfo.InvariantCulture);
    }

    private static string FormatInteger(double value)
    {
        // The cast to long truncates toward zero before grouping, so 1234567.9 becomes
        // "1,234,567".
        return ((long)value).ToString("N0", CultureInfo.InvariantCulture);
    }
}

/*
 * Handles the star setup dialog in the system viewer's editing mode, and fills in the other
 * add-body, add-moons and button-state widgets from per-connection session state. On confirm,
 * HandleSmAddStarConfirm reads the chosen stellar class and the orbit text fields from the
 * session. It builds star components from class midpoints and either rewrites the star being
 * edited or creates a new one. It then closes the modal and reloads the viewer. The static Apply*
 * methods only copy session values into an already-loaded layout, looking each widget up by id and
 * skipping any that are missing. They do not change session state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan.Api.Data;
using Torlavan.Api.State;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.SystemGeneration.Components;
using Torlavan4X.Core.Features.SystemGeneration.Data;
using Torlavan4X.Core.Systems;
using Torlavan4X.Core.Features.Sensors.Systems;
using static Torlavan.Api.UI.WidgetUtils;

namespace Torlavan4X.Core.Features.SystemView;

internal sealed partial class SystemViewerController
{
    /// <summary>
    /// Confirm handler for the star modal; every guard below silently returns, so a failed lookup
    /// leaves the modal open and the world unchanged.
    /// </summary>
    private void HandleSmAddStarConfirm(IFeatureContext context, CommandContext ctx)
    {
        if (!GuardSmMode(ctx)) return;
        var session = SystemViewerFeature.GetOrCreateSessionState(ctx.ConnectionId);
        // A system must be selected, since it is the default orbit target and the owner recorded
        // on the star's visuals.
        if (session.SelectedSystemId <= 0) return;

        if (!((IFeatureDataContext)context).Registry.Get<StellarClassDefinition>().TryGet(session.AddStarSpectralClassId, out var stellarClass)) return;

        var world = ((IFeatureWorldContext)context).World;

        // Physical values come from the midpoints of the class ranges, not random picks, so the
        // same class always gives the same star. Dividing the mean radius by SolarDiameterKm and
        // multiplying back by it twice leaves diameterKm equal to twice the mean radius.
        var mass = (stellarClass.MassMinSolar + stellarClass.MassMaxSolar) / 2.0;
        var radiusSolar = ((stellarClass.RadiusMinKm + stellarClass.RadiusMaxKm) / 2.0) / SolarDiameterKm;
        var massKg = mass * 1.989e30;
        var diameterKm = radiusSolar * SolarDiameterKm * 2.0;

        // Each field falls back when its text does not parse as an invariant-culture float. Orbit
        // defaults to 10 AU and negative values become 0. Bearing defaults to 0 degrees.
        // Eccentricity defaults to 0 and is clamped to 0..0.95, so "2" becomes 0.95. Periapsis
        // bearing defaults to 0.
        var orbitDistanceAu = double.TryParse(session.AddStarOrbitAu, NumberStyles.Float, CultureInfo.InvariantCulture, out var od) ? Math.Max(0.0, od) : 10.0;
        var initialAngle = double.TryParse(session.AddStarBearing, NumberStyles.Float, CultureInfo.InvariantCulture, out var ia) ? ia : 0.0;
        var eccentricity = double.TryParse(session.AddStarEccentricity, NumberStyles.Float, CultureInfo.InvariantCulture, out var ecc) ? Math.Clamp(ecc, 0.0, 0.95) : 0.0;
        var argumentOfPeriapsis = double.TryParse(session.AddStarEccBearing, NumberStyles.Float, CultureInfo.InvariantCulture, out var ecb) ? ecb : 0.0;

        // An orbit target id of 0 or less means the star orbits the system entity itself.
        var orbitTargetEntityId = session.AddStarOrbitTargetId > 0 ? session.AddStarOrbitTargetId : session.SelectedSystemId;

        var targetEntityRef = world.GetEntity(new EntityId(orbitTargetEntityId, 0));
        if (targetEntityRef == null) return;
        // A target without a position is treated as sitting at the default (zero) position, so the
        // offset becomes the absolute position.
        var targetPos = targetEntityRef.Has<PositionComponent>() ? targetEntityRef.Get<PositionComponent>() : default;

        var angleRad = initialAngle * Math.PI / 180.0;
        var argPerRad = argumentOfPeriapsis * Math.PI / 180.0;
        // The orbital offset is computed in the target's frame and added to the target's position
        // below; bearings are converted from degrees to radians first.
        var (posX, posY) = OrbitalMath.ComputePosition(orbitDistanceAu, eccentricity, argPerRad, angleRad, false);
        // A target with no body data is assumed to have one solar mass, so the period matches the
        // 1.989e30 kg baseline used in CalculateOrbitalPeriodSeconds.
        var parentMass = targetEntityRef.Has<CelestialBodyComponent>() ? targetEntityRef.Get<CelestialBodyComponent>().Mass : 1.989e30;
        var orbitalPeriodSeconds = CalculateOrbitalPeriodSeconds(orbitDistanceAu, parentMass);

        // Edit path: only taken when edit mode is on and an entity id is held; otherwise a new
        // star is created even if the edit flag is set.
        if (session.AddStarIsEditMode && session.AddStarEditEntityId > 0)
        {
            var existing = world.GetEntity(new EntityId(session.AddStarEditEntityId, 0));
            if (existing == null) return;
            // A star cannot be its own parent, so ParentId becomes 0 when the chosen target is the
            // edited star itself.
            existing.Set(new CelestialBodyComponent { Type = CelestialType.Star, Mass = massKg, Radius = diameterKm / 2.0, ParentId = orbitTargetEntityId != existing.Id.Id ? orbitTargetEntityId : 0 });
            existing.Set(new DimensionsComponent { DiameterInKm = diameterKm });
            existing.Set(new PositionComponent { X = targetPos.X + (float)posX, Y = targetPos.Y + (float)posY });
            // The star's age is kept from the existing component when there is one; only the class
            // and profile ids are replaced.
            existing.Set(new GeneratedSystemComponent
            {
                StellarClassId = (FixedString32)stellarClass.Id,
                ProfileId = (FixedString32)stellarClass.DefaultSystemProfileId,
                StarAgeBillionYears = existing.Has<GeneratedSystemComponent>() ? existing.Get<GeneratedSystemComponent>().StarAgeBillionYears : 5.0
            });
            existing.Set(new SystemViewVisualsComponent { StellarClass = (FixedString32)stellarClass.Id, SystemEntityId = session.SelectedSystemId });
            // The system entity at distance 0 means a central star, which gets no orbit; any other
            // target or a positive distance does.
            if (orbitTargetEntityId != session.SelectedSystemId || orbitDistanceAu > 0.0)
            {
                existing.Set(new OrbitComponent
                {
                    Parent = new EntityId(orbitTargetEntityId, 0), Distance = (float)orbitDistanceAu, OrbitalPeriod = orbitalPeriodSeconds,
                    InitialAngle = angleRad, Eccentricity = (float)eccentricity, ArgumentOfPerihelion = argPerRad, DistanceInKm = false
                });
            }
            else if (existing.Has<OrbitComponent>())
            {
                // Removing a previous orbit keeps a star moved back to the centre from still being
                // animated along its old path.
                existing.Remove<OrbitComponent>();
            }
            // Edit state is cleared so the next opening of the modal starts in add mode, and the
            // edited star becomes the selection.
            session.AddStarModalVisible = false;
            session.AddStarIsEditMode = false;
            session.AddStarEditEntityId = 0;
            session.SelectedStarId = existing.Id.Id;
            ReloadSystemViewer(context, ctx.ConnectionId, NavMode.List);
            return;
        }

        var entity = world.CreateEntity();
        entity.Set(new CelestialBodyComponent { Type = CelestialType.Star, Mass = massKg, Radius = diameterKm / 2.0, ParentId = orbitTargetEntityId });
        entity.Set(new DimensionsComponent { DiameterInKm = diameterKm });
        entity.Set(new PositionComponent { X = targetPos.X + (float)posX, Y = targetPos.Y + (float)posY });
        // The suffix letter comes from the star count CollectSystemStarIds returns at this point;
        // a count of 2 gives "C", so the name is the system's name plus "-C".
        var starIndex = CollectSystemStarIds(world, session.SelectedSystemId).Count;
        var letter = ((char)('A' + starIndex)).ToString();
        entity.Set(new MetadataComponent { Name = (FixedString32)(ResolveEntityName(world, session.SelectedSystemId) + "-" + letter) });
        entity.Set(new GeneratedSystemComponent
        {
            StellarClassId = (FixedString32)stellarClass.Id,
            ProfileId = (FixedString32)stellarClass.DefaultSystemProfileId,
            StarAgeBillionYears = 5.0
        });
        entity.Set(new SystemViewVisualsComponent { StellarClass = (FixedString32)stellarClass.Id, SystemEntityId = session.SelectedSystemId });
        if (orbitTargetEntityId != session.SelectedSystemId || orbitDistanceAu > 0.0)
        {
            entity.Set(new OrbitComponent
            {
                Parent = new EntityId(orbitTargetEntityId, 0), Distance = (float)orbitDistanceAu, OrbitalPeriod = orbitalPeriodSeconds,
                InitialAngle = angleRad, Eccentricity = (float)eccentricity, ArgumentOfPerihelion = argPerRad, DistanceInKm = false
            });
        }
        // Only newly created stars are given replication group 0 here; the edit path leaves any
        // existing group as it is.
        entity.Set(new Torlavan.Api.State.ReplicationGroup { GroupId = 0 });

        // Unlike the edit path, the edit flags are not touched here; the modal is closed and the
        // new star becomes the selection before the reload.
        session.AddStarModalVisible = false;
        session.SelectedStarId = entity.Id.Id;
        ReloadSystemViewer(context, ctx.ConnectionId, NavMode.List);
    }

    /// <summary>
    /// Fills the star modal from session state, and only does so while the modal is visible. The
    /// same layout serves both add and modify, so only the title and button text differ.
    /// </summary>
    internal static void ApplyAddStarModalState(WidgetDefinition layout, SystemViewerSessionState state, IGameRegistry registry, IWorld world)
    {
        if (FindById(layout, "sv_add_star_modal") is not ModalDefinition modal) return;
        modal.IsVisible = state.AddStarModalVisible;
        if (!state.AddStarModalVisible) return;

        modal.Title = state.AddStarIsEditMode ? "Modify Star" : "Star Setup";
        if (FindById(layout, "sv_add_star_confirm_btn") is ButtonDefinition confirmBtn)
            confirmBtn.Text = state.AddStarIsEditMode ? "Modify Star" : "Add Star";

        var starClasses = registry.Get<StellarClassDefinition>();
        // Options are sorted by id without regard to case, so the list order stays stable whatever
        // order the registry returns.
        var stars = starClasses.GetAll().OrderBy(c => c.Id, StringComparer.OrdinalIgnoreCase).ToList();

        if (FindById(layout, "sv_add_star_spectral") is SelectDefinition spectralSelect)
        {
            spectralSelect.Options = stars.Select(c => new SelectOptionDefinition { Label = c.Name, Value = c.Id }).ToList();
            // The held id may be the short form (core.g2_v); the option values are registry ids.
            spectralSelect.Value = starClasses.TryGet(state.AddStarSpectralClassId, out var chosen) ? chosen.Id : state.AddStarSpectralClassId;
        }

        if (FindById(layout, "sv_add_star_orbit") is InputDefinition orbitInput)
            orbitInput.Value = state.AddStarOrbitAu;
        if (FindById(layout, "sv_add_star_bearing") is InputDefinition bearingInput)
            bearingInput.Value = state.AddStarBearing;
        if (FindById(layout, "sv_add_star_eccentricity") is InputDefinition eccInput)
            eccInput.Value = state.AddStarEccentricity;
        if (FindById(layout, "sv_add_star_ecc_bearing") is InputDefinition eccBearingInput)
            eccBearingInput.Value = state.AddStarEccBearing;

        // The orbit target list is only rebuilt while a system is selected; otherwise the radio
        // group keeps whatever items it had.
        if (state.SelectedSystemId > 0)
        {
            if (FindById(layout, "sv_add_star_orbit_target") is RadioGroupDefinition orbitTargetGroup)
            {
                var systemStarIds = CollectSystemStarIds(world, state.SelectedSystemId);
                var orbitTargetItems = new List<RadioGroupItemDefinition>();
                foreach (var sid in systemStarIds)
                {
                    // The star being edited is left out so it cannot be chosen as its own orbit
                    // target.
                    if (state.AddStarIsEditMode && sid == state.AddStarEditEntityId) continue;
                    var ref2 = world.GetEntity(new EntityId(sid, 0));
                    // Entities that are missing or have no name are labelled "Star" plus their
                    // numeric id.
                    var name = ref2 != null && ref2.Has<MetadataComponent>() ? ref2.Get<MetadataComponent>().Name.ToString() : $"Star {sid}";
                    orbitTargetItems.Add(new RadioGroupItemDefinition { Label = name, Value = sid.ToString(CultureInfo.InvariantCulture) });
                }
                orbitTargetGroup.Items = orbitTargetItems;
                // With no explicit target the system id is preselected, matching the fallback in
                // HandleSmAddStarConfirm.
                var selectedTarget = state.AddStarOrbitTargetId > 0 ? state.AddStarOrbitTargetId : state.SelectedSystemId;
                orbitTargetGroup.SelectedValue = selectedTarget.ToString(CultureInfo.InvariantCulture);
            }
        }

        if (FindById(layout, "sv_add_star_properties") is PropertyGridDefinition props)
        {
            if (starClasses.TryGet(state.AddStarSpectralClassId, out var stellarClass))
            {
                // Uses the same midpoint rule as the confirm handler, so the preview matches what
                // will be created. For example, a radius range of 600000 to 800000 km gives a
                // diameter of 1,400,000 km.
                var mass = (stellarClass.MassMinSolar + stellarClass.MassMaxSolar) / 2.0;
                var luminosity = (stellarClass.LuminosityMinSolar + stellarClass.LuminosityMaxSolar) / 2.0;
                var diameterKm = ((stellarClass.RadiusMinKm + stellarClass.RadiusMaxKm) / 2.0) * 2.0;

                props.Sections = new List<PropertySection>
                {
                    new()
                    {
                        Fields = new List<PropertyField>
                        {
                            new() { Label = "Colour",    Value = FormatStarColour(stellarClass) },
                            new() { Label = "Size",      Value = FormatStarSize(stellarClass) },
                            new() { Label = "Luminosity",Value = $"{luminosity.ToString("0.###", CultureInfo.InvariantCulture)} L☉" },
                            new() { Label = "Mass",      Value = $"{mass.ToString("0.##", CultureInfo.InvariantCulture)} M☉" },
                            new() { Label = "Temperature",Value = $"{stellarClass.TemperatureK.ToString("N0", CultureInfo.InvariantCulture)} K" },
                            new() { Label = "Diameter",  Value = $"{diameterKm.ToString("N0", CultureInfo.InvariantCulture)} km" }
                        }
                    }
                };
            }
            else
            {
                // An unknown or empty class id shows a single prompt row instead of stale figures
                // from an earlier class.
                props.Sections = new List<PropertySection>
                {
                    new() { Fields = new List<PropertyField> { new() { Label = "Select a spectral class", Value = "" } } }
                };
            }
        }
    }

    /// <summary>
    /// Maps surface temperature to a colour band by checking the thresholds from hottest down. For
    /// example, 5800 K fails the 6000 check and returns "Yellow".
    /// </summary>
    private static string FormatStarColour(StellarClassDefinition stellarClass)
    {
        var temp = stellarClass.TemperatureK;
        if (temp >= 30000) return "Blue";
        if (temp >= 10000) return "Blue-White";
        if (temp >= 7500) return "White";
        if (temp >= 6000) return "Yellow-White";
        if (temp >= 5000) return "Yellow";
        if (temp >= 3500) return "Orange";
        return "Red";
    }

    /// <summary>
    /// Takes the text after the last '-' in the class name as a luminosity class. For example,
    /// "G2-V" gives "Main Sequence Star". A name with no dash or with a trailing dash also gives
    /// that result. Any suffix not listed, such as "VI", gives "Dwarf".
    /// </summary>
    private static string FormatStarSize(StellarClassDefinition stellarClass)
    {
        var name = stellarClass.Name;
        var dashIndex = name.LastIndexOf('-');
        if (dashIndex < 0 || dashIndex >= name.Length - 1) return "Main Sequence Star";
        var luminosityClass = name[(dashIndex + 1)..];
        return luminosityClass switch
        {
            "Ia" or "Ib" => "Hypergiant",
            "II" => "Supergiant",
            "III" => "Giant",
            "IV" => "Sub-Giant",
            "V" => "Main Sequence Star",
            _ => "Dwarf"
        };
    }

    /// <summary>
    /// Kepler's third law in solar units: the period in years is the square root of a cubed over M,
    /// converted to seconds with 365.25-day years. One AU around 1.989e30 kg gives 31,557,600 s,
    /// and 4 AU gives 8 years. Distance is floored at 0.05 AU and mass at 0.1 solar masses so tiny
    /// inputs cannot produce a zero or runaway period.
    /// </summary>
    private static double CalculateOrbitalPeriodSeconds(double semiMajorAxisAu, double starMassKg)
    {
        var starMassSolar = Math.Max(0.1, starMassKg / 1.989e30);
        return Math.Sqrt(Math.Pow(Math.Max(0.05, semiMajorAxisAu), 3) / starMassSolar) * 365.25 * 86400;
    }

    /// <summary>
    /// Fills the add-body modal. Zone distances scale with the square root of the selected star's
    /// mean luminosity, and widget rows are shown or hidden by body type.
    /// </summary>
    internal static void ApplyAddBodyModalState(WidgetDefinition layout, SystemViewerSessionState state, IGameRegistry registry, IWorld world)
    {
        if (FindById(layout, "sv_add_body_modal") is not ModalDefinition modal) return;
        modal.IsVisible = state.AddBodyModalVisible;
        if (!state.AddBodyModalVisible) return;

        var starClasses = registry.Get<StellarClassDefinition>();
        // Luminosity stays at 1.0 when no star is selected, the entity lacks generated-system
        // data, or its class id is not in the registry.
        var luminosity = 1.0;
        if (state.SelectedStarId > 0)
        {
            var starRef = world.GetEntity(new EntityId(state.SelectedStarId, 0));
            if (starRef != null && starRef.Has<GeneratedSystemComponent>())
            {
                var gen = starRef.Get<GeneratedSystemComponent>();
                if (starClasses.TryGet((string)gen.StellarClassId, out var sc))
                    luminosity = (sc.LuminosityMinSolar + sc.LuminosityMaxSolar) / 2.0;
            }
        }
        var sqrtLum = Math.Sqrt(luminosity);
        // Each bound is an AU multiple times the square root of luminosity times 149.6 million km
        // per AU. For L = 4 the life zone starts at 0.75 × 2 × 149.6 = 224.4 m km.
        var innerHzStart = 0.75 * sqrtLum * 149.6;
        var innerHzEnd = 1.4 * sqrtLum * 149.6;
        var outerHzStart = 4.0 * sqrtLum * 149.6;
        var outerHzEnd = 50.0 * sqrtLum * 149.6;

        if (FindById(layout, "sv_add_body_zones") is PropertyGridDefinition zonesGrid)
        {
            zonesGrid.Sections = new List<PropertySection>
            {
                new()
                {
                    Fields = new List<PropertyField>
                    {
                        new() { Label = "Life Zone Start",   Value = innerHzStart.ToString("N1", CultureInfo.InvariantCulture) + " m km" },
                        new() { Label = "Life Zone End",     Value = innerHzEnd.ToString("N1", CultureInfo.InvariantCulture) + " m km" },
                        new() { Label = "Inner System End",  Value = outerHzStart.ToString("N1", CultureInfo.InvariantCulture) + " m km" },
                        new() { Label = "Outer System End",  Value = outerHzEnd.ToString("N1", CultureInfo.InvariantCulture) + " m km" },
                        new() { Label = "Extreme",           Value = "Beyond Outer" }
                    }
                }
            };
        }

        if (FindById(layout, "sv_add_body_type_select") is SelectDefinition typeSelect)
            typeSelect.Value = state.AddBodyBodyType;
        if (FindById(layout, "sv_add_body_orbit") is InputDefinition orbitInput)
            orbitInput.Value = state.AddBodyOrbitDistance;

        // Visibility is decided by exact, case-sensitive string matches on the stored body type;
        // any other value hides all four optional groups.
        var showMoons = state.AddBodyBodyType is "Planet" or "DwarfPlanet" or "GasGiant" or "Superjovian";
        var showTrojans = state.AddBodyBodyType is "GasGiant" or "Superjovian";
        var showAsteroidFields = state.AddBodyBodyType == "Asteroid";
        var showComet = state.AddBodyBodyType == "Comet";

        if (FindById(layout, "sv_add_body_moons_row") is StackDefinition moonsRow)
            moonsRow.IsVisible = showMoons;
        if (FindById(layout, "sv_add_body_gen_moons") is CheckboxDefinition genMoons)
            genMoons.IsChecked = state.AddBodyGenerateMoons;
        if (FindById(layout, "sv_add_body_num_moons") is InputDefinition numMoons)
            numMoons.Value = state.AddBodyNumMoons;

        if (FindById(layout, "sv_add_body_trojans_row") is StackDefinition trojansRow)
            trojansRow.IsVisible = showTrojans;
        if (FindById(layout, "sv_add_body_gen_trojans") is CheckboxDefinition genTrojans)
            genTrojans.IsChecked = state.AddBodyGenerateTrojans;
        if (FindById(layout, "sv_add_body_num_trojans") is InputDefinition numTrojans)
            numTrojans.Value = state.AddBodyNumTrojans;

        if (FindById(layout, "sv_add_body_comet_row") is StackDefinition cometRow)
            cometRow.IsVisible = showComet;
        if (FindById(layout, "sv_add_body_comet_start") is InputDefinition cometStart)
            cometStart.Value = state.AddBodyCometStartDistance;

        if (FindById(layout, "sv_add_body_asteroid_count_row") is StackDefinition asteroidCountRow)
            asteroidCountRow.IsVisible = showAsteroidFields;
        if (FindById(layout, "sv_add_body_num_asteroids") is InputDefinition numAsteroids)
            numAsteroids.Value = state.AddBodyNumAsteroids;
        if (FindById(layout, "sv_add_body_belt_width_row") is StackDefinition beltWidthRow)
            beltWidthRow.IsVisible = showAsteroidFields;
        if (FindById(layout, "sv_add_body_belt_width") is InputDefinition beltWidth)
            beltWidth.Value = state.AddBodyBeltWidth;
    }

    /// <summary>
    /// Copies five moon rows from session state. AddMoonsTypes and AddMoonsDistances must each hold
    /// at least five entries, or the indexing throws.
    /// </summary>
    internal static void ApplyAddMoonsModalState(WidgetDefinition layout, SystemViewerSessionState state)
    {
        if (FindById(layout, "sv_add_moons_modal") is not ModalDefinition modal) return;
        modal.IsVisible = state.AddMoonsModalVisible;
        if (!state.AddMoonsModalVisible) return;

        for (var i = 0; i < 5; i++)
        {
            if (FindById(layout, $"sv_add_moons_type_{i}") is SelectDefinition typeSelect)
                typeSelect.Value = state.AddMoonsTypes[i];
            if (FindById(layout, $"sv_add_moons_dist_{i}") is InputDefinition distInput)
                distInput.Value = state.AddMoonsDistances[i];
        }
    }

    /// <summary>
    /// Adding bodies and modifying a star both need a selected star. Deletion is also barred when
    /// the selected star id equals the system id.
    /// </summary>
    private static void ApplyAddBodyButtonEnablement(WidgetDefinition layout, SystemViewerSessionState state)
    {
        var hasStarSelected = state.SelectedStarId > 0;
        SetSmButtonEnabled(layout, "sv_sm_add_body", hasStarSelected);
        SetSmButtonEnabled(layout, "sv_sm_modify_star", hasStarSelected);

        var canDeleteStar = hasStarSelected && state.SelectedStarId != state.SelectedSystemId;
        SetSmButtonEnabled(layout, "sv_sm_delete_star", canDeleteStar);
    }

    /// <summary>
    /// Scans every celestial body in the world for an asteroid whose resolved system id equals the
    /// selected star. Once one is found the callback returns at once, but ForEach still visits the
    /// remaining entities.
    /// </summary>
    private static void ApplyDeleteAsteroidsButtonEnablement(WidgetDefinition layout, IWorld world, SystemViewerSessionState state)
    {
        var hasAsteroids = false;
        if (state.SelectedStarId > 0)
        {
            world.ForEach<CelestialBodyComponent>((EntityId id, ref CelestialBodyComponent body) =>
            {
                if (hasAsteroids) return;
                if (body.Type != CelestialType.Asteroid) return;
                var root = DetectionSupport.ResolveBodySystemId(world, id);
                if (root == state.SelectedStarId)
                    hasAsteroids = true;
            });
        }
        SetSmButtonEnabled(layout, "sv_sm_delete_asteroids", hasAsteroids);
    }

    /// <summary>
    /// Add-moons is enabled only for a selected body that still exists and is a gas giant, ice
    /// giant, asteroid or comet; an invalid selection disables it without a world lookup.
    /// </summary>
    private static void ApplyAddMoonsButtonEnablement(WidgetDefinition layout, IWorld world, SystemViewerSessionState state)
    {
        if (state.SelectedBodyId == EntityId.Invalid)
        {
            SetSmButtonEnabled(layout, "sv_sm_add_moons", false);
            return;
        }

        var entity = world.GetEntity(state.SelectedBodyId);
        var canAdd = entity != null && entity.Has<CelestialBodyComponent>() &&
            entity.Get<CelestialBodyComponent>().Type is CelestialType.GasGiant or CelestialType.IceGiant or CelestialType.Asteroid or CelestialType.Comet;
        SetSmButtonEnabled(layout, "sv_sm_add_moons", canAdd);
    }
}

/*
 * Builds the class-design screen for one connection and supplies the calculation, classification
 * and text helpers that the screen's builders and commands use. ReloadClassDesign first makes sure
 * session state and starting designs exist. It then clones the "class_design" template, filters
 * and sorts the classes the viewer may see, and settles the selection. Next it passes the same
 * layout to each section builder, and finally resolves anchors and navigates. RecalculateClass
 * turns a class's components into stats and build cost through ShipClassCalculator, then writes
 * the derived fields back onto the class entity. Most helpers read component stats from a
 * string-to-double dictionary through GetStat, which treats a missing key as zero, so an absent
 * stat fails every "> 0" check.
 */
using System.Linq;
using System.Text;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.ClassDesign.UI;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.ComponentDesigner.UI;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ClassDesign;

internal sealed class ClassDesignUiController
{
    /// <summary>
    /// The section builders are static and shared by every controller instance and connection, so
    /// per-connection data reaches them only through the arguments passed in ReloadClassDesign.
    /// </summary>
    private static readonly ClassDesignTabsAndClassListBuilder TabsAndClassListBuilder = new();
    private static readonly ClassDesignComponentTreeBuilder ComponentTreeBuilder = new();
    private static readonly ClassDesignDetailsBuilder DetailsBuilder = new();
    private static readonly ClassDesignModalBuilder ModalBuilder = new();
    private static readonly ClassDesignShipsInClassBuilder ShipsInClassBuilder = new();
    private static readonly ClassDesignComponentsTabBuilder ComponentsTabBuilder = new();
    /// <summary>
    /// ResolveClassSummaryGroupId maps this category straight to group 7, with no research-registry
    /// lookup.
    /// </summary>
    private const string BasicSystemsCategoryId = "Core:BasicSystems";

    /// <summary>
    /// Session state and starting designs are set up before the class list is read, so any seeded
    /// classes show up in the same refresh.
    /// </summary>
    internal void ReloadClassDesign(IFeatureContext context, string connectionId, NavMode mode = NavMode.NewTab)
    {
        EnsureConnectionDefaults(connectionId);
        EnsureBasicSystemDesigns(context, includeLargeFuel: true);
        var state = ClassDesignUiFeature.GetOrCreateSessionState(connectionId);
        // If the template asset is missing, a warning is logged and the method returns without
        // navigating, so the client keeps its current view.
        var template = context.Assets.Get<WidgetDefinition>("class_design");
        if (template is null)
        {
            context.Logger.Warn("ClassDesign", "Missing UI asset: class_design");
            return;
        }

        // The builders write into the result of CloneWidget rather than into the template returned
        // by the asset store.
        var layout = WidgetUtils.CloneWidget(template);
        var visibleClasses = GetVisibleClasses(context.World, context.Registry, connectionId);
        // The selection is resolved after filtering, so a selected class that the current filters
        // hide is swapped for the first visible class before any builder reads it.
        var selectedClassId = EnsureSelectedClass(connectionId, visibleClasses);

        // Every builder fills its part of the one cloned layout and receives the same
        // selectedClassId, so they all describe the same class.
        TabsAndClassListBuilder.PopulateTabs(layout, state);
        TabsAndClassListBuilder.PopulateClassList(layout, context, state, visibleClasses, selectedClassId);
        ComponentTreeBuilder.Populate(layout, context, state, selectedClassId);
        DetailsBuilder.Populate(layout, context, state, selectedClassId, connectionId);
        ClassDesignDetailsBuilder.PopulateSmBuild(layout, context, state, connectionId);
        ShipsInClassBuilder.Populate(layout, context, state, selectedClassId);
        ComponentsTabBuilder.Populate(layout, context, state, selectedClassId);
        ModalBuilder.Populate(layout, context, state, selectedClassId);

        // Anchors are resolved only after every section has been filled, so widgets added by the
        // builders are included.
        var resolvedLayout = Torlavan4X.Core.Features.Programs.AnchorResolution.ResolveLayout(layout, context, connectionId);
        context.Navigation.NavigateTo(connectionId, "class_design", default(ViewType), resolvedLayout, NavMode.Replace);
    }

    internal static void EnsureConnectionDefaults(string connectionId)
    {
        // The returned state is discarded; the call exists for its side effect of creating the
        // session state for this connection.
        _ = ClassDesignUiFeature.GetOrCreateSessionState(connectionId);
    }

    /// <summary>
    /// If the entity is missing or has no ShipClass, the method returns silently and leaves any
    /// stored stats untouched.
    /// </summary>
    internal static void RecalculateClass(IFeatureContext context, EntityId classId)
    {
        var classEntity = context.World.GetEntity(classId);
        if (classEntity is null || !classEntity.Has<ShipClass>())
            return;

        var shipClass = classEntity.Get<ShipClass>();
        var input = ClassDesignUiSupport.BuildCalculationInput(context, classId, shipClass);
        var stats = ShipClassCalculator.Calculate(input);
        var buildCost = ShipClassCalculator.CalculateBuildCost(input);

        // Size and armour width come from the calculator, while Commercial and MainFunction are
        // derived from the components of the same calculation input.
        shipClass.TotalSize = stats.FinalSizeHS;
        shipClass.ArmourWidth = stats.ArmourWidth;
        // Fighter eligibility needs a final size above 0 and at most 10 HS: 10 gives true, while
        // 10.5 and 0 both give false.
        var fighterClassEligibilityMet = stats.FinalSizeHS > 0.0 && stats.FinalSizeHS <= 10.0;
        // Commercial is simply the inverse of the military test.
        shipClass.Commercial = !DetermineMilitaryClassification(shipClass, input.Components);
        shipClass.MainFunction = DetermineMainFunction(shipClass, stats, input.Components);
        // Stats and build cost are stored as their own components, and ShipClass is written back
        // last, once all its derived fields are assigned.
        classEntity.Set(stats);
        classEntity.Set(buildCost);
        shipClass.FighterClass = fighterClassEligibilityMet;
        classEntity.Set(shipClass);
    }

    internal static EntityId EnsureBasicSystemDesigns(IFeatureContext context, bool includeLargeFuel = true)
    {
        // Delegates to StartingDesignSeeding and returns the id it reports.
        return Torlavan4X.Core.Features.ClassDesign.Data.StartingDesignSeeding.EnsureBasicSystemDesigns(context);
    }

    /// <summary>
    /// Returns the classes this connection may see, sorted case-insensitively by hull description
    /// and then by class name. Classes whose owner race id is zero or below pass the race check for
    /// every viewer. Obsolete classes are hidden unless the toggle is on, except for the currently
    /// selected class, which stays listed.
    /// </summary>
    private static List<(EntityId ClassId, ShipClass ShipClass)> GetVisibleClasses(IWorld world, IGameRegistry registry, string connectionId)
    {
        var uiState = ClassDesignUiFeature.GetOrCreateSessionState(connectionId);
        var showObsolete = uiState.ShowObsoleteClasses;
        var showCivilian = uiState.ShowCivilianClasses;
        var selectedId = uiState.SelectedClassId;
        var scope = Torlavan4X.Core.Features.Shared.ActiveRaceResolver.ResolveViewerScope(world, connectionId);
        return ClassComponentRegistry.GetAllClasses(world)
            .Select(entry => (ClassId: entry.Id, ShipClass: entry.Class))
            .Where(entry => entry.ShipClass.OwnerRaceId.Id <= 0 || scope.CanSee(entry.ShipClass.OwnerRaceId))
            .Where(entry => showObsolete || !entry.ShipClass.Obsolete || entry.ClassId == selectedId)
            .Where(entry => showCivilian || world.GetEntity(entry.ClassId)?.Has<Torlavan4X.Core.Features.CivilianShipping.Components.ShippingLineOwner>() != true)
            .OrderBy(entry => ClassDesignUiSupport.GetHullDescription(registry, entry.ShipClass).Description, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.ShipClass.ClassName.ToString(), StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Keeps the stored selection while it is valid and still visible. Otherwise it selects the
    /// first class of the sorted list, or Invalid when the list is empty. The hull id is updated
    /// only when a class is actually selected, so an empty list leaves SelectedHullId as it was.
    /// </summary>
    private static EntityId EnsureSelectedClass(string connectionId, IReadOnlyList<(EntityId ClassId, ShipClass ShipClass)> visibleClasses)
    {
        var uiState = ClassDesignUiFeature.GetOrCreateSessionState(connectionId);
        var selected = uiState.SelectedClassId;
        if (selected != EntityId.Invalid && visibleClasses.Any(entry => entry.ClassId == selected))
            return selected;

        selected = visibleClasses.Count > 0 ? visibleClasses[0].ClassId : EntityId.Invalid;
        uiState.SelectedClassId = selected;
        if (selected != EntityId.Invalid)
            uiState.SelectedHullId = visibleClasses[0].ShipClass.HullDescriptionId;
        return selected;
    }

    /// <summary>
    /// An Invalid id, a missing entity and an entity without ComponentDesign all return the same
    /// prompt text.
    /// </summary>
    internal static string BuildComponentInfoText(IWorld world, EntityId selectedComponentId)
    {
        if (selectedComponentId == EntityId.Invalid)
            return "Select a component to inspect.";

        var design = world.GetEntity(selectedComponentId);
        if (design is null || !design.Has<ComponentDesign>())
            return "Select a component to inspect.";

        var component = design.Get<ComponentDesign>();
        var stats = ShipClassCalculator.ParseStatsJson(component.StatsJson.ToString());
        var text = new StringBuilder();
        var name = string.IsNullOrWhiteSpace(component.ComponentName.ToString()) ? "Unnamed Component" : component.ComponentName.ToString();
        text.AppendLine(name);
        // At most one type-specific line follows the name.
        foreach (var line in BuildTypeSpecificInfoLines(component, stats))
        {
            text.AppendLine(line);
        }
        var cost = GetStat(stats, "cost");
        // Size is stored in HS and shown in tons at 50 tons per HS, so 2.5 HS displays as "125
        // tons".
        var sizeTons = GetStat(stats, "size_hs") * 50.0;
        var crew = GetStat(stats, "crew");
        var hitToKill = GetStat(stats, "htk");
        text.AppendLine($"Cost {FormatMetric(cost)}   Size {FormatMetric(sizeTons)} tons   Crew {FormatMetric(crew)}   HTK {FormatMetric(hitToKill)}");

        var accuracy = GetStat(stats, "accuracy");
        // The hit-chance line appears only for components with a positive accuracy stat.
        if (accuracy > 0)
        {
            text.AppendLine($"Base Chance to hit {FormatMetric(accuracy)}%");
        }

        var materials = FormatMaterialsInline(stats);
        if (!string.IsNullOrWhiteSpace(materials))
        {
            text.AppendLine($"Materials Required: {materials}");
        }

        // TrimEnd removes the newline left by the last AppendLine.
        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// Checks the stat families in a fixed order and returns after the first match, so a component
    /// with both engine_power and damage shows only the engine line. Flag stats are stored as
    /// doubles and count as set above 0.5. When nothing matches, the category id is used with ':'
    /// turned into spaces, so "Core:BasicSystems" becomes "Core BasicSystems".
    /// </summary>
    private static IEnumerable<string> BuildTypeSpecificInfoLines(ComponentDesign design, IReadOnlyDictionary<string, double> stats)
    {
        var lines = new List<string>();

        if (GetStat(stats, "engine_power") > 0)
        {
            lines.Add($"Engine Power {FormatMetric(GetStat(stats, "engine_power"))}    Fuel per EPH {FormatMetric(GetStat(stats, "fuel_per_eph"))}    Thermal Signature {FormatMetric(GetStat(stats, "thermal_signature"))}");
            return lines;
        }

        if (GetStat(stats, "is_direct_fire_control") > 0.5)
        {
            lines.Add($"Max Range {FormatMetric(ResolveRangeKm(stats))} km    Tracking Speed {FormatMetric(GetStat(stats, "tracking_speed"))} km/s");
            return lines;
        }

        if (GetStat(stats, "gps") > 0 || GetStat(stats, "resolution") > 0)
        {
            lines.Add($"Resolution {FormatMetric(GetStat(stats, "resolution"))}    GPS {FormatMetric(GetStat(stats, "gps"))}    Range {FormatMetric(ResolveRangeKm(stats))} km");
            return lines;
        }

        if (GetStat(stats, "thermal_sensor_strength") > 0)
        {
            // range_1000 is divided by 1,000,000 to print millions of km, so 45,000,000 shows as
            // "45m km".
            lines.Add($"Sensitivity {FormatMetric(GetStat(stats, "thermal_sensor_strength"))}    Detect 1000: {FormatMetric(GetStat(stats, "range_1000") / 1_000_000)}m km");
            return lines;
        }

        if (GetStat(stats, "em_sensor_strength") > 0)
        {
            lines.Add($"Sensitivity {FormatMetric(GetStat(stats, "em_sensor_strength"))}    Detect 1000: {FormatMetric(GetStat(stats, "range_1000") / 1_000_000)}m km");
            return lines;
        }

        if (GetStat(stats, "grav_survey_points") > 0)
        {
            lines.Add(FormatMetric(GetStat(stats, "grav_survey_points")) + " Survey Points Per Hour");
            return lines;
        }

        if (GetStat(stats, "geo_survey_points") > 0)
        {
            lines.Add(FormatMetric(GetStat(stats, "geo_survey_points")) + " Survey Points Per Hour");
            return lines;
        }

        if (GetStat(stats, "shield_strength") > 0)
        {
            lines.Add("Shield Strength " + FormatMetric(GetStat(stats, "shield_strength")) + "    Recharge Time " + FormatMetric(GetStat(stats, "recharge_time")));
            return lines;
        }

        if (GetStat(stats, "max_jump_radius") > 0)
        {
            lines.Add($"Max Ship Size {FormatMetric(GetStat(stats, "jump_size_tons"))} tons    Jump Radius {FormatMetric(GetStat(stats, "max_jump_radius"))}k km");
            return lines;
        }

        if (GetStat(stats, "max_missile_size") > 0)
        {
            lines.Add("Missile Size " + FormatMetric(GetStat(stats, "max_missile_size")) + "    Rate of Fire " + FormatMetric(GetStat(stats, "rate_of_fire")));
            return lines;
        }

        // A component with no marker stat is treated as a weapon when it has either a range or
        // damage.
        var range = ResolveRangeKm(stats);
        var damage = GetStat(stats, "damage");
        if (range > 0 || damage > 0)
        {
            lines.Add($"Damage {FormatMetric(damage)}    Range {FormatMetric(range)} km    Rate of Fire {FormatMetric(GetStat(stats, "rate_of_fire"))}");
            return lines;
        }

        var categoryLabel = design.CategoryId.ToString();
        if (!string.IsNullOrWhiteSpace(categoryLabel))
        {
            lines.Add(categoryLabel.Replace(':', ' '));
        }

        return lines;
    }

    /// <summary>
    /// Materials are listed in the fixed order of this table. Zero or missing amounts are skipped,
    /// and the rest are joined with four spaces. If no material is present, the result is an empty
    /// string, which the caller uses to drop the whole line.
    /// </summary>
    private static string FormatMaterialsInline(IReadOnlyDictionary<string, double> stats)
    {
        var fields = new (string Key, string Label)[]
        {
            ("mat_duranium", "Duranium"),
            ("mat_neutronium", "Neutronium"),
            ("mat_corbomite", "Corbomite"),
            ("mat_tritanium", "Tritanium"),
            ("mat_boronide", "Boronide"),
            ("mat_mercassium", "Mercassium"),
            ("mat_vendarite", "Vendarite"),
            ("mat_sorium", "Sorium"),
            ("mat_uridium", "Uridium"),
            ("mat_corundium", "Corundium"),
            ("mat_gallicite", "Gallicite")
        };

        var parts = new List<string>();
        foreach (var (key, label) in fields)
        {
            var value = GetStat(stats, key);
            if (value > 0)
            {
                parts.Add(label + " " + FormatMetric(value));
            }
        }

        return string.Join("    ", parts);
    }

    /// <summary>
    /// Returns a message when there are no components at all. It returns an empty string when
    /// components exist but none is a direct fire control, a CIWS or a beam weapon. A component
    /// counts as a beam weapon by its flag or by having both damage and a range.
    /// </summary>
    internal static string BuildRangeBandText(IReadOnlyList<ComponentAggregate> components, double bandValue, double targetSpeed)
    {
        if (components.Count == 0)
            return "No weapons or fire controls available.";

        var sections = new List<string>();
        foreach (var component in components)
        {
            var stats = component.Stats;
            var hasDirectFireControl = GetStat(stats, "is_direct_fire_control") > 0.5;
            var hasCiws = GetStat(stats, "is_ciws") > 0.5;
            var hasBeamWeapon = GetStat(stats, "is_beam_weapon") > 0.5 || (GetStat(stats, "damage") > 0 && ResolveRangeKm(stats) > 0);
            if (!hasDirectFireControl && !hasBeamWeapon && !hasCiws)
                continue;

            var name = component.Design.ComponentName.ToString();
            if (string.IsNullOrWhiteSpace(name))
                name = hasDirectFireControl ? "Fire Control" : "Beam Weapon";

            sections.Add(name + ": " + FormatBandAccuracies(stats, bandValue, targetSpeed));
        }

        if (sections.Count == 0)
            return string.Empty;

        var lines = new StringBuilder();
        lines.AppendLine($"Band {bandValue:0} km");
        lines.AppendLine($"Target {targetSpeed:0} km/s");
        foreach (var section in sections)
        {
            lines.AppendLine(section);
        }

        return lines.ToString().TrimEnd();
    }

    /// <summary>
    /// Produces ten entries, where band n is tested at bandValue × n km; with bandValue 10,000,
    /// band 3 is 30,000 km. A CIWS gets a flat 50% in every band, whatever the range or target
    /// speed. For the other cases, an accuracy of zero or less is treated as 100.
    /// </summary>
    private static string FormatBandAccuracies(IReadOnlyDictionary<string, double> stats, double bandValue, double targetSpeed)
    {
        var rangeKm = ResolveRangeKm(stats);
        var trackingSpeed = GetStat(stats, "tracking_speed");
        var baseAccuracy = GetStat(stats, "accuracy");
        var hasDirectFireControl = GetStat(stats, "is_direct_fire_control") > 0.5;
        var hasCiws = GetStat(stats, "is_ciws") > 0.5;
        var fixedRange = GetStat(stats, "fixed_range");
        var rangeMultiplier = GetStat(stats, "range_multiplier");

        if (hasCiws)
        {
            var entries = new List<string>();
            for (var band = 1; band <= 10; band++)
            {
                entries.Add($"{band}:50%");
            }

            return string.Join(" ", entries);
        }

        if (baseAccuracy <= 0)
            baseAccuracy = 100;

        var formatted = new List<string>();
        for (var band = 1; band <= 10; band++)
        {
            var requestedRange = bandValue * band;
            double accuracy;
            if (hasDirectFireControl)
            {
                // For a fire control with 100,000 km range, 30,000 km gives 70%. A 5,000 km/s
                // target against 2,500 km/s tracking halves that to 35%; a target at or below the
                // tracking speed leaves it unchanged.
                accuracy = rangeKm > 0 ? Math.Max(0, 1 - (requestedRange / rangeKm)) * 100 : 0;
                if (trackingSpeed > 0 && targetSpeed > trackingSpeed)
                {
                    accuracy *= trackingSpeed / targetSpeed;
                }
            }
            else if (fixedRange > 0)
            {
                // A fixed range is all-or-nothing: full base accuracy up to the range and 0 beyond
                // it.
                accuracy = requestedRange <= fixedRange ? baseAccuracy : 0;
            }
            else if (rangeMultiplier > 0)
            {
                // The divisor is never below 1, so close bands keep full accuracy. With base 100
                // and multiplier 10,000, 30,000 km gives 100/3, shown as 33%.
                var bands = Math.Max(requestedRange / rangeMultiplier, 1);
                accuracy = baseAccuracy / bands;
            }
            else
            {
                // Otherwise accuracy falls off linearly to 0 at the weapon's range and is 0 past
                // it or when no range is known.
                accuracy = rangeKm > 0 && requestedRange <= rangeKm ? baseAccuracy * Math.Max(0, 1 - (requestedRange / rangeKm)) : 0;
            }

            // Math.Round uses banker's rounding by default, so 12.5 shows as 12%. The clamp keeps
            // each entry within 0–100%.
            formatted.Add($"{band}:{Math.Clamp(Math.Round(accuracy), 0, 100):0}%");
        }

        return string.Join(" ", formatted);
    }
    /// <summary>
    /// Prefers max_range and falls back to range when max_range is missing or not positive.
    /// </summary>
    private static double ResolveRangeKm(IReadOnlyDictionary<string, double> stats)
    {
        var range = GetStat(stats, "max_range");
        if (range <= 0)
            range = GetStat(stats, "range");
        return range;
    }

    /// <summary>
    /// Collects one aggregate per component design of the class, each with its quantity, its parsed
    /// stats and its design status.
    /// </summary>
    internal static CalculationInput BuildCalculationInput(IFeatureContext context, EntityId classId, ShipClass shipClass)
    {
        var components = new List<ComponentAggregate>();

        foreach (var (designId, design, quantity) in ClassComponentRegistry.GetClassComponentDesigns(context.World, classId))
        {
            // Designs that have no status component, or whose entity is missing, count as
            // Available.
            var state = DesignState.Available;
            var designEntity = context.World.GetEntity(designId);
            if (designEntity is not null && designEntity.Has<ComponentDesignStatus>())
                state = designEntity.Get<ComponentDesignStatus>().State;

            components.Add(new ComponentAggregate()
            {
                Design = design,
                Status = state,
                Quantity = quantity,
                Stats = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString())
            });
        }

        // Cloak reduction is the largest cloak_reduction_pct among the components, not a sum. The
        // empty-list guard is needed because LINQ Max throws on an empty sequence.
        var cloakReduction = components.Count == 0
            ? 0d
            : components.Max(component => GetStat(component.Stats, "cloak_reduction_pct"));

        // A shipbuilding rate of zero or less falls back to 400; all other tuning inputs are fixed
        // constants here.
        var rates = Torlavan4X.Core.Features.Economy.RaceProductionRateResolver.GetRatesForFirstRaceOrDefault(context.World);
        var shipbuildingRate = rates.ShipbuildingRate;
        return new CalculationInput
        {
            ShipClass = shipClass,
            Components = components,
            ShipbuildingRateTech = 1.0,
            RaceShipBuilding = shipbuildingRate > 0 ? shipbuildingRate : 400,
            CargoShuttleStrength = 0,
            CargoShuttleLoadModifier = 1.0,
            ThermalReductionModifier = 1.0,
            CloakReduction = cloakReduction,
            ArmourPerHS = 1.0
        };
    }

    /// <summary>
    /// Reduces the components to flags and an engineering size for the calculator's military test.
    /// Engineering HS is size × quantity summed over components. The sensor, missile, beam and
    /// fire-control flags need a single component larger than 1 HS, so several 1 HS parts never set
    /// them, whatever their quantity.
    /// </summary>
    private static bool DetermineMilitaryClassification(ShipClass shipClass, IReadOnlyList<ComponentAggregate> components)
    {
        var engineeringHs = 0.0;
        var hasDesignatedMilitaryModule = false;
        var hasMilitarySensors = false;
        var hasMissileWeapons = false;
        var hasBeamWeapons = false;
        var hasDirectFireControl = false;

        foreach (var component in components)
        {
            var stats = component.Stats;
            var sizeHs = GetStat(stats, "size_hs");

            if (GetStat(stats, "is_engineering") > 0.5)
            {
                engineeringHs += sizeHs * component.Quantity;
            }

            if (GetStat(stats, "is_military") > 0.5)
            {
                hasDesignatedMilitaryModule = true;
            }

            var category = component.Design.CategoryId.ToString();
            // Sensors are recognised by case-insensitive substrings of the category id rather than
            // by stats.
            if ((category.Contains("Sensor", StringComparison.OrdinalIgnoreCase)
                    || category.Contains("Thermal", StringComparison.OrdinalIgnoreCase)
                    || category.Contains("EM", StringComparison.OrdinalIgnoreCase)
                    || category.Contains("Active", StringComparison.OrdinalIgnoreCase))
                && sizeHs > 1.0)
            {
                hasMilitarySensors = true;
            }

            if (GetStat(stats, "is_missile_launcher") > 0.5 || GetStat(stats, "max_missile_size") > 0)
            {
                if (sizeHs > 1.0)
                    hasMissileWeapons = true;
            }

            if (GetStat(stats, "is_beam_weapon") > 0.5 || (GetStat(stats, "damage") > 0 && GetStat(stats, "max_range") > 0))
            {
                if (sizeHs > 1.0)
                    hasBeamWeapons = true;
            }

            if (GetStat(stats, "is_direct_fire_control") > 0.5 && sizeHs > 1.0)
            {
                hasDirectFireControl = true;
            }
        }

        return ShipClassCalculator.DetermineMilitaryClassification(
            shipClass.PlannedDeployment,
            hasDesignatedMilitaryModule,
            hasMilitarySensors,
            hasMissileWeapons,
            hasBeamWeapons,
            hasDirectFireControl,
            engineeringHs);
    }

    /// <summary>
    /// Picks an integer function code for the class. Each capability gathers the HS of the
    /// components that have it (size × quantity), and keyword flags come from the category and
    /// name. Armed classes (PPV above 0) and unarmed classes follow separate ordered checks, and
    /// the first match wins; 0 is returned when nothing matches.
    /// </summary>
    private static int DetermineMainFunction(ShipClass shipClass, ShipClassStats stats, IReadOnlyList<ComponentAggregate> components)
    {
        var geoCapableHs = 0.0;
        var gravCapableHs = 0.0;
        var hangarCapableHs = 0.0;
        var foldingFighterHs = 0.0;
        var missileCapableHs = 0.0;
        var beamCapableHs = 0.0;
        var sensorCapableHs = 0.0;
        var hasStabilization = false;
        var hasHarvester = false;
        var hasTerraform = false;
        var hasMining = false;
        var hasSalvage = false;
        var hasDiplomacy = false;
        var hasEspionage = false;
        var hasPassenger = false;
        var hasRecreation = false;
        var hasMaintenance = false;
        var hasWorkers = false;
        var hasTractorBeam = false;

        foreach (var component in components)
        {
            var componentStats = component.Stats;
            var baseSize = GetStat(componentStats, "size_hs") * component.Quantity;
            // Category and name are joined with a space and lowercased, so each keyword test
            // matches either field.
            var lower = $"{component.Design.CategoryId} {component.Design.ComponentName}".ToLowerInvariant();

            if (GetStat(componentStats, "grav_survey_points") > 0)
                gravCapableHs += baseSize;
            if (GetStat(componentStats, "geo_survey_points") > 0)
                geoCapableHs += baseSize;
            if (GetStat(componentStats, "hangar_capacity") > 0 || GetStat(componentStats, "parasite_capacity") > 0)
                hangarCapableHs += baseSize;
            if (lower.Contains("fighterpod") || lower.Contains("fighter_pod"))
                foldingFighterHs += baseSize;
            if (GetStat(componentStats, "is_missile_launcher") > 0.5 || GetStat(componentStats, "max_missile_size") > 0)
                missileCapableHs += baseSize;
            if (GetStat(componentStats, "is_beam_weapon") > 0.5 || (GetStat(componentStats, "damage") > 0 && GetStat(componentStats, "max_range") > 0))
                beamCapableHs += baseSize;
            if (GetStat(componentStats, "thermal_sensor_strength") > 0 || GetStat(componentStats, "em_sensor_strength") > 0 || GetStat(componentStats, "gps") > 0 || lower.Contains("sensor"))
                sensorCapableHs += baseSize;

            hasStabilization |= lower.Contains("stabil") || lower.Contains("jump point");
            hasHarvester |= lower.Contains("harvester");
            hasTerraform |= lower.Contains("terraform");
            hasMining |= lower.Contains("mining");
            hasSalvage |= lower.Contains("salvage");
            hasDiplomacy |= lower.Contains("diplom");
            hasEspionage |= lower.Contains("elint") || lower.Contains("intelligence");
            hasPassenger |= lower.Contains("passenger");
            hasRecreation |= lower.Contains("recreat");
            hasMaintenance |= lower.Contains("maintenance");
            hasWorkers |= lower.Contains("worker") || GetStat(componentStats, "worker_capacity") > 0;
            hasTractorBeam |= lower.Contains("tractor") || GetStat(componentStats, "is_tractor_beam") > 0.5;
        }

        var ppv = stats.PPV;
        // In the armed branch, survey and hangar HS compete with PPV. With PPV 12 and 15 HS of
        // grav survey, the result is 6. With PPV 5, no dominant survey or hangar space and a final
        // size of 15 HS, the result is 3.
        if (ppv > 0)
        {
            if (gravCapableHs > ppv)
                return 6;
            if (geoCapableHs > ppv)
                return 7;
            if (hangarCapableHs > ppv)
                return 1;
            if (stats.FinalSizeHS > 20)
                return 2;
            if (stats.FinalSizeHS > 10)
                return 3;
            // The fighter-pod code needs pod HS strictly above both missile HS and beam HS; a tie
            // falls through to 4.
            if (foldingFighterHs > missileCapableHs && foldingFighterHs > beamCapableHs)
                return 25;
            return 4;
        }

        // For unarmed classes, the order of these checks decides ties. A class with both cargo
        // capacity and a mining keyword gets the mining code, because mining is tested first.
        if (stats.ParasiteCapacity > 20)
            return 1;
        if (stats.GravSurveyPoints > 0)
            return 6;
        if (stats.GeoSurveyPoints > 0)
            return 7;
        if (stats.TroopCapacity > 0)
            return 10;
        if (hasStabilization)
            return 11;
        if (hasHarvester)
            return 12;
        if (hasTerraform)
            return 13;
        if (hasMining)
            return 14;
        if (hasSalvage)
            return 15;
        if (hasDiplomacy)
            return 26;
        if (hasEspionage)
            return 24;
        if (stats.ColonistCapacity > 0)
            return 9;
        if (stats.CargoCapacity > 0)
            return 8;
        if (hasPassenger)
            return 16;
        if (hasRecreation)
            return 22;
        if (hasMaintenance)
            return 18;
        if (hasWorkers)
            return 20;
        if (shipClass.NoArmour)
            return 23;
        if (sensorCapableHs > 5)
            return 5;
        if (hasTractorBeam)
            return 27;
        return 0;
    }

    /// <summary>
    /// The station flag or a station-like hull wins first. Otherwise the size is taken from the
    /// stored ShipClassStats when present, and from ShipClass.TotalSize when not. Above 20 HS the
    /// Commercial flag picks the group; from above 10 up to 20 HS is "fac_hulls" whatever the flag;
    /// 10 HS or less is "fighter_hulls".
    /// </summary>
    internal static string GetHullGroupKey(IGameRegistry registry, IWorld world, EntityId classId, ShipClass shipClass)
    {
        if (shipClass.StationClass)
            return "space_stations";

        var hull = GetHullDescription(registry, shipClass);
        if (LooksLikeStation(hull))
            return "space_stations";

        var classEntity = world.GetEntity(classId);
        var totalSize = classEntity is not null && classEntity.Has<ShipClassStats>()
            ? classEntity.Get<ShipClassStats>().FinalSizeHS
            : shipClass.TotalSize;

        if (shipClass.Commercial && totalSize > 20)
            return "commercial_hulls";
        if (!shipClass.Commercial && totalSize > 20)
            return "military_hulls";
        if (totalSize > 10)
            return "fac_hulls";
        return "fighter_hulls";
    }

    /// <summary>
    /// Both tests are case-insensitive substring matches on the description and the abbreviation.
    /// </summary>
    private static bool LooksLikeStation(HullDescription hull)
    {
        return hull.Description.Contains("Station", StringComparison.OrdinalIgnoreCase)
               || hull.HullAbbr.Contains("ST", StringComparison.OrdinalIgnoreCase);
    }

    internal static HullDescription GetHullDescription(IGameRegistry registry, ShipClass shipClass)
    {
        // When the registry has no entry, a placeholder is built so callers always get a hull. Its
        // description is "Hull {id}" and its abbreviation is empty, so it never looks like a
        // station and still sorts predictably.
        var hull = HullDescriptionRegistry.GetByAuroraId(registry, (int)shipClass.HullDescriptionId);
        if (hull is null)
        {
            hull = new HullDescription
            {
                HullDescriptionId = (int)shipClass.HullDescriptionId,
                Description = $"Hull {shipClass.HullDescriptionId}",
                HullAbbr = string.Empty
            };
        }

        return hull;
    }

    /// <summary>
    /// A category unknown to the research registry, or one with a negative group id, maps to group
    /// 0.
    /// </summary>
    private static int ResolveClassSummaryGroupId(IGameRegistry registry, string categoryId)
    {
        if (string.Equals(categoryId, BasicSystemsCategoryId, StringComparison.OrdinalIgnoreCase))
            return 7;

        var researchCategory = ResearchRegistry.GetCategoryHandle(registry, categoryId);
        if (researchCategory < 0)
            return 0;

        var groupId = ResearchRegistry.GetClassSummaryGroupId(registry, researchCategory);
        return groupId >= 0 ? groupId : 0;
    }

    /// <summary>
    /// Markers are appended prototype first, giving for example "Laser (P) [Obsolete]".
    /// </summary>
    internal static string GetComponentDisplayName(string name, DesignState state, bool prototype)
    {
        var label = string.IsNullOrWhiteSpace(name) ? "Unnamed Component" : name;
        if (prototype)
            label += " (P)";
        if (state == DesignState.Obsolete)
            label += " [Obsolete]";
        return label;
    }

    /// <summary>
    /// Parts are joined with " · ", and the method returns null rather than an empty string when
    /// there is nothing to show. Size scales with quantity: 3 parts of 2.5 HS give "3x · 7.5 HS"
    /// followed by the primary stat.
    /// </summary>
    internal static string BuildComponentMeta(IReadOnlyDictionary<string, double> stats, int quantity, bool includeQuantity, bool includePrimaryStat = true)
    {
        var parts = new List<string>();
        if (includeQuantity)
            parts.Add($"{quantity}x");

        var sizeHs = GetStat(stats, "size_hs");
        if (sizeHs > 0)
            parts.Add(FormatSize(sizeHs * quantity) + " HS");

        if (includePrimaryStat)
        {
            var statText = DescribePrimaryStat(stats, quantity);
            if (!string.IsNullOrWhiteSpace(statText))
                parts.Add(statText);
        }

        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }

    /// <summary>
    /// Returns the first positive stat in this priority list, scaled by quantity. If none is
    /// positive, it falls back to the engineering and bridge flags, and otherwise returns null.
    /// </summary>
    private static string DescribePrimaryStat(IReadOnlyDictionary<string, double> stats, int quantity)
    {
        var result = TryFormatScaledStat(stats, quantity, "engine_power", "Power")
                     ?? TryFormatScaledStat(stats, quantity, "fuel_capacity", "Fuel")
                     ?? TryFormatScaledStat(stats, quantity, "habitation_capacity", "Berths")
                     ?? TryFormatScaledStat(stats, quantity, "cargo_capacity", "Cargo")
                     ?? TryFormatScaledStat(stats, quantity, "ordnance_capacity", "Ordnance")
                     ?? TryFormatScaledStat(stats, quantity, "troop_capacity", "Troops")
                     ?? TryFormatScaledStat(stats, quantity, "mining_rate", "Mining")
                     ?? TryFormatScaledStat(stats, quantity, "construction_rate", "Construction")
                     ?? TryFormatScaledStat(stats, quantity, "sensor_range_km", "Range", " km")
                     ?? TryFormatScaledStat(stats, quantity, "max_range_km", "Range", " km")
                     ?? TryFormatScaledStat(stats, quantity, "damage", "Damage")
                     ?? TryFormatScaledStat(stats, quantity, "beam_damage", "Damage")
                     ?? TryFormatScaledStat(stats, quantity, "shield_strength", "Shield");

        if (result is not null)
            return result;

        if (GetStat(stats, "is_engineering") > 0.5)
            return "Engineering";
        if (GetStat(stats, "is_bridge") > 0.5)
            return "C&C";

        return null;
    }

    /// <summary>
    /// Returns null for a zero or missing stat, so the ?? chain above moves on to the next key.
    /// </summary>
    private static string TryFormatScaledStat(IReadOnlyDictionary<string, double> stats, int quantity, string key, string label, string suffix = "")
    {
        var value = GetStat(stats, key);
        if (value <= 0)
            return null;

        return label + " " + FormatMetric(value * quantity) + suffix;
    }

    /// <summary>
    /// A missing key reads as 0, which callers rely on so that absent stats fail their positive
    /// checks.
    /// </summary>
    private static double GetStat(IReadOnlyDictionary<string, double> stats, string key)
    {
        return stats.TryGetValue(key, out var value) ? value : 0;
    }

    /// <summary>
    /// Sizes of 10 or more keep one decimal and smaller ones keep two, with trailing zeros dropped:
    /// 12.34 becomes "12.3" and 2.50 becomes "2.5".
    /// </summary>
    private static string FormatSize(double size)
    {
        return size.ToString(size >= 10 ? "0.#" : "0.##");
    }

    /// <summary>
    /// Values of 1000 or more are rounded to whole numbers (1234.6 becomes "1235"), values from 10
    /// up keep one decimal, and smaller or negative values keep two.
    /// </summary>
    private static string FormatMetric(double value)
    {
        return value.ToString(value >= 1000 ? "0" : value >= 10 ? "0.#" : "0.##");
    }

    /// <summary>
    /// Like the setters below, this does nothing when no widget has the id or the widget found is
    /// of another type.
    /// </summary>
    internal static void SetCheckbox(WidgetDefinition layout, string id, bool isChecked, bool isEnabled)
    {
        if (WidgetUtils.FindById(layout, id) is CheckboxDefinition checkbox)
        {
            checkbox.IsChecked = isChecked;
            checkbox.IsEnabled = isEnabled;
        }
    }

    internal static void SetRadio(WidgetDefinition layout, string id, bool isChecked, bool isEnabled)
    {
        if (WidgetUtils.FindById(layout, id) is RadioDefinition radio)
        {
            radio.IsChecked = isChecked;
            radio.IsEnabled = isEnabled;
        }
    }

    /// <summary>
    /// Matches any widget type, so it can enable or disable every kind of control.
    /// </summary>
    internal static void SetEnabled(WidgetDefinition layout, string id, bool isEnabled)
    {
        if (WidgetUtils.FindById(layout, id) is WidgetDefinition widget)
        {
            widget.IsEnabled = isEnabled;
        }
    }

    internal static void SetButtonText(WidgetDefinition layout, string id, string text)
    {
        if (WidgetUtils.FindById(layout, id) is ButtonDefinition button)
        {
            button.Text = text;
        }
    }
    private static void SetButtonStyle(WidgetDefinition layout, string id, string style)
    {
        if (WidgetUtils.FindById(layout, id) is WidgetDefinition widget)
        {
            widget.Style = style;
        }
    }

    /// <summary>
    /// Builds an anonymous payload whose property names are Id and Generation, taken from the
    /// entity id.
    /// </summary>
    internal static object CreateEntityPayload(EntityId entityId)
    {
        return new { entityId.Id, entityId.Generation };
    }
}

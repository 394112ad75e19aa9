/*
 * Turns component, turret and ship-class data from the entity world into the class designer's
 * inspector text, tooltip cards, hit-chance matrix, accordion captions and hull group keys, and it
 * also adjusts widgets found by id in a layout. Most text paths parse a design's stats JSON into a
 * key-to-number dictionary and read it through GetStat, which returns zero for a missing key, so
 * an absent stat and a zero stat behave the same. Numbers go through FormatMetric or FormatSize,
 * which show fewer decimals as values grow. Deployment time is kept in months, and the conversion
 * helpers translate it to and from the editor's unit using a 30-day month and a 24-hour day.
 */
using System.Text;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.TurretDesigner.Components;

namespace Torlavan4X.Core.Features.ClassDesign.UI;

/// <summary>
/// Holds the text formatting and hull-selection helpers used by the class designer UI.
/// </summary>
internal static partial class ClassDesignUiSupport
{
    /// <summary>
    /// A month counts as exactly 30 days, so day and hour conversions are fixed ratios rather than
    /// calendar-accurate; HoursPerMonth comes to 720.
    /// </summary>
    private const double DaysPerMonth = 30.0;
    private const double HoursPerDay = 24.0;
    private const double HoursPerMonth = HoursPerDay * DaysPerMonth;

    /// <summary>
    /// Builds a payload carrying the entity id and generation.
    /// </summary>
    internal static object CreateEntityPayload(EntityId entityId)
    {
        // The anonymous object exposes properties named Id and Generation, copied from the id, so
        // a serializer sees both parts under those names.
        return new
        {
            entityId.Id,
            entityId.Generation
        };
    }

    /// <summary>
    /// Refreshes a loaded component inspector. Turrets use their richer record, while
    /// installed components keep the Aurora component-stat wording.
    /// </summary>
    internal static string BuildComponentInfoText(IWorld world, EntityId selectedComponentId)
    {
        // An invalid id, a missing entity and an entity with neither turret nor component design
        // all return the same prompt, so callers can display the result as is.
        if (selectedComponentId == EntityId.Invalid)
            return "Select a component to inspect.";

        var entity = world.GetEntity(selectedComponentId);
        if (entity == null)
            return "Select a component to inspect.";

        // The turret check comes before the component check, so an entity carrying both components
        // is described as a turret.
        if (entity.Has<TurretDesign>())
        {
            return BuildTurretInfoText(entity.Get<TurretDesign>());
        }

        if (!entity.Has<ComponentDesign>())
            return "Select a component to inspect.";

        var design = entity.Get<ComponentDesign>();
        // Stats are parsed from the JSON text on every call; every GetStat read below uses this
        // dictionary.
        var stats = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString());
        var sb = new StringBuilder();
        var displayName = string.IsNullOrWhiteSpace(design.ComponentName.ToString())
            ? "Unnamed Component"
            : design.ComponentName.ToString();

        sb.AppendLine(displayName);
        foreach (var line in BuildTypeSpecificInfoLines(design, stats))
        {
            sb.AppendLine(line);
        }

        var cost = GetStat(stats, "cost");
        // size_hs is in hull spaces and each one is 50 tons, so 2.5 HS is shown as 125 tons.
        var size = GetStat(stats, "size_hs") * 50.0;
        var crew = GetStat(stats, "crew");
        var hullPoints = GetStat(stats, "htk");
        sb.AppendLine($"Cost {FormatMetric(cost)}   Size {FormatMetric(size)} tons   Crew {FormatMetric(crew)}   HTK {FormatMetric(hullPoints)}");

        var accuracy = GetStat(stats, "accuracy");
        // A missing accuracy stat reads as zero, which hides this line.
        if (accuracy > 0.0)
            sb.AppendLine($"Base Chance to hit {FormatMetric(accuracy)}%");

        var materialText = FormatMaterialsInline(stats);
        if (!string.IsNullOrWhiteSpace(materialText))
            sb.AppendLine($"Materials Required: {materialText}");

        // TrimEnd removes the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Card view of the selected component: the same card as the component's tooltip, without the
    /// footer hint. A missing selection gives the inspect prompt.
    /// </summary>
    internal static List<WidgetDefinition> BuildComponentInfoCard(IWorld world, IGameRegistry registry, EntityId selectedComponentId)
    {
        // An invalid id skips the world lookup, and the null entity then falls through to the
        // prompt card.
        var entity = selectedComponentId == EntityId.Invalid ? null : world.GetEntity(selectedComponentId);
        if (entity != null && entity.Has<TurretDesign>())
        {
            // Without a status component the default struct is used, so State and IsPrototype take
            // their default values.
            var turretStatus = entity.Has<TurretDesignStatus>() ? entity.Get<TurretDesignStatus>() : default;
            // The trailing false and empty string are passed in the same positions as in the
            // component call below.
            return ComponentTooltipBuilder.BuildTurretTooltip(entity.Get<TurretDesign>(), turretStatus.State, turretStatus.IsPrototype, false, string.Empty);
        }

        if (entity == null || !entity.Has<ComponentDesign>())
        {
            return new List<WidgetDefinition>
            {
                new LabelDefinition { Text = "Select a component to inspect.", Classes = new List<string> { "designer-specs" } }
            };
        }

        var design = entity.Get<ComponentDesign>();
        // Same fallback as for turrets: a missing status gives default State and a default
        // creation timestamp.
        var status = entity.Has<ComponentDesignStatus>() ? entity.Get<ComponentDesignStatus>() : default;
        var stats = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString());
        return ComponentTooltipBuilder.BuildTooltip(design, status.State, stats, status.CreationTimestampTicks, registry, false, string.Empty);
    }

    /// <summary>
    /// Text view of a selected turret design: name, mounted weapons and tracking, then the same
    /// cost, size, crew and HTK line as a component.
    /// </summary>
    private static unsafe string BuildTurretInfoText(TurretDesign turret)
    {
        var sb = new StringBuilder();
        // The name falls back from the design name to the auto designation, and then to "Unnamed
        // Turret" when both are blank.
        var displayName = turret.DesignName.ToString();
        if (string.IsNullOrWhiteSpace(displayName))
            displayName = turret.AutoDesignation.ToString();
        sb.AppendLine(string.IsNullOrWhiteSpace(displayName) ? "Unnamed Turret" : displayName);
        sb.AppendLine($"Weapons {turret.WeaponCount}    Tracking Speed {FormatMetric(turret.TrackingSpeed)} km/s    Armour {FormatMetric(turret.ArmourStrength)}");
        // The damage and range line appears only for turrets with positive damage.
        if (turret.Damage > 0.0)
            sb.AppendLine($"Damage {FormatMetric(turret.Damage)}    Range {FormatMetric(turret.MaxRange)} km    Rate of Fire {FormatMetric(turret.FiringInterval)}");
        // Turret size is also in hull spaces and is multiplied by 50 for tons, the same as on the
        // component path.
        sb.AppendLine($"Cost {FormatMetric(turret.Cost)}   Size {FormatMetric(turret.Size * 50.0)} tons   Crew {FormatMetric(turret.Crew)}   HTK {FormatMetric(turret.Htk)}");

        // Each key's index must match its slot in MaterialCosts, because entry i is read into
        // keys[i]; reordering this array would mislabel the costs. Eleven slots are read.
        var keys = new[] { "mat_duranium", "mat_neutronium", "mat_corbomite", "mat_tritanium", "mat_boronide", "mat_mercassium", "mat_vendarite", "mat_sorium", "mat_uridium", "mat_corundium", "mat_gallicite" };
        var materials = new Dictionary<string, double>();
        for (int i = 0; i < keys.Length; i++)
            materials[keys[i]] = turret.MaterialCosts[i];
        // The dictionary built here is shaped like a stats dictionary, so the shared material
        // formatter can read it with the same keys.
        var materialText = FormatMaterialsInline(materials);
        if (!string.IsNullOrWhiteSpace(materialText))
            sb.AppendLine($"Materials Required: {materialText}");

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Builds the bottom-panel chance-to-hit matrix from the current component set.
    /// </summary>
    internal static string BuildRangeBandText(IReadOnlyList<ComponentAggregate> components, double bandValue, double targetSpeed)
    {
        // An empty list gives this message. A non-empty list with no qualifying components returns
        // an empty string further down, so the two cases stay distinct.
        if (components.Count == 0)
            return "No weapons or fire controls available.";

        var entries = new List<string>();
        foreach (var component in components)
        {
            var stats = component.Stats;
            // Flags are stored as numbers, and any value above 0.5 counts as set.
            var includeDirectFireControl = GetStat(stats, "is_direct_fire_control") > 0.5;
            var includeCiws = GetStat(stats, "is_ciws") > 0.5;
            // A component counts as a beam weapon when it is flagged, or when it has positive
            // damage and a positive range. For example, damage 3 with max_range 0 and range 60000
            // qualifies through the range fallback.
            var includeBeam = GetStat(stats, "is_beam_weapon") > 0.5 || (GetStat(stats, "damage") > 0.0 && ResolveRangeKm(stats) > 0.0);
            if (!includeDirectFireControl && !includeBeam && !includeCiws)
                continue;

            var name = component.Design.ComponentName.ToString();
            if (string.IsNullOrWhiteSpace(name))
                name = includeDirectFireControl ? "Fire Control" : "Beam Weapon";

            entries.Add($"{name}: {FormatBandAccuracies(stats, bandValue, targetSpeed)}");
        }

        if (entries.Count == 0)
            return string.Empty;

        var sb = new StringBuilder();
        // The "0" format prints band and speed as whole numbers.
        sb.AppendLine($"Band {bandValue:0} km");
        sb.AppendLine($"Target {targetSpeed:0} km/s");
        foreach (var entry in entries)
        {
            sb.AppendLine(entry);
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Builds the calculation input for the class so the UI can preview derived numbers.
    /// </summary>
    internal static CalculationInput BuildCalculationInput(IFeatureContext context, EntityId classId, ShipClass shipClass)
    {
        var components = new List<ComponentAggregate>();
        // Each registry entry gives the component's entity id, its design and how many the class
        // mounts.
        foreach (var (entityId, design, quantity) in Features.ClassDesign.Data.ClassComponentRegistry.GetClassComponentDesigns(context.World, classId))
        {
            // Available is used when the entity is missing or has no status component.
            var status = DesignState.Available;
            var entity = context.World.GetEntity(entityId);
            if (entity != null && entity.Has<ComponentDesignStatus>())
            {
                status = entity.Get<ComponentDesignStatus>().State;
            }

            components.Add(new ComponentAggregate
            {
                Design = design,
                Status = status,
                Quantity = quantity,
                Stats = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString())
            });
        }

        // Max throws on an empty sequence, which is why the count is checked first. The largest
        // cloak reduction among the components is used, not the sum.
        var cloakReduction = components.Count == 0
            ? 0.0
            : components.Max(component => GetStat(component.Stats, "cloak_reduction_pct"));

        // The rate comes from the first race. A zero or negative value is replaced with 400 in the
        // input built below.
        var shipbuildingRate = RaceProductionRateResolver.GetRatesForFirstRaceOrDefault(context.World).ShipbuildingRate;

        // An armour tech id stored on the class takes priority; otherwise the tech is resolved
        // from the owning race.
        var armourTechId = shipClass.ArmourTechId.ToString();
        var armourTechInfo = !string.IsNullOrWhiteSpace(armourTechId)
            ? ClassDesignArmourTechResolver.ResolveById(context.Registry, armourTechId)
            : ClassDesignArmourTechResolver.Resolve(context, shipClass.OwnerRaceId);

        // armourPerHs stays at 1.0 when no tech resolves or the tech reports a non-positive value,
        // so the calculator always receives a positive figure.
        var armourPerHs = 1.0;
        if (armourTechInfo.HasValue)
        {
            var armourTech = armourTechInfo.Value;
            if (armourTech.ArmourPerHS > 0.0)
                armourPerHs = armourTech.ArmourPerHS;
        }

        // Shipbuilding tech and the shuttle and thermal modifiers are fixed values here rather
        // than read from the world.
        return new CalculationInput
        {
            ShipClass = shipClass,
            Components = components,
            ShipbuildingRateTech = 1.0,
            RaceShipBuilding = shipbuildingRate > 0.0 ? shipbuildingRate : 400.0,
            CargoShuttleStrength = 0.0,
            CargoShuttleLoadModifier = 1.0,
            ThermalReductionModifier = 1.0,
            CloakReduction = cloakReduction,
            ArmourPerHS = armourPerHs
        };
    }

    /// <summary>
    /// Classifies the class into the accordion bucket used by the hull list.
    /// </summary>
    internal static string GetHullGroupKey(IGameRegistry registry, IWorld world, EntityId classId, ShipClass shipClass)
    {
        // The station flag, or a hull description that looks like a station, decides before size
        // is considered.
        if (shipClass.StationClass)
            return "space_stations";

        if (LooksLikeStation(GetHullDescription(registry, shipClass)))
            return "space_stations";

        var classEntity = world.GetEntity(classId);
        // The calculated FinalSizeHS is used when the class entity has computed stats; otherwise
        // the class's own TotalSize is used.
        var totalSize = classEntity != null && classEntity.Has<ShipClassStats>()
            ? classEntity.Get<ShipClassStats>().FinalSizeHS
            : shipClass.TotalSize;

        // Only sizes above 20 HS are split by the commercial flag. For example, a military class
        // of 25 HS gives military_hulls, a commercial class of 15 HS gives fac_hulls, and exactly
        // 10 HS gives fighter_hulls.
        if (shipClass.Commercial && totalSize > 20.0)
            return "commercial_hulls";
        if (!shipClass.Commercial && totalSize > 20.0)
            return "military_hulls";
        if (totalSize > 10.0)
            return "fac_hulls";
        return "fighter_hulls";
    }

    /// <summary>
    /// Resolves the hull row Aurora associates with the selected class.
    /// </summary>
    internal static HullDescription GetHullDescription(IGameRegistry registry, ShipClass shipClass)
    {
        // A missing registry row produces a placeholder with a "Hull N" description and an empty
        // abbreviation, so LooksLikeStation can read both strings directly.
        return HullDescriptionRegistry.GetByAuroraId(registry, (int)shipClass.HullDescriptionId) ?? new HullDescription
        {
            HullDescriptionId = (int)shipClass.HullDescriptionId,
            Description = $"Hull {shipClass.HullDescriptionId}",
            HullAbbr = string.Empty
        };
    }

    /// <summary>
    /// Sets the checked and enabled state of a checkbox.
    /// </summary>
    internal static void SetCheckbox(WidgetDefinition layout, string id, bool isChecked, bool isEnabled)
    {
        // An id that is not found, or a widget of another type, leaves the layout unchanged
        // without error. The other setters below follow the same pattern.
        if (WidgetUtils.FindById(layout, id) is CheckboxDefinition checkbox)
        {
            checkbox.IsChecked = isChecked;
            checkbox.IsEnabled = isEnabled;
        }
    }

    /// <summary>
    /// Sets the checked and enabled state of a radio button.
    /// </summary>
    internal static void SetRadio(WidgetDefinition layout, string id, bool isChecked, bool isEnabled)
    {
        if (WidgetUtils.FindById(layout, id) is RadioDefinition radio)
        {
            radio.IsChecked = isChecked;
            radio.IsEnabled = isEnabled;
        }
    }

    /// <summary>
    /// Sets the enabled state of a widget when it exists in the layout.
    /// </summary>
    internal static void SetEnabled(WidgetDefinition layout, string id, bool isEnabled)
    {
        var widget = WidgetUtils.FindById(layout, id);
        if (widget != null)
            widget.IsEnabled = isEnabled;
    }

    /// <summary>
    /// Sets the caption of a button when it exists in the layout.
    /// </summary>
    internal static void SetButtonText(WidgetDefinition layout, string id, string text)
    {
        if (WidgetUtils.FindById(layout, id) is ButtonDefinition button)
            button.Text = text;
    }

    /// <summary>
    /// Converts the selected support unit into months so the backend can keep its normalized state.
    /// </summary>
    internal static double ConvertToMonths(string unit, double value)
    {
        // Unknown units are treated as months. For example, 2 years gives 24, 45 days gives 1.5,
        // and 360 hours gives 0.5.
        return unit switch
        {
            "years" => value * 12.0,
            "months" => value,
            "days" => value / DaysPerMonth,
            "hours" => value / HoursPerMonth,
            _ => value
        };
    }

    /// <summary>
    /// Converts stored month counts back into the editor's current display unit.
    /// </summary>
    internal static double ConvertFromMonths(string unit, double months)
    {
        // This is the inverse of ConvertToMonths, so a round trip through the same unit returns
        // the original value up to floating-point rounding.
        return unit switch
        {
            "years" => months / 12.0,
            "months" => months,
            "days" => months * DaysPerMonth,
            "hours" => months * HoursPerMonth,
            _ => months
        };
    }

    /// <summary>
    /// Picks the largest calendar unit that keeps deployment text readable without losing fractional days or hours.
    /// </summary>
    internal static (string Unit, double Value) BestUnitForDeployment(double months)
    {
        // Zero or negative input is reported as zero months.
        if (months <= 0.0)
            return ("months", 0.0);

        var years = months / 12.0;
        // Years are chosen only for near-whole counts of at least one, within 0.001 of a year. For
        // example, 24 months gives 2 years, while 18 months gives 1.5 years, which is not whole,
        // so it falls through to 18 months.
        if (years >= 1.0 && Math.Abs(years - Math.Round(years)) < 0.001)
            return ("years", years);

        if (months >= 1.0)
            return ("months", months);

        // Below one month, days are used: 0.5 months gives 15 days. 0.01 months gives 0.3 days,
        // which is under one, so it becomes 7.2 hours.
        var days = months * DaysPerMonth;
        if (days >= 1.0)
            return ("days", days);

        var hours = months * HoursPerMonth;
        return ("hours", hours);
    }

    /// <summary>
    /// Formats the stored month count for the inspector's read-only deployment summary.
    /// </summary>
    internal static string FormatDeploymentDisplay(double months)
    {
        if (months <= 0.0)
            return "0 months";

        var (unit, value) = BestUnitForDeployment(months);
        // Decimals shrink as the value grows: 15 shows as "15", 1.5 as "1.5" and 0.25 as "0.25".
        var formattedValue = value.ToString(value >= 10.0 ? "0" : value >= 1.0 ? "0.#" : "0.##");
        // A value of exactly 1.0 drops the last character of the unit, giving "1 year" or "1
        // month".
        var formattedUnit = value == 1.0 ? unit[..^1] : unit;
        return $"{formattedValue} {formattedUnit}";
    }

    /// <summary>
    /// Returns true when the hull row is effectively a station-type hull.
    /// </summary>
    private static bool LooksLikeStation(HullDescription hull)
    {
        // Both checks are case-insensitive substring matches, so any abbreviation containing "st"
        // in any case counts as a station.
        return hull.Description.Contains("Station", StringComparison.OrdinalIgnoreCase)
            || hull.HullAbbr.Contains("ST", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Describes the component in the same broad terms the UI uses, without
    /// trying to reproduce every Aurora sheet label.
    /// </summary>
    private static IEnumerable<string> BuildTypeSpecificInfoLines(Features.ComponentDesigner.Components.ComponentDesign design, IReadOnlyDictionary<string, double> stats)
    {
        // The first stat that matches decides the single line returned, so the order matters. An
        // engine that also reports damage shows only the engine line.
        if (GetStat(stats, "engine_power") > 0.0)
            return new[]
            {
                $"Engine Power {FormatMetric(GetStat(stats, "engine_power"))}    Fuel per EPH {FormatMetric(GetStat(stats, "fuel_per_eph"))}    Thermal Signature {FormatMetric(GetStat(stats, "thermal_signature"))}"
            };

        if (GetStat(stats, "is_direct_fire_control") > 0.5)
            return new[]
            {
                $"Max Range {FormatMetric(ResolveRangeKm(stats))} km    Tracking Speed {FormatMetric(GetStat(stats, "tracking_speed"))} km/s"
            };

        if (GetStat(stats, "gps") > 0.0 || GetStat(stats, "resolution") > 0.0)
            return new[]
            {
                $"Resolution {FormatMetric(GetStat(stats, "resolution"))}    GPS {FormatMetric(GetStat(stats, "gps"))}    Range {FormatMetric(ResolveRangeKm(stats))} km"
            };

        if (GetStat(stats, "thermal_sensor_strength") > 0.0)
            return new[]
            {
                $"Sensitivity {FormatMetric(GetStat(stats, "thermal_sensor_strength"))}    Detect 1000: {FormatMetric(GetStat(stats, "range_1000") / 1_000_000.0)}m km"
            };

        if (GetStat(stats, "em_sensor_strength") > 0.0)
            return new[]
            {
                $"Sensitivity {FormatMetric(GetStat(stats, "em_sensor_strength"))}    Detect 1000: {FormatMetric(GetStat(stats, "range_1000") / 1_000_000.0)}m km"
            };

        if (GetStat(stats, "grav_survey_points") > 0.0)
            return new[]
            {
                $"{FormatMetric(GetStat(stats, "grav_survey_points"))} Survey Points Per Hour"
            };

        if (GetStat(stats, "geo_survey_points") > 0.0)
            return new[]
            {
                $"{FormatMetric(GetStat(stats, "geo_survey_points"))} Survey Points Per Hour"
            };

        if (GetStat(stats, "shield_strength") > 0.0)
            return new[]
            {
                $"Shield Strength {FormatMetric(GetStat(stats, "shield_strength"))}    Recharge Time {FormatMetric(GetStat(stats, "recharge_time"))}"
            };

        if (GetStat(stats, "max_jump_radius") > 0.0)
            return new[]
            {
                $"Max Ship Size {FormatMetric(GetStat(stats, "jump_size_tons"))} tons    Jump Radius {FormatMetric(GetStat(stats, "max_jump_radius"))}k km"
            };

        if (GetStat(stats, "max_missile_size") > 0.0)
            return new[]
            {
                $"Missile Size {FormatMetric(GetStat(stats, "max_missile_size"))}    Rate of Fire {FormatMetric(GetStat(stats, "rate_of_fire"))}"
            };

        var damage = GetStat(stats, "damage");
        var range = ResolveRangeKm(stats);
        // This generic weapon line is used when either damage or range is positive, after all the
        // specialised checks have failed.
        if (range > 0.0 || damage > 0.0)
            return new[]
            {
                $"Damage {FormatMetric(damage)}    Range {FormatMetric(range)} km    Rate of Fire {FormatMetric(GetStat(stats, "rate_of_fire"))}"
            };

        var categoryId = design.CategoryId.ToString();
        // Colons in the category id become spaces, so "sensor:active" shows as "sensor active". A
        // blank id yields no line.
        return string.IsNullOrWhiteSpace(categoryId) ? Array.Empty<string>() : new[] { categoryId.Replace(':', ' ') };
    }

    /// <summary>
    /// Suppresses zero-only material rows so the info box stays concise.
    /// </summary>
    private static string FormatMaterialsInline(IReadOnlyDictionary<string, double> stats)
    {
        // The order of this table sets the display order. Only positive amounts are listed, joined
        // by four spaces, so the result is empty when there are none and callers skip the line.
        var materials = new[]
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
        foreach (var (key, name) in materials)
        {
            var value = GetStat(stats, key);
            if (value > 0.0)
                parts.Add($"{name} {FormatMetric(value)}");
        }

        return string.Join("    ", parts);
    }

    /// <summary>
    /// Reproduces the Aurora-ish "1-10 band" hit matrix from the current stat dictionary.
    /// </summary>
    private static string FormatBandAccuracies(IReadOnlyDictionary<string, double> stats, double bandValue, double targetSpeed)
    {
        var maxRange = ResolveRangeKm(stats);
        var trackingSpeed = GetStat(stats, "tracking_speed");
        var baseAccuracy = GetStat(stats, "accuracy");
        var isDirectFireControl = GetStat(stats, "is_direct_fire_control") > 0.5;
        var isCiws = GetStat(stats, "is_ciws") > 0.5;
        var fixedRange = GetStat(stats, "fixed_range");
        var rangeMultiplier = GetStat(stats, "range_multiplier");

        // A CIWS shows a flat 50% in every band, regardless of range or target speed.
        if (isCiws)
        {
            var ciwsValues = new List<string>();
            for (var band = 1; band <= 10; band++)
            {
                ciwsValues.Add($"{band}:50%");
            }

            return string.Join(" ", ciwsValues);
        }

        // A missing or non-positive accuracy is treated as 100%.
        if (baseAccuracy <= 0.0)
            baseAccuracy = 100.0;

        var values = new List<string>();
        for (var band = 1; band <= 10; band++)
        {
            // Band n sits at n times bandValue km; with bandValue 10000, band 3 is at 30000 km.
            var rangeKm = bandValue * band;
            double hitChance;

            if (isDirectFireControl)
            {
                // Fire controls fall off linearly to zero at max range and ignore base accuracy.
                // With max 100000 and range 30000 the chance is 70%; tracking speed 5000 against a
                // target at 10000 halves it to 35%.
                hitChance = maxRange > 0.0 ? Math.Max(0.0, 1.0 - (rangeKm / maxRange)) * 100.0 : 0.0;
                if (trackingSpeed > 0.0 && targetSpeed > trackingSpeed)
                {
                    hitChance *= trackingSpeed / targetSpeed;
                }
            }
            else if (fixedRange > 0.0)
            {
                // A fixed-range weapon keeps its full base accuracy up to fixedRange and drops to
                // zero beyond it.
                hitChance = rangeKm <= fixedRange ? baseAccuracy : 0.0;
            }
            else if (rangeMultiplier > 0.0)
            {
                // Accuracy is divided by range over the multiplier, floored at 1, so distances
                // below the multiplier keep full accuracy. For example, accuracy 100 with
                // multiplier 10000 at 30000 km gives 33%.
                var multipliedRange = Math.Max(rangeKm / rangeMultiplier, 1.0);
                hitChance = baseAccuracy / multipliedRange;
            }
            else
            {
                // The default case scales base accuracy by the linear falloff. Accuracy 80 with
                // max 50000 at 20000 km gives 48%; a missing range gives 0 in every band.
                hitChance = maxRange > 0.0 && rangeKm <= maxRange
                    ? baseAccuracy * Math.Max(0.0, 1.0 - (rangeKm / maxRange))
                    : 0.0;
            }

            // The chance is rounded, clamped to 0 to 100, and printed as a whole percent.
            values.Add($"{band}:{Math.Clamp(Math.Round(hitChance), 0.0, 100.0):0}%");
        }

        return string.Join(" ", values);
    }

    /// <summary>
    /// Reads "max_range" and falls back to "range" when it is not set.
    /// </summary>
    private static double ResolveRangeKm(IReadOnlyDictionary<string, double> stats)
    {
        // A non-positive max_range falls back to range; when both are absent, the result is zero.
        var range = GetStat(stats, "max_range");
        if (range <= 0.0)
            range = GetStat(stats, "range");
        return range;
    }

    /// <summary>
    /// Produces the compact meta line used by the accordion rows.
    /// </summary>
    internal static string? BuildComponentMeta(IReadOnlyDictionary<string, double> stats, int quantity, bool includeQuantity, bool includePrimaryStat = true)
    {
        // With quantity 3, size 0.5 and engine power 50, the caption is "3x · 1.5 HS · Power 150".
        // Null is returned when there is nothing to show.
        var parts = new List<string>();
        if (includeQuantity)
            parts.Add($"{quantity}x");

        var size = GetStat(stats, "size_hs");
        // Size is multiplied by quantity so the row shows the total space taken.
        if (size > 0.0)
            parts.Add($"{FormatSize(size * quantity)} HS");

        if (includePrimaryStat)
        {
            var primary = DescribePrimaryStat(stats, quantity);
            if (!string.IsNullOrWhiteSpace(primary))
                parts.Add(primary);
        }

        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>
    /// Composes the component button caption while preserving design state signals.
    /// </summary>
    internal static string GetComponentDisplayName(string name, DesignState state, bool prototype)
    {
        // Markers are appended in a fixed order, so a prototype that is obsolete reads "Laser (P)
        // [Obsolete]".
        var displayName = string.IsNullOrWhiteSpace(name) ? "Unnamed Component" : name;
        if (prototype)
            displayName += " (P)";
        if (state == DesignState.Obsolete)
            displayName += " [Obsolete]";
        return displayName;
    }

    /// <summary>
    /// Uses the component's meaningful Aurora sheet label instead of showing every numeric stat.
    /// </summary>
    private static string? DescribePrimaryStat(IReadOnlyDictionary<string, double> stats, int quantity)
    {
        // The first positive stat in this order wins and is scaled by quantity. The engineering
        // and bridge flags are checked last, and null is returned when nothing matches.
        return TryFormatScaledStat(stats, quantity, "engine_power", "Power")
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
            ?? TryFormatScaledStat(stats, quantity, "shield_strength", "Shield")
            ?? (GetStat(stats, "is_engineering") > 0.5 ? "Engineering" : null)
            ?? (GetStat(stats, "is_bridge") > 0.5 ? "C&C" : null);
    }

    private static string? TryFormatScaledStat(IReadOnlyDictionary<string, double> stats, int quantity, string key, string label, string suffix = "")
    {
        var value = GetStat(stats, key);
        // A non-positive value returns null so that the ?? chain moves on to the next stat.
        return value <= 0.0 ? null : $"{label} {FormatMetric(value * quantity)}{suffix}";
    }

    /// <summary>
    /// Returns the stat value, or zero when the key is missing.
    /// </summary>
    private static double GetStat(IReadOnlyDictionary<string, double> stats, string key)
    {
        // Callers test stats with "> 0" checks, so a missing key behaves like an unset stat.
        return stats.TryGetValue(key, out var value) ? value : 0.0;
    }

    /// <summary>
    /// Keeps size strings compact once the value passes 10 HS.
    /// </summary>
    private static string FormatSize(double size)
    {
        // Sizes of 10 or more keep one decimal and smaller ones keep two: 12.34 shows as "12.3"
        // and 2.3456 as "2.35".
        return size.ToString(size >= 10.0 ? "0.#" : "0.##");
    }

    /// <summary>
    /// Uses fewer decimals for larger values so the info box stays readable.
    /// </summary>
    private static string FormatMetric(double value)
    {
        // Values of 1000 and above lose all decimals, so 1234.5 shows as "1235". 12.34 shows as
        // "12.3" and 1.234 as "1.23"; negative values fall into the two-decimal case.
        return value.ToString(value >= 1000.0 ? "0" : value >= 10.0 ? "0.#" : "0.##");
    }
}

/*
 * Turns one ordnance design and its research status into an ordered list of tooltip widgets.
 * BuildTooltip emits a title row, tags, then Performance, Warhead, Sensors, Decoys, Second Stage,
 * Build Cost and a footer hint, and hands the list to TooltipBuilder.Wrap. Optional sections
 * appear only when at least one of their stats is positive. The private helpers pick badge and
 * label text by ordnance type, resolve names with fallbacks, and format numbers. Only a nullable
 * world is passed in, and it is used just to look up the second stage's name.
 */
namespace Torlavan4X.Core.Features.OrdnanceDesigner.UI;

using System.Collections.Generic;
using System.Globalization;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features._Shared.UI;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;

/// <summary>
/// Stateless builder that produces rich tooltip widget definitions for ordnance designs.
/// </summary>
internal static class OrdnanceTooltipBuilder
{
    /// <summary>
    /// Builds a full tooltip widget list for the given ordnance design.
    /// </summary>
    public static List<WidgetDefinition> BuildTooltip(OrdnanceDesign design, OrdnanceDesignStatus status, Torlavan.Api.IWorld? world = null)
    {
        var w = new List<WidgetDefinition>();

        // === TYPE BADGE + TITLE ===
        var (badgeText, badgeClass) = GetTypeBadge(design);
        // Falls back from the design name to the auto designation, then to a hash-based label, so
        // the title is never blank.
        var displayName = ResolveDisplayName(design);

        w.Add(new StackDefinition
        {
            Orientation = "Horizontal",
            Gap = 6,
            Children =
            {
                new BadgeDefinition { Text = badgeText, Classes = [badgeClass], Variant = "Default", Size = "Small", Shape = "Square" },
                new LabelDefinition { Text = displayName.ToUpperInvariant(), Classes = ["ps-tooltip-title"] }
            }
        });

        // The company name is trimmed so that whitespace-only values count as absent and the
        // subtitle row is skipped.
        var faction = design.CompanyName.ToString().Trim();
        if (!string.IsNullOrWhiteSpace(faction))
        {
            w.Add(new LabelDefinition { Text = faction, Classes = ["ps-tooltip-subtitle"] });
        }

        // === TAGS ===
        var tags = new List<(string Label, string Badge)>();
        // Only one status-or-type tag is added: Obsolete or Researching replaces the type label
        // rather than joining it.
        if (status.State == DesignState.Obsolete)
            tags.Add(("Obsolete", "Danger"));
        else if (status.State == DesignState.Researching)
            tags.Add(("Researching", "Muted"));
        else
            tags.Add((GetTypeLabel(design), "Accent"));

        if (design.HasEccm) tags.Add(("ECCM", "Default"));
        if (design.HasAtg) tags.Add(("ATG", "Default"));
        if (design.HasRetargeting) tags.Add(("Retargeting", "Default"));
        if (design.HasLaserWarhead) tags.Add(("Laser Warhead", "Warning"));
        if (design.HasEnhancedRadiation) tags.Add(("Enhanced Radiation", "Warning"));
        // Ship decoys have no engine by design, so the No Engine tag is shown only for other
        // ordnance.
        if (design.NoEngine && !design.IsShipDecoy) tags.Add(("No Engine", "Muted"));
        w.Add(TooltipBuilder.Tags(tags.ToArray()));

        // === PERFORMANCE ===
        w.Add(TooltipBuilder.Section());
        w.Add(TooltipBuilder.SectionTitle("Performance"));
        // Size is always listed, even at zero, while the following performance rows appear only
        // for positive values.
        w.Add(TooltipBuilder.FieldRow("Size", FormatMsp(design.TotalMsp)));
        if (design.TotalTons > 0)
            w.Add(TooltipBuilder.FieldRow("Mass", FormatTons(design.TotalTons)));
        if (design.Speed > 0)
            w.Add(TooltipBuilder.FieldRow("Speed", FormatSpeed(design.Speed), "ps-tooltip-field-value--accent"));
        if (design.TotalRange > 0)
            w.Add(TooltipBuilder.FieldRow("Range", FormatRange(design.TotalRange), "ps-tooltip-field-value--accent"));
        if (design.TotalFlightTime > 0)
            w.Add(TooltipBuilder.FieldRow("Flight Time", FormatTime(design.TotalFlightTime)));

        // === WARHEAD ===
        bool hasWarheadSection = design.WarheadStrength > 0 || design.LaserWarheadStrength > 0 || design.RadDamage > 0;
        // Ground stats can open the Warhead section on their own, even when no ship-damage value
        // is positive.
        bool hasGroundStats = design.GroundDamage > 0 || design.GroundAp > 0;
        if (hasWarheadSection || hasGroundStats)
        {
            w.Add(TooltipBuilder.Section());
            w.Add(TooltipBuilder.SectionTitle("Warhead"));

            // The laser branch takes precedence, but a design flagged as laser with zero laser
            // strength falls through to the conventional warhead branch.
            if (design.HasLaserWarhead && design.LaserWarheadStrength > 0)
            {
                w.Add(TooltipBuilder.FieldRow("Laser Strength", FormatMetric(design.LaserWarheadStrength), "ps-tooltip-field-value--accent"));
                // Detonation ranges are listed only under a laser warhead, never for conventional
                // warheads.
                if (design.MaxDetonationRange > 0)
                    w.Add(TooltipBuilder.FieldRow("Detonation Range", FormatRange(design.MaxDetonationRange)));
                if (design.MinDetonationRange > 0)
                    w.Add(TooltipBuilder.FieldRow("Min Detonation", FormatRange(design.MinDetonationRange)));
            }
            else if (design.WarheadStrength > 0)
            {
                if (design.MultipleWarheads > 1)
                {
                    // Example: WarheadStrength 12 with MultipleWarheads 3 gives a per-warhead
                    // value of 4, shown as "4 × 3", with a Total Damage row of 12.
                    var perWarhead = design.WarheadStrength / design.MultipleWarheads;
                    w.Add(TooltipBuilder.FieldRow("Warhead", $"{FormatMetric(perWarhead)} × {design.MultipleWarheads}", "ps-tooltip-field-value--accent"));
                    w.Add(TooltipBuilder.FieldRow("Total Damage", FormatMetric(design.WarheadStrength)));
                }
                else
                {
                    w.Add(TooltipBuilder.FieldRow("Warhead", FormatMetric(design.WarheadStrength), "ps-tooltip-field-value--accent"));
                }
            }

            if (design.RadDamage > 0)
                w.Add(TooltipBuilder.FieldRow("Radiation", FormatMetric(design.RadDamage), "ps-tooltip-field-value--accent"));

            if (hasGroundStats)
            {
                if (design.GroundDamage > 0)
                    w.Add(TooltipBuilder.FieldRow("Ground Damage", FormatMetric(design.GroundDamage)));
                if (design.GroundAp > 0)
                    w.Add(TooltipBuilder.FieldRow("Ground AP", FormatMetric(design.GroundAp)));
                // Ground shots alone do not open the section; the row is added only when damage or
                // AP already made hasGroundStats true.
                if (design.GroundShots > 0)
                    w.Add(TooltipBuilder.FieldRow("Ground Shots", FormatNum(design.GroundShots)));
            }
        }

        // === SENSORS ===
        bool hasSensors = design.ActiveSensorStrength > 0 || design.ThermalSensorStrength > 0
            || design.EmSensorStrength > 0 || design.GeoSensorStrength > 0
            || design.EmSensitivity > 0 || design.SensorRange > 0;
        if (hasSensors)
        {
            w.Add(TooltipBuilder.Section());
            w.Add(TooltipBuilder.SectionTitle("Sensors"));
            if (design.ActiveSensorStrength > 0)
                w.Add(TooltipBuilder.FieldRow("Active", FormatMetric(design.ActiveSensorStrength)));
            if (design.ThermalSensorStrength > 0)
                w.Add(TooltipBuilder.FieldRow("Thermal", FormatMetric(design.ThermalSensorStrength)));
            if (design.EmSensorStrength > 0)
                w.Add(TooltipBuilder.FieldRow("EM", FormatMetric(design.EmSensorStrength)));
            if (design.GeoSensorStrength > 0)
                w.Add(TooltipBuilder.FieldRow("Geo", FormatMetric(design.GeoSensorStrength)));
            if (design.SensorRange > 0)
                w.Add(TooltipBuilder.FieldRow("Sensor Range", FormatRange(design.SensorRange)));
            if (design.EmSensitivity > 0)
                w.Add(TooltipBuilder.FieldRow("EM Sensitivity", FormatMetric(design.EmSensitivity)));
            // Resolution is tied to the active sensor, so it is hidden when only passive sensors
            // are present.
            if (design.SensorResolution > 0 && design.ActiveSensorStrength > 0)
                w.Add(TooltipBuilder.FieldRow("Resolution", FormatNum(design.SensorResolution)));
        }

        // === DECOY INFO ===
        if (design.NumDecoys > 0)
        {
            w.Add(TooltipBuilder.Section());
            w.Add(TooltipBuilder.SectionTitle("Decoys"));
            w.Add(TooltipBuilder.FieldRow("Decoys", FormatNum(design.NumDecoys)));
        }

        // === SECOND STAGE ===
        if (design.SecondStageDesignEntityId > 0 && design.SecondStageCount > 0)
        {
            w.Add(TooltipBuilder.Section());
            w.Add(TooltipBuilder.SectionTitle("Second Stage"));
            var stageName = ResolveSecondStageName(world, design);
            // The payload reads as the count followed by the resolved stage name, or "Stage" when
            // no name can be found.
            w.Add(TooltipBuilder.FieldRow("Payload", $"{design.SecondStageCount}× {stageName}"));
            if (design.SeparationRange > 0)
                w.Add(TooltipBuilder.FieldRow("Separation", FormatRange(design.SeparationRange)));
        }

        // === BUILD COST ===
        w.Add(TooltipBuilder.Section());
        w.Add(TooltipBuilder.SectionTitle("Build Cost"));
        // Cost and development rows are each optional, so this section can end up as a title with
        // no rows.
        if (design.Cost > 0)
            w.Add(TooltipBuilder.FieldRow("Cost", $"{FormatCost(design.Cost)} BP", "ps-tooltip-field-value--accent"));
        if (design.DevelopmentCost > 0)
            w.Add(TooltipBuilder.FieldRow("Development", $"{FormatCost(design.DevelopmentCost)} RP"));

        // === FOOTER ===
        w.Add(TooltipBuilder.Section());
        w.Add(TooltipBuilder.FooterHint("Click to add to loadout"));

        return TooltipBuilder.Wrap(w);
    }

    /// <summary>
    /// Returns the severity key used for tooltip border color.
    /// </summary>
    public static string GetSeverity(OrdnanceDesignStatus status)
    {
        // Obsolete maps to "warning" here even though its tag uses the Danger badge.
        if (status.State == DesignState.Obsolete)
            return "warning";
        if (status.State == DesignState.Researching)
            return "muted";
        return "info";
    }

    // === PRIVATE HELPERS ===

    private static (string Text, string Class) GetTypeBadge(OrdnanceDesign design)
    {
        // Unlisted ordnance types fall back to the generic "ORD" badge.
        return design.OrdnanceType switch
        {
            OrdnanceType.AntiShipMissile => ("ASM", "ps-badge--component-misc"),
            OrdnanceType.AntiMissileMissile => ("AMM", "ps-badge--component-eng"),
            OrdnanceType.ShipDecoy => ("DEC", "ps-badge--component-log"),
            OrdnanceType.Buoy => ("BUOY", "ps-badge--component-sen"),
            OrdnanceType.MissileStage => ("STG", "ps-badge--component-shd"),
            OrdnanceType.BombardmentPod => ("BPOD", "ps-badge--component-misc"),
            OrdnanceType.AutocannonPod => ("APOD", "ps-badge--component-eng"),
            OrdnanceType.AirToAirPod => ("AAIR", "ps-badge--component-misc"),
            _ => ("ORD", "ps-badge--component-log")
        };
    }

    private static string GetTypeLabel(OrdnanceDesign design)
    {
        // Mirrors the GetTypeBadge cases; a new OrdnanceType needs an entry in both switches or it
        // shows as generic "Ordnance".
        return design.OrdnanceType switch
        {
            OrdnanceType.AntiShipMissile => "Anti-Ship Missile",
            OrdnanceType.AntiMissileMissile => "Anti-Missile",
            OrdnanceType.ShipDecoy => "Ship Decoy",
            OrdnanceType.Buoy => "Buoy",
            OrdnanceType.MissileStage => "Missile Stage",
            OrdnanceType.BombardmentPod => "Bombardment Pod",
            OrdnanceType.AutocannonPod => "Autocannon Pod",
            OrdnanceType.AirToAirPod => "Air-to-Air Pod",
            _ => "Ordnance"
        };
    }

    private static string ResolveDisplayName(OrdnanceDesign design)
    {
        var name = design.DesignName.ToString().Trim();
        if (!string.IsNullOrWhiteSpace(name))
            return name;

        var auto = design.AutoDesignation.ToString().Trim();
        if (!string.IsNullOrWhiteSpace(auto))
            return auto;

        // Last resort, used when both names are blank: the design's hash code in hexadecimal, e.g.
        // "Design #1A2B".
        return $"Design #{design.GetHashCode():X}";
    }

    private static string ResolveSecondStageName(Torlavan.Api.IWorld? world, OrdnanceDesign design)
    {
        // Without a world, or with a non-positive id, no lookup is tried and the generic "Stage"
        // label is returned.
        if (world == null || design.SecondStageDesignEntityId <= 0)
            return "Stage";

        // The entity id is built from the stored second-stage id with a second argument of 0.
        var entity = world.GetEntity(new Torlavan.Api.EntityId(design.SecondStageDesignEntityId, 0));
        // A missing entity or one without an OrdnanceDesign component drops through to the generic
        // label.
        if (entity != null && entity.Has<OrdnanceDesign>())
        {
            var stage = entity.Get<OrdnanceDesign>();
            var name = stage.DesignName.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(name)) return name;
            var auto = stage.AutoDesignation.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(auto)) return auto;
        }

        return "Stage";
    }

    /// <summary>
    /// Count formatting. Delegates to Api.UI.FormatHelper.
    /// </summary>
    private static string FormatNum(double value)
    {
        // Counts share the cost formatter, so decoy counts, ground shots and resolution come out
        // in the same style as costs.
        return Torlavan.Api.UI.FormatHelper.FormatCost(value);
    }

    /// <summary>
    /// Money / large-number formatting. Delegates to Api.UI.FormatHelper.
    /// </summary>
    private static string FormatCost(double value)
    {
        return Torlavan.Api.UI.FormatHelper.FormatCost(value);
    }

    private static string FormatMsp(double msp)
    {
        // Example: 6.25 becomes "6.25 MSP" and 1234.5 becomes "1,234.5 MSP"; trailing zeros are
        // dropped.
        return msp.ToString("#,0.##", CultureInfo.InvariantCulture) + " MSP";
    }

    private static string FormatTons(double tons)
    {
        // From 100 tons up, decimals are dropped, e.g. 150.7 gives "151 tons"; below that, up to
        // two decimals, e.g. "12.5 tons".
        return tons.ToString(tons >= 100.0 ? "#,0" : "#,0.##", CultureInfo.InvariantCulture) + " tons";
    }

    private static string FormatSpeed(double kmPerS)
    {
        // Speeds of 1000 km/s and above go through the cost formatter; lower speeds use compact
        // metric form, e.g. 7.5 gives "7.5 km/s".
        if (kmPerS >= 1000.0)
            return FormatCost(kmPerS) + " km/s";
        return FormatMetric(kmPerS) + " km/s";
    }

    private static string FormatRange(double range)
    {
        // Shows a dash for non-positive input, although every caller here already checks that the
        // value is positive.
        if (range <= 0)
            return "—";
        // Ranges of a million km or more are scaled, e.g. 2,500,000 becomes "2.5 m km".
        if (range / 1000000.0 >= 1.0)
            return (range / 1000000.0).ToString("#,0.##", CultureInfo.InvariantCulture) + " m km";
        // From 1000 km to under a million, whole kilometres with grouping, e.g. 45,000.7 gives
        // "45,001 km".
        if (range >= 1000.0)
            return range.ToString("#,0", CultureInfo.InvariantCulture) + " km";
        return range.ToString("#,0.##", CultureInfo.InvariantCulture) + " km";
    }

    /// <summary>
    /// Example: 45 gives "45s", 90 gives "1.5 min" and 7200 gives "2 hrs". Unlike the other
    /// formatters, no culture is passed here.
    /// </summary>
    private static string FormatTime(double seconds)
    {
        if (seconds < 60.0)
            return seconds.ToString("0.#") + "s";
        if (seconds < 3600.0)
            return (seconds / 60.0).ToString("0.#") + " min";
        return (seconds / 3600.0).ToString("0.##") + " hrs";
    }

    /// <summary>
    /// Local compact metric formatting (0 / 0.# / 0.## by magnitude).
    /// </summary>
    private static string FormatMetric(double value)
    {
        // Decimals shrink as magnitude grows: 3.456 gives "3.46", 12.34 gives "12.3" and 1234.4
        // gives "1234", without group separators.
        return value.ToString(value >= 1000.0 ? "0" : value >= 10.0 ? "0.#" : "0.##", CultureInfo.InvariantCulture);
    }
}

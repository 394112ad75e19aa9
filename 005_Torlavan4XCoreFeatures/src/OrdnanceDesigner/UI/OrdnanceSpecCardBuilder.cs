/*
 * Turns a computed OrdnanceStats record into the flat list of widget definitions that makes up an
 * ordnance spec card. Build emits an identity header, then the Performance, Warhead, Sensors and
 * Build Cost sections, then the minerals section, always in that order, and adds each stat only
 * when it is positive. The two switch helpers supply the header's short badge text, its style
 * variant and the long type label. The two format helpers turn raw distances and durations into
 * display strings. The class holds no state, so each call builds a fresh list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavan4X.Core.Features._Shared.UI;
using Torlavan4X.Core.Features.OrdnanceDesigner.Calculations;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;

namespace Torlavan4X.Core.Features.OrdnanceDesigner.UI;

/// <summary>
/// Spec card for a designed (un-built) ordnance item (missile, decoy, buoy,
/// missile stage, pod). Shows the computed stats derived from the design.
/// Composed from the shared spec-card toolkit (SpecCardShared); only the
/// ordnance-specific type badge/label and section layout live here.
/// </summary>
internal static class OrdnanceSpecCardBuilder
{
    /// <summary>
    /// Appends the header and each section's output to one list, so callers get the widgets in
    /// display order. Members of stats are read without null checks, so a null stats object is not
    /// supported.
    /// </summary>
    public static List<WidgetDefinition> Build(OrdnanceStats stats)
    {
        var widgets = new List<WidgetDefinition>();

        var (typeBadge, typeBadgeVariant) = GetTypeBadge(stats.OrdnanceType);
        var typeLabel = GetTypeLabel(stats.OrdnanceType);
        // A blank or whitespace-only auto designation falls back to the long type label. The
        // header then receives that label as both the designation and the type label.
        var designation = stats.GetAutoDesignation();
        if (string.IsNullOrWhiteSpace(designation))
            designation = typeLabel;

        widgets.Add(SpecCardShared.BuildIdentityHeader(typeBadge, typeBadgeVariant, designation, typeLabel));

        // Size is the only field added unconditionally, so Performance always has at least one
        // entry. Tonnage is appended in brackets only when it is positive; for example, 6 MSP and
        // 15 tons gives "6 MSP (15 tons)".
        var perfFields = new List<WidgetDefinition>
        {
            SpecCardShared.Field("Size", stats.TotalTons > 0
                    ? $"{stats.TotalMsp:0.##} MSP ({stats.TotalTons:0.##} tons)"
                    : $"{stats.TotalMsp:0.##} MSP",
                accent: true,
                labelTooltip: "Ordnance size in Missile Size Points (MSP; 1 MSP ≈ 2.5 tons). Larger missiles hit harder, are tougher for point defence to destroy, and cost more."),
        };
        // Each remaining field is guarded by a greater-than-zero test, so zero or negative stats
        // are left off the card rather than shown as zero.
        if (stats.FuelUnits > 0)
            perfFields.Add(SpecCardShared.Field("Fuel", SpecCardShared.FormatInt(stats.FuelUnits),
                labelTooltip: "Fuel units carried. Sets how far and how long the missile can thrust before it burns out and coasts."));
        if (stats.Speed > 0)
            perfFields.Add(SpecCardShared.Field("Speed", $"{SpecCardShared.FormatMetric(stats.Speed)} km/s", accent: true,
                labelTooltip: "Cruise velocity (km/s). Faster missiles are harder for point defence to intercept and close on the target sooner."));
        if (stats.TotalRange > 0)
            perfFields.Add(SpecCardShared.Field("Range", FormatRange(stats.TotalRange), accent: true,
                labelTooltip: "Total distance the missile can travel under power on its fuel load before burnout."));
        if (stats.TotalFlightTime > 0)
            perfFields.Add(SpecCardShared.Field("Flight Time", FormatTime(stats.TotalFlightTime),
                labelTooltip: "Maximum flight duration the missile can sustain thrust before fuel exhaustion."));
        widgets.AddRange(SpecCardShared.BuildSection("Performance", perfFields));

        var warheadFields = new List<WidgetDefinition>();
        // A laser warhead takes precedence. When LaserWarheadStrength is positive, the
        // conventional WarheadStrength line is skipped even if it is also positive, and the min-
        // and max-range impact lines can only appear in this branch.
        if (stats.LaserWarheadStrength > 0)
        {
            warheadFields.Add(SpecCardShared.Field("Laser Strength", SpecCardShared.FormatMetric(stats.LaserWarheadStrength), accent: true,
                labelTooltip: "Warhead strength for a laser warhead — on detonation it delivers a focused beam impact rather than a conventional blast."));
            if (stats.LaserImpactAtMinRange > 0)
                warheadFields.Add(SpecCardShared.Field("Impact @ Min", $"{stats.LaserImpactAtMinRange:0.###}",
                    labelTooltip: "Beam damage the laser warhead delivers at the missile's minimum engagement range (before falloff)."));
            if (stats.LaserImpactAtMaxRange > 0)
                warheadFields.Add(SpecCardShared.Field("Impact @ Max", $"{stats.LaserImpactAtMaxRange:0.###}",
                    labelTooltip: "Beam damage the laser warhead delivers at maximum engagement range, after range falloff."));
        }
        else if (stats.WarheadStrength > 0)
        {
            warheadFields.Add(SpecCardShared.Field("Warhead", SpecCardShared.FormatMetric(stats.WarheadStrength), accent: true,
                labelTooltip: "Conventional warhead strength — the damage dealt on impact or proximity detonation."));
        }

        // The radiation and ground figures sit outside the laser/conventional choice, so they are
        // added with either kind of warhead or with none.
        if (stats.RadiationDamage > 0)
            warheadFields.Add(SpecCardShared.Field("Radiation", SpecCardShared.FormatMetric(stats.RadiationDamage), accent: true,
                labelTooltip: "Radiation damage component. Kills a ship's crew over an area without needing to breach the hull — can disable a vessel that survives the blast."));
        if (stats.GroundDamage > 0)
            warheadFields.Add(SpecCardShared.Field("Ground Damage", SpecCardShared.FormatMetric(stats.GroundDamage),
                labelTooltip: "Damage dealt to ground forces when the missile is used for ground attack or bombardment."));
        if (stats.GroundAp > 0)
            warheadFields.Add(SpecCardShared.Field("Ground AP", SpecCardShared.FormatMetric(stats.GroundAp),
                labelTooltip: "Armour penetration against ground targets — defeats fortifications and armoured ground units."));
        widgets.AddRange(SpecCardShared.BuildSection("Warhead", warheadFields));

        var sensorFields = new List<WidgetDefinition>();
        if (stats.ActiveSensorStrength > 0)
            sensorFields.Add(SpecCardShared.Field("Active", SpecCardShared.FormatMetric(stats.ActiveSensorStrength),
                labelTooltip: "Onboard active sensor strength. Lets the missile detect and home on targets autonomously after launch, but its active emissions can be seen."));
        if (stats.ThermalSensorStrength > 0)
            sensorFields.Add(SpecCardShared.Field("Thermal", SpecCardShared.FormatMetric(stats.ThermalSensorStrength),
                labelTooltip: "Onboard passive thermal-sensor sensitivity for self-guidance — detects engine heat."));
        if (stats.EmSensorStrength > 0)
            sensorFields.Add(SpecCardShared.Field("EM", SpecCardShared.FormatMetric(stats.EmSensorStrength),
                labelTooltip: "Onboard passive EM-sensor sensitivity — detects enemy active-sensor and shield emissions."));
        if (stats.GeoSensorStrength > 0)
            sensorFields.Add(SpecCardShared.Field("Geo", SpecCardShared.FormatMetric(stats.GeoSensorStrength),
                labelTooltip: "Onboard geological sensor — lets the missile/buoy perform survey work on arrival."));
        if (stats.SensorRange > 0)
            sensorFields.Add(SpecCardShared.Field("Sensor Range", FormatRange(stats.SensorRange),
                labelTooltip: "Detection range (km) of the missile's onboard sensor."));
        // ECCM is shown with at most one decimal place through plain interpolation rather than
        // FormatMetric.
        if (stats.EccmLevel > 0)
            sensorFields.Add(SpecCardShared.Field("ECCM", $"{stats.EccmLevel:0.#}",
                labelTooltip: "Electronic counter-counter-measures level. Resists enemy ECM that would jam the missile's sensors or fire control."));
        widgets.AddRange(SpecCardShared.BuildSection("Sensors", sensorFields));

        var costFields = new List<WidgetDefinition>();
        if (stats.Cost > 0)
            costFields.Add(SpecCardShared.Field("Cost", $"{stats.Cost:0.##} BP", accent: true,
                labelTooltip: "Build cost (BP) to produce one missile of this design."));
        // Development cost goes through FormatLargeNumber, while the build cost above uses a plain
        // two-decimal format with a BP suffix.
        if (stats.DevelopmentCost > 0)
            costFields.Add(SpecCardShared.Field("Development", SpecCardShared.FormatLargeNumber(stats.DevelopmentCost) + " RP",
                labelTooltip: "Research cost (RP) to develop the missile design before it can be built."));
        widgets.AddRange(SpecCardShared.BuildSection("Build Cost", costFields));

        // Material costs come last and are handed whole to the shared minerals builder.
        widgets.AddRange(SpecCardShared.BuildMineralsSection(stats.MaterialCosts));

        return widgets;
    }

    /// <summary>
    /// Maps each ordnance type to a short badge text and a style variant string for the header
    /// badge. Any value outside the eight listed cases falls back to ORD. Several types share a
    /// variant; for example, anti-ship missiles, bombardment pods and air-to-air pods all use the
    /// misc variant.
    /// </summary>
    private static (string label, string variant) GetTypeBadge(OrdnanceType type) => type switch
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

    /// <summary>
    /// Any value outside the listed cases falls back to the generic "Ordnance" label, which also
    /// becomes the designation when none is generated.
    /// </summary>
    private static string GetTypeLabel(OrdnanceType type) => type switch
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

    private static string FormatRange(double range)
    {
        // Non-positive input yields a dash instead of a number.
        if (range <= 0) return "—";
        // Ranges of a million km or more are divided down and given an "m km" suffix; for example,
        // 2,500,000 becomes "2.5 m km".
        var abGkm = range / 1_000_000.0;
        if (abGkm >= 1.0)
            return $"{abGkm.ToString("#,0.##", CultureInfo.InvariantCulture)} m km";
        // From 1,000 up to a million, whole kilometres are shown with group separators, so
        // 45,300.7 gives "45,301 km". Below 1,000, up to two decimals are kept, so 750.456 gives
        // "750.46 km". Invariant culture fixes comma grouping and a point decimal separator
        // whatever the user's locale.
        if (range >= 1_000.0)
            return $"{range.ToString("#,0", CultureInfo.InvariantCulture)} km";
        return $"{range.ToString("#,0.##", CultureInfo.InvariantCulture)} km";
    }

    /// <summary>
    /// Picks the unit by size. Under 60 seconds stays in seconds, under 3600 converts to minutes,
    /// and anything larger converts to hours. For example, 45 gives "45s", 90 gives "1.5 min" and
    /// 5400 gives "1.5 hrs". Unlike FormatRange, these interpolations use the current culture.
    /// </summary>
    private static string FormatTime(double seconds)
    {
        if (seconds < 60.0)
            return $"{seconds:0.#}s";
        if (seconds < 3600.0)
            return $"{seconds / 60.0:0.#} min";
        return $"{seconds / 3600.0:0.##} hrs";
    }
}

/*
 * Turns a ship class's aggregated stats into the sensor capability record that ships carry,
 * compares two such records with small tolerances, and lists the active sensor components of a
 * class for network snapshots. Aggregate reads ShipClassStats from the class entity and clamps
 * negatives to zero. GetActiveSensorEntries walks the class's component designs, parses each
 * design's stats JSON and keeps those IsActiveSensor accepts. EncodeActiveSensorEntries flattens
 * such a list into text that SensorShipSnapshotSystem folds into its change-detection token.
 * GetStat reads a missing key as 0, and every stat check here relies on that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Torlavan.Api;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.Sensors.Components;

namespace Torlavan4X.Core.Features.Sensors.Systems;

internal static class SensorCapabilitySupport
{
    /// <summary>
    /// Returns default, with every number 0 and every flag false, when the entity is missing or has
    /// no ShipClassStats. Each magnitude is clamped at zero, and each Has flag comes from the raw
    /// stat being positive. For example, MaxThermalSensor -3 gives sensitivity 0 and
    /// HasThermalSensors false. The int cast on the jammer strength drops any fractional part
    /// before clamping. EccmLevel and HasActiveSensors are copied unchanged.
    /// </summary>
    public static ShipSensorCapabilities Aggregate(IWorld world, EntityId classEntityId)
    {
        IEntityRef? classEntity = world.GetEntity(classEntityId);
        if (classEntity == null || !classEntity.Has<ShipClassStats>())
            return default;

        ShipClassStats stats = classEntity.Get<ShipClassStats>();
        return new ShipSensorCapabilities
        {
            MaxThermalSensitivity = (float)Math.Max(0, stats.MaxThermalSensor),
            MaxEMSensitivity = (float)Math.Max(0, stats.MaxEMSensor),
            MaxELINTSensitivity = (float)Math.Max(0, stats.MaxELINTSensor),
            JammerStrength = Math.Max(0, (int)stats.ActiveJammerStrength),
            HasThermalSensors = stats.MaxThermalSensor > 0,
            HasEMSensors = stats.MaxEMSensor > 0,
            HasELINTSensors = stats.MaxELINTSensor > 0,
            ActiveSensorRangeKm = Math.Max(0, stats.ActiveSensorRangeKm),
            ActiveSensorStrength = (float)Math.Max(0, stats.ActiveSensorStrength),
            ActiveSensorResolution = (float)Math.Max(0, stats.ActiveSensorResolution),
            EccmLevel = stats.EccmLevel,
            HasActiveSensors = stats.HasActiveSensors
        };
    }

    public static bool AreEqual(in ShipSensorCapabilities left, in ShipSensorCapabilities right)
    {
        // Range is compared in double within 0.001 km, so 100.0004 and 100.0 count as equal. Float
        // fields use NearlyEqual, and the integer and bool fields must match exactly.
        return Math.Abs(left.ActiveSensorRangeKm - right.ActiveSensorRangeKm) <= 0.001
            && NearlyEqual(left.ActiveSensorResolution, right.ActiveSensorResolution)
            && NearlyEqual(left.ActiveSensorStrength, right.ActiveSensorStrength)
            && NearlyEqual(left.MaxThermalSensitivity, right.MaxThermalSensitivity)
            && NearlyEqual(left.MaxEMSensitivity, right.MaxEMSensitivity)
            && NearlyEqual(left.MaxELINTSensitivity, right.MaxELINTSensitivity)
            && left.EccmLevel == right.EccmLevel
            && left.JammerStrength == right.JammerStrength
            && left.HasActiveSensors == right.HasActiveSensors
            && left.HasThermalSensors == right.HasThermalSensors
            && left.HasEMSensors == right.HasEMSensors
            && left.HasELINTSensors == right.HasELINTSensors;
    }

    /// <summary>
    /// Returns the structured list of individual active sensor components for a class.
    /// Used to populate SensorShipSnapshotDto.ActiveSensorEntries.
    /// </summary>
    public static List<Torlavan.Api.Network.ActiveSensorEntryDto> GetActiveSensorEntries(IWorld world, EntityId classEntityId)
    {
        var result = new List<Torlavan.Api.Network.ActiveSensorEntryDto>();
        // A missing class yields an empty list rather than null, so the snapshot system can cache
        // and send it as is.
        if (world.GetEntity(classEntityId) == null) return result;

        var designs = ClassComponentRegistry.GetClassComponentDesigns(world, classEntityId);
        for (int i = 0; i < designs.Count; i++)
        {
            var design = designs[i].ComponentDesign;
            // The design's StatsJson is turned into a string and parsed into a key-to-number
            // dictionary, which IsActiveSensor and GetStat then query.
            var stats = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString());
            if (!IsActiveSensor(stats, design)) continue;

            double range = GetStat(stats, "range");
            // "sensor_range_km" is used only when "range" is absent or not positive. For example,
            // range 0 with sensor_range_km 250 gives 250, and if both are missing the range is 0.
            if (range <= 0d) range = GetStat(stats, "sensor_range_km");
            double resolution = GetStat(stats, "resolution");

            // Range is clamped at zero here, while resolution is passed through unclamped.
            result.Add(new Torlavan.Api.Network.ActiveSensorEntryDto
            {
                Name = design.ComponentName.ToString(),
                RangeKm = Math.Max(0, range),
                Resolution = resolution
            });
        }
        return result;
    }

    /// <summary>
    /// Encodes a list of ActiveSensorEntryDto into a compact pipe-delimited string.
    /// Format: "name~rangeKm~resolution|name~rangeKm~resolution"
    /// </summary>
    public static string EncodeActiveSensorEntries(IReadOnlyList<Torlavan.Api.Network.ActiveSensorEntryDto> entries)
    {
        // An empty list encodes as an empty string, so a ship without active sensors adds nothing
        // after the last field of its snapshot token.
        if (entries.Count == 0) return "";
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < entries.Count; i++)
        {
            if (i > 0) sb.Append('|');
            // Separator characters in names become '_' so they cannot split fields. For example,
            // "A|B~C" becomes "A_B_C".
            sb.Append(entries[i].Name.Replace('|', '_').Replace('~', '_'));
            sb.Append('~');
            // The invariant culture keeps '.' as the decimal point. One decimal place rounds
            // 1234.56 to "1234.6", so changes too small to shift that digit do not alter the
            // encoding.
            sb.Append(FormattableString.Invariant($"{entries[i].RangeKm:F1}"));
            sb.Append('~');
            sb.Append(FormattableString.Invariant($"{entries[i].Resolution:F1}"));
        }
        return sb.ToString();
    }

    /// <summary>
    /// The tests run in order: the explicit flag above 0.5, then any positive resolution or eccm
    /// stat, then a category id containing both "active" and "sensor" ignoring case, then the
    /// component type with the same test. For example, category "ActiveSensors" qualifies even with
    /// no stats set.
    /// </summary>
    private static bool IsActiveSensor(Dictionary<string, double> stats, Torlavan4X.Core.Features.ComponentDesigner.Components.ComponentDesign design)
    {
        if (GetStat(stats, "is_active_sensor") > 0.5d) return true;
        if (GetStat(stats, "resolution") > 0d || GetStat(stats, "eccm") > 0d) return true;
        string categoryId = design.CategoryId.ToString();
        if (categoryId.Contains("active", StringComparison.OrdinalIgnoreCase) &&
            categoryId.Contains("sensor", StringComparison.OrdinalIgnoreCase)) return true;
        string componentType = design.ComponentType.ToString();
        return componentType.Contains("active", StringComparison.OrdinalIgnoreCase) &&
               componentType.Contains("sensor", StringComparison.OrdinalIgnoreCase);
    }

    private static double GetStat(Dictionary<string, double> stats, string key)
    {
        // A missing key reads as 0, so an absent stat fails every "> 0" test in this class.
        return stats.TryGetValue(key, out double value) ? value : 0d;
    }

    private static bool NearlyEqual(float left, float right)
    {
        // The tolerance is a fixed absolute 0.0001, the same however large the values are.
        return Math.Abs(left - right) <= 0.0001f;
    }
}

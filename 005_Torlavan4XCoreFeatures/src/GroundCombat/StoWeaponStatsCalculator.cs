using Torlavan.Api;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ComponentDesigner.Components;

namespace Torlavan4X.Core.Features.GroundCombat;

/// <summary>
/// Works out the surface-to-orbit battery that a ground unit class builds around a beam weapon
/// design: the weapon itself, a beam fire control matched to the weapon's range and an active
/// sensor that reaches the fire control range. A point defence battery trades the fire control's
/// range for tracking (half the range, four times the tracking), as a fire control design does.
/// </summary>
internal static class StoWeaponStatsCalculator
{
    private const double TonsPerHs = 50d;
    // Defaults of the active sensor formula for a sensor that sees objects of resolution 1:
    // range = sqrt(strength × EM sensitivity / π) million km.
    private const double SensorEmSensitivity = 5d;
    private const double SensorPi = 3.1416;
    private const double SensorStrengthPerHs = 10d;

    /// <summary>
    /// What the battery adds to a unit class. SizeContribution is in tons; ranges in km; tracking
    /// in km/s; recharge in seconds.
    /// </summary>
    internal readonly record struct StoWeaponStats(
        float SizeContribution,
        float CostContribution,
        int MaxWeaponRange,
        int MaxFireControlRange,
        int TrackingSpeed,
        int ActiveSensorRange,
        float SensorStrength,
        int RechargeTime,
        int Eccm);

    /// <summary>
    /// Returns all zero when the id names no component design.
    /// </summary>
    internal static StoWeaponStats Compute(IWorld world, EntityId weaponDesignId, bool pointDefence, bool includeEccm)
    {
        IEntityRef? design = weaponDesignId == EntityId.Invalid ? null : world.GetEntity(weaponDesignId);
        if (design is null || !design.Has<ComponentDesign>())
            return default;

        Dictionary<string, double> stats = ShipClassCalculator.ParseStatsJson(design.Get<ComponentDesign>().StatsJson.ToString());
        double weaponRange = FirstPositive(stats, "max_range", "range");
        double weaponTracking = FirstPositive(stats, "tracking_speed", "trackingSpeed");
        double weaponTons = FirstPositive(stats, "size_tons");
        if (weaponTons <= 0d)
            weaponTons = FirstPositive(stats, "size_hs") * TonsPerHs;

        // Fire control: size in HS is range multiplier × tracking multiplier / 2 and cost is
        // (range / 20000) × (tracking / 1000).
        double fireControlRange = pointDefence ? weaponRange / 2d : weaponRange;
        double trackingSpeed = pointDefence ? weaponTracking * 4d : weaponTracking;
        double fireControlHs = pointDefence ? 0.5d * 4d / 2d : 0.5d;
        double fireControlCost = fireControlRange / 20000d * (trackingSpeed / 1000d);

        // Sensor strength needed for the sensor to reach the fire control range; its size and cost
        // follow from the strength.
        double rangeMillionKm = fireControlRange / 1e6;
        double sensorStrength = rangeMillionKm * rangeMillionKm * SensorPi / SensorEmSensitivity;
        double sensorHs = sensorStrength / SensorStrengthPerHs;

        double size = weaponTons + (fireControlHs + sensorHs) * TonsPerHs;
        double cost = FirstPositive(stats, "cost") + fireControlCost + sensorStrength;
        int rechargeTime = (int)Math.Round(FirstPositive(stats, "recharge_time", "recharge_rate", "recharge_seconds"));

        return new StoWeaponStats(
            (float)size,
            (float)cost,
            (int)Math.Round(weaponRange),
            (int)Math.Round(fireControlRange),
            (int)Math.Round(trackingSpeed),
            (int)Math.Round(fireControlRange),
            (float)sensorStrength,
            rechargeTime,
            includeEccm ? 1 : 0);
    }

    private static double FirstPositive(Dictionary<string, double> stats, params string[] keys)
    {
        foreach (string key in keys)
        {
            if (stats.TryGetValue(key, out double value) && value > 0d)
                return value;
        }

        return 0d;
    }
}

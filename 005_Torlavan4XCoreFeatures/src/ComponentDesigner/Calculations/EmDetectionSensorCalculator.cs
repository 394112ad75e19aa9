/*
 * Builds EM sensor stats from a base sensitivity tech (slot 0), a sensor multiplier (virtual value
 * 1, else the slot 1 tech) and a hardening tech (slot 2). Strength is multiplier × base
 * sensitivity. The multiplier alone sets hull size, and three detection ranges grow with the
 * square root of strength. CalculateDevelopmentCost repeats the same lookups and cost formula
 * instead of calling Calculate, so a change to either must be mirrored in the other.
 */
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Calculator for sensor_em (EM Detection Sensor) component type.
/// </summary>
public sealed class EmDetectionSensorCalculator : CalculatorBase
{
    public const string CalculationId = "sensor_em";

    public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
    {
        var stats = new ComponentStats(new Dictionary<string, double>());

        // ===== TECH PARAMETERS =====
        var baseSensorTechHandle = GetTechHandle(input, 0);
        var baseSensor = GetTechParam(registry, baseSensorTechHandle, 1, 5.0);

        var sensorMultiplierTechHandle = GetTechHandle(input, 1);
        // A virtual value at index 1 replaces the slot 1 tech parameter entirely.
        var sensorMultiplier = input.EffectiveVirtualValues.TryGetValue(1, out var _sensorMultiplier) ? _sensorMultiplier : GetTechParam(registry, sensorMultiplierTechHandle, 1, 1);

        var sensorHardeningTechHandle = GetTechHandle(input, 2);
        var hardening = GetTechParam(registry, sensorHardeningTechHandle, 1, 100.0);
        var hardeningCostMod = GetTechParam(registry, sensorHardeningTechHandle, 2, 1.0);

        var sensorCostWeaponModTechHandle = GetTechHandle(input, 0);
        // Parameter 2 of the same slot 0 tech scales development cost as a percentage, so 100
        // leaves it unchanged.
        var sensorCostWeaponMod = GetTechParam(registry, sensorCostWeaponModTechHandle, 2, 100.0);

        // ===== BASE SENSOR CALCULATION =====
        var sensorStrength = sensorMultiplier * baseSensor;
        // Size in HS equals the multiplier, so a multiplier of 1 gives 1 HS, 50 tons, crew 2 and
        // htk 1.
        var baseSize = sensorMultiplier;

        // ===== RANGES CALCULATION =====
        // Aurora pattern: Sqrt(sensorStrength * multiplier) * rangeMultiplier
        var rangeAt10 = Math.Sqrt(sensorStrength * 10) * 0.25;
        // At strength 5 the three ranges are Sqrt(50), Sqrt(500) and Sqrt(5000) × 0.25, about
        // 1.77, 5.59 and 17.68; the last is also reported as range.
        var rangeAt100 = Math.Sqrt(sensorStrength * 100) * 0.25;
        var rangeAt1000 = Math.Sqrt(sensorStrength * 1000) * 0.25;

        // ===== SIZING =====
        var sizeHs = baseSize;
        var htk = sizeHs >= 1.0 ? 1 : 0;

        // ===== COST CALCULATION =====
        // Aurora pattern: sensorStrength * hardeningCostMod
        var cost = Math.Round(sensorStrength * hardeningCostMod, 1);
        // Cost 5 at percentage 100 gives Floor(158.11 × 100 / 100) = 158. A cost of zero or below
        // yields 0, which also keeps negative values out of Sqrt.
        var developmentCost = cost > 0 ? (int)Math.Floor(Math.Sqrt(cost * 5000) * sensorCostWeaponMod / 100) : 0;
        stats.Set("sensor_strength", sensorStrength);
        stats.Set("range", rangeAt1000);
        stats.Set("hardening", hardening);
        stats.Set("size_hs", sizeHs);
        stats.Set("size_tons", (int)Math.Round(sizeHs * 50.0));
        stats.Set("htk", htk);
        stats.Set("cost", cost);
        stats.Set("crew", (int)Math.Round(sizeHs * 2.0));
        stats.Set("development_cost", developmentCost);
        stats.Set("range_10", rangeAt10);
        stats.Set("range_100", rangeAt100);
        stats.Set("range_1000", rangeAt1000);
        stats.Set("mat_uridium", cost);
        return stats;
    }

    public override double CalculateDevelopmentCost(CalculationInput input, IGameRegistry registry)
    {
        // Unlike Calculate, this returns 0 when no tech handles are selected.
        if (input.SelectedTechHandles.Length == 0)
            return 0.0;

        var baseSensorTechHandle = GetTechHandle(input, 0);
        var baseSensor = GetTechParam(registry, baseSensorTechHandle, 1, 5.0);
        var sensorMultiplierTechHandle = GetTechHandle(input, 1);
        var sensorMultiplier = input.EffectiveVirtualValues.TryGetValue(1, out var _sensorMultiplier) ? _sensorMultiplier : GetTechParam(registry, sensorMultiplierTechHandle, 1, 1);
        var sensorHardeningTechHandle = GetTechHandle(input, 2);
        var hardeningCostMod = GetTechParam(registry, sensorHardeningTechHandle, 2, 1.0);
        var sensorCostWeaponModTechHandle = GetTechHandle(input, 0);
        var sensorCostWeaponMod = GetTechParam(registry, sensorCostWeaponModTechHandle, 2, 100.0);

        var sensorStrength = sensorMultiplier * baseSensor;
        var cost = Math.Round(sensorStrength * hardeningCostMod, 1);

        return cost > 0 ? (int)Math.Floor(Math.Sqrt(cost * 5000) * sensorCostWeaponMod / 100) : 0;
    }
}

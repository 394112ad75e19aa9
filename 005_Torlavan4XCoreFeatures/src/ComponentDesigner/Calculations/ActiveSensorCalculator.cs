/*
 * Computes an active sensor's stats from up to six tech slots plus optional designer-entered
 * values, and writes them into a fresh stat dictionary. Each slot handle is read through the base
 * class helpers. These fall back to a built-in default when the slot is missing or its tech
 * parameter is zero, so even an empty input yields a complete set of stats. Calculate and
 * CalculateDevelopmentCost each compute the same material and cost formula on their own, so a
 * change to one must be copied into the other.
 */
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Port of Aurora4X's SensorComponent for active sensor components.
/// Handles sensor strength, detection range, EM sensitivity, resolution,
/// hardening, ECCM, HTK, and cost.
/// </summary>
public sealed class ActiveSensorCalculator : CalculatorBase
{
    public const string CalculationId = "sensor_active";

    /// <summary>
    /// This rounded pi is used in the range formula, and every range depends on its exact value.
    /// </summary>
    private const double AuroraPi = 3.1416;

    // ------------------------------------------------------------------
    // IComponentCalculator
    // ------------------------------------------------------------------

    public override ComponentStats Calculate(
        CalculationInput input,
        IGameRegistry registry)
    {
        var stats = new ComponentStats(new Dictionary<string, double>());

        // Slot 0 = sensor strength modifier, Slot 1 = EM sensitivity, Slot 2 = size, Slot 3 = resolution
        double sensorStrengthModifier = GetTechParam(registry, GetTechHandle(input, 0), 1, 10d);
        double emSensitivityValue = GetTechParam(registry, GetTechHandle(input, 1), 1, 5d);
        // Size and resolution (slots 2 and 3) take a value from EffectiveVirtualValues keyed by
        // slot index first, and read the tech parameter only when no such entry exists.
        double sizeMultiplier = input.EffectiveVirtualValues.TryGetValue(2, out var sz) ? sz : GetTechParam(registry, GetTechHandle(input, 2), 1, 1d);
        double resolutionValue = input.EffectiveVirtualValues.TryGetValue(3, out var res) ? res : GetTechParam(registry, GetTechHandle(input, 3), 1, 100d);
        double hardeningModifier = GetTechParam(registry, GetTechHandle(input, 4), 1, 100d);
        // Slots 4 and 5 each feed two stats: parameter 1 gives hardening or ECCM, and parameter 2
        // gives the cost or material multiplier.
        double industryCostMultiplier = GetTechParam(registry, GetTechHandle(input, 4), 2, 1d);
        double eccmModifier = GetTechParam(registry, GetTechHandle(input, 5), 1, 0d);
        double materialMultiplier = GetTechParam(registry, GetTechHandle(input, 5), 2, 1d);

        // --- SensorStrength = SizeMultiplier * SensorStrengthModifier ---
        double sensorStrength = sizeMultiplier * sensorStrengthModifier;

        // --- Range = sqrt(SensorStrength * EMSensitivity * Resolution^(2/3) / π) million km ---
        double range = Math.Sqrt(sensorStrength * emSensitivityValue
            * Math.Pow(resolutionValue, 2.0 / 3.0) / AuroraPi) * 1e6;

        // --- Material = round(SizeMultiplier * SensorStrengthModifier * TechMaterialModifier, 1) ---
        double material = Math.Round(sizeMultiplier * sensorStrengthModifier * materialMultiplier, 1);

        // --- Cost = Material * TechCostModifier ---
        double cost = material * industryCostMultiplier;

        // --- Build output ---
        stats.Set("sensor_strength", sensorStrength);
        // With every slot empty, the defaults give strength 10, EM 5 and resolution 100. The range
        // is then sqrt(10 × 5 × 21.54 / 3.1416) ≈ 18.52, times 1e6, or about 18,520,000.
        stats.Set("range", range);
        stats.Set("resolution", resolutionValue);
        // GPS is strength times resolution, rounded up, so the defaults give ceil(10 × 100) =
        // 1000.
        stats.Set("gps", Math.Ceiling(sensorStrength * resolutionValue));
        stats.Set("hardening", hardeningModifier);
        stats.Set("eccm", eccmModifier);
        stats.Set("size_hs", sizeMultiplier);
        stats.Set("size_tons", CalculatorBase.HsToTons(sizeMultiplier));
        // HTK here is 1 for any size of at least 1 HS and 0 below that; it does not use the base
        // class CalculateHtk.
        stats.Set("htk", sizeMultiplier >= 1 ? 1 : 0);
        stats.Set("cost", cost);
        stats.Set("crew", (int)Math.Round(sizeMultiplier * 2)); // 2 crew per HS
        // This uses the same sqrt(cost × 5000) rule as CalculateDevelopmentCost, so the default
        // cost of 10 gives about 223.6.
        stats.Set("development_cost", cost > 0 ? Math.Sqrt(cost * 5000d) : 0d);
        stats.Set("em_sensitivity_pct", emSensitivityValue * 10);
        stats.Set("max_range_tons", resolutionValue * 50);
        // Range scales by (20/resolution)²; with resolution ≤ 20 the stat is the full range. For
        // example, resolution 40 gives a quarter of the range.
        stats.Set("range_1000", resolutionValue > 20 ? range * Math.Pow(20d / resolutionValue, 2.0) : range);
        // This is the same scaling with a threshold of 5, so resolution 100 keeps (5/100)² =
        // 0.0025 of the range.
        stats.Set("range_250", resolutionValue > 5 ? range * Math.Pow(5d / resolutionValue, 2.0) : range);
        stats.Set("mat_uridium", material);
        // Corbomite is the material beyond the first unit of the cost multiplier, so it is 0 while
        // the multiplier stays at its default of 1.
        stats.Set("mat_corbomite", material * (industryCostMultiplier - 1));

        return stats;
    }

    // ------------------------------------------------------------------
    // Development cost
    // ------------------------------------------------------------------

    public override double CalculateDevelopmentCost(
        CalculationInput input,
        IGameRegistry registry)
    {
        // An input with no tech slots at all returns 0 here, even though Calculate on the same
        // input reports about 223.6 from its defaults.
        if (input.SelectedTechHandles.Length == 0)
            return 0d;

        double sensorStrengthModifier = GetTechParam(registry, GetTechHandle(input, 0), 1, 10d);
        double sizeMultiplier = input.EffectiveVirtualValues.TryGetValue(2, out var sz) ? sz : GetTechParam(registry, GetTechHandle(input, 2), 1, 1d);
        double industryCostMultiplier = GetTechParam(registry, GetTechHandle(input, 4), 2, 1d);
        double materialMultiplier = GetTechParam(registry, GetTechHandle(input, 5), 2, 1d);

        // These two lines must match the material and cost lines in Calculate, so that the
        // development_cost stat and this method agree.
        double material = Math.Round(sizeMultiplier * sensorStrengthModifier * materialMultiplier, 1);
        double cost = material * industryCostMultiplier;

        return cost > 0d ? Math.Sqrt(cost * 5000d) : 0d;
    }
}

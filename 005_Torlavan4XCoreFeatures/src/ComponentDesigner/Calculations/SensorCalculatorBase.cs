using System;
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Base class for passive sensor calculators (thermal, EM, reflection, optical).
/// </summary>
public abstract class SensorCalculatorBase : CalculatorBase
{
    /// <summary>
    /// The slot index of the sensor type tech.
    /// </summary>
    protected abstract int SensitivitySlotIndex { get; }

    /// <summary>
    /// The slot index of the size tech.
    /// </summary>
    protected abstract int SizeSlotIndex { get; }

    /// <summary>
    /// The slot index of the hardening tech. Returns -1 if not applicable.
    /// </summary>
    protected virtual int HardeningSlotIndex => -1;

    /// <summary>
    /// Gets the type-specific multiplier to apply to the base sensitivity.
    /// </summary>
    protected virtual double GetBaseSensitivityModifier() => 1;

    /// <summary>
    /// Gets the resolution modifier for the detection range formula.
    /// </summary>
    protected virtual double GetRangeModifier() => 10000;

    /// <inheritdoc />
    public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
    {
        var stats = new ComponentStats(new System.Collections.Generic.Dictionary<string, double>());

        // Calculate sensor strength
        var sensorStrength = CalculateSensorStrength(input, registry);

        // Calculate size
        var sizeHs = CalculateSensorSize(input, registry);

        // Calculate hardening
        var hardening = CalculateHardening(input, registry);

        // Calculate cost (size-dependent)
        var cost = CalculateSensorCost(input, registry, sizeHs);

        // Calculate HTK
        var htk = CalculateHtk(sizeHs);

        // Calculate crew
        var crew = CalculateCrew(sizeHs);

        // Calculate development cost
        var developmentCost = CalculateDevelopmentCost(input, registry);

        // Calculate detection range (target signature = 1000 tons)
        var range = CalculateDetectionRange(sensorStrength, sizeHs, 1000);

        stats.Set("sensor_strength", sensorStrength);
        stats.Set("range", range);
        stats.Set("hardening", hardening);
        stats.Set("size_hs", sizeHs);
        stats.Set("size_tons", HsToTons(sizeHs));
        stats.Set("htk", htk);
        stats.Set("cost", cost);
        stats.Set("crew", crew);
        stats.Set("development_cost", developmentCost);

        return stats;
    }

    /// <summary>
    /// Calculates the sensor strength using the standard formula.
    /// </summary>
    protected virtual double CalculateSensorStrength(CalculationInput input, IGameRegistry registry)
    {
        var sensitivityTechHandle = GetTechHandle(input, SensitivitySlotIndex);
        var sensitivityValue = GetTechParam(registry, sensitivityTechHandle, 1, 1);
        return sensitivityValue * GetBaseSensitivityModifier();
    }

    /// <summary>
    /// Calculates the sensor size in HS.
    /// </summary>
    protected virtual double CalculateSensorSize(CalculationInput input, IGameRegistry registry)
    {
        var sizeTechHandle = GetTechHandle(input, SizeSlotIndex);
        return GetTechParam(registry, sizeTechHandle, 1, 1);
    }

    /// <summary>
    /// Calculates the hardening value.
    /// </summary>
    protected virtual double CalculateHardening(CalculationInput input, IGameRegistry registry)
    {
        // A negative slot means the sensor has no hardening tech, and the value reported is then
        // 0.
        if (HardeningSlotIndex < 0)
        {
            return 0;
        }

        var hardenTechHandle = GetTechHandle(input, HardeningSlotIndex);
        return GetTechParam(registry, hardenTechHandle, 1, 0);
    }

    /// <summary>
    /// Calculates the detection range using the Aurora passive detection formula.
    /// </summary>
    protected double CalculateDetectionRange(double sensitivity, double sizeHs, double targetSignature)
    {
        // Range is linear in both sensitivity and size, and proportional to the square root of the
        // signature.
        return (sensitivity * sizeHs * Math.Sqrt(targetSignature)) * GetRangeModifier() / 1000;
    }

    /// <summary>
    /// Calculates the sensor cost based on desired sensor type and size.
    /// </summary>
    protected virtual double CalculateSensorCost(CalculationInput input, IGameRegistry registry, double sizeHs)
    {
        // The default cost is 2 per HS and ignores the sensor type.
        return sizeHs * 2;
    }
}

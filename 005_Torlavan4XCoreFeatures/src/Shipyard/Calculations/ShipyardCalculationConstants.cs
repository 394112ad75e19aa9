/*
 * Tuning values for shipyard upgrade cost, capacity, retooling, refit and compatibility
 * calculations. Being public const, each value is copied into every caller when it is compiled, so
 * a change takes effect only after those callers are rebuilt.
 */
namespace Torlavan4X.Core.Features.Shipyard.Calculations;

public static class ShipyardCalculationConstants
{
    public const double UpgradeCostFactor = 120.0;
    public const double CommercialOrRepairMultiplier = 0.1;
    public const double ModificationCapacityDivisor = 500.0;
    public const double ClassRateBaseSize = 100.0;
    public const double CommercialClassSizeMultiplier = 0.25;
    public const double RetoolBaseOffset = 0.5;
    public const double RetoolSlipwayFactor = 0.25;
    public const double RefitOverheadMultiplier = 0.2;
    /// <summary>
    /// Together the two bounds span 0.8 to 1.2, which is 0.2 either side of 1.0.
    /// </summary>
    public const double CompatibilityLowerBound = 0.8;
    public const double CompatibilityUpperBound = 1.2;
    public const double CompatibilityRefitCostRatio = 0.2;
}

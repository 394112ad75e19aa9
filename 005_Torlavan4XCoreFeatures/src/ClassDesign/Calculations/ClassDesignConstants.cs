/*
 * Gathers the fixed numbers used by the class design calculations in one static class. Every
 * member is a const, so C# copies its value into each assembly that uses it at compile time.
 * Changing a value means rebuilding those assemblies as well as this one.
 */
namespace Torlavan4X.Core.Features.ClassDesign.Calculations;

/// <summary>
/// Centralized constants used across the Class Design Calculations module.
/// </summary>
public static class ClassDesignConstants
{
    /// <summary>
    /// At 50 tons per HS, a 500-ton hull is 10 HS and a 1000-ton hull is 20 HS, the values of
    /// FighterThresholdHS and FACSizeThresholdHS.
    /// </summary>
    public const double TonsPerHS = 50.0;
    public const double EMMultiplier = 30.0;
    public const double TCSFloor = 0.3;
    public const double MaintEngineeringFactor = 0.04;
    public const double IFRDivisor = 72.0;
    public const double FiveYearMultiplier = 15.0;
    public const double FighterThresholdHS = 10.0;
    public const double FACSizeThresholdHS = 20.0;
    public const double MaxSpeedKmPerSec = 270000.0;
    public const int MaxArmourIterations = 10;
    public const double ArmourConvergenceDelta = 0.01;
    public const double BuildTimeMultiplier = 120.0;
    public const double BuildTimeBaseCapacity = 100.0;
    public const double CommercialSizeMultiplier = 0.25;
    public const double DefaultRaceShipBuilding = 400.0;
    public const double LoadTimeCargoMultiplier = 20.0;
    public const double LoadTimeColonistMultiplier = 10.0;
    public const double LoadTimeTroopMultiplier = 20.0;
    public const double MSPStoredFactor = 12.5;
    public const double AFRNoEngineeringFactor = 0.2;
    public const int CommercialDeploymentThresholdMonths = 3;
    public const double CommercialMinEngineeringHS = 1.0;
    public const double SensorMilitarySizeThreshold = 1.0;
    public const double MissileMilitarySizeThreshold = 1.0;
    public const double WeaponMilitarySizeThreshold = 1.0;
    public const double DcrPctNumerator = 200.0;
    public const double MaxDcrPct = 50.0;
    public const double SpeedPerHSPerEP = 1000.0;
    public const double SecondsPerHour = 3600.0;
    public const double BillionKm = 1_000_000_000.0;
    public const double BridgeRequiredTons = 500.0;
    /// <summary>
    /// Written with 1.0 and 3.0 so the division is done in double and gives about 0.333; 1 / 3 in
    /// integers would give 0.
    /// </summary>
    public const double CrewReductionExponent = 1.0 / 3.0;
    public const double ShieldRechargeTimeConstant = 300.0;
}

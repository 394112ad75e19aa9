/*
 * Defines a mutable per-entity species record: tolerances for atmosphere, gravity, temperature and
 * oxygen, plus trait scores and rate modifiers, with a factory that fills them from the Default
 * constants. Temperature and oxygen are stored as an ideal plus a tolerance, and their bounds are
 * computed on read. Gravity keeps explicit minimum and maximum fields alongside its ideal and
 * tolerance. Because default(SpeciesComponent) leaves every field at zero, callers need
 * CreateDefault to get usable values.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Economy.Components;

[ModComponent("torlavan4x.core.species")]
public struct SpeciesComponent : IComponent
{
    /// <summary>
    /// These constants are the values CreateDefault copies in. Trait scores such as militancy,
    /// xenophobia, diplomacy, expansionism and trade default to 50, and the rate modifiers default
    /// to 1.0.
    /// </summary>
    public const int DefaultBreathableGasId = 10;
    public const double DefaultDetermination = 47;
    public const double DefaultMaxPressureAtm = 4.0;
    public const double DefaultIdealGravity = 1.0;
    public const double DefaultGravityTolerance = 0.1;
    public const double DefaultMinGravity = 0.1;
    public const double DefaultMaxGravity = 1.9;
    public const double DefaultIdealTemperatureKelvin = 288.15;
    public const double DefaultTemperatureToleranceKelvin = 22;
    public const double DefaultIdealOxygenAtm = 0.21;
    public const double DefaultIdealOxygenFraction = 0.21;
    public const double DefaultMilitancy = 50;
    public const double DefaultOxygenTolerance = 0.03;
    public const double DefaultGrowthModifier = 1.0;
    public const double DefaultDensityModifier = 1.0;
    public const double DefaultResearchRateModifier = 1.0;
    public const double DefaultProductionRateModifier = 1.0;
    public const double DefaultXenophobia = 50;
    public const double DefaultDiplomacy = 50;
    public const double DefaultExpansionism = 50;
    public const double DefaultTrade = 50;

    public int BreathableGasId;
    public double Determination;

    // Atmosphere limits
    public double MaxPressure;

    // Gravity
    public double IdealGravity;
    public double GravityTolerance;
    public double MinGravity;
    public double MaxGravity;

    // Temperature (Kelvin)
    public double IdealTemperature;
    public double TemperatureTolerance;

    // Oxygen (atmospheres partial pressure)
    public double IdealOxygen;
    public double OxygenTolerance;

    // UI traits
    public double Militancy;

    // Growth & economy
    public double GrowthModifier;
    public double DensityModifier;
    public double ResearchRateModifier;
    public double ProductionRateModifier;

    // Diplomacy
    public double Xenophobia;
    public double Diplomacy;
    public double Expansionism;
    public double Trade;

    // Purely cosmetic
    public double Translation;
    public double OfficerGraduationAge;

    /// <summary>
    /// Oxygen bounds are recomputed from the ideal and tolerance on every read, so changing either
    /// field moves both limits. With the defaults this gives 0.21 - 0.03 = 0.18 and 0.21 + 0.03 =
    /// 0.24. A negative tolerance would make MinOxygen exceed MaxOxygen.
    /// </summary>
    public readonly double MinOxygen => IdealOxygen - OxygenTolerance;
    public readonly double MaxOxygen => IdealOxygen + OxygenTolerance;
    /// <summary>
    /// With the defaults the temperature band runs from 288.15 - 22 = 266.15 K to 288.15 + 22 =
    /// 310.15 K.
    /// </summary>
    public readonly double MinTemperature => IdealTemperature - TemperatureTolerance;
    public readonly double MaxTemperature => IdealTemperature + TemperatureTolerance;

    /// <summary>
    /// Sets every field from its constant except Translation and OfficerGraduationAge, which stay
    /// at zero. MinGravity and MaxGravity are assigned directly rather than derived from
    /// IdealGravity and GravityTolerance.
    /// </summary>
    public static SpeciesComponent CreateDefault() => new()
    {
        BreathableGasId = DefaultBreathableGasId,
        Determination = DefaultDetermination,
        MaxPressure = DefaultMaxPressureAtm,
        IdealGravity = DefaultIdealGravity,
        GravityTolerance = DefaultGravityTolerance,
        MinGravity = DefaultMinGravity,
        MaxGravity = DefaultMaxGravity,
        IdealTemperature = DefaultIdealTemperatureKelvin,
        TemperatureTolerance = DefaultTemperatureToleranceKelvin,
        IdealOxygen = DefaultIdealOxygenAtm,
        OxygenTolerance = DefaultOxygenTolerance,
        Militancy = DefaultMilitancy,
        GrowthModifier = DefaultGrowthModifier,
        DensityModifier = DefaultDensityModifier,
        ResearchRateModifier = DefaultResearchRateModifier,
        ProductionRateModifier = DefaultProductionRateModifier,
        Xenophobia = DefaultXenophobia,
        Diplomacy = DefaultDiplomacy,
        Expansionism = DefaultExpansionism,
        Trade = DefaultTrade
    };
}

namespace Torlavan4X.Core.Features.Terraforming;

public static class TerraformConstants
{
    // Earth physical constants for planetary approximation
    public const double EarthSurfaceAreaKm2 = 5.11187128e+8;
    /// <summary>
    /// A 365-day year: 365 * 86400 = 31,536,000 seconds, with no leap day.
    /// </summary>
    public const double SecondsPerYear = 365 * 86400;

    /// <summary>
    /// Bodies with less than 0.1 Earth gravity cannot be terraformed.
    /// </summary>
    public const double MinimumGravityForTerraform = 0.1; // earth surface gravities
    // Greenhouse effect caps
    public const double MaxGHFactor = 3.0;
    public const double MaxAGHFactor = 3.0;
    // Albedo change from hydrosphere-induced change of surface composition
    public const double IceAlbedoChangePerHydro = 0.0015;
    /// <summary>
    /// Gas identifiers must match the GasId values stored in GasEntry.
    /// </summary>
    public const int WaterVapourGasId = 5;
    public const int NitrogenGasId = 7;
    public const int OxygenGasId = 10;
    public const int AestusiumGasId = 20;
    public const double OrbitalModuleRateConstant = 50.0;
    public const double DefaultTerraformingSpeed = 100.0;
    /// <summary>
    /// Floor on surface temperature, which keeps computed temperatures above absolute zero.
    /// </summary>
    public const double MinimumSurfaceTemperatureKelvin = 1.0;
}

/*
 * Four fuel warnings, each with a numeric event code and a title, plus a warning and an error
 * colour pair.
 */
namespace Torlavan4X.Core.Features.Ship;

/// <summary>
/// Fuel warning event type codes matching Aurora's EventType for natural key dedup.
/// </summary>
public static class FuelWarningEventTypes
{
    /// <summary>
    /// Codes 111 to 114 pair by name with the four descriptions below, so adding a warning means
    /// adding both a code and a description.
    /// </summary>
    public const int OutOfFuel = 111;
    public const int LowFuel = 112;
    public const int LowFuelTanker = 113;
    public const int HarvesterFuelNearlyFull = 114;

    public const string OutOfFuelDescription = "Ship Out Of Fuel";
    public const string LowFuelDescription = "Ship Low Fuel";
    public const string LowFuelTankerDescription = "Tanker Fuel Reserve Low";
    public const string HarvesterFuelNearlyFullDescription = "Harvester Fuel Storage Nearly Full";

    /// <summary>
    /// Hex colours in #rrggbb form: one background and foreground pair for warnings and one for
    /// errors.
    /// </summary>
    public const string WarningBackgroundColor = "#2a180f";
    public const string WarningForegroundColor = "#ffbf7f";
    public const string ErrorBackgroundColor = "#2e0f0f";
    public const string ErrorForegroundColor = "#ff6666";
}

/*
 * Holds constants for two sticky low-stockpile colony warnings: numeric event type ids 270 and
 * 271, their display descriptions, and one shared hex background and foreground colour pair.
 */
namespace Torlavan4X.Core.Features.Industry;

/// <summary>
/// Sticky critical-low colony stockpile event types.
/// </summary>
public static class ColonyStockpileWarningEventTypes
{
    public const int ColonyFuelWarning = 270;
    public const int ColonyMspWarning = 271;

    public const string ColonyFuelWarningDescription = "Colony Fuel Stockpile Low";
    public const string ColonyMspWarningDescription = "Colony MSP Stockpile Low";

    public const string WarningBackgroundColor = "#2a180f";
    public const string WarningForegroundColor = "#ffbf7f";
}

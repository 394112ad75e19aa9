/*
 * Holds the fixed data for three jump-transit event kinds: completed, unexplored and failed. Each
 * kind has a numeric event type, a description and a hex background and foreground color pair.
 * Three helpers build the player-facing message for each kind from a fleet name and either a
 * destination system or a failure reason.
 */
namespace Torlavan4X.Core.Features.Ship;

internal static class TransitEventTypes
{
    public const int JumpTransitCompleted = 114;
    public const int UnexploredJumpPointTransited = 115;
    public const int JumpTransitFailed = 116;
    public const string JumpTransitCompletedDescription = "Jump Transit Completed";
    public const string UnexploredJumpPointTransitedDescription = "Unexplored Jump Point Transited";
    public const string JumpTransitFailedDescription = "Jump Transit Failed";
    /// <summary>
    /// Colors are paired by kind, one background and one foreground string for each of the three
    /// events.
    /// </summary>
    public const string TransitSuccessBackgroundColor = "#12202b";
    public const string TransitSuccessForegroundColor = "#8ed0ff";
    public const string UnexploredTransitBackgroundColor = "#1a0f2e";
    public const string UnexploredTransitForegroundColor = "#b78cff";
    public const string TransitFailureBackgroundColor = "#2a180f";
    public const string TransitFailureForegroundColor = "#ffbf7f";
    
    /// <summary>
    /// Destination names are inserted as given, with a period added at the end.
    /// </summary>
    public static string BuildTransitCompletedMessage(string fleetName, string destinationSystemName)
        => fleetName + " completed jump transit into " + destinationSystemName + ".";

    public static string BuildUnexploredTransitMessage(string fleetName, string destinationSystemName)
        => fleetName + " completed an unexplored jump transit into " + destinationSystemName + ".";

    /// <summary>
    /// The reason is inserted after a colon, and a period is added, so a reason that already ends
    /// in a period gets a second one.
    /// </summary>
    public static string BuildTransitFailureMessage(string fleetName, string reason)
        => fleetName + " could not transit: " + reason + ".";
}

/*
 * Holds the event type ids, titles, display colours and message texts for the start, completion
 * and failure of jump point stabilization.
 */
namespace Torlavan4X.Core.Features.Ship;

/// <summary>
/// Event type IDs and messages for jump point stabilization.
/// </summary>
internal static class StabilizationEventTypes
{
    /// <summary>
    /// The three outcomes use consecutive ids, each paired with the description constant and the
    /// colour pair of the same outcome below.
    /// </summary>
    public const int JumpPointStabilizationStarted = 117;
    public const int JumpPointStabilizationCompleted = 118;
    public const int JumpPointStabilizationFailed = 119;

    public const string JumpPointStabilizationStartedDescription = "Jump Point Stabilization Started";
    public const string JumpPointStabilizationCompletedDescription = "Jump Point Stabilization Completed";
    public const string JumpPointStabilizationFailedDescription = "Jump Point Stabilization Failed";

    /// <summary>
    /// Each outcome has a background and foreground colour, given as hex strings.
    /// </summary>
    public const string StartBackgroundColor   = "#18211a";
    public const string StartForegroundColor   = "#91d29f";
    public const string CompletionBackgroundColor = "#11251f";
    public const string CompletionForegroundColor = "#86e6c5";
    public const string FailureBackgroundColor = "#2a1414";
    public const string FailureForegroundColor = "#e69a9a";

    public static string BuildStartMessage(string fleetName, string jumpPointName) =>
        $"{fleetName} began stabilizing {jumpPointName}.";

    public static string BuildCompletionMessage(string fleetName, string jumpPointName) =>
        $"{fleetName} completed jump point stabilization at {jumpPointName}.";

    /// <summary>
    /// The failure text always names a missing stabilization module as the cause, whatever the
    /// caller's actual reason for failing.
    /// </summary>
    public static string BuildFailureMessage(string fleetName, string jumpPointName) =>
        $"{fleetName} could not stabilize {jumpPointName}: no ship in the fleet has a jump point stabilization module.";
}

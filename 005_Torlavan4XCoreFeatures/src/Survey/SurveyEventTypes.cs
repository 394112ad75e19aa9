/*
 * Collects the numeric ids, display names and colour pairs for five survey event kinds, and builds
 * the player-facing message text for each kind. All five ids are in the set that
 * SupportsEventLogNavigation checks, so it returns true for each of them and false for any other
 * id.
 */
namespace Torlavan4X.Core.Features.Survey;

/// <summary>
/// Event type constants for survey events.
/// </summary>
internal static class SurveyEventTypes
{
    public const int GeologicalSurveyComplete = 104;
    public const int GravitationalSurveyLocationComplete = 105;
    public const int JumpPointDiscovered = 106;
    public const int SystemGravitationalSurveyComplete = 107;
    public const int MineralDepositsDiscovered = 108;

    public const string GeologicalSurveyCompleteDescription = "Geological Survey Complete";
    public const string GravitationalSurveyLocationCompleteDescription = "Gravitational Survey Location Complete";
    public const string JumpPointDiscoveredDescription = "Jump Point Discovered";
    public const string SystemGravitationalSurveyCompleteDescription = "System Gravitational Survey Complete";
    public const string MineralDepositsDiscoveredDescription = "Mineral Deposits Discovered";

    public const string SurveyCompleteBackgroundColor = "#12202b";
    public const string SurveyCompleteForegroundColor = "#8ed0ff";

    public const string JumpPointBackgroundColor = "#1a0f2e";
    public const string JumpPointForegroundColor = "#b78cff";

    public const string SystemCompleteBackgroundColor = "#0f2018";
    public const string SystemCompleteForegroundColor = "#54b27f";

    public const string MineralDiscoveryBackgroundColor = "#24180d";
    public const string MineralDiscoveryForegroundColor = "#f4c27a";

    /// <summary>
    /// A count of zero or below reports that no minerals were found; otherwise the noun is
    /// pluralised unless the count is exactly 1, so 3 gives "3 deposits found."
    /// </summary>
    public static string BuildGeoSurveyCompletionMessage(string bodyName, int depositCount)
    {
        if (depositCount <= 0)
        {
            return $"Geological survey of {bodyName} complete: no minerals found.";
        }

        return $"Geological survey of {bodyName} complete: {depositCount} deposit{(depositCount == 1 ? string.Empty : "s")} found.";
    }

    /// <summary>
    /// locationIndex is zero-based but is shown one-based, so index 0 reads as Survey Location 1.
    /// </summary>
    public static string BuildGravSurveyLocationCompletionMessage(int locationIndex)
    {
        return $"Gravitational survey of Survey Location {locationIndex + 1} complete.";
    }

    /// <summary>
    /// The same one-based shift applies here, so index 4 is shown as survey location 5.
    /// </summary>
    public static string BuildJumpPointDiscoveryMessage(int locationIndex, string systemName)
    {
        return $"Jump point discovered at survey location {locationIndex + 1} in {systemName}.";
    }

    public static string BuildSystemGravSurveyCompletionMessage(string systemName)
    {
        return $"Gravitational survey of {systemName} complete.";
    }

    /// <summary>
    /// An empty list falls back to a generic sentence. Otherwise each deposit becomes its name, its
    /// amount with group separators and its accessibility to one decimal, and the parts are joined
    /// with five spaces; in an English culture, an amount of 12345 with accessibility 0.72 gives
    /// "12,345  Acc 0.7".
    /// </summary>
    public static string BuildMineralDiscoveryMessage(string bodyName, IReadOnlyList<MineralDepositInfo> deposits)
    {
        if (deposits.Count == 0)
        {
            return $"Mineral deposits discovered on {bodyName}.";
        }

        var parts = new List<string>(deposits.Count);
        foreach (var deposit in deposits)
        {
            parts.Add($"{deposit.Name}: {deposit.Amount:0,0}  Acc {deposit.Accessibility:0.0}");
        }

        return $"Minerals discovered on {bodyName}:   {string.Join("     ", parts)}";
    }

    public static bool SupportsEventLogNavigation(int eventTypeId)
    {
        return NavigableEventTypes.Contains(eventTypeId);
    }

    /// <summary>
    /// Static field initializers run before any static member is first used, so the set is
    /// populated before SupportsEventLogNavigation can read it.
    /// </summary>
    private static readonly HashSet<int> NavigableEventTypes = new()
    {
        GeologicalSurveyComplete,
        GravitationalSurveyLocationComplete,
        JumpPointDiscovered,
        SystemGravitationalSurveyComplete,
        MineralDepositsDiscovered
    };

    /// <summary>
    /// Value carrier for one deposit line in BuildMineralDiscoveryMessage.
    /// </summary>
    public readonly record struct MineralDepositInfo(string Name, double Amount, double Accessibility);
}

/*
 * Immutable value types holding a fleet's survey rates and speed, the result of a survey order
 * command, display text for an order's validity, and survey progress readouts.
 */
namespace Torlavan4X.Core.Features.Survey;

internal readonly record struct FleetSurveyCapability(
    double GeoPointsPerHour,
    double GravPointsPerHour,
    int MaxSpeed)
{
    /// <summary>
    /// A rate of zero or below counts as having no geo survey ability, and HasGrav applies the same
    /// rule to the grav rate.
    /// </summary>
    public bool HasGeo => GeoPointsPerHour > 0;
    public bool HasGrav => GravPointsPerHour > 0;
}

internal readonly record struct SurveyOrderCommandResult(
    bool Success,
    string Message,
    bool WarningToast = false);

internal readonly record struct SurveyOrderValidity(
    string Text,
    string Tooltip,
    params string[] Classes)
{
    /// <summary>
    /// Because this property is expression-bodied, each read builds a new instance with a dash, an
    /// empty tooltip and the single muted class.
    /// </summary>
    public static SurveyOrderValidity NotApplicable => new SurveyOrderValidity(
        Text: "—",
        Tooltip: string.Empty,
        Classes: new[] { "ps-text-muted" });
}

internal readonly record struct SurveyProgressStatus(
    string Title,
    string ProgressText,
    string EtaText,
    double Percent);

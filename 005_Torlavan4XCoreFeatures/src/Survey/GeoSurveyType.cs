namespace Torlavan4X.Core.Features.Survey;

/// <summary>
/// The kind of survey an ActiveSurveyOrderComponent carries in its SurveyType byte.
/// </summary>
public enum GeoSurveyType
{
    Geological = 1,
    Gravitational = 2
}

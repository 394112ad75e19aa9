/*
 * Component storing a single points total that a geological survey requires.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Survey.Components;

[ModComponent("torlavan4x.core.geo_survey_state")]
public struct GeoSurveyStateComponent : IComponent
{
    public double PointsRequired;
}

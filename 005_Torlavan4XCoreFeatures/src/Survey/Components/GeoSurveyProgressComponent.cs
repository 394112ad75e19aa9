/*
 * Component tracking one faction's geological survey of one body, keyed by both entity ids, with
 * accumulated points and a completion flag.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Survey.Components;

[ModComponent("torlavan4x.core.geo_survey_progress")]
public struct GeoSurveyProgressComponent : IComponent
{
    public long FactionEntityId;
    public long BodyEntityId;
    public double PointsAccumulated;
    public bool Completed;
}

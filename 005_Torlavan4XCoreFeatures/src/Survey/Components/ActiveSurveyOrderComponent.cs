/*
 * Component for a survey order in progress: a byte survey type code, the target entity id and the
 * points needed to finish.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Survey.Components;

[ModComponent("torlavan4x.core.active_survey_order")]
public struct ActiveSurveyOrderComponent : IComponent
{
    public byte SurveyType;
    public long TargetEntityId;
    public double PointsRequired;
}

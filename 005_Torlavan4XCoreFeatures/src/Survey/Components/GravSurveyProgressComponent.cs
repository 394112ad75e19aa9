/*
 * Progress of one faction on one gravitational survey location: it pairs the faction and location
 * ids with the accumulated points and a completion flag.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Survey.Components;

[ModComponent("torlavan4x.core.grav_survey_progress")]
public struct GravSurveyProgressComponent : IComponent
{
    public long FactionEntityId;
    public long LocationEntityId;
    public double PointsAccumulated;
    public bool Completed;
}

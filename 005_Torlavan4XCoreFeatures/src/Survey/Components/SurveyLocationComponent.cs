/*
 * A numbered survey location within a system, with its X and Y position and a ring number.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Survey.Components;

[ModComponent("torlavan4x.core.survey_location")]
public struct SurveyLocationComponent : IComponent
{
    public int LocationIndex;
    public long SystemEntityId;
    public double X;
    public double Y;
    public int RingNumber;
}

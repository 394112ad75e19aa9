/*
 * Per-faction gravitational survey summary for one system, with a count of the locations surveyed
 * and a flag marking the whole system complete.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Survey.Components;

[ModComponent("torlavan4x.core.grav_survey_system_state")]
public struct GravSurveySystemStateComponent : IComponent
{
    public long FactionEntityId;
    public long SystemEntityId;
    public int LocationsSurveyed;
    public bool SurveyComplete;
}

/*
 * One faction's record for one jump point, with separate flags for explored, charted and military
 * restricted.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Survey.Components;

[ModComponent("torlavan4x.core.jump_point_survey_state")]
public struct JumpPointSurveyState : IComponent
{
    public long FactionEntityId;
    public long JumpPointEntityId;
    public bool Explored;
    public bool Charted;
    public bool MilitaryRestricted;
}

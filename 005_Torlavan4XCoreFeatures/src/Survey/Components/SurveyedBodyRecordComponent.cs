/*
 * Record pairing a faction id with a body id and holding no other data.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Survey.Components;

[ModComponent("torlavan4x.core.surveyed_body_record")]
public struct SurveyedBodyRecordComponent : IComponent
{
    public long FactionEntityId;
    public long BodyEntityId;
}

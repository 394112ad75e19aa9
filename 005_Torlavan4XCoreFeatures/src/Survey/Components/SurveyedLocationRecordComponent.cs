/*
 * Record pairing a faction id with a location id and holding no other data.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Survey.Components;

[ModComponent("torlavan4x.core.surveyed_location_record")]
public struct SurveyedLocationRecordComponent : IComponent
{
    public long FactionEntityId;
    public long LocationEntityId;
}

/*
 * Records that one faction has banned one body, with both held as raw long ids.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("torlavan4x.core.banned_body_record")]
public struct BannedBodyRecordComponent : IComponent
{
    public long FactionEntityId;
    public long BodyEntityId;
}

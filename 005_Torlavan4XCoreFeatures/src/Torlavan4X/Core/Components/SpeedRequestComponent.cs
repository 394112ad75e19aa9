/*
 * Records one player's requested game speed and the timestamp of the request.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.speed_request")]
public struct SpeedRequestComponent : IComponent
{
    public FixedString32 PlayerId;
    public double RequestedSpeed;
    public long RequestTimestamp;
}

/*
 * Places a text label at X,Y on the map with an ARGB colour and an owning race id.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("torlavan4x.core.map_label")]
public struct MapLabelComponent : IComponent
{
    public FixedString128 Text;
    public double X;
    public double Y;
    public int ColorArgb;
    public long OwnerRaceId;
}

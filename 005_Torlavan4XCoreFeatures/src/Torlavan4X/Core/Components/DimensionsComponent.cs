/*
 * Holds one value: a diameter in kilometres.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.dimensions")]
public struct DimensionsComponent : IComponent
{
    public double DiameterInKm;
}

/*
 * Holds one value, the total atmospheric pressure measured in atmospheres.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Terraforming.Components;

// Per-body atmosphere component.
[ModComponent("torlavan4x.core.atmosphere")]
public struct AtmosphereComponent : IComponent
{
    public double TotalPressureAtm;
}

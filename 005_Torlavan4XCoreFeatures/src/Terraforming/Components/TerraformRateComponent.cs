/*
 * Terraforming rates from ground and module sources, an effective rate and an annual capacity in
 * atmospheres.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Terraforming.Components;

[ModComponent("torlavan4x.core.terraform_rate")]
public struct TerraformRateComponent : IComponent
{
    public double GroundRate;
    public double ModuleRate;
    public double EffectiveRate;
    public double AnnualCapacityAtm;
}

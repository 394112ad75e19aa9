/*
 * Terraforming goal: a target gas id, whether to add or remove that gas, a target pressure level
 * and an automatic flag.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Terraforming.Components;

[ModComponent("torlavan4x.core.terraform_target")]
public struct TerraformTargetComponent : IComponent
{
    public int TargetGasId;
    public TerraformMode Mode;
    public double TargetAtmLevel;
    public bool AutoTerraform;
}

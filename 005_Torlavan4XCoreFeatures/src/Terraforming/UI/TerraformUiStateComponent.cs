/*
 * Holds the terraforming panel's selection as a component. CreateDefault gives add mode with no
 * gas selected (id 0), a target of 0 atm, auto terraforming off and no target set.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;


namespace Torlavan4X.Core.Features.Terraforming.UI;

[ModComponent("torlavan4x.core.terraform_ui_state")]
public struct TerraformUiStateComponent : IComponent
{
    public int SelectedGasId;
    public bool IsAddMode;
    public double TargetAtm;
    public bool AutoTerraform;
    public bool HasTerraformTarget;

    public static TerraformUiStateComponent CreateDefault()
    {
        return new TerraformUiStateComponent
        {
            SelectedGasId = 0,
            IsAddMode = true,
            TargetAtm = 0.0,
            AutoTerraform = false,
            HasTerraformTarget = false
        };
    }
}

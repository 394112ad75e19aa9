using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.GroundCombat.Components;

/// <summary>
/// STO (Surface-To-Orbit) Ground Unit Fire Control state: targeting mode and firing distribution.
/// </summary>
[ModComponent("torlavan4x.core.ground_sto_fire_control")]
public struct GroundStoFireControl : IComponent
{
    /// <summary>
    /// The fire distribution is limited to 1–5, matching the element-level field.
    /// </summary>
    public StoTargetingMode TargetingMode;
    public int FireDistribution;            // 1-5
}

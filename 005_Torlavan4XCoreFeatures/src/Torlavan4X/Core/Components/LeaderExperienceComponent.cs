/*
 * Holds a leader's total experience and progress toward a threshold, as floats.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.leader_experience")]
public struct LeaderExperienceComponent : IComponent
{
    public float TotalExperience;
    public float ExperienceProgress;
    public float ExperienceThreshold;
}

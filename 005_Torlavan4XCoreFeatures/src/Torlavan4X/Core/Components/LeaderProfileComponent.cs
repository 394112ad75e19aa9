/*
 * Holds a leader's background: homeworld and education colony, commission time in seconds, health
 * risk, and promotion and story flags.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.leader_profile")]
public struct LeaderProfileComponent : IComponent
{
    public EntityId HomeworldId;
    public EntityId EducationColonyId;
    public double CommissionDateSeconds;
    public int HealthRisk;
    public bool DoNotPromote;
    public bool StoryCharacter;
}

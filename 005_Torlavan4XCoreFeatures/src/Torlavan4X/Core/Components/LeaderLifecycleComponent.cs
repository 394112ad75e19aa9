/*
 * Tracks a leader's age in years and seconds, retirement age, retired and deceased flags, death
 * cause, captor and time since death.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.leader_lifecycle")]
public struct LeaderLifecycleComponent : IComponent
{
    public int Age;
    public double AgeSeconds;
    public int RetirementAge;
    public bool IsRetired;
    public bool IsDeceased;
    public LeaderDeathCause DeathCause;
    public EntityId CapturedByEmpire;
    public double TimeSinceDeathSeconds;
}

/*
 * On each update with positive DeltaTime, lowers every WeaponRecharge's remaining seconds by the
 * elapsed time, never going below zero. A zero or negative DeltaTime leaves all timers unchanged.
 */
using Torlavan.Api;
using Torlavan4X.Core.Features.Combat.Components;

namespace Torlavan4X.Core.Features.Combat.Systems;

/// <summary>Counts down each weapon's remaining recharge time by the elapsed seconds.</summary>
[RunOrder(-70)]
public sealed class WeaponRechargeSystem : ISystem
{
    public void Update(IWorld world, GameTime time)
    {
        if (time.DeltaTime <= 0.0)
        {
            return;
        }

        world.ForEach<WeaponRecharge>((EntityId _, ref WeaponRecharge recharge) =>
        {
            // Timers already at or below zero are normalized to exactly 0.
            if (recharge.RechargeRemainingSeconds <= 0.0)
            {
                recharge.RechargeRemainingSeconds = 0.0;
                return;
            }

            // Clamping stops an overshoot from going negative. For example, 0.3 seconds remaining
            // with a DeltaTime of 0.5 becomes 0.
            recharge.RechargeRemainingSeconds = Math.Max(0.0, recharge.RechargeRemainingSeconds - time.DeltaTime);
        });
    }
}

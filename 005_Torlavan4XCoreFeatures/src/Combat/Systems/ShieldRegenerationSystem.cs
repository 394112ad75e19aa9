using Torlavan.Api;
using Torlavan4X.Core.Features.Combat.Components;

namespace Torlavan4X.Core.Features.Combat.Systems;

/// <summary>
/// Recharges raised shields by their recharge rate per elapsed second, up to their maximum
/// strength. Lowered shields stay down and do not recharge.
/// </summary>
[RunOrder(-75)]
public sealed class ShieldRegenerationSystem : ISystem
{
    public void Update(IWorld world, GameTime time)
    {
        // A zero or negative step, such as while paused, leaves every shield unchanged.
        if (time.DeltaTime <= 0.0)
        {
            return;
        }

        world.ForEach<ShipShieldState>((EntityId _, ref ShipShieldState shield) =>
        {
            if (!shield.ShieldsRaised || shield.RechargeRate <= 0.0 || shield.CurrentStrength >= shield.MaxStrength)
            {
                return;
            }

            // For example, 95 of 100 with a rate of 2 per second over 5 seconds gives 100, not 105.
            shield.CurrentStrength = Math.Min(shield.MaxStrength, shield.CurrentStrength + shield.RechargeRate * time.DeltaTime);
        });
    }
}

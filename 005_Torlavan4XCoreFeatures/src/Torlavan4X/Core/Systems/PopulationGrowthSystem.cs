using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;

namespace Torlavan4X.Core.Systems;

/// <summary>Daily logistic growth for planet <see cref="PopulationComponent"/>s.
/// Uses <see cref="PopulationGrowthRules"/> to derive <c>r</c> from
/// colonist demand and medical consumption rates relative to the
/// planet's life area. See that class for the math.</summary>
[ModSystem(SystemGroup.PreSimulation)]
public class PopulationGrowthSystem : ISystem
{
    /// <summary>
    /// Uses a 365.25-day year, unlike the 365-day default period in OrbitSystem.
    /// </summary>
    private const double YearSeconds = 365.25 * 24.0 * 3600.0;

    public void Update(IWorld world, GameTime time)
    {
        double dt = time.DeltaTime;
        if (dt <= 0) return;

        var years = dt / YearSeconds;

        world.ForEach<PopulationComponent>((EntityId entityId, ref PopulationComponent pop) =>
        {
            // Adding the carried fraction lets growth below one person per tick build up across
            // ticks instead of being lost.
            var accumulated = pop.Count + pop.GrowthAccumulator;
            if (accumulated <= 0)
            {
                pop.Count = 0;
                pop.GrowthAccumulator = 0;
                return;
            }

            var entity = world.GetEntity(entityId);
            var r = PopulationGrowthRules.ComputeAnnualGrowthRate(world, entity, accumulated);

            var nextValue = accumulated * (1.0 + r * years);
            nextValue = Math.Max(0, nextValue);

            // Only whole people go into Count; the remainder, e.g. 0.4 of 100.4, carries to the
            // next tick.
            var floored = Math.Floor(nextValue);
            // At or above long.MaxValue the cast would overflow, so the count is clamped and the
            // fraction dropped.
            if (floored >= long.MaxValue)
            {
                pop.Count = long.MaxValue;
                pop.GrowthAccumulator = 0;
                return;
            }

            pop.Count = (long)floored;
            pop.GrowthAccumulator = nextValue - floored;
        });
    }
}

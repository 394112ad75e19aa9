/*
 * Every time accumulated simulation time crosses an eight-hour cycle, this recomputes each
 * deposit's Accessibility from its OriginalAccessibility and the share of reserves left. The value
 * is rebuilt from the original each time rather than reduced from the current one, so several
 * cycles completing in one update give the same result as one.
 */
using System;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Mining.Components;

namespace Torlavan4X.Core.Features.Mining.Systems;

/// <summary>
/// Degrades deposit <see cref="MineralDepositComponent.Accessibility"/> as mineral reserves drop below thresholds.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
public sealed class AccessibilityDegradationSystem : ISystem
{
    private const double SecondsPerCycle = 28800; // 8 hours.
    private double _accumulatedTime;

    public void Update(IWorld world, GameTime time)
    {
        double delta = time.DeltaTime;
        if (delta <= 0)
        {
            return;
        }

        _accumulatedTime += delta;
        double completedCycles = Math.Floor(_accumulatedTime / SecondsPerCycle);
        if (completedCycles <= 0)
        {
            return;
        }

        // Only whole cycles are removed, so the leftover carries over; e.g. 30000 seconds gives
        // one cycle and keeps 1200 for the next update.
        _accumulatedTime -= completedCycles * SecondsPerCycle;

        world.ForEach((EntityId _, ref MineralDepositComponent dep) =>
        {
            // Deposits with no recorded original amount are skipped, which also keeps the ratio
            // below from dividing by zero.
            if (dep.OriginalAmount <= 0)
            {
                return;
            }

            double depletionRatio = dep.CurrentAmount / dep.OriginalAmount;
            // Half or more left restores the clamped original, e.g. 6000 of 10000 remaining.
            if (depletionRatio >= 0.5)
            {
                dep.Accessibility = Math.Clamp(dep.OriginalAccessibility, 0.0, 1.0);
                return;
            }

            // Bands by remaining share: 0.40 falls in band 0, 0.20 in band 2, and anything below
            // 0.12 in band 4.
            int thresholdIndex = depletionRatio >= 33.0 / 100.0 ? 0
                           : depletionRatio >= 25.0 / 100.0 ? 1
                           : depletionRatio >= 17.0 / 100.0 ? 2
                           : depletionRatio >= 12.0 / 100.0 ? 3
                           : 4;

            double anchored = Math.Clamp(dep.OriginalAccessibility, 0.0, 1.0);
            double loAtThreshold = thresholdIndex switch { 0 => 95.0 / 100.0, 1 => 80.0 / 100.0, 2 => 81.0 / 100.0, 3 => 77.0 / 100.0, _ => 70.0 / 100.0 };
            double hiAtThreshold = thresholdIndex switch { 0 => 88.0 / 100.0, 1 => 77.0 / 100.0, 2 => 76.0 / 100.0, 3 => 76.0 / 100.0, _ => 65.0 / 100.0 };
            // Originals from 0.6 to 1.0 map t from 0 to 1; e.g. original 0.8 in band 0 gives t
            // 0.5, scale 0.915 and accessibility 0.732.
            double t = (anchored - 0.60) / 0.40;
            if (t < 0)
            {
                t = 0;
            }
            else if (t > 1)
            {
                t = 1;
            }
            double scale = loAtThreshold + (hiAtThreshold - loAtThreshold) * t;
            dep.Accessibility = Math.Clamp(anchored * scale, 0.0, 1.0);
        });
    }
}

/*
 * Warhead damage helpers. Laser damage grows with the square root of thermal strength times
 * detonation range, and a design's warhead strength is split evenly over at least one warhead.
 */
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;

namespace Torlavan4X.Core.Features.Combat.Systems;

internal static class MissileWarheadResolution
{
    internal static double ResolveLaserWarheadDamage(double thermalStrength, double detonationRangeKm)
    {
        if (thermalStrength <= 0d || detonationRangeKm <= 0d)
            return 0d;

        return Math.Sqrt(thermalStrength * detonationRangeKm) * 250_000d;
    }

    /// <summary>
    /// A MultipleWarheads value of zero or less counts as one hit.
    /// </summary>
    internal static int ResolveWarheadHitCount(in OrdnanceDesign design)
        => Math.Max(1, design.MultipleWarheads);

    internal static double ResolvePerWarheadDamage(in OrdnanceDesign design)
    {
        int hitCount = ResolveWarheadHitCount(design);
        return hitCount > 0
            ? design.WarheadStrength / hitCount
            : 0d;
    }
}

/*
 * Prices retooling a shipyard: the refit cost is capped, then multiplied by (0.5 + 0.25 per
 * slipway) × shipyardOps. The cap is the smaller of build cost and hull size when both are
 * positive, else whichever is positive, else 0. With 2 slipways, ops 1, refit 800, build cost 600
 * and hull 619, the result is 600 × 1.0 = 600. A non-positive refit cost, ops, coefficient or cap
 * yields 0.
 */
using System;
using Torlavan4X.Core.Features.Shipyard.Components;

namespace Torlavan4X.Core.Features.Shipyard.Calculations;

public static class ShipyardRetoolCost
{
    public static double Compute(ref Shipyard.Components.Shipyard shipyard, double shipyardOps, double refitCost, double newClassTotalBP, int newClassHullSize)
    {
        if (refitCost <= 0 || shipyardOps <= 0)
        {
            return 0;
        }

        double slipwayCoefficient = (0.5 + shipyard.Slipways * 0.25) * shipyardOps;
        if (slipwayCoefficient <= 0)
        {
            return 0;
        }

        double cap = ResolveRetoolCap(newClassTotalBP, newClassHullSize);
        if (cap <= 0)
        {
            return 0;
        }

        return Math.Min(refitCost, cap) * slipwayCoefficient;
    }

    internal static double ResolveRetoolCap(double newClassTotalBP, int newClassHullSize)
    {
        bool hasBp = newClassTotalBP > 0;
        bool hasHull = newClassHullSize > 0;

        if (hasBp && hasHull)
        {
            return Math.Min(newClassTotalBP, newClassHullSize);
        }

        if (hasHull)
        {
            return newClassHullSize;
        }

        return hasBp ? newClassTotalBP : 0;
    }
}

/*
 * Prices a refit from component diffs. Material cost sums amount × build cost over entries where
 * both are positive. Labour adds 20%, and redesign adds material scaled by the relative size
 * change. With material 100 and size 10 → 12 the result is 100 + 20 + 20 = 140. An empty diff
 * list, or one with no positive material, costs 0, and a non-positive original size skips the
 * redesign term.
 */
using System;
using System.Collections.Generic;

namespace Torlavan4X.Core.Features.Shipyard.Calculations;

public static class ShipyardRefitCost
{
    public static double Compute(IList<ComponentDiff> diffs, double originalClassSize, double newClassSize, double newClassTotalBP)
    {
        if (diffs.Count == 0)
        {
            return 0;
        }

        double newMaterialCost = 0;
        for (int i = 0; i < diffs.Count; i++)
        {
            ComponentDiff diff = diffs[i];
            if (diff.AdditionalAmount <= 0 || diff.BuildCost <= 0)
            {
                continue;
            }

            newMaterialCost += diff.AdditionalAmount * diff.BuildCost;
        }

        if (newMaterialCost <= 0)
        {
            return 0;
        }

        double redesignCost = 0;
        if (originalClassSize > 0)
        {
            redesignCost = Math.Abs(newClassSize - originalClassSize) / originalClassSize * newMaterialCost;
        }

        double labourCost = newMaterialCost * 0.2;
        return newMaterialCost + labourCost + redesignCost;
    }
}

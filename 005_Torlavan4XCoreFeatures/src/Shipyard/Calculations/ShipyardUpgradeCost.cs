/*
 * Prices shipyard upgrades as a per-type base cost times shipyardOps, cut to a tenth for
 * commercial yards. Adding a slipway scales with capacity, so 2000 gives 480. Capacity steps scale
 * with slipways: Add1000 with 3 slipways and ops 1.5 gives 720 × 1.5 = 1080, or 108 if commercial.
 * Continual costs 0.
 */
using System;
using Torlavan4X.Core.Features.Shipyard.Components;

namespace Torlavan4X.Core.Features.Shipyard.Calculations;

public static class ShipyardUpgradeCost
{
    public static double Compute(ShipyardUpgradeType type, int capacity, int slipways, double shipyardOps, bool isCommercial)
    {
        // This check runs before the switch, so non-positive ops return 0 even for Retool or
        // unknown types, which would otherwise throw.
        if (shipyardOps <= 0)
        {
            return 0;
        }

        double axialCost = type switch
        {
            ShipyardUpgradeType.AddSlipway => capacity / 500.0 * 120,
            ShipyardUpgradeType.Add500 => slipways * 120,
            ShipyardUpgradeType.Add1000 => slipways * 120 * 2,
            ShipyardUpgradeType.Add2000 => slipways * 120 * 4,
            ShipyardUpgradeType.Add5000 => slipways * 120 * 10,
            ShipyardUpgradeType.Add10000 => slipways * 120 * 20,
            ShipyardUpgradeType.CustomCapacity => slipways * 120,
            ShipyardUpgradeType.Continual => 0,
            ShipyardUpgradeType.Retool => throw new InvalidOperationException("Retool cost is computed by ShipyardRetoolCost."),
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };

        if (axialCost <= 0)
        {
            return 0;
        }

        double bc = axialCost * shipyardOps;
        if (isCommercial)
        {
            bc *= 0.1;
        }

        return bc;
    }
}

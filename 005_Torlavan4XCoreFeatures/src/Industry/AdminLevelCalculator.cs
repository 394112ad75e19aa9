/*
 * Computes a colony's admin level and the radius derived from it. ComputeAdminLevel adds the
 * colony's population, its thermal signature and a weight summed over every shipyard linked to the
 * colony, then maps the scaled total onto levels 0 to 5. ComputeRadius turns such a level into a
 * small radius.
 */
using System;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Features.Sensors.Components;

namespace Torlavan4X.Core.Features.Industry;

internal static class AdminLevelCalculator
{
    public static int ComputeAdminLevel(IWorld world, IEntityRef colony)
    {
        double populationMillions = colony.Has<PopulationComponent>()
            ? Math.Max(0, colony.Get<PopulationComponent>().Count + colony.Get<PopulationComponent>().GrowthAccumulator)
            : 0;
        double thermalSignature = colony.Has<ColonySignature>()
            ? Math.Max(0, (double)colony.Get<ColonySignature>().Thermal)
            : 0;
        double shipyardWeight = ComputeShipyardWeight(world, colony.Id);

        // Each shipyard weight unit counts as 20 population units, and the sum is scaled by 5, so
        // a sum of 1500 gives 7500 here.
        double weightedUnits = (populationMillions + shipyardWeight * 20.0 + thermalSignature) * 5.0;
        if (weightedUnits <= 0)
            return 0;

        // Each 5000 weighted units (a sum of 1000) is one level, rounded up: 7500 gives 2, and any
        // sum above 4000 is capped at 5.
        return (int)Math.Min(5, Math.Ceiling(weightedUnits / 5000.0));
    }

    public static int ComputeRadius(int level)
    {
        if (level <= 0)
            return 0;

        // Radius grows with the bit length of the level: 1 gives 1, 2 and 3 give 2, 4 and 5 give
        // 3.
        return (int)Math.Floor(Math.Log2(level)) + 1;
    }

    internal static double ComputeShipyardWeight(IWorld world, EntityId colonyId)
    {
        double total = 0;
        world.ForEach<Features.Shipyard.Components.Shipyard>((_, ref shipyard) =>
        {
            if (shipyard.ColonyId != colonyId)
                return;

            int slipways = Math.Max(0, shipyard.Slipways);
            int capacity = Math.Max(0, shipyard.Capacity);
            // A naval yard with 10 slipways of capacity 1000 adds 10 × 1000 × 0.00025 = 2.5, which
            // is worth 50 population units above; other types add nothing.
            double shipyardFactor = shipyard.Type switch
            {
                ShipyardType.Naval => 0.00025,
                ShipyardType.Commercial => 0.000025,
                _ => 0.0
            };
            total += slipways * capacity * shipyardFactor;
        });

        return total;
    }
}

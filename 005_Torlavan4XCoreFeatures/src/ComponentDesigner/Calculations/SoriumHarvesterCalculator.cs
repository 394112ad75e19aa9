/*
 * Computes a sorium harvester's stats from nothing but the size value at key 0, which defaults to
 * 1 HS. No tech selections are read. Every stat is a linear or square-root function of that size.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations
{
    public sealed class SoriumHarvesterCalculator : CalculatorBase
    {
        public const string CalculationId = "sorium_harvester";

        private const double DefaultSize = 1.0;
        private const double TonsPerHs = 50.0;
        private const double CostPerHs = 3.0;
        private const double DevelopmentCostPerHs = 15.0;
        private const double FuelHarvesterRatePerHs = 20000.0;

        public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
        {
            var stats = new ComponentStats(new Dictionary<string, double>());

            double size = input.EffectiveVirtualValues.TryGetValue(0, out var s) ? s : DefaultSize;

            stats.Set("size_hs", size);
            stats.Set("size_tons", size * TonsPerHs);
            // Both htk and crew are clamped to at least 1; at size 1, crew is max(1, floor(0.05))
            // = 1.
            stats.Set("htk", Math.Max(1, (int)Math.Floor(Math.Sqrt(size))));
            stats.Set("cost", size * CostPerHs);
            stats.Set("crew", Math.Max(1, (int)Math.Floor(size / 20.0)));
            stats.Set("development_cost", size * DevelopmentCostPerHs);
            
            // Fuel Harvester modules are always 1 and scale by size
            stats.Set("fuel_harvester_modules", 1.0);
            stats.Set("fuel_harvester_rate", size * FuelHarvesterRatePerHs);
            // The material needs split the size evenly, so size 1 asks for 0.5 duranium and 0.5
            // corbomite.
            stats.Set("mat_duranium", size / 2.0);
            stats.Set("mat_corbomite", size / 2.0);

            return stats;
        }

        public override double CalculateDevelopmentCost(CalculationInput input, IGameRegistry registry)
        {
            // Repeats the size lookup and cost formula from Calculate without building any stats,
            // so the two must be changed together.
            double size = input.EffectiveVirtualValues.TryGetValue(0, out var s) ? s : DefaultSize;
            return size * DevelopmentCostPerHs;
        }
    }
}

/*
 * Derives a thermal sensor's stats from three tech slots and an optional size override at virtual
 * key 1. The slot 0 tech supplies the size rating and a research factor, the slot 1 tech the
 * default size, and the slot 2 tech the hardening values. Strength is size times rating, and cost,
 * development cost and the ranges all follow from it. CalculateDevelopmentCost repeats these
 * lookups and the development formula rather than calling Calculate.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations
{
    public sealed class ThermalSensorCalculator : CalculatorBase
    {
        public const string CalculationId = "sensor_thermal";

        public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
        {
            var stats = new ComponentStats(new Dictionary<string, double>());

            double sizeRating = GetTechParam(registry, GetTechHandle(input, 0), 1, 5.0);
            
            // A virtual value at key 1 takes precedence over the size parameter of the slot 1
            // tech.
            double size = input.EffectiveVirtualValues.TryGetValue(1, out var s) ? s : GetTechParam(registry, GetTechHandle(input, 1), 1, 1.0);
            
            double hardeningFactor = GetTechParam(registry, GetTechHandle(input, 2), 1, 100.0);
            double hardeningRating = GetTechParam(registry, GetTechHandle(input, 2), 2, 1.0);
            double resFactor = GetTechParam(registry, GetTechHandle(input, 0), 2, 100.0);

            double strength = size * sizeRating;
            double size_hs = size;
            // Sizes below 1 HS get 0 htk rather than being rounded up to 1.
            int htk = (size_hs >= 1.0) ? 1 : 0;
            double cost = Math.Round(strength * hardeningRating, 1);
            
            int size_tons = (int)Math.Round(size * 50.0);
            int crew = (int)Math.Round(size * 2.0);
            // With size 1 and rating 5, strength is 5, cost is 5, and dev = floor(sqrt(25000) ×
            // 100 / 100) = 158; a cost of zero or less gives 0.
            int dev = (cost > 0) ? (int)Math.Floor(Math.Sqrt(cost * 5000.0) * resFactor / 100.0) : 0;

            // Range formulas
            double range_10 = Math.Sqrt(strength * 10.0) * 0.25;
            double range_100 = Math.Sqrt(strength * 100.0) * 0.25;
            double range_1000 = Math.Sqrt(strength * 1000.0) * 0.25;
            
            // The displayed range is the 1000 variant; with strength 5 that is sqrt(5000) × 0.25 ≈
            // 17.68.
            double displayRange = range_1000;

            stats.Set("sensor_strength", strength);
            stats.Set("range", displayRange);
            stats.Set("hardening", hardeningFactor);
            
            stats.Set("size_hs", size_hs);
            stats.Set("size_tons", size_tons);
            stats.Set("htk", htk);
            stats.Set("cost", cost);
            stats.Set("crew", crew);
            stats.Set("development_cost", dev);
            stats.Set("range_10", range_10);
            stats.Set("range_100", range_100);
            stats.Set("range_1000", range_1000);
            stats.Set("mat_uridium", cost);

            return stats;
        }

        public override double CalculateDevelopmentCost(CalculationInput input, IGameRegistry registry)
        {
            // Unlike Calculate, this returns 0 up front when no techs are selected; the formula
            // below must stay in step with the one in Calculate.
            if (input.SelectedTechHandles.Length == 0) return 0;
            double sizeRating = GetTechParam(registry, GetTechHandle(input, 0), 1, 5.0);
            double size = input.EffectiveVirtualValues.TryGetValue(1, out var s) ? s : GetTechParam(registry, GetTechHandle(input, 1), 1, 1.0);
            double hardeningRating = GetTechParam(registry, GetTechHandle(input, 2), 2, 1.0);
            double resFactor = GetTechParam(registry, GetTechHandle(input, 0), 2, 100.0);

            double strength = size * sizeRating;
            double cost = Math.Round(strength * hardeningRating, 1);
            
            return cost > 0 ? (int)Math.Floor(Math.Sqrt(cost * 5000.0) * resFactor / 100.0) : 0;
        }
    }
}

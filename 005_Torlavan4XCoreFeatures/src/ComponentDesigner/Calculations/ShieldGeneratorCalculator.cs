/*
 * Derives a shield generator's stats from two tech selections and a size value, filling one
 * ComponentStats dictionary. The slot 0 tech scales strength, the slot 1 tech scales recharge, and
 * size feeds nearly every other stat. Strength and recharge add up to the cost, and the cost
 * drives development cost, so CalculateDevelopmentCost reruns the whole calculation just to read
 * that one entry.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations
{
    public sealed class ShieldGeneratorCalculator : CalculatorBase
    {
        public const string CalculationId = "shield";

        private const double DefaultSize = 10.0;
        private const double HsToTonsMultiplier = 50.0;
        private const double DevCostBase = 5000.0;
        private const double DefaultResearchRate = 100.0;

        public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
        {
            var stats = new ComponentStats(new Dictionary<string, double>());
            
            int techStrength = GetTechHandle(input, 0);
            double strengthFactor = GetTechParam(registry, techStrength, 1, 1.0);

            int techRecharge = GetTechHandle(input, 1);
            double rechargeFactor = GetTechParam(registry, techRecharge, 1, 1.0);

            double size = input.EffectiveVirtualValues.TryGetValue(2, out double s) ? s : DefaultSize;

            // Strength grows faster than size: at factor 1, size 10 gives round(10 × 1) = 10,
            // while size 20 gives round(20 × 1.414) = 28.
            int strengthC = (int)Math.Round(strengthFactor * size * Math.Sqrt(size / DefaultSize));
            stats.Set("shield_strength", strengthC);

            double rechargeC = rechargeFactor * size;
            stats.Set("recharge_rate", rechargeC);

            // A non-positive recharge rate yields 0 instead of being divided by; size 10 at factor
            // 1 gives floor(10 × 300 / 10) = 300.
            int rechargeTime = rechargeC > 0 ? (int)Math.Floor(strengthC * 300.0 / rechargeC) : 0;
            stats.Set("recharge_time", rechargeTime);

            stats.Set("size_hs", size);
            int tonsC = (int)Math.Round(size * HsToTonsMultiplier);
            stats.Set("size_tons", tonsC);

            int htkC = (int)Math.Sqrt(size);
            if (size >= 1 && htkC < 1) htkC = 1;
            stats.Set("htk", htkC);

            double corbC = strengthC + rechargeC;
            stats.Set("cost", corbC);

            int crewC = (int)Math.Round(size);
            stats.Set("crew", crewC);

            // The two rate constants cancel out, so with a cost of 20 this is floor(sqrt(100000))
            // = 316.
            int devC = (int)Math.Floor(Math.Sqrt(corbC * DevCostBase) * (DefaultResearchRate / DefaultResearchRate));
            stats.Set("development_cost", devC);
            stats.Set("mat_corbomite", corbC);

            return stats;
        }

        public override double CalculateDevelopmentCost(CalculationInput input, IGameRegistry registry)
        {
            // With no techs selected this returns 0 without running Calculate.
            if (input.SelectedTechHandles.Length == 0) return 0;
            return Calculate(input, registry).Get("development_cost");
        }
    }
}

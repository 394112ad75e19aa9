/*
 * Supplies a shared stat pipeline for weapon components and leaves the damage and range modifiers,
 * the capacitor slot and the size to each derived weapon. Calculate gathers damage, range, rate of
 * fire and size through overridable hooks. It then derives cost, htk, crew and recharge time from
 * those values and writes the full stat set. Slots 0 and 1 feed both damage and range, using
 * different parameters of the same techs, while each weapon picks its own capacitor slot.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations
{
    /// <summary>
    /// Base class for weapon calculators.
    /// Implements common logic for damage, range, and rate of fire.
    /// </summary>
    public abstract class WeaponCalculatorBase : CalculatorBase
    {
        /// <summary>
        /// Damage multiplier for the weapon type.
        /// </summary>
        protected abstract double GetDamageModifier();

        /// <summary>
        /// Range multiplier for the weapon type.
        /// </summary>
        protected abstract double GetRangeModifier();

        /// <summary>
        /// Capacitor slot index (each weapon type has its own capacitor tech).
        /// </summary>
        protected abstract int CapacitorSlotIndex { get; }

        /// <summary>
        /// Calculates weapon size in HS.
        /// </summary>
        protected abstract double CalculateWeaponSize(CalculationInput input, IGameRegistry registry);

        /// <summary>
        /// Damage vs shields percentage (100 by default).
        /// Override in derived classes that modify this.
        /// </summary>
        protected virtual int DamageVsShieldsPercent => 100;

        public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
        {
            var stats = new ComponentStats(new Dictionary<string, double>());

            double damage = CalculateDamage(input, registry);
            double range = CalculateRange(input, registry);
            double rateOfFire = CalculateRateOfFire(input, registry);
            double size = CalculateWeaponSize(input, registry);
            // Size must be computed before cost, because the default cost depends only on HS.
            double cost = CalculateWeaponCost(input, registry, size);

            int htk = CalculateHtk(size);
            int crew = CalculateCrew(size);
            // Rate of fire is capacitor speed divided by 5, so recharge time works out to 25 /
            // capacitor speed. A capacitor of 1 gives a rate of 0.2 and a recharge of 25, and a
            // zero rate yields 0 instead of a division.
            double rechargeTime = rateOfFire > 0 ? 5.0 / rateOfFire : 0.0;

            // Uses whichever CalculateDevelopmentCost override the concrete calculator provides.
            double development = CalculateDevelopmentCost(input, registry);

            stats.Set("damage", damage);
            stats.Set("range", range);
            stats.Set("rate_of_fire", rateOfFire);
            stats.Set("recharge_time", rechargeTime);
            stats.Set("damage_vs_shields", DamageVsShieldsPercent);
            stats.Set("size_hs", size);
            stats.Set("size_tons", HsToTons(size));
            stats.Set("htk", htk);
            stats.Set("cost", cost);
            stats.Set("crew", crew);
            stats.Set("development_cost", development);

            return stats;
        }

        protected virtual double CalculateDamage(CalculationInput input, IGameRegistry registry)
        {
            int techDamage = GetTechHandle(input, 0);
            int techPower = GetTechHandle(input, 1);

            double damageBase = GetTechParam(registry, techDamage, 1, 1.0);
            double powerMult = GetTechParam(registry, techPower, 1, 1.0);

            // With both parameters at 1, the result is just the weapon's damage modifier.
            return damageBase * powerMult * GetDamageModifier();
        }

        protected virtual double CalculateRange(CalculationInput input, IGameRegistry registry)
        {
            int techRange = GetTechHandle(input, 0);
            int techSpeed = GetTechHandle(input, 1);

            double rangeBase = GetTechParam(registry, techRange, 2, 1.0);
            double speedMult = GetTechParam(registry, techSpeed, 1, 1.0);

            // Parameter 2 of the slot 0 tech is the range base; with every input at 1 and a
            // modifier of 1, the range is 10000.
            return rangeBase * speedMult * GetRangeModifier() * 10000.0;
        }

        protected virtual double CalculateRateOfFire(CalculationInput input, IGameRegistry registry)
        {
            // The slot index comes from the derived class, so each weapon reads its own capacitor
            // tech, and 1.0 is passed as the default parameter.
            int techCapacitor = GetTechHandle(input, CapacitorSlotIndex);
            double capacitorSpeed = GetTechParam(registry, techCapacitor, 1, 1.0);
            return capacitorSpeed / 5.0;
        }

        protected virtual double CalculateWeaponCost(
            CalculationInput input,
            IGameRegistry registry,
            double sizeHs)
        {
            // Common formula: 2.5 per HS
            return sizeHs * 2.5;
        }
    }
}

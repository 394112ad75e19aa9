/*
 * Derives particle beam stats from up to five selected techs: base power, damage and size from
 * slot 0, base range from slot 1, recharge from slot 2, mounting type from slot 3, and size, focus
 * and range modifiers from slot 4. Focus and the modifiers scale the base values first, and spinal
 * mounting then enlarges them before rate of fire, cost and everything priced from cost are worked
 * out.
 */
using System;
using Torlavan.Api.Data;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Particle Beam / Spinal Weapon calculator implementing Aurora 4x mechanics.
/// Handles both spinal and lance mounting options.
/// </summary>
public sealed class ParticleBeamCalculator : CalculatorBase
{
    /// <summary>
    /// Identifier for the particle beam calculation.
    /// </summary>
    public const string CalculationId = "particle_beam";

    private const double HsToTonsMultiplier = 50;
    private const double DefaultResearchRate = 100;

    /// <inheritdoc/>
    public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
    {
        var stats = new ComponentStats(new System.Collections.Generic.Dictionary<string, double>());

        // Get tech handles
        var ppTechHandle = GetTechHandle(input, 0);
        var sensTechHandle = GetTechHandle(input, 1);
        var rechargeTechHandle = GetTechHandle(input, 2);
        var spinalTechHandle = GetTechHandle(input, 3);
        var rangeTechHandle = GetTechHandle(input, 4);

        // Get base parameters from tech
        var basePowerReq = GetTechParam(registry, ppTechHandle, 1, 1);
        var baseDamage = GetTechParam(registry, ppTechHandle, 2, 1);
        // With no tech in slot 0 the weapon falls back to 6 HS before the size modifier applies.
        var baseSize = GetTechParam(registry, ppTechHandle, 3, 6);
        var baseRange = GetTechParam(registry, sensTechHandle, 1, 60000);
        var rechargeTime = GetTechParam(registry, rechargeTechHandle, 1, 1);
        var mountingType = GetTechParam(registry, spinalTechHandle, 1, 0);
        var sizeMod = GetTechParam(registry, rangeTechHandle, 1, 1);
        var focusLevel = GetTechParam(registry, rangeTechHandle, 2, 1);
        var rangeMod = GetTechParam(registry, rangeTechHandle, 3, 1);

        // Calculate stats based on focus level
        var powerReq = basePowerReq * focusLevel;
        var damage = (int)(baseDamage * focusLevel);
        var size = baseSize * sizeMod;
        // Range is truncated to a whole number, so the cost formula casts it back to double to
        // keep range / 10000 from becoming integer division.
        var range = (int)(baseRange * rangeMod);
        var recharge = rechargeTime;

        // Spinal weapon mounting ×2.5 power requirement, ×2 damage, ×2 size
        if ((int)mountingType == 1) // Spinal mounting
        {
            // Truncates after scaling, so a power requirement of 3 becomes 7 rather than 7.5.
            powerReq = (int)(powerReq * 2.5);
            damage *= 2;
            size *= 2;
        }

        // Calculate rate of fire
        var rateOfFire = (int)Math.Ceiling(powerReq / recharge * 5);
        // Rounds up to the next multiple of 5: power 7 with recharge 3 gives Ceiling(11.67) = 12,
        // then 15.
        if (rateOfFire % 5 > 0)
            rateOfFire += (5 - (rateOfFire % 5));

        // Calculate cost
        var cost = Math.Round(Math.Sqrt(powerReq) * Math.Sqrt((double)range / 10000) * recharge, 1);
        // The spinal tripling applies after the one-decimal rounding, so cost can carry a value
        // such as 7.2 from 2.4 × 3.
        if ((int)mountingType == 1)
            cost *= 3; // Spinal mounting triples cost

        // Crew calculation
        var crew = (int)(size * 3.0);

        // HTK protection
        var htk = (int)Math.Floor(size / 2.0);

        // Size in tons
        var sizeTons = (int)Math.Round(size * HsToTonsMultiplier);

        // Development cost
        var developmentCost = (int)Math.Floor(Math.Sqrt(cost * 5000) * 1);

        // Materials: 20% duranium, 60% corundium, 20% boronide
        var matDuranium = Math.Round(cost * 0.2, 1);
        var matCorundium = Math.Round(cost * 0.6, 1);
        var matBoronide = Math.Round(cost * 0.2, 1);

        // Mounting type flags
        var spinalWeapon = (int)mountingType == 1 ? 1.0 : 0.0;
        // Set from the size modifier alone, so a weapon can be flagged both lance and spinal.
        var lanceWeapon = sizeMod > 1 ? 1.0 : 0.0;

        stats.Set("beam_strength", damage);
        stats.Set("max_range", range);
        stats.Set("rate_of_fire", rateOfFire);
        stats.Set("power_requirement", powerReq);
        stats.Set("recharge_rate", recharge);
        stats.Set("size_hs", size);
        stats.Set("size_tons", sizeTons);
        stats.Set("htk", htk);
        stats.Set("cost", cost);
        stats.Set("crew", crew);
        stats.Set("development_cost", developmentCost);
        stats.Set("mat_duranium", matDuranium);
        stats.Set("mat_corundium", matCorundium);
        stats.Set("mat_boronide", matBoronide);
        stats.Set("spinal_weapon", spinalWeapon);
        stats.Set("lance_weapon", lanceWeapon);

        return stats;
    }

    /// <inheritdoc/>
    public override double CalculateDevelopmentCost(CalculationInput input, IGameRegistry registry)
    {
        // Without any selected tech this returns 0 instead of pricing the all-defaults weapon,
        // which would give 109 from a cost of 2.4.
        if (input.SelectedTechHandles.Length == 0)
            return 0;

        var stats = Calculate(input, registry);
        return stats.Get("development_cost");
    }
}

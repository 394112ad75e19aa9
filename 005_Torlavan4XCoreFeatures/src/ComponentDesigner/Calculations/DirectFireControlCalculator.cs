/*
 * Computes beam fire-control stats from four tech slots (0, 1, 4 and 6), two virtual multipliers
 * (index 2 for range, index 3 for tracking) and the radio selection. Range and tracking speed
 * scale the base tech values. Hull size, tonnage, crew and htk depend only on the two multipliers
 * and the selection factor. Cost combines the capped range, the tracking speed and the hardening
 * cost mod, then the ECCM tech scales it. The stats report that scaled cost, split into a base
 * share (mat_uridium) and an ECCM surcharge (mat_corbomite).
 */
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Calculator for fire_control_beam (Direct-Fire Weapon Control) component type.
/// Handles beam fire control systems with range, tracking speed, and hardening.
/// </summary>
public sealed class DirectFireControlCalculator : CalculatorBase
{
    public const string CalculationId = "fire_control_beam";

    private const double MaxRange = 1_400_000.0;
    private const double MinSize = 0.01;
    private const double HsToTonsMultiplier = 50.0;
    private const double DefaultRangeMultiplier = 1.0;
    private const double DefaultTrackingMultiplier = 1.0;
    private const double DefaultHardeningCostMod = 1.0;
    private const double DefaultHardeningDestruction = 100.0;
    private const double DefaultEccmCostMod = 1.0;
    private const double DefaultEccmLevel = 0;
    private const double DefaultWeaponMod = 1.0;

    public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
    {
        var stats = new ComponentStats(new Dictionary<string, double>());

        // ===== TECH LOOKUPS =====
        var trackingSpeedTechHandle = GetTechHandle(input, 0);
        // Parameter 1 of the slot 0 tech is the base range that rangeMod multiplies; parameter 1
        // of the slot 1 tech is the base tracking speed.
        var baseTrackingRange = GetTechParam(registry, trackingSpeedTechHandle, 1, 20000);

        var baseTrackingSpeedTechHandle = GetTechHandle(input, 1);
        var baseTrackingSpeed = GetTechParam(registry, baseTrackingSpeedTechHandle, 1, 1250);

        double rangeMod = input.EffectiveVirtualValues.TryGetValue(2, out var _rangeMod) ? _rangeMod : DefaultRangeMultiplier;

        double trackingMod = input.EffectiveVirtualValues.TryGetValue(3, out var _trackingMod) ? _trackingMod : DefaultTrackingMultiplier;

        var hardeningTechHandle = GetTechHandle(input, 4);
        var hardening = GetTechParam(registry, hardeningTechHandle, 1, DefaultHardeningDestruction);
        var hardeningCostMod = GetTechParam(registry, hardeningTechHandle, 2, DefaultHardeningCostMod);

        var eccmTechHandle = GetTechHandle(input, 6);
        // Radio selection 1 keeps the full factor; any other value halves both size and cost.
        var selectedCom = input.RadioSelection == 1 ? 1.0 : 0.5;

        var eccmLevel = GetTechParam(registry, eccmTechHandle, 1, DefaultEccmLevel);
        var eccmCostMod = GetTechParam(registry, eccmTechHandle, 2, DefaultEccmCostMod);

        // ===== RANGE =====
        // Range = BaseRange * Multiplier (capped at 1.4M)
        var range = rangeMod * baseTrackingRange;
        // The cap limits only the range stat and the cost. Size still uses the uncapped rangeMod,
        // so rangeMod 100 on a base of 20000 reports 1,400,000 but sizes as 50 HS.
        if (range > MaxRange)
            range = MaxRange;

        // ===== TRACKING SPEED =====
        // Formula: TrackingSpeed = BaseSpeed * TrackingMultiplier
        var trackingSpeed = (int)Math.Round(trackingMod * baseTrackingSpeed);

        // ===== SIZE CALCULATIONS =====
        // Formula: SizeHS = RangeMultiplier * TrackingMultiplier / 2 * SelectionFactor (min 0.01)
        // Aurora: if (HS < 0.01) HS = 0.01;
        var sizeHs = Math.Round(rangeMod * trackingMod / 2 * selectedCom, 2);
        // With both multipliers at 1 and selection 1 the size is 0.5 HS (25 tons, htk 0, crew 2).
        // The floor matters only for tiny multipliers: 0.1 × 0.1 / 2 × 0.5 rounds to 0.00 and
        // becomes 0.01.
        if (sizeHs < MinSize)
            sizeHs = MinSize;

        var htk = sizeHs < 1.0 ? 0 : 1;  // HTK is 1 if size >= 1, else 0

        var sizeTons = (int)Math.Round(sizeHs * HsToTonsMultiplier);

        // ===== COST =====
        // Formula: Cost = ((Range / 20000) * (TrackingSpeed / 1000)) * HardeningCostMod
        var processingRate = trackingSpeed / 1000.0;
        // Example with range 20000, tracking 1250 and both mods at 1: 1 × 1.25 = 1.25, which
        // rounding to one place turns into 1.2, because halves go to the even digit.
        var cost = Math.Round((range / 20000) * processingRate * hardeningCostMod * selectedCom, 1);
        var eccmCost = cost * eccmCostMod;

        var costBase = Math.Round((cost), 1);

        // The surcharge is what ECCM adds over the unscaled cost, so mat_uridium plus
        // mat_corbomite match the reported cost up to rounding.
        var eccmCostAdd = Math.Round(eccmCost - cost, 1);
        // ===== CREW =====
        // Crew = sizeHS * 4, rounded
        var crew = (int)Math.Round(sizeHs * 4.0);

        // ===== DEVELOPMENT COST =====
        // dev_cost = floor(sqrt(cost * 5000))
        var developmentCost = (int)Math.Floor(Math.Sqrt(eccmCost * 5000));


        // ===== SET STATS =====
        stats.Set("range", range);
        stats.Set("tracking_speed", trackingSpeed);
        stats.Set("hardening", hardening);
        stats.Set("eccm_level", eccmLevel);
        stats.Set("size_hs", sizeHs);
        stats.Set("size_tons", sizeTons);
        stats.Set("htk", htk);
        // The reported cost and the development cost both use the ECCM-scaled value; in the
        // example above that is 1.2 and Floor(Sqrt(6000)) = 77.
        stats.Set("cost", eccmCost);
        stats.Set("crew", crew);
        stats.Set("development_cost", developmentCost);
        stats.Set("mat_corbomite", eccmCostAdd);
        stats.Set("mat_uridium", costBase);
        return stats;
    }

    public override double CalculateDevelopmentCost(CalculationInput input, IGameRegistry registry)
    {
        // With no selected handles the development cost is 0, not the figure Calculate would give.
        if (input.SelectedTechHandles.Length == 0)
            return 0.0;

        var stats = Calculate(input, registry);
        return stats.Get("development_cost");
    }
}

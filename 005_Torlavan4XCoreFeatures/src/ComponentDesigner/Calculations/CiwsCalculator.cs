/*
 * Derives a close-in weapon system's rate of fire, tracking speed, part sizes, cost split and crew
 * from six tech slots, each of which falls back to a default when absent or zero. The total size
 * adds a fixed 5 HS cannon to the turret, fire control and sensor parts, and it drives HTK,
 * tonnage and crew. The four cost parts form both the total cost and the per-material stats.
 * Development cost is obtained by running the full calculation and reading its stat back.
 */
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Port of Aurora4X's CIWSComponent (WeaponComponents.cs).
/// Produces RoF, size, total size (HTK), cost, crew, and development cost.
/// </summary>
public sealed class CiwsCalculator : CalculatorBase
{
    public const string CalculationId = "ciws";

    private const double CannonSize = 5d;
    private const double HsToTonsMultiplier = 50d;

    public override ComponentStats Calculate(
        CalculationInput input,
        IGameRegistry registry)
    {
        var stats = new ComponentStats(new Dictionary<string, double>());

        // Slot 0 = RoF, Slot 1 = accuracy, Slot 2 = tracking speed, Slot 3 = reaction time,
        // Slot 4 = per-HS, Slot 5 = ECCM
        int rofHandle = GetTechHandle(input, 0);
        double rofModifier = GetTechParam(registry, rofHandle, 1, 2d);

        int accuracyHandle = GetTechHandle(input, 1);
        double accuracyModifier = GetTechParam(registry, accuracyHandle, 1, 1d);

        int trackingSpeedHandle = GetTechHandle(input, 2);
        double trackingSpeedBase = GetTechParam(registry, trackingSpeedHandle, 1, 1250d);

        int reactionHandle = GetTechHandle(input, 3);
        double reactionModifier = GetTechParam(registry, reactionHandle, 1, 2d);

        int perHsHandle = GetTechHandle(input, 4);
        double perHsTrackingSpeedModifier = GetTechParam(registry, perHsHandle, 1, 1250d);

        int crewHandle = GetTechHandle(input, 5);
        // Slot 5 supplies both ECCM (parameter 1) and the multiplier applied to the fire-control
        // cost (parameter 2).
        double eccmModifier = GetTechParam(registry, crewHandle, 1, 0d);
        double industryCostMultiplier = GetTechParam(registry, crewHandle, 2, 1d);

        // --- RoF = rofModifier * 2 ---
        double rof = rofModifier * 2d;

        // --- Tracking speed = trackingSpeedBase * 4 ---
        double trackingSpeed = trackingSpeedBase * 4d;

        // --- Size calculations (Aurora formulas) ---
        double turretSize = Math.Round(CannonSize * trackingSpeed / (perHsTrackingSpeedModifier * 10d), 2);
        // Fire-control size falls as base tracking speed rises, so the default 1250 gives 20000 /
        // 1250 = 16 HS. Because zero parameters fall back to nonzero defaults, the divisors on
        // these lines are never zero.
        double fcSize = Math.Round(20000d / trackingSpeedBase, 2);
        double sensorSize = Math.Round(3d / accuracyModifier, 2);
        double totalSize = Math.Round(CannonSize + turretSize + fcSize + sensorSize, 2);
        // HTK is the floor of the square root of the total size. The defaults give 5 + 2 + 16 + 3
        // = 26 HS, which means HTK 5, 1300 tons and 26 crew.
        int htk = Math.Max(1, (int)Math.Floor(Math.Sqrt(totalSize)));

        // --- Costs ---
        int sizeTons = (int)Math.Round(totalSize * HsToTonsMultiplier);
        double costForTurret = turretSize * 5d;
        double costForFc = trackingSpeed / 2000d + 3d;
        double costForAccReduction = costForFc * industryCostMultiplier;
        double costForSensor = rofModifier * 5d;
        // With the defaults the cost parts are 10 + 5.5 + 10 + 5.5 = 31, which gives a development
        // cost of floor(sqrt(155000)) = 393.
        double cost = Math.Round(costForTurret + costForAccReduction + costForSensor + costForFc, 1);

        int crew = (int)Math.Ceiling(totalSize);
        int devCost = (int)Math.Floor(Math.Sqrt(cost * 5000d));

        // --- Build output ---
        stats.Set("rof", rof);
        stats.Set("tracking_speed", trackingSpeed);
        stats.Set("eccm_level", eccmModifier);
        stats.Set("cannon_hs", CannonSize);
        stats.Set("turret_hs", turretSize);
        stats.Set("fc_hs", fcSize);
        stats.Set("sensor_hs", sensorSize);
        stats.Set("total_size", totalSize);
        stats.Set("size_tons", sizeTons);
        stats.Set("htk", htk);
        stats.Set("cost", cost);
        stats.Set("crew", crew);
        stats.Set("development_cost", devCost);
        // Each material stat rounds its own cost part, so their sum can differ slightly from the
        // rounded total cost.
        stats.Set("mat_duranium", Math.Round(costForTurret, 1));
        stats.Set("mat_corbomite", Math.Round(costForAccReduction, 1));
        stats.Set("mat_vendarite", Math.Round(costForSensor, 1));
        stats.Set("mat_uridium", Math.Round(costForFc, 1));

        return stats;
    }

    public override double CalculateDevelopmentCost(
        CalculationInput input,
        IGameRegistry registry)
    {
        // Going through Calculate keeps this value equal to the development_cost stat, except that
        // an input with no tech slots returns 0.
        if (input.SelectedTechHandles.Length == 0) return 0d;
        var stats = Calculate(input, registry);
        return stats.Get("development_cost");
    }
}

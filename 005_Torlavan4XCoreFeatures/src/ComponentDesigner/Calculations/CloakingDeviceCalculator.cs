/*
 * Sizes a cloaking device from two tech slots and a designer-chosen cloak size in HS, which
 * defaults to 30 when slot 2 has no virtual value. The cloak size alone sets cost, crew, HTK and
 * tonnage, while the efficiency tech only scales the largest ship the device can cover.
 * Development cost reuses Calculate, so the two values always match for any input that has tech
 * slots.
 */
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Port of Aurora4X's CloakingDeviceComponent.
/// Produces max ship size to cloak, sensor reduction, cost, HTK, crew.
/// </summary>
public sealed class CloakingDeviceCalculator : CalculatorBase
{
    public const string CalculationId = "cloaking_device";

    private const double HsToTonsMultiplier = 50d;
    private const double DefaultMinCloakSize = 30d; // Aurora's MinCloakSize default
    private const double MaxCloakSize = 100d;

    public override ComponentStats Calculate(
        CalculationInput input,
        IGameRegistry registry)
    {
        var stats = new ComponentStats(new Dictionary<string, double>());

        int efficiencyHandle = GetTechHandle(input, 0);
        double cloakEfficiency = GetTechParam(registry, efficiencyHandle, 1, 1d);

        int sensorHandle = GetTechHandle(input, 1);
        double sensorReduction = GetTechParam(registry, sensorHandle, 1, 1d);

        // The size is read straight from EffectiveVirtualValues, with no tech lookup or clamping.
        double cloakSize = input.EffectiveVirtualValues.TryGetValue(2, out var cv) ? cv : DefaultMinCloakSize;

        // --- Max ship size to cloak = CloakSize * CloakEfficiency ---
        double maxShipSize = cloakSize * cloakEfficiency;

        // --- Size in tons = CloakSize * 50 ---
        double sizeTons = cloakSize * HsToTonsMultiplier;
        double maxShipSizeTons = maxShipSize * HsToTonsMultiplier;

        // --- Cost = 0.5 * CloakSize^2, all corbomite ---
        double cost = Math.Round(cloakSize * cloakSize / 2d, 1);
        // Crew is kept as a double and rounded half away from zero; for example, 12.25 HS gives
        // 24.5, which becomes 25.
        double crew = Math.Round(cloakSize * 2d, MidpointRounding.AwayFromZero); // CrewRequired = CloakSize * 2
        int htk = Math.Max(1, (int)Math.Floor(cloakSize / 5d));  // HTKRequired = max(1, floor(CloakSize / 5))
        int devCost = (int)Math.Floor(Math.Sqrt(cost * 5000d));

        // --- Build output ---
        stats.Set("max_ship_size", maxShipSize);
        stats.Set("max_ship_size_tons", maxShipSizeTons);
        stats.Set("efficiency", cloakEfficiency);
        stats.Set("sensor_reduction", sensorReduction);
        stats.Set("size_hs", cloakSize);
        stats.Set("size_tons", sizeTons);
        stats.Set("htk", htk);
        stats.Set("cost", cost);
        stats.Set("crew", crew);
        stats.Set("development_cost", devCost);
        stats.Set("mat_corbomite", cost);

        return stats;
    }

    public override double CalculateDevelopmentCost(
        CalculationInput input,
        IGameRegistry registry)
    {
        // An input with no tech slots returns 0, even though Calculate would still price the
        // default size.
        if (input.SelectedTechHandles.Length == 0) return 0d;
        var stats = Calculate(input, registry);
        return stats.Get("development_cost");
    }
}

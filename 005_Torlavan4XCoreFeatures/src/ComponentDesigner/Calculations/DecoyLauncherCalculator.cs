/*
 * Turns a decoy size, taken from virtual value 0 or 5.0 when absent, into ComponentStats: hull
 * space, tonnage, hit-to-kill, cost, zero crew, reload times, development cost and material
 * shares. Every figure is derived from that size alone, so Calculate reads neither the registry
 * nor any tech handle.
 */
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Calculator for decoy_launcher (Decoy Launcher) component type.
/// </summary>
public sealed class DecoyLauncherCalculator : CalculatorBase
{
    public const string CalculationId = "decoy_launcher";
    private const double DefaultDecoySize = 5.0;
    private const double HsToTonsMultiplier = 50.0;

    public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
    {
        var stats = new ComponentStats(new Dictionary<string, double>());

        // ===== 1. Get decoy size from virtual value 0 or default =====
        var decoySize = input.EffectiveVirtualValues.TryGetValue(0, out var dms) ? dms : DefaultDecoySize;

        stats.Set("max_decoy_size", decoySize);

        // ===== 2. Calculate size =====
        var sizeHs = Math.Round(decoySize * 0.1, 2);
        // With the default size 5 this gives size_hs 0.5 and size_tons 25, since Math.Round sends
        // halves to the even number; htk is Floor(0.25) = 0 and cost is 2.0.
        stats.Set("size_hs", sizeHs);

        var sizeTons = (int)Math.Round(sizeHs * HsToTonsMultiplier);
        stats.Set("size_tons", sizeTons);

        // ===== 3. Calculated properties =====
        var htk = (int)Math.Floor(sizeHs / 2.0);
        stats.Set("htk", htk);

        // ===== 4. Calculate cost =====
        var cost = Math.Round(decoySize * 0.4, 1);
        stats.Set("cost", cost);

        // ===== 5. Calculate crew =====
        stats.Set("crew", 0);

        // ===== 6. Reload time based on decoy size =====
        var decoyReload = Math.Ceiling(Math.Sqrt(decoySize) * 3000);
        // The square-root reload is raised to the next multiple of 5. For size 5, Ceiling(2.236 ×
        // 3000) = 6709 becomes 6710, which is about 111.8 hangar minutes and 18.6 at the /360
        // divisor.
        if (decoyReload % 5 > 0)
            decoyReload += 5 - (decoyReload % 5);

        var hangarReloadMinutes = decoyReload / 60.0;
        var mfReloadHours = decoyReload / 360.0;
        stats.Set("hangar_reload_minutes", hangarReloadMinutes);
        stats.Set("mf_reload_hours", mfReloadHours);

        // ===== 7. Development cost =====
        var developmentCost = (int)Math.Floor(Math.Sqrt(cost * 5000));
        // A size-5 decoy costs 2.0, so this is Floor(Sqrt(10000)) = 100.
        stats.Set("development_cost", developmentCost);

        // ===== 8. Material costs =====
        stats.Set("mat_duranium", Math.Round(cost / 4.0, 1));
        stats.Set("mat_tritanium", Math.Round(cost * 0.75, 2));
        return stats;
    }

    public override double CalculateDevelopmentCost(CalculationInput input, IGameRegistry registry)
    {
        // With no selected tech handles this returns 0, not the size-based figure that Calculate
        // would produce.
        if (input.SelectedTechHandles.Length == 0)
            return 0.0;

        var stats = Calculate(input, registry);
        return stats.Get("development_cost");
    }
}

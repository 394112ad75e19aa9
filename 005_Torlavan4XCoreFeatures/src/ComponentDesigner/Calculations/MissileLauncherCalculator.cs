using System;
using Torlavan.Api.Data;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Calculates missile launcher stats using Aurora 4x mechanics.
/// Handles Box Launcher vs Regular Launcher distinction via Size tech param &lt; 0.3.
/// </summary>
public sealed class MissileLauncherCalculator : CalculatorBase
{
    /// <summary>
    /// Calculation identifier.
    /// </summary>
    public const string CalculationId = "missile_launcher";

    private const double DefaultMissileSize = 1;
    private const double HsToTonsMultiplier = 50;
    private const double ReloadTimeMultiplier = 30;
    private const double BoxLauncherThreshold = 0.3;

    /// <inheritdoc />
    public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
    {
        var stats = new ComponentStats(new System.Collections.Generic.Dictionary<string, double>());

        // Get tech handles by slot index
        var reloadTechHandle = GetTechHandle(input, 0);
        var launcherTechHandle = GetTechHandle(input, 1);

        // Get tech params with defaults
        var reloadSpeedMod = GetTechParam(registry, reloadTechHandle, 1, 1);
        var costMultiplier = GetTechParam(registry, reloadTechHandle, 2, 1);
        var sizeModifier = GetTechParam(registry, launcherTechHandle, 1, 1);
        var reloadCalibre = GetTechParam(registry, launcherTechHandle, 2, 1);
        // The crew modifier comes from additional info 3 and not from a tech parameter. With no
        // launcher tech, shown by a negative handle, it is 1.
        var crewModifier = launcherTechHandle >= 0
            ? TechnologyRegistry.GetAdditionalInfo(registry, launcherTechHandle, 3)
            : 1;

        // Get design values by ID
        double maxMissileSize = DefaultMissileSize;
        if (input.EffectiveVirtualValues.TryGetValue(2, out var sizeValue))
            maxMissileSize = sizeValue;

        // Check for Box Launcher: Size tech param < 0.3
        var isBoxLauncher = sizeModifier < BoxLauncherThreshold;
        if (isBoxLauncher)
        {
            reloadSpeedMod = 1;
            costMultiplier = 1;
        }

        // Calculate Size HS: MAX_MISSILE_SIZE * Size (tech param), rounded to 2 places
        var actualModuleSizeHs = Math.Round(maxMissileSize * sizeModifier, 2);

        // Calculate Size in tons: HS * 50, round to nearest whole
        var sizeTons = (int)Math.Round(actualModuleSizeHs * HsToTonsMultiplier);

        // Calculate reload rate: CEILING(SQRT(MAX_MISSILE_SIZE) * reload calibre * 30 / Reload Speed Mod), rounded up to a multiple of 5
        var ratePerMissile = Math.Ceiling(Math.Sqrt(maxMissileSize) * reloadCalibre * ReloadTimeMultiplier / reloadSpeedMod);
        var reloadRate = RoundUpToMultipleOf5(ratePerMissile);

        // Calculate HTK: FLOOR(Size HS / 2) with minimum 1
        var htk = (int)Math.Floor(actualModuleSizeHs / 2);
        // Sizes from 1 up to just under 2 HS still get 1 HTK. Below 1 HS the HTK stays 0.
        if (actualModuleSizeHs >= 1 && htk < 1)
        {
            htk = 1;
        }

        // Calculate cost: ROUND(MAX_MISSILE_SIZE * Cost (tech param) * Size (tech param) * 4, 1)
        var cost = Math.Round(maxMissileSize * costMultiplier * sizeModifier * 4, 1);

        // Crew: MAX_MISSILE_SIZE * crew modifier * 3
        var crew = (int)Math.Round(maxMissileSize * crewModifier * 3);

        // Development cost
        var developmentCost = (int)Math.Floor(Math.Sqrt(cost * 5000) * 1);

        // Materials: cost percentages
        var matDuranium = Math.Round(cost / 4, 2);
        var matTritanium = Math.Round(cost * 0.75, 2);

        // Set stats
        stats.Set("max_missile_size", maxMissileSize);
        stats.Set("size_hs", actualModuleSizeHs);
        stats.Set("size_tons", sizeTons);
        stats.Set("rate_of_fire", reloadRate);
        stats.Set("htk", htk);
        stats.Set("cost", cost);
        stats.Set("crew", crew);
        stats.Set("development_cost", developmentCost);
        stats.Set("mat_duranium", matDuranium);
        stats.Set("mat_tritanium", matTritanium);
        stats.Set("is_box_launcher", isBoxLauncher ? 1 : 0);
        // These are plain divisions of the reload rate and are not rounded. A rate of 60 gives 1
        // and 0.1667.
        stats.Set("hangar_reload_minutes", reloadRate / 60);
        stats.Set("mf_reload_hours", reloadRate / 360);

        return stats;
    }

    /// <inheritdoc />
    public override double CalculateDevelopmentCost(CalculationInput input, IGameRegistry registry)
    {
        if (input.SelectedTechHandles.Length == 0)
        {
            return 0;
        }

        var stats = Calculate(input, registry);
        return stats.Get("development_cost");
    }

    private static double RoundUpToMultipleOf5(double value)
    {
        // This also handles fractional values, because % on doubles keeps the fraction. 61.5
        // becomes 65.
        var remainder = value % 5;
        return remainder > 0 ? value + (5 - remainder) : value;
    }
}

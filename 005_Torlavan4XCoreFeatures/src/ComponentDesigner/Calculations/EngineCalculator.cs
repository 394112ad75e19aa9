/*
 * Derives engine stats from a power tech (slot 0), a fuel tech (slot 2) and a cost tech (slot 3),
 * plus two virtual values: a power modifier at index 1 (default 1.0) and engine size in HS at
 * index 4 (default 10). Power grows linearly with size and modifier, while fuel use per unit of
 * power grows with modifier^2.5 and falls as size grows. Cost comes from power, is raised to at
 * least 5 and is then scaled by the cost tech. That scaled figure drives both development cost and
 * the gallicite share.
 */
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Calculator for engine (Standard Engine) component type.
/// </summary>
public sealed class EngineCalculator : CalculatorBase
{
    public const string CalculationId = "engine";
    private const double PowerExponent = 2.5;
    private const double HsToTonsMultiplier = 50.0;
    private const double MinimumCost = 5;

    public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
    {
        var stats = new ComponentStats(new Dictionary<string, double>());

        // Extract tech parameters safely
        var powerTechHandle = GetTechHandle(input, 0);
        var basePower = GetTechParam(registry, powerTechHandle, 1, 1);

        var radioSize = input.EffectiveVirtualValues.TryGetValue(1, out var rs) ? rs : 1.0;

        var fuelTechHandle = GetTechHandle(input, 2);
        var baseFuelConsumption = GetTechParam(registry, fuelTechHandle, 1, 1);

        var costTechHandle = GetTechHandle(input, 3);
        var fuelCostMod = GetTechParam(registry, costTechHandle, 1, 1);
        var powerCostMod = GetTechParam(registry, costTechHandle, 2, 1.0);

        var engineSize = input.EffectiveVirtualValues.TryGetValue(4, out var es) ? es : 10.0;

        // Calculate base power
        var powerModifier = Math.Pow(radioSize, PowerExponent);
        // With base power 1, fuel 1 and the default virtual values: power 1 × 10 × 1 = 10, fuel 1
        // per unit of power, 10 per hour and thermal signature 10.
        var enginePower = Math.Round(basePower * engineSize * radioSize, 2);

        // Fuel consumption
        var sizeRatio = Math.Sqrt(10.0 / engineSize);
        // 10 HS is the reference size, so a 5 HS engine burns Sqrt(2) ≈ 1.41 times as much fuel
        // per unit of power.
        var fuelPerEph = baseFuelConsumption * powerModifier * sizeRatio;
        var fuelUsePerHour = enginePower * fuelPerEph;

        // Thermal signature
        var thermalSig = fuelCostMod * enginePower;
        var stealth = fuelCostMod;
        // HTK from size
        var sizeHs =  Math.Max(1, (int)(Math.Floor(Math.Sqrt(engineSize))));
        // Explosion chance
        var eChance = (int)Math.Floor(radioSize * 10);
        // Power 10 gives a maximum explosion of Floor(2.5) = 2, and modifier 1 gives an explosion
        // chance of 10.
        var maxExplosion = (int)Math.Floor(enginePower / 4);
        // Calculate cost
        var cost = enginePower / 2 * stealth;
        // Modifiers below 1 cut cost further. At modifier 0.5 and size 25, power 12.5 gives 6.25 ×
        // 0.5 = 3.125, which the minimum then raises to 5.
        if (radioSize < 1.0)
            cost *= radioSize;
        if (cost < MinimumCost)
            cost = MinimumCost;
        var costAdded = cost * powerCostMod;

        // Development cost
        var developmentCost = (int)Math.Floor(Math.Sqrt(costAdded * 5000));

        // Halves round away from zero here, so 12.5 becomes 13 crew, and there is always at least
        // 1 crew.
        var crew = Math.Max(1, (int)Math.Round(engineSize * radioSize, MidpointRounding.AwayFromZero));

        // Commercial and military flags
        var isCommercial = engineSize >= 25.0 && radioSize <= 0.5 ? 1.0 : 0;
        // The military flag is the complement of commercial, which needs size ≥ 25 HS and modifier
        // ≤ 0.5.
        var isMilitary = isCommercial < 0.5 ? 1.0 : 0;
        var enginePowerModifier = radioSize;

        // Engine type name
        _ = Torlavan4X.Core.Features.Research.Data.TechnologyRegistry.GetTechName(registry, powerTechHandle);

        // Set all stats
        stats.Set("engine_power", enginePower);
        stats.Set("engine_power_modifier", enginePowerModifier);
        stats.Set("fuel_per_eph", fuelPerEph);
        stats.Set("fuel_use_per_hour", fuelUsePerHour);
        stats.Set("thermal_signature", thermalSig);
        stats.Set("stealth_rating", stealth);
        stats.Set("size_hs", engineSize);
        stats.Set("size_tons", HsToTons(engineSize));
        // htk is Floor(Sqrt(size)) with a minimum of 1, so a 10 HS engine gets 3; the size stats
        // themselves use the raw engine size.
        stats.Set("htk", sizeHs);
        stats.Set("explosion_chance", eChance);
        stats.Set("max_explosion_size", maxExplosion);
        stats.Set("cost", costAdded);
        stats.Set("crew", crew);
        stats.Set("development_cost", developmentCost);
        stats.Set("is_commercial", isCommercial);
        stats.Set("is_military", isMilitary);
        stats.Set("engine_type_name", 0.0);
        stats.Set("mat_gallicite", costAdded);

        return stats;
    }

    /// <summary>
    /// This runs the full calculation even when no tech handles are selected.
    /// </summary>
    public override double CalculateDevelopmentCost(CalculationInput input, IGameRegistry registry)
    {
        var stats = Calculate(input, registry);
        return stats.Get("development_cost");
    }
}

/*
 * Sizes a jump drive for a target ship size, read in tons from virtual value 3 (default 1000) and
 * converted to HS. Efficiency from the slot 0 tech rises for targets above 20 HS by (target /
 * 20)^0.25. The drive's size is target ÷ that efficiency, times 5 when the slot 4 tech marks the
 * drive commercial. Cost ignores both the size bonus and the commercial factor: it uses base
 * efficiency with the size and speed cost modifiers from slots 1 and 2. Crew, htk and tonnage
 * follow the drive size.
 */
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Calculator for jump_engine (Gate/Stargate) component type.
///
/// Complex calculation involving:
/// - Target size and jump speed
/// - Size modifier (Commercial vs Military)
/// - Efficiency scaling
/// - Ship/squadron size limits
/// - Jump radius calculation
/// </summary>
public sealed class JumpEngineCalculator : CalculatorBase
{
    public const string CalculationId = "jump_engine";
    private const double HsToTonsMultiplier = 50.0;
    private const double DefaultTargetSize = 20.0;
    private const double DefaultResearchRate = 100.0;
    private const double EfficiencyReferenceSize = 20.0;
    private const double CommercialMultiplier = 5.0;
    private const double CostMultiplier = 5.0;
    private const double DevCostConstant = 5000.0;
    private const double DuraniumFraction = 0.2;
    private const double SoriumFraction = 0.8;
    private const double EfficiencyPower = 0.25;

    public override ComponentStats Calculate(CalculationInput input, IGameRegistry registry)
    {
        var stats = new ComponentStats(new Dictionary<string, double>());

        // ===== 1. Get tech parameters =====
        var efficiencyTechHandle = GetTechHandle(input, 0);
        var baseEfficiency = GetTechParam(registry, efficiencyTechHandle, 1, 4);

        var sizeTechHandle = GetTechHandle(input, 1);
        var maxSquadronSize = GetTechParam(registry, sizeTechHandle, 1, 3);
        var sizeCostModifier = GetTechParam(registry, sizeTechHandle, 2, 1);

        var jumpSpeedTechHandle = GetTechHandle(input, 2);
        // Parameter 1 of the slot 2 tech is reported unchanged as max_jump_radius; its parameter 2
        // only scales cost.
        var maxJumpRadius = GetTechParam(registry, jumpSpeedTechHandle, 1, HsToTonsMultiplier);
        var jumpSpeedCostModifier = GetTechParam(registry, jumpSpeedTechHandle, 2, 1);

        // Tons become HS at 50 tons per HS, so the 1000-ton default is 20 HS.
        var targetSize = (input.EffectiveVirtualValues.TryGetValue(3, out var ts) ? ts : 1000.0) / HsToTonsMultiplier;

        var commercialGateTechHandle = GetTechHandle(input, 4);
        // Any parameter value of 1 or more marks the drive as commercial.
        var isCommercial = GetTechParam(registry, commercialGateTechHandle, 1, 0) >= 1 ? true : false;

        // ===== 2. Calculate size modifier =====
        var sizeModifier = Math.Pow(targetSize / EfficiencyReferenceSize, EfficiencyPower);
        // The floor of 1 means targets under 20 HS get no efficiency penalty. A 320 HS target gets
        // 16^0.25 = 2, which doubles efficiency.
        if (sizeModifier < 1)
            sizeModifier = 1;

        // ===== 3. Calculate efficiency =====
        var modifiedEfficiency = baseEfficiency * sizeModifier;

        // ===== 4. Calculate gate size =====
        // Commercial: size * 5, Military: size
        var gateHs = targetSize / modifiedEfficiency;
        var commercialModifier = 1.0;
        double size;

        // Example at the default 20 HS target and efficiency 4. A military drive is 5 HS (250
        // tons, htk 2, crew 10) and reports max_ship_size 1000. A commercial drive is 25 HS (1250
        // tons, htk 5, crew 50) and reports 5000.
        if (isCommercial)
        {
            size = Math.Round(gateHs * CommercialMultiplier, 2);
            commercialModifier = targetSize * CostMultiplier;
        }
        else
        {
            size = gateHs;
            commercialModifier = targetSize;
        }

        var htk = (int)Math.Floor(Math.Sqrt(size));
        var sizeTons = size * HsToTonsMultiplier;

        // ===== 5. Calculate cost =====
        var cost = targetSize / baseEfficiency * sizeCostModifier * jumpSpeedCostModifier * CostMultiplier;

        // ===== 6. Calculate crew =====
        var crew = (int)Math.Round(size * 2);

        // ===== 7. Development cost =====
        var developmentCost = (int)Math.Floor(Math.Sqrt(cost * DevCostConstant) * 1.0);

        // ===== 8. Material costs =====
        var materialDuranium = cost * DuraniumFraction;
        // At the defaults, cost is 20 / 4 × 1 × 1 × 5 = 25. Development cost is then
        // Floor(Sqrt(125000)) = 353, with materials of 5 duranium and 20 sorium.
        var materialSorium = cost * SoriumFraction;

        // ===== 9. Set all stats =====
        stats.Set("max_ship_size", commercialModifier * HsToTonsMultiplier);
        stats.Set("max_squadron_size", maxSquadronSize);
        stats.Set("max_jump_radius", maxJumpRadius);
        stats.Set("size_hs", size);
        stats.Set("size_tons", (int)Math.Round(sizeTons));
        stats.Set("htk", htk);
        stats.Set("cost", cost);
        stats.Set("crew", crew);
        stats.Set("modified_efficiency", modifiedEfficiency);
        stats.Set("development_cost", developmentCost);
        stats.Set("mat_duranium", materialDuranium);
        stats.Set("mat_sorium", materialSorium);
        return stats;
    }

    public override double CalculateDevelopmentCost(CalculationInput input, IGameRegistry registry)
    {
        // With no selected handles the development cost is 0.
        if (input.SelectedTechHandles.Length == 0)
            return 0.0;

        var stats = Calculate(input, registry);
        return stats.Get("development_cost");
    }
}

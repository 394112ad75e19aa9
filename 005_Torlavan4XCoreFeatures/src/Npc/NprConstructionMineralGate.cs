using Torlavan.Api;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Systems;
using Torlavan4X.Core.Features.Mining.Components;
using System.Collections.Generic;

namespace Torlavan4X.Core.Features.Npc;

/// <summary>
/// Centralized NPR affordability check for one construction batch. The AI's
/// PickConstructionItem stage and the shipyard/order enqueue route use this
/// before committing to construction when the Mineral Deposits gate is wired.
/// </summary>
public static class NprConstructionMineralGate
{
    /// <summary>True when the colony holds ≥ 1 batch worth of every mineral the template consumes.</summary>
    public static bool CanAffordOne(IWorld world, EntityId colonyEntityId, IndustryTemplateProvider? templates, string templateId)
    {
        // Missing templates or an unknown template id count as affordable, so the gate only blocks
        // when it has cost data.
        if (templates == null)
            return true;
        if (!templates.TryGet(templateId, out var template))
            return true;

        var costPerBatch = BuildMineralCostRates(templates, template);
        // Templates with no positive mineral cost, including those with BpCost <= 0, are never
        // blocked.
        if (costPerBatch.Count == 0)
            return true;

        var stockpile = GetColonyStockpile(world, colonyEntityId);

        // A zero or negative BpCost is treated as 1 for the check; the affordable verdict needs
        // the capped quantity to reach one full batch of bp.
        var bpCost = template.BpCost > 0 ? template.BpCost : 1.0;
        var verdict = MineralBottleneckCheck.Check(stockpile, costPerBatch, bpCost);
        return verdict.CappedQuantity >= bpCost;
    }

    /// <summary>
    /// Builds a per-batch cost map in resource-handle space ready for the
    /// MineralBottleneckCheck gate: one entry per (resourceHandle → amount-per-unit)
    /// where "unit" is one bp of work. Ignores non-positive or missing entries.
    /// </summary>
    public static Dictionary<int, double> BuildMineralCostRates(IndustryTemplateProvider templates, IndustryTemplateDefinition template)
    {
        var rates = new Dictionary<int, double>();
        if (template.BpCost <= 0)
            return rates;

        foreach (var (resourceId, perBpCost) in template.ResourceCosts)
        {
            if (perBpCost <= 0)
                continue;
            var handle = templates.GetResourceHandle(resourceId);
            if (handle < 0)
                continue;
            // Per-bp rate, e.g. 500 of a mineral on a 100 bp template gives 5 per bp.
            var costPer = perBpCost / template.BpCost;
            if (costPer > 0)
                rates[handle] = costPer;
        }
        return rates;
    }

    public static Dictionary<int, (EntityId StockpileEntity, double Amount, double Reserved)> GetColonyStockpile(IWorld world, EntityId colonyEntityId)
    {
        var map = new Dictionary<int, (EntityId StockpileEntity, double Amount, double Reserved)>();
        var colonyId = colonyEntityId.Id;
        world.ForEach(
            (EntityId id, ref ColonyStockpileComponent stock) =>
            {
                if (stock.ColonyId.Id == colonyId)
                    map[stock.ResourceHandle] = (id, stock.Amount, 0.0);
            });
        return map;
    }
}

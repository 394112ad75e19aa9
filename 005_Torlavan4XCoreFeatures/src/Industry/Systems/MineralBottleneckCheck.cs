using System;
using System.Collections.Generic;
using Torlavan.Api;

namespace Torlavan4X.Core.Features.Industry.Systems;

/// <summary>
/// Works out how much of a planned quantity a colony's minerals can pay for. Each mineral with a
/// positive per-unit rate allows stock / rate units; the scarcest mineral sets the cap. Reserve
/// levels only hold back exports, so production may use the whole stock.
/// </summary>
public static class MineralBottleneckCheck
{
    /// <summary>
    /// The quantity the minerals allow (never above the request) and the scarcest mineral, or
    /// null when nothing has a positive rate.
    /// </summary>
    public readonly record struct Result(double CappedQuantity, int? LimitingMineralHandle);

    public static Result Check(
        IReadOnlyDictionary<int, (EntityId StockpileEntity, double Amount, double Reserve)> stockpile,
        IReadOnlyDictionary<int, double> costRates,
        double quantity)
    {
        var capped = Math.Max(0d, quantity);
        int? limitingHandle = null;
        var lowestAffordable = double.MaxValue;
        foreach (var (handle, rate) in costRates)
        {
            if (rate <= 0d)
            {
                continue;
            }

            // A mineral the colony does not hold affords nothing.
            var available = stockpile.TryGetValue(handle, out var stock) ? Math.Max(0d, stock.Amount) : 0d;
            var affordable = available / rate;
            if (affordable < lowestAffordable)
            {
                lowestAffordable = affordable;
                limitingHandle = handle;
            }
        }

        if (limitingHandle.HasValue)
        {
            capped = Math.Min(capped, lowestAffordable);
        }

        return new Result(capped, limitingHandle);
    }
}

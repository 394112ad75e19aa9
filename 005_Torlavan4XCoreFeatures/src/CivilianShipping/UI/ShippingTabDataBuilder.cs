/*
 * Fills a naval organization detail view with a summary and a transaction list for one shipping
 * line. It counts the civilian ships the line owns by role and builds id-to-name maps for colonies
 * and ships. It then scans every shipping transaction of the line to sum recent income and collect
 * display names. Summary rows are appended first, then the transactions, sorted newest first.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.CivilianShipping.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.SystemView;

namespace Torlavan4X.Core.Features.CivilianShipping.UI;

/// <summary>
/// Builds shipping-related context data (summary + transactions) for the naval organization detail.
/// </summary>
internal sealed class ShippingTabDataBuilder
{
    public static void PopulateSummaryAndTransactions(
        NavalOrganizationDetailView detail,
        IWorld world,
        long shippingLineEntityId,
        int currentTick,
        int ticksPerYear)
    {
        // An id of 0 means no line is selected, and the view is left unchanged. The same happens
        // when the entity is missing or lacks ShippingLine.
        if (shippingLineEntityId == 0) return;

        var lineRef = world.GetEntity(new EntityId(shippingLineEntityId, 0));
        if (lineRef == null || !lineRef.Has<ShippingLine>()) return;
        var ln = lineRef.Get<ShippingLine>();

        var totalShips = 0; var freighterCount = 0; var colonyShipCount = 0; var linerCount = 0;
        world.ForEach<CivilianShip, ShippingLineOwner>((_, ref civShip, ref owner) =>
        {
            if (owner.ShippingLineEntityId != shippingLineEntityId) return;
            totalShips++;
            // Roles other than these three count only toward the total.
            switch (civShip.Role)
            {
                case CivilianShipRole.Freighter: freighterCount++; break;
                case CivilianShipRole.ColonyShip: colonyShipCount++; break;
                case CivilianShipRole.Liner: linerCount++; break;
            }
        });

        var lastYearIncome = 0.0;
        var transactions = new List<(ShippingTransaction tx, string shipName, string originName, string destName)>();
        var colonyNames = new Dictionary<long, string>();
        // Names are looked up by the Id part only; a ship or colony that is not found shows
        // "Unknown".
        world.ForEach<ColonyComponent, MetadataComponent>((entityId, ref _, ref meta) => { colonyNames[entityId.Id] = meta.Name.ToString(); });
        var shipNames = new Dictionary<long, string>();
        world.ForEach<ShipInstance>((entityId, ref ship) => { shipNames[entityId.Id] = ship.ShipName.ToString(); });

        world.ForEach<ShippingTransaction>((_, ref tx) =>
        {
            if (tx.ShippingLineEntityId != shippingLineEntityId) return;
            // Income counts transactions at most one year old, inclusive: with currentTick 1000
            // and ticksPerYear 360, ticks 640 through 1000 are summed. Every transaction of the
            // line is still listed, whatever its age.
            if ((currentTick - tx.TransactionTick) <= ticksPerYear) lastYearIncome += tx.Amount;
            var shipName = shipNames.TryGetValue(tx.ShipEntityId, out var sn) ? sn : "Unknown";
            var originName = colonyNames.TryGetValue(tx.SourceColonyEntityId, out var og) ? og : "Unknown";
            var destName = colonyNames.TryGetValue(tx.DestinationColonyEntityId, out var dg) ? dg : "Unknown";
            transactions.Add((tx, shipName, originName, destName));
        });

        var totalWealth = ln.WealthBalance;

        detail.ShippingSummaryRows.Add(new Dictionary<string, object?> { ["Label"] = "Total Ships", ["Value"] = totalShips.ToString() });
        detail.ShippingSummaryRows.Add(new Dictionary<string, object?> { ["Label"] = "Last Year Income", ["Value"] = $"{lastYearIncome:F2}" });
        detail.ShippingSummaryRows.Add(new Dictionary<string, object?> { ["Label"] = "Current Wealth", ["Value"] = $"{totalWealth:F2}" });
        // A role row appears only when that role has at least one ship; the first three rows are
        // always added.
        if (freighterCount > 0) detail.ShippingSummaryRows.Add(new Dictionary<string, object?> { ["Label"] = "Freighters", ["Value"] = freighterCount.ToString() });
        if (colonyShipCount > 0) detail.ShippingSummaryRows.Add(new Dictionary<string, object?> { ["Label"] = "Colony Ships", ["Value"] = colonyShipCount.ToString() });
        if (linerCount > 0) detail.ShippingSummaryRows.Add(new Dictionary<string, object?> { ["Label"] = "Liners", ["Value"] = linerCount.ToString() });

        // Sorted by tick in descending order, so the newest transaction comes first.
        transactions.Sort((a, b) => b.tx.TransactionTick.CompareTo(a.tx.TransactionTick));
        foreach (var (tx, shipName, originName, destName) in transactions)
        {
            // The date is the tick divided by ticks per year, to one decimal; for example, tick
            // 540 with 360 ticks per year gives "Yr 1.5".
            var yearLabel = $"Yr {(double)tx.TransactionTick / ticksPerYear:F1}";
            var cargoTypeStr = tx.CargoType.ToString();
            detail.ShippingTransactionRows.Add(new Dictionary<string, object?>
            {
                ["Date"] = yearLabel,
                ["Ship"] = shipName,
                ["CargoType"] = cargoTypeStr,
                ["Origin"] = originName,
                ["Destination"] = destName,
                ["Revenue"] = $"{tx.Amount:F1}"
            });
        }
    }
}

/*
 * Sums wealth transactions by category over a time window and lists recorded wealth snapshots. The
 * public income and expenditure methods both use one private scan of the transaction log: it skips
 * unreadable entries and entries outside the window, and it keeps entries whose income flag
 * matches the request. The total methods then add the per-category values. The duration constants
 * give the window lengths in seconds that callers subtract from the current time.
 */
using System;
using System.Collections.Generic;
using Torlavan4X.Core.Features.Economy.Components;

namespace Torlavan4X.Core.Features.Economy;

public static class WealthTransactionQuery
{
    /// <summary>
    /// A month is fixed at 30 days (2,592,000 s) and a year at 365 days (31,536,000 s), so twelve
    /// of these months come to 360 days, not one year.
    /// </summary>
    public const long OneMonthSeconds = 60L * 60L * 24L * 30L;
    public const long ThreeMonthsSeconds = OneMonthSeconds * 3L;
    public const long SixMonthsSeconds = OneMonthSeconds * 6L;
    public const long OneYearSeconds = 60L * 60L * 24L * 365L;

    public static Dictionary<WealthUseCategory, double> GetIncomeByCategory(
        in WealthTransactionLog log,
        long timeRangeStart,
        long currentTime)
    {
        return GetTotalsByCategory(log, timeRangeStart, currentTime, incomesOnly: true);
    }

    public static Dictionary<WealthUseCategory, double> GetExpenditureByCategory(
        in WealthTransactionLog log,
        long timeRangeStart,
        long currentTime)
    {
        return GetTotalsByCategory(log, timeRangeStart, currentTime, incomesOnly: false);
    }

    public static double GetTotalIncome(
        in WealthTransactionLog log,
        long timeRangeStart,
        long currentTime)
    {
        return SumTotals(GetIncomeByCategory(log, timeRangeStart, currentTime));
    }

    public static double GetTotalExpenditure(
        in WealthTransactionLog log,
        long timeRangeStart,
        long currentTime)
    {
        return SumTotals(GetExpenditureByCategory(log, timeRangeStart, currentTime));
    }

    /// <summary>
    /// Snapshots that `TryGetSnapshot` cannot read are left out, so the list can be shorter than
    /// `history.Count`. The list keeps the history's index order.
    /// </summary>
    public static List<WealthSnapshot> GetSnapshots(in WealthHistory history)
    {
        var snapshots = new List<WealthSnapshot>(history.Count);
        for (var index = 0; index < history.Count; index++)
        {
            if (history.TryGetSnapshot(index, out var snapshot))
                snapshots.Add(snapshot);
        }

        return snapshots;
    }

    private static Dictionary<WealthUseCategory, double> GetTotalsByCategory(
        in WealthTransactionLog log,
        long timeRangeStart,
        long currentTime,
        bool incomesOnly)
    {
        var totals = new Dictionary<WealthUseCategory, double>();
        for (var index = 0; index < log.Count; index++)
        {
            if (!log.TryGetEntry(index, out var transaction))
                continue;
            // The window is inclusive at both ends, so a transaction stamped exactly at
            // `timeRangeStart` or at `currentTime` is counted.
            if (transaction.Timestamp < timeRangeStart || transaction.Timestamp > currentTime)
                continue;
            // Each category is either income or expenditure, and only the requested side is kept.
            // A category with no matching entries gets no key at all, so an empty log gives an
            // empty dictionary and a total of 0.
            if (transaction.Category.IsIncome() != incomesOnly)
                continue;

            // Amounts add up per category. For example, two entries of 40 and 60 in the same
            // category give 100.
            totals[transaction.Category] = totals.TryGetValue(transaction.Category, out var currentAmount)
                ? currentAmount + transaction.Amount
                : transaction.Amount;
        }

        return totals;
    }

    private static double SumTotals(Dictionary<WealthUseCategory, double> totals)
    {
        var total = 0d;
        foreach (var amount in totals.Values)
            total += amount;
        return total;
    }
}

using Torlavan.Api;
using Torlavan.Api.Modding;
using System.Runtime.CompilerServices;

namespace Torlavan4X.Core.Features.Economy.Components;

/// <summary>
/// Per-empire-entity circular log of wealth transactions with a fixed
/// capacity. Amount/category/timestamp are split into three parallel fixed
/// buffers so filtering by category scans a tight int array.
/// </summary>
[ModComponent("torlavan4x.core.wealth_transaction_log")]
public struct WealthTransactionLog : IComponent
{
    // Older entries are dropped (oldest-first) when full.
    public const int MaxEntries = 2048;

    /// <summary>
    /// Entries merge by whole day, computed as timestamp / 86400, so timestamps must be in seconds.
    /// </summary>
    private const long SecondsPerDay = 86400L;

    /// <summary>
    /// Head is the slot the next new entry goes into; Count is capped at MaxEntries.
    /// </summary>
    public int Head;
    public int Count;
    public unsafe fixed double Amounts[MaxEntries];
    public unsafe fixed int Categories[MaxEntries];
    public unsafe fixed long Timestamps[MaxEntries];

    /// <summary>
    /// Records a transaction, merging it into an existing entry of the same
    /// category within the same day when one is found among the most recent
    /// entries. Same-category events on different days remain distinct
    /// entries. Non-positive amounts are ignored.
    /// </summary>
    public unsafe void Append(WealthUseCategory category, double amount, long timestamp)
    {
        if (amount <= 0.0)
        {
            return;
        }

        int rawCategory = (int)category;
        long day = timestamp / SecondsPerDay;

        fixed (double* amounts = Amounts)
        fixed (int* categories = Categories)
        fixed (long* timestamps = Timestamps)
        {
            // Walks newest to oldest, i = 1 being the entry just before Head, and stops at Count
            // so empty slots are never read.
            for (int i = 1; i <= Count; i++)
            {
                // Adding MaxEntries keeps the index non-negative before the modulo, e.g. Head 0, i
                // 1 gives 2047.
                int index = (Head - i + MaxEntries) % MaxEntries;
                if (categories[index] == rawCategory && timestamps[index] / SecondsPerDay == day)
                {
                    amounts[index] += amount;
                    return;
                }

                // Once we walk past the same-day window there is no point
                // scanning the rest of the buffer.
                if (timestamps[index] / SecondsPerDay < day)
                {
                    break;
                }
            }

            // When the log is full, Head points at the oldest entry, so this write overwrites it.
            amounts[Head] = amount;
            categories[Head] = rawCategory;
            timestamps[Head] = timestamp;
            if (Count < MaxEntries)
            {
                Count++;
            }

            Head = (Head + 1) % MaxEntries;
        }
    }

    public unsafe bool TryGetEntry(int indexFromOldest, out WealthTransaction transaction)
    {
        if (indexFromOldest < 0 || indexFromOldest >= Count)
        {
            transaction = default;
            return false;
        }

        // Before the buffer wraps, the oldest entry sits at slot 0; once it is full, the oldest
        // entry is at Head. For example, Head 5 and index 0 read slot 5.
        int ringIndex = Count == MaxEntries ? (Head + indexFromOldest) % MaxEntries : indexFromOldest;

        fixed (double* amounts = Amounts)
        fixed (int* categories = Categories)
        fixed (long* timestamps = Timestamps)
        {
            transaction = new WealthTransaction
            {
                Amount = amounts[ringIndex],
                Category = (WealthUseCategory)categories[ringIndex],
                Timestamp = timestamps[ringIndex],
            };
        }

        return true;
    }
}

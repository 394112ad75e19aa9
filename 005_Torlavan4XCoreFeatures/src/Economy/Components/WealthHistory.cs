/*
 * Keeps the last 18 balance samples and their timestamps in two parallel fixed-size buffers used
 * as a ring. Append overwrites the oldest slot once the ring is full, and TryGetSnapshot reads the
 * samples back by age, oldest first.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using System.Runtime.CompilerServices;

namespace Torlavan4X.Core.Features.Economy.Components;

[ModComponent("torlavan4x.core.wealth_history")]
public struct WealthHistory : IComponent
{
    public const int MaxEntries = 18;

    public int Head;
    public int Count;
    public long LastSnapshotDay;
    public unsafe fixed double Balances[MaxEntries];
    public unsafe fixed long Timestamps[MaxEntries];

    public unsafe void Append(double balance, long timestamp)
    {
        fixed (double* balances = Balances)
        fixed (long* timestamps = Timestamps)
        {
            balances[Head] = balance;
            timestamps[Head] = timestamp;

            if (Count < MaxEntries)
            {
                Count++;
            }

            Head = (Head + 1) % MaxEntries;
        }
    }

    public unsafe bool TryGetSnapshot(int indexFromOldest, out WealthSnapshot snapshot)
    {
        if (indexFromOldest < 0 || indexFromOldest >= Count)
        {
            snapshot = default;
            return false;
        }

        // Before the ring wraps, Head equals Count and the oldest entry is in slot 0; once it is
        // full, the oldest sits at Head. After 20 appends Head is 2, so index 0 maps to slot 2,
        // which holds the third value appended.
        int ringIndex = Count == MaxEntries ? (Head + indexFromOldest) % MaxEntries : indexFromOldest;

        fixed (double* balances = Balances)
        fixed (long* timestamps = Timestamps)
        {
            snapshot = new WealthSnapshot
            {
                Balance = balances[ringIndex],
                Timestamp = timestamps[ringIndex],
            };
        }

        return true;
    }
}

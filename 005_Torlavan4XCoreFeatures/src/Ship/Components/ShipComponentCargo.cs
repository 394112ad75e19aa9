using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

/// <summary>
/// Loose components carried aboard a ship as cargo, stored as stacks keyed by
/// design handle.
/// </summary>
[ModComponent("torlavan4x.core.ship_component_cargo")]
public unsafe struct ShipComponentCargo : IComponent
{
    /// <summary>
    /// Fixed capacity; AddComponent refuses a new design handle once 64 distinct stacks exist, but
    /// it can still add to an existing stack.
    /// </summary>
    public const int MaxEntries = 64;

    public int Count;

    // Parallel arrays indexed by [0, Count).
    public fixed int DesignHandles[MaxEntries];
    public fixed double Quantities[MaxEntries];

    public double GetQuantity(int designHandle)
    {
        // Negative handles are never stored, so they always read as zero.
        if (designHandle < 0) return 0;
        for (int i = 0; i < Count; i++)
            if (DesignHandles[i] == designHandle) return Quantities[i];
        return 0;
    }

    // Read a single entry by index — for board/offload flows that pick an entry off
    // a list rather than query by handle.
    public bool TryGetEntry(int index, out int designHandle, out double quantity)
    {
        if (index < 0 || index >= Count) { designHandle = 0; quantity = 0; return false; }
        designHandle = DesignHandles[index];
        quantity = Quantities[index];
        return true;
    }

    // Adds `quantity` to an existing stack, or appends a new stack if room remains.
    public bool AddComponent(int designHandle, double quantity)
    {
        // Handle 0 is accepted, while freed slots are also zeroed; only rows below Count hold
        // entries.
        if (designHandle < 0 || quantity <= 0) return false;
        for (int i = 0; i < Count; i++)
        {
            if (DesignHandles[i] == designHandle) { Quantities[i] += quantity; return true; }
        }
        if (Count >= MaxEntries) return false;
        DesignHandles[Count] = designHandle;
        Quantities[Count] = quantity;
        Count++;
        return true;
    }

    // Returns how much was actually removed (capped at what's on hand); compacts and
    // drops the row when its quantity hits zero.
    public double RemoveComponent(int designHandle, double quantity)
    {
        if (designHandle < 0 || quantity <= 0) return 0;
        for (int i = 0; i < Count; i++)
        {
            if (DesignHandles[i] != designHandle) continue;
            // Caps removal at what is on hand: asking 5 from a stack of 3 takes 3 and drops the
            // row.
            var taken = Quantities[i] > quantity ? quantity : Quantities[i];
            Quantities[i] -= taken;
            // Swap-with-last removal: the last row moves into slot i, so entry order is not kept
            // and indexes from TryGetEntry shift.
            if (Quantities[i] <= 0)
            {
                int last = Count - 1;
                DesignHandles[i] = DesignHandles[last];
                Quantities[i] = Quantities[last];
                DesignHandles[last] = 0;
                Quantities[last] = 0;
                Count--;
            }
            return taken;
        }
        return 0;
    }
}

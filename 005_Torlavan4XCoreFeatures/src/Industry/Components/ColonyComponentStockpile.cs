using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Industry.Components;

/// <summary>
/// Built ship components stored at a colony, as stacks keyed by design handle. The colony-side
/// twin of ShipComponentCargo, so cargo moves between the two stack by stack.
/// </summary>
[ModComponent("torlavan4x.core.colony_component_stockpile")]
public unsafe struct ColonyComponentStockpile : IComponent
{
    /// <summary>
    /// At most 64 distinct designs; existing stacks can still grow when full.
    /// </summary>
    public const int MaxEntries = 64;

    public int Count;

    // Parallel arrays indexed by [0, Count).
    public fixed int DesignHandles[MaxEntries];
    public fixed double Quantities[MaxEntries];

    public static ColonyComponentStockpile CreateDefault() => default;

    public double GetQuantity(int designHandle)
    {
        if (designHandle < 0) return 0;
        for (int i = 0; i < Count; i++)
            if (DesignHandles[i] == designHandle) return Quantities[i];
        return 0;
    }

    // Read a single entry by index, for lists that walk the stockpile.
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

    // Returns how much was actually removed (capped at what's on hand); drops the row when its
    // quantity reaches zero, moving the last row into its slot.
    public double RemoveComponent(int designHandle, double quantity)
    {
        if (designHandle < 0 || quantity <= 0) return 0;
        for (int i = 0; i < Count; i++)
        {
            if (DesignHandles[i] != designHandle) continue;
            var taken = Quantities[i] > quantity ? quantity : Quantities[i];
            Quantities[i] -= taken;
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

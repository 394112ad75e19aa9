using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.OrdnanceDesigner.Components;

/// <summary>
/// Unmanaged ordnance template for a ship class. Each row pairs an
/// ordnance design entity handle with a per-ship build quantity.
/// Both arrays are kept in step; a new template starts empty (Count = 0).
/// </summary>
[ModComponent("torlavan4x.core.ship_class_ordnance_template")]
public unsafe struct ShipClassOrdnanceTemplate : IComponent
{
    /// <summary>Maximum ordnance designs on a single class template.</summary>
    public const int MaxEntries = 32;

    /// <summary>Number of rows currently populated. Entries beyond this index are ignored.</summary>
    public int Count;

    /// <summary>Ordnance design entity handles, one per row.</summary>
    public fixed int DesignHandles[MaxEntries];

    /// <summary>Per-ship quantities, parallel to DesignHandles.</summary>
    public fixed int Quantities[MaxEntries];

    /// <summary>Returns the quantity assigned to <paramref name="designHandle"/>, or 0 when that handle
    /// has no row on this template.</summary>
    public unsafe int GetQuantity(int designHandle)
    {
        // Negative handles are rejected, so they can never match a row.
        if (designHandle < 0) return 0;
        fixed (int* handles = DesignHandles)
        fixed (int* quantities = Quantities)
        {
            // Only the first Count rows are searched; slots past Count are ignored.
            for (int i = 0; i < Count; i++)
            {
                if (handles[i] == designHandle) return quantities[i];
            }
        }
        return 0;
    }

    /// <summary>Reads the row at <paramref name="index"/>. Returns false if the index is out of range.</summary>
    public unsafe bool TryGetEntry(int index, out int designHandle, out int quantity)
    {
        // The bound check is against Count, not MaxEntries, so cleared or unused slots are never
        // returned.
        if (index < 0 || index >= Count)
        {
            designHandle = 0;
            quantity = 0;
            return false;
        }
        fixed (int* handles = DesignHandles)
        fixed (int* quantities = Quantities)
        {
            designHandle = handles[index];
            quantity = quantities[index];
            return true;
        }
    }

    /// <summary>
    /// Sets the quantity for <paramref name="designHandle"/>, adding a new row if absent.
    /// A quantity of ≤ 0 removes the row. Returns false only when the template is full and the
    /// handle is not already present.
    /// </summary>
    public unsafe bool SetQuantity(int designHandle, int quantity)
    {
        if (designHandle < 0) return false;
        // A zero or negative quantity removes the row and reports success, even when no row
        // existed.
        if (quantity <= 0)
        {
            Remove(designHandle);
            return true;
        }
        fixed (int* handles = DesignHandles)
        fixed (int* quantities = Quantities)
        {
            // Updating an existing handle succeeds even when the template is full.
            for (int i = 0; i < Count; i++)
            {
                if (handles[i] != designHandle) continue;
                quantities[i] = quantity;
                return true;
            }
            // Full means 32 rows; a new handle is refused here and nothing changes.
            if (Count >= MaxEntries) return false;
            handles[Count] = designHandle;
            quantities[Count] = quantity;
            Count++;
            return true;
        }
    }

    /// <summary>Removes the row for <paramref name="designHandle"/>, moving the last row into its place.
    /// Returns false when the handle had no row.</summary>
    public unsafe bool Remove(int designHandle)
    {
        if (designHandle < 0) return false;
        fixed (int* handles = DesignHandles)
        fixed (int* quantities = Quantities)
        {
            for (int i = 0; i < Count; i++)
            {
                if (handles[i] != designHandle) continue;
                // Swap-remove is constant-time but reorders rows, so row indices are not stable
                // across removals.
                int last = Count - 1;
                handles[i] = handles[last];
                quantities[i] = quantities[last];
                // The vacated last slot is zeroed so entries past Count stay zero.
                handles[last] = 0;
                quantities[last] = 0;
                Count--;
                return true;
            }
        }
        return false;
    }
}

using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Industry;

namespace Torlavan4X.Core.Features.Ship.Components;

/// <summary>
/// Planetary installations carried aboard a ship as cargo, stored as stacks keyed
/// by installation type. The None installation type is never a valid entry.
/// </summary>
[ModComponent("torlavan4x.core.ship_installation_cargo")]
public unsafe struct ShipInstallationCargo : IComponent
{
    /// <summary>
    /// At most 16 distinct installation types; adding to an existing type is still possible when
    /// full.
    /// </summary>
    public const int MaxEntries = 16;

    public int Count;

    // Parallel arrays indexed by [0, Count).
    public fixed int InstallationTypes[MaxEntries];
    public fixed int Quantities[MaxEntries];

    public int GetQuantity(InstallationType installationType)
    {
        // Ids of zero or less (None and anything below) are never stored and always read as zero.
        var id = (int)installationType;
        if (id <= 0) return 0;
        for (int i = 0; i < Count; i++)
            if (InstallationTypes[i] == id) return Quantities[i];
        return 0;
    }

    /// <summary>
    /// An out-of-range index yields None and 0, the same pair no stored entry can have, since None
    /// is never added.
    /// </summary>
    public bool TryGetEntry(int index, out InstallationType installationType, out int quantity)
    {
        if (index < 0 || index >= Count)
        {
            installationType = InstallationType.None;
            quantity = 0;
            return false;
        }
        installationType = (InstallationType)InstallationTypes[index];
        quantity = Quantities[index];
        return true;
    }

    // Adds `quantity` to an existing stack, or appends a new stack if room remains.
    // Returns false for a None installation type, a non-positive quantity, or no room.
    public bool TryAddInstallation(InstallationType installationType, int quantity)
    {
        var id = (int)installationType;
        // Quantities add with no overflow check; a stack near int.MaxValue wraps if more is added.
        if (id <= 0 || quantity <= 0) return false;
        for (int i = 0; i < Count; i++)
        {
            if (InstallationTypes[i] == id) { Quantities[i] += quantity; return true; }
        }
        if (Count >= MaxEntries) return false;
        InstallationTypes[Count] = id;
        Quantities[Count] = quantity;
        Count++;
        return true;
    }

    // Returns how much was actually removed (capped at what's on hand); compacts and
    // drops the row when its quantity hits zero.
    public int RemoveInstallation(InstallationType installationType, int quantity)
    {
        var id = (int)installationType;
        if (id <= 0 || quantity <= 0) return 0;
        for (int i = 0; i < Count; i++)
        {
            if (InstallationTypes[i] != id) continue;
            // Caps removal at the stack size: removing 10 from 4 returns 4 and drops the row.
            var taken = Quantities[i] > quantity ? quantity : Quantities[i];
            Quantities[i] -= taken;
            // Swap-with-last removal, so order is not kept and indexes taken before the call may
            // no longer match.
            if (Quantities[i] <= 0)
            {
                int last = Count - 1;
                InstallationTypes[i] = InstallationTypes[last];
                Quantities[i] = Quantities[last];
                InstallationTypes[last] = 0;
                Quantities[last] = 0;
                Count--;
            }
            return taken;
        }
        return 0;
    }
}

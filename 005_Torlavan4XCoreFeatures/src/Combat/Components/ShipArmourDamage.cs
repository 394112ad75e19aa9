/*
 * Stores per-column armour damage in an inline buffer of 128 ints, with bounds-checked accessors.
 */
using System;
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Combat.Components;

[ModComponent("torlavan4x.core.ship_armour_damage")]
public struct ShipArmourDamage : IComponent
{
    public const int MaxColumns = 128;

    public int ColumnCount;

    public unsafe fixed int Damage[MaxColumns];

    public unsafe int GetDamageAt(int index)
    {
        // Casting to uint turns negatives into huge values, so -1 becomes 4294967295 and is
        // rejected with the too-large indices; the check is against the 128 capacity, not
        // ColumnCount.
        if ((uint)index >= MaxColumns)
            throw new ArgumentOutOfRangeException(nameof(index));

        fixed (int* ptr = Damage)
        {
            return ptr[index];
        }
    }

    public unsafe void SetDamageAt(int index, int value)
    {
        if ((uint)index >= MaxColumns)
            throw new ArgumentOutOfRangeException(nameof(index));

        fixed (int* ptr = Damage)
        {
            ptr[index] = value;
        }
    }
}

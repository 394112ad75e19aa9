using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

/// <summary>
/// A leader's bonus values, keyed by bonus type id (see LeaderBonusTypeRegistry). Only the bonuses
/// the leader has are stored; an absent bonus reads as the default the caller passes.
/// </summary>
[ModComponent("core.leader_bonuses")]
public unsafe struct LeaderBonusesComponent : IComponent
{
    /// <summary>
    /// At most 32 distinct bonus types; SetBonus ignores a new type once all slots are used.
    /// </summary>
    public const int MaxEntries = 32;

    public int Count;

    // Parallel arrays indexed by [0, Count).
    public fixed int BonusTypeIds[MaxEntries];
    public fixed float Values[MaxEntries];

    /// <summary>
    /// The stored value of the bonus type, or defaultValue when the leader has none.
    /// </summary>
    public float GetBonus(int bonusTypeId, float defaultValue)
    {
        for (int i = 0; i < Count; i++)
            if (BonusTypeIds[i] == bonusTypeId) return Values[i];
        return defaultValue;
    }

    /// <summary>
    /// Stores the value, replacing any earlier value of the same bonus type.
    /// </summary>
    public void SetBonus(int bonusTypeId, float value)
    {
        for (int i = 0; i < Count; i++)
        {
            if (BonusTypeIds[i] == bonusTypeId) { Values[i] = value; return; }
        }
        if (Count >= MaxEntries) return;
        BonusTypeIds[Count] = bonusTypeId;
        Values[Count] = value;
        Count++;
    }
}

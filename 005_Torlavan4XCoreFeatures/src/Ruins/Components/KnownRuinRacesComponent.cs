/*
 * Keeps up to 64 distinct ruin race entity ids inline in an unmanaged component, with a linear
 * lookup and append-only insertion.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ruins.Components;

[ModComponent("torlavan4x.core.known_ruin_races")]
public unsafe struct KnownRuinRacesComponent : IComponent
{
    public const int MaxEntries = 64;

    public int Count;
    /// <summary>
    /// Only the first Count slots are read by Contains; Add writes the next id at index Count.
    /// </summary>
    public fixed long RuinRaceEntityIds[MaxEntries];

    public bool Contains(EntityId ruinRaceEntityId)
    {
        var rawRuinRaceEntityId = ruinRaceEntityId.Id;
        if (rawRuinRaceEntityId <= 0)
        {
            return false;
        }

        fixed (long* entityIds = RuinRaceEntityIds)
        {
            for (var index = 0; index < Count; index++)
            {
                if (entityIds[index] == rawRuinRaceEntityId)
                {
                    return true;
                }
            }
        }

        return false;
    }

    public bool Add(EntityId ruinRaceEntityId)
    {
        var rawRuinRaceEntityId = ruinRaceEntityId.Id;
        // Non-positive ids, ids already present and a full buffer all return false, so at most 64
        // unique positive ids are ever stored.
        if (rawRuinRaceEntityId <= 0 || Contains(ruinRaceEntityId) || Count >= MaxEntries)
        {
            return false;
        }

        fixed (long* entityIds = RuinRaceEntityIds)
        {
            entityIds[Count] = rawRuinRaceEntityId;
            Count++;
        }

        return true;
    }
}

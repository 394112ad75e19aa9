/*
 * Keeps up to 64 distinct faction entity ids inline in an unmanaged component, with a linear
 * membership check and append-only insertion.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ruins.Components;

[ModComponent("torlavan4x.core.construct_discovery")]
public unsafe struct ConstructDiscoveryComponent : IComponent
{
    public const int MaxEntries = 64;

    public int Count;
    /// <summary>
    /// Only the first Count slots hold ids; Contains never reads past Count, and Add writes the
    /// next id at index Count.
    /// </summary>
    public fixed long FactionEntityIds[MaxEntries];

    public bool Contains(EntityId factionEntityId)
    {
        var rawFactionEntityId = factionEntityId.Id;
        if (rawFactionEntityId <= 0)
        {
            return false;
        }

        fixed (long* entityIds = FactionEntityIds)
        {
            for (var index = 0; index < Count; index++)
            {
                if (entityIds[index] == rawFactionEntityId)
                {
                    return true;
                }
            }
        }

        return false;
    }

    public bool Add(EntityId factionEntityId)
    {
        var rawFactionEntityId = factionEntityId.Id;
        // Rejects non-positive ids, duplicates and a full buffer, so the stored ids stay unique
        // and positive; adding a 65th id returns false.
        if (rawFactionEntityId <= 0 || Contains(factionEntityId) || Count >= MaxEntries)
        {
            return false;
        }

        fixed (long* entityIds = FactionEntityIds)
        {
            entityIds[Count] = rawFactionEntityId;
            Count++;
        }

        return true;
    }
}

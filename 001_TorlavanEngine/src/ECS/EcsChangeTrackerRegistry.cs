/*
 * Attaches one change tracker to each EntityStore from outside the store. The weak table lets a
 * tracker be collected together with its store.
 */
using System.Runtime.CompilerServices;
using Friflo.Engine.ECS;

namespace Torlavan.Engine.ECS;

internal static class EcsChangeTrackerRegistry
{
    private static readonly ConditionalWeakTable<EntityStore, EcsChangeTracker> Trackers = new();

    public static EcsChangeTracker GetOrCreate(EntityStore store)
        => Trackers.GetValue(store, _ => new EcsChangeTracker());

    /// <summary>
    /// Never creates a tracker, so writes to a store that has no tracker yet are not recorded.
    /// </summary>
    public static bool TryGet(EntityStore store, out EcsChangeTracker tracker)
    {
        if (Trackers.TryGetValue(store, out var t))
        {
            tracker = t;
            return true;
        }

        tracker = null!;
        return false;
    }
}

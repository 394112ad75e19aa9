/*
 * Attaches one ComponentRegistry and one WorldComponentStore to each EntityStore through
 * ConditionalWeakTable. Each entry lives only as long as its store. Bind replaces any existing
 * entry, and GetOrCreate makes a default one lazily. A Bind after GetOrCreate installs a new
 * object, while references fetched earlier still point to the old one.
 */
using Friflo.Engine.ECS;
using System.Runtime.CompilerServices;

namespace Torlavan.Engine.ECS
{
    internal static class ComponentRegistryStoreMap
    {
        private static readonly ConditionalWeakTable<EntityStore, ComponentRegistry> Registries = new();

        public static void Bind(EntityStore store, ComponentRegistry registry)
        {
            // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
            // first.
            Registries.Remove(store);
            Registries.Add(store, registry);
        }

        public static ComponentRegistry GetOrCreate(EntityStore store)
            => Registries.GetValue(store, static _ => new ComponentRegistry());
    }

    internal static class WorldComponentStoreMap
    {
        private static readonly ConditionalWeakTable<EntityStore, WorldComponentStore> Stores = new();

        public static void Bind(EntityStore store, WorldComponentStore componentStore)
        {
            // Same remove-then-add as in the registry map, so rebinding a store replaces its
            // component store instead of throwing.
            Stores.Remove(store);
            Stores.Add(store, componentStore);
        }

        public static WorldComponentStore GetOrCreate(EntityStore store)
            => Stores.GetValue(store, static _ => new WorldComponentStore());
    }
}

/*
 * Routes component reads and writes for a Friflo entity to the WorldComponentStore kept for that
 * entity's EntityStore, looking it up through WorldComponentStoreMap with the entity's Id as the
 * key. Every call goes through GetOrCreate, so a store that has never been bound gets an empty
 * WorldComponentStore on first use. SetUntyped lets callers holding only a runtime Type and a
 * boxed value reach the generic Set path. It builds the closed generic SetTyped method once per
 * type by reflection and caches it in a dictionary guarded by a lock.
 */
using Friflo.Engine.ECS;
using Torlavan.Api;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Torlavan.Engine.ECS
{
    internal static class ComponentBridge
    {
        /// <summary>
        /// Returns the reference produced by the store's Get, so callers can change the component
        /// in place without calling Set again.
        /// </summary>
        public static ref T Get<T>(Friflo.Engine.ECS.Entity entity) where T : struct, IComponent
            => ref WorldComponentStoreMap.GetOrCreate(entity.Store).Get<T>(entity.Id);

        public static bool Has<T>(Friflo.Engine.ECS.Entity entity) where T : struct, IComponent
            => WorldComponentStoreMap.GetOrCreate(entity.Store).Has<T>(entity.Id);

        public static void Set<T>(Friflo.Engine.ECS.Entity entity, T component) where T : struct, IComponent
            => WorldComponentStoreMap.GetOrCreate(entity.Store).Set(entity.Id, component);

        public static void Remove<T>(Friflo.Engine.ECS.Entity entity) where T : struct, IComponent
            => WorldComponentStoreMap.GetOrCreate(entity.Store).Remove<T>(entity.Id);

        public static IEnumerable<object> EnumeratePublicComponents(Friflo.Engine.ECS.Entity entity)
            => WorldComponentStoreMap.GetOrCreate(entity.Store).GetAll(entity.Id);

        public static void RemoveAll(Friflo.Engine.ECS.Entity entity)
            => WorldComponentStoreMap.GetOrCreate(entity.Store).RemoveAll(entity.Id);

        public static void SetUntyped(Friflo.Engine.ECS.Entity entity, Type publicType, object component)
        {
            // A null component is rejected before any reflection work, so no cache entry is built
            // for a call that cannot succeed.
            if (component is null) throw new ArgumentNullException(nameof(component));

            MethodInfo method;
            // The cache is a plain Dictionary, so both the lookup and the insert stay under one
            // lock; only the Invoke runs outside it.
            lock (ReflectionLock)
            {
                if (!SetUntypedMethods.TryGetValue(publicType, out method!))
                {
                    // MakeGenericMethod throws ArgumentException if publicType is not a struct
                    // implementing IComponent, so nothing is cached for such a type.
                    method = typeof(ComponentBridge)
                        .GetMethod(nameof(SetTyped), BindingFlags.Static | BindingFlags.NonPublic)!
                        .MakeGenericMethod(publicType);

                    SetUntypedMethods[publicType] = method;
                }
            }

            // The boxed component must be of publicType or Invoke throws, and exceptions thrown
            // inside Set arrive wrapped in TargetInvocationException.
            method.Invoke(null, new object[] { entity, component });
        }

        // private generic helper so we can call with known type
        private static void SetTyped<T>(Friflo.Engine.ECS.Entity entity, T component) where T : struct, IComponent
            => Set(entity, component);
        /// <summary>
        /// Keyed by component type; each closed SetTyped MethodInfo is built once and reused on
        /// later calls.
        /// </summary>
        private static readonly Dictionary<Type, MethodInfo> SetUntypedMethods = new Dictionary<Type, MethodInfo>();
        private static readonly object ReflectionLock = new object();
    }
}

/*
 * Holds one ECS world made of three parts: a lazily created Friflo EntityStore for entity
 * identity, a separate WorldComponentStore for component values, and a ComponentRegistry for keys.
 * Creating the store binds the registry and the component store to it through the two store maps.
 * ForEach registers its component types, iterates the component store and reports every visited
 * component to the change tracker. Snapshots serialize the world through WorldStateSerializer, and
 * restoring one replaces the current entities.
 */
using System.IO;
using Friflo.Engine.ECS;
using Torlavan.Api;
using Torlavan.Api.Serialization;
using Torlavan.Engine.Serialization;

namespace Torlavan.Engine.ECS;

public class World : IWorld
{
    private EntityStore? _store;
    private readonly ComponentRegistry _componentRegistry;
    private readonly WorldComponentStore _componentStore;
    private readonly WorldStateSerializer _worldStateSerializer;

    public World()
        : this(new ComponentRegistry())
    {
    }

    public World(ComponentRegistry componentRegistry)
    {
        _componentRegistry = componentRegistry ?? throw new ArgumentNullException(nameof(componentRegistry));
        _componentStore = new WorldComponentStore();
        _worldStateSerializer = new WorldStateSerializer(_componentRegistry);
    }

    internal ComponentRegistry ComponentRegistry => _componentRegistry;

    /// <summary>
    /// Reading this creates the store and its tracker on first use, so every ForEach leaves a
    /// tracker behind even if nothing is watched.
    /// </summary>
    internal EcsChangeTracker ChangeTracker => EcsChangeTrackerRegistry.GetOrCreate(Store);

    /// <summary>
    /// Direct access to the underlying Friflo ECS EntityStore.
    /// Exposed for potential advanced usage.
    /// </summary>
    public EntityStore Store => _store ??= CreateStore();

    private EntityStore CreateStore()
    {
        var store = new EntityStore();
        ComponentRegistryStoreMap.Bind(store, _componentRegistry);
        WorldComponentStoreMap.Bind(store, _componentStore);
        return store;
    }

    public void Reset()
    {
        Clear();
    }

    public void Clear()
    {
        // Without a store there are no entities or trackers, so only the component values need
        // dropping.
        if (_store is null)
        {
            _componentStore.Clear();
            return;
        }

        // Watches are dropped and Generation is incremented before any entity is deleted.
        if (EcsChangeTrackerRegistry.TryGet(_store, out var t))
            t.ClearAllWatches();

        _componentStore.Clear();
        foreach (var entity in _store.Entities)
        {
            if (entity.IsNull)
                continue;
            entity.DeleteEntity();
        }
    }

    public IEntityRef CreateEntity() => new EntityRef(Store.CreateEntity());

    public IEntityRef? GetEntity(EntityId id)
    {
        // Non-positive ids return null without touching the store.
        if (id.Id <= 0 || id == EntityId.Invalid) return null;

        try
        {
            var entity = Store.GetEntityById((int)id.Id);
            if (entity.IsNull) return null;
            return new EntityRef(entity);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    public void ForEach<T1>(WorldEach1<T1> action) where T1 : unmanaged, IComponent
    {
        if (action is null) throw new ArgumentNullException(nameof(action));

        _componentRegistry.EnsureRegistered<T1>();
        // Every visited component is passed to RecordChange, because the action receives it by
        // reference and may have written to it; the tracker keeps only the watched pairs.
        _componentStore.ForEach(action, ChangeTracker.RecordChange);
    }

    public void ForEach<T1, T2>(WorldEach2<T1, T2> action)
        where T1 : unmanaged, IComponent
        where T2 : unmanaged, IComponent
    {
        if (action is null) throw new ArgumentNullException(nameof(action));

        _componentRegistry.EnsureRegistered<T1>();
        _componentRegistry.EnsureRegistered<T2>();
        _componentStore.ForEach(action, ChangeTracker.RecordChange);
    }

    public void ForEach<T1, T2, T3>(WorldEach3<T1, T2, T3> action)
        where T1 : unmanaged, IComponent
        where T2 : unmanaged, IComponent
        where T3 : unmanaged, IComponent
    {
        if (action is null) throw new ArgumentNullException(nameof(action));

        _componentRegistry.EnsureRegistered<T1>();
        _componentRegistry.EnsureRegistered<T2>();
        _componentRegistry.EnsureRegistered<T3>();
        _componentStore.ForEach(action, ChangeTracker.RecordChange);
    }

    public void DestroyEntity(EntityId id)
    {
        if (id.Id <= 0 || id == EntityId.Invalid) return;

        Entity entity;
        try
        {
            entity = Store.GetEntityById((int)id.Id);
        }
        catch (ArgumentException)
        {
            // Ignore missing entities.
            return;
        }

        if (!entity.IsNull)
        {
            // Component values live outside the EntityStore, so they are removed here first;
            // without this step they would outlive the entity.
            _componentStore.RemoveAll((int)id.Id);
            entity.DeleteEntity();
        }
    }

    public WorldSnapshot CreateSnapshot()
    {
        // Ids are gathered from the store to fill in the entity count and id list that are stored
        // next to the serialized data.
        var ids = new List<int>();

        foreach (var entity in Store.Entities)
        {
            if (entity.IsNull)
                continue;

            ids.Add(entity.Id);
        }

        using var ms = new MemoryStream();

        _worldStateSerializer.WriteWorld(this, ms);

        return new WorldSnapshot
        {
            SerializedData = ms.ToArray(),
            CreatedAt = DateTime.UtcNow,
            EntityCount = ids.Count,
            EntityIds = ids.ToArray()
        };
    }

    public void RestoreSnapshot(WorldSnapshot snapshot)
    {
        if (snapshot is null)
            throw new ArgumentNullException(nameof(snapshot));

        // A null snapshot has already thrown above; the stored bytes are read back through the
        // serializer.
        using var ms = new MemoryStream(snapshot.SerializedData);

        // The current entities are replaced; the entity ids stored in the snapshot are kept.
        _worldStateSerializer.ReadIntoWorld(this, ms, clearExisting: true);
    }
}

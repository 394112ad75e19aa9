/*
 * Stores component values per type in dense columns keyed by int entity id. It also tracks, per
 * entity, the set of types that entity has, so RemoveAll and GetAll reach only that entity's
 * columns. Columns are created on first touch, even by Has or Get. ForEach walks the first type's
 * column in order; for two or three types it skips entities missing any of the others. It passes
 * the values by reference so the action edits storage in place, and calls onChanged once per type
 * for each visited entity.
 */
using System.Runtime.InteropServices;
using Torlavan.Api;

namespace Torlavan.Engine.ECS;

internal sealed class WorldComponentStore
{
    /// <summary>
    /// One column per component type, always a ComponentColumn&lt;T&gt; for its key type, which the
    /// cast in GetColumn relies on.
    /// </summary>
    private readonly Dictionary<Type, IComponentColumn> _columns = new();
    /// <summary>
    /// Entity id to the component types it has; a set that becomes empty through Remove is deleted.
    /// </summary>
    private readonly Dictionary<int, HashSet<Type>> _entityTypes = new();

    public void Clear()
    {
        _columns.Clear();
        _entityTypes.Clear();
    }

    /// <summary>
    /// Throws KeyNotFoundException when the entity has no T.
    /// </summary>
    public ref T Get<T>(int entityId) where T : struct, IComponent
        => ref GetColumn<T>().Get(entityId);

    public bool Has<T>(int entityId) where T : struct, IComponent
        => GetColumn<T>().Has(entityId);

    public void Set<T>(int entityId, T component) where T : struct, IComponent
    {
        GetColumn<T>().Set(entityId, component);

        if (!_entityTypes.TryGetValue(entityId, out var types))
        {
            types = [];
            _entityTypes[entityId] = types;
        }

        types.Add(typeof(T));
    }

    public void Remove<T>(int entityId) where T : struct, IComponent
    {
        GetColumn<T>().Remove(entityId);

        if (_entityTypes.TryGetValue(entityId, out var types))
        {
            types.Remove(typeof(T));
            if (types.Count == 0) _entityTypes.Remove(entityId);
        }
    }

    public void RemoveAll(int entityId)
    {
        // An entity with no recorded types has nothing to remove.
        if (!_entityTypes.TryGetValue(entityId, out var types))
            return;

        foreach (var type in types.ToArray())
        {
            if (_columns.TryGetValue(type, out var col))
                col.Remove(entityId);
        }

        _entityTypes.Remove(entityId);
    }

    public IEnumerable<object> GetAll(int entityId)
    {
        if (!_entityTypes.TryGetValue(entityId, out var types))
            yield break;

        foreach (var type in types)
        {
            if (_columns.TryGetValue(type, out var col))
                yield return col.GetBoxed(entityId);
        }
    }

    public void ForEach<T1>(WorldEach1<T1> action, Action<EntityId, Type>? onChanged = null) where T1 : unmanaged, IComponent
    {
        var col = GetColumn<T1>();
        // The span reads the column's id list in place, without copying it.
        var ids = CollectionsMarshal.AsSpan(col.EntityIds);
        for (int i = 0; i < ids.Length; i++)
        {
            var entityId = new EntityId(ids[i], 0);
            // The ref points into the stored values, so writes by the action go straight into
            // storage.
            action(entityId, ref col.Get(ids[i]));
            onChanged?.Invoke(entityId, typeof(T1));
        }
    }

    public void ForEach<T1, T2>(WorldEach2<T1, T2> action, Action<EntityId, Type>? onChanged = null)
        where T1 : unmanaged, IComponent
        where T2 : unmanaged, IComponent
    {
        var col1 = GetColumn<T1>();
        var col2 = GetColumn<T2>();
        var ids = CollectionsMarshal.AsSpan(col1.EntityIds);
        for (int i = 0; i < ids.Length; i++)
        {
            int id = ids[i];
            // Entities that have T1 but no T2 are skipped, and visit order follows T1's column.
            if (col2.Has(id))
            {
                var entityId = new EntityId(id, 0);
                action(entityId, ref col1.Get(id), ref col2.Get(id));
                onChanged?.Invoke(entityId, typeof(T1));
                onChanged?.Invoke(entityId, typeof(T2));
            }
        }
    }

    public void ForEach<T1, T2, T3>(WorldEach3<T1, T2, T3> action, Action<EntityId, Type>? onChanged = null)
        where T1 : unmanaged, IComponent
        where T2 : unmanaged, IComponent
        where T3 : unmanaged, IComponent
    {
        var col1 = GetColumn<T1>();
        var col2 = GetColumn<T2>();
        var col3 = GetColumn<T3>();
        var ids = CollectionsMarshal.AsSpan(col1.EntityIds);
        for (int i = 0; i < ids.Length; i++)
        {
            int id = ids[i];
            if (col2.Has(id) && col3.Has(id))
            {
                var entityId = new EntityId(id, 0);
                action(entityId, ref col1.Get(id), ref col2.Get(id), ref col3.Get(id));
                onChanged?.Invoke(entityId, typeof(T1));
                onChanged?.Invoke(entityId, typeof(T2));
                onChanged?.Invoke(entityId, typeof(T3));
            }
        }
    }

    /// <summary>
    /// Creates an empty column on first use, so even Has or Get registers a column for the type.
    /// </summary>
    private ComponentColumn<T> GetColumn<T>() where T : struct, IComponent
    {
        if (_columns.TryGetValue(typeof(T), out var col))
            return (ComponentColumn<T>)col;

        var nc = new ComponentColumn<T>();
        _columns[typeof(T)] = nc;
        return nc;
    }
}

/// <summary>
/// Dense storage for one type: _entityIds and _values are parallel lists sharing an index, and
/// _indexByEntityId maps each id to that index.
/// </summary>
internal sealed class ComponentColumn<T> : IComponentColumn where T : struct, IComponent
{
    private readonly Dictionary<int, int> _indexByEntityId = new();
    private readonly List<int> _entityIds = [];
    private readonly List<T> _values = [];

    public List<int> EntityIds => _entityIds;

    public ref T Get(int entityId)
    {
        if (!_indexByEntityId.TryGetValue(entityId, out var index))
            throw new KeyNotFoundException($"Component '{typeof(T).Name}' not found on entity {entityId}.");

        // The ref is valid only until Set appends or Remove moves entries, either of which can
        // move or replace the list's backing array.
        return ref CollectionsMarshal.AsSpan(_values)[index];
    }

    public bool Has(int entityId) => _indexByEntityId.ContainsKey(entityId);

    public void Set(int entityId, T component)
    {
        if (_indexByEntityId.TryGetValue(entityId, out var index))
        {
            _values[index] = component;
            return;
        }

        // New entities append; the recorded index is the position the value is about to take.
        _indexByEntityId[entityId] = _values.Count;
        _entityIds.Add(entityId);
        _values.Add(component);
    }

    public void Remove(int entityId)
    {
        if (!_indexByEntityId.TryGetValue(entityId, out var index))
            return;

        // Swap-remove keeps the lists dense: with ids [4, 7, 9], removing 4 moves 9 into slot 0,
        // leaving [9, 7] and updating 9's index to 0. Column order therefore changes.
        int lastIndex = _values.Count - 1;
        if (index != lastIndex)
        {
            int lastEntityId = _entityIds[lastIndex];
            _entityIds[index] = lastEntityId;
            _values[index] = _values[lastIndex];
            _indexByEntityId[lastEntityId] = index;
        }

        // When the removed entity was already last, no move happens and only the tail is dropped.
        _entityIds.RemoveAt(lastIndex);
        _values.RemoveAt(lastIndex);
        _indexByEntityId.Remove(entityId);
    }

    /// <summary>
    /// Boxing copies the value, so the result does not alias storage.
    /// </summary>
    public object GetBoxed(int entityId) => Get(entityId);
}

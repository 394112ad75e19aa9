/*
 * Records which component types changed on which entities, but only for pairs registered with
 * Watch; changes to unwatched pairs are dropped. Writers report through RecordChange, and
 * ConsumeChanges returns what has built up and empties it. ClearAllWatches drops watches and
 * pending changes together and increments Generation.
 */
using Torlavan.Api;

namespace Torlavan.Engine.ECS;

internal sealed class EcsChangeTracker
{
    /// <summary>
    /// Entity id to the component types watched on it.
    /// </summary>
    private readonly Dictionary<long, HashSet<Type>> _watched = new();

    /// <summary>Counts the calls to ClearAllWatches, so a watcher sees its watches were dropped (e.g. by World.Clear).</summary>
    public int Generation { get; private set; }

    public void ClearAllWatches()
    {
        Generation++;
        _watched.Clear();
        _changed.Clear();
    }

    public void Watch(EntityId entityId, Type componentType)
    {
        // The invalid id is never watched, so its changes are never recorded.
        if (entityId == EntityId.Invalid) return;

        if (!_watched.TryGetValue(entityId.Id, out var set))
        {
            set = [];
            _watched[entityId.Id] = set;
        }

        set.Add(componentType);
    }

    public bool IsWatched(EntityId entityId, Type componentType)
        => _watched.TryGetValue(entityId.Id, out var set) && set.Contains(componentType);

    private readonly Dictionary<long, HashSet<Type>> _changed = new();

    public void RecordChange(EntityId entityId, Type componentType)
    {
        if (!IsWatched(entityId, componentType))
            return;

        if (!_changed.TryGetValue(entityId.Id, out var types))
        {
            types = [];
            _changed[entityId.Id] = types;
        }

        types.Add(componentType);
    }

    public IReadOnlyDictionary<long, HashSet<Type>> ConsumeChanges()
    {
        // With nothing pending, the live empty dictionary itself is returned instead of a copy.
        if (_changed.Count == 0) return _changed; // Optimization

        // The sets are copied before clearing, so the result keeps its contents after _changed is
        // emptied.
        var copy = new Dictionary<long, HashSet<Type>>(_changed.Count);
        foreach (var (k, v) in _changed)
            copy[k] = new HashSet<Type>(v);

        _changed.Clear();
        return copy;
    }
}

// Stands in for the Friflo.Engine.ECS package, which is not served: only the members the engine calls.
namespace Friflo.Engine.ECS;

/// <summary>
/// Allocates, finds, enumerates and deletes entity ids. Components are not held here.
/// </summary>
public sealed class EntityStore
{
    private readonly SortedSet<int> _alive = new();
    private int _nextId = 1;

    /// <summary>A snapshot of the live entities in id order, so callers may delete while iterating.</summary>
    public IEnumerable<Entity> Entities
    {
        get
        {
            lock (_alive)
            {
                var entities = new Entity[_alive.Count];
                var i = 0;
                foreach (var id in _alive)
                    entities[i++] = new Entity(this, id);
                return entities;
            }
        }
    }

    /// <summary>Creates an entity with the lowest id above every id handed out so far.</summary>
    public Entity CreateEntity()
    {
        lock (_alive)
            return CreateEntity(_nextId);
    }

    /// <summary>Creates an entity with the given id.</summary>
    /// <exception cref="ArgumentException">The id is not positive or is in use.</exception>
    public Entity CreateEntity(int id)
    {
        if (id <= 0)
            throw new ArgumentException($"Entity id must be greater than 0. id: {id}", nameof(id));
        lock (_alive)
        {
            if (!_alive.Add(id))
                throw new ArgumentException($"Entity id already in use. id: {id}", nameof(id));
            if (id >= _nextId)
                _nextId = id + 1;
        }
        return new Entity(this, id);
    }

    /// <summary>Returns the entity with the id; its <see cref="Entity.IsNull"/> is true if none lives.</summary>
    /// <exception cref="ArgumentException">The id is not positive.</exception>
    public Entity GetEntityById(int id)
    {
        if (id <= 0)
            throw new ArgumentException($"Entity id must be greater than 0. id: {id}", nameof(id));
        return new Entity(this, id);
    }

    public bool TryGetEntityById(int id, out Entity entity)
    {
        if (id > 0 && Contains(id))
        {
            entity = new Entity(this, id);
            return true;
        }

        entity = default;
        return false;
    }

    internal bool Contains(int id)
    {
        lock (_alive)
            return _alive.Contains(id);
    }

    internal void Delete(int id)
    {
        lock (_alive)
            _alive.Remove(id);
    }
}

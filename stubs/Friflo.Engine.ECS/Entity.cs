// Stands in for the Friflo.Engine.ECS package, which is not served: only the members the engine calls.
namespace Friflo.Engine.ECS;

/// <summary>
/// A handle to an entity of an <see cref="EntityStore"/>. Copies refer to the same entity;
/// <c>default(Entity)</c> and handles of deleted entities are null.
/// </summary>
public readonly struct Entity : IEquatable<Entity>
{
    private readonly EntityStore? _store;

    internal Entity(EntityStore store, int id)
    {
        _store = store;
        Id = id;
    }

    /// <summary>The entity id, unique within its store. 0 for a default handle.</summary>
    public int Id { get; }

    /// <summary>The store the entity belongs to; null for a default handle.</summary>
    public EntityStore Store => _store!;

    /// <summary>True for a default handle and for an entity that was deleted.</summary>
    public bool IsNull => _store is null || !_store.Contains(Id);

    /// <summary>Removes the entity from its store. Its id may later be reused.</summary>
    public void DeleteEntity()
    {
        if (_store is null)
            throw new InvalidOperationException("Cannot delete a null entity.");
        _store.Delete(Id);
    }

    public bool Equals(Entity other) => ReferenceEquals(_store, other._store) && Id == other.Id;

    public override bool Equals(object? obj) => obj is Entity other && Equals(other);

    public override int GetHashCode() => Id;

    public override string ToString() => IsNull ? "null" : $"id: {Id}";
}

namespace Torlavan.Api;

/// <summary>
/// A handle to one entity of an <see cref="IWorld"/>.
/// </summary>
public interface IEntityRef
{
    EntityId Id { get; }

    /// <summary>Adds the component, or replaces the one the entity holds.</summary>
    void Set<T>(T component) where T : struct, IComponent;

    /// <summary>A reference to the held component; writes through it change the entity.</summary>
    ref T Get<T>() where T : struct, IComponent;

    bool Has<T>() where T : struct, IComponent;

    void Remove<T>() where T : struct, IComponent;

    /// <summary>Copies every component of this entity onto <paramref name="target"/>.</summary>
    void CopyTo(IEntityRef target);

    IEnumerable<object> GetAllComponents();
}

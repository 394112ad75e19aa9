/*
 * Wraps a Friflo Entity as the API's entity handle and routes component reads and writes through
 * ComponentBridge. Set and Remove report to the store's change tracker when one exists, and that
 * tracker keeps the change only for watched pairs. Ids are built from the entity's integer id with
 * 0 as the second field.
 */
using Friflo.Engine.ECS;
using Torlavan.Api;

namespace Torlavan.Engine.ECS;

public struct EntityRef : IEntityRef
{
    private Entity _entity;

    public EntityId Id => new EntityId(_entity.Id, 0);

    public EntityRef(Entity entity) => _entity = entity;

    /// <summary>
    /// Adds or Updates a component to this entity.
    /// </summary>
    public void Set<T>(T component) where T : struct, IComponent
    {
        // An existing component is overwritten through the reference Get returns; otherwise
        // ComponentBridge.Set adds it. Both branches report the change.
        if (ComponentBridge.Has<T>(_entity))
        {
            ComponentBridge.Get<T>(_entity) = component;

            if (EcsChangeTrackerRegistry.TryGet(_entity.Store, out var tracker))
                tracker.RecordChange(Id, typeof(T));

            return;
        }

        ComponentBridge.Set(_entity, component);
        if (EcsChangeTrackerRegistry.TryGet(_entity.Store, out var tracker2))
            tracker2.RecordChange(Id, typeof(T));
    }

    /// <summary>
    /// Gets a reference to the component.
    /// </summary>
    public ref T Get<T>() where T : struct, IComponent
    {
        return ref ComponentBridge.Get<T>(_entity);
    }

    public bool Has<T>() where T : struct, IComponent
    {
        return ComponentBridge.Has<T>(_entity);
    }

    public void Remove<T>() where T : struct, IComponent
    {
        // A removal is reported as a change of that type, the same way a write is.
        ComponentBridge.Remove<T>(_entity);

        if (EcsChangeTrackerRegistry.TryGet(_entity.Store, out var tracker))
            tracker.RecordChange(Id, typeof(T));
    }

    /// <summary>
    /// Copies all components from this entity to the target entity.
    /// </summary>
    public void CopyTo(IEntityRef target)
    {
        EntityRef targetRef;

        // Only EntityRef targets are accepted, because the copy needs the wrapped Entity.
        if (target is EntityRef er)
        {
            targetRef = er;
        }
        else
        {
            throw new ArgumentException("Target must be an instance of EntityRef", nameof(target));
        }

        var components = GetAllComponents();

        foreach (var comp in components)
        {
            // Each boxed component is written under its runtime type, since its static type is not
            // known here.
            ComponentBridge.SetUntyped(targetRef._entity, comp.GetType(), comp);
        }
    }

    /// <summary>
    /// Yields lazily, so components are read only while the caller enumerates.
    /// </summary>
    public IEnumerable<object> GetAllComponents()
    {
        foreach (var comp in ComponentBridge.EnumeratePublicComponents(_entity))
        {
            yield return comp;
        }
    }
}

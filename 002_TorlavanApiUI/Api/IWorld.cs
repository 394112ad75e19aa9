using Torlavan.Api.Serialization;

namespace Torlavan.Api;

/// <summary>Visits one entity holding <typeparamref name="T1"/>; the component is passed by reference.</summary>
public delegate void WorldEach1<T1>(EntityId id, ref T1 c1);

/// <summary>Visits one entity holding both component types.</summary>
public delegate void WorldEach2<T1, T2>(EntityId id, ref T1 c1, ref T2 c2);

/// <summary>Visits one entity holding all three component types.</summary>
public delegate void WorldEach3<T1, T2, T3>(EntityId id, ref T1 c1, ref T2 c2, ref T3 c3);

/// <summary>
/// The entity world: creates, finds, enumerates and destroys entities, and snapshots their state.
/// </summary>
public interface IWorld
{
    IEntityRef CreateEntity();

    /// <summary>Returns null for an unknown or deleted id.</summary>
    IEntityRef? GetEntity(EntityId id);

    void ForEach<T1>(WorldEach1<T1> action) where T1 : unmanaged, IComponent;

    void ForEach<T1, T2>(WorldEach2<T1, T2> action)
        where T1 : unmanaged, IComponent
        where T2 : unmanaged, IComponent;

    void ForEach<T1, T2, T3>(WorldEach3<T1, T2, T3> action)
        where T1 : unmanaged, IComponent
        where T2 : unmanaged, IComponent
        where T3 : unmanaged, IComponent;

    void DestroyEntity(EntityId id);

    void Clear();

    WorldSnapshot CreateSnapshot();

    void RestoreSnapshot(WorldSnapshot snapshot);
}

/// <summary>
/// Read helpers written over the <see cref="IWorld"/> members.
/// </summary>
public static class WorldExtensions
{
    /// <summary>
    /// Copies every (id, component) pair of type <typeparamref name="T"/>, so the caller may change
    /// the world while enumerating the result.
    /// </summary>
    public static IReadOnlyList<(EntityId Id, T Component)> GetComponents<T>(this IWorld world)
        where T : unmanaged, IComponent
    {
        var result = new List<(EntityId, T)>();
        world.ForEach((EntityId id, ref T component) => result.Add((id, component)));
        return result;
    }

    /// <summary>
    /// Reads a copy of the entity's <typeparamref name="T"/>; false when the entity is missing or
    /// does not hold it.
    /// </summary>
    public static bool TryGetComponent<T>(this IWorld world, EntityId id, out T component)
        where T : unmanaged, IComponent
    {
        var entity = world.GetEntity(id);
        if (entity is not null && entity.Has<T>())
        {
            component = entity.Get<T>();
            return true;
        }

        component = default;
        return false;
    }
}

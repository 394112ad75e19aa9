/*
 * Exposes a World only through IWorld, forwarding each member unchanged. Holders of this wrapper
 * therefore see no Store, Reset or internal registry and tracker. InnerWorld gives code inside the
 * assembly the wrapped instance.
 */
using Torlavan.Api;
using Torlavan.Api.Serialization;

namespace Torlavan.Engine.ECS;

/// <summary>
/// Safe facade wrapper around <see cref="World"/>.
/// </summary>
public sealed class SafeWorld : IWorld
{
    private readonly World _inner;

    internal World InnerWorld => _inner;

    public SafeWorld(World inner)
    {
        // A null world throws at construction rather than on first use.
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    public IEntityRef CreateEntity() => _inner.CreateEntity();

    public IEntityRef? GetEntity(EntityId id) => _inner.GetEntity(id);

    public void ForEach<T1>(WorldEach1<T1> action)
        where T1 : unmanaged, IComponent
        => _inner.ForEach(action);

    public void ForEach<T1, T2>(WorldEach2<T1, T2> action)
        where T1 : unmanaged, IComponent
        where T2 : unmanaged, IComponent
        => _inner.ForEach(action);

    public void ForEach<T1, T2, T3>(WorldEach3<T1, T2, T3> action)
        where T1 : unmanaged, IComponent
        where T2 : unmanaged, IComponent
        where T3 : unmanaged, IComponent
        => _inner.ForEach(action);

    public void DestroyEntity(EntityId id) => _inner.DestroyEntity(id);

    public void Clear() => _inner.Clear();

    public WorldSnapshot CreateSnapshot() => _inner.CreateSnapshot();

    public void RestoreSnapshot(WorldSnapshot snapshot) => _inner.RestoreSnapshot(snapshot);
}

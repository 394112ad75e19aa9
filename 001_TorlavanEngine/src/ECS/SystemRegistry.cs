/*
 * Keeps systems in registration order. Duplicates are kept, and GetAll returns the live list.
 */
namespace Torlavan.Engine.ECS;

using Torlavan.Api;

public class SystemRegistry : ISystemRegistry
{
    private readonly List<ISystem> _systems = [];

    public void Register(ISystem system)
    {
        _systems.Add(system);
    }

    public IEnumerable<ISystem> GetAll()
    {
        return _systems;
    }
}

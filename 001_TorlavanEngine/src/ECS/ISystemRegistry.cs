/*
 * Declares registering a system and enumerating all registered systems.
 */
using Torlavan.Api;

namespace Torlavan.Engine.ECS;

public interface ISystemRegistry
{
    void Register(ISystem system);
    IEnumerable<ISystem> GetAll();
}

/*
 * Internal interface for per-entity access by int id: presence check, removal and boxed read.
 */
namespace Torlavan.Engine.ECS;

internal interface IComponentColumn
{
    bool Has(int entityId);
    void Remove(int entityId);
    object GetBoxed(int entityId);
}

/*
 * Component struct holding a selected entity id, an existence flag and a component count.
 */
using Torlavan.Api;

namespace Torlavan.Engine.Components;

public struct LiveEntityInspectorComponent : IComponent
{
    public long SelectedEntityId;
    public bool Exists;
    public int ComponentCount;
}

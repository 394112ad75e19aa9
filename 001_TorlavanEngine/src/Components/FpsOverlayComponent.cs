/*
 * Component value type that carries only an Enabled flag and is copied on assignment.
 */
using Torlavan.Api;

namespace Torlavan.Engine.Components;

public struct FpsOverlayComponent : IComponent
{
    public bool Enabled;
}

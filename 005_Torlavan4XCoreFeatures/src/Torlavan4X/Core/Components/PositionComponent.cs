/*
 * Holds an X,Y position as floats.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.position")]
public struct PositionComponent : IComponent
{
    public float X;
    public float Y;
}

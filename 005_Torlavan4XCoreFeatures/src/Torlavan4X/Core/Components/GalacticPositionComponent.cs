/*
 * Holds an X,Y position as doubles, unlike the floats in PositionComponent.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.galactic_position")]
public struct GalacticPositionComponent : IComponent
{
    public double X;
    public double Y;
}

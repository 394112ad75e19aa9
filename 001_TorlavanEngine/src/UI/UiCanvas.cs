/*
 * Root UI element that starts at the origin position.
 */
using System.Numerics;

namespace Torlavan.Engine.UI;

public class UiCanvas : UiElement
{
    public UiCanvas()
    {
        Position = Vector2.Zero;
    }
}

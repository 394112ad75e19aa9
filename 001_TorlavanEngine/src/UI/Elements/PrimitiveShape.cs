/*
 * Declares the two shape values, Rect and Circle, numbered 0 and 1.
 */
namespace Torlavan.Engine.UI.Elements;

public enum PrimitiveShape
{
    Rect,
    Circle
}

/*
 * Declares the unit kinds Pixel, Star, Auto and Percent, numbered zero to three.
 */
namespace Torlavan.Engine.UI.Elements;

public enum UiUnit
{
    Pixel,
    Star,
    Auto,
    Percent
}

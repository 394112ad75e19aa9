/*
 * Declares four alignment values; Left is 0 and therefore the default.
 */
namespace Torlavan.Engine.UI.Elements;

/// <summary>Text-Ausrichtung.</summary>
public enum TextAlignment
{
    Left,
    Center,
    Right,
    Justify
}

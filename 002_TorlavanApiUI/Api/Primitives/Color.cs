namespace Torlavan.Api.Primitives;

/// <summary>
/// An RGBA colour, one byte per channel.
/// </summary>
public readonly record struct Color(byte R, byte G, byte B, byte A = 255)
{
    public static readonly Color White = new(255, 255, 255);

    public static readonly Color Black = new(0, 0, 0);

    public static readonly Color Transparent = new(0, 0, 0, 0);
}

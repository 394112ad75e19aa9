namespace Torlavan.Engine.UI.Elements;

/// <summary>Anordnungsrichtung (vertikal oder horizontal).</summary>
public enum StackOrientation
{
    /// <summary>
    /// Direction in which a stack panel lays out its children.
    /// </summary>
    Vertical,
    Horizontal
}

namespace Torlavan.Engine.UI.Elements;

/// <summary>Wie ein Image in seiner Box skaliert wird (None/Fill/Uniform/UniformToFill).</summary>
public enum Stretch
{
    /// <summary>
    /// None keeps the natural size; UniformToFill may crop.
    /// </summary>
    None,
    Fill,
    Uniform,
    UniformToFill
}

namespace Torlavan.Api.UI;

/// <summary>
/// Source of data-bound values for UI elements, addressed by a binding path.
/// </summary>
public interface IBindingContext
{
    /// <summary>
    /// Returns null when the path does not resolve.
    /// </summary>
    object? GetValue(string path);

    /// <summary>
    /// Returns false when the path does not resolve or the value cannot be written.
    /// </summary>
    bool SetValue(string path, object? value);
}

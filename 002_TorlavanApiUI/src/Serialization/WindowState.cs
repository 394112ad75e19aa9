namespace Torlavan.Api.UI.Serialization;

/// <summary>
/// Window pane state.
/// </summary>
public enum WindowState
{
    /// <summary>
    /// Maximized and Minimized override the pane's normal bounds.
    /// </summary>
    Normal,
    Minimized,
    Maximized
}

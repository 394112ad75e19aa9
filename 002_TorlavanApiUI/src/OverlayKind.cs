namespace Torlavan.Api.UI;

/// <summary>
/// Kind of an overlay window. Only one Static overlay is open per session at a time; Window
/// overlays stack.
/// </summary>
public enum OverlayKind
{
    Window,
    Static
}

/*
 * Declares the per-session navigation contract and a record that describes one navigation step.
 * Every member is keyed by a session id. Implementers must supply only NavigateTo, GoBack and
 * GetCurrentViewId, because the world-view and overlay members have default bodies that do nothing
 * or return null or an empty list.
 */
using System.Collections.Generic;

namespace Torlavan.Api.UI;

public interface INavigationService
{
    void NavigateTo(string sessionId, string viewId, ViewType type, object? parameters = null, NavMode mode = NavMode.Push);
    void GoBack(string sessionId);
    string? GetCurrentViewId(string sessionId);
    string? GetLastWorldViewId(string sessionId) => null;
    void OpenOverlayWindow(string sessionId, string viewId, Torlavan.Api.UI.Serialization.WidgetDefinition layout, OverlayKind kind = OverlayKind.Window) { }
    void CloseOverlayWindow(string sessionId, string viewId) { }
    void CloseOverlayKind(string sessionId, OverlayKind kind) { }
    IReadOnlyList<Torlavan.Api.UI.Serialization.WidgetDefinition> GetOverlayWindows(string sessionId) => Array.Empty<Torlavan.Api.UI.Serialization.WidgetDefinition>();
}

/// <summary>
/// Records only whether parameters were passed, not the parameters themselves.
/// </summary>
public sealed record NavigationSnapshot(
    string ViewId,
    ViewType Type,
    NavMode Mode,
    bool HadCustomParameters);

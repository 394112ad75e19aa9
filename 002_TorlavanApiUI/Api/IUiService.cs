using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;

namespace Torlavan.Api;

/// <summary>
/// Server-built UI of a player session.
/// </summary>
public interface IUiService
{
    /// <summary>
    /// Replaces the session's root view with <paramref name="viewId"/>; <paramref name="layout"/>,
    /// when given, is sent instead of the registered layout of that id.
    /// </summary>
    void SetRootView(string sessionId, string viewId, ViewType viewType, WidgetDefinition? layout);
}

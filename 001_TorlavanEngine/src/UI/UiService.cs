using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;

namespace Torlavan.Engine.UI;

/// <summary>
/// The server context's UI entry point (<c>IServerContext.Ui</c>): sets a session's root view
/// through <see cref="NavigationService"/>, which builds the tree and sends <c>UI.Update</c>.
/// </summary>
public sealed class UiService : IUiService
{
    private readonly NavigationService _navigation;

    public UiService(NavigationService navigation)
    {
        _navigation = navigation;
    }

    /// <summary>
    /// Navigates the session to the view as a new root, clearing its history. A given layout is
    /// used for UI views in place of the registered asset of that id.
    /// </summary>
    public void SetRootView(string sessionId, string viewId, ViewType viewType, WidgetDefinition? layout)
        => _navigation.NavigateTo(sessionId, viewId, viewType, layout, NavMode.Root);
}

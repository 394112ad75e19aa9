namespace Torlavan.Api.UI;

/// <summary>
/// How a view is resolved by the navigation service: Ui builds a server-side widget tree (from the
/// WidgetDefinition passed in or the layout asset of the view id), World shows a world view with
/// the HUD laid over it. The other names are aliases that callers use for the same two kinds.
/// </summary>
public enum ViewType
{
    Ui = 0,
    World = 1,

    Default = Ui,
    Page = Ui,
    Screen = Ui,
    Window = Ui,
    Widget = Ui,
    Layout = Ui,
    Static = Ui,
    Overlay = Ui,
    View = Ui,
    Designer = Ui,
    Pie = Ui,
    AvaloniaUserControl = Ui,

    Scene = World,
    Core = World
}

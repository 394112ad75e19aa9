namespace Torlavan.Api.UI;

/// <summary>
/// Where a shell entry appears. Static entries are the screens the client lists as its static
/// screens; Overlay entries open over the current view. The other names are the places features
/// name for their screen buttons, and alias Static.
/// </summary>
public enum ShellSurface
{
    Static = 0,
    Overlay = 1,

    StaticScreen = Static,
    Actions = Static,
    Bar = Static,
    Center = Static,
    FloatingPane = Static,
    Gui = Static,
    HeaderText = Static,
    LeftRail = Static,
    MasterMenu = Static,
    NavigationBar = Static,
    NavigationMenu = Static,
    Playspace = Static,
    RightSidebar = Static,
    RightTab = Static,
    Sidebar = Static,
    System = Static,
    TopBar = Static
}

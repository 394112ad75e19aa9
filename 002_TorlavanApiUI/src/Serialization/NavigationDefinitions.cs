namespace Torlavan.Api.UI.Serialization;

/// <summary>
/// A menu entry (context menus, navigation menus); Items holds a submenu. Separator() gives the
/// divider line between groups.
/// </summary>
public class MenuItemDefinition
{
    public string? Text { get; set; }
    public string? Icon { get; set; }
    public string? Shortcut { get; set; }
    public string? Style { get; set; }
    public string? Command { get; set; }
    public object? CommandPayload { get; set; }
    public bool IsDisabled { get; set; }
    public bool IsChecked { get; set; }
    public bool IsSeparator { get; set; }
    public List<MenuItemDefinition> Items { get; set; } = new();

    public static MenuItemDefinition Separator() => new() { IsSeparator = true };
}

public class NavigationMenuDefinition : WidgetDefinition
{
    public List<MenuItemDefinition> Items { get; set; } = new();
}

/// <summary>
/// Page buttons; PageChangedCommand is sent with the chosen page.
/// </summary>
public class PaginationDefinition : WidgetDefinition
{
    public int CurrentPage { get; set; }
    public int TotalPages { get; set; }
    public int MaxVisiblePages { get; set; }
    public string? PageChangedCommand { get; set; }
    public string? Size { get; set; }
    public bool IsCompact { get; set; }
}

/// <summary>
/// A path of items, outermost first; each item may send a command when clicked.
/// </summary>
public class BreadcrumbsDefinition : WidgetDefinition
{
    public List<BreadcrumbItemDefinition> Path { get; set; } = new();
}

public class BreadcrumbItemDefinition
{
    public string? Label { get; set; }
    public string? Command { get; set; }
    public object? CommandPayload { get; set; }
    public string? Icon { get; set; }
    public bool IsDisabled { get; set; }
    public bool IsWarning { get; set; }
}

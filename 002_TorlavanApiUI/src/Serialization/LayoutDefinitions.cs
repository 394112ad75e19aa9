namespace Torlavan.Api.UI.Serialization;

/// <summary>
/// Lays its children out in a row or a column ("Horizontal" or "Vertical") with a gap in pixels.
/// </summary>
public class StackDefinition : WidgetDefinition
{
    public List<WidgetDefinition> Children { get; set; } = new();
    public string? Orientation { get; set; }
    public float Gap { get; set; }
}

/// <summary>
/// Places its children in cells; rows and columns are sized by CSS-like strings ("Auto", "1fr",
/// "200px").
/// </summary>
public class GridDefinition : WidgetDefinition
{
    public List<WidgetDefinition> Children { get; set; } = new();
    public List<string>? RowDefinitions { get; set; }
    public List<string>? ColumnDefinitions { get; set; }
    public float Gap { get; set; }
}

/// <summary>
/// A titled container; header actions are drawn in its title bar.
/// </summary>
public class PanelDefinition : WidgetDefinition
{
    public List<WidgetDefinition> Children { get; set; } = new();
    public List<WidgetDefinition> HeaderActions { get; set; } = new();
    public string? Title { get; set; }
    public string? Background { get; set; }
    public string? Command { get; set; }
    public object? CommandPayload { get; set; }
}

/// <summary>
/// A floating window: a panel with a footer, an icon, a position and a window state.
/// </summary>
public class WindowDefinition : PanelDefinition
{
    public List<WidgetDefinition> FooterChildren { get; set; } = new();
    public Icon? Icon { get; set; }
    public bool IsActive { get; set; } = true;
    public string? Left { get; set; }
    public string? Top { get; set; }
    public WindowState State { get; set; }
}

/// <summary>
/// A dialog over the current view, with body and footer children.
/// </summary>
public class ModalDefinition : WidgetDefinition
{
    public List<WidgetDefinition> Children { get; set; } = new();
    public List<WidgetDefinition> FooterChildren { get; set; } = new();
    public string? Title { get; set; }
    public string? Size { get; set; }
    public string? CloseCommand { get; set; }
    public object? CloseCommandPayload { get; set; }
    public bool CloseOnBackdropClick { get; set; } = true;
    public bool CloseOnEscape { get; set; } = true;
    public bool IsDismissible { get; set; } = true;
    public bool IsCompact { get; set; }
    public bool IsTall { get; set; }
    public string? BadgeText { get; set; }
    public string? BadgeVariant { get; set; }
    public string? AccentVariant { get; set; }
    public string? BackdropVariant { get; set; }
    public string? BackdropInset { get; set; }
}

/// <summary>
/// Scrolls its children along an axis ("Vertical", "Horizontal" or "Both").
/// </summary>
public class ScrollBoxDefinition : WidgetDefinition
{
    public List<WidgetDefinition> Children { get; set; } = new();
    public string? Axis { get; set; }
}

/// <summary>
/// Shows one of its TabItem children at a time; Command is sent when the active tab changes.
/// </summary>
public class TabContainerDefinition : WidgetDefinition
{
    public List<WidgetDefinition> Children { get; set; } = new();
    public string? Orientation { get; set; }
    public int ActiveIndex { get; set; }
    public string? Command { get; set; }
}

public class TabItemDefinition : WidgetDefinition
{
    public List<WidgetDefinition> Children { get; set; } = new();
    public string? Title { get; set; }
    public string? Icon { get; set; }
    public bool IsDisabled { get; set; }
    public bool IsWarning { get; set; }
    public bool IsError { get; set; }
    public bool IsDirty { get; set; }
    public string? MetaText { get; set; }
}

public class WrapPanelDefinition : WidgetDefinition
{
    public List<WidgetDefinition> Children { get; set; } = new();
}

public class ResponsiveGridDefinition : WidgetDefinition
{
    public List<WidgetDefinition> Children { get; set; } = new();
}

public class TaskbarDefinition : WidgetDefinition
{
    public List<WidgetDefinition> Children { get; set; } = new();
}

/// <summary>
/// Wraps its children and shows a tooltip (text and placement) when they are hovered.
/// </summary>
public class TooltipDefinition : WidgetDefinition
{
    public List<WidgetDefinition> Children { get; set; } = new();
    public string? Text { get; set; }
    public string? Placement { get; set; }
    public string? Severity { get; set; }
}

/// <summary>
/// The HUD's status bar; the Formatted* fields are filled by the server before sending.
/// </summary>
public class StatusBarDefinition : WidgetDefinition
{
    public List<WidgetDefinition> Children { get; set; } = new();
    public string? FormattedDate { get; set; }
    public string? FormattedResources { get; set; }
    public string? FormattedWealth { get; set; }
    public string? FormattedWealthIncome { get; set; }
    public string? FormattedWealthExpense { get; set; }
    public string? FormattedWealthNet { get; set; }
    public string? FormattedMineralProduction { get; set; }
    public string? FormattedMineralUsage { get; set; }
    public string? FormattedPopulation { get; set; }
    public string? FormattedPopulationGrowth { get; set; }
}

/// <summary>
/// A placeholder for the widgets other features contribute to the named anchor. It is replaced by
/// those widgets (UiAnchorResolver.Resolve) or removed (UiAnchorResolver.Strip) before a layout is
/// rendered.
/// </summary>
public class AnchorDefinition : WidgetDefinition
{
    public string? AnchorId { get; set; }
}

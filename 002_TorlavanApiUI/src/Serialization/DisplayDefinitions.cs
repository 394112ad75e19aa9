namespace Torlavan.Api.UI.Serialization;

/// <summary>
/// Text, optionally HTML, with a plain tooltip or tooltip widgets.
/// </summary>
public class LabelDefinition : WidgetDefinition
{
    public string? Text { get; set; }
    public bool AllowHtml { get; set; }
    public string? Tooltip { get; set; }
    public List<WidgetDefinition>? TooltipChildren { get; set; }
    public string? TooltipPlacement { get; set; }
    public string? TooltipSeverity { get; set; }
}

/// <summary>
/// Text in a typographic variant ("h1", "body", "caption", ...).
/// </summary>
public class TypographyDefinition : WidgetDefinition
{
    public string? Text { get; set; }
    public string? Variant { get; set; }
    public string? Color { get; set; }
    public string? Weight { get; set; }
    public string? TextAlign { get; set; }
}

public class BadgeDefinition : WidgetDefinition
{
    public string? Text { get; set; }
    public string? Variant { get; set; }
    public string? Size { get; set; }
    public string? Shape { get; set; }
    public Icon? Icon { get; set; }
    public bool IsDot { get; set; }
    public bool IsOverlay { get; set; }
    public bool IsPulsing { get; set; }
    public int? MaxValue { get; set; }
    public string? OverlayPosition { get; set; }
}

/// <summary>
/// A message box; shown as a toast or banner when flagged, with an optional action button.
/// </summary>
public class AlertDefinition : WidgetDefinition
{
    public string? Title { get; set; }
    public string? Message { get; set; }
    public string? Severity { get; set; }
    public Icon? Icon { get; set; }
    public bool IsDismissible { get; set; } = true;
    public bool IsToast { get; set; }
    public bool IsBanner { get; set; }
    public int? AutoCloseMs { get; set; }
    public string? ActionText { get; set; }
    public string? ActionCommand { get; set; }
    public object? ActionPayload { get; set; }
}

/// <summary>
/// An image asset, stretched as named ("None", "Fill", "Uniform", "UniformToFill").
/// </summary>
public class ImageDefinition : WidgetDefinition
{
    public string? Asset { get; set; }
    public string? Stretch { get; set; }
}

/// <summary>
/// A plain shape; colours are hex strings and CornerRadius a thickness string.
/// </summary>
public class PrimitiveDefinition : WidgetDefinition
{
    public string? Shape { get; set; }
    public string? Color { get; set; }
    public string? Stroke { get; set; }
    public float StrokeThickness { get; set; }
    public string? CornerRadius { get; set; }
}

public class SeparatorDefinition : WidgetDefinition
{
    public string? Spacing { get; set; }
}

public class ProgressBarDefinition : WidgetDefinition
{
    public double Value { get; set; }
    public double Min { get; set; }
    public double Max { get; set; } = 100;
    public string? Variant { get; set; }
    public bool ShowLabel { get; set; } = true;
    public bool IsCompact { get; set; }
    public bool IsIndeterminate { get; set; }
    public bool IsPaused { get; set; }
    public string? AriaLabel { get; set; }
}

/// <summary>
/// A date and, optionally, the time left until it.
/// </summary>
public class DateTimeDefinition : WidgetDefinition
{
    public string? Value { get; set; }
    public string? Eta { get; set; }
}

/// <summary>
/// A value the client formats for display.
/// </summary>
public class DataFormatterDefinition : WidgetDefinition
{
    public object? Value { get; set; }
}

/// <summary>
/// A resource amount against what is available, with a state such as "ok" or "short".
/// </summary>
public class ResourceDefinition : WidgetDefinition
{
    public object? Value { get; set; }
    public object? Available { get; set; }
    public string? State { get; set; }
}

/// <summary>
/// The armour cells of a ship design, ColumnCount cells to a row.
/// </summary>
public class ArmourGridDefinition : WidgetDefinition
{
    public int ColumnCount { get; set; }
    public int ArmourRating { get; set; }
    public List<int> Cells { get; set; } = new();
}

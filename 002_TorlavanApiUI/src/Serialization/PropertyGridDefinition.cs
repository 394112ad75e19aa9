namespace Torlavan.Api.UI.Serialization;

/// <summary>
/// Label and value rows in titled sections.
/// </summary>
public class PropertyGridDefinition : WidgetDefinition
{
    public List<PropertySection> Sections { get; set; } = new();
}

public class PropertySection
{
    public string? Title { get; set; }
    public bool IsVisible { get; set; } = true;
    public List<PropertyField> Fields { get; set; } = new();
}

/// <summary>
/// One row: a label and its value as text, or as a check mark when BoolValue is set. MineralId
/// marks a value that is an amount of that mineral. IsMono shows the value in a fixed-width font,
/// IsReadOnly marks a value the player cannot edit, and Inherit lets the row take the text style
/// of the grid around it instead of its own value style.
/// </summary>
public class PropertyField
{
    public string? Label { get; set; }
    public string? Value { get; set; }
    public bool? BoolValue { get; set; }
    public string? Hint { get; set; }
    public string? Tooltip { get; set; }
    public string? ValueStyle { get; set; }
    public bool IsIndented { get; set; }
    public bool IsWrapped { get; set; }
    public bool IsVisible { get; set; } = true;
    public string? MineralId { get; set; }
    public bool IsMono { get; set; }
    public bool IsReadOnly { get; set; }
    public bool Inherit { get; set; }
}

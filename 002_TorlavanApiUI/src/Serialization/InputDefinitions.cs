namespace Torlavan.Api.UI.Serialization;

/// <summary>
/// Sends Command with CommandPayload when clicked.
/// </summary>
public class ButtonDefinition : WidgetDefinition
{
    public string? Text { get; set; }
    public Icon? Icon { get; set; }
    public string? Command { get; set; }
    public object? CommandPayload { get; set; }
    public string? TooltipText { get; set; }
}

/// <summary>
/// A text or number field; Command is sent on commit, or on every change with CommitOnInput.
/// Min, Max and Step apply to number inputs.
/// </summary>
public class InputDefinition : WidgetDefinition
{
    public string? Value { get; set; }
    public string? Placeholder { get; set; }
    public string? InputType { get; set; }
    public string? Command { get; set; }
    public bool CommitOnInput { get; set; }
    public bool ShowClearButton { get; set; }
    public double? Min { get; set; }
    public double? Max { get; set; }
    public double? Step { get; set; }
}

public class TextAreaDefinition : WidgetDefinition
{
    public string? Value { get; set; }
    public string? Placeholder { get; set; }
}

/// <summary>
/// A drop-down list; Value is the value of the selected option.
/// </summary>
public class SelectDefinition : WidgetDefinition
{
    public List<SelectOptionDefinition> Options { get; set; } = new();
    public object? Value { get; set; }
    public string? Command { get; set; }
    public string? Placeholder { get; set; }
    public string? Size { get; set; }
    public string? Variant { get; set; }
    public bool IsSearchable { get; set; }
    public bool IsClearable { get; set; }
    public bool IsCompact { get; set; }
}

/// <summary>
/// One entry of a Select. Status is a free tag callers filter on (e.g. "researched").
/// </summary>
public class SelectOptionDefinition
{
    public string? Label { get; set; }
    public object? Value { get; set; }
    public bool IsDisabled { get; set; }
    public string? Status { get; set; }
}

public class CheckboxDefinition : WidgetDefinition
{
    public string? Label { get; set; }
    public bool IsChecked { get; set; }
    public string? Command { get; set; }
    public object? CommandPayload { get; set; }
}

/// <summary>
/// One radio button; it is checked when Value equals the GroupValue shared by its group.
/// </summary>
public class RadioDefinition : WidgetDefinition
{
    public string? Label { get; set; }
    public string? Name { get; set; }
    public object? Value { get; set; }
    public object? GroupValue { get; set; }
    public bool IsChecked { get; set; }
}

/// <summary>
/// A set of radio buttons; SelectedValue is the value of the checked item.
/// </summary>
public class RadioGroupDefinition : WidgetDefinition
{
    public List<RadioGroupItemDefinition> Items { get; set; } = new();
    public string? SelectedValue { get; set; }
    public string? Label { get; set; }
    public string? Orientation { get; set; }
    public string? Command { get; set; }
    public bool IsError { get; set; }
}

public class RadioGroupItemDefinition
{
    public string? Label { get; set; }
    public string? Value { get; set; }
}

/// <summary>
/// A set of checkboxes; SelectedValues holds the values of the checked items.
/// </summary>
public class CheckGroupDefinition : WidgetDefinition
{
    public List<CheckGroupItemDefinition> Items { get; set; } = new();
    public List<string> SelectedValues { get; set; } = new();
    public string? Label { get; set; }
    public string? Orientation { get; set; }
    public string? Command { get; set; }
    public string? Variant { get; set; }
    public bool IsError { get; set; }
    public bool IsCompact { get; set; }
    public bool HasAccentStrip { get; set; }
}

public class CheckGroupItemDefinition
{
    public string? Label { get; set; }
    public string? Value { get; set; }
}

/// <summary>
/// A row of mutually exclusive option buttons; SelectedValue is the value of the chosen one.
/// </summary>
public class OptionGroupDefinition : WidgetDefinition
{
    public List<OptionGroupItemDefinition> Items { get; set; } = new();
    public string? SelectedValue { get; set; }
    public string? Label { get; set; }
    public string? Orientation { get; set; }
    public string? Command { get; set; }
    public bool IsError { get; set; }
    public bool IsCompact { get; set; }
}

public class OptionGroupItemDefinition
{
    public string? Label { get; set; }
    public string? Value { get; set; }
    public bool IsDisabled { get; set; }
    public string? BadgeText { get; set; }
    public bool BadgeIsError { get; set; }
}

public class SliderDefinition : WidgetDefinition
{
    public double Value { get; set; }
    public double Min { get; set; }
    public double Max { get; set; } = 100;
    public double Step { get; set; } = 1;
    public bool ShowValue { get; set; } = true;
    public string? Command { get; set; }
}

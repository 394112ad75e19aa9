using System.Text.Json.Serialization;
using Torlavan.Api.Assets;

namespace Torlavan.Api.UI.Serialization;

/// <summary>
/// A node of a server-built layout. The layout is sent to clients and deep-copied as JSON, so it
/// is written polymorphically: each node carries its widget name in "Type" (first in the object)
/// and reads back as the same definition class with all its children. Every widget class is listed
/// here; the UI schema generator reads the same list. A layout is also an asset, registered and
/// looked up under its Id.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "Type")]
[JsonDerivedType(typeof(AlertDefinition), "Alert")]
[JsonDerivedType(typeof(AnchorDefinition), "Anchor")]
[JsonDerivedType(typeof(ArmourGridDefinition), "ArmourGrid")]
[JsonDerivedType(typeof(BadgeDefinition), "Badge")]
[JsonDerivedType(typeof(BreadcrumbsDefinition), "Breadcrumbs")]
[JsonDerivedType(typeof(ButtonDefinition), "Button")]
[JsonDerivedType(typeof(CheckboxDefinition), "Checkbox")]
[JsonDerivedType(typeof(CheckGroupDefinition), "CheckGroup")]
[JsonDerivedType(typeof(DataFormatterDefinition), "DataFormatter")]
[JsonDerivedType(typeof(DataGridDefinition), "DataGrid")]
[JsonDerivedType(typeof(DateTimeDefinition), "DateTime")]
[JsonDerivedType(typeof(GridDefinition), "Grid")]
[JsonDerivedType(typeof(ImageDefinition), "Image")]
[JsonDerivedType(typeof(InputDefinition), "Input")]
[JsonDerivedType(typeof(LabelDefinition), "Label")]
[JsonDerivedType(typeof(ModalDefinition), "Modal")]
[JsonDerivedType(typeof(NavigationMenuDefinition), "NavigationMenu")]
[JsonDerivedType(typeof(OptionGroupDefinition), "OptionGroup")]
[JsonDerivedType(typeof(PaginationDefinition), "Pagination")]
[JsonDerivedType(typeof(PanelDefinition), "Panel")]
[JsonDerivedType(typeof(PrimitiveDefinition), "Primitive")]
[JsonDerivedType(typeof(ProgressBarDefinition), "ProgressBar")]
[JsonDerivedType(typeof(PropertyGridDefinition), "PropertyGrid")]
[JsonDerivedType(typeof(RadioDefinition), "Radio")]
[JsonDerivedType(typeof(RadioGroupDefinition), "RadioGroup")]
[JsonDerivedType(typeof(ResourceDefinition), "Resource")]
[JsonDerivedType(typeof(ResponsiveGridDefinition), "ResponsiveGrid")]
[JsonDerivedType(typeof(ScrollBoxDefinition), "ScrollBox")]
[JsonDerivedType(typeof(SelectDefinition), "Select")]
[JsonDerivedType(typeof(SeparatorDefinition), "Separator")]
[JsonDerivedType(typeof(SliderDefinition), "Slider")]
[JsonDerivedType(typeof(StackDefinition), "Stack")]
[JsonDerivedType(typeof(StatusBarDefinition), "StatusBar")]
[JsonDerivedType(typeof(TabContainerDefinition), "TabContainer")]
[JsonDerivedType(typeof(TabItemDefinition), "TabItem")]
[JsonDerivedType(typeof(TaskbarDefinition), "Taskbar")]
[JsonDerivedType(typeof(TextAreaDefinition), "TextArea")]
[JsonDerivedType(typeof(TooltipDefinition), "Tooltip")]
[JsonDerivedType(typeof(TreeDefinition), "Tree")]
[JsonDerivedType(typeof(TypographyDefinition), "Typography")]
[JsonDerivedType(typeof(WindowDefinition), "Window")]
[JsonDerivedType(typeof(WrapPanelDefinition), "WrapPanel")]
public abstract class WidgetDefinition : IAsset
{
    public string? Id { get; set; }
    public string? Style { get; set; }
    public List<string>? Classes { get; set; }

    /// <summary>
    /// Sizes are CSS-like strings: "100%", "400px", "1fr" or "Auto".
    /// </summary>
    public string? Width { get; set; }
    public string? Height { get; set; }
    public string? Padding { get; set; }
    public string? Margin { get; set; }
    public string? HorizontalAlignment { get; set; }
    public string? VerticalAlignment { get; set; }

    /// <summary>
    /// Unset grid fields mean row or column 0 and a span of 1.
    /// </summary>
    public int? GridRow { get; set; }
    public int? GridColumn { get; set; }
    public int? GridRowSpan { get; set; }
    public int? GridColumnSpan { get; set; }

    public bool IsVisible { get; set; } = true;
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// The entity or value the widget's bindings read from; after a JSON copy it is a JsonElement.
    /// </summary>
    public object? DataContext { get; set; }
    public List<BindingDefinition>? Bindings { get; set; }

    /// <summary>
    /// Roles a player needs to see the widget; null or empty shows it to everyone.
    /// </summary>
    public List<string>? RequiredRoles { get; set; }
}

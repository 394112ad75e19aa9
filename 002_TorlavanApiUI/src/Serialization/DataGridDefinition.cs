namespace Torlavan.Api.UI.Serialization;

/// <summary>
/// A table. Each row is a dictionary from column field to cell value; the reserved keys
/// "ContextMenuItems", "DoubleClickCommand" and "DoubleClickPayload" (see DataGridRowHelper) carry
/// the row's actions. Footer rows are drawn below the body. OnSelectionChanged is the command sent
/// when the selection changes, with {"selectedKey": the selected row's "id" (an array of ids in
/// Extended mode), "row": the selected row}.
/// </summary>
public class DataGridDefinition : WidgetDefinition
{
    public List<DataGridColumnDefinition> Columns { get; set; } = new();
    public List<DataGridColumnGroupDefinition>? ColumnGroups { get; set; }
    public List<Dictionary<string, object?>> Rows { get; set; } = new();
    public List<Dictionary<string, object?>>? FooterRows { get; set; }
    public string? SelectedKey { get; set; }
    public string? SelectionMode { get; set; }
    public string? FooterLeftText { get; set; }
    public string? FooterRightText { get; set; }
    public bool EnableHorizontalScroll { get; set; }
    public int CurrentPage { get; set; }
    public int PageSize { get; set; }
    public int TotalRows { get; set; }
    public string? PageChangedCommand { get; set; }
    public string? SortChangedCommand { get; set; }
    public string? SearchCommand { get; set; }
    public string? OnSelectionChanged { get; set; }
}

/// <summary>
/// A column: the row key it shows, its header and width; SortField names the key sorted on when it
/// differs from Field. A column with an EditCommand is edited in its cells: the client sends that
/// command with {"rowKey": the row's "id", "field": Field, "value": the value entered}.
/// </summary>
public class DataGridColumnDefinition
{
    public string? Field { get; set; }
    public string? Header { get; set; }
    public string? Width { get; set; }
    public string? Align { get; set; }
    public string? SortField { get; set; }
    public string? EditCommand { get; set; }
}

/// <summary>
/// A header spanning the listed column fields.
/// </summary>
public class DataGridColumnGroupDefinition
{
    public string? Key { get; set; }
    public string? Header { get; set; }
    public List<string> Fields { get; set; } = new();
}

/// <summary>
/// How a cell's value is shown.
/// </summary>
public enum DataGridCellKind
{
    Number
}

/// <summary>
/// The filter a column offers.
/// </summary>
public enum DataGridFilterMode
{
    None,
    Range
}

/// <summary>
/// How a column sorts: by its text (Default) or by number.
/// </summary>
public enum DataGridSortMode
{
    Default,
    Numeric
}

/// <summary>
/// Writes a row's actions under the keys the client reads.
/// </summary>
public static class DataGridRowHelper
{
    private const string ContextMenuItemsKey = "ContextMenuItems";
    private const string DoubleClickCommandKey = "DoubleClickCommand";
    private const string DoubleClickPayloadKey = "DoubleClickPayload";

    /// <summary>
    /// Appends to the row's context menu, creating it on first use.
    /// </summary>
    public static void AddContextMenuItems(Dictionary<string, object?> row, IEnumerable<MenuItemDefinition> items)
    {
        if (row.TryGetValue(ContextMenuItemsKey, out var existing) && existing is List<MenuItemDefinition> menu)
        {
            menu.AddRange(items);
            return;
        }

        row[ContextMenuItemsKey] = new List<MenuItemDefinition>(items);
    }

    /// <summary>
    /// A null payload leaves any earlier payload out of the row.
    /// </summary>
    public static void SetDoubleClickCommand(Dictionary<string, object?> row, string command, object? payload = null)
    {
        row[DoubleClickCommandKey] = command;
        if (payload is null)
        {
            row.Remove(DoubleClickPayloadKey);
        }
        else
        {
            row[DoubleClickPayloadKey] = payload;
        }
    }
}

/*
 * Displays a table by rebuilding its child elements whenever the source, template, filter, columns
 * or sort order change. Each rebuild filters the items by text and sorts them by one column's
 * property. It then emits a header row of labels and one row per item. Rows come from a
 * caller-supplied template or are built per column. Cells bound to ECS entities update live, while
 * plain values are copied once. Selection lives in a separate collection that rebuilds do not
 * touch.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using Friflo.Engine.ECS;
using Torlavan.Engine.UI.DataBinding;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Engine.Components;

namespace Torlavan.Engine.UI.Elements;

// Represents a size and its semantic (e.g. 100 pixels or 1 star)
public struct UiLength
{
    public float Value;
    public UiUnit Unit;

    public UiLength(float value, UiUnit unit)
    {
        Value = value;
        Unit = unit;
    }
}

public class DataGridColumn
{
    // Name of the property to display (e.g., "Health", "Name")
    public string BindingPath { get; set; } = "";
    public string Header { get; set; } = "";
    /// <summary>
    /// Without an explicit width, each column takes one star share.
    /// </summary>
    public UiLength Width { get; set; } = new UiLength(1, UiUnit.Star); // Default to "Star" sizing
    public TextAlignment Align { get; set; } = TextAlignment.Left;
}

public class DataGrid : UiElement
{
    /// <summary>
    /// Any add, remove or replace here triggers a full Refresh, so adding three columns one at a
    /// time rebuilds the grid three times.
    /// </summary>
    private ObservableCollection<DataGridColumn> _columns = new();
    private ObservableCollection<object> _selectedItems = new();
    /// <summary>
    /// Rebuilt on each Refresh; holds the items that passed the filter, in display order.
    /// </summary>
    private List<object> _internalView = new(); // Filtered and sorted items
    
    private System.Collections.IEnumerable _itemsSource;
    private Func<object, UiElement> _itemTemplate;
    
    private string _filterText;
    private SelectionMode _selectionMode = SelectionMode.Single;
    private DataGridColumn _sortColumn;
    private bool _sortAscending = true;

    public DataGrid()
    {
        // When columns change, we need to regenerate the header and rows
        _columns.CollectionChanged += (s, e) => Refresh();
    }

    #region Properties & API

    public ObservableCollection<DataGridColumn> Columns => _columns;
    
    // Data Source: This could be a List<EntityRef> or a LINQ query from your ECS
    public System.Collections.IEnumerable ItemsSource 
    { 
        get => _itemsSource; 
        set { _itemsSource = value; Refresh(); } 
    }

    public Func<object, UiElement> ItemTemplate
    {
        get => _itemTemplate;
        set { _itemTemplate = value; Refresh(); }
    }

    public string FilterText
    {
        get => _filterText;
        set { _filterText = value; Refresh(); }
    }

    public SelectionMode SelectionMode
    {
        get => _selectionMode;
        // Unlike the other setters this does not Refresh, and items already in SelectedItems stay
        // as they are when the mode changes.
        set { _selectionMode = value; }
    }

    public ObservableCollection<object> SelectedItems => _selectedItems;

    #endregion

    #region Operations

    /// <summary>
    /// Calling twice with the same column flips the direction, and a different column starts
    /// ascending. Example: SortBy(A) sorts ascending, SortBy(A) again sorts descending, then
    /// SortBy(B) sorts ascending.
    /// </summary>
    public void SortBy(DataGridColumn column)
    {
        if (_sortColumn == column)
        {
            _sortAscending = !_sortAscending;
        }
        else
        {
            _sortColumn = column;
            _sortAscending = true;
        }
        Refresh();
    }

    /// <summary>
    /// Single replaces the selection with item. Extended clears the selection first unless
    /// addToSelection is true, and never adds a duplicate. None and any other mode change nothing.
    /// No Refresh follows.
    /// </summary>
    public void Select(object item, bool addToSelection = false)
    {
        if (_selectionMode == SelectionMode.None) return;

        if (_selectionMode == SelectionMode.Single)
        {
            _selectedItems.Clear();
            _selectedItems.Add(item);
        }
        else if (_selectionMode == SelectionMode.Extended)
        {
            if (!addToSelection) _selectedItems.Clear();
            if (!_selectedItems.Contains(item)) _selectedItems.Add(item);
        }
    }

    #endregion

    #region Internal Logic

    private void Refresh()
    {
        Children.Clear();
        _internalView.Clear();

        // With no source the grid is left empty, without even a header row.
        if (_itemsSource == null) return;

        // 1. Filtering
        foreach (var item in _itemsSource)
        {
            if (MatchesFilter(item))
            {
                _internalView.Add(item);
            }
        }

        // 2. Sorting
        if (_sortColumn != null && !string.IsNullOrEmpty(_sortColumn.BindingPath))
        {
            _internalView.Sort((a, b) => CompareItems(a, b, _sortColumn.BindingPath));
            // Descending order is the ascending result reversed, so null or non-comparable values
            // end up last instead of first.
            if (!_sortAscending) _internalView.Reverse();
        }

        // 3. Header Row
        var header = new Stack { Orientation = StackOrientation.Horizontal };
        foreach (var col in _columns)
        {
            var headerLabel = new Label { Text = col.Header };
            header.Children.Add(headerLabel);
        }
        Children.Add(header);

        // 4. Data Rows
        foreach (var item in _internalView)
        {
            var row = CreateRowVisual(item);
            Children.Add(row);
        }
    }

    /// <summary>
    /// An item passes if the filter is empty, if its ToString contains the filter, or if any
    /// column's bound property value does, all case-insensitively. For example, the filter "ork"
    /// matches a Name of "Fork".
    /// </summary>
    private bool MatchesFilter(object item)
    {
        if (string.IsNullOrEmpty(_filterText)) return true;

        // Simple string contains check across all visible columns
        if (item.ToString()?.Contains(_filterText, StringComparison.OrdinalIgnoreCase) == true) return true;

        foreach (var col in _columns)
        {
            if (!string.IsNullOrEmpty(col.BindingPath))
            {
                var val = GetPropertyValue(item, col.BindingPath);
                if (val?.ToString()?.Contains(_filterText, StringComparison.OrdinalIgnoreCase) == true) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Values that are null or not IComparable count as equal to each other and sort before all
    /// others.
    /// </summary>
    private int CompareItems(object a, object b, string propertyPath)
    {
        var valA = GetPropertyValue(a, propertyPath) as IComparable;
        var valB = GetPropertyValue(b, propertyPath) as IComparable;

        if (valA == null && valB == null) return 0;
        if (valA == null) return -1;
        if (valB == null) return 1;
        
        return valA.CompareTo(valB);
    }

    private object GetPropertyValue(object item, string path)
    {
        // Looks up one public instance property by name on the item's runtime type; a missing
        // property yields null.
        return item.GetType().GetProperty(path, BindingFlags.Public | BindingFlags.Instance)?.GetValue(item);
    }

    private UiElement CreateRowVisual(object item)
    {
        if (_itemTemplate != null)
        {
            var container = _itemTemplate(item);
            if (item is IEntityRef r)
            {
                // Entity items get a binding context so that bindings inside the template resolve
                // against that entity.
                container.EcsDataContext = new EcsBindingContext(r);
            }
            return container;
        }

        // Default Row: A Horizontal Stack containing columns
        var row = new Stack { Orientation = StackOrientation.Horizontal };
        
        foreach (var col in _columns)
        {
            var cell = new Label();
            // Entity cells bind Text to the column path one way. Other items get a text snapshot
            // that changes only on the next Refresh.
            if (item is IEntityRef ecsRef)
            {
                cell.EcsDataContext = new EcsBindingContext(ecsRef);
                cell.Bindings.Add(new Torlavan.Engine.UI.DataBinding.Binding(cell, nameof(Label.Text), col.BindingPath, BindingMode.OneWay));
            }
            else
            {
                var val = GetPropertyValue(item, col.BindingPath);
                cell.Text = val?.ToString() ?? "";
            }
            row.Children.Add(cell);
        }

        return row;
    }

    #endregion
}

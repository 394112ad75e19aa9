/*
 * Builds a nested visual tree from an arbitrary object graph. ItemsSource supplies the roots,
 * ItemTemplate turns each object into a visual, and ChildPath names the property that holds each
 * object's children. Setting any of those three rebuilds Children from scratch. Each item gets a
 * vertical Stack that holds the item as its DataContext and holds a padded child Stack for nested
 * items. FilterText then hides each element unless its DataContext text, or the text of something
 * beneath it, contains the filter.
 */
using Torlavan.Engine.UI.DataBinding;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Torlavan.Engine.UI.Elements
{
    public class Tree : UiElement
    {
        private IEnumerable _itemsSource;
        private Func<object, UiElement> _itemTemplate;
        private string _childPath = "Children";
        private string _filterText;
        private object _selectedItem;

        public IEnumerable ItemsSource
        {
            get => _itemsSource;
            // Each setter rebuilds at once. Until both ItemsSource and ItemTemplate are set, the
            // tree stays empty.
            set { _itemsSource = value; Refresh(); }
        }

        public Func<object, UiElement> ItemTemplate
        {
            get => _itemTemplate;
            set { _itemTemplate = value; Refresh(); }
        }

        public string ChildPath
        {
            get => _childPath;
            set { _childPath = value; Refresh(); }
        }

        public string FilterText
        {
            get => _filterText;
            // Changing the filter only updates visibility on existing elements; nothing is
            // rebuilt.
            set { _filterText = value; ApplyFilter(); }
        }

        public object SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (_selectedItem != value)
                {
                    _selectedItem = value;
                }
            }
        }

        public void Refresh()
        {
            Children.Clear();
            if (_itemsSource == null || _itemTemplate == null) return;

            foreach (var item in _itemsSource)
            {
                AddNode(this, item);
            }

            // A rebuild re-applies a non-empty filter, so new elements follow the current filter.
            if (!string.IsNullOrEmpty(_filterText)) ApplyFilter();
        }

        private void AddNode(UiElement parentContainer, object item)
        {
            var nodeElement = _itemTemplate(item);

            var itemWrapper = new Stack
            {
                Orientation = StackOrientation.Vertical,
                DataContext = item
            };

            itemWrapper.Children.Add(nodeElement);

            // The child property is looked up on each item's runtime type as a public instance
            // property. Items without it, or whose value is not IEnumerable, become leaves.
            var childrenProp = item.GetType().GetProperty(_childPath, BindingFlags.Public | BindingFlags.Instance);
            if (childrenProp != null)
            {
                var subItems = childrenProp.GetValue(item) as IEnumerable;
                if (subItems != null)
                {
                    var childrenWrapper = new Stack
                    {
                        Orientation = StackOrientation.Vertical,
                        Padding = "20, 0, 0, 0"
                    };

                    foreach (var subItem in subItems)
                    {
                        AddNode(childrenWrapper, subItem);
                    }

                    // An empty child collection adds no indented wrapper.
                    if (childrenWrapper.Children.Count > 0)
                        itemWrapper.Children.Add(childrenWrapper);
                }
            }

            parentContainer.Children.Add(itemWrapper);
        }

        private void ApplyFilter()
        {
            foreach (var child in Children)
            {
                if (child == null) continue;
                UiElement node = child;
                FilterRecursive(node, _filterText);
            }
        }

        private bool FilterRecursive(UiElement node, string filter)
        {
            // An empty filter makes the whole subtree visible and counts as a match.
            if (string.IsNullOrEmpty(filter))
            {
                node.IsVisible = true;
                foreach (var child in node.Children) FilterRecursive(child, null);
                return true;
            }

            bool selfMatch = false;
            if (node.DataContext != null)
            {
                // Case-insensitive substring test on ToString, so the filter "ore" matches an item
                // whose text is "Iron Ore".
                if (node.DataContext.ToString()?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true)
                {
                    selfMatch = true;
                }
            }

            // Every child is visited even after a match, so all descendants get their visibility
            // set, and a parent stays visible when any descendant matches.
            bool anyChildMatch = false;
            foreach (var child in node.Children)
            {
                if (FilterRecursive(child, filter)) anyChildMatch = true;
            }

            bool shouldBeVisible = selfMatch || anyChildMatch;
            node.IsVisible = shouldBeVisible;
            return shouldBeVisible;
        }
    }
}

/*
 * Small setters that look up a widget by id in the definition tree and assign one property when
 * the widget has the expected type. A missing id or a widget of a different type is ignored
 * without error, so the tab can be filled from layouts that omit some widgets.
 */
using System.Collections.Generic;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

internal static partial class GroundTrainingColonyUiController
{
    private static void SetRows(WidgetDefinition root, string id, IReadOnlyList<Dictionary<string, object>> rows)
    {
        if (WidgetUtils.FindById(root, id) is DataGridDefinition dataGrid)
        {
            // The rows are copied into a new collection, so later changes to the caller's list do
            // not reach the grid.
            dataGrid.Rows = [.. rows];
        }
    }

    private static void SetLabel(WidgetDefinition root, string id, string text)
    {
        if (WidgetUtils.FindById(root, id) is LabelDefinition label)
        {
            label.Text = text;
        }
    }

    private static void SetProgress(WidgetDefinition root, string id, double value)
    {
        if (WidgetUtils.FindById(root, id) is ProgressBarDefinition progress)
        {
            progress.Value = value;
        }
    }

    private static void SetInputValue(WidgetDefinition root, string id, string value)
    {
        if (WidgetUtils.FindById(root, id) is InputDefinition input)
        {
            input.Value = value;
        }
    }

    private static void SetButtonEnabled(WidgetDefinition root, string id, bool isEnabled)
    {
        if (WidgetUtils.FindById(root, id) is ButtonDefinition button)
        {
            button.IsEnabled = isEnabled;
        }
    }

    private static void SetModalVisible(WidgetDefinition root, string id, bool isVisible)
    {
        if (WidgetUtils.FindById(root, id) is ModalDefinition modal)
        {
            modal.IsVisible = isVisible;
        }
    }

    private static void SetModalTitle(WidgetDefinition root, string id, string title)
    {
        if (WidgetUtils.FindById(root, id) is ModalDefinition modal)
        {
            modal.Title = title;
        }
    }
}

/*
 * Applies values to widgets in a layout tree. Each setter looks a widget up by id, checks its type
 * where needed, and overwrites a few properties. It does nothing when the id is missing or the
 * widget is the wrong kind. Nullable optional arguments mean keep the current value, so a partial
 * update leaves other properties alone. Two normalizers pick a fallback when the current select
 * value or ship name is not among the choices, and ClearAdminDraft resets the admin editing fields
 * held on the session state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.Ship.Data;

namespace Torlavan4X.Core.Features.SystemView;

internal static partial class NavalOrganizationUiSupport
{
    /// <summary>
    /// Looks the id up with WidgetUtils.FindById from the given layout root. An unknown id is
    /// ignored rather than thrown, so the same update can be applied to layouts that lack the
    /// widget.
    /// </summary>
    internal static void SetWidgetVisibility(WidgetDefinition layout, string id, bool isVisible)
    {
        WidgetDefinition? widget = WidgetUtils.FindById(layout, id);
        if (widget is null)
        {
            return;
        }

        widget.IsVisible = isVisible;
    }

    /// <summary>
    /// Uses the same lookup and the same silent no-op as SetWidgetVisibility, but toggles IsEnabled
    /// instead.
    /// </summary>
    internal static void SetWidgetEnabled(WidgetDefinition layout, string id, bool isEnabled)
    {
        WidgetDefinition? widget = WidgetUtils.FindById(layout, id);
        if (widget is null)
        {
            return;
        }

        widget.IsEnabled = isEnabled;
    }

    /// <summary>
    /// Null when the id is missing or names a widget of another type.
    /// </summary>
    private static T? FindWidget<T>(WidgetDefinition layout, string id)
        where T : WidgetDefinition
        => WidgetUtils.FindById(layout, id) as T;

    /// <summary>
    /// The typed lookup turns a wrong-type id into a no-op, so passing a button id here changes
    /// nothing. A null isVisible leaves the label's current visibility as it was.
    /// </summary>
    internal static void SetLabel(WidgetDefinition layout, string id, string text, bool? isVisible = null)
    {
        LabelDefinition? label = FindWidget<LabelDefinition>(layout, id);
        if (label is null)
        {
            return;
        }

        label.Text = text;
        if (isVisible.HasValue)
        {
            label.IsVisible = isVisible.Value;
        }
    }

    /// <summary>
    /// Only stack, panel, scroll box and grid widgets receive the list. Any other widget type, or a
    /// missing id, falls through the switch and nothing changes.
    /// </summary>
    internal static void SetChildren(WidgetDefinition layout, string id, List<WidgetDefinition> children)
    {
        WidgetDefinition? widget = WidgetUtils.FindById(layout, id);
        switch (widget)
        {
            case StackDefinition stack:
                stack.Children = children;
                break;
            case PanelDefinition panel:
                panel.Children = children;
                break;
            case ScrollBoxDefinition scrollBox:
                scrollBox.Children = children;
                break;
            case GridDefinition grid:
                grid.Children = children;
                break;
        }
    }

    internal static void SetButtonText(WidgetDefinition layout, string id, string text)
    {
        ButtonDefinition? button = FindWidget<ButtonDefinition>(layout, id);
        if (button is null)
        {
            return;
        }

        button.Text = text;
    }

    /// <summary>
    /// FindWidget with the base type matches any widget, so this behaves like a plain FindById
    /// lookup.
    /// </summary>
    internal static void SetWidgetStyle(WidgetDefinition layout, string id, string style)
    {
        WidgetDefinition? widget = FindWidget<WidgetDefinition>(layout, id);
        if (widget is null)
        {
            return;
        }

        widget.Style = style;
    }

    internal static void SetPanel(WidgetDefinition layout, string id, string title, bool isVisible)
    {
        PanelDefinition? panel = FindWidget<PanelDefinition>(layout, id);
        if (panel is null)
        {
            return;
        }

        panel.Title = title;
        panel.IsVisible = isVisible;
    }

    internal static void SetInputValue(WidgetDefinition layout, string id, string value)
    {
        InputDefinition? input = FindWidget<InputDefinition>(layout, id);
        if (input is null)
        {
            return;
        }

        input.Value = value;
    }

    /// <summary>
    /// Null optional arguments keep the current values, so a payload that has been set cannot be
    /// cleared through this method.
    /// </summary>
    internal static void SetCheckbox(WidgetDefinition layout, string id, bool isChecked, bool? isVisible = null, object? commandPayload = null)
    {
        CheckboxDefinition? checkbox = FindWidget<CheckboxDefinition>(layout, id);
        if (checkbox is null)
        {
            return;
        }

        checkbox.IsChecked = isChecked;
        if (isVisible.HasValue)
        {
            checkbox.IsVisible = isVisible.Value;
        }

        if (commandPayload is not null)
        {
            checkbox.CommandPayload = commandPayload;
        }
    }

    /// <summary>
    /// Options and value are assigned as given, and the value is not checked against the options
    /// here. NormalizeOptionValue can be used first to keep the value within the list.
    /// </summary>
    internal static void SetSelect(WidgetDefinition layout, string id, List<SelectOptionDefinition> options, object? value)
    {
        SelectDefinition? select = FindWidget<SelectDefinition>(layout, id);
        if (select is null)
        {
            return;
        }

        select.Options = options;
        select.Value = value;
    }

    /// <summary>
    /// The value is stored without clamping.
    /// </summary>
    internal static void SetProgressBar(WidgetDefinition layout, string id, double value)
    {
        ProgressBarDefinition? progressBar = FindWidget<ProgressBarDefinition>(layout, id);
        if (progressBar is null)
        {
            return;
        }

        progressBar.Value = value;
    }

    internal static void SetArmourGrid(WidgetDefinition layout, string id, List<int> cells, int columnCount, int armourRating)
    {
        ArmourGridDefinition? grid = FindWidget<ArmourGridDefinition>(layout, id);
        if (grid is null)
        {
            return;
        }

        grid.Cells = cells;
        grid.ColumnCount = columnCount;
        grid.ArmourRating = armourRating;
    }

    internal static void SetTree(WidgetDefinition layout, string id, List<TreeNodeDefinition> nodes, string expansionStateToken)
    {
        TreeDefinition? tree = FindWidget<TreeDefinition>(layout, id);
        if (tree is null)
        {
            return;
        }

        tree.Nodes = nodes;
        tree.ExpansionStateToken = expansionStateToken;
    }

    /// <summary>
    /// activeIndex is stored unchecked, so an index past the last tab reaches the widget as it is.
    /// </summary>
    internal static void SetTabContainer(WidgetDefinition layout, string id, bool isVisible, int activeIndex)
    {
        TabContainerDefinition? tabs = FindWidget<TabContainerDefinition>(layout, id);
        if (tabs is null)
        {
            return;
        }

        tabs.IsVisible = isVisible;
        tabs.ActiveIndex = activeIndex;
    }

    internal static void SetDataGrid(
        WidgetDefinition layout,
        string id,
        List<Dictionary<string, object?>> rows,
        string? footerLeftText = null,
        string? footerRightText = null,
        bool? isVisible = null)
    {
        DataGridDefinition? grid = FindWidget<DataGridDefinition>(layout, id);
        if (grid is null)
        {
            return;
        }

        grid.Rows = rows;
        // A null footer keeps the existing text, while an empty string overwrites it with blank
        // text.
        if (footerLeftText is not null)
        {
            grid.FooterLeftText = footerLeftText;
        }

        if (footerRightText is not null)
        {
            grid.FooterRightText = footerRightText;
        }

        if (isVisible.HasValue)
        {
            grid.IsVisible = isVisible.Value;
        }
    }

    /// <summary>
    /// Keeps currentValue only on an exact, case-sensitive match. Otherwise it returns the first
    /// option value that is not blank, or empty when there is none. For example, values
    /// "Alpha","Beta" with current "alpha" give "Alpha". If currentValue is empty and some option
    /// has a null value, that option maps to empty, so the empty value is kept.
    /// </summary>
    internal static string NormalizeOptionValue(string currentValue, IReadOnlyList<SelectOptionDefinition> options)
    {
        if (options.Any(option => string.Equals(SelectOptionValue(option), currentValue, StringComparison.Ordinal)))
        {
            return currentValue;
        }

        return options.Select(SelectOptionValue).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// Null values become empty strings, which NormalizeOptionValue skips when it picks a fallback.
    /// </summary>
    internal static string SelectOptionValue(SelectOptionDefinition option)
    {
        if (option.Value is not null)
        {
            return option.Value.ToString() ?? string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Matching ignores case in both lists but returns currentValue with its own casing. On a miss
    /// it falls back to the first available name, then the first recent name, then empty. For
    /// example, available empty, recent ["Hood"] and current "Ark" yield "Hood".
    /// </summary>
    internal static string NormalizeShipNameValue(string currentValue, IReadOnlyList<string> availableNames, IReadOnlyList<string> recentNames)
    {
        if (availableNames.Contains(currentValue, StringComparer.OrdinalIgnoreCase) ||
            recentNames.Contains(currentValue, StringComparer.OrdinalIgnoreCase))
        {
            return currentValue;
        }

        return availableNames.FirstOrDefault()
               ?? recentNames.FirstOrDefault()
               ?? string.Empty;
    }

    /// <summary>
    /// Resets only the admin draft fields: the target id becomes EntityId.Invalid, every text value
    /// becomes empty and auto-assign becomes false. The rest of the session is left as it was.
    /// </summary>
    internal static void ClearAdminDraft(NavalOrganizationSessionState session)
    {
        session.AdminDraftTargetId = EntityId.Invalid;
        session.AdminTypeValue = string.Empty;
        session.AdminHomeColonyValue = string.Empty;
        session.AdminPriorityValue = string.Empty;
        session.AdminAutoAssignValue = false;
        session.AdminRequiredBonusValue = string.Empty;
        session.AdminSecondaryBonusValue = string.Empty;
        session.AdminTertiaryBonusValue = string.Empty;
        session.AdminMinimumRankValue = string.Empty;
    }
}

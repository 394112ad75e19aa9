/*
 * Turns input definitions into the rows of a keybinding settings grid. BuildRows groups actions by
 * category and orders categories by their sort order, then by name. The view model's FilterText
 * filters the actions, and each visible category gets a header row followed by one row per action.
 * Each action row carries a label showing its binding, a button that starts key capture, and a
 * reset button shown only for overridden actions. All id and text comparisons ignore case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api.Input;
using Torlavan.Api.UI.Serialization;

namespace Torlavan4X.Core.Features.Input;

public sealed class KeybindSettingsViewModel
{
    /// <summary>
    /// Set by the caller before BuildRows; null or whitespace means no filtering.
    /// </summary>
    public string FilterText { get; set; } = string.Empty;

    public List<Dictionary<string, object>> BuildRows(
        InputDefinitionsPayload payload,
        IReadOnlyCollection<string>? overriddenActionIds = null)
    {
        // Override ids are compared without regard to case, matching how categories and actions
        // are keyed.
        var overriddenSet = overriddenActionIds != null
            ? new HashSet<string>(overriddenActionIds, StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var normalizedFilter = (FilterText ?? string.Empty).Trim();
        var hasFilter = !string.IsNullOrWhiteSpace(normalizedFilter);
        // Categories with blank ids are dropped here; the keys are case-insensitive, so ids
        // differing only by case count as duplicates.
        var categoriesById = payload.Categories
            .Where(c => !string.IsNullOrWhiteSpace(c.Id))
            .ToDictionary(c => c.Id, c => c, StringComparer.OrdinalIgnoreCase);

        // Actions without a category are grouped under the empty key. Within a group they are
        // ordered by SortOrder, with ties broken by display name.
        var actionsByCategory = payload.Actions
            .GroupBy(a => a.Category ?? string.Empty)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(a => a.SortOrder).ThenBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase).ToList(),
                StringComparer.OrdinalIgnoreCase);

        // Gathers every category id that could have a header, including ids used only by actions
        // and the empty id that stands for uncategorized actions.
        var orderedCategoryIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var category in payload.Categories)
        {
            if (!string.IsNullOrWhiteSpace(category.Id))
                orderedCategoryIds.Add(category.Id);
        }

        foreach (var action in payload.Actions)
        {
            if (!string.IsNullOrWhiteSpace(action.Category))
            {
                orderedCategoryIds.Add(action.Category!);
                continue;
            }

            orderedCategoryIds.Add(string.Empty);
        }

        // Categories without a definition sort at 100 and by their raw id, so a defined category
        // with sort order 5 precedes them.
        var sortedCategoryIds = orderedCategoryIds
            .OrderBy(id => categoriesById.TryGetValue(id, out var category) ? category.SortOrder : 100)
            .ThenBy(id => categoriesById.TryGetValue(id, out var category) ? category.DisplayName : id, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var rows = new List<Dictionary<string, object>>();
        foreach (var categoryId in sortedCategoryIds)
        {
            // Undefined ids are shown as themselves, and the empty id is shown as "Uncategorized".
            var categoryDisplay = categoriesById.TryGetValue(categoryId, out var category)
                ? category.DisplayName
                : string.IsNullOrWhiteSpace(categoryId) ? "Uncategorized" : categoryId;

            // If the filter matches the category name, every action in that category stays
            // visible.
            var hasCategoryNameMatch = MatchesFilter(categoryDisplay);
            if (!actionsByCategory.TryGetValue(categoryId, out var categoryActions))
                categoryActions = new List<InputActionDefinition>();

            var visibleActions = categoryActions
                .Where(a => hasCategoryNameMatch
                            || MatchesFilter(a.DisplayName)
                            || MatchesFilter(a.Description))
                .ToList();

            // Categories with no visible actions emit no header, so the filter hides whole
            // sections.
            if (visibleActions.Count == 0)
                continue;

            // The id prefix keeps header ids apart from action ids, and the class lets the grid
            // style the header differently.
            rows.Add(new Dictionary<string, object>
            {
                ["id"] = $"category:{categoryId}",
                ["action"] = categoryDisplay,
                ["binding"] = string.Empty,
                ["classes"] = new[] { "ps-grid-row--category-header" },
            });

            foreach (var action in visibleActions)
            {
                var bindingText = FormatBinding(action.Binding);
                var hasOverride = overriddenSet.Contains(action.Id);
                rows.Add(new Dictionary<string, object>
                {
                    ["id"] = action.Id,
                    ["action"] = action.DisplayName,
                    ["binding"] = BuildBindingControls(action.Id, bindingText, hasOverride),
                });
            }
        }

        return rows;

        // Local function over the captured filter; with no filter every text matches, and with a
        // filter blank text never does.
        bool MatchesFilter(string? text)
        {
            if (!hasFilter)
                return true;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            return text.Contains(normalizedFilter, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Modifiers are joined in list order before the key, so Ctrl, Shift and S give "Ctrl+Shift+S".
    /// A key wins over a mouse button, and modifiers alone still give "Unbound".
    /// </summary>
    private static string FormatBinding(InputActionBinding binding)
    {
        var modifierText = binding.Modifiers is { Count: > 0 }
            ? string.Join("+", binding.Modifiers)
            : string.Empty;
        var keyOrMouse = !string.IsNullOrWhiteSpace(binding.Key)
            ? binding.Key
            : !string.IsNullOrWhiteSpace(binding.Mouse)
                ? binding.Mouse
                : null;

        if (string.IsNullOrWhiteSpace(keyOrMouse))
            return "Unbound";

        if (string.IsNullOrWhiteSpace(modifierText))
            return keyOrMouse;

        return $"{modifierText}+{keyOrMouse}";
    }

    /// <summary>
    /// All widget ids derive from the action id, so every row's controls stay unique. Both buttons
    /// send the action id as their payload, and the reset button is hidden and disabled unless the
    /// action has an override.
    /// </summary>
    private static WidgetDefinition BuildBindingControls(string actionId, string bindingText, bool hasOverride)
    {
        return new StackDefinition
        {
            Id = $"kb_controls_{actionId}",
            Orientation = "Horizontal",
            Gap = 8f,
            HorizontalAlignment = "Left",
            Children = new List<WidgetDefinition>
            {
                new LabelDefinition
                {
                    Id = $"kb_binding_{actionId}",
                    Text = bindingText,
                },
                new ButtonDefinition
                {
                    Id = $"kb_bind_{actionId}",
                    Text = "Bind",
                    Style = "Small",
                    IsEnabled = true,
                    Command = "core.input.start_capture",
                    CommandPayload = new IdPayload<string>(actionId),
                },
                new ButtonDefinition
                {
                    Id = $"kb_reset_{actionId}",
                    Text = "",
                    Icon = Torlavan.Api.UI.Icon.Font("↺"),
                    Style = "Icon",
                    IsVisible = hasOverride,
                    IsEnabled = hasOverride,
                    Command = "core.input.reset_binding",
                    CommandPayload = new IdPayload<string>(actionId),
                },
            },
        };
    }
}

/*
 * Builds a settings form for one mod by reflecting over a settings object. It selects public
 * properties that carry SettingAttribute and can be both read and written. These are sorted by
 * group, category and property name, all case-insensitively, then walked once. A heading is
 * emitted whenever the group or category changes, then one control per property and an optional
 * caption. The control kind follows the exact property type, and every control sends the same set
 * command with an id built from the mod id and property name.
 */
using Torlavan.Api.Configuration;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using System.Reflection;

namespace Torlavan.Engine.UI.ModSettings;
public sealed class ModSettingsUIGenerator : IModSettingsUIGenerator
{
    public WidgetDefinition Generate(string modId, Type settingsType, object settingsInstance)
    {
        // All three arguments are required; a blank mod id throws instead of producing ids with an
        // empty segment.
        if (string.IsNullOrWhiteSpace(modId))
            throw new ArgumentException("modId is required", nameof(modId));

        if (settingsType == null)
            throw new ArgumentNullException(nameof(settingsType));

        if (settingsInstance == null)
            throw new ArgumentNullException(nameof(settingsInstance));

        // Collect readable and writable properties that have SettingAttribute
        var list = settingsType
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Select(p => new
            {
                Prop = p,
                Setting = p.GetCustomAttribute<SettingAttribute>(),
                Range = p.GetCustomAttribute<RangeAttribute>(),
                Category = p.GetCustomAttribute<CategoryAttribute>(),
                Group = p.GetCustomAttribute<SettingGroupAttribute>()
            })
            .Where(x => x.Setting != null && x.Prop.CanRead && x.Prop.CanWrite)
            .OrderBy(x => x.Group?.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Category?.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Prop.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // No eligible properties yields null rather than an empty stack.
        if (list.Count == 0)
            return null;

        // Headings, controls and captions all go into this one flat vertical stack in list order.
        var root = new StackDefinition
        {
            Id = "mod_settings_ui",
            Orientation = "Vertical",
            Gap = 10,
            Width = "100%",
            Height = "Auto",
            Children = new List<WidgetDefinition>()
        };

        // Both start null, so ungrouped, uncategorised properties emit no heading. They sort first
        // because a missing name orders as an empty string.
        string? currentGroup = null;
        string? currentCategory = null;

        foreach (var item in list)
        {
            var groupName = item.Group?.Name;
            var catName = item.Category?.Name;

            // Group header (only when changed)
            if (!string.Equals(currentGroup, groupName, StringComparison.OrdinalIgnoreCase))
            {
                currentGroup = groupName;
                // Resetting the category makes its heading repeat under a new group. For example,
                // group A with category X followed by group B with category X emits H5 B, then H6
                // X again.
                currentCategory = null;

                // A blank group name still changes the current group but adds no heading.
                if (!string.IsNullOrWhiteSpace(groupName))
                {
                    root.Children.Add(new TypographyDefinition
                    {
                        Text = groupName,
                        Variant = "H5",
                        Margin = "0 0 6 0"
                    });
                }
            }

            // Category header (only when changed)
            if (!string.Equals(currentCategory, catName, StringComparison.OrdinalIgnoreCase))
            {
                // Names differing only in case count as one category, so "Audio" and "audio" share
                // a single heading, spelled as first seen.
                currentCategory = catName;

                if (!string.IsNullOrWhiteSpace(catName))
                {
                    root.Children.Add(new TypographyDefinition
                    {
                        Text = catName,
                        Variant = "H6",
                        Margin = "0 0 4 0"
                    });
                }
            }
            // Build widget id: mod_settings__<modId>__<propertyPath>
            var widgetId = BuildWidgetId(modId, item.Prop.Name);

            // Create the control
            var ctrl = CreateControl(widgetId, item.Setting.DisplayName, item.Prop, item.Range, settingsInstance);
            // Unsupported types are skipped together with their description, but any heading just
            // emitted for them stays.
            if (ctrl == null)
                continue;

            // Optional description label (simple approach: add a Typography below)
            root.Children.Add(ctrl);

            if (!string.IsNullOrWhiteSpace(item.Setting.Description))
            {
                root.Children.Add(new TypographyDefinition
                {
                    Text = item.Setting.Description!,
                    Variant = "Caption",
                    Margin = "0 0 8 0"
                });
            }
        }

        return root;
    }

    /// <summary>
    /// Matches the exact property type in this order: bool, int/float/double, string, enum, then
    /// List of enum. Anything else returns null, including nullable and other numeric types.
    /// </summary>
    private static WidgetDefinition CreateControl(string widgetId, string displayName, PropertyInfo prop, RangeAttribute? range, object instance)
    {
        var t = prop.PropertyType;
        var value = prop.GetValue(instance);

        // bool => checkbox
        if (t == typeof(bool))
        {
            return new CheckboxDefinition
            {
                Id = widgetId,
                Label = displayName,
                IsChecked = (value is bool b) && b,
                Command = "core.mod_settings_set"
            };
        }

        // numeric => slider using [Range]
        if (t == typeof(int) || t == typeof(float) || t == typeof(double))
        {
            // Without a Range attribute the slider spans 0 to 100 in steps of 1. For example, an
            // int setting holding 7 becomes a slider at 7 on 0..100. The current value is not
            // clamped into the range.
            double min = range?.Min ?? 0;
            double max = range?.Max ?? 100;
            double step = range?.Step ?? 1;

            // current value
            double cur = value switch
            {
                int i => i,
                float f => f,
                double d => d,
                _ => 0
            };

            return new SliderDefinition
            {
                Id = widgetId,
                Value = cur,
                Min = min,
                Max = max,
                Step = step,
                ShowValue = true,
                Command = "core.mod_settings_set"
            };
        }

        // string => input
        if (t == typeof(string))
        {
            // Strings get no separate label, only the display name as placeholder text, and a null
            // value shows as empty.
            return new InputDefinition
            {
                Id = widgetId,
                Value = value?.ToString() ?? string.Empty,
                Placeholder = displayName,
                Command = "core.mod_settings_set",
                CommitOnInput = false,
                ShowClearButton = true
            };
        }

        // enum => dropdown
        if (t.IsEnum)
        {
            // Options use the enum member names for both label and value, and the current value is
            // matched by its ToString name.
            var names = Enum.GetNames(t);
            var selected = value?.ToString() ?? string.Empty;

            return new SelectDefinition
            {
                Id = widgetId,
                Value = selected,
                Options = names.Select(n => new SelectOptionDefinition
                {
                    Label = n,
                    Value = n
                }).ToList(),
                Command = "core.mod_settings_set"
            };
        }

        // List<Enum> => checkbox
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            // Only List<T> itself is recognised; a list of non-enum elements falls through to
            // null.
            var elem = t.GetGenericArguments()[0];

            if (elem.IsEnum)
            {
                var names = Enum.GetNames(elem);

                var selected = new List<string>();
                // A null list selects nothing, and null or whitespace element strings are dropped.
                // The group still offers every member name of the enum.
                if (value is System.Collections.IEnumerable en)
                {
                    foreach (var o in en)
                    {
                        var s = o?.ToString();
                        if (!string.IsNullOrWhiteSpace(s))
                            selected.Add(s);
                    }
                }

                return new CheckGroupDefinition
                {
                    Id = widgetId,
                    Label = displayName,
                    Items = names.Select(n => new CheckGroupItemDefinition { Label = n, Value = n }).ToList(),
                    SelectedValues = selected,
                    Orientation = "Vertical",
                    Command = "core.mod_settings_set"
                };
            }
        }

        return null;
    }

    /// <summary>
    /// Mod id "m1" and property "Volume" give "mod_settings__m1__Volume"; the id is unique per
    /// setting within one mod.
    /// </summary>
    private static string BuildWidgetId(string modId, string propertyPath)
    {
        // Stable, unique-ish id per setting
        return $"mod_settings__{modId}__{propertyPath}";
    }
}

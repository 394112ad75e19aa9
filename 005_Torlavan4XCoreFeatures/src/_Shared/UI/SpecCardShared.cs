/*
 * Turns plain numbers and strings into tooltip widget trees for spec cards: a badge-and-title
 * header, titled field sections, a list of mineral costs, and helpers that format doubles as
 * display text. The section builders put a separator and a section title from TooltipBuilder
 * before their content. They return an empty list when there is nothing to show, so callers can
 * append the result without checking. The mineral section matches positions in the two name arrays
 * to positions in the cost array and formats each amount through FormatMaterialAmount, which uses
 * FormatInt. The number formatting uses the invariant culture except in FormatLargeNumber's suffix
 * branches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Torlavan.Api.UI.Serialization;

namespace Torlavan4X.Core.Features._Shared.UI;

/// <summary>
/// Composable building blocks for ship/fighter/component spec cards in tooltips:
/// identity headers, titled sections, mineral cost chips and value formatting helpers.
/// </summary>
internal static class SpecCardShared
{
    /// <summary>
    /// The name and abbreviation arrays run in parallel: index i in each, and index i of a cost
    /// array, describe the same mineral, so their order must stay in step.
    /// </summary>
    public static readonly string[] MineralNames =
    {
        "Duranium", "Neutronium", "Corbomite", "Tritanium", "Boronide",
        "Mercassium", "Vendarite", "Sorium", "Uridium", "Corundium", "Gallicite"
    };

    public static readonly string[] MineralAbbrevs =
    {
        "Du", "Nt", "Cb", "Tr", "Bo", "Mc", "Vn", "So", "Ur", "Co", "Ga"
    };

    public static List<WidgetDefinition> BuildMineralsSection(double[] materialCosts)
    {
        var mineralChildren = new List<WidgetDefinition>();
        // The loop stops at the shorter of the name list and the cost array, so extra costs are
        // ignored and a short cost array just produces fewer chips.
        for (int i = 0; i < MineralNames.Length && i < materialCosts.Length; i++)
        {
            double cost = materialCosts[i];
            // Zero and negative costs produce no chip.
            if (cost <= 0) continue;
            // The lowercased name becomes the colour modifier class; for example, index 0 gives
            // "ps-tooltip-mineral-badge--duranium".
            string colorClass = "ps-tooltip-mineral-badge--" + MineralNames[i].ToLowerInvariant();
            mineralChildren.Add(new StackDefinition
            {
                Orientation = "Horizontal",
                Gap = 6,
                Classes = ["ps-spec-mineral-chip"],
                Children =
                {
                    new StackDefinition
                    {
                        Orientation = "Horizontal",
                        Gap = 4,
                        Width = "auto",
                        Classes = ["ps-spec-mineral-chip__icon-code"],
                        Children =
                        {
                            new LabelDefinition
                            {
                                Text = MineralAbbrevs[i],
                                Classes = ["ps-tooltip-mineral-badge", colorClass]
                            }
                        }
                    },
                    new LabelDefinition
                    {
                        Text = MineralNames[i],
                        Classes = ["ps-spec-mineral-chip__name"]
                    },
                    new LabelDefinition
                    {
                        Text = FormatMaterialAmount(cost),
                        Classes = ["ps-spec-mineral-chip__val"]
                    }
                }
            });
        }
        // If no cost is positive, nothing is returned, not even the separator or the title.
        if (mineralChildren.Count == 0)
            return new List<WidgetDefinition>();

        return new List<WidgetDefinition>
        {
            TooltipBuilder.Section(),
            TooltipBuilder.SectionTitle("Materials Required"),
            new StackDefinition
            {
                Orientation = "Vertical",
                Gap = 2,
                Classes = ["ps-spec-minerals"],
                Children = mineralChildren
            }
        };
    }

    public static List<WidgetDefinition> BuildSection(string title, List<WidgetDefinition> fields)
    {
        // An empty field list returns nothing, so no separator or title is left without content.
        if (fields.Count == 0)
            return new List<WidgetDefinition>();

        return new List<WidgetDefinition>
        {
            TooltipBuilder.Section(),
            TooltipBuilder.SectionTitle(title),
            new StackDefinition
            {
                Orientation = "Vertical",
                Gap = 2,
                Classes = ["ps-spec-grid"],
                Children = fields
            }
        };
    }

    /// <summary>Shorthand for <see cref="TooltipBuilder.FieldRow(string, string, string?, string?)"/> with an optional accent value.</summary>
    public static WidgetDefinition Field(string label, string value, bool accent = false, string? labelTooltip = null) =>
        TooltipBuilder.FieldRow(label, value, accent ? "ps-tooltip-field-value--accent" : null, labelTooltip);

    public static WidgetDefinition BuildIdentityHeader(
        string badgeCode,
        string badgeCss,
        string title,
        string? subtitle)
    {
        // A null, empty or whitespace title becomes "Design", and the title is shown in upper
        // case, so "Corvette" shows as "CORVETTE".
        string safeTitle = string.IsNullOrWhiteSpace(title) ? "Design" : title;
        // The subtitle label is always added; a null subtitle gives it empty text.
        var textChildren = new List<WidgetDefinition>
        {
            new LabelDefinition
            {
                Text = safeTitle.ToUpperInvariant(),
                Classes = ["ps-tooltip-title"]
            },
            new LabelDefinition
            {
                Text = subtitle ?? string.Empty,
                Classes = ["ps-tooltip-subtitle"]
            }
        };

        return new StackDefinition
        {
            Orientation = "Horizontal",
            Gap = 8,
            Classes = ["ps-spec-identity"],
            Children =
            {
                new BadgeDefinition
                {
                    // The badgeCss argument is the only CSS class on the badge.
                    Text = badgeCode,
                    Variant = "Default",
                    Size = "Small",
                    Shape = "Square",
                    Classes = [badgeCss]
                },
                new StackDefinition
                {
                    Orientation = "Vertical",
                    Gap = 2,
                    Children = textChildren
                }
            }
        };
    }

    /// <summary>
    /// Formats a spec value with the given numeric format string (invariant culture).
    /// An empty or invalid format falls back to general ("G") formatting.
    /// </summary>
    public static string FormatStatValue(double value, string format)
    {
        if (string.IsNullOrWhiteSpace(format))
            return value.ToString("G", CultureInfo.InvariantCulture);
        // If ToString throws, for example on an invalid format string, the value falls back to
        // "G"; with the format "F2", 3.14159 gives "3.14".
        try
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }
        catch
        {
            return value.ToString("G", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Integer with thousands separator — standard for count/quantity stats.</summary>
    public static string FormatInt(double value) =>
        ((long)value).ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Formats a material cost — integer for whole values, up to 2 decimals for fractional
    /// costs (e.g. 0.25).
    /// </summary>
    public static string FormatMaterialAmount(double value)
    {
        var rounded = Math.Round(value, 2);
        // The value is rounded to 2 decimals before the whole-number check. For example, 2.999
        // rounds to 3 and goes to FormatInt as "3". Under "N2", 1.5 becomes "1.50", which is
        // trimmed to "1.5", and 1234.5 becomes "1,234.50", which is trimmed to "1,234.5".
        if (Math.Abs(rounded - Math.Round(rounded)) < 0.00005)
            return FormatInt(rounded);
        return rounded.ToString("N2", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
    }

    /// <summary>
    /// Formats a large number with B/M/K suffixes.
    /// </summary>
    public static string FormatLargeNumber(double value)
    {
        // G3 keeps three significant digits, so 1,500,000 gives "1.5M" and 12,345 gives "12.3K".
        // The K suffix starts only at 10,000, so 9,999 stays "9,999".
        if (value >= 1_000_000_000) return $"{value / 1_000_000_000:G3}B";
        if (value >= 1_000_000) return $"{value / 1_000_000:G3}M";
        if (value >= 10_000) return $"{value / 1_000:G3}K";
        // Values below 10,000, including negatives, go to FormatInt, which truncates toward zero
        // by casting to long, so 9,999.9 gives "9,999".
        return FormatInt(value);
    }

    /// <summary>Formats a metric (speed, range, beam strength) with up to 2 decimal places for readability.</summary>
    public static string FormatMetric(double value)
    {
        // For very large values (>= 1000), show as integer. Otherwise show 1-2 decimals.
        string format = value >= 1000 ? "0" : (value >= 10 ? "0.#" : "0.##");
        // The custom format rounds: 1234.6 gives "1235", 12.34 gives "12.3", 3.456 gives "3.46"
        // and 2.0 gives "2".
        return value.ToString(format, CultureInfo.InvariantCulture);
    }
}

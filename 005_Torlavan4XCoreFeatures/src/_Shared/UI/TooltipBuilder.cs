using System.Collections.Generic;
using System.Linq;
using Torlavan.Api.UI.Serialization;

namespace Torlavan4X.Core.Features._Shared.UI;

/// <summary>
/// Composable building blocks for hover tooltips. Each method returns a
/// <see cref="WidgetDefinition"/> that can be added to a tooltip widget tree.
/// For richer spec cards (ships/fighters/components) see
/// <see cref="SpecCardShared"/> which composes these primitives.
/// </summary>
internal static class TooltipBuilder
{
    /// <summary>
    /// Casting to IList selects the overload below instead of recursing into this params method.
    /// </summary>
    public static List<WidgetDefinition> Wrap(params WidgetDefinition[] children) =>
        Wrap((IList<WidgetDefinition>)children);

    public static List<WidgetDefinition> Wrap(IList<WidgetDefinition> children)
    {
        return new List<WidgetDefinition>
        {
            new StackDefinition
            {
                Orientation = "Vertical",
                Gap = 4,
                Children = children.ToList()
            }
        };
    }

    public static WidgetDefinition Title(string text) => new LabelDefinition
    {
        Text = text,
        Classes = ["ps-tooltip-title"]
    };

    public static WidgetDefinition Subtitle(string text) => new LabelDefinition
    {
        Text = text,
        Classes = ["ps-tooltip-subtitle"]
    };

    public static WidgetDefinition Body(string text) => new LabelDefinition
    {
        Text = text,
        Classes = ["ps-tooltip-body"]
    };

    public static WidgetDefinition SectionTitle(string text) => new LabelDefinition
    {
        Text = text,
        Classes = ["ps-tooltip-section-title"]
    };

    /// <summary>
    /// A separator used as the visual break before each section title in the spec cards.
    /// </summary>
    public static WidgetDefinition Section() => new SeparatorDefinition { Spacing = "4px" };

    /// <summary>
    /// Keeps the three-argument form callable; it forwards to the full overload with no label
    /// tooltip.
    /// </summary>
    public static WidgetDefinition FieldRow(string label, string value, string? valueClass = null) =>
        FieldRow(label, value, valueClass, labelTooltip: null);

    /// <summary>
    /// Label/value row. When <paramref name="labelTooltip"/> is set, hovering the label shows that text.
    /// </summary>
    public static WidgetDefinition FieldRow(string label, string value, string? valueClass, string? labelTooltip)
    {
        var valueClasses = new List<string> { "ps-tooltip-field-value" };
        // The base value class is always present; a passed class such as the accent class is
        // layered on top.
        if (valueClass != null)
            valueClasses.Add(valueClass);

        return new StackDefinition
        {
            Orientation = "Horizontal",
            Gap = 8,
            Classes = ["ps-tooltip-field-row"],
            Children =
            {
                new LabelDefinition
                {
                    Text = label,
                    Width = "auto",
                    Classes = ["ps-tooltip-field-label"],
                    Tooltip = labelTooltip
                },
                new LabelDefinition
                {
                    Text = value,
                    Classes = valueClasses
                }
            }
        };
    }

    /// Horizontal strip of small square badges. Pass (text, variant) pairs; a null variant uses "Default".
    public static WidgetDefinition Tags(params (string Text, string? Variant)[] tags)
    {
        var badges = new List<WidgetDefinition>();
        foreach (var (text, variant) in tags)
        {
            badges.Add(new BadgeDefinition
            {
                Text = text,
                Variant = variant ?? "Default",
                Size = "Small",
                Shape = "Square"
            });
        }

        return new StackDefinition
        {
            Orientation = "Horizontal",
            Gap = 4,
            Children = badges
        };
    }

    /// Attribute-variant row — same shape as FieldRow but the value is rendered in accent color when
    /// the underlying bonus is positive, otherwise plain.
    public static WidgetDefinition BonusRow(string label, string formattedValue, bool isPositive)
    {
        // The accent class replaces the base value class here rather than being added to it as
        // FieldRow does.
        string valueClass = isPositive ? "ps-tooltip-field-value--accent" : "ps-tooltip-field-value";
        return new StackDefinition
        {
            Orientation = "Horizontal",
            Gap = 8,
            Classes = ["ps-tooltip-field-row"],
            Children =
            {
                new LabelDefinition
                {
                    Text = label,
                    Width = "auto",
                    Classes = ["ps-tooltip-field-label"]
                },
                new LabelDefinition
                {
                    Text = formattedValue,
                    Classes = [valueClass]
                }
            }
        };
    }

    /// One scientist's slot info — name, field abbrev, lab count.
    public static WidgetDefinition ScientistBlock(string name, string fieldAbbrev, int labs)
    {
        return new StackDefinition
        {
            Orientation = "Vertical",
            Gap = 2,
            Children =
            {
                new LabelDefinition { Text = name, Classes = ["ps-text-primary"] },
                FieldRow("Field", fieldAbbrev),
                FieldRow("Labs", labs.ToString()),
            }
        };
    }

    /// Section block with current/total + progress bar. Variant applies to the bar only.
    /// Section title is omitted so callers can decide where the heading lives.
    public static WidgetDefinition ProgressSection(string label, double current, double total, string? variant = null)
    {
        // A zero or negative total shows 0% instead of dividing by zero; a current above total can
        // exceed 100%.
        double pct = total > 0 ? current / total * 100.0 : 0.0;
        // Current and total are rounded for display with N0, e.g. 1234.6 of 5000 shows "1,235 /
        // 5,000 (24.7%)".
        string text = $"{current:N0} / {total:N0} ({pct:F1}%)";
        return new StackDefinition
        {
            Orientation = "Vertical",
            Gap = 2,
            Children =
            {
                FieldRow(label, text),
                new ProgressBarDefinition
                {
                    Value = current,
                    Min = 0,
                    Max = total,
                    Variant = variant,
                    IsCompact = true,
                    ShowLabel = false
                }
            }
        };
    }

    /// Hint line — used in empty-state tooltips and footer hints.
    public static WidgetDefinition FooterHint(string text) => new LabelDefinition
    {
        Text = text,
        Classes = ["ps-tooltip-hint"]
    };
}

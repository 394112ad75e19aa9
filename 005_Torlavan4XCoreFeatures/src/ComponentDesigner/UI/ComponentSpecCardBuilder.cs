/*
 * Builds the widget definitions for a component's spec card: an identity header, one section per
 * stat group, and a materials section. Build always emits the header. The stat and materials
 * sections appear only when stats and a non-empty group list are both given. Any group judged to
 * be about materials is skipped, and a single materials section built from the mineral tables is
 * appended after all the groups. Those three mineral arrays must stay index-aligned. Number text
 * comes from a few shared formatting helpers.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.ComponentDesigner.Calculations;
using Torlavan4X.Core.Features._Shared.UI;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner.UI;

internal static class ComponentSpecCardBuilder
{
    /// <summary>
    /// These stat keys are read for the materials section; index i matches the same index in
    /// MineralNames and MineralAbbrevs.
    /// </summary>
    private static readonly string[] MineralKeys =
    {
        "mat_duranium", "mat_neutronium", "mat_corbomite", "mat_tritanium",
        "mat_boronide", "mat_mercassium", "mat_vendarite", "mat_sorium",
        "mat_uridium", "mat_corundium", "mat_gallicite",
    };

    /// <summary>
    /// Display names for the chips. Lower-cased, each name also becomes the CSS colour suffix of
    /// its badge.
    /// </summary>
    private static readonly string[] MineralNames =
    {
        "Duranium", "Neutronium", "Corbomite", "Tritanium",
        "Boronide", "Mercassium", "Vendarite", "Sorium",
        "Uridium", "Corundium", "Gallicite",
    };

    private static readonly string[] MineralAbbrevs =
    {
        "Du", "Nt", "Cb", "Tr", "Bo", "Mc", "Vn", "So", "Ur", "Co", "Ga",
    };

    /// <summary>
    /// Size in hull spaces and in tons. When one group holds both, they are merged into a single
    /// row.
    /// </summary>
    private const string SizeHsKey = "size_hs";
    private const string SizeTonsKey = "size_tons";

    public static List<WidgetDefinition> Build(
        string designation,
        string categoryName,
        ComponentStats stats,
        List<StatGroupDefinition>? statGroups)
    {
        var output = new List<WidgetDefinition>();

        output.Add(BuildIdentityHeader(designation, categoryName, stats));

        // Without stats or groups only the header is returned, and no materials section is added
        // either.
        if (stats != null && statGroups != null && statGroups.Count > 0)
        {
            foreach (var group in statGroups)
            {
                // Material groups are left out here so that materials appear only once, through
                // BuildMaterialsSection after the loop.
                if (IsMaterialsGroup(group))
                    continue;

                output.AddRange(BuildStatSection(group, stats));
            }

            output.AddRange(BuildMaterialsSection(stats));
        }

        return output;
    }

    /// <summary>
    /// The title is the designation if there is one, otherwise the category, otherwise "Component".
    /// The category joins the subtitle only when the designation took the title, so it is not shown
    /// twice. For example, an empty designation with category "Ion Engine" gives the title "ION
    /// ENGINE" and the badge "ION".
    /// </summary>
    private static WidgetDefinition BuildIdentityHeader(string designation, string categoryName, ComponentStats? stats)
    {
        var (badgeLabel, badgeClass) = GetBadge(categoryName);
        var hasDesignation = !string.IsNullOrWhiteSpace(designation);
        var title = hasDesignation ? designation! : categoryName;
        if (string.IsNullOrWhiteSpace(title))
            title = "Component";

        var subtitleParts = new List<string>();
        if (hasDesignation && !string.IsNullOrWhiteSpace(categoryName))
            subtitleParts.Add(categoryName);

        if (stats != null)
            subtitleParts.AddRange(BuildIdentityStatSummary(stats));

        var identityChildren = new List<WidgetDefinition>
        {
            new BadgeDefinition
            {
                Text = badgeLabel,
                Variant = "Default",
                Size = "Small",
                Shape = "Square",
                Classes = new List<string> { badgeClass },
            },
            new StackDefinition
            {
                Orientation = "Vertical",
                Gap = 2f,
                Children = new List<WidgetDefinition>
                {
                    new LabelDefinition
                    {
                        // The title is never blank here because of the "Component" fallback above.
                        Text = title!.ToUpperInvariant(),
                        Classes = new List<string> { "ps-tooltip-title" },
                    },
                    new LabelDefinition
                    {
                        Text = string.Join(" · ", subtitleParts),
                        Classes = new List<string> { "ps-tooltip-subtitle" },
                    },
                },
            },
        };

        // When a classification badge exists, it is appended after the text stack.
        var classificationBadge = BuildClassificationBadge(stats);
        if (classificationBadge != null)
            identityChildren.Add(classificationBadge);

        return new StackDefinition
        {
            Orientation = "Horizontal",
            Gap = 8f,
            Classes = new List<string> { "ps-spec-identity" },
            Children = identityChildren,
        };
    }

    /// <summary>
    /// Summary pieces come in a fixed order: size, HTK, cost, crew, research. Each piece is dropped
    /// when its value is zero or less. For example, hs 5 with tons 250 gives "5.0 HS (250 tons)".
    /// </summary>
    private static List<string> BuildIdentityStatSummary(ComponentStats stats)
    {
        var parts = new List<string>();

        var hs = stats.Get(SizeHsKey);
        var tons = stats.Get(SizeTonsKey);
        if (hs > 0)
        {
            parts.Add(tons > 0
                ? $"{FormatStatValue(hs, "F1")} HS ({FormatInt(tons)} tons)"
                : $"{FormatStatValue(hs, "F1")} HS");
        }

        var htk = stats.Get("htk");
        if (htk > 0)
            parts.Add($"{FormatInt(htk)} HTK");

        var cost = stats.Get("cost");
        if (cost > 0)
            parts.Add($"{FormatStatValue(cost, "F1")} BP");

        var crew = stats.Get("crew");
        if (crew > 0)
            parts.Add($"{FormatInt(crew)} Crew");

        // Development cost is shortened, for example 25000 becomes "25K RP".
        var rp = stats.Get("development_cost");
        if (rp > 0)
            parts.Add($"{FormatLargeNumber(rp)} RP");

        return parts;
    }

    private static IEnumerable<WidgetDefinition> BuildStatSection(StatGroupDefinition group, ComponentStats stats)
    {
        // Fields are accented when the group label contains "Performance", ignoring case.
        var accent = group.GroupLabel.Contains("Performance", System.StringComparison.OrdinalIgnoreCase);
        var fields = new List<WidgetDefinition>();

        // hasTons is known before the loop, so the HS row can merge tons in. Only a size_tons
        // entry listed after size_hs is suppressed; one listed before it still gets its own row.
        var hasTons = group.Stats.Exists(s => s.Key == SizeTonsKey);
        var suppressedTons = false;

        foreach (var stat in group.Stats)
        {
            if (stat.Key == SizeHsKey && hasTons)
            {
                var hsVal = FormatStatValue(stats.Get(SizeHsKey), stat.Format);
                // Tons use the format of their own stat definition. If it is absent, the value
                // falls back to "G".
                var tonsFormat = group.Stats.Find(s => s.Key == SizeTonsKey)?.Format;
                var tonsLabel = FormatStatValue(stats.Get(SizeTonsKey), tonsFormat);
                fields.Add(Field(stat.Label, $"{hsVal} HS ({tonsLabel} tons)", accent, ComponentFieldHelp.For(stat.Key)));
                suppressedTons = true;
                continue;
            }

            if (stat.Key == SizeTonsKey && suppressedTons)
                continue;

            var value = FormatStatValue(stats.Get(stat.Key), stat.Format);
            // When a unit is set, it is appended after a space. The merged size row uses the fixed
            // "HS" and "tons" text instead.
            var text = string.IsNullOrWhiteSpace(stat.Unit) ? value : $"{value} {stat.Unit}";
            fields.Add(Field(stat.Label, text, accent, ComponentFieldHelp.For(stat.Key)));
        }

        // A group with no stats yields nothing, not even a section title.
        if (fields.Count == 0)
            yield break;

        yield return TooltipBuilder.Section();
        yield return TooltipBuilder.SectionTitle(group.GroupLabel);
        yield return new StackDefinition
        {
            Orientation = "Vertical",
            Gap = 2f,
            Classes = new List<string> { "ps-spec-grid" },
            Children = fields,
        };
    }

    /// <summary>
    /// One chip is made per mineral with a positive amount, in table order. If no mineral has one,
    /// nothing is yielded.
    /// </summary>
    private static IEnumerable<WidgetDefinition> BuildMaterialsSection(ComponentStats stats)
    {
        var chips = new List<WidgetDefinition>();

        for (var i = 0; i < MineralKeys.Length; i++)
        {
            var amount = stats.Get(MineralKeys[i]);
            if (amount <= 0)
                continue;

            // For example, "Duranium" gives the class "ps-tooltip-mineral-badge--duranium".
            var colorSuffix = MineralNames[i].ToLowerInvariant();
            var iconClass = $"ps-tooltip-mineral-badge--{colorSuffix}";

            chips.Add(new StackDefinition
            {
                Orientation = "Horizontal",
                Gap = 6f,
                Classes = new List<string> { "ps-spec-mineral-chip" },
                Children = new List<WidgetDefinition>
                {
                    new StackDefinition
                    {
                        Orientation = "Horizontal",
                        Gap = 4f,
                        Width = "auto",
                        Classes = new List<string> { "ps-spec-mineral-chip__icon-code" },
                        Children = new List<WidgetDefinition>
                        {
                            new LabelDefinition
                            {
                                Text = MineralAbbrevs[i],
                                Classes = new List<string> { "ps-tooltip-mineral-badge", iconClass },
                            },
                        },
                    },
                    new LabelDefinition
                    {
                        Text = MineralNames[i],
                        Classes = new List<string> { "ps-spec-mineral-chip__name" },
                    },
                    new LabelDefinition
                    {
                        Text = FormatMaterialAmount(amount),
                        Classes = new List<string> { "ps-spec-mineral-chip__val" },
                    },
                },
            });
        }

        if (chips.Count == 0)
            yield break;

        yield return TooltipBuilder.Section();
        yield return TooltipBuilder.SectionTitle("Materials Required");
        yield return new StackDefinition
        {
            Orientation = "Vertical",
            Gap = 2f,
            Classes = new List<string> { "ps-spec-minerals" },
            Children = chips,
        };
    }

    /// <summary>
    /// The accent value class is passed only when accent is true; otherwise null is passed.
    /// </summary>
    private static WidgetDefinition Field(string label, string value, bool accent, string? tooltip = null)
        => TooltipBuilder.FieldRow(
            label,
            value,
            accent ? "ps-tooltip-field-value--accent" : null,
            tooltip);

    /// <summary>
    /// A group counts as materials if its label contains "Material", or if every stat key starts
    /// with "mat_". An empty group whose label does not match is not treated as materials.
    /// </summary>
    private static bool IsMaterialsGroup(StatGroupDefinition group)
    {
        if (group.GroupLabel.Contains("Material", System.StringComparison.OrdinalIgnoreCase))
            return true;

        if (group.Stats.Count == 0)
            return false;

        var allMaterials = true;
        foreach (var stat in group.Stats)
        {
            if (!stat.Key.StartsWith("mat_", System.StringComparison.OrdinalIgnoreCase))
            {
                allMaterials = false;
                break;
            }
        }

        return allMaterials;
    }

    private static BadgeDefinition? BuildClassificationBadge(ComponentStats? stats)
    {
        if (stats == null)
            return null;

        // Military is checked first, so a component with both flags shows Military. With neither
        // flag there is no badge.
        if (stats.Get("is_military") >= 1)
        {
            return new BadgeDefinition
            {
                Text = "Military",
                Variant = "Danger",
                Size = "Small",
                Shape = "Square",
                Classes = new List<string> { "ps-spec-engine-class" },
            };
        }

        if (stats.Get("is_commercial") >= 1)
        {
            return new BadgeDefinition
            {
                Text = "Commercial",
                Variant = "Success",
                Size = "Small",
                Shape = "Square",
                Classes = new List<string> { "ps-spec-engine-class" },
            };
        }

        return null;
    }

    /// <summary>
    /// The colour class comes from the first keyword family that matches, in this order: engine,
    /// then sensor, then logistics, otherwise misc. The label is the first three letters of the
    /// first word, upper-cased. For example, "Fire Control" gets the sensor class and the label
    /// "FIR".
    /// </summary>
    private static (string Label, string CssClass) GetBadge(string categoryName)
    {
        var key = (categoryName ?? string.Empty).ToLowerInvariant();
        var badgeClass = "ps-badge--component-misc";

        if (key.Contains("engine"))
            badgeClass = "ps-badge--component-eng";
        else if (key.Contains("sensor") || key.Contains("fire control") || key.Contains("eccm"))
            badgeClass = "ps-badge--component-sen";
        else if (key.Contains("mine") || key.Contains("harvest") || key.Contains("magazine")
            || key.Contains("cargo") || key.Contains("infrastructure"))
            badgeClass = "ps-badge--component-log";

        var typeAbbrev = "CMP";
        if (!string.IsNullOrWhiteSpace(categoryName))
        {
            var parts = categoryName.Trim().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            var first = parts.Length > 0 ? parts[0] : categoryName;
            // A first word shorter than three letters, such as "AI", is kept whole.
            typeAbbrev = first.Length >= 3 ? first.Substring(0, 3) : first;
            typeAbbrev = typeAbbrev.ToUpperInvariant();
        }

        return (typeAbbrev, badgeClass);
    }

    /// <summary>
    /// A blank format uses "G". A format string that ToString rejects is caught and also falls back
    /// to "G".
    /// </summary>
    private static string FormatStatValue(double value, string? format)
    {
        if (string.IsNullOrWhiteSpace(format))
            return value.ToString("G", CultureInfo.InvariantCulture);

        try
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }
        catch
        {
            return value.ToString("G", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The value is rounded to two decimals. Near-whole results go through FormatInt. Others use N2
    /// with trailing zeros and the dot trimmed, for example 12.5 becomes "12.50" and then "12.5",
    /// and 1234.567 becomes "1,234.57".
    /// </summary>
    private static string FormatMaterialAmount(double value)
    {
        var rounded = System.Math.Round(value, 2);
        if (System.Math.Abs(rounded - System.Math.Round(rounded)) < 0.00005)
            return FormatInt(rounded);
        return rounded.ToString("N2", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
    }

    /// <summary>
    /// The cast truncates toward zero before grouping, for example 2.9 becomes "2" and 12345
    /// becomes "12,345".
    /// </summary>
    private static string FormatInt(double value) => ((long)value).ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// From 10,000 up, the value is scaled to K, M or B with three significant digits, for example
    /// 1,234,567 becomes "1.23M". Smaller values go through FormatInt, for example 9999 becomes
    /// "9,999".
    /// </summary>
    private static string FormatLargeNumber(double value)
    {
        if (value >= 1_000_000_000)
            return $"{value / 1_000_000_000:G3}B";
        if (value >= 1_000_000)
            return $"{value / 1_000_000:G3}M";
        if (value >= 10_000)
            return $"{value / 1_000:G3}K";
        return FormatInt(value);
    }
}

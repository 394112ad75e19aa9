/*
 * Builds the spec card for a ground unit design from already-prepared property sections. The card
 * has an identity header whose badge depends on isSto, a Statistics section and, when needed, a
 * Materials Required list. Each visible field with a mineral id becomes a mineral chip, and every
 * other visible field becomes a statistics row with help text looked up by its label. Null section
 * or field lists count as empty.
 */
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features._Shared.UI;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

internal static class GroundUnitSpecCardBuilder
{
    /// <summary>
    /// When a section is hidden, all of its fields are skipped whatever their own visibility.
    /// </summary>
    public static List<WidgetDefinition> Build(List<PropertySection> sections, string className, string subtitle, bool isSto)
    {
        var widgets = new List<WidgetDefinition>();

        var (badgeText, badgeVariant) = !isSto ? ("GU", "ps-badge--component-log") : ("STO", "ps-badge--component-sen");
        widgets.Add(SpecCardShared.BuildIdentityHeader(badgeText, badgeVariant, className, subtitle));

        var statsFields = new List<WidgetDefinition>();
        var mineralChips = new List<WidgetDefinition>();

        foreach (var section in sections ?? new List<PropertySection>())
        {
            if (!section.IsVisible) continue;

            foreach (var field in section.Fields ?? new List<PropertyField>())
            {
                if (!field.IsVisible) continue;

                if (!string.IsNullOrEmpty(field.MineralId))
                {
                    mineralChips.Add(BuildMineralChip(field.Label ?? string.Empty, field.Value ?? string.Empty));
                    continue;
                }

                // An ordinal substring check, so a style such as "ps-tooltip-field-value--accent"
                // turns on accent, but "Accent" would not.
                bool isAccent = !string.IsNullOrEmpty(field.ValueStyle) && field.ValueStyle.Contains("accent");

                var help = GroundFieldHelp.For(field.Label);

                statsFields.Add(SpecCardShared.Field(field.Label ?? string.Empty, field.Value ?? string.Empty, isAccent, help));
            }
        }

        // Statistics is passed to BuildSection even when no stats fields were collected.
        widgets.AddRange(SpecCardShared.BuildSection("Statistics", statsFields));

        // The materials block and its section divider are added only when at least one mineral
        // field was found.
        if (mineralChips.Count > 0)
        {
            widgets.Add(TooltipBuilder.Section());
            widgets.Add(TooltipBuilder.SectionTitle("Materials Required"));
            widgets.Add(new StackDefinition
            {
                Classes = ["ps-spec-minerals"],
                Orientation = "Vertical",
                Gap = 2f,
                Children = mineralChips
            });
        }

        return widgets;
    }

    /// <summary>
    /// The icon shows the first two letters of the lowercased name with the first capitalised:
    /// "Iron" gives "Ir", "X" gives "X" and an empty name gives "Mn". The modifier class appends
    /// the full lowercased name.
    /// </summary>
    private static WidgetDefinition BuildMineralChip(string name, string amount)
    {
        var normalizedName = (name ?? string.Empty).ToLowerInvariant();
        var iconText = normalizedName.Length >= 2 ? normalizedName[..2] : normalizedName.Length > 0 ? normalizedName : "Mn";

        return new StackDefinition
        {
            Classes = ["ps-spec-mineral-chip"],
            Orientation = "Horizontal",
            Gap = 6f,
            Children =
            [
                new StackDefinition
                {
                    Classes = ["ps-spec-mineral-chip__icon-code"],
                    Orientation = "Horizontal",
                    Gap = 4f,
                    Width = "auto",
                    Children =
                    [
                        new LabelDefinition
                        {
                            Text = char.ToUpperInvariant(iconText[0]) + (iconText.Length > 1 ? iconText[1..] : ""),
                            Classes = ["ps-tooltip-mineral-badge", "ps-tooltip-mineral-badge--" + normalizedName]
                        }
                    ]
                },
                new LabelDefinition
                {
                    Text = name ?? string.Empty,
                    Classes = ["ps-spec-mineral-chip__name"]
                },
                new LabelDefinition
                {
                    Text = amount,
                    Classes = ["ps-spec-mineral-chip__val"]
                }
            ]
        };
    }
}

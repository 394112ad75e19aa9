/*
 * Builds the widget lists for hover cards of three kinds of industry project: templates,
 * components and ship classes. Each builder starts with a title and an optional subtitle, then
 * adds the shared cost section, its own extra rows, the minerals section and an optional footer,
 * and hands the list to TooltipBuilder.Wrap. The cost and mineral helpers mark a shortfall with
 * the same danger class. GetSeverity does not look at the widgets: the caller works out the
 * shortage flag and passes it in.
 */
using System.Collections.Generic;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features._Shared.UI;

namespace Torlavan4X.Core.Features.Industry;

/// <summary>
/// Hover cards of the industry project tree: what a project costs in build points, wealth and
/// minerals against what the colony holds. A mineral or wealth cost the colony cannot pay is shown
/// in the danger colour, and the card's severity turns to warning.
/// </summary>
internal static class IndustryTooltipBuilder
{
    /// <summary>
    /// Shared by the wealth row and every mineral row, so both kinds of shortfall look alike on the
    /// card.
    /// </summary>
    private const string ShortValueClass = "ps-tooltip-field-value--danger";

    /// <summary>
    /// One mineral of a project: how much it needs and how much the colony has free above its
    /// reserve.
    /// </summary>
    internal readonly record struct MineralData(string Name, double Required, double Available);

    public static string GetSeverity(bool hasInsufficientResources) => hasInsufficientResources ? "warning" : "info";

    /// <summary>
    /// Rows come in this order: title, subtitle, costs, workers, capacity text, minerals, footer. A
    /// worker count of zero or less leaves the Workers row out.
    /// </summary>
    public static List<WidgetDefinition> BuildTemplateTooltip(
        string name,
        string secondaryLabel,
        double bpCost,
        double wealthCost,
        double availableWealth,
        int workers,
        string capacityText,
        List<MineralData> minerals,
        string footerHint)
    {
        var widgets = new List<WidgetDefinition> { TooltipBuilder.Title(name) };
        if (!string.IsNullOrWhiteSpace(secondaryLabel))
            widgets.Add(TooltipBuilder.Subtitle(secondaryLabel));

        AddCostRows(widgets, bpCost, wealthCost, availableWealth);
        if (workers > 0)
            widgets.Add(TooltipBuilder.FieldRow("Workers", FormatHelper.FormatInteger(workers)));
        if (!string.IsNullOrWhiteSpace(capacityText))
            widgets.Add(TooltipBuilder.Body(capacityText));

        AddMineralRows(widgets, minerals);
        AddFooter(widgets, footerHint);
        return TooltipBuilder.Wrap(widgets);
    }

    public static List<WidgetDefinition> BuildComponentTooltip(
        string name,
        double bpCost,
        double wealthCost,
        double availableWealth,
        List<MineralData> minerals,
        string footerHint,
        string categoryDisplay)
    {
        var widgets = new List<WidgetDefinition> { TooltipBuilder.Title(name) };
        if (!string.IsNullOrWhiteSpace(categoryDisplay))
            widgets.Add(TooltipBuilder.Subtitle(categoryDisplay));

        AddCostRows(widgets, bpCost, wealthCost, availableWealth);
        AddMineralRows(widgets, minerals);
        AddFooter(widgets, footerHint);
        return TooltipBuilder.Wrap(widgets);
    }

    public static List<WidgetDefinition> BuildShipClassTooltip(
        string name,
        string categoryDisplay,
        double bpCost,
        double wealthCost,
        double availableWealth,
        double size,
        List<MineralData> minerals,
        string footerHint)
    {
        var widgets = new List<WidgetDefinition> { TooltipBuilder.Title(name) };
        if (!string.IsNullOrWhiteSpace(categoryDisplay))
            widgets.Add(TooltipBuilder.Subtitle(categoryDisplay));

        AddCostRows(widgets, bpCost, wealthCost, availableWealth);
        // A size of zero or less leaves the row out, so a class with no size shows no "0 HS".
        if (size > 0)
            widgets.Add(TooltipBuilder.FieldRow("Size", FormatHelper.FormatDecimal(size, 1) + " HS"));

        AddMineralRows(widgets, minerals);
        AddFooter(widgets, footerHint);
        return TooltipBuilder.Wrap(widgets);
    }

    /// <summary>
    /// The Build Points row is always shown. The wealth row appears only for a positive wealth
    /// cost. It turns red only when the cost is strictly above what is available, with no
    /// tolerance: cost 500 against 400 available is red, and 500 against 500 is not.
    /// </summary>
    private static void AddCostRows(List<WidgetDefinition> widgets, double bpCost, double wealthCost, double availableWealth)
    {
        widgets.Add(TooltipBuilder.Section());
        widgets.Add(TooltipBuilder.SectionTitle("Cost"));
        widgets.Add(TooltipBuilder.FieldRow("Build Points", FormatHelper.FormatCost(bpCost), "ps-tooltip-field-value--accent"));
        if (wealthCost > 0)
        {
            widgets.Add(TooltipBuilder.FieldRow(
                "Wealth",
                $"{FormatHelper.FormatCost(wealthCost)} / {FormatHelper.FormatCost(availableWealth)} available",
                wealthCost > availableWealth ? ShortValueClass : null));
        }
    }

    /// <summary>
    /// An empty list adds nothing, not even the section break and heading, so a project that costs
    /// no minerals shows no bare "Minerals" title.
    /// </summary>
    private static void AddMineralRows(List<WidgetDefinition> widgets, List<MineralData> minerals)
    {
        if (minerals.Count == 0)
            return;

        widgets.Add(TooltipBuilder.Section());
        widgets.Add(TooltipBuilder.SectionTitle("Minerals"));
        foreach (var mineral in minerals)
        {
            // The same tolerance as the tree's shortage flag, so a cost equal to the stock is not
            // shown as short.
            bool isShort = mineral.Available + 0.000001 < mineral.Required;
            // Example: Required 10 and Available 9.9999995 gives 10.0000005, which is not below
            // 10, so the row stays plain. Available 9 gives 9.000001 < 10, so the row is shown as
            // short.
            widgets.Add(TooltipBuilder.FieldRow(
                mineral.Name,
                $"{FormatHelper.FormatCost(mineral.Required)} / {FormatHelper.FormatCost(mineral.Available)} available",
                isShort ? ShortValueClass : null));
        }
    }

    /// <summary>
    /// A footer gets its own section break, and only when there is hint text.
    /// </summary>
    private static void AddFooter(List<WidgetDefinition> widgets, string footerHint)
    {
        if (string.IsNullOrWhiteSpace(footerHint))
            return;

        widgets.Add(TooltipBuilder.Section());
        widgets.Add(TooltipBuilder.FooterHint(footerHint));
    }
}

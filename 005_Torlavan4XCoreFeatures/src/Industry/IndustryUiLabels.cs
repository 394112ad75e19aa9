/*
 * Turns industry data into display text for the industry UI: mineral, rate, fuel and ETA figures,
 * queue status and category cells, and fallback names for designs and ship classes. Templates are
 * grouped by GetBuildTreeSection, which maps installation types first and falls back to the
 * template's Category string, and sorted by CategoryOrder through GetCategoryOrder.
 * GetTemplateSecondaryLabel builds on BuildCapacityText, so a queue category cell's title shows
 * capacity bonuses when a template has any and a role label otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;

namespace Torlavan4X.Core.Features.Industry;

internal static class IndustryUiLabels
{
    /// <summary>
    /// Display order of the build tree sections; these four strings are the only values
    /// GetBuildTreeSection and GetNonInstallationSection return.
    /// </summary>
    internal static readonly string[] BuildTreeSectionOrder = ["Construction", "Mining", "Production", "Support"];

    /// <summary>
    /// Sort keys for template categories, matched case-insensitively; a category missing here sorts
    /// after all of these through GetCategoryOrder.
    /// </summary>
    internal static readonly Dictionary<string, int> CategoryOrder = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Construction"] = 0,
        ["Conversion"] = 1,
        ["Mining"] = 2,
        ["Ordnance"] = 3,
        ["Fighter"] = 4,
        ["Refinery"] = 5,
        ["Maintenance"] = 6,
        ["Infrastructure"] = 7,
        ["Components"] = 8,
        ["Space Station"] = 9
    };

    internal static string FormatMineralAmount(double amount)
    {
        // Zero and negative amounts show as 0, and positive fractions are floored, so 12.9 becomes
        // 12 before integer formatting.
        var roundedAmount = amount <= 0d ? 0L : (long)Math.Floor(amount);
        return FormatHelper.FormatInteger(roundedAmount);
    }

    internal static string FormatAnnualRate(double amount)
    {
        // Negative rates clamp to 0. From 100 up the value is rounded to a whole number; from 10
        // to under 100 it keeps one decimal (42.36 gives "42.4"); below 10 it keeps two (3.456
        // gives "3.46", 5.0 gives "5", since "#" drops trailing zeros). Invariant culture keeps
        // the separator a dot.
        var normalizedAmount = Math.Max(0d, amount);
        if (normalizedAmount >= 100d)
        {
            return FormatHelper.FormatInteger(Math.Round(normalizedAmount));
        }

        return normalizedAmount.ToString(normalizedAmount >= 10d ? "0.#" : "0.##", CultureInfo.InvariantCulture);
    }

    internal static string FormatFuelMillions(double fuelAmount)
    {
        // Negative fuel clamps to 0 and the rest is shown in millions with two decimals, so
        // 2,500,000 becomes 2.5.
        return FormatHelper.FormatDecimal(Math.Max(0d, fuelAmount) / 1_000_000d, 2);
    }

    /// <summary>
    /// Adds the effective cap only when the item is held noticeably below its requested cap: the
    /// effective cap must be positive and more than half a point under the request. Requested 50
    /// with effective 40 gives "Active (40%)"; effective 49.7 gives "Active". An item missing from
    /// effectiveCapByItem reads as 0 and also gives plain "Active".
    /// </summary>
    internal static string BuildActiveStatusText(
        IndustryUiController.IndustryQueueDisplayEntry item,
        Dictionary<ProductionCategory, double> activeCapByCategory,
        Dictionary<EntityId, double> effectiveCapByItem)
    {
        var availableCap = effectiveCapByItem.GetValueOrDefault(item.ItemId);
        var requestedCapPercent = Math.Max(0d, item.Item.CapPercent);
        if (availableCap > 0d && availableCap < requestedCapPercent - 0.5d)
        {
            return $"Active ({availableCap:0.#}%)";
        }

        return "Active";
    }


    /// <summary>
    /// Prefers the trimmed design name, then the trimmed auto designation, and last "Ordnance #"
    /// with the entity id, so the result is never blank.
    /// </summary>
    internal static string ResolveOrdnanceDisplayName(in OrdnanceDesign design, EntityId designId)
    {
        var designName = design.DesignName.ToString().Trim();
        if (!string.IsNullOrWhiteSpace(designName))
        {
            return designName;
        }

        var autoDesignation = design.AutoDesignation.ToString().Trim();
        if (string.IsNullOrWhiteSpace(autoDesignation))
        {
            return $"Ordnance #{designId.Id}";
        }

        return autoDesignation;
    }

    /// <summary>
    /// Same fallback chain as ResolveOrdnanceDisplayName, ending in "Design #" with the entity id.
    /// </summary>
    internal static string ResolveComponentDisplayName(in ComponentDesign design, EntityId designId)
    {
        var designName = design.ComponentName.ToString().Trim();
        if (!string.IsNullOrWhiteSpace(designName))
        {
            return designName;
        }

        var autoDesignation = design.AutoDesignation.ToString().Trim();
        if (string.IsNullOrWhiteSpace(autoDesignation))
        {
            return $"Design #{designId.Id}";
        }

        return autoDesignation;
    }

    /// <summary>
    /// A blank or whitespace class name falls back to "Class #" with the entity id.
    /// </summary>
    internal static string ResolveShipClassDisplayName(in ShipClass shipClass, EntityId shipClassId)
    {
        var className = shipClass.ClassName.ToString().Trim();
        return string.IsNullOrWhiteSpace(className)
            ? $"Class #{shipClassId.Id}"
            : className;
    }

    internal static int GetCategoryOrder(string category)
    {
        // Null, blank and unknown categories all get int.MaxValue, so they sort after every listed
        // category.
        if (string.IsNullOrWhiteSpace(category))
            return int.MaxValue;

        return CategoryOrder.TryGetValue(category, out var order)
            ? order
            : int.MaxValue;
    }

    internal static string GetBuildTreeSection(IndustryTemplateDefinition template)
    {
        // Installation type decides the section first; any other installation type falls through
        // to the Category-based mapping.
        return template.InstallationType switch
        {
            InstallationType.Mine or InstallationType.AutomatedMine => "Mining",
            InstallationType.OrdnanceFactory or InstallationType.FighterFactory
                or InstallationType.FuelRefinery or InstallationType.MaintenanceFacility => "Production",
            InstallationType.MilitaryAcademy or InstallationType.ResearchFacility
                or InstallationType.FinancialCentre or InstallationType.Infrastructure => "Support",
            _ => GetNonInstallationSection(template)
        };
    }

    internal static string GetNonInstallationSection(IndustryTemplateDefinition template)
    {
        // Comparisons ignore case and a null Category matches none of them; Conversion is grouped
        // with Construction, and any unrecognised category also ends in Construction.
        if (string.Equals(template.Category, "Conversion", StringComparison.OrdinalIgnoreCase))
            return "Construction";

        if (string.Equals(template.Category, "Mining", StringComparison.OrdinalIgnoreCase))
            return "Mining";

        if (string.Equals(template.Category, "Ordnance", StringComparison.OrdinalIgnoreCase)
            || string.Equals(template.Category, "Fighter", StringComparison.OrdinalIgnoreCase)
            || string.Equals(template.Category, "Refinery", StringComparison.OrdinalIgnoreCase)
            || string.Equals(template.Category, "Maintenance", StringComparison.OrdinalIgnoreCase)
            || string.Equals(template.Category, "Components", StringComparison.OrdinalIgnoreCase))
        {
            return "Production";
        }

        if (string.Equals(template.Category, "Space Station", StringComparison.OrdinalIgnoreCase)
            || string.Equals(template.Category, "Infrastructure", StringComparison.OrdinalIgnoreCase))
        {
            return "Support";
        }

        return "Construction";
    }

    /// <summary>
    /// Joins the positive contributions in a fixed order, so ConstructionValue 10 and
    /// MiningProductionValue 0.5 give "Construction +10, Mining +0.5"; with none positive the
    /// result is empty.
    /// </summary>
    internal static string BuildCapacityText(IndustryTemplateDefinition template)
    {
        var entries = new List<string>();
        AddCapacityText(entries, "Construction", template.ConstructionValue);
        AddCapacityText(entries, "Ordnance", template.OrdnanceProductionValue);
        AddCapacityText(entries, "Fighter", template.FighterProductionValue);
        AddCapacityText(entries, "Fuel", template.RefineryProductionValue);
        AddCapacityText(entries, "MSP", template.MaintenanceProductionValue);
        AddCapacityText(entries, "Mining", template.MiningProductionValue);
        AddCapacityText(entries, "Finance", template.FinancialProductionValue);
        AddCapacityText(entries, "Infrastructure", template.InfrastructureValue);
        return entries.Count == 0 ? string.Empty : string.Join(", ", entries);
    }

    internal static void AddCapacityText(List<string> entries, string label, double value)
    {
        if (value <= 0d)
            return;

        // Up to three decimals in invariant culture with trailing zeros dropped, so 1.250 gives
        // "+1.25".
        entries.Add(label + " +" + value.ToString("0.###", CultureInfo.InvariantCulture));
    }


    internal static object BuildQueueCategoryCell(
        ProductionCategory productionCategory,
        IndustryTemplateDefinition? template)
    {
        // Text holds the short category label; Title adds the queue's full name and, when a
        // template is given, its secondary label after a semicolon.
        return new Dictionary<string, object>
        {
            ["Text"] = GetProductionCategoryDisplay(productionCategory),
            ["Title"] = template == null
                ? "Uses " + GetProductionCategoryName(productionCategory) + " queue"
                : "Uses " + GetProductionCategoryName(productionCategory) + " queue; " + GetTemplateSecondaryLabel(template)
        };
    }

    internal static string GetProductionCategoryDisplay(ProductionCategory productionCategory)
    {
        // Short form for cells, with Maintenance shown as "MSP"; any value not listed,
        // Construction included, shows as "Construction".
        return productionCategory switch
        {
            ProductionCategory.Ordnance => "Ordnance",
            ProductionCategory.Fighter => "Fighter",
            ProductionCategory.Refinery => "Refinery",
            ProductionCategory.Maintenance => "MSP",
            ProductionCategory.Conversion => "Conversion",
            _ => "Construction"
        };
    }

    internal static string GetProductionCategoryName(ProductionCategory productionCategory)
    {
        // Same mapping as GetProductionCategoryDisplay except Maintenance keeps its full name.
        return productionCategory switch
        {
            ProductionCategory.Ordnance => "Ordnance",
            ProductionCategory.Fighter => "Fighter",
            ProductionCategory.Refinery => "Refinery",
            ProductionCategory.Maintenance => "Maintenance",
            ProductionCategory.Conversion => "Conversion",
            _ => "Construction"
        };
    }

    internal static string FormatEtaDuration(double remainingSeconds)
    {
        // Zero or negative time left has no meaningful ETA and shows "N/A".
        if (remainingSeconds <= 0d)
            return "N/A";

        const int secondsPerMinute = 60;
        const int minutesPerHour = 60;
        const int secondsPerHour = secondsPerMinute * minutesPerHour;
        const int hoursPerDay = 24;
        const int secondsPerDay = secondsPerHour * hoursPerDay;
        const int daysPerYear = 365;
        const int secondsPerYear = secondsPerDay * daysPerYear;
        const int monthsPerYear = 12;
        // A month is a twelfth of a 365-day year, 2,628,000 seconds, about 30.4 days.
        const int secondsPerMonth = secondsPerYear / monthsPerYear;

        // Casts truncate toward zero. For 40,000,000 seconds: 1 year (31,536,000) with 8,464,000
        // left, which is 3 whole months, so the result is "1y 3m".
        var years = (int)(remainingSeconds / secondsPerYear);
        var months = (int)((remainingSeconds % secondsPerYear) / secondsPerMonth);
        if (years > 0)
        {
            return months <= 0 ? $"{years}y" : $"{years}y {months}m";
        }

        // Reached only when years is 0, so days stays below 365; 90,000 seconds gives 1 day and 1
        // hour, "1d 1h".
        var days = (int)(remainingSeconds / secondsPerDay);
        var hours = (int)((remainingSeconds % secondsPerDay) / secondsPerHour);
        if (days > 0)
        {
            return hours <= 0 ? $"{days}d" : $"{days}d {hours}h";
        }

        // Reached only below one day, so totalHours stays below 24.
        var totalHours = (int)(remainingSeconds / secondsPerHour);
        var minutes = (int)((remainingSeconds % secondsPerHour) / secondsPerMinute);
        if (totalHours > 0)
        {
            return minutes <= 0 ? $"{totalHours}h" : $"{totalHours}h {minutes}m";
        }

        // Anything under 60 seconds shows as "<1m" rather than "0m".
        if (minutes <= 0)
            return "<1m";

        return $"{minutes}m";
    }

    internal static string GetTemplateSecondaryLabel(IndustryTemplateDefinition template)
    {
        // Capacity bonuses win; only a template with no positive capacity value gets a role label.
        var capacityText = BuildCapacityText(template);
        if (!string.IsNullOrWhiteSpace(capacityText))
            return capacityText;

        // Installation type is checked before Category, and the last fallback names the template's
        // resolved production category queue.
        return template.InstallationType switch
        {
            InstallationType.MilitaryAcademy => "Training",
            InstallationType.ResearchFacility => "Research",
            InstallationType.Infrastructure => "Colony Support",
            _ when string.Equals(template.Category, "Components", StringComparison.OrdinalIgnoreCase) => "Component",
            _ when string.Equals(template.Category, "Space Station", StringComparison.OrdinalIgnoreCase) => "Station",
            _ => GetProductionCategoryName(template.GetResolvedProductionCategory())
        };
    }
}

/*
 * Builds the widget list for a ship class tooltip. It starts with a header of a type badge and the
 * uppercase class name, then the hull subtitle and status tags. After that come titled groups:
 * Performance, Hull & Armour, Defenses, Build & Maintenance and Capabilities, each opened with a
 * TooltipBuilder.Section() entry, and finally a footer. Most rows appear only when their stat is
 * above zero. GetBadge picks the header badge, BuildCapabilityRows gathers capability rows first
 * so their title is emitted only when one exists, and the Format helpers render numbers with
 * invariant culture. GetSeverity works apart from the tooltip, mapping the same civilian and
 * obsolete flags to a level string.
 */
using System.Globalization;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features._Shared.UI;

namespace Torlavan4X.Core.Features.ClassDesign.UI;

/// <summary>
/// Builds rich tooltip details for ship class rows.
/// </summary>
internal static class ShipClassTooltipBuilder
{
    /// <summary>
    /// Tons per hull size unit used only by FormatSize; for example, 2.5 HS becomes 125 tons.
    /// </summary>
    private const double TonsPerHS = 50.0;

    /// <summary>
    /// Appends widgets in a fixed order and passes the list through TooltipBuilder.Wrap. The
    /// isCivilian flag both hides the Build &amp; Maintenance group and the click hint and
    /// overrides the badge and primary tag.
    /// </summary>
    public static List<WidgetDefinition> BuildTooltip(
        ShipClass shipClass,
        ShipClassStats stats,
        HullDescription hull,
        bool hasObsoleteComponents,
        bool isCivilian)
    {
        var children = new List<WidgetDefinition>();
        var (badgeText, badgeClass) = GetBadge(shipClass, isCivilian);

        var displayName = shipClass.ClassName.ToString();

        // Blank or whitespace names fall back to the hull description id, giving for example
        // "Class #12".
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = $"Class #{shipClass.HullDescriptionId}";
        }

        children.Add(new StackDefinition
        {
            Orientation = "Horizontal",
            Gap = 6f,
            Children =
            {
                new BadgeDefinition
                {
                    Text = badgeText,
                    Variant = "Default",
                    Size = "Small",
                    Shape = "Square",
                    Classes = [badgeClass]
                },
                new LabelDefinition
                {
                    Text = displayName.ToUpperInvariant(),
                    Classes = ["ps-tooltip-title"]
                }
            }
        });

        children.Add(new LabelDefinition
        {
            Text = hull.Combined,
            Classes = ["ps-tooltip-subtitle"]
        });

        // ── Tags
        var tags = new List<(string Label, string Variant)>();

        // Exactly one primary tag is added, chosen in priority order: civilian, then obsolete,
        // then locked, else Design. A civilian class that is also obsolete shows only Civilian.
        if (isCivilian)
        {
            tags.Add(("Civilian", "Default"));
        }
        else if (shipClass.Obsolete)
        {
            tags.Add(("Obsolete", "Danger"));
        }
        else if (shipClass.Locked)
        {
            tags.Add(("Locked", "Warning"));
        }
        else
        {
            tags.Add(("Design", "Accent"));
        }

        // Skipped when the class itself is obsolete, so an obsolete class never carries both
        // warnings, even when the Civilian tag hid the Obsolete one.
        if (hasObsoleteComponents && !shipClass.Obsolete)
        {
            tags.Add(("Has Obsolete Components", "Warning"));
        }

        if (stats.HasJumpDrive)
        {
            tags.Add(("Jump Capable", "Accent"));
        }

        // The tag list is never empty, because the primary tag branch always adds one.
        children.Add(TooltipBuilder.Tags(tags.ToArray()));

        // ── Performance
        if (stats.Speed > 0)
        {
            // The whole Performance group depends on Speed > 0, so engine power and fuel range
            // rows never show for a ship with no speed, whatever their values.
            children.Add(TooltipBuilder.Section());
            children.Add(TooltipBuilder.SectionTitle("Performance"));
            children.Add(TooltipBuilder.FieldRow("Speed", FormatSpeed(stats.Speed), "ps-tooltip-field-value--accent"));

            if (stats.TotalEnginePower > 0)
            {
                children.Add(TooltipBuilder.FieldRow("Engine Power", FormatMetric(stats.TotalEnginePower)));
            }

            if (stats.FuelRange > 0)
            {
                children.Add(TooltipBuilder.FieldRow("Fuel Range", FormatMetric(stats.FuelRange) + " b·km"));
            }
        }

        // ── Hull & Armour
        children.Add(TooltipBuilder.Section());
        // Stations get the shorter title, but the Armour row below still appears for them when
        // ArmourRating is positive.
        children.Add(TooltipBuilder.SectionTitle(shipClass.StationClass ? "Hull" : "Hull & Armour"));
        children.Add(TooltipBuilder.FieldRow("Size", FormatSize(stats.FinalSizeHS), "ps-tooltip-field-value--accent"));

        if (stats.ArmourRating > 0)
        {
            children.Add(TooltipBuilder.FieldRow("Armour", FormatMetric(stats.ArmourRating)));
        }

        if (stats.HTK > 0)
        {
            children.Add(TooltipBuilder.FieldRow("HTK", FormatNum(stats.HTK)));
        }

        // Crew is shown unconditionally, so a zero crew renders as a row rather than being hidden.
        children.Add(TooltipBuilder.FieldRow("Crew", FormatNum(stats.CrewTotal)));

        // ── Defenses
        var hasDefenses = stats.ShieldStrength > 0 || stats.CrossSection > 0 || stats.ThermalSignature > 0 || stats.EMSignature > 0;

        if (hasDefenses)
        {
            children.Add(TooltipBuilder.Section());
            children.Add(TooltipBuilder.SectionTitle("Defenses"));

            if (stats.ShieldStrength > 0)
            {
                children.Add(TooltipBuilder.FieldRow("Shield Strength", FormatMetric(stats.ShieldStrength), "ps-tooltip-field-value--accent"));
                // Recharge depends only on strength being positive, so a zero recharge still shows
                // as "0/s".
                children.Add(TooltipBuilder.FieldRow("Shield Recharge", FormatMetric(stats.ShieldRecharge) + "/s"));
            }

            if (stats.CrossSection > 0)
            {
                children.Add(TooltipBuilder.FieldRow("Cross Section", FormatMetric(stats.CrossSection)));
            }

            if (stats.ThermalSignature > 0)
            {
                children.Add(TooltipBuilder.FieldRow("Thermal Sig", FormatMetric(stats.ThermalSignature)));
            }

            if (stats.EMSignature > 0)
            {
                children.Add(TooltipBuilder.FieldRow("EM Sig", FormatMetric(stats.EMSignature)));
            }
        }

        // ── Build & Maintenance
        if (!isCivilian)
        {
            children.Add(TooltipBuilder.Section());
            children.Add(TooltipBuilder.SectionTitle("Build & Maintenance"));

            if (stats.TotalBuildCost > 0)
            {
                children.Add(TooltipBuilder.FieldRow("Build Cost", FormatCost(stats.TotalBuildCost) + " BP", "ps-tooltip-field-value--accent"));
            }

            if (stats.BuildTime > 0)
            {
                children.Add(TooltipBuilder.FieldRow("Build Time", FormatYears(stats.BuildTime)));
            }

            // Commercial classes get no maintenance rows. Annual cost is nested, so it appears
            // only alongside a positive maintenance life.
            if (!shipClass.Commercial && stats.MaintLifeYears > 0)
            {
                children.Add(TooltipBuilder.FieldRow("Maint Life", FormatYears(stats.MaintLifeYears)));

                if (stats.OneYearCost > 0)
                {
                    children.Add(TooltipBuilder.FieldRow("Annual Maint", FormatCost(stats.OneYearCost) + " MSP"));
                }
            }
        }

        // ── Capabilities
        var capabilityChildren = BuildCapabilityRows(stats);

        // Capability rows are built before any title is added, so an empty result leaves out both
        // the section entry and its title.
        if (capabilityChildren.Count > 0)
        {
            children.Add(TooltipBuilder.Section());
            children.Add(TooltipBuilder.SectionTitle("Capabilities"));
            children.AddRange(capabilityChildren);
        }

        // ── Counts & hints
        children.Add(TooltipBuilder.Section());

        if (shipClass.TotalBuilt > 0)
        {
            children.Add(new LabelDefinition
            {
                Text = $"Ships Built: {shipClass.TotalBuilt}",
                Classes = ["ps-tooltip-hint"]
            });
        }

        if (!isCivilian)
        {
            children.Add(TooltipBuilder.FooterHint("Click to select class"));
        }

        return TooltipBuilder.Wrap(children);
    }

    /// <summary>
    /// Civilian wins over obsolescence and returns "muted". Otherwise either the class or any
    /// component being obsolete gives "warning". Unlike the tags, Locked has no effect here.
    /// </summary>
    public static string GetSeverity(ShipClass shipClass, bool hasObsoleteComponents, bool isCivilian)
    {
        if (isCivilian)
        {
            return "muted";
        }

        if (shipClass.Obsolete || hasObsoleteComponents)
        {
            return "warning";
        }

        return "info";
    }

    /// <summary>
    /// The first matching check wins, so a commercial station gets STA and a civilian fighter gets
    /// COM. Civilian and Commercial share the same text and class.
    /// </summary>
    private static (string Text, string Class) GetBadge(ShipClass shipClass, bool isCivilian)
    {
        if (isCivilian)
        {
            return ("COM", "ps-badge--component-log");
        }

        if (shipClass.StationClass)
        {
            return ("STA", "ps-badge--component-sen");
        }

        if (shipClass.FighterClass)
        {
            return ("FTR", "ps-badge--component-eng");
        }

        // MainFunction is compared to a bare 3; the badge text and class come straight from this
        // branch.
        if (shipClass.MainFunction == 3)
        {
            return ("FAC", "ps-badge--component-eng");
        }

        if (shipClass.Commercial)
        {
            return ("COM", "ps-badge--component-log");
        }

        return ("MIL", "ps-badge--component-misc");
    }

    private static List<WidgetDefinition> BuildCapabilityRows(ShipClassStats stats)
    {
        var rows = new List<WidgetDefinition>();

        // Both the flag and a positive capacity are needed, so a drive reporting zero capacity
        // adds no row here, though the Jump Capable tag still shows.
        if (stats.HasJumpDrive && stats.JumpDriveCapacity > 0)
        {
            rows.Add(TooltipBuilder.FieldRow("Jump Drive", FormatCost(stats.JumpDriveCapacity) + " tons"));
        }

        if (stats.CargoCapacity > 0)
        {
            rows.Add(TooltipBuilder.FieldRow("Cargo", FormatCost(stats.CargoCapacity) + " tons"));
        }

        if (stats.FuelCapacity > 0)
        {
            rows.Add(TooltipBuilder.FieldRow("Fuel", FormatCost(stats.FuelCapacity) + " L"));
        }

        if (stats.MagazineCapacity > 0)
        {
            rows.Add(TooltipBuilder.FieldRow("Magazine", FormatNum(stats.MagazineCapacity)));
        }

        if (stats.HangarCapacity > 0)
        {
            rows.Add(TooltipBuilder.FieldRow("Hangar", FormatCost(stats.HangarCapacity) + " tons"));
        }

        if (stats.TroopCapacity > 0)
        {
            rows.Add(TooltipBuilder.FieldRow("Troops", FormatCost(stats.TroopCapacity) + " tons"));
        }

        if (stats.ColonistCapacity > 0)
        {
            rows.Add(TooltipBuilder.FieldRow("Colonists", FormatNum(stats.ColonistCapacity)));
        }

        if (stats.PPV > 0)
        {
            rows.Add(TooltipBuilder.FieldRow("PPV", FormatNum(stats.PPV)));
        }

        if (stats.DamageControlRating > 0)
        {
            rows.Add(TooltipBuilder.FieldRow("Damage Control", FormatMetric(stats.DamageControlRating)));
        }

        if (stats.GravSurveyPoints > 0)
        {
            rows.Add(TooltipBuilder.FieldRow("Grav Survey", FormatMetric(stats.GravSurveyPoints)));
        }

        if (stats.GeoSurveyPoints > 0)
        {
            rows.Add(TooltipBuilder.FieldRow("Geo Survey", FormatMetric(stats.GeoSurveyPoints)));
        }

        if (stats.OrbitalMiningRate > 0)
        {
            rows.Add(TooltipBuilder.FieldRow("Orbital Mining", FormatMetric(stats.OrbitalMiningRate)));
        }

        if (stats.TerraformingRate > 0)
        {
            rows.Add(TooltipBuilder.FieldRow("Terraforming", FormatMetric(stats.TerraformingRate)));
        }

        if (stats.SoriumHarvestRate > 0)
        {
            rows.Add(TooltipBuilder.FieldRow("Sorium Harvest", FormatMetric(stats.SoriumHarvestRate)));
        }

        if (stats.RepairYardCapacity > 0)
        {
            rows.Add(TooltipBuilder.FieldRow("Repair Yard", FormatCost(stats.RepairYardCapacity) + " tons"));
        }

        return rows;
    }

    /// <summary>
    /// FormatNum and FormatCost both delegate to the same FormatHelper.FormatCost, so counts and
    /// tonnages render identically.
    /// </summary>
    private static string FormatNum(double value) => Torlavan.Api.UI.FormatHelper.FormatCost(value);

    private static string FormatCost(double value) => Torlavan.Api.UI.FormatHelper.FormatCost(value);

    private static string FormatSize(double hs)
    {
        // Tons are rounded up; for example, 2.51 HS times 50 is 125.5, which becomes 126 tons.
        var tons = Math.Ceiling(hs * TonsPerHS);

        // Sizes of 10 and up keep one decimal and smaller ones two: 12.34 gives "12.3 HS (617
        // tons)", 2.51 gives "2.51 HS (126 tons)".
        return hs.ToString(hs >= 10 ? "0.#" : "0.##", CultureInfo.InvariantCulture)
            + " HS (" + FormatNum(tons) + " tons)";
    }

    private static string FormatSpeed(double kmPerS)
    {
        // Speeds from 1000 up use the shared cost formatter. Lower ones use FormatMetric, so
        // 512.37 gives "512.4 km/s".
        return kmPerS >= 1000 ? FormatCost(kmPerS) + " km/s" : FormatMetric(kmPerS) + " km/s";
    }

    private static string FormatYears(double years)
    {
        // Values under 0.1, including zero and negatives, show as "<0.1 yrs". Others keep at most
        // one decimal: 2.46 gives "2.5 yrs" and 3.0 gives "3 yrs".
        return years < 0.1 ? "<0.1 yrs" : years.ToString("0.#", CultureInfo.InvariantCulture) + " yrs";
    }

    private static string FormatMetric(double value)
    {
        // Precision drops as magnitude grows. At 1000 and up there are no decimals (1234.6 gives
        // "1235"), from 10 up there is one (45.67 gives "45.7"), and below that there are two
        // (3.456 gives "3.46"). Negatives fall into the two-decimal tier. Invariant culture keeps
        // '.' as the separator.
        return value.ToString(value >= 1000 ? "0" : (value >= 10 ? "0.#" : "0.##"), CultureInfo.InvariantCulture);
    }
}

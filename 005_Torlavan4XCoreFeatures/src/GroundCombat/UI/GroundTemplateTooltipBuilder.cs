/*
 * Builds the tooltip widget list for a ground formation template entity: a header badge and name,
 * status tags, a summary of totals, attribute codes, a per-element composition list, a training
 * count and a footer. BuildTooltip gathers the template's elements by scanning every
 * GroundFormationTemplateElement in the world. ComputeAggregate then multiplies each unit class's
 * stats by its unit count, and BuildAttributeString turns those sums into short codes. Unit
 * classes are looked up again for the composition rows. Missing unit-class entities and unknown
 * component ids are skipped in both passes, so they never fail the tooltip.
 */
using System.Globalization;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features._Shared.UI;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

/// <summary>
/// Builds semantic tooltip content for ground formation templates.
/// Purely presentational — never mutates simulation state.
/// </summary>
internal static class GroundTemplateTooltipBuilder
{
    public static List<WidgetDefinition> BuildTooltip(IWorld world, EntityId templateId)
    {
        // A missing entity, or one without the template component, yields a tooltip holding just a
        // title built from the raw id.
        var entity = world.GetEntity(templateId);
        if (entity == null || !entity.Has<GroundFormationTemplate>())
            return TooltipBuilder.Wrap([TooltipBuilder.Title($"Template #{templateId.Id}")]);

        var t = entity.Get<GroundFormationTemplate>();
        var name = ResolveName(world, templateId);

        // Abbreviation — use stored value or derive from name
        var abbreviation = t.Abbreviation.ToString().Trim();
        // The fallback takes the first three characters of the resolved name, so "Garrison" gives
        // "Gar", shown as "GAR". A name of three characters or fewer, such as "#42", is used
        // whole.
        if (string.IsNullOrWhiteSpace(abbreviation))
            abbreviation = name.Length > 3 ? name[..3] : name;

        var children = new List<WidgetDefinition>();

        // Header: [ABBR] Name
        children.Add(new StackDefinition
        {
            Orientation = "Horizontal",
            Gap = 6,
            Children =
            {
                new BadgeDefinition { Text = abbreviation.ToUpperInvariant(), Variant = "Default", Size = "Small", Shape = "Square", Classes = ["ps-badge--component-log"] },
                new LabelDefinition { Text = name.ToUpperInvariant(), Classes = ["ps-tooltip-title"] },
            },
        });

        // Tags row — status badges
        var tags = new List<(string Text, string Variant)>();
        // Exactly one of these two tags is always added first, which keeps index 1 valid for the
        // Non-Combat insertion further down.
        if (t.Obsolete)
            tags.Add(("Obsolete", "Danger"));
        else
            tags.Add(("Formation Template", "Accent"));
        if (t.RequiredRank > 0)
            tags.Add(($"Rank {t.RequiredRank}", "Default"));
        if (t.ReplacementTemplateEntityId != EntityId.Invalid)
        {
            // Resolves to "#<id>" when the replacement has no metadata name.
            var replacementName = ResolveName(world, t.ReplacementTemplateEntityId);
            if (!string.IsNullOrWhiteSpace(replacementName))
                tags.Add(($"Replaced by {replacementName}", "Muted"));
        }
        // The header is children[0] and this tags row is children[1]. The non-combat branch
        // replaces this slot by index, so adding a widget before it would break that replacement.
        children.Add(TooltipBuilder.Tags(tags.ToArray()));

        // Collect elements and compute aggregate stats
        var elements = CollectElements(world, templateId);
        var agg = ComputeAggregate(world, elements);

        // Elements whose unit class entity is missing add nothing to the totals. A template can
        // therefore have elements and still skip this section.
        if (agg.TotalUnits > 0)
        {
            children.Add(TooltipBuilder.Section());
            children.Add(TooltipBuilder.SectionTitle("Summary"));
            children.Add(TooltipBuilder.FieldRow("Units", FormatNum(agg.TotalUnits)));
            children.Add(TooltipBuilder.FieldRow("Size", FormatMsp(agg.TotalSize)));
            children.Add(TooltipBuilder.FieldRow("Cost", FormatCost(agg.TotalCost)));
            children.Add(TooltipBuilder.FieldRow("Hit Points", FormatNum(agg.TotalHp)));
            if (agg.TotalGsp > 0)
                children.Add(TooltipBuilder.FieldRow("Construction", FormatMetric(agg.TotalGsp)));
            if (agg.TotalSupplyCost > 0)
                children.Add(TooltipBuilder.FieldRow("Supply Cost", FormatMetric(agg.TotalSupplyCost)));
            // Flag templates made up entirely of non-combat units.
            if (agg.TotalNonCombat > 0 && agg.TotalNonCombat == agg.TotalUnits)
            {
                // The tag goes just after the primary status tag, and the tags row is rebuilt in
                // place. For example, 5 non-combat units out of 5 total adds it, while 4 of 5 does
                // not.
                tags.Insert(1, ("Non-Combat", "Muted"));
                children[1] = TooltipBuilder.Tags(tags.ToArray());
            }
        }

        // Attributes (HQ, ST, FD from components with values)
        var attrs = BuildAttributeString(agg);
        // BuildAttributeString returns "—" when no attribute sum is positive.
        if (attrs != "—")
        {
            children.Add(TooltipBuilder.Section());
            children.Add(TooltipBuilder.SectionTitle("Attributes"));
            children.Add(TooltipBuilder.Body(attrs));
        }

        // Composition breakdown
        if (elements.Count > 0)
        {
            children.Add(TooltipBuilder.Section());
            children.Add(TooltipBuilder.SectionTitle("Composition"));

            // Rows follow the world's ForEach order. The skip rule below matches the one in
            // ComputeAggregate, so rows and totals cover the same unit classes.
            foreach (var element in elements)
            {
                var unitClassEntity = world.GetEntity(element.UnitClassDefEntityId);
                if (unitClassEntity == null || !unitClassEntity.Has<GroundUnitClassDef>())
                    continue;

                var unitClass = unitClassEntity.Get<GroundUnitClassDef>();
                var unitName = ResolveName(world, element.UnitClassDefEntityId);
                var baseTypeName = ResolveBaseTypeName(unitClass.BaseType);
                var armourName = ResolveArmourName(unitClass.ArmourType);

                // Produces values such as "12× Infantry".
                children.Add(TooltipBuilder.FieldRow(unitName, $"{element.Units}× {baseTypeName}"));

                var detailParts = new List<string>();
                // The "0.#" format drops a trailing zero, so 4.0 shows as "HP 4" and 4.5 as "HP
                // 4.5".
                if (unitClass.HitPoints > 0)
                    detailParts.Add($"HP {unitClass.HitPoints:0.#}");
                if (unitClass.HQCapacity > 0)
                    detailParts.Add($"HQ {unitClass.HQCapacity}");
                if (!string.IsNullOrEmpty(armourName))
                    detailParts.Add(armourName);

                var compNames = BuildComponentString(unitClass);
                if (!string.IsNullOrEmpty(compNames))
                    detailParts.Add(compNames);

                if (detailParts.Count > 0)
                {
                    // An indented hint line under the unit row joins the present parts with " · ",
                    // for example "   HP 4 · HQ 200 · <armour> · <components>".
                    children.Add(new LabelDefinition
                    {
                        Text = $"   {string.Join(" · ", detailParts)}",
                        Classes = ["ps-tooltip-hint"],
                    });
                }
            }
        }

        // Training stats
        if (t.FormationsTrained > 0)
        {
            children.Add(TooltipBuilder.Section());
            children.Add(TooltipBuilder.FieldRow("Trained", FormatNum(t.FormationsTrained)));
        }

        // Footer
        children.Add(TooltipBuilder.Section());
        // The footer is always the last widget, after a separator.
        children.Add(TooltipBuilder.FooterHint("Click to add to loadout"));

        return TooltipBuilder.Wrap(children);
    }

    /// <summary>
    /// Returns a severity string for the template's current state.
    /// </summary>
    public static string GetSeverity(GroundFormationTemplate template)
    {
        // Obsolete templates map to "warning" and every other template to "info".
        if (template.Obsolete)
            return "warning";
        return "info";
    }

    // ── Aggregate computation ────────────────────────────────────────

    private readonly record struct ElementEntry(EntityId UnitClassDefEntityId, int Units);

    /// <summary>
    /// Scans every element component in the world and keeps those pointing at this template with a
    /// positive unit count. Downstream totals therefore never multiply by zero or negative counts.
    /// </summary>
    private static List<ElementEntry> CollectElements(IWorld world, EntityId templateId)
    {
        var elements = new List<ElementEntry>();
        world.ForEach<GroundFormationTemplateElement>((_, ref element) =>
        {
            if (element.FormationTemplateEntityId == templateId && element.Units > 0)
                elements.Add(new ElementEntry(element.UnitClassDefEntityId, element.Units));
        });
        return elements;
    }

    /// <summary>
    /// A mutable class lets ComputeAggregate accumulate with +=. The Total* fields feed the summary
    /// rows, and the Agg* fields feed BuildAttributeString.
    /// </summary>
    private sealed class AggregateStats
    {
        public int TotalUnits;
        public double TotalSize;
        public double TotalCost;
        public double TotalHp;
        public double TotalGsp;
        public double TotalSupplyCost;
        /// <summary>
        /// This counts units, not elements, so it compares directly with TotalUnits for the
        /// all-non-combat check.
        /// </summary>
        public int TotalNonCombat;
        public int AggHQ;
        public int AggST;
        public int AggFD;
        public double AggCN;
        public double AggGE;
        public double AggXN;
        public double AggDC;
        public int AggLg;
    }

    /// <summary>
    /// Each stat is weighted by the element's unit count. For example, 10 units of size 5 plus 2
    /// units of size 20 give a TotalSize of 90.
    /// </summary>
    private static AggregateStats ComputeAggregate(IWorld world, List<ElementEntry> elements)
    {
        var agg = new AggregateStats();

        foreach (var element in elements)
        {
            var unitClassEntity = world.GetEntity(element.UnitClassDefEntityId);
            if (unitClassEntity == null || !unitClassEntity.Has<GroundUnitClassDef>())
                continue;

            var unitClass = unitClassEntity.Get<GroundUnitClassDef>();
            var count = element.Units;

            agg.TotalUnits += count;
            agg.TotalSize += unitClass.Size * count;
            agg.TotalCost += unitClass.Cost * count;
            agg.TotalHp += unitClass.HitPoints * count;
            agg.TotalGsp += unitClass.ConstructionRating * count;
            agg.TotalSupplyCost += unitClass.UnitSupplyCost * count;
            if (unitClass.NonCombat) agg.TotalNonCombat += count;

            agg.AggHQ += unitClass.HQCapacity * count;

            // The four component slots are read in a fixed order, and a negative id marks an empty
            // slot.
            var componentIds = new[]
                { unitClass.ComponentA, unitClass.ComponentB, unitClass.ComponentC, unitClass.ComponentD };
            foreach (var compId in componentIds)
            {
                if (compId < 0) continue;
                var compType = GroundCombatDataRegistry.GetComponentType(compId);
                if (compType == null) continue;

                // A unit adds to ST once for each STO component slot it has.
                if (compType.IsSto)
                    agg.AggST += count;
                // Only positive fire-direction values contribute.
                if (compType.FireDirection > 0)
                    agg.AggFD += compType.FireDirection * count;
                agg.AggCN += compType.ConstructionRate * count;
                agg.AggGE += compType.GeosurveyRate * count;
                agg.AggXN += compType.XenoarchaeologyRate * count;
                agg.AggDC += compType.DecontaminationRate * count;
                // Logistics points are summed raw here; BuildAttributeString scales them by 1000.
                agg.AggLg += compType.LogisticsPoints * count;
            }
        }

        return agg;
    }

    private static string BuildAttributeString(AggregateStats agg)
    {
        var parts = new List<string>();
        if (agg.AggHQ > 0) parts.Add($"HQ{agg.AggHQ}");
        if (agg.AggST > 0) parts.Add($"ST{agg.AggST}");
        if (agg.AggFD > 0) parts.Add($"FD{agg.AggFD}");
        if (agg.AggCN > 0) parts.Add($"CN{agg.AggCN:0.##}");
        if (agg.AggGE > 0) parts.Add($"GE{agg.AggGE:0.##}");
        if (agg.AggXN > 0) parts.Add($"XN{agg.AggXN:0.##}");
        if (agg.AggDC > 0) parts.Add($"DC{agg.AggDC:0.##}");
        // Math.Round uses banker's rounding, so 2500 gives 2.5, which rounds to "LG2", while 3500
        // gives "LG4".
        if (agg.AggLg > 0) parts.Add($"LG{Math.Round(agg.AggLg / 1000.0)}");
        // Parts are separated by two spaces, for example "HQ200  FD2".
        return parts.Count > 0 ? string.Join("  ", parts) : "—";
    }

    private static string BuildComponentString(GroundUnitClassDef unitClass)
    {
        var names = new List<string>();
        var componentIds = new[]
            { unitClass.ComponentA, unitClass.ComponentB, unitClass.ComponentC, unitClass.ComponentD };
        foreach (var compId in componentIds)
        {
            if (compId < 0) continue;
            var compType = GroundCombatDataRegistry.GetComponentType(compId);
            if (compType == null) continue;
            // The abbreviation is preferred and the name is used only when the abbreviation is
            // null. Blank results are dropped.
            var abbr = compType.Abbreviation ?? compType.Name;
            if (!string.IsNullOrWhiteSpace(abbr))
                names.Add(abbr);
        }

        // An empty string tells the caller to omit the components part.
        return names.Count > 0 ? string.Join(", ", names) : "";
    }

    // ── Name / ID resolution ────────────────────────────────────────

    private static string ResolveName(IWorld world, EntityId entityId)
    {
        // Returns the trimmed metadata name when it is non-empty, otherwise "#<id>". Callers
        // therefore always get a non-blank label.
        var entity = world.GetEntity(entityId);
        if (entity != null && entity.Has<MetadataComponent>())
        {
            var name = entity.Get<MetadataComponent>().Name.ToString().Trim();
            if (name.Length > 0) return name;
        }

        return $"#{entityId.Id}";
    }

    /// <summary>
    /// Enum values not listed here fall back to the member's own name.
    /// </summary>
    private static string ResolveBaseTypeName(GroundUnitBaseType baseType) => baseType switch
    {
        GroundUnitBaseType.Infantry => "Infantry",
        GroundUnitBaseType.LightVehicle => "Light Vehicle",
        GroundUnitBaseType.MediumVehicle => "Med Vehicle",
        GroundUnitBaseType.HeavyVehicle => "Hvy Vehicle",
        GroundUnitBaseType.SuperHeavyVehicle => "Super-Hvy",
        GroundUnitBaseType.UltraHeavyVehicle => "Ultra-Hvy",
        GroundUnitBaseType.Static => "Static",
        _ => baseType.ToString(),
    };

    /// <summary>
    /// A negative type means no armour. A null definition or any exception from the registry also
    /// yields "", which makes the caller omit the armour part.
    /// </summary>
    private static string ResolveArmourName(int armourType)
    {
        if (armourType < 0) return "";
        try
        {
            var def = GroundCombatDataRegistry.GetArmourType(armourType);
            return def?.Name ?? "";
        }
        catch
        {
            return "";
        }
    }

    // ── Formatting ──────────────────────────────────────────────────

    private static string FormatNum(double value) => FormatHelper.FormatCost(value);
    /// <summary>
    /// FormatNum and FormatCost both delegate to FormatHelper.FormatCost, so units, hit points and
    /// cost share one format.
    /// </summary>
    private static string FormatCost(double value) => FormatHelper.FormatCost(value);

    /// <summary>
    /// Uses invariant culture with grouping, so 1234.567 becomes "1,234.57 MSP".
    /// </summary>
    private static string FormatMsp(double msp) =>
        $"{msp.ToString("#,0.##", CultureInfo.InvariantCulture)} MSP";

    /// <summary>
    /// Shows fewer decimals as the value grows: 1234.6 becomes "1235", 12.34 becomes "12.3" and
    /// 1.234 becomes "1.23".
    /// </summary>
    private static string FormatMetric(double value) =>
        value.ToString(value >= 1000 ? "0" : value >= 10 ? "0.#" : "0.##", CultureInfo.InvariantCulture);
}

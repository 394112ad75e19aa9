/*
 * Turns one ground unit class definition into the widget list for its hover tooltip. The tooltip
 * has a header with a type badge and the resolved entity name, then status tags, core stats, one
 * section per distinct fitted component and an economics block. Base type, armour and component
 * details come from GroundCombatDataRegistry lookups, and the display name is read from the
 * entity's metadata in the world. Numbers go through Fmt, which picks its precision by magnitude.
 * GetSeverity reads the same flags on its own and is not called by BuildTooltip.
 */
using System.Globalization;
using Torlavan.Api;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;
using Torlavan4X.Core.Features._Shared.UI;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

internal static class GroundUnitClassTooltipBuilder
{
    /// <summary>
    /// Annual maintenance is the unit cost times this factor; a unit costing 40 BP shows 5.00.
    /// </summary>
    private const float AnnualMaintenanceFactor = 0.125f;

    /// <summary>
    /// Reads from unitClass without writing to it, and hands the finished list to
    /// TooltipBuilder.Wrap as its result.
    /// </summary>
    public static List<WidgetDefinition> BuildTooltip(IWorld world, EntityId unitClassEntityId, ref GroundUnitClassDef unitClass)
    {
        var widgets = new List<WidgetDefinition>();
        var baseType = GroundCombatDataRegistry.GetBaseType((int)unitClass.BaseType);
        var armour = GroundCombatDataRegistry.GetArmourType(unitClass.ArmourType);
        var unitName = ResolveName(world, unitClassEntityId);
        var (badgeText, badgeVariant) = GetBadge(unitClass.BaseType);

        widgets.Add(new StackDefinition
        {
            Orientation = "Horizontal",
            Gap = 6f,
            Children =
            [
                new BadgeDefinition { Text = badgeText, Variant = "Default", Size = "Small", Shape = "Square", Classes = new List<string> { badgeVariant } },
                new LabelDefinition { Text = unitName, Classes = new List<string> { "ps-tooltip-title" } },
            ],
        });
        widgets.Add(TooltipBuilder.Subtitle($"{baseType.Name} — {armour.Name}"));

        // Tags appear in the order of the checks below; "Available" is added only when none of the
        // four conditions hold.
        var tags = new List<(string Text, string Variant)>();
        if (unitClass.Obsolete) tags.Add(("Obsolete", "Warning"));
        if (unitClass.NonCombat) tags.Add(("Non-Combat", "Warning"));
        if (unitClass.PointDefence) tags.Add(("Point Defence", "Accent"));
        // The STO tag looks only at the linked design id, while isStoEquipped further down also
        // counts a positive weapon range.
        if (unitClass.StoWeaponDesignEntityId != EntityId.Invalid) tags.Add(("STO", "Accent"));
        if (tags.Count == 0) tags.Add(("Available", "Success"));
        widgets.Add(TooltipBuilder.Tags(tags.ToArray()));

        widgets.Add(TooltipBuilder.Section());
        widgets.Add(TooltipBuilder.SectionTitle("Unit Stats"));
        widgets.Add(TooltipBuilder.FieldRow("Transport Size", $"{Fmt(unitClass.Size)} tons", "ps-tooltip-field-value--accent"));
        widgets.Add(TooltipBuilder.FieldRow("Cost", $"{Fmt(unitClass.Cost)} BP"));
        widgets.Add(TooltipBuilder.FieldRow("Armour", Fmt(unitClass.ArmourStrengthMod)));
        widgets.Add(TooltipBuilder.FieldRow("Hit Points", Fmt(unitClass.HitPoints)));

        // Collapses the four component slots into id-to-count pairs, treating ids of zero or below
        // as empty. For slots 7, 7, 0, 3 this gives {7: 2, 3: 1}, which yields one section titled
        // "Name x2" and one titled "Name".
        var componentCounts = new Dictionary<int, int>();
        var components = new[] { unitClass.ComponentA, unitClass.ComponentB, unitClass.ComponentC, unitClass.ComponentD };
        for (var i = 0; i < components.Length; i++)
        {
            var componentId = components[i];
            if (componentId <= 0)
            {
                continue;
            }

            // TryAdd fails when the id was already seen, so the existing count is raised instead.
            if (!componentCounts.TryAdd(componentId, 1))
            {
                componentCounts[componentId]++;
            }
        }

        foreach (var (componentId, quantity) in componentCounts)
        {
            var component = GroundCombatDataRegistry.GetComponentType(componentId);
            var label = quantity > 1
                ? $"{component.Name} x{quantity}"
                : component.Name;
            widgets.Add(TooltipBuilder.Section());
            widgets.Add(TooltipBuilder.SectionTitle(label));

            // The else-if chain shows only the first matching role, so a ground weapon that also
            // has a construction rate gets weapon rows only. Shown values are for a single
            // component and are not multiplied by quantity. Penetration and damage are scaled by
            // the class weapon modifier: Pen 2 with a modifier of 1.5 shows 3.00.
            if (component.GroundWeapon)
            {
                if (component.Shots > 0)
                {
                    widgets.Add(TooltipBuilder.FieldRow("Shots", component.Shots.ToString(CultureInfo.InvariantCulture)));
                }

                var penetration = component.Pen * unitClass.WeaponStrengthMod;
                var damage = component.Dmg * unitClass.WeaponStrengthMod;
                widgets.Add(TooltipBuilder.FieldRow("Penetration", Fmt(penetration)));
                widgets.Add(TooltipBuilder.FieldRow("Damage", Fmt(damage), "ps-tooltip-field-value--danger"));
            }
            else if (component.IsSto)
            {
                widgets.Add(TooltipBuilder.FieldRow("Linked Design", "See ship weapon", "ps-tooltip-field-value--accent"));
            }
            else if (component.ConstructionRate > 0)
            {
                widgets.Add(TooltipBuilder.FieldRow("Construction Rate", Fmt(component.ConstructionRate), "ps-tooltip-field-value--accent"));
            }
            else if (component.LogisticsPoints > 0)
            {
                // Uses "N0" directly, so every value gets group separators and no decimals,
                // whatever its size.
                widgets.Add(TooltipBuilder.FieldRow("Supply Points", component.LogisticsPoints.ToString("N0", CultureInfo.InvariantCulture), "ps-tooltip-field-value--accent"));
            }
            else if (component.GeosurveyRate > 0)
            {
                widgets.Add(TooltipBuilder.FieldRow("Geo Survey", Fmt(component.GeosurveyRate)));
            }
            else if (component.XenoarchaeologyRate > 0)
            {
                widgets.Add(TooltipBuilder.FieldRow("Xenoarchaeology", Fmt(component.XenoarchaeologyRate)));
            }
            else if (component.DecontaminationRate > 0)
            {
                widgets.Add(TooltipBuilder.FieldRow("Decontamination", $"{Fmt(component.DecontaminationRate)}%"));
            }
            else if (component.HQMaxSize > 0)
            {
                widgets.Add(TooltipBuilder.FieldRow("HQ Capacity", component.HQMaxSize.ToString(CultureInfo.InvariantCulture)));
            }
            else if (component.FireDirection > 0)
            {
                widgets.Add(TooltipBuilder.FieldRow("Fire Direction", "Forward Observer"));
            }
            else if (component.BombardmentLevel > 0)
            {
                widgets.Add(TooltipBuilder.FieldRow("Bombardment", $"Level {component.BombardmentLevel}"));
                if (component.Shots > 0)
                {
                    widgets.Add(TooltipBuilder.FieldRow("Shots", component.Shots.ToString(CultureInfo.InvariantCulture)));
                }

                var penetration = component.Pen * unitClass.WeaponStrengthMod;
                var damage = component.Dmg * unitClass.WeaponStrengthMod;
                widgets.Add(TooltipBuilder.FieldRow("Penetration", Fmt(penetration)));
                widgets.Add(TooltipBuilder.FieldRow("Damage", Fmt(damage)));
            }
        }

        var annualMaintenance = unitClass.Cost * AnnualMaintenanceFactor;
        widgets.Add(TooltipBuilder.Section());
        widgets.Add(TooltipBuilder.SectionTitle("Economics"));
        widgets.Add(TooltipBuilder.FieldRow("Annual Maintenance", Fmt(annualMaintenance)));
        widgets.Add(TooltipBuilder.FieldRow("Resupply Cost", Fmt(unitClass.UnitSupplyCost)));
        // Counts as STO-equipped if either a linked weapon design exists or the class has a
        // positive STO range.
        bool isStoEquipped = unitClass.StoWeaponDesignEntityId != EntityId.Invalid
                          || unitClass.StoMaxWeaponRange > 0;
        double developmentCost = GroundUnitDesignSupport.ComputeDevelopmentCost(unitClass.Cost, isStoEquipped);
        widgets.Add(TooltipBuilder.FieldRow("Development Cost", Fmt(developmentCost)));

        return TooltipBuilder.Wrap(widgets);
    }

    /// <summary>
    /// Precedence matters here. Obsolete or non-combat classes return "warning" even when an STO
    /// design is linked. An STO link on its own gives "danger", and everything else gives "info".
    /// </summary>
    public static string GetSeverity(ref GroundUnitClassDef unitClass)
    {
        if (unitClass.Obsolete)
        {
            return "warning";
        }

        if (unitClass.NonCombat)
        {
            return "warning";
        }

        if (unitClass.StoWeaponDesignEntityId != EntityId.Invalid)
        {
            return "danger";
        }

        return "info";
    }

    /// <summary>
    /// Any base type not listed falls back to a generic "GND" badge that reuses the static-unit
    /// style class.
    /// </summary>
    private static (string Text, string Variant) GetBadge(GroundUnitBaseType baseType) => baseType switch
    {
        GroundUnitBaseType.Infantry => ("INF", "ps-badge--component-gnd-inf"),
        GroundUnitBaseType.LightVehicle => ("LVH", "ps-badge--component-gnd-lvh"),
        GroundUnitBaseType.MediumVehicle => ("MVH", "ps-badge--component-gnd-mvh"),
        GroundUnitBaseType.HeavyVehicle => ("HVH", "ps-badge--component-gnd-hvh"),
        GroundUnitBaseType.SuperHeavyVehicle => ("SHV", "ps-badge--component-gnd-shv"),
        GroundUnitBaseType.UltraHeavyVehicle => ("UHV", "ps-badge--component-gnd-uhv"),
        GroundUnitBaseType.Static => ("STA", "ps-badge--component-gnd-sta"),
        _ => ("GND", "ps-badge--component-gnd-sta"),
    };

    /// <summary>
    /// From 1000 upward the value is rounded with separators (1234.6 becomes "1,235"). From 10
    /// upward it gets one decimal (12.34 becomes "12.3"), and below that two decimals (0.5 becomes
    /// "0.50"). Negative values always take the two-decimal branch. Invariant culture keeps
    /// separators the same under any locale.
    /// </summary>
    private static string Fmt(double value) => value.ToString(value >= 1000 ? "N0" : value >= 10 ? "F1" : "F2", CultureInfo.InvariantCulture);

    /// <summary>
    /// If the entity is missing, this returns an empty string for the invalid id and "Entity N" for
    /// any other id. A metadata name that is blank after trimming also falls back to "Entity N".
    /// </summary>
    private static string ResolveName(IWorld world, EntityId entityId)
    {
        var entity = world.GetEntity(entityId);
        if (entity is null)
        {
            return entityId == EntityId.Invalid ? string.Empty : $"Entity {entityId.Id}";
        }

        if (entity.Has<Torlavan4X.Core.Components.MetadataComponent>())
        {
            var name = entity.Get<Torlavan4X.Core.Components.MetadataComponent>().Name.ToString().Trim();
            if (name.Length > 0)
            {
                return name;
            }
        }

        return $"Entity {entityId.Id}";
    }
}

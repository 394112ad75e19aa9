/*
 * Builds the data the ground forces screen shows: select options for unit classes and templates,
 * table rows for templates, unit classes and template elements, a per-template summary, the
 * property grid for the selected unit class, the replacement caption, the visible formations and
 * the formation tree. Each builder walks one component type with world.ForEach, filters by the
 * viewer's race or a template id, turns ids into display names with ResolveEntityName and sorts
 * the result by name without regard to case. Rows are string-keyed dictionaries whose keys serve
 * as column names. Selection, filtering and sorting choices come from GroundForcesSessionState.
 * Nothing is cached, so every call rebuilds from the current world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Population.Systems;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

internal sealed partial class GroundForcesUiController
{
    /// <summary>
    /// Option values are the raw id written with the invariant culture, so the presence check below
    /// compares strings. A selected class that failed the visibility filter is still offered so the
    /// current choice stays shown: it goes in at index 0 after sorting and stays first. For
    /// example, if a class with id 42 belonging to another race is selected, the list is the sorted
    /// visible classes with that class's name put ahead of them.
    /// </summary>
    private static List<SelectOptionDefinition> BuildUnitClassOptions(IWorld world, EntityId viewerRaceId, EntityId selectedEntityId)
    {
        var options = new List<SelectOptionDefinition>();
        world.ForEach<GroundUnitClassDef>((EntityId id, ref GroundUnitClassDef _) =>
        {
            var entity = world.GetEntity(id);
            // Ids with no live entity are skipped along with classes the visibility rule rejects.
            if (entity is null || !IsPlayerVisibleUnitClass(world, viewerRaceId, entity))
            {
                return;
            }

            options.Add(new SelectOptionDefinition
            {
                Label = ResolveEntityName(world, id),
                Value = id.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });
        });

        var sorted = options.OrderBy(option => option.Label, StringComparer.OrdinalIgnoreCase).ToList();
        if (selectedEntityId != EntityId.Invalid && sorted.All(option => option.Value?.ToString() != selectedEntityId.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)))
        {
            sorted.Insert(0, new SelectOptionDefinition
            {
                Label = ResolveEntityName(world, selectedEntityId),
                Value = selectedEntityId.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });
        }

        return sorted;
    }

    /// <summary>
    /// A unit class is offered to the viewer when it is one, and it belongs to the viewer's race;
    /// a class or viewer with no race passes.
    /// </summary>
    private static bool IsPlayerVisibleUnitClass(IWorld world, EntityId viewerRaceId, IEntityRef entity)
    {
        // The Has check comes first because Get is only called once the component is known to
        // exist.
        if (!entity.Has<GroundUnitClassDef>())
            return false;

        EntityId classRaceId = entity.Get<GroundUnitClassDef>().RaceEntityId;
        // EntityId.Invalid works as a wildcard on either side, so unowned classes are shown to
        // every race, and a viewer with no race sees every class.
        return viewerRaceId == EntityId.Invalid || classRaceId == EntityId.Invalid || classRaceId == viewerRaceId;
    }

    /// <summary>
    /// Unlike the unit class options, the race check here is strict equality. A template with no
    /// race is listed only when the viewer also has no race. The replacement column reads "None" or
    /// the replacement's name with its priority, for example "Garrison (P2)".
    /// </summary>
    private static List<Dictionary<string, object?>> BuildTemplateRows(IWorld world, EntityId viewerRaceId)
    {
        var rows = new List<Dictionary<string, object?>>();
        world.ForEach<GroundFormationTemplate>((id, ref template) =>
        {
            if (template.RaceEntityId != viewerRaceId)
            {
                return;
            }

            rows.Add(new Dictionary<string, object?>
            {
                ["id"] = id.Id,
                ["name"] = ResolveEntityName(world, id),
                ["replacement"] = template.ReplacementTemplateEntityId == EntityId.Invalid
                    ? "None"
                    : $"{ResolveEntityName(world, template.ReplacementTemplateEntityId)} (P{template.ReplacementPriority.ToString(System.Globalization.CultureInfo.InvariantCulture)})"
            });
        });

        // The sort key is the resolved name, and OrderBy is stable, so templates with equal names
        // keep the order in which ForEach produced them.
        return rows
            .OrderBy(row => row["name"]?.ToString(), StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// All ground unit classes of the race, for the unit class designer's list, by name.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildUnitClassRows(IWorld world, EntityId viewerRaceId)
        => BuildUnitTypeRows(world, viewerRaceId, showObsolete: true);

    /// <summary>
    /// The race's ground unit classes that templates can use, by name; obsolete classes only when
    /// asked for.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildUnitTypeRows(IWorld world, EntityId viewerRaceId, bool showObsolete)
    {
        var rows = new List<Dictionary<string, object?>>();
        // The race match is strict here too. Obsolete classes are dropped only when showObsolete
        // is false; BuildUnitClassRows always passes true.
        world.ForEach<GroundUnitClassDef>((EntityId id, ref GroundUnitClassDef unitClass) =>
        {
            if (unitClass.RaceEntityId != viewerRaceId || (unitClass.Obsolete && !showObsolete))
                return;

            // Every column except "id" is a preformatted string, and "id" is the raw numeric id
            // the UI uses to identify the row.
            rows.Add(new Dictionary<string, object?>
            {
                ["id"] = id.Id,
                ["name"] = ResolveEntityName(world, id),
                ["type"] = FormatEnum(unitClass.BaseType.ToString()),
                ["size"] = FormatFloat(unitClass.Size),
                ["cost"] = FormatFloat(unitClass.Cost),
                ["hp"] = FormatFloat(unitClass.HitPoints),
                ["armour"] = FormatFloat(unitClass.ArmourStrengthMod),
                ["weapon"] = FormatFloat(unitClass.WeaponStrengthMod),
                ["obsolete"] = unitClass.Obsolete ? "Yes" : string.Empty,
            });
        });

        return rows
            .OrderBy(row => row["name"]?.ToString(), StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// All elements are scanned and only those pointing at templateId are kept. A template with no
    /// elements gives an empty list. Rows are keyed by class name, so two elements of the same
    /// class produce two rows.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildTemplateElementRows(IWorld world, EntityId templateId)
    {
        var rows = new List<Dictionary<string, object?>>();
        world.ForEach<GroundFormationTemplateElement>((_, ref el) =>
        {
            if (el.FormationTemplateEntityId != templateId)
            {
                return;
            }

            rows.Add(new Dictionary<string, object?>
            {
                ["unitClass"] = ResolveEntityName(world, el.UnitClassDefEntityId),
                ["count"] = el.Units
            });
        });

        return rows
            .OrderBy(row => row["unitClass"]?.ToString(), StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static List<Dictionary<string, object?>> BuildFormationTemplateOverviewRows(
        IWorld world,
        EntityId viewerRaceId,
        Dictionary<int, string> rankNames)
    {
        // Elements are grouped by the raw template id in a single pass so the template loop below
        // can look them up rather than rescanning every element for each template.
        var elementsByTemplate = new Dictionary<long, List<(EntityId UnitClassId, int Count)>>();
        world.ForEach<GroundFormationTemplateElement>((_, ref el) =>
        {
            var key = el.FormationTemplateEntityId.Id;
            if (!elementsByTemplate.TryGetValue(key, out var entries))
            {
                entries = [];
                elementsByTemplate[key] = entries;
            }
            entries.Add((el.UnitClassDefEntityId, el.Units));
        });

        var rows = new List<Dictionary<string, object?>>();
        world.ForEach<GroundFormationTemplate>((id, ref template) =>
        {
            if (template.RaceEntityId != viewerRaceId)
            {
                return;
            }

            // A template with no elements gets null here. Its totals then stay zero and its
            // warnings read "None".
            var entries = elementsByTemplate.GetValueOrDefault(id.Id);
            var totalFormations = 0;
            var totalPopulation = 0L;
            var totalSupply = 0d;
            var warnings = new List<string>();
            var classNames = new List<string>();

            if (entries is not null)
            {
                foreach (var (unitClassId, count) in entries)
                {
                    // totalFormations is the sum of the Units counts across the template's
                    // elements. The class name is recorded before the entity check, so a missing
                    // class still appears in the hidden classes list but adds no personnel, supply
                    // or warnings.
                    totalFormations += count;
                    classNames.Add(ResolveEntityName(world, unitClassId));

                    IEntityRef? unitEntity = world.GetEntity(unitClassId);
                    if (unitEntity is null || !unitEntity.Has<GroundUnitClassDef>())
                    {
                        continue;
                    }

                    var unitDef = unitEntity.Get<GroundUnitClassDef>();

                    // Personnel is the per-unit population requirement times the element's count,
                    // accumulated as a long. For example, 50 per unit with a count of 3 adds 150.
                    totalPopulation += (long)Population.Systems.OfficerPopulationRequirementService
                        .GetPopulationPerUnit(unitDef.UnitSupplyCost) * count;

                    var componentNames = GroundUnitClassComponentConfigurator
                        .GetComponentTypeEntityIdsForDisplay(world, unitDef)
                        .Select(cid => ResolveEntityName(world, cid))
                        .ToList();

                    var perUnitSupply = Population.Systems.OfficerPopulationRequirementService
                        .GetSupplyRequiredPerUnit(unitDef.UnitSupplyCost);
                    // Supply is added once per unit, which equals perUnitSupply × count up to
                    // floating-point rounding. For example, 2.5 with a count of 4 gives 10. A
                    // count of zero or less adds nothing.
                    for (var i = 0; i < count; i++)
                    {
                        totalSupply += perUnitSupply;
                    }

                    // Each element is validated separately. The Contains check drops warnings
                    // already produced by an earlier element, so each text appears once, in
                    // first-seen order, in the joined cell.
                    foreach (var warning in GroundUnitClassComplianceValidator.ValidateAndLog(
                        ResolveEntityName(world, unitClassId), unitDef, componentNames))
                    {
                        if (!warnings.Contains(warning))
                        {
                            warnings.Add(warning);
                        }
                    }
                }
            }

            // "N0" and "F1" format with the current culture. For example, 12345 personnel shows as
            // "12,345" under en-US, and a supply of 10 shows as "10.0".
            rows.Add(new Dictionary<string, object?>
            {
                ["id"] = id.Id,
                ["name"] = ResolveEntityName(world, id),
                ["formations"] = totalFormations.ToString(),
                ["personnel"] = totalPopulation.ToString("N0"),
                ["supply"] = totalSupply.ToString("F1"),
                ["warnings"] = warnings.Count == 0 ? "None" : string.Join("; ", warnings),
                // Hidden data toggled by the "Classes" detail mode in
                // SyncTemplateOverview.
                ["classes"] = string.Join("<br>", classNames)
            });
        });

        return rows
            .OrderBy(row => row["name"]?.ToString(), StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Fills the property grid whose id is gf_unit_type_stats with the selected unit class's stats.
    /// Sections are an empty list when nothing is selected or the selected entity has no
    /// GroundUnitClassDef, which clears the grid. If the layout has no such grid, nothing is
    /// changed. The Armour field shows the strength of the registry armour type, not the class's
    /// ArmourStrengthMod.
    /// </summary>
    private static void PopulateSelectedUnitTypeStats(WidgetDefinition layout, IWorld world, GroundForcesSessionState state)
    {
        List<PropertySection> sections;

        if (state.SelectedUnitTypeId != EntityId.Invalid)
        {
            var entity = world.GetEntity(state.SelectedUnitTypeId);
            if (entity is not null && entity.Has<GroundUnitClassDef>())
            {
                var unitClass = entity.Get<GroundUnitClassDef>();
                var armourClass = GroundCombatDataRegistry.GetArmourType(unitClass.ArmourType);

                var builder = PropertyGridBuilder.Create()
                    .Section()
                        .Field("Base Type", FormatEnum(unitClass.BaseType.ToString()), inherit: true)
                        .Field("Transport Size", $"{FormatFloat(unitClass.Size)} tons", inherit: true)
                        .Field("Cost", FormatFloat(unitClass.Cost), inherit: true)
                        .Field("Armour", FormatFloat(armourClass.Strength), inherit: true)
                        .Field("Hit Points", FormatFloat(unitClass.HitPoints), inherit: true)
                        .Field("GSP", FormatFloat(unitClass.UnitSupplyCost), inherit: true);

                // A class has four component slots, and a value of zero or less marks an empty
                // slot that gets no section.
                var componentIds = new[] { unitClass.ComponentA, unitClass.ComponentB, unitClass.ComponentC, unitClass.ComponentD };
                foreach (var componentId in componentIds)
                {
                    if (componentId <= 0) continue;

                    var componentType = GroundCombatDataRegistry.GetComponentType(componentId);
                    // Header: abbreviation, falling back to the name when an
                    // abbreviation is missing.
                    var header = string.IsNullOrWhiteSpace(componentType.Abbreviation)
                        ? componentType.Name
                        : componentType.Abbreviation;

                    // The branches are checked in order and only the first match is shown. A
                    // ground weapon that also has a construction rate shows only its weapon stats.
                    // Each component gets its own section headed by a field with an empty value.
                    if (componentType.GroundWeapon)
                    {
                        builder.Section()
                            .Field(header, "", inherit: true)
                            .Field("Shots", componentType.Shots.ToString(System.Globalization.CultureInfo.InvariantCulture), null, null, null, true, inherit: true)
                            .Field("Penetration", FormatFloat((float)componentType.Pen), null, null, null, true, inherit: true)
                            .Field("Damage", FormatFloat((float)componentType.Dmg), null, null, null, true, inherit: true);
                    }
                    else if (componentType.ConstructionRate > 0)
                    {
                        builder.Section()
                            .Field(header, "", inherit: true)
                            .Field("Construction", FormatFloat(componentType.ConstructionRate), null, null, null, true, inherit: true);
                    }
                    else if (componentType.LogisticsPoints > 0)
                    {
                        builder.Section()
                            .Field(header, "", inherit: true)
                            .Field("Supply Points", componentType.LogisticsPoints.ToString(System.Globalization.CultureInfo.InvariantCulture), null, null, null, true, inherit: true);
                    }
                    else if (componentType.GeosurveyRate > 0)
                    {
                        builder.Section()
                            .Field(header, "", inherit: true)
                            .Field("Geo Survey", FormatFloat(componentType.GeosurveyRate), null, null, null, true, inherit: true);
                    }
                    else if (componentType.XenoarchaeologyRate > 0)
                    {
                        builder.Section()
                            .Field(header, "", inherit: true)
                            .Field("Xenoarchaeology", FormatFloat(componentType.XenoarchaeologyRate), null, null, null, true, inherit: true);
                    }
                    else if (componentType.DecontaminationRate > 0)
                    {
                        builder.Section()
                            .Field(header, "", inherit: true)
                            .Field("Decontamination", FormatFloat(componentType.DecontaminationRate) + "%", null, null, null, true, inherit: true);
                    }
                    else if (componentType.HQMaxSize > 0)
                    {
                        builder.Section()
                            .Field(header, "", inherit: true)
                            .Field("HQ Capacity", componentType.HQMaxSize.ToString(System.Globalization.CultureInfo.InvariantCulture), null, null, null, true, inherit: true);
                    }
                    else if (componentType.IsSto)
                    {
                        // STO components and components with no listed property both get a section
                        // that contains only the header.
                        builder.Section()
                            .Field(header, "", inherit: true);
                    }
                    else
                    {
                        // No quantitative properties — header still appears
                        // with an empty subsection underneath.
                        builder.Section()
                            .Field(header, "", inherit: true);
                    }
                }

                // Status flags are gathered into a single comma-separated Status section, which is
                // added only when at least one flag is set.
                var flags = new List<string>();
                if (unitClass.Obsolete) flags.Add("Obsolete");
                if (unitClass.NonCombat) flags.Add("Avoid Combat");
                if (unitClass.PointDefence) flags.Add("Point Defence");
                if (flags.Count > 0)
                {
                    builder.Section().Field("Status", string.Join(", ", flags), inherit: true);
                }

                sections = builder.Build();
            }
            else
            {
                // The selected id has no unit class behind it, so the grid is emptied rather than
                // left showing the previous class.
                sections = [];
            }
        }
        else
        {
            sections = [];
        }

        // Replace the Unit Type Stats widget's content by its stable id.
        if (WidgetUtils.FindById(layout, "gf_unit_type_stats") is PropertyGridDefinition statsDef)
        {
            statsDef.Sections = sections;
        }
    }

    /// <summary>
    /// An invalid template id returns an empty list without scanning. Here "id" is the unit class
    /// id, not the element id, so two elements of the same class give two rows with the same id.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildTemplateDetailRows(IWorld world, EntityId templateId)
    {
        var rows = new List<Dictionary<string, object?>>();
        if (templateId == EntityId.Invalid)
        {
            return rows;
        }

        world.ForEach<GroundFormationTemplateElement>((_, ref el) =>
        {
            if (el.FormationTemplateEntityId != templateId)
            {
                return;
            }

            rows.Add(new Dictionary<string, object?>
            {
                ["id"] = el.UnitClassDefEntityId.Id,
                ["name"] = ResolveEntityName(world, el.UnitClassDefEntityId),
                ["count"] = el.Units
            });
        });

        return rows
            .OrderBy(row => row["name"]?.ToString(), StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// There are three outcomes: "--" when the id has no template entity, "None" when the template
    /// has no replacement, and otherwise the replacement's name and priority, for example
    /// "Replacement: Garrison (Priority 2)".
    /// </summary>
    private static string BuildReplacementText(IWorld world, EntityId templateId)
    {
        var entity = world.GetEntity(templateId);
        if (entity is null || !entity.Has<GroundFormationTemplate>())
        {
            return "Replacement: --";
        }

        var template = entity.Get<GroundFormationTemplate>();
        if (template.ReplacementTemplateEntityId == EntityId.Invalid)
        {
            return "Replacement: None";
        }

        return $"Replacement: {ResolveEntityName(world, template.ReplacementTemplateEntityId)} (Priority {template.ReplacementPriority.ToString(System.Globalization.CultureInfo.InvariantCulture)})";
    }

    /// <summary>
    /// The returned sequence is a deferred OrderBy over the collected list. Names are resolved, and
    /// the sort runs, each time it is enumerated.
    /// </summary>
    private static IEnumerable<EntityId> GetTemplateIds(IWorld world, EntityId viewerRaceId)
    {
        var ids = new List<EntityId>();
        world.ForEach<GroundFormationTemplate>((id, ref template) =>
        {
            if (template.RaceEntityId == viewerRaceId)
            {
                ids.Add(id);
            }
        });

        return ids.OrderBy(id => ResolveEntityName(world, id), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The list starts with a "(None)" entry whose value is an empty string. The selected template
    /// is left out of its own list. The final label sort usually puts "(None)" first, because '('
    /// orders before letters and digits.
    /// </summary>
    private static List<SelectOptionDefinition> BuildTemplateOptions(IWorld world, EntityId viewerRaceId, EntityId selectedTemplateId, EntityId replacementTemplateId)
    {
        var options = new List<SelectOptionDefinition>
        {
            new()
            {
                Label = "(None)",
                Value = string.Empty
            }
        };

        options.AddRange(GetTemplateIds(world, viewerRaceId)
            .Where(id => id != selectedTemplateId)
            .Select(id => new SelectOptionDefinition
            {
                Label = ResolveEntityName(world, id),
                Value = id.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
            }));

        // The current replacement is added back when it is missing from the list, for example when
        // it is the selected template itself or belongs to another race, so the select can still
        // show the stored value.
        if (replacementTemplateId != EntityId.Invalid
            && options.All(option => option.Value?.ToString() != replacementTemplateId.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)))
        {
            options.Add(new SelectOptionDefinition
            {
                Label = ResolveEntityName(world, replacementTemplateId),
                Value = replacementTemplateId.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });
        }

        return options.OrderBy(option => option.Label, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static IEnumerable<(EntityId formationId, GroundFormation formation)> GetVisibleFormations(
        IWorld world,
        EntityId viewerRaceId,
        GroundForcesSessionState state)
    {
        var rows = new List<(EntityId formationId, GroundFormation formation)>();
        world.ForEach<GroundFormation>((id, ref formation) =>
        {
            if (formation.RaceEntityId != viewerRaceId)
            {
                return;
            }

            // Destroyed formations (no units left) are hidden unless the session asks to show
            // them; ownership is checked first so other races' formations never appear either way.
            if (!state.ShowDestroyedFormations && CountUnitsInFormation(world, id) == 0)
            {
                return;
            }

            rows.Add((id, formation));
        });

        // With OobSortCreation set, formations are ordered by ascending raw id. Otherwise they are
        // ordered by resolved name without regard to case.
        return state.OobSortCreation
            ? rows.OrderBy(entry => entry.formationId.Id)
            : rows.OrderBy(entry => ResolveEntityName(world, entry.formationId), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The lookup is keyed by raw formation id, and ToDictionary throws if the list holds the same
    /// id twice. OobGroupByLocation selects between the location tree and the hierarchy forest, and
    /// both receive the same lookup and selected id.
    /// </summary>
    internal static List<TreeNodeDefinition> BuildFormationTree(
        IWorld world,
        List<(EntityId formationId, GroundFormation formation)> formations,
        GroundForcesSessionState state)
    {
        var selectedId = state.SelectedFormationId;
        var formationLookup = formations.ToDictionary(f => f.formationId.Id, f => f);
        if (state.OobGroupByLocation)
        {
            return BuildLocationTree(world, formations, formationLookup, selectedId, state);
        }

        return BuildHierarchyForest(world, formations, formationLookup, selectedId, state);
    }
}

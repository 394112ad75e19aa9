/*
 * Reads world state for a colony's ground-training tab. GetTaskEntries gathers the colony's tasks
 * in display order, active first and then by queue position. BuildTemplateEntries sums each
 * non-obsolete template of a race over its elements' unit classes and components into a
 * name-sorted list. The name, garrison, formation-count and combat helpers supply label values.
 * The Normalize methods repair the selection held in the UI state component so that it always
 * refers to a row that currently exists.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.Shared;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

internal static partial class GroundTrainingColonyUiController
{
    internal static List<(EntityId TaskId, GroundTrainingTask Task)> GetTaskEntries(IWorld world, EntityId colonyId)
    {
        var tasks = new List<(EntityId TaskId, GroundTrainingTask Task)>();
        world.ForEach<GroundTrainingTask>((taskId, ref task) =>
        {
            // Only the Id part of the colony is compared; the generation is not.
            if (task.PopulationId != colonyId.Id)
            {
                return;
            }

            tasks.Add((taskId, task));
        });

        // Active tasks all rank 0 and queued tasks rank by QueueIndex raised to at least 1, so
        // indices 0 and 1 tie. Ties fall back to the lower entity Id, which keeps the order stable
        // between refreshes.
        tasks.Sort((left, right) =>
        {
            // Active tasks come before queued tasks
            if (left.Task.Queued != right.Task.Queued)
            {
                return left.Task.Queued ? 1 : -1;
            }

            var leftIndex = left.Task.Queued ? Math.Max(1, left.Task.QueueIndex) : 0;
            var rightIndex = right.Task.Queued ? Math.Max(1, right.Task.QueueIndex) : 0;
            var compare = leftIndex.CompareTo(rightIndex);
            return compare != 0 ? compare : left.TaskId.Id.CompareTo(right.TaskId.Id);
        });

        return tasks;
    }

    internal static List<GroundTrainingTemplateRow> BuildTemplateEntries(IWorld world, EntityId raceId)
    {
        var entries = new List<GroundTrainingTemplateRow>();
        world.ForEach<GroundFormationTemplate>((templateId, ref template) =>
        {
            if (template.RaceEntityId != raceId || template.Obsolete)
            {
                return;
            }

            var units = 0;
            var size = 0f;
            var cost = 0f;
            var hp = 0f;
            var gsp = 0f;
            var weaponTags = new HashSet<string>();
            var hasSto = false;
            var hasHQ = false;
            var totalFd = 0;
            var totalCn = 0.0;
            var totalGe = 0.0;
            var totalXn = 0.0;

            // Every template scans all template elements, so the cost grows with templates times
            // elements.
            world.ForEach<GroundFormationTemplateElement>((_, ref element) =>
            {
                if (element.FormationTemplateEntityId != templateId || element.Units <= 0)
                {
                    return;
                }

                // Units are counted before the unit class is resolved, so an element whose class
                // is missing adds to the unit count but not to size, cost, hit points or supply.
                units += element.Units;

                var defEntity = world.GetEntity(element.UnitClassDefEntityId);
                if (defEntity is null || !defEntity.Has<GroundUnitClassDef>())
                {
                    return;
                }

                var unitClass = defEntity.Get<GroundUnitClassDef>();
                // Stats scale with the unit count: 10 units of size 5 add 50.
                size += unitClass.Size * element.Units;
                cost += unitClass.Cost * element.Units;
                hp += unitClass.HitPoints * element.Units;
                gsp += unitClass.UnitSupplyCost * element.Units;

                // There are four component slots; an id of 0 or below marks an empty slot.
                int[] components = { unitClass.ComponentA, unitClass.ComponentB, unitClass.ComponentC, unitClass.ComponentD };
                foreach (var compId in components)
                {
                    if (compId <= 0) continue;
                    var compType = Torlavan4X.Core.Features.GroundCombat.Data.GroundCombatDataRegistry.GetComponentType(compId);
                    
                    if (compType.GroundWeapon)
                    {
                        // The set removes duplicates, so a weapon fitted on several unit classes
                        // is tagged once. The abbreviation is preferred, and the name is used when
                        // the abbreviation is blank.
                        weaponTags.Add(string.IsNullOrWhiteSpace(compType.Abbreviation) ? compType.Name : compType.Abbreviation);
                    }
                    if (compType.IsSto)
                    {
                        hasSto = true;
                    }
                    
                    // These rates are summed once per component slot of each element and are not
                    // multiplied by the element's unit count.
                    totalFd += compType.FireDirection;
                    totalCn += compType.ConstructionRate;
                    totalGe += compType.GeosurveyRate;
                    totalXn += compType.XenoarchaeologyRate;
                }

                if (unitClass.HQCapacity > 0)
                {
                    hasHQ = true;
                }
            });

            var abbr = template.Abbreviation.ToString();
            // Attribute order is weapon tags in set enumeration order, then ST, HQ, FD, CN, GE, XN
            // and finally the replacement template.
            var attributes = new List<string>();
            attributes.AddRange(weaponTags);
            
            if (hasSto) attributes.Add("ST");
            if (hasHQ) attributes.Add("HQ");
            if (totalFd > 0) attributes.Add($"FD {totalFd}");
            if (totalCn > 0) attributes.Add($"CN {totalCn:0.#}");
            if (totalGe > 0) attributes.Add($"GE {totalGe:0.#}");
            if (totalXn > 0) attributes.Add($"XN {totalXn:0.#}");

            if (template.ReplacementTemplateEntityId != EntityId.Invalid)
            {
                var repName = ResolveTemplateName(world, template.ReplacementTemplateEntityId);
                attributes.Add($"Repl: {repName}");
            }

            entries.Add(new GroundTrainingTemplateRow(
                templateId,
                ResolveTemplateName(world, templateId),
                abbr,
                units,
                size,
                cost,
                hp,
                gsp,
                string.Join(", ", attributes)));
        });

        // Rows are sorted by display name with a case-insensitive ordinal comparison.
        entries.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase));

        return entries;
    }

    internal static string ResolveTemplateName(IWorld world, EntityId templateId)
    {
        var entity = world.GetEntity(templateId);
        if (entity is not null && entity.Has<MetadataComponent>())
        {
            var name = entity.Get<MetadataComponent>().Name.ToString();
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }
        }

        // This fallback is used when the entity is missing, has no metadata, or has a blank name.
        return $"Template {templateId.Id}";
    }

    internal static string ResolveFormationName(IWorld world, GroundTrainingTask task)
    {
        var taskName = task.FormationName.ToString();
        if (!string.IsNullOrWhiteSpace(taskName))
        {
            return taskName;
        }

        // A name stored on the task wins; otherwise one is built from the task's template.
        return GroundTrainingSupport.BuildFormationName(world, task.FormationTemplateEntityId, 1, false);
    }

    private static double ResolveGarrisonSize(IWorld world, EntityId colonyId)
    {
        var total = 0.0;
        world.ForEach<GroundFormation>((formationId, ref formation) =>
        {
            // Only formations at this colony that are not aboard a ship count toward the garrison,
            // matching ResolveFormationCount.
            if (formation.PopulationId != colonyId.Id || formation.ShipEntityId != EntityId.Invalid)
            {
                return;
            }

            total += Torlavan4X.Core.Features.GroundCombat.Systems.GroundFormationHierarchySystem.CalculateFormationSize(world, formationId);
        });

        return total;
    }

    private static int ResolveFormationCount(IWorld world, EntityId colonyId)
    {
        var total = 0;
        world.ForEach<GroundFormation>((_, ref formation) =>
        {
            if (formation.PopulationId == colonyId.Id && formation.ShipEntityId == EntityId.Invalid)
            {
                total++;
            }
        });

        return total;
    }

    private static bool IsCombatActive(IWorld world, EntityId colonyId)
    {
        var active = false;
        world.ForEach<GroundCombatState>((_, ref state) =>
        {
            // The colony id is compared with the combat's system body entity id, and one matching
            // state is enough.
            if (!active && state.SystemBodyEntityId == colonyId)
            {
                active = true;
            }
        });

        return active;
    }

    private static void NormalizeSelectedTemplate(ref ColonyManagementUiStateComponent state, IReadOnlyList<EntityId> templateIds)
    {
        var selected = state.SelectedGroundTrainingTemplateId;
        if (selected != EntityId.Invalid)
        {
            for (var i = 0; i < templateIds.Count; i++)
            {
                if (templateIds[i] == selected)
                {
                    return;
                }
            }
        }

        // A stale or empty selection moves to the first template in the sorted list, or to Invalid
        // when the race has no templates.
        state.SelectedGroundTrainingTemplateId = templateIds.Count == 0 ? EntityId.Invalid : templateIds[0];
    }

    private static void NormalizeSelectedTask(ref ColonyManagementUiStateComponent state, List<(EntityId TaskId, GroundTrainingTask Task)> taskEntries)
    {
        var selected = state.SelectedGroundTrainingTaskId;
        if (selected != EntityId.Invalid)
        {
            foreach (var entry in taskEntries)
            {
                if (entry.TaskId == selected)
                {
                    state.GroundTrainingTaskSelected = true;
                    return;
                }
            }
        }

        // Clearing the id and the flag together keeps rename, delete and move disabled once the
        // selected task no longer exists.
        state.SelectedGroundTrainingTaskId = EntityId.Invalid;
        state.GroundTrainingTaskSelected = false;
    }
}

/*
 * Supports ground-unit training at a colony. It checks formation templates and totals their build
 * cost, and sums how much of a colony's training capacity its active tasks use. It keeps each
 * colony's waiting tasks numbered 1..n and promotes queued tasks to active while the active total
 * stays within 100. It also builds sequential formation names. All state lives in world components
 * that the methods scan with world.ForEach, and PromoteQueuedTasks ends by calling
 * NormalizeQueuedIndices so the indices left in the queue stay contiguous.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Validation;

namespace Torlavan4X.Core.Features.GroundCombat;

internal static class GroundTrainingSupport
{
    /// <summary>
    /// 365 days × 86,400 seconds.
    /// </summary>
    internal const double SecondsPerYear = 31536000.0;

    public static float NormalizeTaskPercentage(float percentage, float defaultValue = 100f)
    {
        // A zero or negative percentage falls back to the default, and the result is clamped to
        // 1..100. For example, 0 becomes 100, 150 becomes 100 and 0.5 becomes 1.
        var normalized = percentage > 0f ? percentage : defaultValue;
        return Math.Clamp(normalized, 1f, 100f);
    }

    public static GroundTrainingTemplateResolution ResolveTemplate(IWorld world, EntityId templateEntityId)
    {
        var template = world.GetEntity(templateEntityId);
        if (template is null || !template.Has<GroundFormationTemplate>())
        {
            return GroundTrainingTemplateResolution.Invalid("Select a valid formation template before starting training.");
        }

        var elements = new List<GroundTrainingTemplateElementDefinition>();
        var totalBp = 0f;
        var invalidElement = false;

        // Scans every template element in the world. Elements of other templates, and elements
        // with zero or fewer units, are skipped without making the template invalid.
        world.ForEach<GroundFormationTemplateElement>((_, ref element) =>
        {
            if (element.FormationTemplateEntityId != templateEntityId || element.Units <= 0)
            {
                return;
            }

            var unitClassDef = world.GetEntity(element.UnitClassDefEntityId);
            if (unitClassDef is null || !unitClassDef.Has<GroundUnitClassDef>())
            {
                // Flags the problem and keeps scanning. The flag is checked after the loop, so one
                // bad element rejects the whole template.
                invalidElement = true;
                return;
            }

            var classDef = unitClassDef.Get<GroundUnitClassDef>();
            // Build points are units times class cost, summed. For example, 3 units at cost 10
            // plus 2 units at cost 25 give 80.
            totalBp += element.Units * classDef.Cost;
            elements.Add(new GroundTrainingTemplateElementDefinition(element.UnitClassDefEntityId, element.Units));
        });

        if (invalidElement)
        {
            return GroundTrainingTemplateResolution.Invalid("The selected formation template references missing ground unit classes.");
        }

        // Also rejects templates whose elements exist but whose costs add up to zero or less.
        if (elements.Count == 0 || totalBp <= 0f)
        {
            return GroundTrainingTemplateResolution.Invalid("The selected formation template has no trainable ground units.");
        }

        return GroundTrainingTemplateResolution.Valid(totalBp, elements);
    }

    public static float GetActivePercentage(IWorld world, EntityId colonyId, EntityId excludeTaskId = default)
    {
        var total = 0f;

        world.ForEach<GroundTrainingTask>((taskId, ref task) =>
        {
            // A task is left out only when excludeTaskId is not EntityId.Invalid, which lets a
            // caller drop one specific task from the sum.
            if (excludeTaskId != EntityId.Invalid && taskId == excludeTaskId)
            {
                return;
            }

            // Only active tasks of this colony count. Each is normalized, so a stored 0 adds 100.
            if (task.PopulationId != colonyId.Id || task.Queued)
            {
                return;
            }

            total += NormalizeTaskPercentage(task.TaskPercentage);
        });

        return total;
    }

    public static int GetNextQueuedIndex(IWorld world, EntityId colonyId)
    {
        // Returns one past the highest queue index held by this colony's queued tasks, or 1 if
        // there are none. For example, indices 1, 2 and 5 give 6.
        var nextIndex = 1;

        world.ForEach<GroundTrainingTask>((_, ref task) =>
        {
            if (task.PopulationId != colonyId.Id || !task.Queued)
            {
                return;
            }

            if (task.QueueIndex >= nextIndex)
            {
                nextIndex = task.QueueIndex + 1;
            }
        });

        return nextIndex;
    }

    public static void NormalizeQueuedIndices(IWorld world, EntityId colonyId)
    {
        var queuedTasks = new List<(EntityId taskId, GroundTrainingTask task)>();

        world.ForEach<GroundTrainingTask>((taskId, ref task) =>
        {
            if (task.PopulationId == colonyId.Id && task.Queued)
            {
                queuedTasks.Add((taskId, task));
            }
        });

        // Orders by queue index, with ties broken by entity id, so duplicate indices still get a
        // fixed order.
        queuedTasks.Sort((left, right) =>
        {
            var compare = left.task.QueueIndex.CompareTo(right.task.QueueIndex);
            return compare != 0 ? compare : left.taskId.Id.CompareTo(right.taskId.Id);
        });

        for (var i = 0; i < queuedTasks.Count; i++)
        {
            var task = world.GetEntity(queuedTasks[i].taskId);
            if (task is null || !task.Has<GroundTrainingTask>())
            {
                continue;
            }

            // Writes the new position through the entity's component; the collected tuples only
            // decide the order. For example, indices 2, 5, 5 become 1, 2, 3.
            task.Get<GroundTrainingTask>().QueueIndex = i + 1;
        }
    }

    public static void PromoteQueuedTasks(IWorld world, EntityId colonyId)
    {
        var colony = world.GetEntity(colonyId);
        var validation = GroundTrainingValidation.ValidateColonyForTraining(colony);
        // If the colony fails validation, nothing is promoted and the queue is left untouched.
        if (!validation.IsValid)
        {
            return;
        }

        var queuedTasks = new List<(EntityId taskId, GroundTrainingTask task)>();

        world.ForEach<GroundTrainingTask>((taskId, ref task) =>
        {
            if (task.PopulationId == colonyId.Id && task.Queued)
            {
                queuedTasks.Add((taskId, task));
            }
        });

        queuedTasks.Sort((left, right) =>
        {
            var compare = left.task.QueueIndex.CompareTo(right.task.QueueIndex);
            return compare != 0 ? compare : left.taskId.Id.CompareTo(right.taskId.Id);
        });

        // Starts from the colony's current active total and then tries queued tasks in queue
        // order.
        var activeTotal = GetActivePercentage(world, colonyId);
        foreach (var queuedTask in queuedTasks)
        {
            var taskEntity = world.GetEntity(queuedTask.taskId);
            if (taskEntity is null || !taskEntity.Has<GroundTrainingTask>())
            {
                continue;
            }

            ref var task = ref taskEntity.Get<GroundTrainingTask>();
            var promotedTaskPercentage = NormalizeTaskPercentage(task.TaskPercentage);
            // The 0.0001 margin absorbs float rounding. A task that doesn't fit is skipped, but
            // later smaller tasks can still be promoted. For example, with 70 active and a queue
            // of 50 then 20, the 50 stays queued and the 20 is promoted, giving 90.
            if (activeTotal + promotedTaskPercentage > 100.0001f)
            {
                continue;
            }

            task.Queued = false;
            task.QueueIndex = 0;
            // Stores the normalized value so the task holds exactly what was added to activeTotal.
            task.TaskPercentage = promotedTaskPercentage;
            activeTotal += promotedTaskPercentage;
        }

        // Renumbers the tasks still queued, closing the gaps left by promoted ones.
        NormalizeQueuedIndices(world, colonyId);
    }

    public static string BuildFormationName(
        IWorld world,
        EntityId templateEntityId,
        int sequence,
        bool useRoman = false)
    {
        var template = world.GetEntity(templateEntityId);
        // Used when the template is missing, has no metadata, or has a blank name.
        var repName = "Formation";
        if (template is not null && template.Has<MetadataComponent>())
        {
            var templateName = template.Get<MetadataComponent>().Name.ToString();
            if (!string.IsNullOrWhiteSpace(templateName))
            {
                repName = templateName;
            }
        }

        // The ordinal form goes before the name ("3rd Name"), while the Roman form goes after it
        // ("Name III").
        if (!useRoman)
        {
            return $"{ToOrdinal(sequence)} {repName}";
        }

        var roman = ToRomanNumeral(sequence);
        return $"{repName} {roman}";
    }

    /// <summary>
    /// Returns a suggested name for the next formation to be trained from the given template,
    /// taking into account the units currently in training tasks and already-trained formations.
    /// Uses ordinal numbering (e.g. "3rd Motorized Rifle Division").
    /// </summary>
    public static string BuildNextFormationName(IWorld world, EntityId templateEntityId)
    {
        var sequence = GetNextSequence(world, templateEntityId);
        return BuildFormationName(world, templateEntityId, sequence);
    }

    /// <summary>
    /// Same as the other overload, but the caller chooses between Roman and ordinal numbering.
    /// </summary>
    public static string BuildNextFormationName(IWorld world, EntityId templateEntityId, bool useRoman)
    {
        var sequence = GetNextSequence(world, templateEntityId);
        return BuildFormationName(world, templateEntityId, sequence, useRoman);
    }

    private static int GetNextSequence(IWorld world, EntityId templateEntityId)
    {
        var sequence = 1;
        var template = world.GetEntity(templateEntityId);
        if (template is not null && template.Has<GroundFormationTemplate>())
        {
            // Starts one past the template's count of trained formations, and never below 1.
            sequence = Math.Max(1, template.Get<GroundFormationTemplate>().FormationsTrained + 1);
        }

        // Every training task for this template adds one, whether active or queued and at any
        // colony. For example, 2 trained formations plus 1 task give 4.
        world.ForEach<GroundTrainingTask>((_, ref task) =>
        {
            if (task.FormationTemplateEntityId == templateEntityId)
            {
                sequence++;
            }
        });

        return sequence;
    }

    /// <summary>
    /// Converts a positive integer to an upper-case Roman numeral string.
    /// e.g. 1 → "I", 3 → "III", 12 → "XII".
    /// </summary>
    public static string ToRomanNumeral(int value)
    {
        // Zero and negative values give an empty string, and values above 3999 fall back to plain
        // digits.
        if (value <= 0) return string.Empty;
        if (value > 3999) return value.ToString();

        (int threshold, string numeral)[] table =
        [
            (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"),
            (100, "C"),  (90, "XC"),  (50, "L"),  (40, "XL"),
            (10, "X"),   (9, "IX"),   (5, "V"),   (4, "IV"),
            (1, "I")
        ];

        // Greedy: takes the largest threshold not above the value, then recurses on the remainder.
        // For example, 1994 becomes M + 994, then CM + 94, then XC + 4, then IV, giving MCMXCIV.
        foreach (var (threshold, numeral) in table)
        {
            if (value >= threshold)
                return numeral + ToRomanNumeral(value - threshold);
        }

        return string.Empty;
    }

    /// <summary>
    /// Converts a positive integer to an English ordinal string.
    /// e.g. 1 → "1st", 2 → "2nd", 11 → "11th", 22 → "22nd".
    /// </summary>
    public static string ToOrdinal(int value)
    {
        // Zero and negative values are returned as digits with no suffix.
        if (value <= 0) return value.ToString();

        var mod100 = value % 100;
        // Endings 11–13 always take "th", including 111 and 212.
        if (mod100 >= 11 && mod100 <= 13)
            return $"{value}th";

        // Otherwise the last digit decides, so 101 gives "101st" and 23 gives "23rd".
        return (value % 10) switch
        {
            1 => $"{value}st",
            2 => $"{value}nd",
            3 => $"{value}rd",
            _ => $"{value}th"
        };
    }
}

/*
 * Turns ground-training tasks and formation templates into row dictionaries for the colony
 * screen's data grids. BuildTaskRows works out each task's progress percentage and an estimated
 * completion time from the colony's yearly training capacity and the task's share of it.
 * FormatEtaDuration renders the remaining seconds as a short duration, and FormatGameTimeDate
 * turns the absolute finish time into a date shown as the tooltip. BuildTemplateRows formats
 * template statistics with the invariant culture and attaches a tooltip and a severity. It adds an
 * instant-build menu entry only for space master connections, and every row from both builders
 * carries an id of the form entity_{Id}_{Generation}.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;
using Torlavan4X.Core.Features._Shared;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

internal static partial class GroundTrainingColonyUiController
{
    internal static List<Dictionary<string, object>> BuildTaskRows(
        IWorld world,
        List<(EntityId TaskId, GroundTrainingTask Task)> taskEntries,
        float trainingCapacity,
        string connectionId)
    {
        var rows = new List<Dictionary<string, object>>(taskEntries.Count);
        var currentTime = 0d;
        // If no GameTimeComponent exists the current time stays 0, and target dates count from
        // 1 January of the game's starting year, as FormatGameTimeDate does.
        world.ForEach<GameTimeComponent>((_, ref gameTime) =>
        {
            currentTime = gameTime.TotalTime;
        });

        for (var i = 0; i < taskEntries.Count; i++)
        {
            var (taskId, task) = taskEntries[i];
            // A non-positive TotalBP gives 0 and avoids a division by zero; otherwise progress is
            // CompletedBP / TotalBP * 100, clamped to 0..100, so 30 of 120 BP gives 25.
            var progress = task.TotalBP <= 0
                ? 0
                : Math.Clamp(task.CompletedBP / task.TotalBP * 100d, 0d, 100d);
            // The normalized share is cast to int, which truncates any fraction before it is shown
            // as "{allocation}%" and used for the ETA.
            var allocation = (int)GroundTrainingSupport.NormalizeTaskPercentage(task.TaskPercentage, 100f);

            object completionValue;
            // Queued is tested first, so a queued task shows N/A with the "queued" context even if
            // it already has progress.
            if (task.Queued)
            {
                completionValue = new { Text = "N/A", Tooltip = (string?)null, Context = "queued" };
            }
            else if (progress >= 100)
            {
                completionValue = new { Text = "Complete", Tooltip = (string?)null, Context = "progress" };
            }
            else if (trainingCapacity > 0)
            {
                // The capacity is BP per year, so the remaining years are multiplied by 31,536,000
                // seconds (365 days). For example, capacity 200 at 50% gives 100 BP/yr, and 50 BP
                // left gives 15,768,000 s, which shows as "182d 12h".
                var annualAllocatedBp = trainingCapacity * (allocation / 100f);
                var remainingBp = Math.Max(0f, task.TotalBP - task.CompletedBP);
                // A near-zero yearly allocation, such as a 0% share, gives 0 seconds, and the row
                // then shows N/A rather than an overflowing ETA.
                var remainingSeconds = annualAllocatedBp > 0.0001f
                    ? (double)(remainingBp / annualAllocatedBp) * 31536000d
                    : 0d;

                if (remainingSeconds > 0)
                {
                    var etaText = FormatEtaDuration(remainingSeconds);
                    var targetDate = FormatGameTimeDate(world, currentTime + remainingSeconds);
                    completionValue = new { Text = etaText, Tooltip = targetDate, Context = "progress" };
                }
                else
                {
                    completionValue = new { Text = "N/A", Tooltip = (string?)null, Context = "progress" };
                }
            }
            else
            {
                completionValue = new { Text = "N/A", Tooltip = (string?)null, Context = "progress" };
            }
            var ContextMenuItems = new List<Dictionary<string, object>>
                    {
                        new() { ["text"] = "Rename Task...", ["command"] = "core.colony_ground_training_open_rename" },
                        new() { ["isSeparator"] = true },
                        new() { ["text"] = "Delete Task", ["command"] = "core.colony_ground_training_open_delete", ["style"] = "warning" }
                    };

            // "id" must match the entity_{Id}_{Generation} form that the row commands resolve back
            // to a task.
            rows.Add(new Dictionary<string, object>
            {
                ["dataId"] = new { taskId.Id, taskId.Generation },
                ["id"] = $"entity_{taskId.Id}_{taskId.Generation}",
                ["Classes"] = task.Queued ? new List<string> { "ps-queue-pending" } : new List<string> { "ps-queue-active" },
                ["template"] = ResolveTemplateName(world, task.FormationTemplateEntityId),
                ["name"] = ResolveFormationName(world, task),
                ["bpCost"] = task.TotalBP > 0 ? new Dictionary<string, object> { ["value"] = Math.Round(task.TotalBP, 2), ["label"] = "BP" } : null,
                ["allocation"] = $"{allocation}%",
                ["progressValue"] = (int)Math.Round(progress),
                ["progress"] = (int)Math.Round(progress),
                ["completion"] = completionValue,
                ["ContextMenuItems"] = ContextMenuItems
            });
        }

        return rows;
    }

    /// <summary>
    /// Formats a duration in seconds into a human-readable string (e.g. "1y 2m", "45d 12h", "2h 30m").
    /// </summary>
    private static string FormatEtaDuration(double remainingSeconds)
    {
        // Only the largest applicable unit pair is shown, and smaller units are dropped: days
        // never appear alongside years.
        if (remainingSeconds <= 0) return "N/A";
        int years = (int)(remainingSeconds / 31536000d);
        // A month is 2,628,000 s, one twelfth of the 365-day year. Months are shown only next to a
        // non-zero year count, so 1.5 years prints "1y 6m".
        int months = (int)((remainingSeconds % 31536000d) / 2628000d);

        if (years > 0)
        {
            return months > 0 
                ? $"{years}y {months}m" 
                : $"{years}y";
        }

        // This is reached only below one year. For example, 90,000 s gives 1 day and 1 hour,
        // printed "1d 1h".
        int days = (int)(remainingSeconds / 86400.0); // 1 day= 86400 in-game seconds
        int hours = (int)((remainingSeconds % 86400.0) / 3600.0);
        
        if (days > 0)
        {
            return hours > 0 
                ? $"{days}d {hours}h" 
                : $"{days}d";
        }

        // This is reached only below one day, so h is 0..23. Anything under 60 s falls through to
        // "<1m".
        int h = (int)(remainingSeconds / 3600.0);
        int m = (int)((remainingSeconds % 3600.0) / 60.0);

        if (h > 0)
        {
            return m > 0 
                ? $"{h}h {m}m" 
                : $"{h}h";
        }

        return m > 0 
            ? $"{m}m" 
            : "<1m";
    }

    /// <summary>
    /// Formats a raw in-game total seconds count into a formatted calendar date string (e.g. "2050-01-01").
    /// </summary>
    private static string FormatGameTimeDate(IWorld world, double totalSeconds)
    {
        // In-game seconds count from midnight on 1 January of the game's starting year, as the HUD
        // does. The date string is formatted with the current culture's calendar.
        return GameTimeHelper.SecondsToDateTimeString(world, totalSeconds);
    }

    internal static List<Dictionary<string, object>> BuildTemplateRows(IWorld world, IReadOnlyList<GroundTrainingTemplateRow> templateEntries, string connectionId)
    {
        var rows = new List<Dictionary<string, object>>(templateEntries.Count);

        for (var i = 0; i < templateEntries.Count; i++)
        {
            var entry = templateEntries[i];

            var contextMenu = new List<Dictionary<string, object>>
            {
                new() { ["text"] = "Create Task", ["command"] = "core.colony_ground_training_create" },
                new() { ["text"] = "Rename Template...", ["command"] = "core.colony_ground_training_open_rename_template" }
            };

            // The Instant Build entry and its separator are added only when this connection is in
            // space master mode.
            if (Torlavan4X.Core.Features.Shared.SpaceMasterModeState.IsSpaceMasterMode(connectionId))
            {
                contextMenu.Add(new Dictionary<string, object> { ["isSeparator"] = true });
                contextMenu.Add(new Dictionary<string, object> { ["text"] = "Instant Build", ["command"] = "core.colony_ground_training_sm_instant", ["style"] = "accent" });
            }

            var tooltipWidgets = GroundTemplateTooltipBuilder.BuildTooltip(world, entry.TemplateId);
            
            // Severity stays "info" when the template entity is gone or lacks a
            // GroundFormationTemplate.
            string severity = "info";
            var tEntity = world.GetEntity(entry.TemplateId);
            if (tEntity is not null && tEntity.Has<GroundFormationTemplate>())
            {
                severity = GroundTemplateTooltipBuilder.GetSeverity(tEntity.Get<GroundFormationTemplate>());
            }

            rows.Add(new Dictionary<string, object>
            {
                ["dataId"] = new { entry.TemplateId.Id, entry.TemplateId.Generation },
                ["id"] = $"entity_{entry.TemplateId.Id}_{entry.TemplateId.Generation}",
                ["doubleClickCommand"] = "core.colony_ground_training_create",
                ["ContextMenuItems"] = contextMenu,
                ["abbr"] = entry.Abbr,
                ["name"] = entry.Name,
                ["units"] = entry.Units.ToString(CultureInfo.InvariantCulture),
                ["size"] = entry.Size.ToString("0.#", CultureInfo.InvariantCulture),
                ["cost"] = entry.Cost.ToString("0.#", CultureInfo.InvariantCulture),
                ["hp"] = entry.HitPoints.ToString("0.#", CultureInfo.InvariantCulture),
                ["gsp"] = entry.SupplyCost.ToString("0.#", CultureInfo.InvariantCulture),
                ["attributes"] = entry.Attributes,
                ["_row_tooltip_content"] = tooltipWidgets,
                ["_row_tooltip_severity"] = severity
            });
        }

        return rows;
    }
}

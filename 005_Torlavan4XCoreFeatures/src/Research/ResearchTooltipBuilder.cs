/*
 * Assembles tooltip widget lists for research tiles: projects that are available, active, paused
 * or queued, plus turret designs. Each public builder appends widgets to a local list in display
 * order, then hands the list to TooltipBuilder.Wrap. The order runs from the title, through the
 * field subtitle or tag, the description and the cost or progress rows, to an optional scientist
 * block and a status tag. The active, paused and queued builders read a ResearchProjectAssignment
 * and query the world for scientist and colony entities through the private helpers at the bottom.
 * The available and turret builders work from their arguments alone. No state is kept between
 * calls.
 */
using System;
using System.Collections.Generic;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features._Shared.UI;
using Torlavan4X.Core.Features.Naming;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.Research.Systems;
using Torlavan4X.Core.Features.TurretDesigner.Components;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI.Helpers;
using Torlavan.Api.UI.Serialization;

namespace Torlavan4X.Core.Features.Research;

/// <summary>
/// Builds tooltip content for research tiles with state-specific information.
/// Uses TooltipBuilder to create consistent, reusable tooltip components.
/// </summary>
internal static class ResearchTooltipBuilder
{
    #region Available Tooltip

    /// <summary>
    /// Builds tooltip content for an available (not yet assigned) research project.
    /// Shows detailed specifications, prerequisites, and unlock information.
    /// </summary>
    public static List<WidgetDefinition> BuildAvailableTooltip(
        string techName,
        string description,
        long rpCost,
        string fieldName,
        string categoryName,
        List<(string name, bool completed)> prerequisites,
        List<string> unlocks,
        string statusTag = "Available")
    {
        // Widgets are appended in the order they are displayed, with a Section entry placed before
        // each group of rows.
        var children = new List<WidgetDefinition>();

        children.Add(TooltipBuilder.Title(techName));

        // The field name is shown as a single Primary tag; a null or empty name adds no tag.
        if (!string.IsNullOrEmpty(fieldName))
            children.Add(TooltipBuilder.Tags(new[] { (fieldName, "Primary") }));

        if (!string.IsNullOrEmpty(description))
        {
            children.Add(TooltipBuilder.Section());
            children.Add(TooltipBuilder.Body(description));
        }

        // The cost group is always present. N0 adds group separators under the current culture, so
        // 12500 reads "12,500" under en-US.
        children.Add(TooltipBuilder.Section());
        children.Add(TooltipBuilder.SectionTitle("Research Cost"));
        children.Add(TooltipBuilder.FieldRow("RP Required", $"{rpCost:N0}", "ps-tooltip-field-value--accent"));

        if (!string.IsNullOrEmpty(categoryName))
            children.Add(TooltipBuilder.FieldRow("Category", categoryName));

        // Both prerequisites and unlocks must be non-null, because Count is read on them directly.
        // Each prerequisite becomes one row; a completed one gets the success class and a check
        // mark, so ("Lasers", true) reads "Lasers ✓".
        if (prerequisites.Count > 0)
        {
            children.Add(TooltipBuilder.Section());
            children.Add(TooltipBuilder.SectionTitle("Prerequisites"));
            foreach (var (prereqName, completed) in prerequisites)
            {
                var valueClass = completed ? "ps-tooltip-field-value--success" : "ps-tooltip-field-value";
                var checkmark = completed ? " ✓" : "";
                children.Add(TooltipBuilder.FieldRow("Required", $"{prereqName}{checkmark}", valueClass));
            }
        }

        if (unlocks.Count > 0)
        {
            children.Add(TooltipBuilder.Section());
            children.Add(TooltipBuilder.SectionTitle("Unlocks"));
            // At most five unlock rows are listed. With 8 unlocks, the first five are shown,
            // followed by a row with an empty label reading "+3 more".
            var visible = Math.Min(unlocks.Count, 5);
            for (var i = 0; i < visible; i++)
            {
                children.Add(TooltipBuilder.FieldRow("Enables", unlocks[i], "ps-tooltip-field-value--accent"));
            }

            if (unlocks.Count > 5)
            {
                children.Add(TooltipBuilder.FieldRow(
                    string.Empty, $"+{unlocks.Count - 5} more", "ps-tooltip-field-value--muted"));
            }
        }

        children.Add(TooltipBuilder.Section());
        // Only the exact string "Available" gets the Default variant; any other status tag,
        // including one that differs only in case, is rendered Muted.
        children.Add(TooltipBuilder.Tags(new[] { (statusTag, statusTag == "Available" ? "Default" : "Muted") }));

        // The anchor is the last child, placed after the status tag.
        children.Add(UiAnchorResolver.CreateAnchor("tech.tooltip.actions", "anchor_tech_tooltip_actions"));

        return TooltipBuilder.Wrap(children);
    }

    #endregion

    #region Active and Paused Tooltips

    /// <summary>
    /// Builds tooltip content for an active research project (being worked on).
    /// Shows progress, scientist, and labs information.
    /// </summary>
    public static List<WidgetDefinition> BuildActiveTooltip(
        string techName,
        string description,
        string fieldName,
        string fieldAbbrev,
        in ResearchProjectAssignment project,
        IWorld world,
        IGameRegistry registry,
        string colonyName)
    {
        var children = new List<WidgetDefinition>();

        // Progress is derived from the resolved remaining RP, not from ProgressRP directly. With
        // TotalCostRP 2000 and 500 remaining, 1500 / 2000 × 100 gives 75.0%. A zero or negative
        // total yields 0% and so avoids dividing by zero.
        var remainingRP = ResolveRpRemaining(project);
        var progressPercent = project.TotalCostRP > 0
            ? (double)(project.TotalCostRP - remainingRP) / project.TotalCostRP * 100.0
            : 0.0;

        children.Add(TooltipBuilder.Title(techName));

        // The subtitle appears when either value is present; FieldSubtitle leaves out whichever of
        // the two is empty.
        if (!string.IsNullOrEmpty(fieldAbbrev) || !string.IsNullOrEmpty(fieldName))
            children.Add(FieldSubtitle(fieldAbbrev, fieldName));

        if (!string.IsNullOrEmpty(description))
        {
            children.Add(TooltipBuilder.Section());
            children.Add(TooltipBuilder.Body(description));
        }

        children.Add(TooltipBuilder.Section());
        children.Add(TooltipBuilder.SectionTitle("Progress"));
        children.Add(TooltipBuilder.FieldRow("RP Cost", $"{project.TotalCostRP:N0}"));
        children.Add(TooltipBuilder.FieldRow("Remaining", $"{remainingRP:N0} ({progressPercent:F1}%)"));

        // With MaxLabs 4 and LabCount 2, the row reads "2 / 4". When there is no scientist, no
        // entity or no specialization, the helper returns 0, and only "2" is shown.
        var maxLabs = GetScientistMaxLabs(world, project.AssignedScientist);
        var labsDisplay = maxLabs > 0
            ? $"{project.LabCount} / {maxLabs}"
            : $"{project.LabCount}";
        children.Add(TooltipBuilder.FieldRow("Labs", labsDisplay, "ps-tooltip-field-value--accent"));

        children.Add(TooltipBuilder.FieldRow(
            "Annual RP", $"{project.AnnualRP:N0}", "ps-tooltip-field-value--success"));

        // An unset (default) completion date formats as empty text, so the Completion row is
        // skipped.
        var completionDateText = FormatCompletionDate(project.CompletionDate);
        if (!string.IsNullOrEmpty(completionDateText))
        {
            children.Add(TooltipBuilder.FieldRow(
                "Completion", completionDateText, "ps-tooltip-field-value--accent"));
        }

        // The scientist block is added only when an id is set. The project field is passed as its
        // ToString text so that the bonus calculation can compare it with the scientist's field.
        if (project.AssignedScientist != EntityId.Invalid)
        {
            children.Add(TooltipBuilder.Section());
            children.Add(BuildScientistBlock(
                world, registry, project.AssignedScientist, project.Field.ToString(), colonyName));
        }

        children.Add(TooltipBuilder.Section());
        children.Add(TooltipBuilder.SectionTitle("Research Progress"));
        // The bar value is the RP already spent, the same quantity used for the percentage above,
        // measured against the full cost.
        children.Add(new ProgressBarDefinition
        {
            Value = project.TotalCostRP - remainingRP,
            Min = 0,
            Max = project.TotalCostRP,
            IsCompact = true,
            ShowLabel = false
        });

        children.Add(TooltipBuilder.Section());
        children.Add(TooltipBuilder.Tags(new[] { ("Active", "Success") }));

        return TooltipBuilder.Wrap(children);
    }

    /// <summary>
    /// Builds tooltip content for a paused research project.
    /// Shows that it's suspended with reason.
    /// </summary>
    public static List<WidgetDefinition> BuildPausedTooltip(
        string techName,
        string description,
        string fieldName,
        string fieldAbbrev,
        in ResearchProjectAssignment project,
        IWorld world,
        IGameRegistry registry,
        string colonyName)
    {
        // Paused mirrors the active layout, with these differences: a Paused tag sits directly
        // under the title, there are no Annual RP or Completion rows, the Labs row has no accent
        // class, the bar uses the Warning variant, and no trailing status tag is added.
        var children = new List<WidgetDefinition>();

        var remainingRP = ResolveRpRemaining(project);
        var progressPercent = project.TotalCostRP > 0
            ? (double)(project.TotalCostRP - remainingRP) / project.TotalCostRP * 100.0
            : 0.0;

        children.Add(TooltipBuilder.Title(techName));

        if (!string.IsNullOrEmpty(fieldAbbrev) || !string.IsNullOrEmpty(fieldName))
            children.Add(FieldSubtitle(fieldAbbrev, fieldName));

        children.Add(TooltipBuilder.Tags(new[] { ("Paused", "Warning") }));

        if (!string.IsNullOrEmpty(description))
        {
            children.Add(TooltipBuilder.Section());
            children.Add(TooltipBuilder.Body(description));
        }

        children.Add(TooltipBuilder.Section());
        children.Add(TooltipBuilder.SectionTitle("Progress"));
        children.Add(TooltipBuilder.FieldRow("RP Cost", $"{project.TotalCostRP:N0}"));
        children.Add(TooltipBuilder.FieldRow("Remaining", $"{remainingRP:N0} ({progressPercent:F1}%)"));

        var maxLabs = GetScientistMaxLabs(world, project.AssignedScientist);
        var labsDisplay = maxLabs > 0
            ? $"{project.LabCount} / {maxLabs}"
            : $"{project.LabCount}";
        children.Add(TooltipBuilder.FieldRow("Labs", labsDisplay));

        if (project.AssignedScientist != EntityId.Invalid)
        {
            children.Add(TooltipBuilder.Section());
            children.Add(BuildScientistBlock(
                world, registry, project.AssignedScientist, project.Field.ToString(), colonyName));
        }

        children.Add(TooltipBuilder.Section());
        children.Add(TooltipBuilder.SectionTitle("Research Progress"));
        children.Add(new ProgressBarDefinition
        {
            Value = project.TotalCostRP - remainingRP,
            Min = 0,
            Max = project.TotalCostRP,
            Variant = "Warning",
            IsCompact = true,
            ShowLabel = false
        });

        return TooltipBuilder.Wrap(children);
    }

    /// <summary>
    /// Builds tooltip content for a queued research project.
    /// Shows queue position.
    /// </summary>
    public static List<WidgetDefinition> BuildQueuedTooltip(
        string techName,
        string description,
        string fieldName,
        string fieldAbbrev,
        in ResearchProjectAssignment project,
        int queuePosition,
        IWorld world,
        IGameRegistry registry)
    {
        // Queued projects show cost and queue position but no progress figures or bar.
        var children = new List<WidgetDefinition>();

        children.Add(TooltipBuilder.Title(techName));

        if (!string.IsNullOrEmpty(fieldAbbrev) || !string.IsNullOrEmpty(fieldName))
            children.Add(FieldSubtitle(fieldAbbrev, fieldName));

        if (!string.IsNullOrEmpty(description))
        {
            children.Add(TooltipBuilder.Section());
            children.Add(TooltipBuilder.Body(description));
        }

        children.Add(TooltipBuilder.Section());
        children.Add(TooltipBuilder.SectionTitle("Cost"));
        children.Add(TooltipBuilder.FieldRow(
            "RP Required", $"{project.TotalCostRP:N0}", "ps-tooltip-field-value--accent"));
        // The position is printed exactly as passed, with a "#" prefix, so 3 reads "#3"; no base
        // adjustment is made here.
        children.Add(TooltipBuilder.FieldRow("Queue Position", $"#{queuePosition}"));

        if (project.AssignedScientist != EntityId.Invalid)
        {
            children.Add(TooltipBuilder.Section());
            // Unlike the active and paused builders, the colony name comes from the project's
            // ColonyId rather than from a caller argument. It is empty when the entity is missing
            // or has no MetadataComponent, in which case BuildScientistBlock omits the Colony row.
            var colonyName = GetColonyName(world, project.ColonyId);
            children.Add(BuildScientistBlock(
                world, registry, project.AssignedScientist, project.Field.ToString(), colonyName));
        }

        children.Add(TooltipBuilder.Section());
        children.Add(TooltipBuilder.Tags(new[] { ("Queued", "Muted") }));

        return TooltipBuilder.Wrap(children);
    }

    #endregion

    #region Turret Tooltip

    /// <summary>
    /// Builds tooltip content for a turret design research tile.
    /// Shows weapon design specifications and RP cost.
    /// </summary>
    public static List<WidgetDefinition> BuildTurretDesignTooltip(
        string designName,
        in TurretDesign design,
        string statusTag = "Research Project")
    {
        var children = new List<WidgetDefinition>();

        children.Add(TooltipBuilder.Title(designName));

        children.Add(TooltipBuilder.Section());
        children.Add(TooltipBuilder.SectionTitle("Turret Specifications"));

        // Only weapon counts 2, 3 and 4 have names; any other value, including 0, 1 or more than
        // 4, shows as "Single".
        var configText = design.WeaponCount switch
        {
            2 => "Twin",
            3 => "Triple",
            4 => "Quad",
            _ => "Single"
        };
        children.Add(TooltipBuilder.FieldRow("Configuration", configText));
        // Size is in HS and is converted at 50 tons per HS, so 2.5 reads "2.5 HS (125 tons)".
        children.Add(TooltipBuilder.FieldRow("Turret Size", $"{design.Size:0.##} HS ({design.Size * 50:0} tons)"));
        children.Add(TooltipBuilder.FieldRow("Cost", $"{design.Cost:0.##}"));
        children.Add(TooltipBuilder.FieldRow("Crew", $"{design.Crew}"));
        children.Add(TooltipBuilder.FieldRow("HTK", $"{design.Htk:0}"));

        // Each optional stat row appears only when its value is positive. The "0,0" format inserts
        // group separators and pads to at least two digits, so 40000 reads "40,000" and 5 reads
        // "05".
        if (design.TrackingSpeed > 0)
            children.Add(TooltipBuilder.FieldRow("Tracking Speed", $"{design.TrackingSpeed:0,0} km/s"));

        if (design.Damage > 0)
            children.Add(TooltipBuilder.FieldRow("Damage", $"{design.Damage:0.##}"));

        if (design.MaxRange > 0)
            children.Add(TooltipBuilder.FieldRow("Max Range", $"{design.MaxRange:0,0} km"));

        if (design.Power > 0)
            children.Add(TooltipBuilder.FieldRow("Power Req.", $"{design.Power:0.##}"));

        children.Add(TooltipBuilder.Section());
        children.Add(TooltipBuilder.SectionTitle("Research Cost"));
        // The fractional development cost is rounded up to whole RP, so 1234.2 shows as "1,235".
        children.Add(TooltipBuilder.FieldRow(
            "RP Required",
            $"{(long)Math.Ceiling(design.DevelopmentCost):N0}",
            "ps-tooltip-field-value--accent"));

        children.Add(TooltipBuilder.Section());
        children.Add(TooltipBuilder.Tags(new[] { (statusTag, "Muted") }));

        return TooltipBuilder.Wrap(children);
    }

    #endregion

    #region Shared helpers

    /// <summary>
    /// Resolves the RP remaining for a tooltip, falling back to TotalCostRP - ProgressRP
    /// when the RPRemaining field was never seeded (legacy data / synthetic project).
    /// </summary>
    private static int ResolveRpRemaining(in ResearchProjectAssignment project)
    {
        // A non-positive RPRemaining is treated as never set, and the value falls back to the
        // difference. For example, RPRemaining 0, TotalCostRP 1000 and ProgressRP 400 resolve to
        // 600.
        return project.RPRemaining > 0
            ? project.RPRemaining
            : project.TotalCostRP - project.ProgressRP;
    }

    private static WidgetDefinition FieldSubtitle(string fieldAbbrev, string fieldName)
    {
        // The result is a horizontal stack with the badge before the name. Callers only invoke
        // this when at least one value is non-empty, so the stack is never empty in practice.
        var children = new List<WidgetDefinition>();

        if (!string.IsNullOrEmpty(fieldAbbrev))
            children.Add(new BadgeDefinition { Text = fieldAbbrev, Variant = "Default", Size = "Small", Shape = "Square" });

        if (!string.IsNullOrEmpty(fieldName))
        {
            children.Add(new LabelDefinition { Text = fieldName, Classes = ["ps-tooltip-subtitle"] });
        }

        return new StackDefinition { Orientation = "Horizontal", Gap = 4f, Children = children };
    }

    private static WidgetDefinition BuildScientistBlock(
        IWorld world,
        IGameRegistry registry,
        EntityId scientistId,
        string projectField,
        string colonyName)
    {
        // When the scientist entity cannot be found, a plain "Unassigned" body replaces the whole
        // block.
        var scientist = world.GetEntity(scientistId);
        if (scientist == null)
            return TooltipBuilder.Body("Unassigned");

        // A null or whitespace-only resolved name is replaced by the generic label "Scientist".
        var scientistName = NamingService.ResolveName(world, scientistId);
        if (string.IsNullOrWhiteSpace(scientistName))
            scientistName = "Scientist";

        var rows = new List<WidgetDefinition>();

        rows.Add(new StackDefinition
        {
            Orientation = "Horizontal",
            Gap = 6,
            Children =
            {
                new BadgeDefinition
                {
                    Text = "SCI",
                    Variant = "Default",
                    Size = "Small",
                    Shape = "Square",
                    Classes = new List<string> { "ps-badge--leader-scientist" }
                },
                new LabelDefinition { Text = scientistName, Classes = ["ps-text-primary"] }
            }
        });

        // The Spec, Bonus Mod and Admin rows appear only for entities that carry a specialization
        // component; otherwise the block holds just the name and the optional colony row.
        if (scientist.Has<ResearchSpecializationComponent>())
        {
            var spec = scientist.Get<ResearchSpecializationComponent>();
            // The registry is queried by the field's string form. A negative handle means the
            // field is not registered, so the raw ToString text is shown without an abbreviation.
            var specHandle = ResearchRegistry.GetFieldHandle(registry, spec.Field.ToString());
            var specFieldName = specHandle >= 0
                ? ResearchRegistry.GetFieldName(registry, specHandle)
                : spec.Field.ToString();
            var specAbbreviation = specHandle >= 0
                ? ResearchRegistry.GetFieldAbbreviation(registry, specHandle)
                : string.Empty;

            // Format: "Biology [BIO]"
            var specValue = !string.IsNullOrEmpty(specAbbreviation)
                ? $"{specFieldName} [{specAbbreviation}]"
                : specFieldName;

            // A registered field with a 20% bonus reads, for example, "Biology [BIO] [+20%]".
            rows.Add(TooltipBuilder.FieldRow("Spec", $"{specValue} [+{spec.BonusPercent}%]"));

            // The multiplier is computed against the project's field rather than the scientist's
            // own field, so it can differ from the BonusPercent shown above. Two decimals are
            // shown, so 1.2 reads "1.20x".
            var scientistBonus = ResearchCalculationSystem.CalculateScientistBonus(
                world, registry, scientistId, projectField);
            rows.Add(TooltipBuilder.FieldRow("Bonus Mod", $"{scientistBonus:0.00}x"));
            // The same MaxLabs value supplies the denominator of the Labs row through
            // GetScientistMaxLabs.
            rows.Add(TooltipBuilder.FieldRow("Admin", $"{spec.MaxLabs} labs"));
        }

        if (!string.IsNullOrEmpty(colonyName))
            rows.Add(TooltipBuilder.FieldRow("Colony", colonyName));

        return new StackDefinition
        {
            Orientation = "Vertical",
            Gap = 2,
            Children = rows
        };
    }

    /// <summary>
    /// The "MMM yyyy" pattern uses the current culture's abbreviated month name.
    /// </summary>
    private static string FormatCompletionDate(DateTime date)
    {
        if (date == default)
            return string.Empty;
        return date.ToString("MMM yyyy");
    }

    /// <summary>
    /// This returns 0 when there is no scientist id, no entity or no specialization component;
    /// callers use 0 to show the lab count on its own.
    /// </summary>
    private static int GetScientistMaxLabs(IWorld world, EntityId scientistId)
    {
        if (scientistId == EntityId.Invalid)
            return 0;

        var scientist = world.GetEntity(scientistId);
        if (scientist == null || !scientist.Has<ResearchSpecializationComponent>())
            return 0;

        return scientist.Get<ResearchSpecializationComponent>().MaxLabs;
    }

    private static string GetColonyName(IWorld world, EntityId colonyId)
    {
        // The MetadataComponent's Name is converted with ToString for display.
        var colony = world.GetEntity(colonyId);
        if (colony != null && colony.Has<MetadataComponent>())
            return colony.Get<MetadataComponent>().Name.ToString();
        return string.Empty;
    }

    #endregion
}

/*
 * Handles the ground forces screen's commands for one client connection: each handler fetches that
 * connection's session state by connection id, changes selections, filters, draft text or modal
 * flags on it, and most end by calling Reload. Template-level edits follow a modal pattern: an
 * Open handler checks the selection and seeds draft fields, Set handlers store typed input without
 * reloading, and Confirm handlers check the selection again before writing to world components
 * through ref locals or calling the template system. Cancel handlers only clear a modal flag, so
 * draft text survives until the next Open overwrites it. The order-of-battle handlers keep
 * formation, location and element selections from being set together, and pass replacement fields
 * to ApplyReplacementFields.
 */
using System;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Systems;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features._Shared;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

internal sealed partial class GroundForcesUiController
{
    /// <summary>
    /// Flips the Obsolete flag on the selected unit class; an unset selection, a missing entity or
    /// one without GroundUnitClassDef changes nothing, but Reload still runs.
    /// </summary>
    private void ToggleTemplateObsolete(IFeatureContext context, CommandContext ctx)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        if (state.SelectedUnitTypeId == EntityId.Invalid)
        {
            Reload(context, ctx.ConnectionId);
            return;
        }

        var entity = context.World.GetEntity(state.SelectedUnitTypeId);
        if (entity == null || !entity.Has<GroundUnitClassDef>())
        {
            Reload(context, ctx.ConnectionId);
            return;
        }

        // The ref local writes the flip straight into the stored component; a plain copy would be
        // toggled and then discarded.
        ref GroundUnitClassDef unitClass = ref entity.Get<GroundUnitClassDef>();
        unitClass.Obsolete = !unitClass.Obsolete;
        Reload(context, ctx.ConnectionId);
    }

    private void ToggleTemplateFilter(IFeatureContext context, CommandContext ctx, object? payload)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // A payload without an id gives an empty string, which matches neither checkbox, so only
        // Reload happens.
        string id = UiPayloadParser.TryGetStringProperty(payload, "id") ?? string.Empty;
        // A null result from the checkbox parser counts as unchecked.
        bool isChecked = UiPayloadParser.TryParseCheckboxIsChecked(payload) == true;

        // Ids are compared ignoring case here, unlike the case-sensitive switch statements in the
        // order-of-battle handlers below.
        if (string.Equals(id, "gf_show_obsolete", StringComparison.OrdinalIgnoreCase))
        {
            state.ShowObsoleteTemplates = isChecked;
        }
        else if (string.Equals(id, "gf_show_civilian", StringComparison.OrdinalIgnoreCase))
        {
            state.ShowCivilianTemplates = isChecked;
        }

        Reload(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Opens the rename dialog pre-filled with the selected unit class's current name, only when
    /// the entity still has both the class definition and metadata.
    /// </summary>
    private void OpenRenameUnit(IFeatureContext context, CommandContext ctx)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        if (state.SelectedUnitTypeId == EntityId.Invalid)
        {
            Reload(context, ctx.ConnectionId);
            return;
        }

        var unitEntity = context.World.GetEntity(state.SelectedUnitTypeId);
        if (unitEntity == null || !unitEntity.Has<GroundUnitClassDef>() || !unitEntity.Has<MetadataComponent>())
        {
            Reload(context, ctx.ConnectionId);
            return;
        }

        // Trimming keeps any padding from the fixed-size string out of the text box.
        state.RenameUnitName = unitEntity.Get<MetadataComponent>().Name.ToString().Trim();
        state.RenameUnitModalOpen = true;
        Reload(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Stores typed text without calling Reload; the value is only read when the rename is
    /// confirmed. A null input becomes empty, which Confirm then rejects.
    /// </summary>
    private void SetRenameUnitName(IFeatureContext context, CommandContext ctx, object? payload)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        state.RenameUnitName = UiPayloadParser.TryParseInputValue(payload) ?? string.Empty;
    }

    /// <summary>
    /// Every path closes the rename modal; the name is written only when the selection is still
    /// valid and the trimmed text is not empty.
    /// </summary>
    private void ConfirmRenameUnit(IFeatureContext context, CommandContext ctx)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        if (state.SelectedUnitTypeId == EntityId.Invalid)
        {
            state.RenameUnitModalOpen = false;
            Reload(context, ctx.ConnectionId);
            return;
        }

        var unitEntity = context.World.GetEntity(state.SelectedUnitTypeId);
        if (unitEntity == null || !unitEntity.Has<GroundUnitClassDef>() || !unitEntity.Has<MetadataComponent>())
        {
            state.RenameUnitModalOpen = false;
            Reload(context, ctx.ConnectionId);
            return;
        }

        // Whitespace-only input trims to length 0, so a name such as "   " is rejected with a
        // status message and the old name stays.
        string newName = state.RenameUnitName.Trim();
        if (newName.Length == 0)
        {
            state.RenameUnitModalOpen = false;
            SetStatus(state, "Unit class name cannot be empty.");
            Reload(context, ctx.ConnectionId);
            return;
        }

        // The ref local writes the new name into the stored MetadataComponent.
        ref MetadataComponent metadata = ref unitEntity.Get<MetadataComponent>();
        metadata.Name = (FixedString32)newName;
        state.RenameUnitModalOpen = false;
        Reload(context, ctx.ConnectionId);
    }

    /// <summary>
    /// RenameUnitName is left as typed; OpenRenameUnit replaces it on the next open.
    /// </summary>
    private void CancelRenameUnit(IFeatureContext context, CommandContext ctx)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        state.RenameUnitModalOpen = false;
        Reload(context, ctx.ConnectionId);
    }

    private void AddTemplateElement(IFeatureContext context, CommandContext ctx)
        => ApplyTemplateElementEdit(context, ctx, editExisting: false);

    /// <summary>
    /// Opens the edit-amount dialog for the element that pairs the selected template with the
    /// selected unit class; with either selection unset it returns without a Reload.
    /// </summary>
    private void EditTemplateElement(IFeatureContext context, CommandContext ctx)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        if (state.SelectedTemplateId == EntityId.Invalid || state.SelectedUnitTypeId == EntityId.Invalid)
            return;

        // Find current units for this element
        int currentUnits = 0;
        // Scans every template element in the world; if several match the pair, the last one
        // visited supplies the count.
        context.World.ForEach<GroundFormationTemplateElement>((EntityId elementId, ref GroundFormationTemplateElement element) =>
        {
            if (element.FormationTemplateEntityId == state.SelectedTemplateId && element.UnitClassDefEntityId == state.SelectedUnitTypeId)
            {
                currentUnits = element.Units;
            }
        });

        // When no matching element exists the count stays 0 and the text box starts at "1", while
        // the message still shows "current: 0". The invariant culture keeps the digits free of any
        // culture-specific formatting.
        state.EditElementUnitsText = currentUnits > 0
            ? currentUnits.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "1";

        string unitName = ResolveEntityName(context.World, state.SelectedUnitTypeId);
        string templateName = ResolveEntityName(context.World, state.SelectedTemplateId);
        state.EditElementMessage = $"Edit amount of {unitName} in {templateName} (current: {currentUnits})";
        state.EditElementModalOpen = true;
        Reload(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The modal closes before the edit runs, so it stays closed whether or not the edit succeeds.
    /// </summary>
    private void ConfirmEditElement(IFeatureContext context, CommandContext ctx)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        state.EditElementModalOpen = false;

        // ApplyTemplateElementEdit is passed only the contexts and a flag, so the edited count
        // reaches it through state: it is copied into DraftTemplateUnitsText, the draft field that
        // AddTemplateElement also uses.
        state.DraftTemplateUnitsText = state.EditElementUnitsText;
        ApplyTemplateElementEdit(context, ctx, editExisting: true);
    }

    private void SetEditElementUnits(IFeatureContext context, CommandContext ctx, object? payload)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // Unlike the rename setter, missing input falls back to "1" rather than an empty string,
        // and no Reload follows.
        state.EditElementUnitsText = UiPayloadParser.TryParseInputValue(payload) ?? "1";
    }

    private void CancelEditElement(IFeatureContext context, CommandContext ctx)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        state.EditElementModalOpen = false;
        Reload(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Opens the removal confirmation even when a selection is unset; the names then read "Unknown"
    /// and the count stays 0, e.g. "Remove 0x Unknown from Unknown?".
    /// </summary>
    private void RemoveTemplateElement(IFeatureContext context, CommandContext ctx)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        
        string unitName = state.SelectedUnitTypeId != EntityId.Invalid
            ? ResolveEntityName(context.World, state.SelectedUnitTypeId)
            : "Unknown";
        string templateName = state.SelectedTemplateId != EntityId.Invalid
            ? ResolveEntityName(context.World, state.SelectedTemplateId)
            : "Unknown";

        // Find current units for this element
        int units = 0;
        // Same scan as EditTemplateElement: the last element matching both selected ids supplies
        // the count shown in the prompt.
        context.World.ForEach<GroundFormationTemplateElement>((EntityId elementId, ref GroundFormationTemplateElement element) =>
        {
            if (element.FormationTemplateEntityId == state.SelectedTemplateId && element.UnitClassDefEntityId == state.SelectedUnitTypeId)
            {
                units = element.Units;
            }
        });

        state.DeleteElementModalMessage = $"Remove {units}x {unitName} from {templateName}?";
        state.DeleteElementModalOpen = true;
        Reload(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The selected ids are passed through unchecked; the template system decides validity, and its
    /// failure reason becomes the status text.
    /// </summary>
    private void ConfirmRemoveElement(IFeatureContext context, CommandContext ctx)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        GroundUnitDesignResult result = _templateSystem.RemoveElement(
            context.World,
            state.SelectedTemplateId,
            state.SelectedUnitTypeId);
        // The modal closes whatever RemoveElement returned; the unit type selection is not cleared
        // after a successful removal.
        state.DeleteElementModalOpen = false;

        if (!result.IsValid)
        {
            SetStatus(state, result.FailureReason);
        }

        Reload(context, ctx.ConnectionId);
    }

    private void CancelRemoveElement(IFeatureContext context, CommandContext ctx)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        state.DeleteElementModalOpen = false;
        Reload(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Only checks that a template id is selected; whether the entity still exists is not checked
    /// until the deletion itself.
    /// </summary>
    private void OpenDeleteTemplate(IFeatureContext context, CommandContext ctx)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        if (state.SelectedTemplateId == EntityId.Invalid)
        {
            SetStatus(state, "Select a template to delete.");
            Reload(context, ctx.ConnectionId);
            return;
        }
        state.TemplateDeleteModalOpen = true;
        Reload(context, ctx.ConnectionId);
    }

    private void ConfirmDeleteTemplate(IFeatureContext context, CommandContext ctx)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // The id is captured before selection state is cleared further down, so both the element
        // scan and the template destroy use it.
        EntityId templateId = state.SelectedTemplateId;
        if (templateId == EntityId.Invalid)
        {
            state.TemplateDeleteModalOpen = false;
            SetStatus(state, "Select a template to delete.");
            Reload(context, ctx.ConnectionId);
            return;
        }

        // Delete all child elements
        var elementIds = new System.Collections.Generic.List<EntityId>();
        context.World.ForEach<GroundFormationTemplateElement>((EntityId elementId, ref GroundFormationTemplateElement element) =>
        {
            if (element.FormationTemplateEntityId == templateId)
                elementIds.Add(elementId);
        });
        foreach (EntityId elementId in elementIds)
        {
            context.World.DestroyEntity(elementId);
        }

        // Delete the template itself
        context.World.DestroyEntity(templateId);
        // The selection is cleared before SyncTemplateDraftFromSelection runs, so the draft fields
        // are synced against no selection rather than the destroyed template.
        state.SelectedTemplateId = EntityId.Invalid;
        state.TemplateDeleteModalOpen = false;
        SyncTemplateDraftFromSelection(context.World, state);
        SetStatus(state, "Deleted formation template.");
        Reload(context, ctx.ConnectionId);
    }

    private void CancelDeleteTemplate(IFeatureContext context, CommandContext ctx)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        state.TemplateDeleteModalOpen = false;
        Reload(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Copies the selected template under a name ending in the current simulation year, keeping the
    /// original abbreviation, and on success moves the selection to the copy.
    /// </summary>
    private void CopyUpgradeTemplate(IFeatureContext context, CommandContext ctx)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        if (state.SelectedTemplateId == EntityId.Invalid)
        {
            SetStatus(state, "Select a template to upgrade.");
            Reload(context, ctx.ConnectionId);
            return;
        }

        var templateEntity = context.World.GetEntity(state.SelectedTemplateId);
        if (templateEntity == null || !templateEntity.Has<GroundFormationTemplate>())
        {
            SetStatus(state, "Select a template to upgrade.");
            Reload(context, ctx.ConnectionId);
            return;
        }

        string abbreviation = templateEntity.Get<GroundFormationTemplate>().Abbreviation.ToString();
        string currentName = ResolveEntityName(context.World, state.SelectedTemplateId);
        int year = ResolveSimulationYear(context.World);
        // E.g. "Armoured Brigade - 2050" becomes "Armoured Brigade - 2053" in 2053, while
        // "Armoured Brigade" becomes "Armoured Brigade - 2053".
        string upgradedName = ApplyUpgradeSuffix(currentName, year);

        GroundUnitDesignResult result = _templateSystem.CopyUpgradeTemplate(
            context.World,
            context.Registry,
            _unitDesignSystem,
            state.SelectedTemplateId,
            upgradedName,
            abbreviation);

        if (result.IsValid)
        {
            // Selecting the new template before syncing makes the draft fields reflect the copy
            // instead of the source.
            state.SelectedTemplateId = result.EntityId;
            SyncTemplateDraftFromSelection(context.World, state);
            SetStatus(state, $"Created upgraded formation template: {upgradedName}");
        }
        else
        {
            SetStatus(state, result.FailureReason);
        }

        Reload(context, ctx.ConnectionId);
    }
    /// <summary>
    /// Reads the game clock from the last GameTimeComponent seen; with none in the world the total
    /// stays 0 and the year comes out as the game's starting year.
    /// </summary>
    private static int ResolveSimulationYear(IWorld world)
    {
        double totalTime = 0;
        world.ForEach<GameTimeComponent>((EntityId _, ref GameTimeComponent gt) =>
        {
            totalTime = gt.TotalTimeSeconds;
        });

        // Simulation time counts from 1 January of the game's starting year, as the HUD does, so in
        // a game started in 2050 31,536,000 seconds (365 days) gives 2051-01-01 and a year of 2051.
        return GameTimeHelper.SecondsToYear(world, totalTime);
    }

    /// <summary>
    /// Replaces a trailing " - &lt;integer&gt;" with " - &lt;year&gt;", or appends it when there is
    /// none. Only text after the last " - " is checked: with year 2060, "Alpha - Beta" becomes
    /// "Alpha - Beta - 2060", and "Copy - 12" becomes "Copy - 2060" because any integer counts, not
    /// only four-digit years.
    /// </summary>
    private static string ApplyUpgradeSuffix(string name, int year)
    {
        string newSuffix = $" - {year}";
        int separatorIndex = name.LastIndexOf(" - ");
        // The + 3 skips the three-character " - " separator so only the text after it is parsed.
        if (separatorIndex >= 0 && int.TryParse(name.AsSpan(separatorIndex + 3), out _))
        {
            return name.Substring(0, separatorIndex) + newSuffix;
        }
        return name + newSuffix;
    }

    /// <summary>
    /// Builds a plain-text summary of the selected template and shows it in a modal: the name, then
    /// transport size and build cost totals, then a line per element.
    /// </summary>
    private void TemplateAsText(IFeatureContext context, CommandContext ctx)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        if (state.SelectedTemplateId == EntityId.Invalid)
        {
            SetStatus(state, "Select a template first.");
            Reload(context, ctx.ConnectionId);
            return;
        }

        var templateEntity = context.World.GetEntity(state.SelectedTemplateId);
        if (templateEntity == null || !templateEntity.Has<GroundFormationTemplate>())
        {
            SetStatus(state, "Select a template first.");
            Reload(context, ctx.ConnectionId);
            return;
        }

        string templateName = ResolveEntityName(context.World, state.SelectedTemplateId);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(templateName);

        // One builder object carries the totals between the two passes over the world's elements.
        var summary = new TemplateSummaryBuilder { state = state, context = context, sb = sb };
        // The first pass only fills totalSize and totalCost, which must be known before the
        // per-element lines are written under them.
        context.World.ForEach<GroundFormationTemplateElement>(summary.AccumulateTotals);

        sb.AppendLine($"Transport Size: {FormatFloat(summary.totalSize)} tons");
        sb.AppendLine($"Build Cost: {FormatFloat(summary.totalCost)} BP");

        // The second pass writes the element lines after the totals, into the same StringBuilder
        // the builder was given.
        context.World.ForEach<GroundFormationTemplateElement>(summary.AppendLine);

        state.TemplateTextModalOpen = true;
        state.TemplateTextContent = sb.ToString();
        Reload(context, ctx.ConnectionId);
    }

    private void CloseTemplateText(IFeatureContext context, CommandContext ctx)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        state.TemplateTextModalOpen = false;
        Reload(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Pre-fills the rank picker with the template's current required rank.
    /// </summary>
    private void OpenChangeRank(IFeatureContext context, CommandContext ctx)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        if (state.SelectedTemplateId == EntityId.Invalid)
        {
            SetStatus(state, "Select a template first.");
            Reload(context, ctx.ConnectionId);
            return;
        }

        var templateEntity = context.World.GetEntity(state.SelectedTemplateId);
        if (templateEntity == null || !templateEntity.Has<GroundFormationTemplate>())
        {
            SetStatus(state, "Select a template first.");
            Reload(context, ctx.ConnectionId);
            return;
        }

        state.DraftRankLevel = templateEntity.Get<GroundFormationTemplate>().RequiredRank;
        state.TemplateRankModalOpen = true;
        Reload(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Unlike the text setters this calls Reload, so the picker shows the new value immediately. A
    /// null or non-integer selection sets rank 0.
    /// </summary>
    private void SetRank(IFeatureContext context, CommandContext ctx, object? payload)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        string? value = UiPayloadParser.TryParseSelectValue(payload);
        state.DraftRankLevel = int.TryParse(value, out int rank) ? rank : 0;
        Reload(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The template is checked again because it may have been deleted or deselected while the rank
    /// modal was open; in that case the modal closes with a status message.
    /// </summary>
    private void ConfirmChangeRank(IFeatureContext context, CommandContext ctx)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        if (state.SelectedTemplateId == EntityId.Invalid)
        {
            state.TemplateRankModalOpen = false;
            SetStatus(state, "Select a template first.");
            Reload(context, ctx.ConnectionId);
            return;
        }

        var templateEntity = context.World.GetEntity(state.SelectedTemplateId);
        if (templateEntity == null || !templateEntity.Has<GroundFormationTemplate>())
        {
            state.TemplateRankModalOpen = false;
            SetStatus(state, "Select a template first.");
            Reload(context, ctx.ConnectionId);
            return;
        }

        // The ref local stores the draft rank in the live component.
        ref GroundFormationTemplate template = ref templateEntity.Get<GroundFormationTemplate>();
        template.RequiredRank = state.DraftRankLevel;
        state.TemplateRankModalOpen = false;
        Reload(context, ctx.ConnectionId);
    }

    private void CancelChangeRank(IFeatureContext context, CommandContext ctx)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        state.TemplateRankModalOpen = false;
        Reload(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Resets the draft name and abbreviation to fixed defaults on every open, discarding text left
    /// over from a cancelled attempt.
    /// </summary>
    private void OpenCreateTemplate(IFeatureContext context, CommandContext ctx)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        state.TemplateCreateModalOpen = true;
        state.DraftTemplateName = "New Formation";
        state.DraftTemplateAbbreviation = "NF";
        Reload(context, ctx.ConnectionId);
    }

    private void ConfirmCreateTemplate(IFeatureContext context, CommandContext ctx)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // The viewer's race id is resolved before the name check and used as the owner in the
        // request.
        EntityId raceId = ResolveViewerRaceId(context.World, ctx.ConnectionId);

        // Here a blank name opens the warning modal rather than setting a status line; the create
        // modal closes either way.
        if (string.IsNullOrWhiteSpace(state.DraftTemplateName))
        {
            state.WarnModalOpen = true;
            state.WarnModalMessage = "Enter a name for the formation template.";
            state.TemplateCreateModalOpen = false;
            Reload(context, ctx.ConnectionId);
            return;
        }

        // New templates always start with rank 0, no replacement template, replacement priority 0
        // and no elements.
        var request = new GroundFormationTemplateRequest(
            RaceEntityId: raceId,
            Name: state.DraftTemplateName,
            Abbreviation: state.DraftTemplateAbbreviation,
            RequiredRank: 0,
            ReplacementTemplateEntityId: EntityId.Invalid,
            ReplacementPriority: 0,
            Elements: Array.Empty<GroundFormationTemplateElementRequest>());

        // The draft name and abbreviation go to the template system untrimmed; a rejection's
        // reason is shown in the warning modal.
        GroundUnitDesignResult result = _templateSystem.CreateTemplate(context.World, request);
        if (result.IsValid)
        {
            state.SelectedTemplateId = result.EntityId;
            state.TemplateCreateModalOpen = false;
            SyncTemplateDraftFromSelection(context.World, state);
            // The status reads DraftTemplateName after SyncTemplateDraftFromSelection has run, so
            // it shows whatever name that call leaves in the draft.
            SetStatus(state, $"Created formation template: {state.DraftTemplateName}");
        }
        else
        {
            state.WarnModalOpen = true;
            state.WarnModalMessage = result.FailureReason;
            state.TemplateCreateModalOpen = false;
        }

        Reload(context, ctx.ConnectionId);
    }

    private void CancelCreateTemplate(IFeatureContext context, CommandContext ctx)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        state.TemplateCreateModalOpen = false;
        Reload(context, ctx.ConnectionId);
    }

    /// <summary>
    /// The formation id comes from the payload's "formationEntityId" property, else from the
    /// payload parsed as a whole, else Invalid, which clears the selection.
    /// </summary>
    private void SelectFormation(IFeatureContext context, CommandContext ctx, object? payload)
    {
        EntityId formationEntityId = UiPayloadParser.TryGetEntityIdProperty(payload, "formationEntityId")
            ?? UiPayloadParser.TryParseEntityId(payload)
            ?? EntityId.Invalid;
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        state.SelectedFormationId = formationEntityId;
        // Selecting a formation clears the location selection, which SelectOobLocation also does
        // in reverse; the selected element is left as it was.
        state.SelectedOobLocationId = EntityId.Invalid;
        SyncFormationDraftFromSelection(context.World, state);
        Reload(context, ctx.ConnectionId);
    }

    private void SelectOobLocation(IFeatureContext context, CommandContext ctx, object? payload)
    {
        // A payload without "rootEntityId" gives Invalid, which clears the location along with the
        // formation and element selections below.
        EntityId locationEntityId = UiPayloadParser.TryGetEntityIdProperty(payload, "rootEntityId")
            ?? EntityId.Invalid;

        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        state.SelectedOobLocationId = locationEntityId;
        state.SelectedFormationId = EntityId.Invalid;
        state.SelectedOobElementId = EntityId.Invalid;
        Reload(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Writes one order-of-battle draft field, chosen by the control id (matched case-sensitively),
    /// from either a text input or a select value. An unknown id only triggers Reload.
    /// </summary>
    private void SetOobField(IFeatureContext context, CommandContext ctx, object? payload)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        string id = UiPayloadParser.TryGetStringProperty(payload, "id") ?? string.Empty;
        string value = UiPayloadParser.TryParseInputValue(payload)
            ?? UiPayloadParser.TryParseSelectValue(payload)
            ?? string.Empty;

        switch (id)
        {
            case "gf_formation_name":
                state.DraftFormationName = value;
                break;
            // Priority changes return through ApplyReplacementFields, skipping the Reload at the
            // end of this method.
            case "gf_oob_priority":
                state.DraftReplacementPriorityText = value;
                ApplyReplacementFields(context, ctx, state);
                return;
            case "gf_parent_select":
                // A numeric select value becomes an EntityId with that number and 0 as its second
                // argument; a non-numeric value such as an empty one clears the parent to Invalid.
                state.DraftParentFormationId = long.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long parentRaw)
                    ? new EntityId(parentRaw, 0)
                    : EntityId.Invalid;
                break;
            case "gf_support_select":
                state.DraftSupportFormationId = long.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long supportRaw)
                    ? new EntityId(supportRaw, 0)
                    : EntityId.Invalid;
                break;
            case "gf_field_position_select":
                // A value that is not a GroundFieldPosition leaves the previous draft position
                // unchanged. Enum.TryParse also accepts plain numbers, so "1" is read as the
                // member with value 1.
                if (Enum.TryParse<GroundFieldPosition>(value, ignoreCase: true, out GroundFieldPosition fieldPosition))
                {
                    state.DraftFieldPosition = fieldPosition;
                }
                break;
        }

        Reload(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Maps each order-of-battle checkbox id to its session flag; unknown ids change nothing but
    /// still reload.
    /// </summary>
    private void ToggleOobFilter(IFeatureContext context, CommandContext ctx, object? payload)
    {
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        string id = UiPayloadParser.TryGetStringProperty(payload, "id") ?? string.Empty;
        bool isChecked = UiPayloadParser.TryParseCheckboxIsChecked(payload) == true;

        switch (id)
        {
            case "gf_include_civilian":
                state.OobIncludeCivilian = isChecked;
                break;
            case "gf_include_support":
                state.OobIncludeSupport = isChecked;
                break;
            case "gf_oob_group_location":
                state.OobGroupByLocation = isChecked;
                break;
            case "gf_oob_show_field_position":
                state.OobShowFieldPosition = isChecked;
                break;
            case "gf_oob_show_elements":
                state.OobShowElements = isChecked;
                break;
            case "gf_oob_show_ships":
                state.OobShowShips = isChecked;
                break;
            case "gf_oob_amount_popup":
                state.OobAmountPopup = isChecked;
                break;
            case "gf_oob_sort_creation":
                state.OobSortCreation = isChecked;
                break;
            // As with the priority field, the replacement checkbox goes through
            // ApplyReplacementFields and returns without the Reload below.
            case "gf_oob_use_replacements":
                state.DraftUseForReplacements = isChecked;
                ApplyReplacementFields(context, ctx, state);
                return;
        }

        Reload(context, ctx.ConnectionId);
    }

    private void SelectOobElement(IFeatureContext context, CommandContext ctx, object? payload)
    {
        // With no grid row selected the element selection becomes Invalid.
        EntityId elementEntityId = UiPayloadParser.TryParseSelectedEntityIdFromDataGridPayload(payload)
            ?? EntityId.Invalid;
        GroundForcesSessionState state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        state.SelectedOobElementId = elementEntityId;
        Reload(context, ctx.ConnectionId);
    }
}

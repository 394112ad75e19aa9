/*
 * Turns Ground Forces screen commands into changes to formations, STO elements and unit series,
 * keeping per-connection selections, drafts and modal flags in the session state. Each handler
 * fetches that state by connection id, validates the selection or payload, then either calls the
 * hierarchy or unit-series system or edits a component in place. It reports the outcome through a
 * status line or a warning modal and ends by reloading the view in Ledger mode. Modal flows work
 * in pairs of calls: an Open handler seeds the draft text, input handlers update it, and Confirm
 * or Cancel closes the modal.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Systems;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

/// <summary>
/// Owns Ground Forces UI rendering and ground-combat view commands.
/// </summary>
internal sealed partial class GroundForcesUiController
{
    /// <summary>
    /// Sends the chosen field position to the hierarchy system, which does the validation. The
    /// success message shows the draft value that was applied, and a rejection shows the system's
    /// own failure reason.
    /// </summary>
    private void ApplyFieldPosition(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var result = _hierarchySystem.SetFieldPosition(context.World, state.SelectedFormationId, state.DraftFieldPosition);
        SetStatus(state, result.IsValid ? $"Field position set to {FormatEnum(state.DraftFieldPosition.ToString())}." : result.FailureReason);
        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    /// <summary>
    /// Flips the Do-Not-Recover flag on the selected formation. A missing entity or one without a
    /// GroundFormation component gets a prompt instead of a change, so a stale selection after a
    /// delete is handled.
    /// </summary>
    private void ToggleDoNotRecover(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var formation = context.World.GetEntity(state.SelectedFormationId);
        if (formation is null || !formation.Has<GroundFormation>())
        {
            SetStatus(state, "Select a formation first.");
            Reload(context, ctx.ConnectionId, NavMode.Ledger);
            return;
        }

        // The flag is changed through the ref returned by Get and then written back with Set, so
        // the stored component carries the new value.
        ref var data = ref formation.Get<GroundFormation>();
        data.DoNotRecover = !data.DoNotRecover;
        formation.Set(data);
        SetStatus(state, data.DoNotRecover ? "Do-Not-Recover enabled." : "Do-Not-Recover cleared.");
        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    /// <summary>
    /// Works like the Do-Not-Recover toggle, but flips ActiveSensorsOn and reports ON or OFF from
    /// the new value.
    /// </summary>
    private void ToggleActiveSensors(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var formation = context.World.GetEntity(state.SelectedFormationId);
        if (formation is null || !formation.Has<GroundFormation>())
        {
            SetStatus(state, "Select a formation first.");
            Reload(context, ctx.ConnectionId, NavMode.Ledger);
            return;
        }

        ref var data = ref formation.Get<GroundFormation>();
        data.ActiveSensorsOn = !data.ActiveSensorsOn;
        formation.Set(data);
        SetStatus(state, data.ActiveSensorsOn ? "Active sensors ON." : "Active sensors OFF.");
        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    /// <summary>
    /// Receives the session state from its caller rather than looking it up. It writes the
    /// replacement settings and sets no status message, even when it returns early because the
    /// selection is stale.
    /// </summary>
    private void ApplyReplacementFields(IFeatureContext context, CommandContext ctx, GroundForcesSessionState state)
    {
        var formation = context.World.GetEntity(state.SelectedFormationId);
        if (formation is null || !formation.Has<GroundFormation>())
        {
            Reload(context, ctx.ConnectionId, NavMode.Ledger);
            return;
        }

        ref var data = ref formation.Get<GroundFormation>();
        // Text that does not parse keeps the previous priority, so typing "abc" changes nothing
        // while "12" stores 12. Parsing uses the invariant culture, so the result does not depend
        // on the server's locale.
        if (int.TryParse(state.DraftReplacementPriorityText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var priority))
        {
            data.ReplacementPriority = priority;
        }

        // The use-for-replacements flag is applied even when the priority text failed to parse.
        data.UseForReplacements = state.DraftUseForReplacements;
        formation.Set(data);
        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    /// <summary>
    /// Parent and support links are validated by the hierarchy system, for example against the
    /// draft target, so these handlers only pass the ids along and report the result.
    /// </summary>
    private void ApplyParent(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var result = _hierarchySystem.AssignParent(context.World, state.SelectedFormationId, state.DraftParentFormationId);
        SetStatus(state, result.IsValid ? "Assigned parent formation." : result.FailureReason);
        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    private void ClearParent(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var result = _hierarchySystem.ClearParent(context.World, state.SelectedFormationId);
        SetStatus(state, result.IsValid ? "Cleared formation hierarchy link." : result.FailureReason);
        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    private void ApplySupport(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var result = _hierarchySystem.AssignSupport(context.World, state.SelectedFormationId, state.DraftSupportFormationId);
        SetStatus(state, result.IsValid ? "Assigned support formation." : result.FailureReason);
        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    private void ClearSupport(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var result = _hierarchySystem.ClearSupport(context.World, state.SelectedFormationId);
        SetStatus(state, result.IsValid ? "Cleared support link." : result.FailureReason);
        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    /// <summary>
    /// Begins the rename flow. Without a selected formation it only reloads and leaves the modal
    /// closed.
    /// </summary>
    private void OpenRenameFormation(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        if (state.SelectedFormationId == EntityId.Invalid)
        {
            Reload(context, ctx.ConnectionId, NavMode.Ledger);
            return;
        }

        // The modal opens prefilled with the current name, trimmed, so the player edits the
        // existing name.
        state.RenameFormationName = ResolveEntityName(context.World, state.SelectedFormationId).Trim();
        state.RenameFormationModalOpen = true;
        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    /// <summary>
    /// Saves each keystroke of the rename input without reloading, so the open modal is not redrawn
    /// while the player types. A payload without an input value clears the draft to an empty
    /// string.
    /// </summary>
    private void SetRenameFormationName(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        state.RenameFormationName = UiPayloadParser.TryParseInputValue(payload) ?? string.Empty;
    }

    /// <summary>
    /// The modal closes on every path out of this method. The reason is shown only for an empty
    /// name or a rejection from the hierarchy system, and a successful rename sets no status
    /// message.
    /// </summary>
    private void ConfirmRenameFormation(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        if (state.SelectedFormationId == EntityId.Invalid)
        {
            state.RenameFormationModalOpen = false;
            Reload(context, ctx.ConnectionId, NavMode.Ledger);
            return;
        }

        // Names are trimmed before the check, so a name of only spaces counts as empty and is
        // refused before the hierarchy system is called.
        var normalizedName = state.RenameFormationName.Trim();
        if (normalizedName.Length == 0)
        {
            state.RenameFormationModalOpen = false;
            SetStatus(state, "Formation name cannot be empty.");
            Reload(context, ctx.ConnectionId, NavMode.Ledger);
            return;
        }

        var result = _hierarchySystem.Rename(context.World, state.SelectedFormationId, normalizedName);
        state.RenameFormationModalOpen = false;
        if (!result.IsValid)
        {
            SetStatus(state, result.FailureReason);
        }

        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    private void CancelRenameFormation(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        state.RenameFormationModalOpen = false;
        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    /// <summary>
    /// The selection is cleared only after a successful delete, so a failed attempt leaves the
    /// formation selected for another try.
    /// </summary>
    private void DeleteFormation(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var result = _hierarchySystem.Delete(context.World, state.SelectedFormationId);
        if (result.IsValid)
        {
            state.SelectedFormationId = EntityId.Invalid;
        }

        SetStatus(state, result.IsValid ? "Deleted formation." : result.FailureReason);
        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    /// <summary>
    /// Scrapping passes the index of the resource registered under "p4x.vendarite" to the hierarchy
    /// system along with the formation. As with delete, the selection is cleared only on success.
    /// </summary>
    private void ScrapFormation(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var vendaRiteIndex = context.Registry.Get<Torlavan.Api.Data.GameResource>().GetIndex("p4x.vendarite");
        var result = _hierarchySystem.Scrap(context.World, state.SelectedFormationId, vendaRiteIndex);
        if (result.IsValid)
        {
            state.SelectedFormationId = EntityId.Invalid;
        }

        SetStatus(state, result.IsValid ? "Scrapped formation." : result.FailureReason);
        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    /// <summary>
    /// A data-grid payload with no readable entity id resets the STO selection to Invalid.
    /// </summary>
    private void SelectStoElement(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var selectedId = UiPayloadParser.TryParseSelectedEntityIdFromDataGridPayload(payload) ?? EntityId.Invalid;
        state.SelectedStoElementId = selectedId;
        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    /// <summary>
    /// Sets the targeting mode on the selected STO element. The checks come in order: a selection
    /// must exist, the select value must name a StoTargetingMode, and the entity must still carry a
    /// GroundFormationElement.
    /// </summary>
    private void SetStoTargetingMode(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        if (state.SelectedStoElementId == EntityId.Invalid)
        {
            SetStatus(state, "Select an STO element first.");
            Reload(context, ctx.ConnectionId, NavMode.Ledger);
            return;
        }

        var rawValue = UiPayloadParser.TryParseSelectValue(payload) ?? string.Empty;
        // Matching ignores case, so "nearest" and "Nearest" name the same member if that member
        // exists. An unknown or empty value reloads without any message.
        if (!Enum.TryParse<StoTargetingMode>(rawValue, ignoreCase: true, out var targetingMode))
        {
            Reload(context, ctx.ConnectionId, NavMode.Ledger);
            return;
        }

        var selectedElement = context.World.GetEntity(state.SelectedStoElementId);
        if (selectedElement is null || !selectedElement.Has<GroundFormationElement>())
        {
            SetStatus(state, "The selected STO element is no longer available.");
            Reload(context, ctx.ConnectionId, NavMode.Ledger);
            return;
        }

        // The mode is assigned through the ref returned by Get.
        ref var element = ref selectedElement.Get<GroundFormationElement>();
        element.StoTargetSelection = targetingMode;
        SetStatus(state, "Updated STO targeting mode.");
        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    /// <summary>
    /// The typed text goes into the draft before it is parsed, so invalid input stays visible after
    /// the reload. A payload with no input value keeps the previous draft.
    /// </summary>
    private void SetStoFireDistribution(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        state.DraftStoFireDistributionText = UiPayloadParser.TryParseInputValue(payload) ?? state.DraftStoFireDistributionText;
        // Only text that TryParsePositiveInt accepts reaches the element. Rejected text, and text
        // typed with no STO element selected, changes nothing and shows no message.
        if (!TryParsePositiveInt(state.DraftStoFireDistributionText, out var weaponsPerTarget))
        {
            Reload(context, ctx.ConnectionId, NavMode.Ledger);
            return;
        }

        if (state.SelectedStoElementId == EntityId.Invalid)
        {
            Reload(context, ctx.ConnectionId, NavMode.Ledger);
            return;
        }

        var selectedElement = context.World.GetEntity(state.SelectedStoElementId);
        if (selectedElement is null || !selectedElement.Has<GroundFormationElement>())
        {
            SetStatus(state, "The selected STO element is no longer available.");
            Reload(context, ctx.ConnectionId, NavMode.Ledger);
            return;
        }

        // The parsed count is stored as StoFiringDistribution, which the status message calls
        // weapons-per-target.
        ref var element = ref selectedElement.Get<GroundFormationElement>();
        element.StoFiringDistribution = weaponsPerTarget;
        SetStatus(state, "Updated STO weapons-per-target.");
        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    /// <summary>
    /// Handles clicks in the series tree. All three series selections are reset first, so only the
    /// clicked node kind stays selected, and an unknown or missing kind clears all of them.
    /// </summary>
    private void SelectSeriesNode(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var kind = UiPayloadParser.TryGetStringProperty(payload, "kind") ?? string.Empty;
        var entityId = UiPayloadParser.TryGetEntityIdProperty(payload, "entityId") ?? EntityId.Invalid;
        state.SelectedSeriesEntityId = EntityId.Invalid;
        state.SelectedSeriesLinkEntityId = EntityId.Invalid;
        state.SelectedSeriesReadoutClassId = EntityId.Invalid;
        if (kind == "series")
        {
            state.SelectedSeriesEntityId = entityId;
        }
        else if (kind == "link")
        {
            state.SelectedSeriesLinkEntityId = entityId;
            // Selecting a series member also shows its class in the readout, taken from the link's
            // ClassDefEntityId. If the link entity is gone, the link stays selected but the
            // readout stays empty.
            var linkEntity = context.World.GetEntity(entityId);
            if (linkEntity is not null && linkEntity.Has<GroundUnitSeriesClassLink>())
            {
                state.SelectedSeriesReadoutClassId = linkEntity.Get<GroundUnitSeriesClassLink>().ClassDefEntityId;
            }
        }

        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    /// <summary>
    /// Sets only the readout class and keeps the selected series, so a class can be inspected and
    /// then added to that series with the context Add command.
    /// </summary>
    private void SelectUnassignedClass(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var classId = UiPayloadParser.TryGetEntityIdProperty(payload, "classId") ?? EntityId.Invalid;
        state.SelectedSeriesReadoutClassId = classId;
        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    /// <summary>
    /// Context-menu Add needs a series selected on the left. Problems here appear in the warning
    /// modal instead of the status line, and this also applies to failures returned by AssignClass.
    /// </summary>
    private void SeriesContextAdd(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var classId = UiPayloadParser.TryGetEntityIdProperty(payload, "classId") ?? EntityId.Invalid;
        if (state.SelectedSeriesEntityId == EntityId.Invalid)
        {
            state.WarnModalOpen = true;
            state.WarnModalMessage = "Select a series on the left, then use Add to assign the class to it.";
            Reload(context, ctx.ConnectionId, NavMode.Ledger);
            return;
        }

        var result = _unitSeriesSystem.AssignClass(context.World, state.SelectedSeriesEntityId, classId);
        if (!result.IsValid)
        {
            state.WarnModalOpen = true;
            state.WarnModalMessage = result.FailureReason;
        }
        else
        {
            SetStatus(state, "Added class to series.");
        }

        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    /// <summary>
    /// The link to remove comes from the payload, not the session selection. The link selection is
    /// cleared only after a successful removal, so it never points at a link this handler removed.
    /// </summary>
    private void SeriesContextRemove(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var linkId = UiPayloadParser.TryGetEntityIdProperty(payload, "linkId") ?? EntityId.Invalid;
        var result = _unitSeriesSystem.RemoveLink(context.World, linkId);
        if (!result.IsValid)
        {
            state.WarnModalOpen = true;
            state.WarnModalMessage = result.FailureReason;
        }
        else
        {
            state.SelectedSeriesLinkEntityId = EntityId.Invalid;
            SetStatus(state, "Removed class from series.");
        }

        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    /// <summary>
    /// Both series text inputs are sent to this handler, and the payload's "id" property decides
    /// which draft gets the value. Input from any other id is ignored, but the view still reloads.
    /// </summary>
    private void SetSeriesField(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var fieldId = UiPayloadParser.TryGetStringProperty(payload, "id") ?? string.Empty;
        var value = UiPayloadParser.TryParseInputValue(payload) ?? string.Empty;

        switch (fieldId)
        {
            case "gf_new_series_name":
                state.DraftSeriesName = value;
                break;
            case "gf_rename_series_name":
                state.DraftRenameSeriesName = value;
                break;
        }

        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    /// <summary>
    /// Each time the create modal opens, the draft is reset to "New Series" and any earlier draft
    /// is dropped.
    /// </summary>
    private void OpenCreateSeries(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        state.SeriesCreateModalOpen = true;
        state.DraftSeriesName = "New Series";
        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    /// <summary>
    /// The series is created for the race of the connection's viewer. On success the new series
    /// becomes the selected series.
    /// </summary>
    private void ConfirmCreateSeries(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var viewerRaceId = ResolveViewerRaceId(context.World, ctx.ConnectionId);
        var result = _unitSeriesSystem.CreateSeries(context.World, viewerRaceId, state.DraftSeriesName);
        if (result.IsValid)
        {
            state.SelectedSeriesEntityId = result.EntityId;
            state.SeriesCreateModalOpen = false;
            SetStatus(state, $"Created unit series: {state.DraftSeriesName}");
        }
        else
        {
            // On failure the create modal closes and the warning modal opens, so only one of them
            // is shown.
            state.WarnModalOpen = true;
            state.WarnModalMessage = result.FailureReason;
            state.SeriesCreateModalOpen = false;
        }

        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    private void CancelCreateSeries(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        state.SeriesCreateModalOpen = false;
        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    /// <summary>
    /// The rename draft starts as the entity's current name and is not trimmed, unlike the
    /// formation rename flow.
    /// </summary>
    private void OpenRenameSeries(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        if (state.SelectedSeriesEntityId == EntityId.Invalid)
        {
            state.WarnModalOpen = true;
            state.WarnModalMessage = "Select a unit series to rename.";
            Reload(context, ctx.ConnectionId, NavMode.Ledger);
            return;
        }

        state.SeriesRenameModalOpen = true;
        state.DraftRenameSeriesName = ResolveEntityName(context.World, state.SelectedSeriesEntityId);
        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    /// <summary>
    /// The selected series id is passed without a local check, so RenameSeries must reject an
    /// Invalid id on its own. Either way the rename modal closes.
    /// </summary>
    private void ConfirmRenameSeries(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var result = _unitSeriesSystem.RenameSeries(context.World, state.SelectedSeriesEntityId, state.DraftRenameSeriesName);
        if (result.IsValid)
        {
            state.SeriesRenameModalOpen = false;
            SetStatus(state, $"Renamed unit series: {state.DraftRenameSeriesName}");
        }
        else
        {
            state.WarnModalOpen = true;
            state.WarnModalMessage = result.FailureReason;
            state.SeriesRenameModalOpen = false;
        }

        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    private void CancelRenameSeries(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        state.SeriesRenameModalOpen = false;
        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    private void OpenDeleteSeries(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        if (state.SelectedSeriesEntityId == EntityId.Invalid)
        {
            state.WarnModalOpen = true;
            state.WarnModalMessage = "Select a unit series to delete.";
            Reload(context, ctx.ConnectionId, NavMode.Ledger);
            return;
        }

        state.SeriesDeleteModalOpen = true;
        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    /// <summary>
    /// The delete modal closes whatever the result. On success both the series and link selections
    /// are cleared, since the link may have belonged to the deleted series, while the readout class
    /// is kept.
    /// </summary>
    private void ConfirmDeleteSeries(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var result = _unitSeriesSystem.DeleteSeries(context.World, state.SelectedSeriesEntityId);
        state.SeriesDeleteModalOpen = false;
        if (result.IsValid)
        {
            state.SelectedSeriesEntityId = EntityId.Invalid;
            state.SelectedSeriesLinkEntityId = EntityId.Invalid;
            SetStatus(state, "Deleted unit series.");
        }
        else
        {
            state.WarnModalOpen = true;
            state.WarnModalMessage = result.FailureReason;
        }

        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    private void CancelDeleteSeries(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        state.SeriesDeleteModalOpen = false;
        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    /// <summary>
    /// Handles drag-and-drop in the series tree. The source kind decides the operation: a class is
    /// assigned to a series or at a member's slot, and a member link is moved within or between
    /// series.
    /// </summary>
    private void SeriesAssignOrMove(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        ResolveViewerRaceId(context.World, ctx.ConnectionId);
        // A payload that cannot be read is ignored silently. No warning modal opens, because a
        // drop that cannot be read gives no series, class or member to name in a message.
        if (!TryReadSeriesMovePayload(payload, out var sourceKind, out var sourceId, out var targetKind, out var targetId))
        {
            Reload(context, ctx.ConnectionId, NavMode.Ledger);
            return;
        }

        GroundUnitDesignResult result;
        if (sourceKind == "class")
        {
            if (targetKind == "series")
            {
                // Ids from the payload become EntityId values with 0 as the second argument. For a
                // drop onto a series header, AssignClass decides where the class is placed.
                result = _unitSeriesSystem.AssignClass(context.World, new EntityId(targetId, 0), new EntityId(sourceId, 0));
            }
            else if (targetKind == "link")
            {
                // Dropping onto a member resolves that member's series and slot index, so the
                // class is placed at that position. A link that cannot be resolved returns Invalid
                // and produces the same prompt as a drop onto nothing.
                var (slotSeriesId, slotIndex) = ResolveLinkSlot(context.World, new EntityId(targetId, 0));
                result = slotSeriesId == EntityId.Invalid
                    ? GroundUnitDesignResult.Invalid("Drop the class onto a series or one of its members.")
                    : _unitSeriesSystem.AssignClassAtSlot(context.World, slotSeriesId, new EntityId(sourceId, 0), slotIndex);
            }
            else
            {
                result = GroundUnitDesignResult.Invalid("Drop the class onto a series or one of its members.");
            }
        }
        else if (sourceKind == "link")
        {
            var selectedLinkId = new EntityId(sourceId, 0);
            EntityId targetSeriesId;
            int targetSlotIndex;
            switch (targetKind)
            {
                case "series":
                    (targetSeriesId, targetSlotIndex) = (new EntityId(targetId, 0), int.MaxValue);
                    break;
                case "link":
                    (targetSeriesId, targetSlotIndex) = ResolveLinkSlot(context.World, new EntityId(targetId, 0));
                    break;
                default:
                    (targetSeriesId, targetSlotIndex) = (EntityId.Invalid, 0);
                    break;
            }
            result = targetSeriesId == EntityId.Invalid
                ? GroundUnitDesignResult.Invalid("Drop the member onto a series or one of its members.")
                : _unitSeriesSystem.MoveLink(context.World, selectedLinkId, targetSeriesId, targetSlotIndex);
        }
        else
        {
            result = GroundUnitDesignResult.Invalid("Only unit classes or series members may be dropped here.");
        }

        // Every operation reports through the same path: a failure opens the warning modal with
        // the system's reason, and success sets one status line.
        if (!result.IsValid)
        {
            state.WarnModalOpen = true;
            state.WarnModalMessage = result.FailureReason;
        }
        else
        {
            SetStatus(state, "Updated unit series.");
        }

        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    /// <summary>
    /// Handles dragging a member out of the series tree. Only a "link" source is accepted, and any
    /// target in the payload is ignored.
    /// </summary>
    private void SeriesUnassign(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        if (!TryReadSeriesMovePayload(payload, out var sourceKind, out var sourceId, out _, out _) || sourceKind != "link")
        {
            Reload(context, ctx.ConnectionId, NavMode.Ledger);
            return;
        }

        var selectedLinkId = new EntityId(sourceId, 0);
        var result = _unitSeriesSystem.RemoveLink(context.World, selectedLinkId);
        if (!result.IsValid)
        {
            state.WarnModalOpen = true;
            state.WarnModalMessage = result.FailureReason;
        }
        else
        {
            SetStatus(state, "Removed class from series.");
        }

        Reload(context, ctx.ConnectionId, NavMode.Ledger);
    }

    /// <summary>
    /// Reads the "nodeId" and "targetId" string properties of a JSON object payload and turns each
    /// into a node kind and numeric id. All outputs are set to empty or zero first, so a caller
    /// that only checks the return value still sees defined values.
    /// </summary>
    private static bool TryReadSeriesMovePayload(
        object payload,
        out string sourceKind,
        out long sourceId,
        out string targetKind,
        out long targetId)
    {
        sourceKind = string.Empty;
        sourceId = 0;
        targetKind = string.Empty;
        targetId = 0;

        // Payloads that are not a JsonElement object fail straight away, including null and
        // already-converted values.
        if (payload is not System.Text.Json.JsonElement element ||
            element.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return false;
        }

        // A property that is missing or not a string becomes null here, and TryParseSeriesNodeId
        // is then left to reject it.
        var sourceToken = element.TryGetProperty("nodeId", out var sourceNode) && sourceNode.ValueKind == System.Text.Json.JsonValueKind.String
            ? sourceNode.GetString()
            : null;
        var targetToken = element.TryGetProperty("targetId", out var targetNode) && targetNode.ValueKind == System.Text.Json.JsonValueKind.String
            ? targetNode.GetString()
            : null;

        if (!TryParseSeriesNodeId(sourceToken, out sourceKind, out sourceId))
        {
            return false;
        }

        // The source must parse, but the target may be missing or blank. In that case the method
        // returns true with an empty targetKind and zero targetId, which lets the unassign handler
        // accept a drop onto empty space.
        return string.IsNullOrWhiteSpace(targetToken) || TryParseSeriesNodeId(targetToken, out targetKind, out targetId);
    }
}

/*
 * Handles the ground forces window's commands for one client connection at a time. Each handler
 * reads that connection's state object from GroundCombatFeature and changes its draft or selection
 * fields. Unit design handlers mostly call NormalizeUnitDraft next. Almost every handler ends in
 * Reload, which clones the widget asset, normalizes the state, fills the layout and pushes the
 * whole view again, so a change reaches the client only after a Reload. Unit classes are built
 * through _unitDesignSystem and formation templates through _templateSystem. Results come back as
 * a toast, the warning modal or the status text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Events;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Systems;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

internal sealed partial class GroundForcesUiController
{
    /// <summary>
    /// Rebuilds the window from the stored state and sends it to one connection. The navigation
    /// call always passes NavMode.ForceRefresh, so the client redraws even when the asset id is the
    /// one already shown.
    /// </summary>
    internal void Reload(IFeatureContext context, string connectionId, NavMode mode = NavMode.Replace)
    {
        var defn = context.Assets.Get<Torlavan.Api.UI.Serialization.WidgetDefinition>(AssetId);
        // If the asset is missing, a warning is logged and nothing is sent, so the client keeps
        // whatever view it had.
        if (defn == null)
        {
            context.Logger.Warn("GroundForces", "Missing UI asset: " + AssetId);
            return;
        }

        // The layout is filled on a clone, not on the definition returned by the asset store, so
        // each reload starts again from the asset's own content.
        var cloned = WidgetUtils.CloneWidget(defn);
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(connectionId);
        var viewerRaceId = ResolveViewerRaceId(context.World, connectionId);
        // The race selection defaults to the viewer's race. This also covers a selection reset to
        // Invalid: SelectRace stores Invalid for unparsable input, and the next Reload turns it
        // back into the viewer's race.
        if (state.SelectedRaceId == EntityId.Invalid)
            state.SelectedRaceId = viewerRaceId;
        // Normalizing uses the selected race, which can differ from the viewer's race. The layout
        // gets both, so it can tell the race being viewed from the race doing the viewing.
        NormalizeState(context, state, state.SelectedRaceId);
        PopulateLayout(cloned, context, connectionId, state, viewerRaceId);
        context.Navigation.NavigateTo(connectionId, AssetId, Torlavan.Api.UI.ViewType.Window, cloned, NavMode.ForceRefresh);
    }

    /// <summary>
    /// Opens or closes the window, keyed on the state's IsOpen flag.
    /// </summary>
    private void Toggle(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        if (state.IsOpen)
        {
            // Closing returns the client to the default world view before the connection is marked
            // closed.
            StaticScreenNavigator.NavigateToDefaultWorldView(context, ctx);
            GroundCombatFeature.MarkGroundForcesClosed(ctx.ConnectionId);
            return;
        }

        // Opening clears any other static screen's state and records the current Space Master mode
        // before the first Reload, so the layout is built with the up-to-date mode.
        StaticScreenNavigator.ClearState(ctx.ConnectionId);
        SpaceMasterModeState.Update(ctx.ConnectionId, IsSmModeActive(ctx));
        Reload(context, ctx.ConnectionId, NavMode.Push);
        // IsOpen is set after Reload and without checking its outcome, so it is true even if
        // Reload returned early because the asset was missing.
        state.IsOpen = true;
    }

    /// <summary>
    /// After a hot reload that succeeded, every connection whose window is open is rebuilt from the
    /// new asset. A reload with an error is only logged, and open windows keep their current
    /// content.
    /// </summary>
    private void OnHotReload(IFeatureContext context, HotReloadEvent evt)
    {
        if (!string.IsNullOrWhiteSpace(evt.Error))
        {
            context.Logger.Warn("GroundForces", evt.Error);
            return;
        }

        foreach (var kvp in GroundCombatFeature.GroundForcesStateByConnection)
        {
            if (!kvp.Value.IsOpen)
                continue;
            Reload(context, kvp.Key);
        }
    }

    private void SelectTab(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // A missing or unparsable tabIndex falls back to the first tab.
        var tabIndex = UiPayloadParser.TryGetInt32Property(payload, "tabIndex") ?? 0;
        // The index is kept in the range 0 to 5: a payload of 9 selects tab 5, and -2 selects tab
        // 0.
        state.SelectedTabIndex = Math.Clamp(tabIndex, 0, 5);
        Reload(context, ctx.ConnectionId);
    }

    private void SelectRace(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var value = UiPayloadParser.TryParseSelectValue(payload);
        // A value that does not parse as a long stores Invalid, which Reload then replaces with
        // the viewer's race.
        state.SelectedRaceId = long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var raceId)
            ? new EntityId(raceId)
            : EntityId.Invalid;
        Reload(context, ctx.ConnectionId);
    }

    private void SelectBaseType(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var rowId = ResolveDataGridRowId(payload);
        // Only row ids that match a defined GroundUnitBaseType value are taken. Any other id
        // leaves the previous base type in place, but the draft is still normalized and the view
        // reloaded.
        if (rowId.HasValue && Enum.IsDefined(typeof(GroundUnitBaseType), rowId.Value))
            state.DraftBaseType = (GroundUnitBaseType)rowId.Value;

        NormalizeUnitDraft(context, state, ResolveViewerRaceId(context.World, ctx.ConnectionId));
        Reload(context, ctx.ConnectionId);
    }

    private void SelectArmour(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var rowId = ResolveDataGridRowId(payload);
        // Any row id is stored as is, with no range check. NormalizeUnitDraft runs on the draft
        // right after.
        if (rowId.HasValue)
            state.DraftArmourType = rowId.Value;

        NormalizeUnitDraft(context, state, ResolveViewerRaceId(context.World, ctx.ConnectionId));
        Reload(context, ctx.ConnectionId);
    }

    private void SelectComponent(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var selectId = UiPayloadParser.TryGetStringProperty(payload, "id") ?? string.Empty;
        // Maps the select widget's id to a component slot in DraftComponents. Slots 1 to 3 come
        // from these selects. Slot 0 is set only by SelectComponentType.
        var slotIndex = selectId switch
        {
            "gf_component_b" => 1,
            "gf_component_c" => 2,
            "gf_component_d" => 3,
            _ => -1
        };
        // An unrecognized select id returns without normalizing or reloading, so the client gets
        // no refresh.
        if (slotIndex < 0)
            return;

        var value = UiPayloadParser.TryParseSelectValue(payload);
        // An unparsable value stores -1, which marks the slot as empty. Only ids above zero are
        // sent when a unit class is created, so -1 and 0 are both left out.
        state.DraftComponents[slotIndex] = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var componentId)
            ? componentId
            : -1;
        NormalizeUnitDraft(context, state, ResolveViewerRaceId(context.World, ctx.ConnectionId));
        Reload(context, ctx.ConnectionId);
    }

    private void SelectComponentType(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var rowId = ResolveDataGridRowId(payload);
        if (rowId.HasValue)
        {
            // The chosen component type is stored both as the grid selection and as the component
            // in slot 0.
            state.SelectedComponentTypeId = rowId.Value;
            state.DraftComponents[0] = rowId.Value;
        }

        NormalizeUnitDraft(context, state, ResolveViewerRaceId(context.World, ctx.ConnectionId));
        Reload(context, ctx.ConnectionId);
    }

    private void SelectStoWeapon(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // A payload with no usable row id gives Invalid, which clears the weapon choice.
        state.DraftStoWeaponDesignEntityId = ResolveDataGridRowEntityId(payload);
        // Point defence is switched off only when a weapon is chosen and it is not eligible.
        // Clearing the weapon leaves the point defence flag as it was.
        if (state.DraftStoWeaponDesignEntityId != EntityId.Invalid
            && !IsPointDefenceEligibleWeapon(context.World, state.DraftStoWeaponDesignEntityId))
        {
            state.DraftPointDefence = false;
        }
        NormalizeUnitDraft(context, state, ResolveViewerRaceId(context.World, ctx.ConnectionId));
        Reload(context, ctx.ConnectionId);
    }

    private void ToggleCapability(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var capabilityId = UiPayloadParser.TryGetInt32Property(payload, "capabilityId");
        // A payload without a capability id returns without a reload.
        if (capabilityId == null)
            return;

        // A missing checked state counts as unchecked, so the capability is removed.
        var isChecked = UiPayloadParser.TryParseCheckboxIsChecked(payload) ?? false;
        if (isChecked)
            state.DraftCapabilities.Add(capabilityId.Value);
        else
            state.DraftCapabilities.Remove(capabilityId.Value);

        NormalizeUnitDraft(context, state, ResolveViewerRaceId(context.World, ctx.ConnectionId));
        Reload(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Rebuilds the capability set from a multi-select grid, where id 0 stands for the
    /// no-capability entry and cannot be combined with other ids.
    /// </summary>
    private void SelectCapability(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var viewerRaceId = ResolveViewerRaceId(context.World, ctx.ConnectionId);
        var selectedIds = ResolveDataGridRowIds(payload);
        // The previous set is copied before the draft is cleared, because the copy is needed to
        // tell whether entry 0 was just added.
        var previous = new HashSet<int>(state.DraftCapabilities);
        state.DraftCapabilities.Clear();

        var hadNone = previous.Contains(0);
        // Entry 0 wins only when it is newly picked. For example, going from {3} to a selection of
        // {0, 3} gives {0}. Going from {0} to a selection of {0, 3} fails this test and falls
        // through to the last branch, giving {3}.
        if (selectedIds.Contains(0) && !hadNone)
        {
            state.DraftCapabilities.Add(0);
        }
        else if (selectedIds.Count == 0)
        {
            state.DraftCapabilities.Add(0);
        }
        else
        {
            // Entry 0 is dropped here, so a real capability replaces the no-capability entry.
            foreach (var id in selectedIds.Where(id => id != 0))
                state.DraftCapabilities.Add(id);
        }

        NormalizeUnitDraft(context, state, viewerRaceId);
        Reload(context, ctx.ConnectionId);
    }

    private void ToggleUnitFlag(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var fieldId = UiPayloadParser.TryGetStringProperty(payload, "id") ?? string.Empty;
        var isChecked = UiPayloadParser.TryParseCheckboxIsChecked(payload) ?? false;
        // Unrecognized field ids change nothing, but the view is still reloaded. This handler does
        // not call NormalizeUnitDraft.
        switch (fieldId)
        {
            case "gf_non_combat":
                state.DraftNonCombat = isChecked;
                break;
            case "gf_point_defence":
                state.DraftPointDefence = isChecked;
                break;
            case "gf_include_eccm":
                state.DraftIncludeEccm = isChecked;
                break;
        }

        Reload(context, ctx.ConnectionId);
    }

    private void SetUnitName(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // A missing input value clears the name rather than keeping the old one.
        state.DraftUnitClassName = UiPayloadParser.TryParseInputValue(payload) ?? string.Empty;
        Reload(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Submits the unit draft to the unit design system as a new unit class for the viewer's race.
    /// </summary>
    private void CreateUnitClass(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // A blank name opens the warning modal and does not call the design system.
        if (string.IsNullOrWhiteSpace(state.DraftUnitClassName))
        {
            state.WarnModalOpen = true;
            state.WarnModalMessage = "Enter a name for the unit class before creating it.";
            Reload(context, ctx.ConnectionId);
            return;
        }

        var viewerRaceId = ResolveViewerRaceId(context.World, ctx.ConnectionId);
        var result = _unitDesignSystem.CreateUnitClass(
            context.World,
            context.Registry,
            new GroundUnitDesignRequest(
                viewerRaceId,
                state.DraftUnitClassName,
                state.DraftBaseType,
                state.DraftArmourType,
                state.DraftComponents.Where(componentId => componentId > 0).ToArray(),
                state.DraftCapabilities.OrderBy(id => id).ToArray(),
                state.DraftNonCombat,
                state.DraftPointDefence,
                0,
                state.DraftStoWeaponDesignEntityId,
                state.DraftIncludeEccm));

        // On success the name field is cleared and the new class becomes the template unit class,
        // so the template tab's CreateTemplate uses it by default.
        if (result.IsValid)
        {
            var unitName = state.DraftUnitClassName;
            state.DraftUnitClassName = string.Empty;
            state.SelectedTemplateUnitClassId = result.EntityId;
            context.Network.SendToConnection(ctx.ConnectionId, "Toast.Show", new ToastDto
            {
                Id = $"ground_unit_class_{Guid.NewGuid():N}",
                Severity = "success",
                Title = "Research Project Created",
                Message = unitName + " (" + FormatFloat(result.TotalBp) + " BP)",
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
        }
        else
        {
            // On failure the design system's reason is shown in the warning modal, and the draft
            // is kept so it can be corrected.
            state.WarnModalOpen = true;
            state.WarnModalMessage = result.FailureReason;
        }

        Reload(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Same flow as CreateUnitClass, but it goes through CreateUnitClassInstant and is only allowed
    /// in Space Master mode.
    /// </summary>
    private void SmInstantUnitClass(IFeatureContext context, CommandContext ctx)
    {
        // The mode is refreshed from this command before the check, so a mode change made since
        // the window opened is taken into account.
        SpaceMasterModeState.Update(ctx.ConnectionId, IsSmModeActive(ctx));
        // Outside Space Master mode the view is only reloaded. Nothing is created and no message
        // is shown.
        if (!SpaceMasterModeState.IsSpaceMasterMode(ctx.ConnectionId))
        {
            Reload(context, ctx.ConnectionId);
            return;
        }

        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        if (string.IsNullOrWhiteSpace(state.DraftUnitClassName))
        {
            state.WarnModalOpen = true;
            state.WarnModalMessage = "Enter a name for the unit class before creating it.";
            Reload(context, ctx.ConnectionId);
            return;
        }

        var viewerRaceId = ResolveViewerRaceId(context.World, ctx.ConnectionId);
        var result = _unitDesignSystem.CreateUnitClassInstant(
            context.World,
            context.Registry,
            new GroundUnitDesignRequest(
                viewerRaceId,
                state.DraftUnitClassName,
                state.DraftBaseType,
                state.DraftArmourType,
                state.DraftComponents.Where(componentId => componentId > 0).ToArray(),
                state.DraftCapabilities.OrderBy(id => id).ToArray(),
                state.DraftNonCombat,
                state.DraftPointDefence,
                0,
                state.DraftStoWeaponDesignEntityId,
                state.DraftIncludeEccm));

        if (result.IsValid)
        {
            var unitName = state.DraftUnitClassName;
            state.DraftUnitClassName = string.Empty;
            state.SelectedTemplateUnitClassId = result.EntityId;
            context.Network.SendToConnection(ctx.ConnectionId, "Toast.Show", new ToastDto
            {
                Id = $"ground_unit_instant_{Guid.NewGuid():N}",
                Severity = "spacemaster",
                Title = "Project Instantly Researched",
                Message = unitName + " (" + FormatFloat(result.TotalBp) + " BP)",
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
        }
        else
        {
            state.WarnModalOpen = true;
            state.WarnModalMessage = result.FailureReason;
        }

        Reload(context, ctx.ConnectionId);
    }

    private void DismissWarn(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // Only the open flag is cleared. The message text stays in the state until the next
        // warning overwrites it.
        state.WarnModalOpen = false;
        Reload(context, ctx.ConnectionId);
    }

    private void SelectTemplate(IFeatureContext context, CommandContext ctx, object payload)
    {
        // Reads the id from a data grid selection payload first, then from a plain entity id
        // payload, and uses Invalid if neither is present.
        var templateId = UiPayloadParser.TryParseSelectedEntityIdFromDataGridPayload(payload)
                         ?? UiPayloadParser.TryParseEntityId(payload)
                         ?? EntityId.Invalid;
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        state.SelectedTemplateId = templateId;
        // The template draft fields are synced from the newly selected template before the view is
        // rebuilt.
        SyncTemplateDraftFromSelection(context.World, state);
        Reload(context, ctx.ConnectionId);
    }

    private void SelectUnitType(IFeatureContext context, CommandContext ctx, object payload)
    {
        var unitTypeId = UiPayloadParser.TryParseSelectedEntityIdFromDataGridPayload(payload)
                         ?? UiPayloadParser.TryParseEntityId(payload)
                         ?? EntityId.Invalid;
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // Does not check that the id belongs to an existing entity. An unreadable payload clears
        // the selection to Invalid.
        state.SelectedUnitTypeId = unitTypeId;
        Reload(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Writes SelectedUnitTypeId exactly as SelectUnitType does, so both commands drive the same
    /// selection.
    /// </summary>
    private void SelectTemplateElement(IFeatureContext context, CommandContext ctx, object payload)
    {
        var unitTypeId = UiPayloadParser.TryParseSelectedEntityIdFromDataGridPayload(payload)
                         ?? UiPayloadParser.TryParseEntityId(payload)
                         ?? EntityId.Invalid;
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        state.SelectedUnitTypeId = unitTypeId;
        Reload(context, ctx.ConnectionId);
    }

    private void SelectTemplateUnitClass(IFeatureContext context, CommandContext ctx, object payload)
    {
        var value = UiPayloadParser.TryParseSelectValue(payload);
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // A value that does not parse as a long clears the class to Invalid.
        state.SelectedTemplateUnitClassId = long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var unitClassId)
            ? new EntityId(unitClassId)
            : EntityId.Invalid;
        Reload(context, ctx.ConnectionId);
    }

    private void SetTemplateField(IFeatureContext context, CommandContext ctx, object payload)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var fieldId = UiPayloadParser.TryGetStringProperty(payload, "id") ?? string.Empty;
        // Input box text is read first, then a select value, then an empty string, so one handler
        // serves both text fields and dropdowns.
        var value = UiPayloadParser.TryParseInputValue(payload)
                    ?? UiPayloadParser.TryParseSelectValue(payload)
                    ?? string.Empty;

        switch (fieldId)
        {
            // Values are stored as text here. Unit count and priority are parsed only when
            // CreateTemplate runs.
            case "gf_template_name":
                state.DraftTemplateName = value;
                break;
            case "gf_template_abbreviation":
                state.DraftTemplateAbbreviation = value;
                break;
            case "gf_template_units":
                state.DraftTemplateUnitsText = value;
                break;
            // An unparsable replacement template value stores Invalid, which clears the choice.
            case "gf_replacement_template":
                state.DraftReplacementTemplateId = long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var replacementTemplateId)
                    ? new EntityId(replacementTemplateId)
                    : EntityId.Invalid;
                break;
            case "gf_replacement_priority":
                state.DraftReplacementPriorityText = value;
                break;
            // The new-template dialog fields write into the same draft name and abbreviation as
            // the main template fields.
            case "gf_new_template_name":
                state.DraftTemplateName = value;
                break;
            case "gf_new_template_abbr":
                state.DraftTemplateAbbreviation = value;
                break;
            case "gf_rename_template_name":
                state.RenameTemplateName = value;
                break;
            case "gf_rename_template_abbr":
                state.RenameTemplateAbbr = value;
                break;
            case "gf_copy_template_name":
                state.CopyTemplateName = value;
                break;
            case "gf_copy_template_abbr":
                state.CopyTemplateAbbr = value;
                break;
        }

        Reload(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Builds a formation template for the viewer's race with a single element: the selected unit
    /// class with the parsed unit count.
    /// </summary>
    private void CreateTemplate(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        var viewerRaceId = ResolveViewerRaceId(context.World, ctx.ConnectionId);
        // Errors here go to the status text, not the warning modal. When the count text is
        // rejected, the template system is not called.
        if (!TryParsePositiveInt(state.DraftTemplateUnitsText, out var units))
        {
            SetStatus(state, "Template creation aborted: units must be a positive number.");
            Reload(context, ctx.ConnectionId);
            return;
        }

        var result = _templateSystem.CreateTemplate(
            context.World,
            new GroundFormationTemplateRequest(
                viewerRaceId,
                state.DraftTemplateName,
                state.DraftTemplateAbbreviation,
                0,
                state.DraftReplacementTemplateId,
                ParseIntOrDefault(state.DraftReplacementPriorityText),
                new[]
                {
                    new GroundFormationTemplateElementRequest(state.SelectedTemplateUnitClassId, units)
                }));

        if (result.IsValid)
        {
            // On success the new template becomes the selection, and its draft fields are resynced
            // before the cost is reported in the status text.
            state.SelectedTemplateId = result.EntityId;
            SyncTemplateDraftFromSelection(context.World, state);
            SetStatus(state, "Created formation template (" + FormatFloat(result.TotalBp) + " BP).");
        }
        else
        {
            SetStatus(state, result.FailureReason);
        }

        Reload(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Opens the copy dialog for the selected template, prefilled from that template.
    /// </summary>
    private void OpenCopyTemplate(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // Selecting nothing and selecting an entity without a GroundFormationTemplate component
        // give the same status message.
        if (state.SelectedTemplateId == EntityId.Invalid)
        {
            SetStatus(state, "Select a template to copy.");
            Reload(context, ctx.ConnectionId);
            return;
        }

        var template = context.World.GetEntity(state.SelectedTemplateId);
        if (template == null || !template.Has<GroundFormationTemplate>())
        {
            SetStatus(state, "Select a template to copy.");
            Reload(context, ctx.ConnectionId);
            return;
        }

        state.TemplateCopyModalOpen = true;
        // The default copy name adds " Copy" to the source name: "Garrison" becomes "Garrison
        // Copy".
        state.CopyTemplateName = ResolveEntityName(context.World, state.SelectedTemplateId) + " Copy";
        state.CopyTemplateAbbr = template.Get<GroundFormationTemplate>().Abbreviation.ToString();
        Reload(context, ctx.ConnectionId);
    }

    private void ConfirmCopyTemplate(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // A blank copy name closes the copy dialog and shows the warning modal instead, so the
        // user has to open the dialog again.
        if (string.IsNullOrWhiteSpace(state.CopyTemplateName))
        {
            state.WarnModalOpen = true;
            state.WarnModalMessage = "Enter a name for the copied template.";
            state.TemplateCopyModalOpen = false;
            Reload(context, ctx.ConnectionId);
            return;
        }

        var result = _templateSystem.CopyTemplate(
            context.World,
            state.SelectedTemplateId,
            state.CopyTemplateName,
            state.CopyTemplateAbbr);

        // The dialog is closed whether the copy succeeds or fails. A failure is reported in the
        // status text.
        state.TemplateCopyModalOpen = false;
        if (result.IsValid)
        {
            // The new copy becomes the selected template.
            state.SelectedTemplateId = result.EntityId;
            SyncTemplateDraftFromSelection(context.World, state);
            SetStatus(state, "Copied formation template.");
        }
        else
        {
            SetStatus(state, result.FailureReason);
        }

        Reload(context, ctx.ConnectionId);
    }

    private void CancelCopyTemplate(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // Only the dialog closes. The prefilled name and abbreviation stay in the state until
        // OpenCopyTemplate overwrites them.
        state.TemplateCopyModalOpen = false;
        Reload(context, ctx.ConnectionId);
    }

    /// <summary>
    /// Opens the rename dialog, prefilled with the selected template's current name and
    /// abbreviation.
    /// </summary>
    private void OpenRenameTemplate(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        if (state.SelectedTemplateId == EntityId.Invalid)
        {
            SetStatus(state, "Select a template to rename.");
            Reload(context, ctx.ConnectionId);
            return;
        }

        var template = context.World.GetEntity(state.SelectedTemplateId);
        if (template == null || !template.Has<GroundFormationTemplate>())
        {
            SetStatus(state, "Select a template to rename.");
            Reload(context, ctx.ConnectionId);
            return;
        }

        state.TemplateRenameModalOpen = true;
        state.RenameTemplateName = ResolveEntityName(context.World, state.SelectedTemplateId);
        state.RenameTemplateAbbr = template.Get<GroundFormationTemplate>().Abbreviation.ToString();
        Reload(context, ctx.ConnectionId);
    }

    private void ConfirmRenameTemplate(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // A blank name closes the rename dialog and shows the warning modal instead, so the user
        // has to open the dialog again.
        if (string.IsNullOrWhiteSpace(state.RenameTemplateName))
        {
            state.WarnModalOpen = true;
            state.WarnModalMessage = "Enter a name for the formation template.";
            state.TemplateRenameModalOpen = false;
            Reload(context, ctx.ConnectionId);
            return;
        }

        var result = _templateSystem.RenameTemplate(
            context.World,
            state.SelectedTemplateId,
            state.RenameTemplateName,
            state.RenameTemplateAbbr);

        // The dialog is closed whatever the result. On success the selection stays the same, and
        // its draft fields are resynced to pick up the new name.
        state.TemplateRenameModalOpen = false;
        if (result.IsValid)
        {
            SyncTemplateDraftFromSelection(context.World, state);
            SetStatus(state, "Renamed formation template.");
        }
        else
        {
            SetStatus(state, result.FailureReason);
        }

        Reload(context, ctx.ConnectionId);
    }

    private void CancelRenameTemplate(IFeatureContext context, CommandContext ctx)
    {
        var state = GroundCombatFeature.GetOrCreateGroundForcesState(ctx.ConnectionId);
        // Only the dialog closes, and the typed rename values stay in the state.
        state.TemplateRenameModalOpen = false;
        Reload(context, ctx.ConnectionId);
    }
}

/*
 * Applies research-screen UI events to the research part of a colony-management UI state passed by
 * reference, reading each payload through UiPayloadParser and checking selected ids against world
 * entities. Most selection handlers follow one pattern: an unparsable or unknown id clears the
 * selection, a repeat of the current id clears it so a second click deselects, and any other id is
 * stored with its flag. Lab assignment depends on call order: SetAvailableFacilities records the
 * colony's free labs, then scientist selection and SetAssignedFacilities run the requested count
 * through a caller-supplied clamp delegate. The remaining methods store filter and mode strings,
 * falling back to a default for unknown values, or record facts computed by callers, such as
 * whether the queue has items.
 */
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.Research.Components;
using System.Text.Json;

namespace Torlavan4X.Core.Features.Research;

internal static class ResearchUiStateMutations
{
    /// <summary>
    /// Callers supply the rule that limits a requested lab count for a scientist. It receives the
    /// selected scientist id, which may be EntityId.Invalid when none is selected, and the colony's
    /// free-lab count.
    /// </summary>
    internal delegate int ClampRequestedLabs(IWorld world, EntityId scientistId, int requestedLabCount, int availableLabs);
    /// <summary>
    /// Maps a grid-selected id to a project entity. Returning EntityId.Invalid makes
    /// ApplyContextMenuProjectSelection leave the state untouched.
    /// </summary>
    internal delegate EntityId ResolveProjectEntityId(IWorld world, EntityId selected);

    /// <summary>
    /// Toggles the queue selection. The payload id must name an existing entity carrying
    /// ResearchProjectAssignment, otherwise the selection is cleared. Picking the project that is
    /// already selected also clears it.
    /// </summary>
    internal static void SelectQueueProject(IWorld world, ref ColonyManagementUiStateComponent state, object payload)
    {
        var queuedId = UiPayloadParser.TryParseSelectedEntityIdFromDataGridPayload(payload);
        if (queuedId == null)
        {
            state.Research.SelectedQueueItemId = EntityId.Invalid;
            state.Research.QueueItemSelected = false;
            return;
        }

        var selectedId = queuedId.Value;
        var entity = world.GetEntity(selectedId);
        if (entity == null || !entity.Has<ResearchProjectAssignment>())
        {
            state.Research.SelectedQueueItemId = EntityId.Invalid;
            state.Research.QueueItemSelected = false;
            return;
        }

        // Stores the id the world entity reports rather than the parsed value, so the repeat test
        // below and later lookups use the entity's own id.
        selectedId = entity.Id;

        if (state.Research.SelectedQueueItemId == selectedId)
        {
            state.Research.SelectedQueueItemId = EntityId.Invalid;
            state.Research.QueueItemSelected = false;
            return;
        }

        state.Research.SelectedQueueItemId = selectedId;
        state.Research.QueueItemSelected = true;
    }

    /// <summary>
    /// Works like SelectQueueProject, but a merged-list pick also decides whether the row counts as
    /// deferred. Every clearing path resets both the queue and the deferred selection.
    /// </summary>
    internal static void SelectMergedProject(IWorld world, ref ColonyManagementUiStateComponent state, object payload)
    {
        var queuedId = UiPayloadParser.TryParseSelectedEntityIdFromDataGridPayload(payload);
        if (queuedId == null)
        {
            ClearMergedSelection(ref state);
            return;
        }

        var selectedId = queuedId.Value;
        var entity = world.GetEntity(selectedId);
        if (entity == null || !entity.Has<ResearchProjectAssignment>())
        {
            ClearMergedSelection(ref state);
            return;
        }

        selectedId = entity.Id;
        ref var project = ref entity.Get<ResearchProjectAssignment>();
        // The payload's is_active flag wins when it is present. The lifted ! keeps a missing flag
        // null, so ?? falls back to the project's own IsActive. Example: with no is_active in the
        // payload and IsActive false, isDeferred is true.
        var isDeferred = !UiPayloadParser.TryGetBooleanProperty(payload, "is_active", true) ?? !project.IsActive;

        // The repeat test looks only at the queue id, so re-clicking a project deselects it
        // whatever its deferred state.
        if (state.Research.SelectedQueueItemId == selectedId)
        {
            ClearMergedSelection(ref state);
            return;
        }

        state.Research.SelectedQueueItemId = selectedId;
        state.Research.QueueItemSelected = true;
        // After a merged pick, the deferred id is either this same project or none; a non-deferred
        // pick drops any earlier deferred selection.
        state.Research.SelectedDeferredItemId = isDeferred ? selectedId : EntityId.Invalid;
        state.Research.DeferredItemSelected = isDeferred;
    }

    /// <summary>
    /// The id comes from "id", falling back to "selectedKey"; each design flag is read, from the
    /// grid selection's "row" when there is one, first as required, then as optional, and defaults
    /// to false.
    /// </summary>
    internal static void SelectAvailableProject(ref ColonyManagementUiStateComponent state, object payload)
    {
        // The id is read from the outer payload before payload may be replaced by its row, so only
        // the design flags come from the row.
        var parsedId = UiPayloadParser.TryGetInt32Property(payload, "id", required: true)
            ?? UiPayloadParser.TryGetInt32Property(payload, "selectedKey", required: false);
        if (payload is JsonElement json && UiPayloadParser.TryGetProperty(json, "row", out var row) && row.ValueKind == JsonValueKind.Object)
            payload = row;
        var isComponentDesign = UiPayloadParser.TryGetBooleanProperty(payload, "is_design", required: true)
            ?? UiPayloadParser.TryGetBooleanProperty(payload, "is_design", required: false) ?? false;
        var isOrdnanceDesign = UiPayloadParser.TryGetBooleanProperty(payload, "is_ordnance", required: true)
            ?? UiPayloadParser.TryGetBooleanProperty(payload, "is_ordnance", required: false) ?? false;
        var isTurretDesign = UiPayloadParser.TryGetBooleanProperty(payload, "is_turret", required: true)
            ?? UiPayloadParser.TryGetBooleanProperty(payload, "is_turret", required: false) ?? false;
        var isGroundUnitDesign = UiPayloadParser.TryGetBooleanProperty(payload, "is_ground_unit", required: true)
            ?? UiPayloadParser.TryGetBooleanProperty(payload, "is_ground_unit", required: false) ?? false;

        if (!parsedId.HasValue)
        {
            state.Research.SelectedAvailableProjectId = EntityId.Invalid;
            state.Research.AvailableProjectSelected = false;
            state.Research.SelectedAvailableProjectIsComponentDesign = false;
            state.Research.SelectedAvailableProjectIsOrdnanceDesign = false;
            state.Research.SelectedAvailableProjectIsTurretDesign = false;
            state.Research.SelectedAvailableProjectIsGroundUnitDesign = false;
            return;
        }

        // Deselection needs the same raw id and all four flags to match; the same id with a
        // different design kind switches the selection instead. Example: with id 7 selected as a
        // component design, clicking id 7 with is_design false stores id 7 with that flag false.
        if (state.Research.SelectedAvailableProjectId.Id == parsedId.Value
            && state.Research.SelectedAvailableProjectIsComponentDesign == isComponentDesign
            && state.Research.SelectedAvailableProjectIsOrdnanceDesign == isOrdnanceDesign
            && state.Research.SelectedAvailableProjectIsTurretDesign == isTurretDesign
            && state.Research.SelectedAvailableProjectIsGroundUnitDesign == isGroundUnitDesign)
        {
            state.Research.SelectedAvailableProjectId = EntityId.Invalid;
            state.Research.AvailableProjectSelected = false;
            state.Research.SelectedAvailableProjectIsComponentDesign = false;
            state.Research.SelectedAvailableProjectIsOrdnanceDesign = false;
            state.Research.SelectedAvailableProjectIsTurretDesign = false;
            state.Research.SelectedAvailableProjectIsGroundUnitDesign = false;
            return;
        }

        state.Research.SelectedAvailableProjectId = new EntityId(parsedId.Value);
        state.Research.AvailableProjectSelected = true;
        state.Research.SelectedAvailableProjectIsComponentDesign = isComponentDesign;
        state.Research.SelectedAvailableProjectIsOrdnanceDesign = isOrdnanceDesign;
        state.Research.SelectedAvailableProjectIsTurretDesign = isTurretDesign;
        state.Research.SelectedAvailableProjectIsGroundUnitDesign = isGroundUnitDesign;
    }

    internal static void SetCategoryFilter(IGameRegistry registry, ref ColonyManagementUiStateComponent state, object payload)
    {
        var raw = UiPayloadParser.TryParseInputValue(payload)?.Trim();
        // Blank input, or the "All Fields" entry in any letter case, clears the filter back to the
        // default id.
        if (string.IsNullOrWhiteSpace(raw) || string.Equals(raw, "All Fields", StringComparison.OrdinalIgnoreCase))
        {
            state.Research.SelectedCategoryId = default;
            return;
        }

        // A name the registry resolves is stored as its field id, and unresolved text is stored as
        // typed. NormalizeSelectedCategoryValue later rewrites a value it cannot resolve.
        var fieldHandle = ResearchRegistry.GetFieldHandle(registry, raw);
        state.Research.SelectedCategoryId = (FixedString32)(fieldHandle >= 0
            ? ResearchRegistry.GetFieldId(registry, fieldHandle)
            : raw);
    }

    /// <summary>
    /// An explicit "matching" or "all" (trimmed, any case) sets the flag. Any other value,
    /// including a missing one, flips the current setting.
    /// </summary>
    internal static void SetMatchingScientistsOnly(ref ColonyManagementUiStateComponent state, object payload)
    {
        var raw = UiPayloadParser.TryParseInputValue(payload)?.Trim().ToLowerInvariant();
        if (raw == "matching")
        {
            state.Research.MatchingScientistsOnly = true;
            return;
        }

        if (raw == "all")
        {
            state.Research.MatchingScientistsOnly = false;
            return;
        }

        state.Research.MatchingScientistsOnly = !state.Research.MatchingScientistsOnly;
    }

    internal static void SetFilterMode(ref ColonyManagementUiStateComponent state, object payload)
    {
        var mode = UiPayloadParser.TryParseInputValue(payload)?.Trim().ToLowerInvariant();
        // Only "available" and "completed" are kept; anything else, including null, becomes
        // "available".
        if (mode != "available" && mode != "completed")
        {
            mode = "available";
        }

        state.Research.FilterMode = (FixedString32)mode;
        // Switching lists drops the available-project selection and all four design flags, even
        // when the mode is unchanged.
        state.Research.SelectedAvailableProjectId = EntityId.Invalid;
        state.Research.AvailableProjectSelected = false;
        state.Research.SelectedAvailableProjectIsComponentDesign = false;
        state.Research.SelectedAvailableProjectIsOrdnanceDesign = false;
        state.Research.SelectedAvailableProjectIsTurretDesign = false;
        state.Research.SelectedAvailableProjectIsGroundUnitDesign = false;
    }

    /// <summary>
    /// Accepts a bare JSON number, or an object whose "value" is a number or a numeric string. A
    /// non-JsonElement payload, any other JSON shape, or a negative count leaves AssignFacilities
    /// unchanged.
    /// </summary>
    internal static void SetAssignedFacilities(
        IWorld world,
        ref ColonyManagementUiStateComponent state,
        object payload,
        ClampRequestedLabs clampRequestedLabs)
    {
        int? requestedLabCount = null;
        if (payload is JsonElement requestedLabs)
        {
            if (requestedLabs.ValueKind == JsonValueKind.Number)
            {
                // GetInt32 throws if the number is fractional or outside the Int32 range; strings
                // go through int.TryParse instead.
                requestedLabCount = requestedLabs.GetInt32();
            }
            else if (requestedLabs.ValueKind == JsonValueKind.Object
                && requestedLabs.TryGetProperty("value", out var textProp))
            {
                if (textProp.ValueKind == JsonValueKind.Number)
                {
                    requestedLabCount = textProp.GetInt32();
                }
                else if (textProp.ValueKind == JsonValueKind.String
                    && int.TryParse(textProp.GetString(), out var parsedLabs))
                {
                    requestedLabCount = parsedLabs;
                }
            }
        }

        // Zero is accepted as a request. The clamp gets the currently selected scientist and the
        // stored FacilitiesAvailable.
        if (requestedLabCount.HasValue && requestedLabCount.Value >= 0)
        {
            state.Research.AssignFacilities = clampRequestedLabs(
                world,
                state.Research.SelectedAvailableScientistId,
                requestedLabCount.Value,
                state.Research.FacilitiesAvailable);
        }
    }

    /// <summary>
    /// Selects a scientist, or toggles one off; the scientist must be an entity with
    /// ResearchSpecializationComponent. Every clearing path also zeroes AssignFacilities.
    /// </summary>
    internal static void SelectAvailableScientist(
        IWorld world,
        ref ColonyManagementUiStateComponent state,
        object payload,
        ClampRequestedLabs clampRequestedLabs)
    {
        var queuedId = UiPayloadParser.TryParseSelectedEntityIdFromDataGridPayload(payload);
        if (queuedId == null)
        {
            ClearScientistSelection(ref state);
            return;
        }

        var scientistId = queuedId.Value;
        var entity = world.GetEntity(scientistId);
        if (entity == null || !entity.Has<ResearchSpecializationComponent>())
        {
            ClearScientistSelection(ref state);
            return;
        }

        scientistId = entity.Id;

        if (state.Research.SelectedAvailableScientistId == scientistId)
        {
            ClearScientistSelection(ref state);
            return;
        }

        state.Research.SelectedAvailableScientistId = scientistId;
        state.Research.AvailableScientistSelected = true;

        ref var research = ref entity.Get<ResearchSpecializationComponent>();
        // Negative free labs count as 0 here.
        var availableLabs = Math.Max(0, state.Research.FacilitiesAvailable);
        // A lab count already chosen carries over to the new scientist. Only when none is set does
        // the default become the smaller of MaxLabs and the free labs. Example: 0 assigned, 3 free
        // and MaxLabs 5 give 3, which is then clamped.
        var defaultLabCount = state.Research.AssignFacilities > 0
            ? state.Research.AssignFacilities
            : Math.Min(research.MaxLabs, availableLabs);
        state.Research.AssignFacilities = clampRequestedLabs(world, scientistId, defaultLabCount, availableLabs);
    }

    /// <summary>
    /// Applies the SelectQueueProject toggle pattern to the deferred selection only; the queue
    /// selection is left alone.
    /// </summary>
    internal static void SelectDeferredProject(IWorld world, ref ColonyManagementUiStateComponent state, object payload)
    {
        var queuedId = UiPayloadParser.TryParseSelectedEntityIdFromDataGridPayload(payload);
        if (queuedId == null)
        {
            state.Research.SelectedDeferredItemId = EntityId.Invalid;
            state.Research.DeferredItemSelected = false;
            return;
        }

        var selectedId = queuedId.Value;
        var entity = world.GetEntity(selectedId);
        if (entity == null || !entity.Has<ResearchProjectAssignment>())
        {
            state.Research.SelectedDeferredItemId = EntityId.Invalid;
            state.Research.DeferredItemSelected = false;
            return;
        }

        selectedId = entity.Id;

        if (state.Research.SelectedDeferredItemId == selectedId)
        {
            state.Research.SelectedDeferredItemId = EntityId.Invalid;
            state.Research.DeferredItemSelected = false;
            return;
        }

        state.Research.SelectedDeferredItemId = selectedId;
        state.Research.DeferredItemSelected = true;
    }

    /// <summary>
    /// Never clears or toggles. An unparsable id, or one the resolver maps to EntityId.Invalid,
    /// leaves the state as it was, and a resolved id is always selected.
    /// </summary>
    internal static void ApplyContextMenuProjectSelection(
        IWorld world,
        ref ColonyManagementUiStateComponent state,
        object payload,
        ResolveProjectEntityId resolveProjectEntityId)
    {
        var queuedId = UiPayloadParser.TryParseSelectedEntityIdFromDataGridPayload(payload);
        if (queuedId == null)
        {
            return;
        }

        var selectedProjectId = resolveProjectEntityId(world, queuedId.Value);
        if (selectedProjectId == EntityId.Invalid)
        {
            return;
        }

        state.Research.SelectedQueueItemId = selectedProjectId;
        state.Research.QueueItemSelected = true;
    }

    /// <summary>
    /// Selects an available project without toggling and without unwrapping a "row". Flags missing
    /// from the payload read as false.
    /// </summary>
    internal static void ApplyTechSelection(ref ColonyManagementUiStateComponent state, object payload)
    {
        var parsedId = UiPayloadParser.TryGetInt32Property(payload, "id");
        var isComponentDesign = UiPayloadParser.TryGetBooleanProperty(payload, "is_design") ?? false;
        var isOrdnanceDesign = UiPayloadParser.TryGetBooleanProperty(payload, "is_ordnance") ?? false;
        var isTurretDesign = UiPayloadParser.TryGetBooleanProperty(payload, "is_turret") ?? false;
        var isGroundUnitDesign = UiPayloadParser.TryGetBooleanProperty(payload, "is_ground_unit") ?? false;

        // A payload that is itself a JSON number is taken as the id when no "id" property was
        // found. If TryGetInt32 fails, its out value of 0 is used.
        if (payload is JsonElement djr && !parsedId.HasValue && djr.ValueKind == JsonValueKind.Number)
        {
            djr.TryGetInt32(out var directDataGridId);
            parsedId = directDataGridId;
        }

        // Without an id, the current selection is kept rather than cleared.
        if (!parsedId.HasValue)
        {
            return;
        }

        state.Research.SelectedAvailableProjectId = new EntityId(parsedId.Value);
        state.Research.AvailableProjectSelected = true;
        state.Research.SelectedAvailableProjectIsComponentDesign = isComponentDesign;
        state.Research.SelectedAvailableProjectIsOrdnanceDesign = isOrdnanceDesign;
        state.Research.SelectedAvailableProjectIsTurretDesign = isTurretDesign;
        state.Research.SelectedAvailableProjectIsGroundUnitDesign = isGroundUnitDesign;
    }

    internal static void OpenCancelModal(ref ColonyManagementUiStateComponent state)
    {
        state.Research.CancelConfirmVisible = true;
    }

    internal static void OpenRemoveQueueModal(ref ColonyManagementUiStateComponent state)
    {
        state.Research.RemoveQueueConfirmVisible = true;
    }

    internal static void CloseCancelModal(ref ColonyManagementUiStateComponent state)
    {
        state.Research.CancelConfirmVisible = false;
    }

    internal static void CloseRemoveQueueModal(ref ColonyManagementUiStateComponent state)
    {
        state.Research.RemoveQueueConfirmVisible = false;
    }

    internal static void SetViewMode(ref ColonyManagementUiStateComponent state, object payload)
    {
        var mode = UiPayloadParser.TryParseInputValue(payload)?.Trim().ToLowerInvariant();
        // Unknown or missing values fall back to "population".
        if (mode != "population" && mode != "empire")
        {
            mode = "population";
        }

        state.Research.ViewMode = (FixedString32)mode;
    }

    internal static void SetDisplayMode(ref ColonyManagementUiStateComponent state, object payload)
    {
        var mode = UiPayloadParser.TryParseInputValue(payload)?.Trim().ToLowerInvariant();
        // Unknown or missing values fall back to "normal".
        if (mode != "normal" && mode != "projects_only")
        {
            mode = "normal";
        }

        state.Research.DisplayMode = (FixedString32)mode;
    }

    /// <summary>
    /// Keeps the stored category only when it is non-empty and the registry resolves it to a field
    /// handle. Otherwise it rewrites the state to the literal "All Fields", which SetCategoryFilter
    /// also reads as no filter, and returns that literal.
    /// </summary>
    internal static string NormalizeSelectedCategoryValue(IGameRegistry registry, ref ColonyManagementUiStateComponent state)
    {
        var current = state.Research.SelectedCategoryId.ToString();
        if (!string.IsNullOrEmpty(current) && ResearchRegistry.GetFieldHandle(registry, current) >= 0)
        {
            return current;
        }

        state.Research.SelectedCategoryId = (FixedString32)"All Fields";
        return "All Fields";
    }

    internal static void SetAvailableFacilities(ref ColonyManagementUiStateComponent state, int availableLabs)
    {
        // Negative counts are stored as 0, so values coming from this setter never reach the clamp
        // delegate or the default lab count below zero.
        state.Research.FacilitiesAvailable = Math.Max(0, availableLabs);
    }

    internal static void SetQueueGroupHasItems(ref ColonyManagementUiStateComponent state, bool hasQueueItems)
    {
        state.Research.QueueGroupHasItems = hasQueueItems;
    }

    internal static void SetHasDeferredProjects(ref ColonyManagementUiStateComponent state, bool hasDeferredProjects)
    {
        state.Research.HasDeferredProjects = hasDeferredProjects;
    }

    /// <summary>
    /// On an invalid selection, only the id and the component-design flag are reset; the ordnance,
    /// turret and ground-unit flags keep their values. A valid selection just sets
    /// AvailableProjectSelected again.
    /// </summary>
    internal static void RepairAvailableProjectSelection(ref ColonyManagementUiStateComponent state, bool hasValidSelectedProject)
    {
        if (!hasValidSelectedProject)
        {
            state.Research.SelectedAvailableProjectId = EntityId.Invalid;
            state.Research.SelectedAvailableProjectIsComponentDesign = false;
        }

        state.Research.AvailableProjectSelected = hasValidSelectedProject;
    }

    /// <summary>
    /// Clears both the queue and the deferred selection, because a merged-list pick can set both.
    /// </summary>
    private static void ClearMergedSelection(ref ColonyManagementUiStateComponent state)
    {
        state.Research.SelectedQueueItemId = EntityId.Invalid;
        state.Research.QueueItemSelected = false;
        state.Research.SelectedDeferredItemId = EntityId.Invalid;
        state.Research.DeferredItemSelected = false;
    }

    /// <summary>
    /// Zeroing AssignFacilities makes the next scientist selection use its MaxLabs-based default
    /// instead of carrying over an old count.
    /// </summary>
    private static void ClearScientistSelection(ref ColonyManagementUiStateComponent state)
    {
        state.Research.SelectedAvailableScientistId = EntityId.Invalid;
        state.Research.AvailableScientistSelected = false;
        state.Research.AssignFacilities = 0;
    }
}

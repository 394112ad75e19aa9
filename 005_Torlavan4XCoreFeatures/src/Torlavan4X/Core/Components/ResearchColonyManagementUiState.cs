/*
 * Holds, as plain values, the selection, confirmation-dialog and display-mode state of a colony
 * research management screen. This covers the selected queue item, available project, scientist
 * and deferred item, each with its own selected flag, plus facility counts and three short mode
 * strings.
 */
using Torlavan.Api;

namespace Torlavan4X.Core.Components;

public struct ResearchColonyManagementUiState
{
    public EntityId SelectedQueueItemId;

    public bool QueueItemSelected;

    public EntityId SelectedAvailableProjectId;

    public bool AvailableProjectSelected;

    public bool SelectedAvailableProjectIsComponentDesign;

    public bool SelectedAvailableProjectIsOrdnanceDesign;

    public bool SelectedAvailableProjectIsTurretDesign;

    public bool SelectedAvailableProjectIsGroundUnitDesign;

    public FixedString32 SelectedCategoryId;

    public EntityId SelectedAvailableScientistId;

    public bool AvailableScientistSelected;

    public bool ScientistHasActiveProject;

    public bool MatchingScientistsOnly;

    public int AssignFacilities;

    public int FacilitiesAvailable;

    public EntityId SelectedDeferredItemId;

    public bool DeferredItemSelected;

    public bool HasDeferredProjects;

    public FixedString32 ViewMode;

    public bool CancelConfirmVisible;

    public bool RemoveQueueConfirmVisible;

    public bool QueueGroupHasItems;

    public FixedString32 FilterMode;

    public FixedString32 DisplayMode;

    /// <summary>
    /// All four selection ids start as EntityId.Invalid, and the filter, view and display modes
    /// start as available, population and normal. Every flag starts false and both facility counts
    /// start at 0.
    /// </summary>
    public static ResearchColonyManagementUiState CreateDefault()
    {
        return new ResearchColonyManagementUiState
        {
            SelectedQueueItemId = EntityId.Invalid,
            SelectedAvailableProjectId = EntityId.Invalid,
            SelectedAvailableScientistId = EntityId.Invalid,
            SelectedDeferredItemId = EntityId.Invalid,
            FilterMode = (FixedString32)"available",
            ViewMode = (FixedString32)"population",
            DisplayMode = (FixedString32)"normal"
        };
    }
}

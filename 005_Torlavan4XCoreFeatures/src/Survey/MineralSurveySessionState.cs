/*
 * Holds every setting of one connection's mineral survey screen, with defaults applied at
 * construction: filter panel expanded, habitability colouring on, colony cost text "10", diameter
 * and gravity texts "0", and both selections set to EntityId.Invalid. The threshold entries come
 * from the controller's default factory.
 */
using Torlavan.Api;

namespace Torlavan4X.Core.Features.Survey;

/// <summary>
/// Per-connection session state for the mineral survey screen.
/// </summary>
internal sealed class MineralSurveySessionState
{
    public bool IsOpen { get; set; }
    public long SelectedSystemId { get; set; }
    public bool IsFilterPanelExpanded { get; set; } = true;
    public EntityId SelectedSpeciesId { get; set; } = EntityId.Invalid;
    public Dictionary<string, MineralThresholdState> Thresholds { get; } = MineralSurveyController.CreateDefaultThresholds();
    public bool HabColorEnabled { get; set; } = true;
    public string ColonyCostThresholdText { get; set; } = "10";
    public MineralSurveyFilterMode GasGiantFilter { get; set; }
    public MineralSurveyFilterMode AsteroidFilter { get; set; }
    public bool OmEligibleOnly { get; set; }
    public string MaxDiameterText { get; set; } = "0";
    public string MinGravityText { get; set; } = "0";
    public bool ExcludeHighGravity { get; set; }
    public bool WideView { get; set; }
    public EntityId SelectedBodyId { get; set; } = EntityId.Invalid;
    public string StatusMessage { get; set; } = string.Empty;
    public bool CenterOnSelectedBody { get; set; }
    public bool CenterOnSelectedSystem { get; set; }

    /// <summary>
    /// Restores only the thresholds and the diameter and gravity texts; selections, filters, status
    /// and the open flag keep their values. The dictionary is refilled in place because Thresholds
    /// has no setter.
    /// </summary>
    public void ResetSearchValues()
    {
        Thresholds.Clear();
        foreach (var (mineralKey, threshold) in MineralSurveyController.CreateDefaultThresholds())
        {
            Thresholds[mineralKey] = threshold;
        }

        MaxDiameterText = "0";
        MinGravityText = "0";
    }
}

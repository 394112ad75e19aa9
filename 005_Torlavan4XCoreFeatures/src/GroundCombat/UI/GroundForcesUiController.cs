/*
 * Declares the controller's shared state: four ground-combat system references that the
 * constructor sets once, plus constant identifiers and a maintenance factor.
 */
namespace Torlavan4X.Core.Features.GroundCombat.UI;

internal sealed partial class GroundForcesUiController
{
    private const string AssetId = "ground_forces";
    private readonly Systems.GroundUnitDesignSystem _unitDesignSystem;
    private readonly Systems.GroundFormationTemplateSystem _templateSystem;
    private readonly Systems.GroundFormationHierarchySystem _hierarchySystem;
    private readonly Systems.UnitSeriesSystem _unitSeriesSystem;
    private const string SeriesNodePrefix = "gfseries";
    private const float AnnualMaintenanceFactor = 0.125f;

    /// <summary>
    /// The constructor stores each system exactly as passed, with no null checks. Because the
    /// fields are readonly, they cannot be reassigned after construction.
    /// </summary>
    internal GroundForcesUiController(
        Systems.GroundUnitDesignSystem unitDesignSystem,
        Systems.GroundFormationTemplateSystem templateSystem,
        Systems.GroundFormationHierarchySystem hierarchySystem,
        Systems.UnitSeriesSystem unitSeriesSystem)
    {
        _unitDesignSystem = unitDesignSystem;
        _templateSystem = templateSystem;
        _hierarchySystem = hierarchySystem;
        _unitSeriesSystem = unitSeriesSystem;
    }
}

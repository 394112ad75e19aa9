/*
 * Shipyard validation error codes as string constants; each value spells its constant's name in
 * upper snake case.
 */
namespace Torlavan4X.Core.Features.Shipyard;

/// <summary>Machine-readable validation error codes surfaced to the UI and execution engine.</summary>
public static class ShipyardErrorCodes
{
    /// <summary>
    /// The codes in this group report that a required choice was left empty: population, shipyard,
    /// task, class, target fleet, target admin or ship.
    /// </summary>
    public const string PopulationNotSelected = "POPULATION_NOT_SELECTED";
    public const string ShipyardNotSelected = "SHIPYARD_NOT_SELECTED";
    public const string TaskNotSelected = "TASK_NOT_SELECTED";
    public const string ShipyardShipBased = "SHIPYARD_SHIP_BASED";
    public const string ClassNotSelected = "CLASS_NOT_SELECTED";
    public const string PrototypeComponents = "PROTOTYPE_COMPONENTS";
    public const string TargetFleetNotSelected = "TARGET_FLEET_NOT_SELECTED";
    public const string TargetAdminNotSelected = "TARGET_ADMIN_NOT_SELECTED";
    public const string ShipNameInUse = "SHIP_NAME_IN_USE";
    public const string ShipNotSelected = "SHIP_NOT_SELECTED";
    /// <summary>
    /// Refit codes: the target class matches the current one, the refit costs nothing, or the refit
    /// involves prototype components.
    /// </summary>
    public const string SameRefitClass = "SAME_REFIT_CLASS";
    public const string ZeroRefitCost = "ZERO_REFIT_COST";
    public const string RefitPrototypeComponents = "REFIT_PROTOTYPE_COMPONENTS";
    /// <summary>
    /// Retool and capacity codes: no retool class was chosen, a target capacity is too low, a class
    /// is too large for the yard, or the yard needs a retool first.
    /// </summary>
    public const string RetoolClassNotSelected = "RETOOL_CLASS_NOT_SELECTED";
    public const string TargetCapacityTooLow = "TARGET_CAPACITY_TOO_LOW";
    public const string ShipClassExceedsCapacity = "SHIP_CLASS_EXCEEDS_CAPACITY";
    public const string ShipyardRetoolRequired = "SHIPYARD_RETOOL_REQUIRED";
}

/*
 * Models a shipyard action that waits for a yes or no answer, tied to the connection that raised
 * it, and the outcome of answering it. Five factories build the pending record, one for each
 * confirmation kind. A resolution holds either an error message or the pending record along with
 * whether it was accepted.
 */
using Torlavan.Api;
using Torlavan4X.Core.Features.Shipyard.Components;

namespace Torlavan4X.Core.Features.Shipyard;

/// <summary>
/// Callers should read Accepted and Pending only when IsValid is true.
/// </summary>
internal readonly record struct ShipyardConfirmationResolution(
    bool IsValid,
    bool Accepted,
    PendingShipyardConfirmation Pending,
    string ErrorMessage)
{
    /// <summary>
    /// Builds a failed result: Accepted is false and Pending is the default struct.
    /// </summary>
    public static ShipyardConfirmationResolution Invalid(string errorMessage)
        => new(false, false, default, errorMessage);

    /// <summary>
    /// Builds a successful result, with ErrorMessage set to an empty string rather than null.
    /// </summary>
    public static ShipyardConfirmationResolution Success(PendingShipyardConfirmation pending, bool accepted)
        => new(true, accepted, pending, string.Empty);
}

/// <summary>
/// Which fields carry meaning depends on Kind. Fields the kind does not need are filled with
/// EntityId.Invalid, ShipyardUpgradeType.None or 0.
/// </summary>
internal readonly record struct PendingShipyardConfirmation(
    string ConfirmationId,
    string ConnectionId,
    PendingConfirmationKind Kind,
    EntityId ColonyId,
    EntityId ShipyardId,
    EntityId TaskId,
    ShipyardUpgradeType UpgradeType,
    EntityId RetoolClassId,
    int TargetCapacity,
    string Message)
{
    /// <summary>
    /// Each factory gives the record a new Guid in "N" format, which is 32 hex digits with no
    /// hyphens, so two requests never share a ConfirmationId.
    /// </summary>
    public static PendingShipyardConfirmation CreateDelete(
        string connectionId,
        EntityId colonyId,
        EntityId shipyardId,
        string message)
        => new(
            System.Guid.NewGuid().ToString("N"),
            connectionId,
            PendingConfirmationKind.DeleteShipyard,
            colonyId,
            shipyardId,
            EntityId.Invalid,
            ShipyardUpgradeType.None,
            EntityId.Invalid,
            0,
            message);

    /// <summary>
    /// This is the only kind that sets TaskId.
    /// </summary>
    public static PendingShipyardConfirmation CreateDeleteTask(
        string connectionId,
        EntityId colonyId,
        EntityId shipyardId,
        EntityId taskId,
        string message)
        => new(
            System.Guid.NewGuid().ToString("N"),
            connectionId,
            PendingConfirmationKind.DeleteTask,
            colonyId,
            shipyardId,
            taskId,
            ShipyardUpgradeType.None,
            EntityId.Invalid,
            0,
            message);

    public static PendingShipyardConfirmation CreateCancel(
        string connectionId,
        EntityId colonyId,
        EntityId shipyardId,
        string message)
        => new(
            System.Guid.NewGuid().ToString("N"),
            connectionId,
            PendingConfirmationKind.CancelActivity,
            colonyId,
            shipyardId,
            EntityId.Invalid,
            ShipyardUpgradeType.None,
            EntityId.Invalid,
            0,
            message);

    /// <summary>
    /// This is the only kind that carries an upgrade type, a retool class and a target capacity.
    /// </summary>
    public static PendingShipyardConfirmation CreateOverwrite(
        string connectionId,
        EntityId colonyId,
        EntityId shipyardId,
        ShipyardUpgradeType upgradeType,
        EntityId retoolClassId,
        int targetCapacity,
        string message)
        => new(
            System.Guid.NewGuid().ToString("N"),
            connectionId,
            PendingConfirmationKind.OverwriteActivity,
            colonyId,
            shipyardId,
            EntityId.Invalid,
            upgradeType,
            retoolClassId,
            targetCapacity,
            message);

    /// <summary>
    /// Only the colony and the shipyard are set here, the same as for the delete and cancel kinds.
    /// </summary>
    public static PendingShipyardConfirmation CreateAutoRename(
        string connectionId,
        EntityId colonyId,
        EntityId shipyardId,
        string message)
        => new(
            System.Guid.NewGuid().ToString("N"),
            connectionId,
            PendingConfirmationKind.AutoRename,
            colonyId,
            shipyardId,
            EntityId.Invalid,
            ShipyardUpgradeType.None,
            EntityId.Invalid,
            0,
            message);
}

namespace Torlavan4X.Core.Features.Shipyard;

/// <summary>Kind of pending confirmation dialog.</summary>
internal enum PendingConfirmationKind
{
    /// <summary>
    /// The enum is internal, so only this assembly can create these values or switch on them.
    /// </summary>
    DeleteShipyard,
    DeleteTask,
    CancelActivity,
    OverwriteActivity,
    AutoRename,
}

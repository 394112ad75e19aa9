/*
 * Holds an installation transfer's outcome as an immutable value: success flag, message and amount
 * moved.
 */
namespace Torlavan4X.Core.Features.Ship.Systems;

internal readonly record struct InstallationTransferResult(
    bool Success,
    string Message,
    int TransferAmount)
{
    /// <summary>
    /// Failures always carry a zero transfer amount.
    /// </summary>
    public static InstallationTransferResult Fail(string message) => new(false, message, 0);
    public static InstallationTransferResult Ok(string message, int transferAmount) => new(true, message, transferAmount);
}

/*
 * Carries an ordnance transfer's outcome as a success flag, a message and the amount moved.
 */
namespace Torlavan4X.Core.Features.Ship.Systems;

internal readonly record struct OrdnanceTransferResult(bool Success, string Message, int TransferAmount)
{
    /// <summary>
    /// Failures always report a transfer amount of zero.
    /// </summary>
    public static OrdnanceTransferResult Fail(string message) => new(false, message, 0);

    public static OrdnanceTransferResult Ok(string message, int transferAmount) => new(true, message, transferAmount);
}

/*
 * Immutable success or failure value carrying a message and an amount, created through the two
 * factories below.
 */
namespace Torlavan4X.Core.Features.Ship.Systems;

internal readonly record struct ShipToShipTransferResult(
    bool Success,
    string Message,
    double TransferAmount)
{
    /// <summary>
    /// Failures always carry a zero amount.
    /// </summary>
    public static ShipToShipTransferResult Fail(string message)
        => new(false, message, 0);

    public static ShipToShipTransferResult Ok(string message, double transferAmount)
        => new(true, message, transferAmount);
}

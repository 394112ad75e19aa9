/*
 * Holds the outcome of a colonist transfer as an immutable value (success flag, message and amount
 * moved), usually built through the Fail and Ok factories.
 */
namespace Torlavan4X.Core.Features.Colony;

internal readonly record struct ColonistTransferResult(
    bool Success,
    string Message,
    long TransferAmount)
{
    /// <summary>
    /// A failed result always reports a transfer amount of zero.
    /// </summary>
    public static ColonistTransferResult Fail(string message)
    {
        return new ColonistTransferResult(
            Success: false,
            Message: message,
            TransferAmount: 0);
    }

    public static ColonistTransferResult Ok(
        string message,
        long transferAmount)
    {
        return new ColonistTransferResult(
            Success: true,
            Message: message,
            TransferAmount: transferAmount);
    }
}

/*
 * Carries a cargo transfer's outcome as an immutable value (success flag, message and amount
 * moved), built by two factory methods.
 */
namespace Torlavan4X.Core.Features.Ship.Systems
{
    internal readonly record struct CargoTransferResult(
        bool Success,
        string Message,
        double TransferAmount)
    {
        public static CargoTransferResult Fail(string message)
        {
            // A failure always reports zero transferred.
            return new CargoTransferResult(false, message, 0d);
        }

        public static CargoTransferResult Ok(string message, double transferAmount)
        {
            return new CargoTransferResult(true, message, transferAmount);
        }
    }
}

#nullable enable

namespace Torlavan4X.Core.Features.Ship.Systems;

internal readonly record struct ComponentTransferResult(bool Success, string Message, double TransferAmount)
{
    public static ComponentTransferResult Fail(string message) => new(false, message, 0);
    public static ComponentTransferResult Ok(string message, double transferAmount) => new(true, message, transferAmount);
}

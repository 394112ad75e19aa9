/*
 * Pairs a success flag with a message; Fail sets the flag false, Ok sets it true.
 */
namespace Torlavan4X.Core.Features.Colony;

internal readonly record struct ColonyAbandonmentResult(bool Success, string Message)
{
    public static ColonyAbandonmentResult Fail(string message) => new(false, message);

    public static ColonyAbandonmentResult Ok(string message) => new(true, message);
}

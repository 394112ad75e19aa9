/*
 * Holds the outcome of a colony rename as a success flag, a message and the new name.
 */
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Colony;

internal readonly record struct ColonyRenameResult(bool Success, string Message, FixedString32 RenamedName)
{
    public static ColonyRenameResult Fail(string message) => new(false, message, (FixedString32)"");

    /// <summary>
    /// Takes the name before the message, the reverse of the constructor's order.
    /// </summary>
    public static ColonyRenameResult Ok(FixedString32 renamedName, string message) => new(true, message, renamedName);
}

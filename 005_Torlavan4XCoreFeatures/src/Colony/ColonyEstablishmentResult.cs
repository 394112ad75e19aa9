/*
 * Holds the outcome of trying to set up a colony: a success flag, the colony's id, and a message.
 */
using Torlavan.Api;

namespace Torlavan4X.Core.Features.Colony;

internal readonly record struct ColonyEstablishmentResult(bool Success, EntityId ColonyId, string Message)
{
    /// <summary>
    /// A failure always carries EntityId.Invalid as its colony id.
    /// </summary>
    public static ColonyEstablishmentResult Fail(string message) => new(false, EntityId.Invalid, message);

    public static ColonyEstablishmentResult Ok(EntityId colonyId, string message) => new(true, colonyId, message);
}

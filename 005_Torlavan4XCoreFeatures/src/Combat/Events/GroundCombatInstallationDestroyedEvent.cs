/*
 * Immutable value record for installations lost on a body in ground combat, with count and
 * timestamp.
 */
namespace Torlavan4X.Core.Features.Combat.Events;

public readonly record struct GroundCombatInstallationDestroyedEvent(
    Torlavan.Api.EntityId BodyId,
    string BodyName,
    string InstallationName,
    int LostCount,
    double Timestamp);

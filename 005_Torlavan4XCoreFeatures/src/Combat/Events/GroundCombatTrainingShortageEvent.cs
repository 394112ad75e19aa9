/*
 * Immutable value record naming a body and a short resource, with timestamp.
 */
namespace Torlavan4X.Core.Features.Combat.Events;

public readonly record struct GroundCombatTrainingShortageEvent(
    Torlavan.Api.EntityId BodyId,
    string BodyName,
    string ResourceName,
    double Timestamp);

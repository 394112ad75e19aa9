/*
 * Immutable value record naming a formation destroyed on a body.
 */
using Torlavan.Api;

namespace Torlavan4X.Core.Features.Combat.Events;

public readonly record struct GroundCombatFormationDestroyedEvent(
	EntityId BodyId,
	string BodyName,
	string FormationName,
	double Timestamp);

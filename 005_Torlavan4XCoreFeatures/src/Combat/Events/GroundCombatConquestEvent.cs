/*
 * Immutable value record of a body passing to a new owner; only PreviousOwner may be null.
 */
using Torlavan.Api;

namespace Torlavan4X.Core.Features.Combat.Events;

public readonly record struct GroundCombatConquestEvent(
	EntityId BodyId,
	string BodyName,
	string NewOwner,
	string? PreviousOwner,
	double Timestamp);

/*
 * Immutable value record naming the body and the commander killed there.
 */
using Torlavan.Api;

namespace Torlavan4X.Core.Features.Combat.Events;

public readonly record struct GroundCombatCommanderKilledEvent(
	EntityId BodyId,
	string BodyName,
	EntityId CommanderId,
	string CommanderName,
	double Timestamp);

/*
 * Immutable value record of the casualty count on one body, held as a long.
 */
using Torlavan.Api;

namespace Torlavan4X.Core.Features.Combat.Events;

public readonly record struct GroundCombatPopulationCasualtiesEvent(
	EntityId BodyId,
	string BodyName,
	long Casualties,
	double Timestamp);

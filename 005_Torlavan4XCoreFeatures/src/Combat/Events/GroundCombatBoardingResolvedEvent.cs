/*
 * Immutable value record describing a resolved boarding action against one ship, with value-based
 * equality.
 */
using Torlavan.Api;

namespace Torlavan4X.Core.Features.Combat.Events;

public readonly record struct GroundCombatBoardingResolvedEvent(
	EntityId ShipId,
	string ShipName,
	string FormationName,
	bool Captured,
	double Timestamp);

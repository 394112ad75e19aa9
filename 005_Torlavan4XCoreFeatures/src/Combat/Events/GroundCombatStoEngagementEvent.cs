/*
 * Immutable value record of one weapon's damage against a named target from a body.
 */
using Torlavan.Api;

namespace Torlavan4X.Core.Features.Combat.Events;

public readonly record struct GroundCombatStoEngagementEvent(
	EntityId BodyId,
	string BodyName,
	string TargetName,
	string WeaponName,
	double Damage,
	double Timestamp);

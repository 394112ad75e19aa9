/*
 * Immutable value carrying the hit, decoy-consumed and remaining-miss counts from one impact roll.
 */
using Torlavan4X.Core.Features.Combat.Components;

namespace Torlavan4X.Core.Features.Combat.Systems;

internal readonly record struct MissileImpactRollResult(int Hits, int DecoysConsumed, int MissesRemaining);

/*
 * Immutable value holding a troop capacity amount plus drop and boarding capability flags,
 * compared by value.
 */
namespace Torlavan4X.Core.Features.GroundCombat.Systems;

internal readonly record struct GroundTransportCapacity(
    double TroopCapacity,
    bool DropCapable,
    bool BoardingCapable);

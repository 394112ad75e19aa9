/*
 * Immutable value record of one queued order, compared by all six fields.
 */
namespace Torlavan4X.Core.Features.SystemView;

internal readonly record struct OrderQueueEntry(
    int SequenceIndex,
    long WaypointId,
    string DestinationName,
    string ActionName,
    string Parameters,
    bool IsActive);

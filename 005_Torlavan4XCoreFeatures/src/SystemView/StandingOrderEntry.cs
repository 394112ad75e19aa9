/*
 * Holds one standing order as an immutable value: its entity id, index, integer type codes and
 * flags.
 */
using Torlavan.Api;

namespace Torlavan4X.Core.Features.SystemView;

internal readonly record struct StandingOrderEntry(
    EntityId Id,
    int OrderIndex,
    bool IsConditional,
    int StandingOrderType,
    int ConditionType,
    bool CreateFleetWaypoint);

using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

/// <summary>
/// Marks a fleet whose completed waypoints are appended again to the end of its order list, so the
/// orders repeat in a loop. Removed when too few orders remain to form a loop.
/// </summary>
[ModComponent("torlavan4x.core.cycle_orders")]
public struct CycleOrders : IComponent
{
}

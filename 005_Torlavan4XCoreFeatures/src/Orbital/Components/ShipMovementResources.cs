using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Orbital.Data;

namespace Torlavan4X.Core.Features.Orbital.Components;

/// <summary>
/// The actions a ship has queued, each aimed at a position; the naval organisation screen matches
/// each to the movement order heading nearest that position.
/// </summary>
public struct ShipMovementResources : IComponent
{
    public List<ShipMovementAction> Actions;
}

/// <summary>
/// One queued action: what it does, how it is ordered, where, and its load and unload steps.
/// </summary>
public readonly record struct ShipMovementAction(
    int ActionId,
    ActionOrderType OrderType,
    PositionComponent TargetPosition,
    int OrderIndex,
    int LoadOrder,
    int UnloadOrder);

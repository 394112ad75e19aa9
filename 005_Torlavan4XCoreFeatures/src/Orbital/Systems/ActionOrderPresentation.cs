using Torlavan4X.Core.Features.Orbital.Components;
using Torlavan4X.Core.Features.Orbital.Data;

namespace Torlavan4X.Core.Features.Orbital.Systems;

/// <summary>
/// Names of queued ship actions for the movement list.
/// </summary>
internal static class ActionOrderPresentation
{
    internal static string ResolveActionTypeLabel(ShipMovementAction action) => action.ActionId switch
    {
        ActionIds.Explore => "Explore",
        ActionIds.Orbit => "Orbit",
        _ => $"Action {action.ActionId}"
    };
}

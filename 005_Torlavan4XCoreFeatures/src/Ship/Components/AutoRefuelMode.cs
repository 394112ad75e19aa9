/*
 * Holds one ship's auto-refuel preference as a mod component; the explicit constructor makes the
 * field default to None.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

/// <summary>
/// Per-ship auto-refuel preference.
/// </summary>
[ModComponent("torlavan4x.core.auto_refuel_mode")]
public struct AutoRefuelMode : IComponent
{
    public AutoRefuelModeKind Mode = AutoRefuelModeKind.None;

    public AutoRefuelMode() { }
}

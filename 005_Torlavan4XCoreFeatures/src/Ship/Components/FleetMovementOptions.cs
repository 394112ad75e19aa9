using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

/// <summary>
/// Per-fleet movement option flags (Aurora C#: fleet.UseMaximumSpeed, fleet.AssumeJumpCapable).
/// Attached only when at least one flag differs from default.
/// </summary>
[ModComponent("torlavan4x.core.fleet_movement_options")]
public struct FleetMovementOptions : IComponent
{
    /// <summary>When true, use LastDesignMaximumSpeed for speed calculations.</summary>
    public bool UseMaximumSpeed;

    /// <summary>When true, treat all ships as jump-capable (except those with JumpDrive=None).</summary>
    public bool AssumeJumpCapable;
}

using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

[ModComponent("torlavan4x.core.stabilization_progress")]
public struct StabilizationProgress : IComponent
{
    public double TotalSecondsRequired;
    /// <summary>
    /// Counts down from TotalSecondsRequired. For example, 180 days is 15,552,000 seconds.
    /// </summary>
    public double RemainingSeconds;
    public long JumpPointEntityId; // Stable raw entity ID — EntityId only has the .Raw accessor and Id fields.
}

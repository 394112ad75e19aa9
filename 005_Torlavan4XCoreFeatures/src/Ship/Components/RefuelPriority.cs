using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ship.Components;

/// <summary>
/// Per-ship slot in the refuel queue.
/// </summary>
[ModComponent("torlavan4x.core.refuel_priority")]
public struct RefuelPriority : IComponent
{
    /// <summary>
    /// Used by the field initializer; a default(RefuelPriority) created without the constructor has
    /// Priority 0, not 5.
    /// </summary>
    public const int DefaultPriority = 5;

    public int Priority = DefaultPriority;

    public RefuelPriority() { }
}

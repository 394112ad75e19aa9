/*
 * Holds one flag for a race: whether to auto-assign commanders.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("torlavan4x.core.race_auto_assign")]
public struct RaceAutoAssignComponent : IComponent
{
    public bool AutoAssignCommanders;
}

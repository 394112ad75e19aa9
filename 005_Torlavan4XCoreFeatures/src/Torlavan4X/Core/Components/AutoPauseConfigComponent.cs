/*
 * Stores which auto-pause events are enabled as one combined flag value.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.auto_pause_config")]
public struct AutoPauseConfigComponent : IComponent
{
    public AutoPauseEventType EnabledEvents;
}

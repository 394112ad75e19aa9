/*
 * Tracks whether a session is active and the active scenario id.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.session_lifecycle")]
public struct SessionLifecycleComponent : IComponent
{
    public bool HasActiveSession;
    public FixedString32 ActiveScenarioId;
}

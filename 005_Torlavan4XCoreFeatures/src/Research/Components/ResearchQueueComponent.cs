using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Research.Components;

/// <summary>Queue container for a scientist — belongs on the scientist entity.</summary>
[ModComponent("torlavan4x.core.research_queue")]
public struct ResearchQueueComponent : IComponent
{
    /// <summary>
    /// Per the summary, this should match the entity this component sits on.
    /// </summary>
    public EntityId ScientistId;
    public int QueueSize;
}

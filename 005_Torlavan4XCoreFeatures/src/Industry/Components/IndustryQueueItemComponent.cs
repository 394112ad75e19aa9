using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Race;

namespace Torlavan4X.Core.Features.Industry.Components;

/// <summary>
/// Industry production queue entry. One entity per queued item.
/// </summary>
[ModComponent("torlavan4x.core.industry_queue_item")]
public struct IndustryQueueItemComponent : IComponent
{
    // Parent colony
    public EntityId ColonyId;

    /// <summary>Optional linked ordnance design.</summary>
    public EntityId OrdnanceDesignId;

    /// <summary>Optional linked component design.</summary>
    public EntityId ComponentDesignId;

    /// <summary>Optional linked ship class.</summary>
    public EntityId ShipClassId;

    // Template
    public FixedString128 TemplateId;
    public ProductionCategory ProductionCategory;

    // Quantities
    public int Amount;
    public double CapPercent;

    // Production state
    public double ProgressBp;
    public bool IsPaused;
    public double LastBpApplied;
    public double LastProdRate;
    public double EstimatedCompletionTotalTime;

    // Sort position
    public int QueueIndex;
}

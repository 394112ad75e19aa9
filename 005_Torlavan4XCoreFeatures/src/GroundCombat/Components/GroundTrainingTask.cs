/*
 * Stores one queued ground-formation training job for a race at a population: template and name,
 * queue place, build-point progress, field position and organisation links.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.GroundCombat.Components;

/// <summary>
/// One ground-force training task (SPEC.md Section 20.19 Ground Unit Training).
/// </summary>
[ModComponent("torlavan4x.core.ground_training_task")]
public struct GroundTrainingTask : IComponent
{
    public EntityId RaceEntityId;
    public int PopulationId;
    public EntityId FormationTemplateEntityId;
    public FixedString128 FormationName;
    public int QueueIndex;                  // queue order
    public float TotalBP;
    public double CompletedBP;
    /// <summary>
    /// This value is stored rather than computed, so it must be rewritten whenever CompletedBP
    /// changes; 150 of 600 BP gives 25.
    /// </summary>
    public float TaskPercentage;                // CompletedBP / TotalBP * 100
    public GroundFieldPosition FieldPosition;
    public bool Queued;
    public EntityId OrganizationLinkEntityId;
    public EntityId ParentLinkEntityId;
}

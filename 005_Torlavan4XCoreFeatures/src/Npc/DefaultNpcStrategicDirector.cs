/*
 * Returns one fixed strategic directive for any race, world and time, ignoring all three inputs:
 * consolidation phase, guarded posture, aggression 0.5 and every multiplier at 1.0.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Npc;

/// <summary>Default strategic directive evaluator. Outputs balanced defaults.</summary>
public sealed class DefaultNpcStrategicDirector : INpcStrategicDirector
{
    public StrategicDirectiveComponent Evaluate(EntityId raceEntity, IWorld world, GameTime time)
    {
        // The four industry shares are equal, 0.25 each, and sum to 1.0.
        return new StrategicDirectiveComponent
        {
            Phase = GrandStrategyPhase.Consolidation,
            IndustryWarshipShare = 0.25f,
            IndustryExpansionShare = 0.25f,
            IndustryResearchShare = 0.25f,
            IndustryInfrastructureShare = 0.25f,
            ForceRatioTarget = 1.0f,
            Posture = ThreatPosture.Guarded,
            ActiveDoctrineId = default,
            AggressionLevel = 0.5f,
            ExplorationIntervalMultiplier = 1.0f,
            ExpansionIntervalMultiplier = 1.0f,
            ResearchMultiplier = 1.0f,
            ProductionMultiplier = 1.0f,
            MineralsMultiplier = 1.0f,
        };
    }
}

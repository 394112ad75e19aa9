using Torlavan.Api;
using System.Collections.Generic;
using Torlavan.Api.Modding;
using Torlavan4X.Core;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features;
using Torlavan4X.Core.Features.Colony;
using Torlavan4X.Core.Features.Colony.Components;
using Torlavan4X.Core.Features.Colony.Data;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;

namespace Torlavan4X.Core.Features.Colony.Systems;

/// <summary>
/// Progresses political status points each tick based on species characteristics
/// and environmental conditions. When status points exceed the required threshold,
/// the colony advances to the next political status tier.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.PreUpdate)]
[RunOrder(-85)]
public sealed class PoliticalStatusProgressionSystem : ISystem
{
    /// <summary>
    /// DeltaTime is in seconds; status rates are defined per game day, so elapsed time is scaled by
    /// this value.
    /// </summary>
    private const double SecondsPerDay = 86400.0;
    private const double BaseDailyStatusRate = 1.5;

    public void Update(IWorld world, GameTime time)
    {
        if (time.DeltaTime <= 0)
            return;

        double daysElapsed = time.DeltaTime / SecondsPerDay;
        // A very small positive DeltaTime can still yield a non-positive day count, so this is
        // checked separately.
        if (daysElapsed <= 0)
            return;

        // Changes are buffered and written after ForEach finishes, so components are never set
        // while the query is iterating.
        _pendingUpdates.Clear();

        world.ForEach<ColonyComponent, PoliticalStatusComponent, ColonyUnrestComponent>(
            (colonyId, ref colony, ref status, ref unrest) =>
            {
                // Skip if unrest is active — no progression under unrest.
                if (unrest.UnrestPoints != 0)
                    return;

                // Skip if at max status level (1 = Capital).
                if (status.StatusDefId == 1 || status.NoStatusChange)
                    return;

                // Look up current and next status definitions.
                if (!PoliticalStatusRegistry.TryGetByAuroraId(status.StatusDefId, out var currentDef))
                    return;

                // A definition with no next tier or no point requirement cannot promote, so no
                // points accumulate for it.
                if (currentDef.NextStatusAuroraId <= 0 || currentDef.StatusPointsRequired <= 0)
                    return;

                // Get colony entity for species and body lookups.
                var colonyEntity = world.GetEntity(colonyId);
                if (colonyEntity == null) return;

                // Resolve species for behavioral modifiers.
                var species = PopulationGrowthRules.ResolveSpeciesOrDefault(world, colonyEntity, out _);

                // Calculate daily status rate based on species characteristics.
                double daysRate = BaseDailyStatusRate
                    - (species.Determination + species.Militancy + species.Xenophobia) / 300.0;

                // The three traits summed past 450 give a zero or negative rate; such species
                // never progress rather than losing points.
                if (daysRate <= 0) return;

                // Penalty for high radiation on the colony body.
                var body = PopulationGrowthRules.ResolveColonyBody(world, colonyEntity);
                if (body != null && body.Has<BodyEnvironmentComponent>())
                {
                    double radLevel = body.Get<BodyEnvironmentComponent>().RadiationLevel;
                    if (radLevel > 100.0)
                    {
                        // Radiation above 100 divides the rate proportionally, e.g. radiation 250
                        // gives rate / 2.5; at or below 100 there is no penalty.
                        daysRate /= radLevel / 100.0;
                    }
                }

                // Accumulate status points.
                var updatedStatus = status;
                // Example: rate 0.9 over a 12-hour tick (0.5 days) adds 0.45 points.
                updatedStatus.StatusPoints += daysRate * daysElapsed;

                // Check for promotion.
                if (updatedStatus.StatusPoints > currentDef.StatusPointsRequired)
                {
                    // Points that overshoot the requirement are discarded, not carried into the
                    // next tier; only one tier is gained per tick.
                    updatedStatus.StatusPoints = 0;
                    updatedStatus.StatusDefId = currentDef.NextStatusAuroraId;
                }

                _pendingUpdates.Add((colonyId, updatedStatus));
            });

        for (int i = 0; i < _pendingUpdates.Count; i++)
        {
            var (colonyId, updated) = _pendingUpdates[i];
            var entityRef = world.GetEntity(colonyId);
            entityRef?.Set(updated);
        }
    }

    private readonly List<(EntityId ColonyId, PoliticalStatusComponent Updated)> _pendingUpdates = [];
}

using System;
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
using Torlavan4X.Core.Features.Ship;

namespace Torlavan4X.Core.Features.Colony.Systems;

/// <summary>
/// Calculates ground protection requirements for populated colonies based on
/// population size, species militancy, and the political status's protection multiplier.
/// NPR and capital colonies are exempt from protection requirements.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.PreUpdate)]
[RunOrder(-95)]
public sealed class ProtectionCalculationSystem : ISystem
{
    /// <summary>
    /// A colony must strictly exceed this population before any protection is required.
    /// </summary>
    private const double ProtectionPopulationThreshold = 10_000_000; // 10 million in colonists

    public void Update(IWorld world, GameTime time)
    {
        // Updates are collected during ForEach and applied afterwards, so every visited colony
        // gets a freshly created value each tick.
        _pendingUpdates.Clear();

        world.ForEach<ColonyComponent, PopulationComponent, PoliticalStatusComponent>(
            (colonyId, ref colony, ref population, ref status) =>
            {
                var colonyEntity = world.GetEntity(colonyId);
                if (colonyEntity == null) return;

                // The default value is written for every early exit, which clears requirements
                // from earlier ticks when a colony falls out of scope.
                var protection = ProtectionForces.CreateDefault();

                // Population check.
                double popCount = Math.Max(0, (double)population.Count);
                // A negative population count is clamped to zero here, so it always falls below
                // the threshold.
                if (popCount <= ProtectionPopulationThreshold)
                {
                    _pendingUpdates.Add((colonyId, protection));
                    return;
                }

                // Capital colonies and NPRs are exempt.
                if (colony.IsCapital || IsNpr(world, colony.OwnerRaceId))
                {
                    _pendingUpdates.Add((colonyId, protection));
                    return;
                }

                // Look up political status protection multiplier.
                if (!PoliticalStatusRegistry.TryGetByAuroraId(status.StatusDefId, out var statusDef)
                    || statusDef.ProtectionRequired <= 0)
                {
                    _pendingUpdates.Add((colonyId, protection));
                    return;
                }

                // Resolve species militancy.
                var species = PopulationGrowthRules.ResolveSpeciesOrDefault(world, colonyEntity, out _);

                // Required protection: population / 1M × (militancy / 100) × multiplier.
                double popInMillions = popCount / 1_000_000.0;
                // Example: 20 million colonists, militancy 50 and multiplier 2 give 20 × 0.5 × 2 =
                // 20 required strength.
                protection.RequiredStrength = popInMillions * (species.Militancy / 100.0)
                                              * statusDef.ProtectionRequired;

                // Actual protection: military fleet strength in the same system.
                var systemEntityId = FleetFactory.ResolveSystemEntityId(world, colonyId);
                // If the colony resolves to no system, actual strength keeps its default value.
                if (systemEntityId != EntityId.Invalid)
                {
                    protection.ActualStrength = ForceCalculationSupport.GetMilitaryFleetStrength(
                        world, colony.OwnerRaceId.Id, systemEntityId.Id);
                }

                _pendingUpdates.Add((colonyId, protection));
            });

        for (int i = 0; i < _pendingUpdates.Count; i++)
        {
            var (colonyId, updated) = _pendingUpdates[i];
            var entityRef = world.GetEntity(colonyId);
            entityRef?.Set(updated);
        }
    }

    /// <summary>
    /// Checks if a race is an NPR (not owned by any player).
    /// </summary>
    private static bool IsNpr(IWorld world, EntityId raceId)
    {
        var raceEntity = world.GetEntity(raceId);
        // A race is treated as NPR only if its entity exists, has a RaceComponent and has no
        // owning player; a missing race counts as not NPR.
        return raceEntity != null &&
               raceEntity.Has<RaceComponent>() &&
               raceEntity.Get<RaceComponent>().OwnerPlayerId == EntityId.Invalid;
    }

    private readonly List<(EntityId ColonyId, ProtectionForces Updated)> _pendingUpdates = [];
}

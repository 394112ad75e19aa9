/*
 * Per-race stockpile totals, populations and population-weighted growth are built in two passes,
 * and then one race is chosen to publish. That race is the viewer's race, or else the active race
 * of the first human player's connection. If no race is found, or that race has no stockpile
 * entries, the figures of all races are summed instead. The result replaces the
 * EmpireResourcesComponent on the first game-time entity encountered, unless the amounts and
 * population are effectively unchanged.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.SystemView;

namespace Torlavan4X.Core.Features.Economy.Systems;

/// <summary>
/// Aggregates per-colony stockpiles and population by the colony's owner race and writes
/// representative empire-level resource totals and population to the game-time entity.
/// </summary>
[RunPhase(SystemRunPhase.PostSimulation)]
public class EmpireResourceSyncSystem : ISystem
{
    /// <summary>
    /// The number of resource slots; stockpile handles outside 0–10 are ignored.
    /// </summary>
    private const int ResourceCount = 11;

    /// <summary>
    /// The sum of population times annual growth rate over every colony with an owner race. It is
    /// used only in the all-races fallback.
    /// </summary>
    private double _totalGrowth;

    public void Update(IWorld world, GameTime time)
    {
        // These collections are per-update scratch state and are cleared first, so totals never
        // carry over between updates.
        _aggregation.Clear();
        _populationByRace.Clear();
        _totalGrowth = 0;

        world.ForEach((EntityId _, ref ColonyStockpileComponent stock) =>
        {
            if (stock.ResourceHandle < 0 || stock.ResourceHandle >= ResourceCount) return;

            var colonyRef = world.GetEntity(stock.ColonyId);
            if (colonyRef is null || !colonyRef.Has<ColonyComponent>()) return;

            var colony = colonyRef.Get<ColonyComponent>();
            var raceId = colony.OwnerRaceId;
            // Colonies without an owner race are left out of every total.
            if (raceId == EntityId.Invalid) return;

            if (!_aggregation.TryGetValue(raceId, out var totals))
            {
                totals = new double[ResourceCount];
                _aggregation[raceId] = totals;
            }

            totals[stock.ResourceHandle] += stock.Amount;
        });

        world.ForEach((EntityId entityId, ref PopulationComponent pop) =>
        {
            var entityRef = world.GetEntity(entityId);
            if (entityRef is null || !entityRef.Has<ColonyComponent>()) return;

            var colony = entityRef.Get<ColonyComponent>();
            var raceId = colony.OwnerRaceId;
            if (raceId == EntityId.Invalid) return;

            // The entry is seeded with 0 so that the addition below always has a value to add to.
            if (!_populationByRace.TryGetValue(raceId, out _))
            {
                _populationByRace[raceId] = 0;
            }
            var population = PopulationStatus.GetTotalPopulation(in pop);
            _populationByRace[raceId] += population;

            // Growth is weighted by population: 1,000,000 people at a rate of 0.02 add 20,000 per
            // year.
            var growthRate = PopulationGrowthRules.ComputeAnnualGrowthRate(world, entityRef, population);
            _totalGrowth += population * growthRate;
        });

        var gameTimeEntityId = EntityId.Invalid;
        // This keeps the first game-time entity encountered rather than the lowest Id.
        world.ForEach((EntityId id, ref GameTimeComponent _) =>
        {
            if (gameTimeEntityId == EntityId.Invalid)
                gameTimeEntityId = id;
        });

        if (gameTimeEntityId == EntityId.Invalid) return;

        var gameTimeRef = world.GetEntity(gameTimeEntityId);
        if (gameTimeRef is null) return;

        var representativeRaceId = ResolveRepresentativeActiveRaceId(world);
        double[] repTotals;
        double repPop;
        double repGrowth;

        // The representative race needs its own stockpile entry. A race with population but no
        // stockpiles falls through to the summed totals of all races.
        if (representativeRaceId != EntityId.Invalid && _aggregation.ContainsKey(representativeRaceId))
        {
            repTotals = _aggregation[representativeRaceId];
            repPop = _populationByRace.GetValueOrDefault(representativeRaceId);
            repGrowth = ComputeGrowthForRace(world, representativeRaceId);
        }
        else
        {
            repTotals = new double[ResourceCount];
            foreach (var (_, totals) in _aggregation)
            {
                for (int i = 0; i < ResourceCount; i++)
                    repTotals[i] += totals[i];
            }

            repPop = 0;
            foreach (var (_, pop) in _populationByRace)
                repPop += pop;

            repGrowth = _totalGrowth;
        }

        // A missing component compares as default, so every amount is checked against zero.
        var existing = gameTimeRef.Has<EmpireResourcesComponent>()
            ? gameTimeRef.Get<EmpireResourcesComponent>()
            : default;

        bool resourceChanged = false;
        for (int i = 0; i < ResourceCount; i++)
        {
            if (System.Math.Abs(existing.GetAmount(i) - repTotals[i]) > 1e-9)
            {
                resourceChanged = true;
                break;
            }
        }

        // Population changes under 1.0 combined with amount changes within 1e-9 cause no write. A
        // change in growth alone never triggers one.
        if (!resourceChanged && System.Math.Abs(existing.TotalPopulation - repPop) < 1.0)
            return;

        var updated = default(EmpireResourcesComponent);
        for (int i = 0; i < ResourceCount; i++)
            updated.SetAmount(i, repTotals[i]);
        updated.TotalPopulation = repPop;
        updated.AnnualPopulationGrowth = repGrowth;

        gameTimeRef.Set(updated);
    }

    /// <summary>
    /// Prefers the viewer race id when it is positive and Normalize accepts it. Otherwise it
    /// resolves the active race for the first human player whose last connection id is not blank,
    /// and returns Invalid if there is none.
    /// </summary>
    private static EntityId ResolveRepresentativeActiveRaceId(IWorld world)
    {
        if (SystemViewContext.CurrentViewerRaceId > 0)
        {
            var explicitRaceId = new EntityId(SystemViewContext.CurrentViewerRaceId, 0);
            if (ActiveRaceResolver.Normalize(explicitRaceId) != EntityId.Invalid)
                return explicitRaceId;
        }

        string connectionId = string.Empty;

        world.ForEach((EntityId _, ref PlayerComponent player, ref ConnectionStatusComponent status) =>
        {
            // Once a connection id has been found, later players are ignored.
            if (!string.IsNullOrEmpty(connectionId)) return;
            if (!player.IsHuman) return;

            var id = status.LastConnectionId.ToString();
            if (!string.IsNullOrWhiteSpace(id))
            {
                connectionId = id;
            }
        });

        if (string.IsNullOrWhiteSpace(connectionId)) return EntityId.Invalid;
        return ActiveRaceResolver.GetActiveRaceId(world, connectionId);
    }

    /// <summary>
    /// Re-scans every population with the same weighting as the main loop, restricted to colonies
    /// owned by the given race.
    /// </summary>
    private static double ComputeGrowthForRace(IWorld world, EntityId raceId)
    {
        double totalGrowth = 0;

        world.ForEach((EntityId entityId, ref PopulationComponent pop) =>
        {
            var entityRef = world.GetEntity(entityId);
            if (entityRef is null || !entityRef.Has<ColonyComponent>()) return;
            var colony = entityRef.Get<ColonyComponent>();
            if (colony.OwnerRaceId != raceId) return;

            var population = PopulationStatus.GetTotalPopulation(in pop);
            var growthRate = PopulationGrowthRules.ComputeAnnualGrowthRate(world, entityRef, population);
            totalGrowth += population * growthRate;
        });

        return totalGrowth;
    }

    private readonly Dictionary<EntityId, double[]> _aggregation = new();
    private readonly Dictionary<EntityId, double> _populationByRace = new();
}

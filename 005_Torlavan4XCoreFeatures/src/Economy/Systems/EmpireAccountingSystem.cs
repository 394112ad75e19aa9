/*
 * This totals empire-wide annual mineral production and projected mineral usage over 11 mineral
 * slots, then writes them into the EmpireResourcesComponent on the game-time entity. Deposits that
 * still hold stock and have positive accessibility are first indexed by body. Each populated
 * colony's annual mining rate is then multiplied by the accessibility of every deposit on its
 * body. Usage comes from MineralUsageAggregator, but only when industry templates are loaded.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Mining;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Economy.Components;

namespace Torlavan4X.Core.Features.Economy.Systems;

[ModSystem(SystemGroup.Core)]
[RunPhase(SystemRunPhase.PreSimulation)]
[RunInterval(432000)]
[RunOrder(900)]
public sealed class EmpireAccountingSystem : ISystem
{
    public void Update(IWorld world, GameTime time)
    {
        // A zero or negative delta skips the whole pass.
        if (time.DeltaTime <= 0)
            return;

        var timeEntity = FindGameTimeEntity(world);
        if (timeEntity is null)
            return;

        AggregateMineralRates(world, timeEntity);
    }

    private void AggregateMineralRates(IWorld world, IEntityRef gameTimeEntity)
    {
        // The array index is the mineral id; ids outside 0–10 are dropped in both the production
        // and usage loops.
        var productionTotals = new double[11];
        var usageTotals = new double[11];

        // The index is built once, so each colony looks up its own body's deposits instead of
        // scanning every deposit.
        var depositsByBody = new Dictionary<EntityId, List<(int MineralId, double Accessibility)>>();

        world.ForEach((EntityId _, ref MineralDepositComponent dep) =>
        {
            // Exhausted or inaccessible deposits would contribute nothing, so they are not
            // indexed.
            if (dep.CurrentAmount <= 0 || dep.Accessibility <= 0)
                return;

            if (!depositsByBody.TryGetValue(dep.BodyId, out var deposits))
            {
                deposits = new List<(int, double)>();
                depositsByBody[dep.BodyId] = deposits;
            }
            deposits.Add((dep.MineralId, dep.Accessibility));
        });

        world.ForEach(
            (EntityId colonyId, ref ColonyComponent colony, ref PopulationComponent pop, ref ColonyIndustryCapacityComponent cap) =>
            {
                if (!PopulationStatus.HasPopulation(in pop))
                    return;

                var colonyEntity = world.GetEntity(colonyId);
                double annualMiningRate = GetAnnualMiningRate(world, colonyEntity, in cap);

                if (annualMiningRate <= 0) return;

                // The body key is built from the colony's Id with a zero second part. A colony
                // whose key has no indexed deposits adds no production.
                var bodyId = new EntityId(colonyId.Id, 0);
                if (!depositsByBody.TryGetValue(bodyId, out var deposits)) return;

                foreach ((int mineralId, double accessibility) in deposits)
                {
                    if (mineralId < 0 || mineralId >= 11)
                        continue;

                    // Example: a mining rate of 10 and an accessibility of 0.5 add 5 to that
                    // mineral's total. Two deposits of the same mineral on one body both add.
                    productionTotals[mineralId] += annualMiningRate * accessibility;
                }
            });

        // When templates are null, every usage total stays 0, and the comparison loop below then
        // sets stored usage to 0.
        var templates = IndustryFeature.Templates;
        if (templates is not null)
        {
            world.ForEach(
            (EntityId colonyId, ref ColonyComponent colony, ref PopulationComponent pop) =>
            {
                if (!PopulationStatus.HasPopulation(in pop))
                    return;

                var colonyEntity = world.GetEntity(colonyId);
                var projectedUsage = MineralUsageAggregator.ComputeTotalProjectedUsage(
                    world, colonyId, colonyEntity, templates);

                foreach ((int mineralId, double amount) in projectedUsage)
                {
                    if (mineralId >= 0 && mineralId < 11)
                        usageTotals[mineralId] += amount;
                }
            });
        }

        // Nothing is written when the game-time entity lacks the resource component; this method
        // never creates it.
        if (!gameTimeEntity.Has<EmpireResourcesComponent>())
            return;

        ref var resources = ref gameTimeEntity.Get<EmpireResourcesComponent>();

        bool hasChanges = false;
        // Production and usage for a mineral are both rewritten when either one differs by more
        // than 1e-9. Set is called only if at least one mineral changed.
        for (int m = 0; m < 11; m++)
        {
            if (Math.Abs(resources.GetProduction(m) - productionTotals[m]) > 1e-9 ||
                Math.Abs(resources.GetUsage(m) - usageTotals[m]) > 1e-9)
            {
                resources.SetProduction(m, productionTotals[m]);
                resources.SetUsage(m, usageTotals[m]);
                hasChanges = true;
            }
        }

        if (hasChanges)
            gameTimeEntity.Set(resources);
    }

    /// <summary>
    /// Returns the first positive rate in this order: ColonyProductionRates.MiningRate, then the
    /// capacity's TotalMiningRate. Otherwise it computes a rate from capacity, race rates and
    /// colony modifiers through MiningRateCalculator. A missing entity gives 0.
    /// </summary>
    private static double GetAnnualMiningRate(IWorld world, IEntityRef? colonyEntity, in ColonyIndustryCapacityComponent cap)
    {
        if (colonyEntity is null) return 0;

        if (colonyEntity.Has<ColonyProductionRates>())
        {
            float miningRate = colonyEntity.Get<ColonyProductionRates>().MiningRate;
            if (miningRate > 0f)
                return miningRate;
        }

        if (cap.TotalMiningRate > 0)
            return cap.TotalMiningRate;

        var modifiers = ColonyProductionModifiers.FromEntity(colonyEntity);
        var rates = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colonyEntity);
        var derived = MiningRateCalculator.Calculate(world, colonyEntity, in cap, in rates, in modifiers);
        return derived.TotalRate;
    }

    /// <summary>
    /// Picks the GameTimeComponent entity with the lowest Id, so the choice doesn't depend on
    /// iteration order when several exist; returns null if there are none.
    /// </summary>
    private static IEntityRef? FindGameTimeEntity(IWorld world)
    {
        var gameTimeEntityId = EntityId.Invalid;
        world.ForEach((EntityId id, ref GameTimeComponent _) =>
        {
            if (gameTimeEntityId == EntityId.Invalid || id.Id < gameTimeEntityId.Id)
                gameTimeEntityId = id;
        });

        return gameTimeEntityId == EntityId.Invalid ? null : world.GetEntity(gameTimeEntityId);
    }
}

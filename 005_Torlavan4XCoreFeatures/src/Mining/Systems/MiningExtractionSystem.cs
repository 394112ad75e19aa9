/*
 * Runs mining in fixed 28800-second cycles: game time is accumulated, and once at least one whole
 * cycle has passed, all whole cycles are spent at once. Each such update indexes mineral deposits
 * by body and colony stockpiles by colony and resource handle. It then gathers the colonies with a
 * positive annual mining rate and moves mineral from each reachable deposit into the matching
 * stockpile, writing both amounts back to the world. Finally, a colony with civilian mining
 * complexes whose mined deposits are all emptied in this pass has those complexes turned into
 * tracking stations and mass drivers.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Survey;
using Torlavan4X.Core.Features.Survey.Components;

namespace Torlavan4X.Core.Features.Mining.Systems;

[ModSystem(SystemGroup.Simulation)]
public sealed class MiningExtractionSystem : ISystem
{
    /// <summary>
    /// Length of one extraction cycle in seconds, giving three cycles per 86400 seconds.
    /// </summary>
    private const double SecondsPerCycle = 28800.0;
    /// <summary>
    /// A 365-day year in seconds; annual mining rates are scaled by elapsed / SecondsPerYear.
    /// </summary>
    private const double SecondsPerYear = 31536000.0;
    /// <summary>
    /// Game time not yet spent on a whole cycle, carried across updates so that short frames still
    /// add up.
    /// </summary>
    private double _accumulatedTime;

    public void Update(IWorld world, GameTime time)
    {
        var dt = time.DeltaTime;
        if (dt <= 0)
            return;

        // Example: with 12000 carried and dt 60000, the sum 72000 gives floor(72000 / 28800) = 2
        // cycles, so 57600 seconds are spent and 14400 carry over.
        _accumulatedTime += dt;
        var cycles = Math.Floor(_accumulatedTime / SecondsPerCycle);
        if (cycles <= 0)
            return;

        var elapsed = cycles * SecondsPerCycle;
        _accumulatedTime -= elapsed;
        if (elapsed <= 0)
            return;

        // Built once per run of cycles and used to skip hidden deposits on bodies the owning race
        // has not surveyed.
        var surveyVisibilityIndex = SurveyVisibilityIndex.Build(world);

        // Deposit copies grouped by the body they lie on; the amounts are changed on these copies
        // and written back to the world later.
        var depositsByBody = new Dictionary<EntityId, List<(EntityId Id, MineralDepositComponent Deposit)>>();
        world.ForEach((EntityId id, ref MineralDepositComponent dep) =>
        {
            if (!depositsByBody.TryGetValue(dep.BodyId, out var list))
            {
                list = new List<(EntityId, MineralDepositComponent)>();
                depositsByBody[dep.BodyId] = list;
            }

            list.Add((id, dep));
        });

        var stockByColony = new Dictionary<EntityId, Dictionary<int, (EntityId Id, ColonyStockpileComponent Stock)>>();
        world.ForEach((EntityId id, ref ColonyStockpileComponent stock) =>
        {
            // The stockpile is passed by ref, so this snapshot of the amount before extraction is
            // stored on the component itself, and the copy indexed below carries it.
            stock.LastAmount = stock.Amount;
            if (!stockByColony.TryGetValue(stock.ColonyId, out var byHandle))
            {
                byHandle = new Dictionary<int, (EntityId, ColonyStockpileComponent)>();
                stockByColony[stock.ColonyId] = byHandle;
            }

            // A second stockpile for the same colony and handle replaces the first in this index,
            // so only the last one seen is credited.
            byHandle[stock.ResourceHandle] = (id, stock);
        });

        // One entry per mining colony: body key, owner race, total annual rate, the part of that
        // rate from civilian mining complexes, whether purchase mode is set, and the complex
        // count.
        var colonies = new List<(EntityId BodyId, EntityId OwnerRaceId, double AnnualRate, double CmcAnnualRate, bool HasPurchaseMode, int CmcCount)>();
        world.ForEach((EntityId colonyId, ref ColonyComponent colony, ref ColonyIndustryCapacityComponent cap) =>
        {
            IEntityRef? hostColonyEntityEarly = world.GetEntity(colonyId);
            // A colony is skipped only when it has no population and its stored TotalMiningRate is
            // not positive; either one is enough to go on.
            if (!(hostColonyEntityEarly != null && hostColonyEntityEarly.Has<PopulationComponent>() && PopulationStatus.HasPopulation(hostColonyEntityEarly.Get<PopulationComponent>())) && cap.TotalMiningRate <= 0)
                return;

            IEntityRef? colonyEntity = world.GetEntity(colonyId);
            var annualRate = GetAnnualMiningRate(world, colonyEntity, cap);
            if (annualRate <= 0)
                return;

            var cmcCount = cap.CivilianMiningComplexCount + cap.ExCivilianMiningComplexCount;
            double cmcAnnualRate = 0;
            var hasPurchaseMode = false;
            // The civilian complex share is worked out only for colonies that have such complexes.
            if (cmcCount > 0 && colonyEntity != null)
            {
                var breakdown = GetMiningBreakdown(world, colonyEntity, cap);
                cmcAnnualRate = breakdown.CmcRate + breakdown.ExCmcRate;
                hasPurchaseMode = colonyEntity.Has<CivilianMiningPurchaseMode>();
            }

            // The key has the second part of the id set to 0, as Normalize does for the owner
            // race.
            colonies.Add((new EntityId(colonyId.Id, 0), Normalize(colony.OwnerRaceId), annualRate, cmcAnnualRate, hasPurchaseMode, cmcCount));
        });

        // Second pass for tagged colonies with civilian mining complexes: colonies that have
        // population, or that the first pass already listed, are skipped, and the rate comes
        // straight from the full breakdown.
        world.ForEach((EntityId colonyId, ref ColonyComponent colony, ref ColonyIndustryCapacityComponent cap, ref CmcColonyTag _) =>
        {
            var cmcCount = cap.CivilianMiningComplexCount + cap.ExCivilianMiningComplexCount;
            if (cmcCount <= 0)
                return;

            var colonyKey = new EntityId(colonyId.Id, 0);
            if (colonies.Exists(c => c.BodyId == colonyKey))
                return;

            IEntityRef? colonyEntity = world.GetEntity(colonyId);
            if (colonyEntity == null)
                return;

            var hostColonyEntity = world.GetEntity(colonyId);
            if (hostColonyEntity != null && hostColonyEntity.Has<PopulationComponent>() && PopulationStatus.HasPopulation(hostColonyEntity.Get<PopulationComponent>()))
                return;

            var breakdown = GetMiningBreakdown(world, colonyEntity, cap);
            var annualRate = breakdown.TotalRate;
            if (annualRate <= 0)
                return;

            var cmcAnnual = breakdown.CmcRate + breakdown.ExCmcRate;
            var hasPurchaseMode = colonyEntity.Has<CivilianMiningPurchaseMode>();
            colonies.Add((new EntityId(colonyId.Id, 0), Normalize(colony.OwnerRaceId), annualRate, cmcAnnual, hasPurchaseMode, cmcCount));
        });

        // Bodies whose civilian complexes are converted after all extraction is done.
        var cmcOnlyColonies = new List<EntityId>();
        foreach (var c in colonies)
        {
            var (bodyId, ownerRaceId, annualRate, cmcAnnualRate, hasPurchaseMode, cmcCount) = c;
            if (!depositsByBody.TryGetValue(bodyId, out var deposits) || deposits.Count == 0)
                continue;

            if (!stockByColony.TryGetValue(bodyId, out var stocksByHandle))
            {
                stocksByHandle = new Dictionary<int, (EntityId, ColonyStockpileComponent)>();
                stockByColony[bodyId] = stocksByHandle;
            }

            // Share of each extraction not credited to the stockpile. Example: an annual rate of
            // 1000 with a complex rate of 250 and no purchase mode gives 0.25; purchase mode sets
            // it to 0, so everything is credited.
            var cmcFraction = annualRate > 0 && !hasPurchaseMode && cmcAnnualRate > 0
                ? Math.Clamp(cmcAnnualRate / annualRate, 0.0, 1.0)
                : 0.0;

            var depositsDepleted = false;
            foreach (var depositEntry in deposits)
            {
                // Deconstructed into locals, because the amount taken is written to the copy below.
                var (depEntityId, deposit) = depositEntry;
                IEntityRef? depEntity = world.GetEntity(depEntityId);
                // Hidden deposits are mined only once the colony owner's race has surveyed the
                // body.
                if (depEntity != null &&
                    depEntity.Has<MineralHiddenComponent>() &&
                    !surveyVisibilityIndex.HasSurveyedBody(ownerRaceId, deposit.BodyId))
                {
                    continue;
                }

                if (deposit.CurrentAmount <= 0)
                    continue;

                // A missing stockpile for this mineral is created with Amount 0 and indexed, so
                // later deposits of the same mineral add to it.
                if (!stocksByHandle.TryGetValue(deposit.MineralId, out var stockEntry))
                {
                    IEntityRef stockEntity = world.CreateEntity();
                    var stock = new ColonyStockpileComponent
                    {
                        ColonyId = bodyId,
                        ResourceHandle = deposit.MineralId,
                        Amount = 0,
                        Reserve = 0
                    };
                    stockEntity.Set(stock);
                    stockEntry = (stockEntity.Id, stock);
                    stocksByHandle[deposit.MineralId] = stockEntry;
                }

                var stockComponent = stockEntry.Stock;
                var accessibility = Math.Clamp(deposit.Accessibility, 0.0, 1.0);
                // Example: an annual rate of 3650, accessibility 0.5 and one cycle give 3650 * 0.5
                // * 28800 / 31536000 = 1.67 units.
                var potential = annualRate * accessibility * elapsed / SecondsPerYear;
                if (potential <= 0)
                    continue;

                // Extraction is capped at what the deposit holds, so CurrentAmount does not drop
                // below zero here.
                var extracted = potential;
                if (extracted > deposit.CurrentAmount)
                    extracted = deposit.CurrentAmount;

                // The deposit loses the full extracted amount, while the stockpile gains only the
                // share not taken by the complexes.
                var creditedToStockpile = extracted * (1.0 - cmcFraction);
                deposit.CurrentAmount -= extracted;
                // The flag is set when this deposit still holds mineral after extraction.
                if (deposit.CurrentAmount > 0)
                    depositsDepleted = true;
                stockComponent.Amount += creditedToStockpile;

                // The new amounts reach the world only through these writes on the components
                // fetched by ref.
                IEntityRef? depRef = world.GetEntity(depEntityId);
                if (depRef != null && depRef.Has<MineralDepositComponent>())
                    depRef.Get<MineralDepositComponent>().CurrentAmount = deposit.CurrentAmount;

                IEntityRef? stockRef = world.GetEntity(stockEntry.Id);
                if (stockRef != null && stockRef.Has<ColonyStockpileComponent>())
                {
                    ref var stockRefComponent = ref stockRef.Get<ColonyStockpileComponent>();
                    stockRefComponent.Amount = stockComponent.Amount;
                    stockRefComponent.LastAmount = stockComponent.LastAmount;
                }

                // The cached entry is refreshed so that a later deposit of the same mineral builds
                // on the new amount instead of the older copy.
                stockEntry.Stock = stockComponent;
                stocksByHandle[deposit.MineralId] = stockEntry;
            }

            // A colony is added only when no deposit it mined in this pass still holds mineral; a
            // colony with no deposits on its body never reaches this point.
            if (cmcCount > 0 && !depositsDepleted)
                cmcOnlyColonies.Add(bodyId);
        }

        foreach (var cmcColonyId in cmcOnlyColonies)
        {
            var colonyEntityRef = world.GetEntity(cmcColonyId);
            if (colonyEntityRef != null && colonyEntityRef.Has<ColonyIndustryCapacityComponent>())
            {
                ref var cap = ref colonyEntityRef.Get<ColonyIndustryCapacityComponent>();
                if (cap.CivilianMiningComplexCount > 0 || cap.ExCivilianMiningComplexCount > 0)
                {
                    // The combined complex count is added to both tracking stations and mass
                    // drivers, and then both complex counts are zeroed.
                    cap.TrackingStationCount += cap.CivilianMiningComplexCount + cap.ExCivilianMiningComplexCount;
                    cap.MassDriverCount += cap.CivilianMiningComplexCount + cap.ExCivilianMiningComplexCount;
                    cap.CivilianMiningComplexCount = 0;
                    cap.ExCivilianMiningComplexCount = 0;
                    colonyEntityRef.Set(cap);
                }
            }
        }
    }

    /// <summary>
    /// Takes the first rate available: the colony's production rate when positive, then the stored
    /// TotalMiningRate clamped at 0 once rates have been computed, and otherwise a full calculation
    /// from modifiers and race production rates.
    /// </summary>
    private static double GetAnnualMiningRate(IWorld world, IEntityRef colonyEntity, in ColonyIndustryCapacityComponent cap)
    {
        var rates = ColonyProductionRates.FromEntity(colonyEntity);
        if (rates.MiningRate > 0)
            return rates.MiningRate;

        if (MiningRateCalculator.HasComputedRates(cap))
            return Math.Max(0.0, cap.TotalMiningRate);

        var modifiers = ColonyProductionModifiers.FromEntity(colonyEntity);
        var productionRates = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colonyEntity);
        var breakdown = MiningRateCalculator.Calculate(world, colonyEntity, cap, productionRates, modifiers);
        return breakdown.TotalRate;
    }

    /// <summary>
    /// Always runs the full calculation, because callers need the civilian complex parts and not
    /// only the total.
    /// </summary>
    private static MiningRateBreakdown GetMiningBreakdown(IWorld world, IEntityRef colonyEntity, in ColonyIndustryCapacityComponent cap)
    {
        var modifiers = ColonyProductionModifiers.FromEntity(colonyEntity);
        var productionRates = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colonyEntity);
        return MiningRateCalculator.Calculate(world, colonyEntity, cap, productionRates, modifiers);
    }

    /// <summary>
    /// Keeps EntityId.Invalid as it is and otherwise sets the second part of the id to 0.
    /// </summary>
    private static EntityId Normalize(EntityId entityId)
    {
        return entityId == EntityId.Invalid ? EntityId.Invalid : new EntityId(entityId.Id, 0);
    }
}

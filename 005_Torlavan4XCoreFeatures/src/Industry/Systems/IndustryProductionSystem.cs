/*
 * Advances colony industry queues in fixed eight-hour production cycles. Each frame it refreshes
 * every colony's per-factory BP rate and banks elapsed time. Once a whole cycle has built up, it
 * groups queue items by colony, snapshots mineral stockpiles and spends each category's BP on
 * items in queue order. Each item is resolved by TryResolveQueueProject into a cost, category and
 * mineral rates, then limited by its category cap, minerals, conversion sources and race wealth
 * before progress, stockpiles and the ledger change. Finished units become deferred deliveries,
 * applied after the colony loop together with destruction, and then waiting items are promoted
 * into categories that completed a project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Shipyard.Components;

namespace Torlavan4X.Core.Features.Industry.Systems;

/// <summary>
/// Runs in the simulation group with run order 0. The instance carries _accumulatedTime between
/// frames, so production only stays on schedule if the same instance receives every Update.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunOrder(0)]
public sealed class IndustryProductionSystem : ISystem
{
    /// <summary>
    /// Source of template definitions, template handles, and mineral resource handles and names;
    /// every mineral cost rate and every template-based project depends on its lookups.
    /// </summary>
    private readonly IndustryTemplateProvider _templates;
    /// <summary>
    /// Optional; when null, EmitMineralShortageEvent returns at once and shortages are not
    /// reported, while production itself is unaffected.
    /// </summary>
    private readonly IEventBus? _eventBus;
    /// <summary>
    /// 31,536,000 seconds; converts yearly production rates into BP for a batch of cycles, and
    /// per-factory yearly rates into per-second rates.
    /// </summary>
    private const double SecondsPerYear = 365 * 24 * 3600;
    /// <summary>
    /// 28,800 seconds. Production only runs in whole multiples of this span, whatever the frame
    /// length.
    /// </summary>
    private const double SecondsPerCycle = 8 * 3600;
    /// <summary>
    /// These four values are copied unchanged into every mineral shortage event published by
    /// EmitMineralShortageEvent.
    /// </summary>
    private const int ProductionMineralShortageEventTypeId = 101;
    private const string ProductionMineralShortageDescription = "Production Mineral Shortage";
    private const string ProductionMineralShortageBgColor = "#1a1a14";
    private const string ProductionMineralShortageFgColor = "#d3a44a";
    /// <summary>
    /// Seconds of game time not yet spent on a production cycle; it grows each frame and drops by
    /// whole cycles when production runs, so only the remainder below SecondsPerCycle carries over.
    /// </summary>
    private double _accumulatedTime;

    /// <summary>
    /// Legacy template ID for mine construction project.
    /// </summary>
    private const string MineTemplateIdLegacy = "p4x.construction.mine";

    /// <summary>
    /// Current canonical template ID for mine construction project.
    /// </summary>
    private const string MineTemplateIdCanonical = "p4x:construction.mine";

    /// <summary>
    /// Legacy template ID for factory construction project.
    /// </summary>
    private const string FactoryTemplateIdLegacy = "p4x.construction.factory";

    /// <summary>
    /// Current canonical template ID for factory construction project.
    /// </summary>
    private const string FactoryTemplateIdCanonical = "p4x:construction.factory";

    /// <summary>
    /// Legacy template ID for academy construction project.
    /// </summary>
    private const string AcademyTemplateIdLegacy = "p4x.construction.academy";

    /// <summary>
    /// Current canonical template ID for academy construction project.
    /// </summary>
    private const string AcademyTemplateIdCanonical = "p4x:construction.academy";
    private const string ResearchFacilityTemplateId = "p4x.construction.research_facility";

    /// <summary>
    /// Legacy template ID for financial centre construction project.
    /// </summary>
    private const string FinancialCentreTemplateIdLegacy = "p4x.construction.financial_centre";

    /// <summary>
    /// Current canonical template ID for financial centre construction project.
    /// </summary>
    private const string FinancialCentreTemplateIdCanonical = "p4x:construction.financial_centre";

    /// <summary>
    /// eventBus may be omitted, in which case the system still produces but publishes no shortage
    /// events.
    /// </summary>
    public IndustryProductionSystem(IndustryTemplateProvider templates, IEventBus? eventBus = null)
    {
        _templates = templates;
        _eventBus = eventBus;
        _accumulatedTime = 0;
    }

    /// <summary>
    /// Runs every frame. The per-factory rate refresh happens unconditionally; the rest only runs
    /// when at least one whole cycle has built up and some queue item exists. Queue changes inside
    /// the colony loop are written back per item, while destruction, deliveries and promotions run
    /// afterwards in a fixed order.
    /// </summary>
    public void Update(IWorld world, GameTime time)
    {
        var dt = time.DeltaTime;
        // A zero or negative step neither refreshes rates nor accumulates time.
        if (dt <= 0) return;

        // Refreshes BpPerFactoryPerSecond for every colony each frame, before the cycle check, so
        // the value stays current even on frames with no production. Unpopulated colonies get 0,
        // which also disables the factory branch in GetCategoryRatePerYear.
        world.ForEach<ColonyComponent, PopulationComponent, ColonyIndustryCapacityComponent>((EntityId colonyId, ref ColonyComponent _, ref PopulationComponent population, ref ColonyIndustryCapacityComponent cap) =>
        {
            // Same population test as the queue loop, so the factory rate and production stop
            // together for an empty colony.
            if (!PopulationStatus.HasPopulation(in population))
            {
                cap.BpPerFactoryPerSecond = 0;
                return;
            }

            var colonyEntity = world.GetEntity(colonyId);
            var colonyRates = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colonyEntity);
            // Yearly construction rate per factory divided by seconds per year; for example a rate
            // of 10 BP per year gives about 3.17e-7 BP per second. Negative rates clamp to 0.
            cap.BpPerFactoryPerSecond = Math.Max(0, colonyRates.ConstructionRate) / SecondsPerYear;
        });

        // 1. Accumulate time and decide whether production should tick this frame.
        _accumulatedTime += dt;
        // Whole cycles only. Example: with frames of 10,000 s the total reaches 10,000 and 20,000
        // with no production; at 30,000 one cycle runs, dtCycle is 28,800 and 1,200 s carry over.
        // Several cycles in one long frame are spent as a single batch with a larger dtCycle.
        var cycles = Math.Floor(_accumulatedTime / SecondsPerCycle);
        if (cycles <= 0) return;

        var dtCycle = cycles * SecondsPerCycle;
        _accumulatedTime -= dtCycle;

        // 2. Collect queue items by colony and live mineral stockpiles by colony+resource.
        var queueByColony = new Dictionary<EntityId, List<(EntityId Id, IndustryQueueItemComponent Item)>>();
        // Groups every queue item by its ColonyId; the tuple holds the value read here, which
        // later steps change locally and then store back through WriteBackQueueItem.
        world.ForEach<IndustryQueueItemComponent>((EntityId id, ref IndustryQueueItemComponent item) =>
        {
            if (!queueByColony.TryGetValue(item.ColonyId, out var list))
            {
                list = new List<(EntityId, IndustryQueueItemComponent)>();
                queueByColony[item.ColonyId] = list;
            }

            list.Add((id, item));
        });

        // With no queue items the frame ends here after the time has already been consumed, and
        // stockpiles do not get LastAmount updated on this run.
        if (queueByColony.Count == 0) return;

        var resourcesByColony = new Dictionary<EntityId, Dictionary<int, (EntityId EntityId, double Amount, double Reserve)>>();
        // Builds the shared map of stockpile entity, amount and reserve per colony and resource
        // handle. LastAmount is set to the current Amount before any consumption, so it holds the
        // pre-cycle value.
        world.ForEach<ColonyStockpileComponent>((EntityId id, ref ColonyStockpileComponent stock) =>
        {
            stock.LastAmount = stock.Amount;

            if (!resourcesByColony.TryGetValue(stock.ColonyId, out var cMap))
            {
                cMap = new Dictionary<int, (EntityId, double, double)>();
                resourcesByColony[stock.ColonyId] = cMap;
            }

            // A later stockpile with the same colony and handle replaces the earlier entry in the
            // map.
            cMap[stock.ResourceHandle] = (id, stock.Amount, stock.Reserve);
        });

        // Collected during the colony loop and acted on only after it: destroyed queue items,
        // three kinds of deliveries, and per colony the categories whose item finished.
        var toDelete = new List<EntityId>();
        var deferredShipClassDeliveries = new List<DeferredShipClassDelivery>();
        var deferredStockpileDeliveries = new List<DeferredStockpileDelivery>();
        var deferredShipyardDeliveries = new List<DeferredShipyardDelivery>();
        var completedCategoriesByColony = new Dictionary<EntityId, HashSet<ProductionCategory>>();

        // 3. Process each colony's queue.
        world.ForEach<ColonyComponent, PopulationComponent, ColonyIndustryCapacityComponent>((EntityId colonyIdAsKey, ref ColonyComponent _, ref PopulationComponent population, ref ColonyIndustryCapacityComponent cap) =>
        {
            // Queue items are looked up under an id built from this colony's Id with 0 as the
            // second argument, so this key form has to match how ColonyId is stored on queue
            // items.
            var colonyId = new EntityId(colonyIdAsKey.Id, 0);
            if (!queueByColony.TryGetValue(colonyId, out var items) || items.Count == 0) return;

            // Unpopulated colonies keep their queue, but the rate, BP applied and completion
            // estimate of each item are cleared.
            if (!PopulationStatus.HasPopulation(in population))
            {
                ResetQueueItems(world, items);
                return;
            }

            var colonyEntity = world.GetEntity(colonyIdAsKey);
            // The owner race id is normalized before the wealth lookup; without a colony component
            // the lookup gets EntityId.Invalid.
            var ownerRaceId = colonyEntity != null && colonyEntity.Has<ColonyComponent>()
                ? WealthEntityResolver.Normalize(colonyEntity.Get<ColonyComponent>().OwnerRaceId)
                : EntityId.Invalid;
            var wealthEntity = WealthEntityResolver.FindForRace(world, ownerRaceId);
            // Without a wealth entity the balance is double.MaxValue; the wealth limit below also
            // requires a wealth entity, so such colonies are limited only by capacity, minerals
            // and conversion sources.
            var raceWealthBalance = wealthEntity != null && wealthEntity.Has<Economy.Components.WealthComponent>()
                ? wealthEntity.Get<Economy.Components.WealthComponent>().Balance
                : double.MaxValue;
            // A missing or non-positive economic modifier is treated as 1, so the fallback
            // capacity formula is neither zeroed nor negated by it.
            var raceEconomicModifier = wealthEntity != null && wealthEntity.Has<Economy.Components.WealthComponent>()
                ? wealthEntity.Get<Economy.Components.WealthComponent>().EconomicProdModifier
                : 1d;
            if (raceEconomicModifier <= 0d)
            {
                raceEconomicModifier = 1d;
            }
            var colonyRaceRates = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colonyEntity);

            // Each category gets its own yearly BP rate; GetCategoryRatePerYear decides which
            // source supplies it.
            var constructionRatePerYear = GetCategoryRatePerYear(colonyEntity, in cap, in colonyRaceRates, raceEconomicModifier, ProductionCategory.Construction);
            var ordnanceRatePerYear = GetCategoryRatePerYear(colonyEntity, in cap, in colonyRaceRates, raceEconomicModifier, ProductionCategory.Ordnance);
            var fighterRatePerYear = GetCategoryRatePerYear(colonyEntity, in cap, in colonyRaceRates, raceEconomicModifier, ProductionCategory.Fighter);
            var refineryRatePerYear = GetCategoryRatePerYear(colonyEntity, in cap, in colonyRaceRates, raceEconomicModifier, ProductionCategory.Refinery);
            var mspRatePerYear = GetCategoryRatePerYear(colonyEntity, in cap, in colonyRaceRates, raceEconomicModifier, ProductionCategory.Maintenance);
            var groundTrainingRatePerYear = GetCategoryRatePerYear(colonyEntity, in cap, in colonyRaceRates, raceEconomicModifier, ProductionCategory.GroundTraining);

            // Converts yearly rates to this batch: BP = rate × dtCycle / SecondsPerYear. Example:
            // 3,650 BP per year over one 28,800 s cycle gives 3,650 × 28,800 / 31,536,000 ≈ 3.33
            // BP.
            var constructionBpThisCycle = constructionRatePerYear * dtCycle / SecondsPerYear;
            var ordnanceBpThisCycle = ordnanceRatePerYear * dtCycle / SecondsPerYear;
            var fighterBpThisCycle = fighterRatePerYear * dtCycle / SecondsPerYear;
            var refineryBpThisCycle = refineryRatePerYear * dtCycle / SecondsPerYear;
            var mspBpThisCycle = mspRatePerYear * dtCycle / SecondsPerYear;
            var groundTrainingBpThisCycle = groundTrainingRatePerYear * dtCycle / SecondsPerYear;

            // Pools that shrink as items in this colony consume BP; the ...ThisCycle totals stay
            // fixed and serve as the base for each item's CapPercent.
            var remainingConstructionBp = constructionBpThisCycle;
            var remainingOrdnanceBp = ordnanceBpThisCycle;
            var remainingFighterBp = fighterBpThisCycle;
            var remainingRefineryBp = refineryBpThisCycle;
            var remainingMspBp = mspBpThisCycle;
            var remainingGroundTrainingBp = groundTrainingBpThisCycle;

            // With no BP in any pool the colony is skipped entirely, so its items keep the Last*
            // values and estimates from their previous write-back.
            if (remainingConstructionBp <= 0 &&
                remainingOrdnanceBp <= 0 &&
                remainingFighterBp <= 0 &&
                remainingRefineryBp <= 0 &&
                remainingMspBp <= 0 &&
                remainingGroundTrainingBp <= 0)
            {
                return;
            }

            // A per-colony copy of the stockpile snapshot. Amounts are lowered here as items
            // consume minerals, so later items in the same colony see what earlier ones left. A
            // colony with no stockpiles gets an empty map.
            var localMinerals = resourcesByColony.TryGetValue(colonyId, out var colonyResources)
                ? new Dictionary<int, (EntityId EntityId, double Amount, double Reserve)>(colonyResources)
                : new Dictionary<int, (EntityId EntityId, double Amount, double Reserve)>();

            // Processes items by ascending QueueIndex, ties broken by entity Id, so earlier queue
            // positions draw on the shared pools first.
            items.Sort((a, b) =>
            {
                var queueIndexCompare = a.Item.QueueIndex.CompareTo(b.Item.QueueIndex);
                if (queueIndexCompare != 0) return queueIndexCompare;
                return a.Id.Id.CompareTo(b.Id.Id);
            });

            for (var i = 0; i < items.Count; i++)
            {
                var (itemId, item) = items[i];
                // Rows with no units left are queued for destruction without further work.
                if (item.Amount <= 0)
                {
                    toDelete.Add(itemId);
                    continue;
                }

                // Paused items keep their progress and amount but show no rate and no completion
                // estimate.
                if (item.IsPaused)
                {
                    item.LastBpApplied = 0d;
                    item.LastProdRate = 0d;
                    item.EstimatedCompletionTotalTime = 0d;
                    WriteBackQueueItem(world, itemId, item);
                    continue;
                }

                // Items whose design, class or template cannot be resolved or is not buildable
                // stay in the queue with zeroed rate fields and are retried on every production
                // run.
                if (!TryResolveQueueProject(world, in item, out var project))
                {
                    item.LastBpApplied = 0d;
                    item.LastProdRate = 0d;
                    item.EstimatedCompletionTotalTime = 0d;
                    WriteBackQueueItem(world, itemId, item);
                    continue;
                }

                var resolvedCategory = project.ProductionCategory;
                // The resolved category is stored on the item so it stays current after
                // write-back.
                item.ProductionCategory = resolvedCategory;

                // The total is the category's full BP for this batch and sets the cap base; the
                // available value is what earlier items have left. Conversion reads the
                // construction values in both.
                var remainingCategoryBpBefore = GetTotalCategoryBp(
                    resolvedCategory,
                    constructionBpThisCycle,
                    ordnanceBpThisCycle,
                    fighterBpThisCycle,
                    refineryBpThisCycle,
                    mspBpThisCycle,
                    groundTrainingBpThisCycle);
                var availableCategoryBpBefore = GetAvailableCategoryBp(
                    resolvedCategory,
                    remainingConstructionBp,
                    remainingOrdnanceBp,
                    remainingFighterBp,
                    remainingRefineryBp,
                    remainingMspBp,
                    remainingGroundTrainingBp);

                // Nothing to spend in this category, either because it has no capacity or because
                // earlier items used it up.
                if (availableCategoryBpBefore <= 0 || remainingCategoryBpBefore <= 0)
                {
                    item.LastBpApplied = 0d;
                    item.LastProdRate = 0d;
                    item.EstimatedCompletionTotalTime = 0d;
                    WriteBackQueueItem(world, itemId, item);
                    continue;
                }

                // BP still owed for all ordered units. Example: BpCost 100, Amount 3, ProgressBp
                // 40 gives 260.
                var unitBp = project.BpCost * item.Amount;
                var remainingBp = unitBp - item.ProgressBp;

                // Progress already covers every unit. The units paid for, at most Amount, are
                // delivered and the row is removed without spending BP. Example: BpCost 100,
                // Amount 2, ProgressBp 250 gives floor(2.5) = 2 units.
                if (remainingBp <= 0)
                {
                    var completed = (int)Math.Floor(item.ProgressBp / project.BpCost);
                    if (completed > 0)
                    {
                        if (completed > item.Amount) completed = item.Amount;

                        ApplyCompletedUnits(world, time.TotalTime, colonyEntity, ref cap, in project, completed, deferredShipClassDeliveries, deferredStockpileDeliveries, deferredShipyardDeliveries);
                        // Marks the category for promotion only when the delivered count reaches
                        // Amount.
                        if (completed >= item.Amount)
                        {
                            TrackCompletedCategory(completedCategoriesByColony, colonyId, resolvedCategory);
                        }
                    }

                    // The row is removed whether or not any unit was delivered.
                    toDelete.Add(itemId);
                    continue;
                }

                // Each item may take at most CapPercent of the category's full batch BP, limited
                // further by what the pool has left and what the item still owes. Example: 10 BP
                // this batch, cap 50, 3 BP left in the pool and 260 BP owed gives min(3, min(5,
                // 260)) = 3.
                var capPercent = Math.Clamp(item.CapPercent, 0d, 100d);
                var capBp = remainingCategoryBpBefore * (capPercent / 100d);
                var plannedBpThisCycle = Math.Min(availableCategoryBpBefore, Math.Min(capBp, remainingBp));

                // A cap of 0 plans nothing, so the item stays with cleared rate fields.
                if (plannedBpThisCycle <= 0)
                {
                    item.LastBpApplied = 0d;
                    item.LastProdRate = 0d;
                    item.EstimatedCompletionTotalTime = 0d;
                    WriteBackQueueItem(world, itemId, item);
                    continue;
                }

                // MineralBottleneckCheck returns the BP the local minerals can support for the
                // planned amount, plus the limiting mineral when one caps it.
                var mineralCheck = MineralBottleneckCheck.Check(localMinerals, project.MineralCostRates, plannedBpThisCycle);
                var canAffordMinerals = mineralCheck.CappedQuantity;
                // Only template projects go through the conversion limit; design and class
                // projects are never limited by installations.
                var conversionSourceCap = project.Template != null
                    ? GetMaxBpByAvailableConversionSource(in cap, project.Template, in item)
                    : double.MaxValue;
                // Wealth is charged per BP. When the balance covers less than the planned spend,
                // BP is cut to balance / cost per BP; for example a balance of 20 at 2 per BP
                // allows 10 BP.
                var wealthPerBp = Math.Max(0d, project.WealthCostPerBp);
                var affordableByWealth = plannedBpThisCycle;
                if (wealthEntity != null && wealthPerBp > 0 && raceWealthBalance > 0 && raceWealthBalance < affordableByWealth * wealthPerBp)
                {
                    affordableByWealth = raceWealthBalance / wealthPerBp;
                }

                // The applied BP is the smallest of the plan and the mineral, conversion and
                // wealth limits, and never below 0.
                var actualBpThisCycle = Math.Max(0d, Math.Min(plannedBpThisCycle, Math.Min(canAffordMinerals, Math.Min(conversionSourceCap, affordableByWealth))));

                // A shortage event is published whenever minerals cut the plan, once per affected
                // item per production run, even when another limit was smaller.
                if (mineralCheck.LimitingMineralHandle.HasValue && mineralCheck.CappedQuantity < plannedBpThisCycle)
                {
                    EmitMineralShortageEvent(time.TotalTime, colonyEntity, project.DisplayName, mineralCheck.LimitingMineralHandle.Value);
                }

                if (actualBpThisCycle > 0)
                {
                    // Minerals are charged as applied BP × rate per BP; for example 5 BP at 0.5
                    // per BP takes 2.5. Both the local copy and the stockpile component are
                    // updated, and resources absent from the local map are not charged.
                    foreach (var (handle, unitRate) in project.MineralCostRates)
                    {
                        var mineralCost = actualBpThisCycle * unitRate;
                        if (mineralCost <= 0) continue;
                        if (!localMinerals.TryGetValue(handle, out var data)) continue;

                        var newAmount = data.Amount - mineralCost;
                        localMinerals[handle] = (data.EntityId, newAmount, data.Reserve);

                        var resEntity = world.GetEntity(data.EntityId);
                        if (resEntity != null && resEntity.Has<ColonyStockpileComponent>())
                        {
                            resEntity.Get<ColonyStockpileComponent>().Amount = newAmount;
                        }
                    }

                    // Progress and the category pool move by the same amount, so later items in
                    // this colony see the reduced pool.
                    item.ProgressBp += actualBpThisCycle;
                    DeductAvailableCategoryBp(
                        resolvedCategory,
                        actualBpThisCycle,
                        ref remainingConstructionBp,
                        ref remainingOrdnanceBp,
                        ref remainingFighterBp,
                        ref remainingRefineryBp,
                        ref remainingMspBp,
                        ref remainingGroundTrainingBp);

                    // The wealth charge goes to the ledger category derived from the project's
                    // category; the balance is re-read afterwards so later items in this colony
                    // are limited by the new balance.
                    if (wealthEntity != null && wealthEntity.Has<Economy.Components.WealthComponent>())
                    {
                        Economy.WealthLedger.ApplyExpense(
                            wealthEntity,
                            Economy.WealthLedger.ResolveProductionCategory(project.ProductionCategory),
                            actualBpThisCycle * wealthPerBp,
                            Economy.WealthLedger.ToTimestamp(time.TotalTime));
                        raceWealthBalance = wealthEntity.Get<Economy.Components.WealthComponent>().Balance;
                    }
                }

                item.LastBpApplied = actualBpThisCycle;
                // The rate is per second over the whole batch, so a multi-cycle batch reports its
                // average.
                item.LastProdRate = actualBpThisCycle / dtCycle;

                // Estimated completion is the BP left after this batch divided by the current
                // rate, added to the current total time. Example: 150 BP left at 0.001 BP/s gives
                // TotalTime + 150,000. With no rate or nothing left the estimate is 0.
                var bpLeftAfterProgress = project.BpCost * item.Amount - item.ProgressBp;
                if (bpLeftAfterProgress > 0 && item.LastProdRate > 0)
                {
                    item.EstimatedCompletionTotalTime = time.TotalTime + (bpLeftAfterProgress / item.LastProdRate);
                }
                else
                {
                    item.EstimatedCompletionTotalTime = 0d;
                }

                var hasCompletedThisRow = false;
                // Delivers every whole unit now paid for and keeps the excess progress. Example:
                // BpCost 100, Amount 3, ProgressBp 250 yields 2 units, leaving Amount 1 and
                // ProgressBp 50.
                if (item.ProgressBp >= project.BpCost)
                {
                    var yieldCount = (int)Math.Floor(item.ProgressBp / project.BpCost);
                    if (yieldCount > 0)
                    {
                        if (yieldCount > item.Amount) yieldCount = item.Amount;

                        ApplyCompletedUnits(world, time.TotalTime, colonyEntity, ref cap, in project, yieldCount, deferredShipClassDeliveries, deferredStockpileDeliveries, deferredShipyardDeliveries);

                        item.Amount -= yieldCount;
                        item.ProgressBp -= (yieldCount * project.BpCost);
                        hasCompletedThisRow = item.Amount <= 0;
                    }
                }

                // A finished row is destroyed; only rows emptied by this yield trigger promotion
                // for their category.
                if (item.Amount <= 0)
                {
                    toDelete.Add(itemId);
                    if (hasCompletedThisRow)
                    {
                        TrackCompletedCategory(completedCategoriesByColony, colonyId, resolvedCategory);
                    }
                    continue;
                }

                // Rows still running store their progress, amount, category and rate fields.
                WriteBackQueueItem(world, itemId, item);
            }
        });

        // Destruction, deliveries and promotions run after the colony loop, in this order, so the
        // loop itself creates no shipyards and adds no stockpile components.
        for (var i = 0; i < toDelete.Count; i++)
        {
            world.DestroyEntity(toDelete[i]);
        }

        ApplyDeferredShipClassDeliveries(world, deferredShipClassDeliveries);
        ApplyDeferredStockpileDeliveries(world, deferredStockpileDeliveries);
        ApplyDeferredShipyardDeliveries(world, deferredShipyardDeliveries);
        ApplyPerCategoryQueuePromotions(world, completedCategoriesByColony);
    }

    /// <summary>
    /// Copies a locally edited queue item back onto its entity; if the entity or its queue
    /// component is gone, the change is dropped.
    /// </summary>
    private static void WriteBackQueueItem(IWorld world, EntityId itemId, IndustryQueueItemComponent item)
    {
        var queueEntity = world.GetEntity(itemId);
        if (queueEntity == null || !queueEntity.Has<IndustryQueueItemComponent>())
        {
            return;
        }

        queueEntity.Get<IndustryQueueItemComponent>() = item;
    }

    /// <summary>
    /// Clears the display fields of every item passed in while keeping progress, amount and queue
    /// position.
    /// </summary>
    private static void ResetQueueItems(IWorld world, List<(EntityId Id, IndustryQueueItemComponent Item)> items)
    {
        for (var i = 0; i < items.Count; i++)
        {
            var (itemId, item) = items[i];
            item.LastBpApplied = 0d;
            item.LastProdRate = 0d;
            item.EstimatedCompletionTotalTime = 0d;
            WriteBackQueueItem(world, itemId, item);
        }
    }

    /// <summary>
    /// Yearly BP rate for one category, first match wins: a configured capacity above 0; for
    /// construction, a positive colony IndustryRate; for construction with a positive per-factory
    /// rate, factories × per-factory rate × seconds per year × modifier; otherwise the calculator's
    /// fallback with the same modifier.
    /// </summary>
    private static double GetCategoryRatePerYear(
        IEntityRef colonyEntity,
        in ColonyIndustryCapacityComponent cap,
        in Economy.Components.RaceProductionRates raceRates,
        double fallbackWealthModifier,
        ProductionCategory category)
    {
        var configured = IndustryCapacityCalculator.GetConfiguredCapacity(in cap, category);
        if (configured > 0)
        {
            return configured;
        }

        var rates = ColonyProductionRates.FromEntity(colonyEntity);
        if (category == ProductionCategory.Construction && rates.IndustryRate > 0)
            return rates.IndustryRate;

        var modifiers = ColonyProductionModifiers.FromEntity(colonyEntity);
        // Combines governor bonus and colony efficiency, each clamped at 0, with the race economic
        // modifier. Example: 10 factories at 10 BP per year with bonus 1.2, efficiency 1 and
        // modifier 1 give 10 × 10 × 1.2 = 120 BP per year.
        var modifier = Math.Max(0d, modifiers.GovernorIndustryBonus) *
                       Math.Max(0d, modifiers.ColonyEfficiency) *
                       fallbackWealthModifier;

        if (category == ProductionCategory.Construction)
        {
            var perFactoryBpPerSecond = Math.Max(0d, cap.BpPerFactoryPerSecond);
            if (perFactoryBpPerSecond > 0)
            {
                return Math.Max(0d, cap.FactoryCount) * perFactoryBpPerSecond * SecondsPerYear * modifier;
            }
        }

        return IndustryCapacityCalculator.ComputeFallbackCapacity(in cap, in raceRates, modifier, category);
    }

    /// <summary>
    /// Full-batch BP for a category, used as the base for CapPercent; Conversion shares the
    /// construction value, and unlisted categories get 0, which leaves their items idle.
    /// </summary>
    private static double GetTotalCategoryBp(
        ProductionCategory category,
        double constructionBp,
        double ordnanceBp,
        double fighterBp,
        double refineryBp,
        double mspBp,
        double groundTrainingBp)
        => category switch
        {
            ProductionCategory.Construction => constructionBp,
            ProductionCategory.Ordnance => ordnanceBp,
            ProductionCategory.Fighter => fighterBp,
            ProductionCategory.Refinery => refineryBp,
            ProductionCategory.Maintenance => mspBp,
            ProductionCategory.GroundTraining => groundTrainingBp,
            ProductionCategory.Conversion => constructionBp,
            _ => 0,
        };

    /// <summary>
    /// Same mapping as GetTotalCategoryBp, but called with the pools that shrink as items consume
    /// BP.
    /// </summary>
    private static double GetAvailableCategoryBp(
        ProductionCategory category,
        double constructionBp,
        double ordnanceBp,
        double fighterBp,
        double refineryBp,
        double mspBp,
        double groundTrainingBp)
        => category switch
        {
            ProductionCategory.Construction => constructionBp,
            ProductionCategory.Ordnance => ordnanceBp,
            ProductionCategory.Fighter => fighterBp,
            ProductionCategory.Refinery => refineryBp,
            ProductionCategory.Maintenance => mspBp,
            ProductionCategory.GroundTraining => groundTrainingBp,
            ProductionCategory.Conversion => constructionBp,
            _ => 0,
        };

    /// <summary>
    /// Charges applied BP to the same pool GetAvailableCategoryBp read from; Conversion charges
    /// construction, and unlisted categories change nothing.
    /// </summary>
    private static void DeductAvailableCategoryBp(
        ProductionCategory category,
        double applied,
        ref double constructionBp,
        ref double ordnanceBp,
        ref double fighterBp,
        ref double refineryBp,
        ref double mspBp,
        ref double groundTrainingBp)
    {
        switch (category)
        {
            case ProductionCategory.Construction:
            case ProductionCategory.Conversion:
                constructionBp -= applied;
                break;
            case ProductionCategory.Ordnance:
                ordnanceBp -= applied;
                break;
            case ProductionCategory.Fighter:
                fighterBp -= applied;
                break;
            case ProductionCategory.Refinery:
                refineryBp -= applied;
                break;
            case ProductionCategory.Maintenance:
                mspBp -= applied;
                break;
            case ProductionCategory.GroundTraining:
                groundTrainingBp -= applied;
                break;
        }
    }

    /// <summary>
    /// What the queue loop needs about one item's project. TryResolveQueueProject sets at most one
    /// of Template, OrdnanceDesignId, ComponentDesignId and ShipClassId, and ApplyCompletedUnits
    /// chooses the delivery path from them.
    /// </summary>
    private readonly record struct ResolvedQueueProject(
        string DisplayName,
        ProductionCategory ProductionCategory,
        double BpCost,
        Dictionary<int, double> MineralCostRates,
        IndustryTemplateDefinition? Template,
        EntityId OrdnanceDesignId,
        EntityId ComponentDesignId,
        EntityId ShipClassId,
        double WealthCostPerBp);

    /// <summary>
    /// A fighter or ship class delivery; a positive ShipClassId takes precedence over Template when
    /// applied.
    /// </summary>
    private readonly record struct DeferredShipClassDelivery(
        EntityId ColonyId,
        IndustryTemplateDefinition? Template,
        EntityId ShipClassId,
        int Completed,
        double CompletionTime);

    /// <summary>
    /// Units added to the colony's ordnance or component stockpile under Handle.
    /// </summary>
    private readonly record struct DeferredStockpileDelivery(
        EntityId ColonyId,
        bool IsOrdnance,
        int Handle,
        int Completed);

    /// <summary>
    /// Count shipyards of Type to create for the colony and race.
    /// </summary>
    private readonly record struct DeferredShipyardDelivery(
        EntityId ColonyId,
        EntityId RaceId,
        ShipyardType Type,
        int Count);

    /// <summary>
    /// Turns completed units into effects. Design and class projects only queue deliveries.
    /// Template projects first update installation counts on the colony's capacity through cap;
    /// then, for templates with no installation type, they queue a shipyard, fighter, ordnance or
    /// component delivery, checked in that order, and other templates deliver nothing further.
    /// </summary>
    private void ApplyCompletedUnits(
        IWorld world,
        double completionTime,
        IEntityRef? colonyEntity,
        ref ColonyIndustryCapacityComponent cap,
        in ResolvedQueueProject project,
        int completed,
        List<DeferredShipClassDelivery> deferredShipClassDeliveries,
        List<DeferredStockpileDelivery> deferredStockpileDeliveries,
        List<DeferredShipyardDelivery> deferredShipyardDeliveries)
    {
        if (project.Template == null)
        {
            if (colonyEntity == null || completed <= 0)
            {
                return;
            }

            // Ordnance designs are stocked by design Id, component designs by their Id, and ship
            // classes go to the ship class list with no template.
            if (project.OrdnanceDesignId.Id > 0)
            {
                deferredStockpileDeliveries.Add(new DeferredStockpileDelivery(
                    colonyEntity.Id,
                    IsOrdnance: true,
                    Handle: (int)project.OrdnanceDesignId.Id,
                    Completed: completed));
            }
            else if (project.ComponentDesignId.Id > 0)
            {
                deferredStockpileDeliveries.Add(new DeferredStockpileDelivery(
                    colonyEntity.Id,
                    IsOrdnance: false,
                    Handle: (int)project.ComponentDesignId.Id,
                    Completed: completed));
            }
            else if (project.ShipClassId.Id > 0)
            {
                deferredShipClassDeliveries.Add(new DeferredShipClassDelivery(
                    colonyEntity.Id,
                    null,
                    project.ShipClassId,
                    completed,
                    completionTime));
            }

            return;
        }

        var template = project.Template;
        // Called before the null and count checks, so the counter is updated even when no colony
        // entity is available.
        IndustryInstallationCounter.ApplyCompletedUnits(ref cap, template, completed);
        if (colonyEntity == null || completed <= 0 || template.InstallationType != InstallationType.None)
        {
            return;
        }

        if (template.ShipyardType.HasValue)
        {
            var colony = colonyEntity.Get<ColonyComponent>();
            deferredShipyardDeliveries.Add(new DeferredShipyardDelivery(
                colonyEntity.Id, colony.OwnerRaceId, template.ShipyardType.Value, completed));
            return;
        }

        if (template.GetResolvedProductionCategory() == ProductionCategory.Fighter)
        {
            deferredShipClassDeliveries.Add(new DeferredShipClassDelivery(
                colonyEntity.Id, template, EntityId.Invalid, completed, completionTime));
            return;
        }

        if (template.GetResolvedProductionCategory() == ProductionCategory.Ordnance)
        {
            // Template-based ordnance and components are stocked under the template's handle.
            var handle = _templates.GetTemplateHandle(template.Id);
            deferredStockpileDeliveries.Add(new DeferredStockpileDelivery(
                colonyEntity.Id,
                IsOrdnance: true,
                Handle: handle,
                Completed: completed));
            return;
        }

        if (string.Equals(template.Category, "Components", StringComparison.OrdinalIgnoreCase))
        {
            var handle = _templates.GetTemplateHandle(template.Id);
            deferredStockpileDeliveries.Add(new DeferredStockpileDelivery(
                colonyEntity.Id,
                IsOrdnance: false,
                Handle: handle,
                Completed: completed));
        }
    }

    /// <summary>
    /// Delivers ship classes by class id, or fighters from a template when no class id is set;
    /// deliveries to entities that are gone or no longer colonies are dropped.
    /// </summary>
    private static void ApplyDeferredShipClassDeliveries(
        IWorld world,
        List<DeferredShipClassDelivery> deferredShipClassDeliveries)
    {
        for (var i = 0; i < deferredShipClassDeliveries.Count; i++)
        {
            var delivery = deferredShipClassDeliveries[i];
            var colonyEntity = world.GetEntity(delivery.ColonyId);
            if (colonyEntity == null || !colonyEntity.Has<ColonyComponent>())
            {
                continue;
            }

            if (delivery.ShipClassId.Id > 0)
            {
                FighterProductionResolver.DeliverShipClass(
                    world,
                    colonyEntity,
                    delivery.ShipClassId,
                    delivery.Completed,
                    delivery.CompletionTime);
            }
            else if (delivery.Template != null)
            {
                FighterProductionResolver.DeliverFighters(
                    world,
                    colonyEntity,
                    delivery.Template,
                    delivery.Completed,
                    delivery.CompletionTime);
            }
        }
    }

    /// <summary>
    /// Adds ordnance or components to the colony, creating the stockpile component first if needed;
    /// missing colonies are skipped.
    /// </summary>
    private static void ApplyDeferredStockpileDeliveries(
        IWorld world,
        List<DeferredStockpileDelivery> deferredStockpileDeliveries)
    {
        for (var i = 0; i < deferredStockpileDeliveries.Count; i++)
        {
            var delivery = deferredStockpileDeliveries[i];
            var colonyEntity = world.GetEntity(delivery.ColonyId);
            if (colonyEntity == null)
            {
                continue;
            }

            if (delivery.IsOrdnance)
            {
                EnsureOrdnanceStockpile(colonyEntity);
                colonyEntity.Get<ColonyOrdnanceStockpile>().AddOrdnance(delivery.Handle, delivery.Completed);
            }
            else
            {
                EnsureComponentStockpile(colonyEntity);
                colonyEntity.Get<ColonyComponentStockpile>().AddComponent(delivery.Handle, delivery.Completed);
            }
        }
    }

    /// <summary>
    /// Creates one shipyard entity per completed unit.
    /// </summary>
    private static void ApplyDeferredShipyardDeliveries(
        IWorld world,
        List<DeferredShipyardDelivery> deferredShipyardDeliveries)
    {
        for (var i = 0; i < deferredShipyardDeliveries.Count; i++)
        {
            var delivery = deferredShipyardDeliveries[i];
            for (var j = 0; j < delivery.Count; j++)
            {
                Shipyard.ShipyardEntityFactory.CreateShipyard(
                    world,
                    delivery.ColonyId,
                    delivery.RaceId,
                    delivery.Type);
            }
        }
    }

    /// <summary>
    /// Adds a default ordnance stockpile only when none exists, so existing contents are kept; the
    /// component helper below follows the same rule.
    /// </summary>
    private static void EnsureOrdnanceStockpile(IEntityRef colonyEntity)
    {
        if (!colonyEntity.Has<ColonyOrdnanceStockpile>())
        {
            colonyEntity.Set(ColonyOrdnanceStockpile.CreateDefault());
        }
    }

    private static void EnsureComponentStockpile(IEntityRef colonyEntity)
    {
        if (!colonyEntity.Has<ColonyComponentStockpile>())
        {
            colonyEntity.Set(ColonyComponentStockpile.CreateDefault());
        }
    }

    /// <summary>
    /// Each colony and category pair recorded this run is promoted once; the recorded set has
    /// already merged Conversion into Construction.
    /// </summary>
    private void ApplyPerCategoryQueuePromotions(
        IWorld world,
        Dictionary<EntityId, HashSet<ProductionCategory>> completedCategoriesByColony)
    {
        foreach (var (colonyId, completedCategories) in completedCategoriesByColony)
        {
            foreach (var category in completedCategories)
            {
                PromoteQueuedProjectsForCategory(world, colonyId, category);
            }
        }
    }

    /// <summary>
    /// Fills the free cap share of a category with waiting items. Unpaused items at QueueIndex 0
    /// are active and reserve their CapPercent out of 100. Waiting items are scanned in queue
    /// order, and each whose cap fits the remainder moves to index 0. The rest are renumbered 1, 2,
    /// 3 in order. Example: an active cap of 60 leaves 40; waiting caps 30, 20, 10 promote the 30
    /// and 10 items, and the 20 item becomes index 1.
    /// </summary>
    private void PromoteQueuedProjectsForCategory(IWorld world, EntityId colonyId, ProductionCategory category)
    {
        var normalizedCategory = NormalizePromotionCategory(category);
        var categoryItems = new List<(EntityId Id, IndustryQueueItemComponent Item)>();

        world.ForEach<IndustryQueueItemComponent>((EntityId id, ref IndustryQueueItemComponent item) =>
        {
            if (item.ColonyId != colonyId)
            {
                return;
            }

            // Categories are compared after Conversion is merged into Construction, so conversion
            // and construction items share one queue.
            if (NormalizePromotionCategory(ResolveProductionCategory(world, in item)) != normalizedCategory)
            {
                return;
            }

            categoryItems.Add((id, item));
        });

        if (categoryItems.Count == 0)
        {
            return;
        }

        categoryItems.Sort((a, b) =>
        {
            var queueIndexCompare = a.Item.QueueIndex.CompareTo(b.Item.QueueIndex);
            if (queueIndexCompare != 0)
            {
                return queueIndexCompare;
            }

            return a.Id.Id.CompareTo(b.Id.Id);
        });

        // Reserve the current active project's category cap allocation at queue position #1.
        var availablePercent = 100d;
        for (var i = 0; i < categoryItems.Count; i++)
        {
            var item = categoryItems[i].Item;
            if (item.QueueIndex == 0 && !item.IsPaused)
            {
                availablePercent -= Math.Clamp(item.CapPercent, 0d, 100d);
            }
        }

        // Clamped because active caps can add to more than 100, which would otherwise leave a
        // negative budget.
        availablePercent = Math.Clamp(availablePercent, 0d, 100d);

        for (var i = 0; i < categoryItems.Count; i++)
        {
            var (itemId, item) = categoryItems[i];
            // Active and negative-index items are never promoted, and neither are paused ones,
            // though paused items still take part in renumbering.
            if (item.QueueIndex <= 0 || item.IsPaused)
            {
                continue;
            }

            var requiredCap = Math.Clamp(item.CapPercent, 0d, 100d);
            if (requiredCap <= availablePercent)
            {
                item.QueueIndex = 0;
                availablePercent -= requiredCap;
                categoryItems[i] = (itemId, item);

                WriteBackQueueItem(world, itemId, item);
            }

            if (availablePercent <= 0)
            {
                break;
            }
        }

        // Renumbering skips items at index 0 or below, so active items keep 0 and waiting ones get
        // consecutive positions from 1.
        var nextIndex = 1;
        for (var i = 0; i < categoryItems.Count; i++)
        {
            var (itemId, item) = categoryItems[i];
            if (item.QueueIndex <= 0)
            {
                continue;
            }

            item.QueueIndex = nextIndex++;
            WriteBackQueueItem(world, itemId, item);
        }
    }

    /// <summary>
    /// Mineral order shared by the design and class cost builders: index i selects MaterialCosts[i]
    /// of a design and the i-th ClassBuildCost field, so this order and those layouts have to
    /// agree.
    /// </summary>
    private static readonly string[] IndustryMineralResourceIds =
    {
        "p4x.duranium",
        "p4x.neutronium",
        "p4x.corbomite",
        "p4x.tritanium",
        "p4x.boronide",
        "p4x.mercassium",
        "p4x.vendarite",
        "p4x.sorium",
        "p4x.uridium",
        "p4x.corundium",
        "p4x.gallicite",
    };

    /// <summary>
    /// Records a completed category for a colony; the HashSet keeps each normalized category once.
    /// </summary>
    private static void TrackCompletedCategory(
        Dictionary<EntityId, HashSet<ProductionCategory>> completedCategoriesByColony,
        EntityId colonyId,
        ProductionCategory category)
    {
        if (!completedCategoriesByColony.TryGetValue(colonyId, out var completedCategories))
        {
            completedCategories = new HashSet<ProductionCategory>();
            completedCategoriesByColony[colonyId] = completedCategories;
        }

        completedCategories.Add(NormalizePromotionCategory(category));
    }

    /// <summary>
    /// Conversion projects draw on construction BP, so they are promoted together with
    /// construction.
    /// </summary>
    private static ProductionCategory NormalizePromotionCategory(ProductionCategory category)
        => category == ProductionCategory.Conversion ? ProductionCategory.Construction : category;

    /// <summary>
    /// Category used only for promotion, derived without building a full project: ordnance designs
    /// give Ordnance, component designs Construction, station classes Construction and fighter
    /// classes Fighter; other classes, unknown templates and blank template ids fall back to the
    /// category stored on the item.
    /// </summary>
    private ProductionCategory ResolveProductionCategory(IWorld world, in IndustryQueueItemComponent item)
    {
        if (item.OrdnanceDesignId.Id > 0)
        {
            return ProductionCategory.Ordnance;
        }

        if (item.ComponentDesignId.Id > 0)
        {
            return ProductionCategory.Construction;
        }

        if (item.ShipClassId.Id > 0)
        {
            var shipClassEntity = item.ShipClassId.Id > 0 ? world.GetEntity(new EntityId(item.ShipClassId.Id, 0)) : null;
            if (shipClassEntity != null && shipClassEntity.Has<ShipClass>())
            {
                var shipClass = shipClassEntity.Get<ShipClass>();

                if (shipClass.StationClass)
                {
                    return ProductionCategory.Construction;
                }

                if (shipClass.FighterClass)
                {
                    return ProductionCategory.Fighter;
                }
            }

            return item.ProductionCategory;
        }

        var templateId = item.TemplateId.ToString();
        if (!string.IsNullOrWhiteSpace(templateId) && _templates.TryGet(templateId, out var template))
        {
            return template.GetResolvedProductionCategory();
        }

        return item.ProductionCategory;
    }

    /// <summary>
    /// BP limit for conversion templates: 0 when no source installations exist, otherwise the BP
    /// still needed for as many units as there are sources. Example: Amount 5, 2 sources, BpCost
    /// 100, ProgressBp 30 gives 2 × 100 − 30 = 170. Templates that are not conversions, or have no
    /// positive cost, impose no limit.
    /// </summary>
    private static double GetMaxBpByAvailableConversionSource(
        in ColonyIndustryCapacityComponent capacity,
        IndustryTemplateDefinition template,
        in IndustryQueueItemComponent item)
    {
        if (template.ConversionSource == InstallationType.None ||
            template.ConversionTarget == InstallationType.None ||
            template.BpCost <= 0)
        {
            return double.MaxValue;
        }

        var available = IndustryInstallationCounter.GetInstallationCount(in capacity, template.ConversionSource);
        if (available <= 0)
        {
            return 0d;
        }

        var remainingNeededBp = (Math.Min(item.Amount, available) * template.BpCost) - item.ProgressBp;
        return Math.Max(0d, remainingNeededBp);
    }

    /// <summary>
    /// Mineral cost per BP for a template is resource cost / BpCost, so 50 of a mineral on a 100 BP
    /// template gives 0.5. An unknown resource sets the flag and returns early, and the caller then
    /// rejects the project.
    /// </summary>
    private Dictionary<int, double> BuildMineralCostRates(IndustryTemplateDefinition template, out bool missingRequiredResource)
    {
        missingRequiredResource = false;
        var ratesByHandle = new Dictionary<int, double>();

        foreach (var (resourceId, cost) in template.ResourceCosts)
        {
            if (cost <= 0)
            {
                continue;
            }

            var handle = _templates.GetResourceHandle(resourceId);
            if (handle < 0)
            {
                missingRequiredResource = true;
                return ratesByHandle;
            }

            var mineralCostRate = cost / template.BpCost;
            if (mineralCostRate > 0)
            {
                ratesByHandle[handle] = mineralCostRate;
            }
        }

        return ratesByHandle;
    }

    /// <summary>
    /// Reads the design's MaterialCosts through a pinned pointer, one entry per
    /// IndustryMineralResourceIds slot, so the buffer needs at least that many entries. Rates
    /// divide by design.Cost; a non-positive cost returns no rates.
    /// </summary>
    private unsafe Dictionary<int, double> BuildMineralCostRates(in Torlavan4X.Core.Features.OrdnanceDesigner.Components.OrdnanceDesign design, out bool missingRequiredResource)
    {
        missingRequiredResource = false;
        var ratesByHandle = new Dictionary<int, double>();

        if (design.Cost <= 0)
        {
            return ratesByHandle;
        }

        fixed (double* pMineralCosts = design.MaterialCosts)
        {
            for (int i = 0; i < IndustryMineralResourceIds.Length; i++)
            {
                var cost = pMineralCosts[i];
                if (cost <= 0)
                {
                    continue;
                }

                // Handles are looked up by resource id for each positive cost, so one unregistered
                // mineral rejects the design even if the others are known.
                var handle = _templates.GetResourceHandle(IndustryMineralResourceIds[i]);
                if (handle < 0)
                {
                    missingRequiredResource = true;
                    return ratesByHandle;
                }

                var mineralCostRate = cost / design.Cost;
                if (mineralCostRate > 0)
                {
                    ratesByHandle[handle] = mineralCostRate;
                }
            }
        }

        return ratesByHandle;
    }

    /// <summary>
    /// Works like the ordnance overload but divides by the BP cost resolved from the component's
    /// stats rather than by a field of the design.
    /// </summary>
    private unsafe Dictionary<int, double> BuildMineralCostRates(in Torlavan4X.Core.Features.ComponentDesigner.Components.ComponentDesign design, double bpCost, out bool missingRequiredResource)
    {
        missingRequiredResource = false;
        var ratesByHandle = new Dictionary<int, double>();

        if (bpCost <= 0)
        {
            return ratesByHandle;
        }

        fixed (double* pMineralCosts = design.MaterialCosts)
        {
            for (int i = 0; i < IndustryMineralResourceIds.Length; i++)
            {
                var cost = pMineralCosts[i];
                if (cost <= 0)
                {
                    continue;
                }

                var handle = _templates.GetResourceHandle(IndustryMineralResourceIds[i]);
                if (handle < 0)
                {
                    missingRequiredResource = true;
                    return ratesByHandle;
                }

                var mineralCostRate = cost / bpCost;
                if (mineralCostRate > 0)
                {
                    ratesByHandle[handle] = mineralCostRate;
                }
            }
        }

        return ratesByHandle;
    }

    /// <summary>
    /// Lists the ClassBuildCost fields in IndustryMineralResourceIds order and divides each
    /// positive one by the class's total build cost.
    /// </summary>
    private Dictionary<int, double> BuildMineralCostRates(in ClassBuildCost buildCost, double bpCost, out bool missingRequiredResource)
    {
        missingRequiredResource = false;
        var ratesByHandle = new Dictionary<int, double>();
        if (bpCost <= 0)
        {
            return ratesByHandle;
        }

        var mineralCosts = new[]
        {
            buildCost.Duranium,
            buildCost.Neutronium,
            buildCost.Corbomite,
            buildCost.Tritanium,
            buildCost.Boronide,
            buildCost.Mercassium,
            buildCost.Vendarite,
            buildCost.Sorium,
            buildCost.Uridium,
            buildCost.Corundium,
            buildCost.Gallicite,
        };

        for (int i = 0; i < IndustryMineralResourceIds.Length; i++)
        {
            var cost = mineralCosts[i];
            if (cost <= 0)
            {
                continue;
            }

            var handle = _templates.GetResourceHandle(IndustryMineralResourceIds[i]);
            if (handle < 0)
            {
                missingRequiredResource = true;
                return ratesByHandle;
            }

            ratesByHandle[handle] = cost / bpCost;
        }

        return ratesByHandle;
    }

    /// <summary>
    /// A positive numeric cost property at the top level of StatsJson wins; for example {"cost":
    /// 42} gives 42. Malformed JSON or a missing or non-positive cost falls through to
    /// DevelopmentCost when positive, else 0, which the caller treats as unbuildable.
    /// </summary>
    private static double ResolveComponentBpCost(in Torlavan4X.Core.Features.ComponentDesigner.Components.ComponentDesign design)
    {
        var statsJson = design.StatsJson.ToString();
        if (!string.IsNullOrWhiteSpace(statsJson))
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(statsJson);
                if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    if (doc.RootElement.TryGetProperty("cost", out var costElement) &&
                        costElement.ValueKind == System.Text.Json.JsonValueKind.Number)
                    {
                        var stampedCost = costElement.GetDouble();
                        if (stampedCost > 0)
                        {
                            return stampedCost;
                        }
                    }
                }
            }
            catch (System.Text.Json.JsonException)
            {
            }
        }

        return design.DevelopmentCost > 0 ? design.DevelopmentCost : 0;
    }

    /// <summary>
    /// Resolves an item by the first id that is set, in this order: ordnance design, component
    /// design, ship class, then template id. Each path returns false when its target is missing,
    /// unavailable, obsolete, has no positive cost or uses an unknown mineral, and no later path is
    /// tried once an id is set. Designs and classes cost 1 wealth per BP; templates use their own
    /// positive rate or 1.
    /// </summary>
    private bool TryResolveQueueProject(IWorld world, in IndustryQueueItemComponent item, out ResolvedQueueProject project)
    {
        if (item.OrdnanceDesignId.Id > 0)
        {
            var designEntity = world.GetEntity(new EntityId(item.OrdnanceDesignId.Id, 0));
            if (designEntity == null ||
                !designEntity.Has<Torlavan4X.Core.Features.OrdnanceDesigner.Components.OrdnanceDesign>() ||
                !designEntity.Has<Torlavan4X.Core.Features.OrdnanceDesigner.Components.OrdnanceDesignStatus>())
            {
                project = default;
                return false;
            }

            var status = designEntity.Get<Torlavan4X.Core.Features.OrdnanceDesigner.Components.OrdnanceDesignStatus>();
            var design = designEntity.Get<Torlavan4X.Core.Features.OrdnanceDesigner.Components.OrdnanceDesign>();
            // Only designs in the Available state with a positive cost can be produced.
            if (status.State != Torlavan4X.Core.Features.ComponentDesigner.Components.DesignState.Available || design.Cost <= 0)
            {
                project = default;
                return false;
            }

            var mineralCostRates = BuildMineralCostRates(in design, out var missingOrdnanceMineral);
            if (missingOrdnanceMineral)
            {
                project = default;
                return false;
            }

            var normalizedName = design.CompanyName.ToString().Trim();
            var normalizedDesignName = design.DesignName.ToString().Trim();
            var autoDesignation = design.AutoDesignation.ToString().Trim();
            // The display name is company and design name joined by a space, skipping blanks;
            // failing that the auto designation, then a generic label with the design Id.
            var combinedName = string.Join(
                " ",
                new[] { normalizedName, normalizedDesignName }
                    .Where(value => !string.IsNullOrWhiteSpace(value))).Trim();
            if (string.IsNullOrWhiteSpace(combinedName))
            {
                combinedName = string.IsNullOrWhiteSpace(autoDesignation)
                    ? $"Design #{item.OrdnanceDesignId.Id}"
                    : autoDesignation;
            }

            // Ordnance designs carry no template, so ApplyCompletedUnits stocks them by design id.
            project = new ResolvedQueueProject(
                DisplayName: combinedName,
                ProductionCategory: ProductionCategory.Ordnance,
                BpCost: design.Cost,
                MineralCostRates: mineralCostRates,
                Template: null,
                OrdnanceDesignId: new EntityId(item.OrdnanceDesignId.Id, 0),
                ComponentDesignId: EntityId.Invalid,
                ShipClassId: EntityId.Invalid,
                WealthCostPerBp: 1d);
            return true;
        }

        if (item.ComponentDesignId.Id > 0)
        {
            var designEntity = world.GetEntity(new EntityId(item.ComponentDesignId.Id, 0));
            if (designEntity == null ||
                !designEntity.Has<Torlavan4X.Core.Features.ComponentDesigner.Components.ComponentDesign>() ||
                !designEntity.Has<Torlavan4X.Core.Features.ComponentDesigner.Components.ComponentDesignStatus>())
            {
                project = default;
                return false;
            }

            var status = designEntity.Get<Torlavan4X.Core.Features.ComponentDesigner.Components.ComponentDesignStatus>();
            var design = designEntity.Get<Torlavan4X.Core.Features.ComponentDesigner.Components.ComponentDesign>();
            var resolvedBpCost = ResolveComponentBpCost(in design);
            // Unavailable designs, prototypes and designs without a positive resolved cost are not
            // produced.
            if (status.State != Torlavan4X.Core.Features.ComponentDesigner.Components.DesignState.Available || design.IsPrototype || resolvedBpCost <= 0)
            {
                project = default;
                return false;
            }

            var mineralCostRates = BuildMineralCostRates(in design, resolvedBpCost, out var missingComponentMineral);
            if (missingComponentMineral)
            {
                project = default;
                return false;
            }

            var displayName = design.ComponentName.ToString().Trim();
            var autoDesignation = design.AutoDesignation.ToString().Trim();
            var resolvedName = !string.IsNullOrWhiteSpace(displayName) ? displayName : !string.IsNullOrWhiteSpace(autoDesignation) ? autoDesignation : $"Design #{item.ComponentDesignId.Id}";
            project = new ResolvedQueueProject(
                DisplayName: resolvedName,
                ProductionCategory: ProductionCategory.Construction,
                BpCost: resolvedBpCost,
                MineralCostRates: mineralCostRates,
                Template: null,
                OrdnanceDesignId: EntityId.Invalid,
                ComponentDesignId: new EntityId(item.ComponentDesignId.Id, 0),
                ShipClassId: EntityId.Invalid,
                WealthCostPerBp: 1d);
            return true;
        }

        if (item.ShipClassId.Id > 0)
        {
            var classEntity = world.GetEntity(new EntityId(item.ShipClassId.Id, 0));
            if (classEntity == null || !classEntity.Has<ShipClass>())
            {
                project = default;
                return false;
            }

            var shipClass = classEntity.Get<ShipClass>();
            if (shipClass.Obsolete)
            {
                project = default;
                return false;
            }

            // Only fighter and station classes can be built here; station classes count as
            // construction and the rest as fighter.
            if (!shipClass.FighterClass && !shipClass.StationClass)
            {
                project = default;
                return false;
            }

            // A class without ClassBuildCost uses default costs; a missing or non-positive total
            // build cost rejects the class.
            var buildCost = classEntity.Has<ClassBuildCost>() ? classEntity.Get<ClassBuildCost>() : default;
            var totalBuildCost = classEntity.Has<ShipClassStats>()
                ? classEntity.Get<ShipClassStats>().TotalBuildCost
                : 0d;
            if (totalBuildCost <= 0)
            {
                project = default;
                return false;
            }

            var classMineralRates = BuildMineralCostRates(buildCost, totalBuildCost, out var missingClassMineral);
            if (missingClassMineral)
            {
                project = default;
                return false;
            }

            project = new ResolvedQueueProject(
                DisplayName: shipClass.ClassName.ToString(),
                ProductionCategory: shipClass.StationClass ? ProductionCategory.Construction : ProductionCategory.Fighter,
                BpCost: totalBuildCost,
                MineralCostRates: classMineralRates,
                Template: null,
                OrdnanceDesignId: EntityId.Invalid,
                ComponentDesignId: EntityId.Invalid,
                ShipClassId: new EntityId(item.ShipClassId.Id, 0),
                WealthCostPerBp: 1d);
            return true;
        }

        // Template ids are only tried when no design or class id is set; a blank id, an unknown
        // template or one with no positive BP cost fails.
        var templateId = item.TemplateId.ToString();
        if (!string.IsNullOrWhiteSpace(templateId) &&
            _templates.TryGet(templateId, out var template) &&
            template.BpCost > 0)
        {
            // A template with an unknown resource falls through to the final false.
            var mineralCostRates = BuildMineralCostRates(template, out var missingTemplateMineral);
            if (!missingTemplateMineral)
            {
                project = new ResolvedQueueProject(
                    DisplayName: template.Name,
                    ProductionCategory: template.GetResolvedProductionCategory(),
                    BpCost: template.BpCost,
                    MineralCostRates: mineralCostRates,
                    Template: template,
                    OrdnanceDesignId: EntityId.Invalid,
                    ComponentDesignId: EntityId.Invalid,
                    ShipClassId: EntityId.Invalid,
                    WealthCostPerBp: template.WealthCostPerBp > 0 ? template.WealthCostPerBp : 1d);
                return true;
            }
        }

        project = default;
        return false;
    }

    /// <summary>
    /// Publishes one shortage event naming the limiting mineral, the project and the colony; the
    /// population id is the colony, and no system, commander or position is given.
    /// </summary>
    private void EmitMineralShortageEvent(double timestamp, IEntityRef? colonyEntity, string templateName, int limitingMineralHandle)
    {
        if (_eventBus == null)
        {
            return;
        }

        var mineralName = _templates.GetResourceName(limitingMineralHandle);
        var resolvedProjectName = string.IsNullOrWhiteSpace(templateName) ? "Unknown Project" : templateName;
        var colonyName = GetColonyName(colonyEntity);
        var colonyId = colonyEntity?.Id ?? EntityId.Invalid;
        var raceId = colonyEntity != null && colonyEntity.Has<ColonyComponent>()
            ? colonyEntity.Get<ColonyComponent>().OwnerRaceId
            : EntityId.Invalid;

        _eventBus.Publish(new Features.EventLog.Components.GameEventOccurred
        {
            EventTypeId = ProductionMineralShortageEventTypeId,
            Message = $"Shortage of {mineralName} in Production of {resolvedProjectName} at {colonyName}",
            RaceId = raceId,
            SystemId = EntityId.Invalid,
            PopulationId = colonyId,
            CommanderId = EntityId.Invalid,
            Category = Features.EventLog.Components.EventCategory.PopProduction,
            X = 0,
            Y = 0,
            Timestamp = timestamp,
            ToastAction = null,
            Persistent = false,
            NotificationLevel = "toast_if_paused",
            EventDescription = ProductionMineralShortageDescription,
            DefaultBgColor = ProductionMineralShortageBgColor,
            DefaultFgColor = ProductionMineralShortageFgColor,
        });
    }

    /// <summary>
    /// Prefers a non-blank custom name, then a label with the colony's Id, then a fixed unknown
    /// label when there is no entity.
    /// </summary>
    private static string GetColonyName(IEntityRef? colonyEntity)
    {
        if (colonyEntity != null && colonyEntity.Has<CustomNameComponent>())
        {
            var customName = colonyEntity.Get<CustomNameComponent>().CustomName.ToString();
            if (!string.IsNullOrWhiteSpace(customName))
            {
                return customName;
            }
        }

        return colonyEntity == null ? "Unknown Colony" : $"Colony {colonyEntity.Id.Id}";
    }
}

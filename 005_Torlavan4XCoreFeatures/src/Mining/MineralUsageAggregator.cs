/*
 * Projects how much of each mineral one colony will use per year, keyed by resource handle and
 * split into construction, ordnance, shipyard, refinery and maintenance buckets. ComputeBreakdown
 * reads the colony's capacity component once, then passes it and one shared dictionary through
 * four aggregators: the industry queue, shipyard tasks, refinery capacity and maintenance-supply
 * capacity. Each aggregator finds a yearly BP figure and multiplies it by per-BP mineral rates
 * taken from designs, class build costs or templates. AddUsage sums the results into the
 * dictionary, and ComputeTotalProjectedUsage reduces each handle's buckets to a single positive
 * total.
 */
using System.Collections.Generic;
using System.Text.Json;
using Torlavan.Api;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Features.Shipyard.Systems;

namespace Torlavan4X.Core.Features.Mining;

internal static class MineralUsageAggregator
{
    private const string SoriumResourceId = "p4x.sorium";
    private const string DuraniumResourceId = "p4x.duranium";
    private const string UridiumResourceId = "p4x.uridium";
    private const string GalliciteResourceId = "p4x.gallicite";
    /// <summary>
    /// Works out to 31,536,000; it turns the per-second LastProdRate of a queue item into a yearly
    /// figure, so it can be compared with the yearly BP rates.
    /// </summary>
    private const double SecondsPerYear = 365.0 * 24.0 * 60.0 * 60.0;
    /// <summary>
    /// Refinery BP per year is divided by this to give sorium per year; for example, 4000 BP/year
    /// gives 2 sorium/year.
    /// </summary>
    private const double FuelPerSorium = 2000.0;
    /// <summary>
    /// The position of each entry matters: index i is paired with MaterialCosts[i] of ordnance and
    /// component designs and with the amounts array in BuildClassMineralCostRates, so reordering
    /// this list would charge costs to the wrong mineral.
    /// </summary>
    private static readonly string[] IndustryMineralResourceIds =
    [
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
        "p4x.gallicite"
    ];

    /// <summary>
    /// Yearly mineral amounts for one resource handle, one field per usage bucket; a missing
    /// dictionary entry reads as all zeros.
    /// </summary>
    internal struct MineralUsageBreakdown
    {
        public double Construction;
        public double Ordnance;
        public double ShipyardTasks;
        public double Refinery;
        public double Maintenance;

        public double Total => Construction + Ordnance + ShipyardTasks + Refinery + Maintenance;
    }

    public static Dictionary<int, MineralUsageBreakdown> ComputeBreakdown(
        IWorld world,
        EntityId colonyId,
        IEntityRef colonyEntity,
        IndustryTemplateProvider templates)
    {
        // The generation is cleared, so queue items and normalized shipyard colony ids are
        // compared with the generation-zero form of the colony id.
        var normalizedColonyId = new EntityId(colonyId.Id, 0);
        var breakdown = new Dictionary<int, MineralUsageBreakdown>();
        // A null colony or a missing component gives a default capacity, and
        // ResolveCategoryRatePerYear then falls back to race-based or colony rates.
        var capacity = colonyEntity?.Has<ColonyIndustryCapacityComponent>() == true
            ? colonyEntity.Get<ColonyIndustryCapacityComponent>()
            : default;

        // All four aggregators only add to the shared dictionary. Queue items of Refinery or
        // Maintenance category count in the Construction bucket here, and the two capacity passes
        // below add their own Refinery and Maintenance usage.
        AggregateIndustryQueue(world, normalizedColonyId, colonyEntity, templates, capacity, breakdown);
        AggregateShipyardTasks(world, normalizedColonyId, templates, breakdown);
        AggregateRefineryCapacity(world, colonyEntity, templates, capacity, breakdown);
        AggregateMspCapacity(world, colonyEntity, templates, capacity, breakdown);

        return breakdown;
    }

    public static Dictionary<int, double> ComputeTotalProjectedUsage(
        IWorld world,
        EntityId colonyId,
        IEntityRef colonyEntity,
        IndustryTemplateProvider templates)
    {
        var breakdown = ComputeBreakdown(world, colonyId, colonyEntity, templates);
        var totals = new Dictionary<int, double>();
        foreach (var (handle, values) in breakdown)
        {
            // Handles whose buckets sum to zero or less are left out of the result.
            if (values.Total > 0.0)
            {
                totals[handle] = values.Total;
            }
        }

        return totals;
    }

    private static void AggregateIndustryQueue(
        IWorld world,
        EntityId colonyId,
        IEntityRef colonyEntity,
        IndustryTemplateProvider templates,
        in ColonyIndustryCapacityComponent capacity,
        IDictionary<int, MineralUsageBreakdown> breakdown)
    {
        // Items are gathered first and sorted before use because earlier items take category
        // capacity before later ones; ordering by QueueIndex, then by entity id on ties, makes
        // that allocation deterministic.
        var queueItems = new List<(EntityId Id, IndustryQueueItemComponent Item)>();
        world.ForEach((EntityId itemId, ref IndustryQueueItemComponent item) =>
        {
            if (item.ColonyId != colonyId)
            {
                return;
            }

            queueItems.Add((itemId, item));
        });

        queueItems.Sort((left, right) =>
        {
            var queueOrder = left.Item.QueueIndex.CompareTo(right.Item.QueueIndex);
            return queueOrder != 0 ? queueOrder : left.Id.Id.CompareTo(right.Id.Id);
        });

        // These configured rates stay fixed and feed each item's cap percent. The copies below
        // shrink as items use capacity. Example: construction is 1000 BP/yr; item A has cap 60%
        // and 5000 BP left, so it gets min(1000, 600, 5000) = 600 and 400 remains; item B at cap
        // 100% then gets min(400, 1000, remaining).
        var configuredConstructionRate = ResolveCategoryRatePerYear(world, colonyEntity, capacity, ProductionCategory.Construction);
        var configuredOrdnanceRate = ResolveCategoryRatePerYear(world, colonyEntity, capacity, ProductionCategory.Ordnance);
        var configuredFighterRate = ResolveCategoryRatePerYear(world, colonyEntity, capacity, ProductionCategory.Fighter);
        var configuredRefineryRate = ResolveCategoryRatePerYear(world, colonyEntity, capacity, ProductionCategory.Refinery);
        var configuredMspRate = ResolveCategoryRatePerYear(world, colonyEntity, capacity, ProductionCategory.Maintenance);
        var configuredGroundTrainingRate = ResolveCategoryRatePerYear(world, colonyEntity, capacity, ProductionCategory.GroundTraining);

        var constructionRateBp = configuredConstructionRate;
        var ordnanceRateBp = configuredOrdnanceRate;
        var fighterRateBp = configuredFighterRate;
        var refineryRateBp = configuredRefineryRate;
        var mspRateBp = configuredMspRate;
        var groundTrainingRateBp = configuredGroundTrainingRate;

        foreach (var (_, item) in queueItems)
        {
            // Empty, paused or unresolvable items neither add usage nor consume capacity.
            if (item.Amount <= 0 || item.IsPaused || !TryResolveQueueProject(world, item, templates, out var project))
            {
                continue;
            }

            var configuredCategoryRateBp = GetCategoryBp(
                project.ProductionCategory,
                configuredConstructionRate,
                configuredOrdnanceRate,
                configuredFighterRate,
                configuredRefineryRate,
                configuredMspRate,
                configuredGroundTrainingRate);
            var dynamicCategoryRateBp = GetCategoryBp(
                project.ProductionCategory,
                constructionRateBp,
                ordnanceRateBp,
                fighterRateBp,
                refineryRateBp,
                mspRateBp,
                groundTrainingRateBp);
            // A category with no configured rate, or whose pool earlier items have used up,
            // contributes nothing; categories unknown to GetCategoryBp resolve to 0 and land here.
            if (configuredCategoryRateBp <= 0.0 || dynamicCategoryRateBp <= 0.0)
            {
                continue;
            }

            // Remaining work covers the whole batch; for example, cost 200, amount 3 and progress
            // 150 give 450 BP, clamped at zero if progress overshoots.
            var remainingBp = System.Math.Max(0.0, project.BpCost * item.Amount - item.ProgressBp);
            if (remainingBp <= 0.0)
            {
                continue;
            }

            // Out-of-range cap percents are clamped, so a negative cap gives a zero share and a
            // cap above 100 still gives the full configured rate.
            var capPercent = System.Math.Clamp(item.CapPercent, 0.0, 100.0);
            var configuredCapRate = configuredCategoryRateBp * (capPercent / 100.0);
            var appliedBp = System.Math.Min(dynamicCategoryRateBp, System.Math.Min(configuredCapRate, remainingBp));
            if (appliedBp <= 0.0)
            {
                continue;
            }

            // LastProdRate is a float; negatives are clamped to 0. When a positive observed rate
            // exists, it caps the projection, so an item running slower than its allocation shows
            // the lower figure; a zero rate falls back to the allocation.
            var observedRatePerYear = System.Math.Max(0f, item.LastProdRate) * SecondsPerYear;
            var displayedAppliedBp = observedRatePerYear > 0.0
                ? System.Math.Min(observedRatePerYear, appliedBp)
                : appliedBp;
            if (displayedAppliedBp <= 0.0)
            {
                continue;
            }

            // Only Ordnance maps to its own bucket; every other production category, fighters
            // included, is counted under Construction.
            AddProjectedUsage(
                breakdown,
                project.MineralCostRates,
                MapQueueCategory(project.ProductionCategory),
                displayedAppliedBp);

            // The shown amount, not the allocation, is deducted, so capacity an item is not
            // actually using stays available to later items in the queue.
            DeductCategoryBp(
                project.ProductionCategory,
                displayedAppliedBp,
                ref constructionRateBp,
                ref ordnanceRateBp,
                ref fighterRateBp,
                ref refineryRateBp,
                ref mspRateBp,
                ref groundTrainingRateBp);
        }
    }

    /// <summary>
    /// Adds usage for the colony's active shipyard tasks. Paused tasks and scrap tasks are skipped,
    /// and each task's yearly BP is capped by its remaining work; for example, a 1200 BP/yr rate
    /// with 500 BP left counts 500.
    /// </summary>
    private static void AggregateShipyardTasks(
        IWorld world,
        EntityId colonyId,
        IndustryTemplateProvider templates,
        IDictionary<int, MineralUsageBreakdown> breakdown)
    {
        world.ForEach((EntityId taskId, ref ShipyardTask task) =>
        {
            if (ShipyardUiStateSystem.NormalizeEntityId(task.ColonyId) != colonyId || task.Paused || task.TaskType == ShipyardTaskType.Scrap)
            {
                return;
            }

            var remainingBp = System.Math.Max(0.0, task.TotalBP - task.CompletedBP);
            // The TotalBP check also keeps the per-BP rate divisions from running with a zero or
            // negative cost.
            if (remainingBp <= 0.0 || task.TotalBP <= 0.0)
            {
                return;
            }

            var shipyardEntity = world.GetEntity(ShipyardUiStateSystem.NormalizeEntityId(task.ShipyardId));
            var yearlyBuildRate = ShipyardUiStateSystem.ComputeTaskBuildRate(world, shipyardEntity, task);
            if (yearlyBuildRate <= 0.0)
            {
                return;
            }

            // Tasks with no known mineral breakdown add nothing.
            var mineralCostRates = BuildShipyardTaskMineralRates(world, taskId, task, templates);
            if (mineralCostRates.Count == 0)
            {
                return;
            }

            AddProjectedUsage(breakdown, mineralCostRates, MineralUsageCategory.ShipyardTasks, System.Math.Min(yearlyBuildRate, remainingBp));
        });
    }

    /// <summary>
    /// A colony lacking the fuel reserves component is still charged; only an explicit
    /// FuelProductionEnabled of false stops the refinery charge.
    /// </summary>
    private static void AggregateRefineryCapacity(
        IWorld world,
        IEntityRef colonyEntity,
        IndustryTemplateProvider templates,
        in ColonyIndustryCapacityComponent capacity,
        IDictionary<int, MineralUsageBreakdown> breakdown)
    {
        if (colonyEntity?.Has<ColonyFuelReserves>() == true && !colonyEntity.Get<ColonyFuelReserves>().FuelProductionEnabled)
        {
            return;
        }

        var refineryRateBp = ResolveCategoryRatePerYear(world, colonyEntity, capacity, ProductionCategory.Refinery);
        if (refineryRateBp <= 0.0)
        {
            return;
        }

        var soriumHandle = templates.GetResourceHandle(SoriumResourceId);
        // A negative handle means the provider has no such resource, so no sorium usage can be
        // recorded.
        if (soriumHandle < 0)
        {
            return;
        }

        AddUsage(breakdown, soriumHandle, MineralUsageCategory.Refinery, refineryRateBp / FuelPerSorium);
    }

    /// <summary>
    /// The gating matches the refinery pass: only a present stockpile component with production
    /// disabled skips the charge.
    /// </summary>
    private static void AggregateMspCapacity(
        IWorld world,
        IEntityRef colonyEntity,
        IndustryTemplateProvider templates,
        in ColonyIndustryCapacityComponent capacity,
        IDictionary<int, MineralUsageBreakdown> breakdown)
    {
        if (colonyEntity?.Has<ColonyMSPStockpile>() == true && !colonyEntity.Get<ColonyMSPStockpile>().MSPProductionEnabled)
        {
            return;
        }

        var mspRateBp = ResolveCategoryRatePerYear(world, colonyEntity, capacity, ProductionCategory.Maintenance);
        if (mspRateBp <= 0.0)
        {
            return;
        }

        // Per BP of maintenance capacity this charges 0.1 duranium, 0.05 uridium and 0.1
        // gallicite; 1000 BP/yr gives 100, 50 and 100. Unknown resources return negative handles,
        // which AddUsage drops.
        AddUsage(breakdown, templates.GetResourceHandle(DuraniumResourceId), MineralUsageCategory.Maintenance, mspRateBp * 0.1);
        AddUsage(breakdown, templates.GetResourceHandle(UridiumResourceId), MineralUsageCategory.Maintenance, mspRateBp * 0.05);
        AddUsage(breakdown, templates.GetResourceHandle(GalliciteResourceId), MineralUsageCategory.Maintenance, mspRateBp * 0.1);
    }

    /// <summary>
    /// Picks a yearly BP rate in three tiers: the configured capacity if positive, then a fallback
    /// computed from race rates and the colony's industry multiplier, and, for Construction only,
    /// the colony's IndustryRate clamped at zero. With no colony entity, only the first tier can
    /// apply.
    /// </summary>
    private static double ResolveCategoryRatePerYear(
        IWorld world,
        IEntityRef colonyEntity,
        in ColonyIndustryCapacityComponent capacity,
        ProductionCategory category)
    {
        var configuredRateBp = IndustryCapacityCalculator.GetConfiguredCapacity(capacity, category);
        if (configuredRateBp > 0.0)
        {
            return configuredRateBp;
        }

        if (colonyEntity == null)
        {
            return 0.0;
        }

        var raceRates = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colonyEntity);
        var industryMultiplier = ColonyProductionModifiers.FromEntity(colonyEntity).GetIndustryMultiplier();
        var fallbackRateBp = IndustryCapacityCalculator.ComputeFallbackCapacity(capacity, raceRates, industryMultiplier, category);
        if (fallbackRateBp > 0.0)
        {
            return fallbackRateBp;
        }

        return category == ProductionCategory.Construction
            ? System.Math.Max(0.0, ColonyProductionRates.FromEntity(colonyEntity).IndustryRate)
            : 0.0;
    }

    /// <summary>
    /// Checks ids in a fixed order: ordnance design, component design, ship class, then template.
    /// The first positive id decides the outcome; if its entity fails the checks, the item is
    /// unresolved, and later ids are not tried.
    /// </summary>
    private static bool TryResolveQueueProject(
        IWorld world,
        in IndustryQueueItemComponent item,
        IndustryTemplateProvider templates,
        out ResolvedQueueProject project)
    {
        if (item.OrdnanceDesignId.Id > 0)
        {
            var ordnanceEntity = world.GetEntity(new EntityId(item.OrdnanceDesignId.Id, 0));
            if (ordnanceEntity is not null &&
                ordnanceEntity.Has<OrdnanceDesign>() &&
                ordnanceEntity.Has<OrdnanceDesignStatus>())
            {
                var ordnanceStatus = ordnanceEntity.Get<OrdnanceDesignStatus>();
                var ordnanceDesign = ordnanceEntity.Get<OrdnanceDesign>();
                // Only available designs with a positive cost count; the cost is BP per unit and
                // also the divisor for the mineral rates.
                if (ordnanceStatus.State == DesignState.Available && ordnanceDesign.Cost > 0.0)
                {
                    project = new ResolvedQueueProject(
                        ProductionCategory.Ordnance,
                        ordnanceDesign.Cost,
                        BuildOrdnanceMineralCostRates(ordnanceDesign, templates));
                    return true;
                }
            }

            project = default;
            return false;
        }

        if (item.ComponentDesignId.Id > 0)
        {
            var componentEntity = world.GetEntity(new EntityId(item.ComponentDesignId.Id, 0));
            if (componentEntity is not null &&
                componentEntity.Has<ComponentDesign>() &&
                componentEntity.Has<ComponentDesignStatus>())
            {
                var componentStatus = componentEntity.Get<ComponentDesignStatus>();
                var componentDesign = componentEntity.Get<ComponentDesign>();
                // The cost comes from StatsJson or DevelopmentCost; prototypes and unavailable
                // designs are treated as unresolved, even when a cost is found.
                var bpCost = ResolveComponentBpCost(componentDesign);
                if (componentStatus.State == DesignState.Available && !componentDesign.IsPrototype && bpCost > 0.0)
                {
                    project = new ResolvedQueueProject(
                        ProductionCategory.Construction,
                        bpCost,
                        BuildComponentMineralCostRates(componentDesign, bpCost, templates));
                    return true;
                }
            }

            project = default;
            return false;
        }

        if (item.ShipClassId.Id > 0)
        {
            var shipClassEntity = world.GetEntity(new EntityId(item.ShipClassId.Id, 0));
            if (shipClassEntity is not null && shipClassEntity.Has<ShipClass>())
            {
                var shipClass = shipClassEntity.Get<ShipClass>();
                // Only non-obsolete fighter or station classes are built through the queue; a
                // class flagged as both is treated as a station and uses the Construction pool.
                if (!shipClass.Obsolete && (shipClass.FighterClass || shipClass.StationClass))
                {
                    var bpCost = shipClassEntity.Has<ShipClassStats>()
                        ? shipClassEntity.Get<ShipClassStats>().TotalBuildCost
                        : 0.0;
                    if (bpCost > 0.0)
                    {
                        var productionCategory = shipClass.StationClass
                            ? ProductionCategory.Construction
                            : ProductionCategory.Fighter;
                        // Without ClassBuildCost every amount is zero, so the project still
                        // resolves and uses capacity but adds no minerals.
                        var buildCost = shipClassEntity.Has<ClassBuildCost>()
                            ? shipClassEntity.Get<ClassBuildCost>()
                            : default;
                        project = new ResolvedQueueProject(
                            productionCategory,
                            bpCost,
                            BuildClassMineralCostRates(buildCost, bpCost, templates));
                        return true;
                    }
                }
            }

            project = default;
            return false;
        }

        // With no design or class id set, the item falls back to a template looked up by
        // TemplateId.
        var templateId = item.TemplateId.ToString();
        if (!string.IsNullOrWhiteSpace(templateId) &&
            templates.TryGet(templateId, out var template) &&
            template.BpCost > 0.0)
        {
            project = new ResolvedQueueProject(
                template.GetResolvedProductionCategory(),
                template.BpCost,
                BuildTemplateMineralCostRates(template, templates));
            return true;
        }

        project = default;
        return false;
    }

    /// <summary>
    /// Rates are minerals per BP: 50 duranium on a 100 BP template gives 0.5 per BP, so 600 applied
    /// BP projects 300 duranium. Non-positive amounts and unknown resources are skipped.
    /// </summary>
    private static Dictionary<int, double> BuildTemplateMineralCostRates(
        IndustryTemplateDefinition template,
        IndustryTemplateProvider templates)
    {
        var rates = new Dictionary<int, double>();
        if (template.BpCost <= 0.0)
        {
            return rates;
        }

        foreach (var (resourceId, amount) in template.ResourceCosts)
        {
            if (amount <= 0f)
            {
                continue;
            }

            var handle = templates.GetResourceHandle(resourceId);
            if (handle >= 0)
            {
                rates[handle] = amount / template.BpCost;
            }
        }

        return rates;
    }

    private static Dictionary<int, double> BuildOrdnanceMineralCostRates(
        in OrdnanceDesign design,
        IndustryTemplateProvider templates)
    {
        var rates = new Dictionary<int, double>();
        if (design.Cost <= 0.0)
        {
            return rates;
        }

        // The fixed buffer is read by index over the mineral id list, so its entries must follow
        // that list's order.
        unsafe
        {
            fixed (double* costs = design.MaterialCosts)
            {
                for (var i = 0; i < IndustryMineralResourceIds.Length; i++)
                {
                    var amount = costs[i];
                    if (amount <= 0.0)
                    {
                        continue;
                    }

                    var handle = templates.GetResourceHandle(IndustryMineralResourceIds[i]);
                    if (handle >= 0)
                    {
                        rates[handle] = amount / design.Cost;
                    }
                }
            }
        }

        return rates;
    }

    /// <summary>
    /// Works like the ordnance version, but divides by the BP cost resolved from the component's
    /// stats instead of a field on the design.
    /// </summary>
    private static Dictionary<int, double> BuildComponentMineralCostRates(
        in ComponentDesign design,
        double bpCost,
        IndustryTemplateProvider templates)
    {
        var rates = new Dictionary<int, double>();
        if (bpCost <= 0.0)
        {
            return rates;
        }

        unsafe
        {
            fixed (double* costs = design.MaterialCosts)
            {
                for (var i = 0; i < IndustryMineralResourceIds.Length; i++)
                {
                    var amount = costs[i];
                    if (amount <= 0.0)
                    {
                        continue;
                    }

                    var handle = templates.GetResourceHandle(IndustryMineralResourceIds[i]);
                    if (handle >= 0)
                    {
                        rates[handle] = amount / bpCost;
                    }
                }
            }
        }

        return rates;
    }

    private static Dictionary<int, double> BuildClassMineralCostRates(
        in ClassBuildCost buildCost,
        double bpCost,
        IndustryTemplateProvider templates)
    {
        var rates = new Dictionary<int, double>();
        if (bpCost <= 0.0)
        {
            return rates;
        }

        // Listed in the same order as IndustryMineralResourceIds so that index i names the
        // matching mineral.
        double[] amounts =
        [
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
            buildCost.Gallicite
        ];

        for (var i = 0; i < IndustryMineralResourceIds.Length; i++)
        {
            var amount = amounts[i];
            if (amount <= 0.0)
            {
                continue;
            }

            var handle = templates.GetResourceHandle(IndustryMineralResourceIds[i]);
            if (handle >= 0)
            {
                rates[handle] = amount / bpCost;
            }
        }

        return rates;
    }

    /// <summary>
    /// Prefers the minerals stored on the task entity itself, then the build cost of the class
    /// shown for the task; with neither, the empty result makes the caller skip the task. Both
    /// divide by the task's TotalBP.
    /// </summary>
    private static Dictionary<int, double> BuildShipyardTaskMineralRates(
        IWorld world,
        EntityId taskId,
        in ShipyardTask task,
        IndustryTemplateProvider templates)
    {
        var taskEntity = world.GetEntity(taskId);
        if (taskEntity?.Has<ShipyardTaskMinerals>() == true)
        {
            return BuildShipyardTaskMineralRates(taskEntity.Get<ShipyardTaskMinerals>(), task.TotalBP, templates);
        }

        var classId = ShipyardUiStateSystem.ResolveTaskDisplayClassId(task);
        var classEntity = world.GetEntity(classId);
        if (classEntity?.Has<ClassBuildCost>() == true)
        {
            return BuildClassMineralCostRates(classEntity.Get<ClassBuildCost>(), task.TotalBP, templates);
        }

        return new Dictionary<int, double>();
    }

    private static Dictionary<int, double> BuildShipyardTaskMineralRates(
        in ShipyardTaskMinerals minerals,
        double bpCost,
        IndustryTemplateProvider templates)
    {
        // Copies the task minerals into a ClassBuildCost so that the class conversion supplies the
        // mineral order and the division.
        var buildCost = new ClassBuildCost
        {
            Duranium = minerals.Duranium,
            Neutronium = minerals.Neutronium,
            Corbomite = minerals.Corbomite,
            Tritanium = minerals.Tritanium,
            Boronide = minerals.Boronide,
            Mercassium = minerals.Mercassium,
            Vendarite = minerals.Vendarite,
            Sorium = minerals.Sorium,
            Uridium = minerals.Uridium,
            Corundium = minerals.Corundium,
            Gallicite = minerals.Gallicite
        };

        return BuildClassMineralCostRates(buildCost, bpCost, templates);
    }

    /// <summary>
    /// Reads a positive numeric "cost" property from the stats JSON. Malformed JSON is ignored and
    /// treated like a missing cost, so DevelopmentCost is used instead; a result of 0 leaves the
    /// component unresolved.
    /// </summary>
    private static double ResolveComponentBpCost(in ComponentDesign design)
    {
        var statsJson = design.StatsJson.ToString();
        if (!string.IsNullOrWhiteSpace(statsJson))
        {
            try
            {
                using var document = JsonDocument.Parse(statsJson);
                var root = document.RootElement;
                if (root.ValueKind == JsonValueKind.Object &&
                    root.TryGetProperty("cost", out var costElement) &&
                    costElement.ValueKind == JsonValueKind.Number)
                {
                    var cost = costElement.GetDouble();
                    if (cost > 0.0)
                    {
                        return cost;
                    }
                }
            }
            catch (JsonException)
            {
            }
        }

        return design.DevelopmentCost > 0.0 ? design.DevelopmentCost : 0.0;
    }

    /// <summary>
    /// Each mineral's amount is applied BP times its per-BP rate.
    /// </summary>
    private static void AddProjectedUsage(
        IDictionary<int, MineralUsageBreakdown> breakdown,
        IReadOnlyDictionary<int, double> mineralCostRates,
        MineralUsageCategory category,
        double appliedBp)
    {
        foreach (var (handle, ratePerBp) in mineralCostRates)
        {
            AddUsage(breakdown, handle, category, appliedBp * ratePerBp);
        }
    }

    /// <summary>
    /// Negative handles and non-positive amounts are dropped, so no entry is ever created for
    /// nothing.
    /// </summary>
    private static void AddUsage(
        IDictionary<int, MineralUsageBreakdown> breakdown,
        int handle,
        MineralUsageCategory category,
        double amount)
    {
        if (handle < 0 || amount <= 0.0)
        {
            return;
        }

        // A missing handle yields a zeroed struct. Because it is a value type, the updated copy
        // has to be written back below, or the addition is lost.
        breakdown.TryGetValue(handle, out var current);
        switch (category)
        {
            case MineralUsageCategory.Construction:
                current.Construction += amount;
                break;
            case MineralUsageCategory.Ordnance:
                current.Ordnance += amount;
                break;
            case MineralUsageCategory.ShipyardTasks:
                current.ShipyardTasks += amount;
                break;
            case MineralUsageCategory.Refinery:
                current.Refinery += amount;
                break;
            case MineralUsageCategory.Maintenance:
                current.Maintenance += amount;
                break;
        }

        breakdown[handle] = current;
    }

    private static MineralUsageCategory MapQueueCategory(ProductionCategory category)
    {
        return category == ProductionCategory.Ordnance
            ? MineralUsageCategory.Ordnance
            : MineralUsageCategory.Construction;
    }

    /// <summary>
    /// Conversion shares the construction pool; categories not listed get 0, which makes the queue
    /// pass skip them.
    /// </summary>
    private static double GetCategoryBp(
        ProductionCategory category,
        double constructionBp,
        double ordnanceBp,
        double fighterBp,
        double refineryBp,
        double mspBp,
        double groundTrainingBp)
    {
        return category switch
        {
            ProductionCategory.Construction => constructionBp,
            ProductionCategory.Ordnance => ordnanceBp,
            ProductionCategory.Fighter => fighterBp,
            ProductionCategory.Refinery => refineryBp,
            ProductionCategory.Maintenance => mspBp,
            ProductionCategory.GroundTraining => groundTrainingBp,
            ProductionCategory.Conversion => constructionBp,
            _ => 0.0
        };
    }

    /// <summary>
    /// Deducts from the same pool GetCategoryBp reads, including Conversion from construction, so
    /// the read and the deduction stay paired; unlisted categories deduct nothing.
    /// </summary>
    private static void DeductCategoryBp(
        ProductionCategory category,
        double appliedBp,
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
                constructionBp -= appliedBp;
                break;
            case ProductionCategory.Ordnance:
                ordnanceBp -= appliedBp;
                break;
            case ProductionCategory.Fighter:
                fighterBp -= appliedBp;
                break;
            case ProductionCategory.Refinery:
                refineryBp -= appliedBp;
                break;
            case ProductionCategory.Maintenance:
                mspBp -= appliedBp;
                break;
            case ProductionCategory.GroundTraining:
                groundTrainingBp -= appliedBp;
                break;
        }
    }

    /// <summary>
    /// BP cost is per unit; the caller multiplies it by the queue amount. MineralCostRates maps
    /// handles to minerals per BP.
    /// </summary>
    private readonly record struct ResolvedQueueProject(
        ProductionCategory ProductionCategory,
        double BpCost,
        Dictionary<int, double> MineralCostRates);

    /// <summary>
    /// Buckets in MineralUsageBreakdown; AddUsage picks the field to add to from this value.
    /// </summary>
    private enum MineralUsageCategory
    {
        Construction,
        Ordnance,
        ShipyardTasks,
        Refinery,
        Maintenance
    }
}

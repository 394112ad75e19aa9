/*
 * Advances shipyard tasks on each simulation update. It first caches every colony's mineral
 * stockpiles and every ShipyardTask, then sorts the tasks into priority order. It then walks the
 * tasks and hands out slipways per shipyard until each yard's slipway count is used up. Each
 * running task gains build points from its yard's build rate scaled by elapsed time, and pays
 * minerals and wealth in proportion to the points actually applied. Mineral deductions write
 * through both the cache and the stockpile entities, so tasks later in the order see what earlier
 * tasks consumed. A finished task applies its effect (new ship, repair, class change or
 * scrapping), publishes events and destroys its own entity.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Colony.Components;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Industry.Systems;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Npc;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ColonySummary;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Features.AutoPause;
using Sys = Torlavan.Api.ISystem;

namespace Torlavan4X.Core.Features.Shipyard.Systems;

/// <summary>
/// Registered in the simulation group; the RunOrder value places it relative to the other
/// simulation systems, which matters because it reads stockpiles and writes ships, fleets and
/// wealth within the same update.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunOrder(20)]
public sealed class ShipyardConstructionSystem : Sys
{
    /// <summary>
    /// Product of 3600 × 24 × 365 = 31,536,000; Update divides build rate × DeltaTime by this, so
    /// the build rate is treated as points per that many units of DeltaTime.
    /// </summary>
    private const double SecondsPerYear = 3600d * 24d * 365d;
    /// <summary>
    /// Slack used in both completion tests so that floating-point remainders such as 199.99995 of
    /// 200 BP still count as finished.
    /// </summary>
    private const double CompletionTolerance = 1e-4;
    /// <summary>
    /// Fixed event type ids put on each GameEventOccurred so that listeners can tell shortage
    /// events from completion events.
    /// </summary>
    private const int ShipyardTaskMineralShortageEventTypeId = 92;
    private const int ShipyardTaskCompleteEventTypeId = 93;
    private const string ShipyardTaskMineralShortageDescription = "Shipyard Task Mineral Shortage";
    private const string ShipyardTaskCompleteDescription = "Shipyard Task Complete";
    private const string ShipyardTaskBgColor = "#12202b";
    private const string ShipyardTaskFgColor = "#8ed0ff";
    private const string ShipyardTaskWarningBgColor = "#2a180f";
    private const string ShipyardTaskWarningFgColor = "#ffbf7f";
    /// <summary>
    /// The eleven mineral ids pair one-to-one with the fields of ShipyardTaskMinerals; they are
    /// turned into integer resource handles through the template provider whenever costs are built
    /// or deducted.
    /// </summary>
    private const string DuraniumResourceId = "p4x.duranium";
    private const string NeutroniumResourceId = "p4x.neutronium";
    private const string CorbomiteResourceId = "p4x.corbomite";
    private const string TritaniumResourceId = "p4x.tritanium";
    private const string BoronideResourceId = "p4x.boronide";
    private const string MercassiumResourceId = "p4x.mercassium";
    private const string VendariteResourceId = "p4x.vendarite";
    private const string SoriumResourceId = "p4x.sorium";
    private const string UridiumResourceId = "p4x.uridium";
    private const string CorundiumResourceId = "p4x.corundium";
    private const string GalliciteResourceId = "p4x.gallicite";

    /// <summary>
    /// Supplies resource handles and display names; a negative handle means the id is unknown and
    /// that mineral is skipped.
    /// </summary>
    private readonly IndustryTemplateProvider _templates;
    /// <summary>
    /// Optional; when null, no shortage or completion events are published, but task progress and
    /// completion still happen.
    /// </summary>
    private readonly IEventBus? _eventBus;
    /// <summary>
    /// Only passed through to ShipFactory when a construction task finishes.
    /// </summary>
    private readonly IGameRegistry? _registry;
    /// <summary>
    /// Rebuilt at the start of every Update from the world, then sorted; it holds the order in
    /// which tasks claim slipways and minerals.
    /// </summary>
    private readonly List<TaskOrderEntry> _tasks = new();
    /// <summary>
    /// Per-update snapshot keyed by normalized colony id, then by resource handle. Amount is
    /// lowered in place as tasks consume minerals, so it stays in step with the stockpile
    /// components for the rest of the update.
    /// </summary>
    private readonly Dictionary<EntityId, Dictionary<int, (EntityId StockpileId, double Amount, double Reserve)>> _stockByColony = new();
    /// <summary>
    /// Slipways already claimed this update, keyed by the shipyard's raw numeric id (generation
    /// ignored); cleared before the task loop.
    /// </summary>
    private readonly Dictionary<long, int> _activeByShipyard = new();

    public ShipyardConstructionSystem(IndustryTemplateProvider templates, IEventBus? eventBus = null, IGameRegistry? registry = null)
    {
        _templates = templates;
        _eventBus = eventBus;
        _registry = registry;
    }

    /// <summary>
    /// Exits early on zero or negative elapsed time, so a paused clock does no work and never
    /// divides progress by a bad delta.
    /// </summary>
    public void Update(IWorld world, GameTime time)
    {
        var deltaYears = time.DeltaTime;
        if (deltaYears <= 0d)
        {
            return;
        }

        // Both caches must be rebuilt before sorting and before the loop; the loop and
        // DeductTaskMinerals read _stockByColony, and sorting needs class sizes and names gathered
        // here.
        BuildStockCache(world);
        BuildTaskQueue(world);
        if (_tasks.Count == 0)
        {
            return;
        }

        _tasks.Sort(CompareTaskPriority);
        // Cleared per update so slipway claims never carry over between ticks.
        _activeByShipyard.Clear();
        for (var index = 0; index < _tasks.Count; index++)
        {
            var entry = _tasks[index];
            // Each task is looked up again rather than trusted from the snapshot, because a task
            // completed earlier in this loop may have destroyed entities this one depends on.
            var taskEntity = ResolveEntity(world, entry.TaskId);
            if (taskEntity is null || !taskEntity.Has<ShipyardTask>())
            {
                continue;
            }

            // Taken by ref so that the CompletedBP increment below writes back into the component.
            ref var task = ref taskEntity.Get<ShipyardTask>();
            // Paused tasks, tasks at colonies without population and tasks whose shipyard is gone
            // all skip before a slipway is claimed, so they never block lower-priority tasks.
            if (task.Paused)
            {
                continue;
            }

            var colonyEntity = ResolveEntity(world, task.ColonyId);
            if (colonyEntity is null || !colonyEntity.Has<PopulationComponent>() || !PopulationStatus.HasPopulation(colonyEntity.Get<PopulationComponent>()))
            {
                continue;
            }

            var shipyardEntity = ResolveEntity(world, task.ShipyardId);
            if (shipyardEntity is null || !shipyardEntity.Has<Components.Shipyard>())
            {
                continue;
            }

            var shipyard = shipyardEntity.Get<Components.Shipyard>();
            // The claim happens before the completion and build-rate checks, so a task that
            // finishes instantly or has a zero build rate still occupies one of the yard's
            // slipways this update.
            if (!ConsumesActiveSlipway(world, shipyardEntity, entry))
            {
                continue;
            }

            // Finishes tasks that need no work (TotalBP at or near zero) or that are already
            // within tolerance of done, without charging anything further.
            if (task.TotalBP <= CompletionTolerance || task.CompletedBP + CompletionTolerance >= task.TotalBP)
            {
                CompleteTask(world, time.TotalTime, colonyEntity, taskEntity);
                continue;
            }

            // Refits are rated against the target class, all other task types against ClassId.
            var processingClassId = ResolveProcessingClassId(task);
            var buildRate = ShipyardUiStateSystem.ComputeTaskBuildRate(world, shipyardEntity, processingClassId, task.IsCommercial);
            if (buildRate <= 0d)
            {
                continue;
            }

            // Example: a rate of 3153.6 with DeltaTime 86,400 gives 3153.6 × 86,400 / 31,536,000 =
            // 8.64 BP this update.
            var totalBpThisFrame = buildRate * deltaYears / SecondsPerYear;
            if (totalBpThisFrame <= 0d || task.TotalBP <= 0d)
            {
                continue;
            }

            // Progress is expressed as a fraction of the whole task, because the mineral check and
            // the deductions work against full-task mineral totals.
            var fraction = totalBpThisFrame / task.TotalBP;
            if (fraction <= 0d)
            {
                continue;
            }

            var effectiveFraction = fraction;
            int? blockingMineralHandle = null;
            var isAiRace = false;
            // Races carrying NpcDesignPhilosophyComponent skip the mineral cap below, so their
            // progress is limited only by build rate and remaining BP.
            var aiRaceEntity = ResolveEntity(world, task.RaceId);
            if (aiRaceEntity is not null && aiRaceEntity.Has<NpcDesignPhilosophyComponent>())
            {
                isAiRace = true;
            }

            // Scrap tasks never check or pay minerals, whoever owns them.
            if (task.TaskType != ShipyardTaskType.Scrap && !isAiRace)
            {
                // A colony with no stockpile entries gets an empty dictionary, and the check runs
                // against no stock at all.
                if (!_stockByColony.TryGetValue(ShipyardUiStateSystem.NormalizeEntityId(task.ColonyId), out var colonyStockpile))
                {
                    colonyStockpile = new Dictionary<int, (EntityId StockpileId, double Amount, double Reserve)>();
                }
                var integrationCosts = BuildMineralCostRates(taskEntity);
                // The check receives full-task mineral totals and the requested fraction. Its
                // CappedQuantity becomes the fraction actually allowed, and LimitingMineralHandle
                // names the mineral that held it back.
                var mineralCheck = MineralBottleneckCheck.Check(colonyStockpile, integrationCosts, fraction);
                effectiveFraction = mineralCheck.CappedQuantity;
                blockingMineralHandle = mineralCheck.LimitingMineralHandle;
                // Published on every update in which the cap is below the request, so a lasting
                // shortage produces one event per update.
                if (blockingMineralHandle is not null && effectiveFraction < fraction)
                {
                    EmitMineralShortageEvent(world, time.TotalTime, colonyEntity, taskEntity, blockingMineralHandle.Value);
                }
            }

            var remainingBP = Math.Max(0d, task.TotalBP - task.CompletedBP);
            // Clamps progress to what is left. Example: TotalBP 200, CompletedBP 195 and a request
            // of 8.64 BP give appliedBP 5.
            var appliedBP = Math.Min(effectiveFraction * task.TotalBP, remainingBP);
            if (appliedBP <= 0d)
            {
                continue;
            }

            // Minerals and wealth are charged on the applied share, not the requested one. In the
            // example, 5 / 200 = 0.025 of each mineral total is deducted, and 5 is charged as
            // wealth.
            var appliedFraction = appliedBP / task.TotalBP;
            if (task.TaskType != ShipyardTaskType.Scrap)
            {
                DeductTaskMinerals(world, task, taskEntity, appliedFraction);
                DeductWealth(world, task.RaceId, task.TaskType, appliedBP, time.TotalTime);
            }
            task.CompletedBP += appliedBP;
            // Completion is checked right after progress, so a task that crosses its total
            // finishes in the same update.
            if (task.CompletedBP + CompletionTolerance >= task.TotalBP)
            {
                CompleteTask(world, time.TotalTime, colonyEntity, taskEntity);
            }
        }
    }

    /// <summary>
    /// Stockpile rows are grouped under the normalized colony id so that lookups with ids of any
    /// generation meet the same entry. If two stockpiles share a colony and resource, the last one
    /// visited wins.
    /// </summary>
    private void BuildStockCache(IWorld world)
    {
        _stockByColony.Clear();
        world.ForEach<ColonyStockpileComponent>((stockpileId, ref stockpile) =>
        {
            var normalizedColonyId = ShipyardUiStateSystem.NormalizeEntityId(stockpile.ColonyId);
            if (!_stockByColony.TryGetValue(normalizedColonyId, out var byResource))
            {
                byResource = new Dictionary<int, (EntityId StockpileId, double Amount, double Reserve)>();
                _stockByColony[normalizedColonyId] = byResource;
            }

            // Keeps the stockpile entity id so that later deductions can write the new amount back
            // to the component.
            byResource[stockpile.ResourceHandle] = (stockpileId, stockpile.Amount, stockpile.Reserve);
        });
    }

    /// <summary>
    /// Snapshots every task with the sort keys needed by CompareTaskPriority; tasks whose entity
    /// cannot be resolved are left out.
    /// </summary>
    private void BuildTaskQueue(IWorld world)
    {
        _tasks.Clear();
        world.ForEach<ShipyardTask>((taskId, ref task) =>
        {
            var taskEntity = ResolveEntity(world, taskId);
            if (taskEntity is null)
            {
                return;
            }

            var unitName = ResolveTaskName(world, taskEntity, task);
            var processingClassId = ResolveProcessingClassId(task);
            var classSize = 0d;
            // An unresolved class sorts as size 0, behind every class with a positive size.
            if (TryGetClassSize(world, processingClassId, out var resolvedClassSize))
            {
                classSize = resolvedClassSize;
            }
            _tasks.Add(new TaskOrderEntry(taskId, task, classSize, unitName));
        });
    }

    /// <summary>
    /// Orders by Priority ascending, then non-freighters before freighters (false sorts before
    /// true), then larger ClassSize first, then unit name case-insensitively, and finally by task
    /// id so that the order is total and stable between updates.
    /// </summary>
    private static int CompareTaskPriority(TaskOrderEntry left, TaskOrderEntry right)
    {
        if (left.Task.Priority != right.Task.Priority)
        {
            return left.Task.Priority.CompareTo(right.Task.Priority);
        }

        var freighterComparison = left.Task.IsFreighter.CompareTo(right.Task.IsFreighter);
        if (freighterComparison != 0)
        {
            return freighterComparison;
        }

        // Operands are swapped on purpose so that bigger classes sort earlier.
        var classSizeComparison = right.ClassSize.CompareTo(left.ClassSize);
        if (classSizeComparison != 0)
        {
            return classSizeComparison;
        }

        var unitNameComparison = string.Compare(left.UnitName, right.UnitName, StringComparison.OrdinalIgnoreCase);
        if (unitNameComparison != 0)
        {
            return unitNameComparison;
        }

        return left.TaskId.Id.CompareTo(right.TaskId.Id);
    }

    /// <summary>
    /// Returns false when the yard belongs to a parent ship that no longer resolves, or when every
    /// slipway is already taken this update. Otherwise it claims one slipway. A negative Slipways
    /// value is treated as zero, which always refuses.
    /// </summary>
    private bool ConsumesActiveSlipway(IWorld world, IEntityRef shipyardEntity, TaskOrderEntry entry)
    {
        ref var shipyard = ref shipyardEntity.Get<Components.Shipyard>();
        if (shipyard.ParentShipId != EntityId.Invalid && ResolveEntity(world, shipyard.ParentShipId) is null)
        {
            return false;
        }

        // A missing key leaves usedSlipways at 0, which is the first claim for that yard.
        _activeByShipyard.TryGetValue(shipyardEntity.Id.Id, out var usedSlipways);
        if (usedSlipways >= Math.Max(0, shipyard.Slipways))
        {
            return false;
        }

        _activeByShipyard[shipyardEntity.Id.Id] = usedSlipways + 1;
        return true;
    }

    /// <summary>
    /// Returns full-task mineral totals by resource handle, leaving out zero amounts and unknown
    /// ids; a task without ShipyardTaskMinerals yields an empty map.
    /// </summary>
    private Dictionary<int, double> BuildMineralCostRates(IEntityRef taskEntity)
    {
        var costs = new Dictionary<int, double>();
        if (!taskEntity.Has<ShipyardTaskMinerals>())
        {
            return costs;
        }

        var minerals = taskEntity.Get<ShipyardTaskMinerals>();
        AddMineralCost(costs, DuraniumResourceId, minerals.Duranium);
        AddMineralCost(costs, NeutroniumResourceId, minerals.Neutronium);
        AddMineralCost(costs, CorbomiteResourceId, minerals.Corbomite);
        AddMineralCost(costs, TritaniumResourceId, minerals.Tritanium);
        AddMineralCost(costs, BoronideResourceId, minerals.Boronide);
        AddMineralCost(costs, MercassiumResourceId, minerals.Mercassium);
        AddMineralCost(costs, VendariteResourceId, minerals.Vendarite);
        AddMineralCost(costs, SoriumResourceId, minerals.Sorium);
        AddMineralCost(costs, UridiumResourceId, minerals.Uridium);
        AddMineralCost(costs, CorundiumResourceId, minerals.Corundium);
        AddMineralCost(costs, GalliciteResourceId, minerals.Gallicite);
        return costs;
    }

    private void AddMineralCost(Dictionary<int, double> costs, string resourceId, double amount)
    {
        if (amount <= 0d)
        {
            return;
        }

        var handle = _templates.GetResourceHandle(resourceId);
        if (handle >= 0)
        {
            costs[handle] = amount;
        }
    }

    /// <summary>
    /// Charges each mineral total × fraction against the colony's cached stock. Nothing is charged
    /// when the colony has no cache entry or the task has no mineral component.
    /// </summary>
    private void DeductTaskMinerals(IWorld world, ShipyardTask task, IEntityRef taskEntity, double fraction)
    {
        if (fraction <= 0d)
        {
            return;
        }

        var normalizedColonyId = ShipyardUiStateSystem.NormalizeEntityId(task.ColonyId);
        if (!_stockByColony.TryGetValue(normalizedColonyId, out var colonyStockpile) || !taskEntity.Has<ShipyardTaskMinerals>())
        {
            return;
        }

        var minerals = taskEntity.Get<ShipyardTaskMinerals>();
        DeductMineral(world, colonyStockpile, DuraniumResourceId, minerals.Duranium * fraction);
        DeductMineral(world, colonyStockpile, NeutroniumResourceId, minerals.Neutronium * fraction);
        DeductMineral(world, colonyStockpile, CorbomiteResourceId, minerals.Corbomite * fraction);
        DeductMineral(world, colonyStockpile, TritaniumResourceId, minerals.Tritanium * fraction);
        DeductMineral(world, colonyStockpile, BoronideResourceId, minerals.Boronide * fraction);
        DeductMineral(world, colonyStockpile, MercassiumResourceId, minerals.Mercassium * fraction);
        DeductMineral(world, colonyStockpile, VendariteResourceId, minerals.Vendarite * fraction);
        DeductMineral(world, colonyStockpile, SoriumResourceId, minerals.Sorium * fraction);
        DeductMineral(world, colonyStockpile, UridiumResourceId, minerals.Uridium * fraction);
        DeductMineral(world, colonyStockpile, CorundiumResourceId, minerals.Corundium * fraction);
        DeductMineral(world, colonyStockpile, GalliciteResourceId, minerals.Gallicite * fraction);
    }

    /// <summary>
    /// Lowers one resource in both the cache and the stockpile component, clamping at zero. A
    /// resource the colony does not stock is not charged at all, and Reserve is carried over
    /// unchanged.
    /// </summary>
    private void DeductMineral(
        IWorld world,
        Dictionary<int, (EntityId StockpileId, double Amount, double Reserve)> colonyStockpile,
        string resourceId,
        double amount)
    {
        if (amount <= 0d)
        {
            return;
        }

        var handle = _templates.GetResourceHandle(resourceId);
        if (handle < 0 || !colonyStockpile.TryGetValue(handle, out var stock))
        {
            return;
        }

        // Example: stock 3 and a charge of 5 leave 0, not −2.
        var nextAmount = Math.Max(0d, stock.Amount - amount);
        colonyStockpile[handle] = (stock.StockpileId, nextAmount, stock.Reserve);
        var stockpileEntity = ResolveEntity(world, stock.StockpileId);
        if (stockpileEntity is not null && stockpileEntity.Has<ColonyStockpileComponent>())
        {
            stockpileEntity.Get<ColonyStockpileComponent>().Amount = nextAmount;
        }
    }

    /// <summary>
    /// Construction, Repair and AutoRefit are booked as military construction; Refit and any other
    /// type fall into Industry. The amount charged equals the BP applied this update.
    /// </summary>
    private static void DeductWealth(IWorld world, EntityId raceId, ShipyardTaskType taskType, double amount, double totalTime)
    {
        var category = taskType == ShipyardTaskType.Construction || taskType == ShipyardTaskType.Repair || taskType == ShipyardTaskType.AutoRefit
            ? WealthUseCategory.MilitaryConstructionCost
            : WealthUseCategory.Industry;
        WealthLedger.ApplyExpense(WealthEntityResolver.EnsureForRace(world, raceId), category, amount, WealthLedger.ToTimestamp(totalTime));
    }

    /// <summary>
    /// Re-reads the task from the entity so that the CompletedBP added this update is included,
    /// runs the type-specific effect, publishes events, and only then destroys the task entity,
    /// because the event text still reads the task's name components.
    /// </summary>
    private void CompleteTask(IWorld world, double timestamp, IEntityRef colonyEntity, IEntityRef taskEntity)
    {
        var task = taskEntity.Get<ShipyardTask>();
        switch (task.TaskType)
        {
            case ShipyardTaskType.Construction:
                CompleteConstruction(world, timestamp, taskEntity, task);
                break;
            case ShipyardTaskType.Repair:
                CompleteRepair(world, task);
                break;
            case ShipyardTaskType.Refit:
            case ShipyardTaskType.AutoRefit:
                CompleteRefit(world, task);
                break;
            case ShipyardTaskType.Scrap:
                CompleteScrap(world, task);
                break;
        }

        EmitTaskCompletedEvent(world, timestamp, colonyEntity, taskEntity, task);
        world.DestroyEntity(taskEntity.Id);
    }

    private void CompleteConstruction(IWorld world, double timestamp, IEntityRef taskEntity, ShipyardTask task)
    {
        var name = ResolveTaskName(world, taskEntity, task);
        // The ship takes the task's resolved name and is created with the task's fleet and admin
        // ids.
        ShipFactory.CreateShip(world, _registry, task.RaceId, task.ClassId, task.ColonyId, name, timestamp, task.FleetId, task.AdminId);
        GrantMaintenanceFacilities(world, task.ColonyId, task.ClassId);
    }

    /// <summary>
    /// Adds one maintenance facility per full 2500 tons of the built class. Example: 6000 tons
    /// gives floor(2.4) = 2, and anything under 2500 adds none. Colonies without
    /// ColonyIndustryCapacityComponent get nothing.
    /// </summary>
    private static void GrantMaintenanceFacilities(IWorld world, EntityId colonyId, EntityId classId)
    {
        var colonyEntity = ResolveEntity(world, colonyId);
        if (colonyEntity is null || !colonyEntity.Has<ColonyIndustryCapacityComponent>())
        {
            return;
        }

        var tonnage = MaintenanceSummaryQueries.ResolveShipTonnage(world, classId);
        var addedFacilities = (int)Math.Floor(Math.Max(0d, tonnage) / 2500d);
        if (addedFacilities <= 0)
        {
            return;
        }

        colonyEntity.Get<ColonyIndustryCapacityComponent>().MaintenanceFacilityCount += addedFacilities;
    }

    /// <summary>
    /// Clears the damage cost and returns the ship to the normal maintenance state; it does nothing
    /// if the ship or its maintenance component is gone.
    /// </summary>
    private static void CompleteRepair(IWorld world, ShipyardTask task)
    {
        var shipEntity = ResolveEntity(world, task.ShipId);
        if (shipEntity is null || !shipEntity.Has<ShipMaintenanceState>())
        {
            return;
        }

        ref var maintenance = ref shipEntity.Get<ShipMaintenanceState>();
        maintenance.DamageCost = 0d;
        maintenance.State = ShipMaintenanceState.Normal;
    }

    private static void CompleteRefit(IWorld world, ShipyardTask task)
    {
        var shipEntity = ResolveEntity(world, task.ShipId);
        if (shipEntity is null || !shipEntity.Has<ShipClassRef>())
        {
            return;
        }

        // Only the numeric part of RefitClassId is stored, so the ship's class reference drops the
        // generation.
        shipEntity.Get<ShipClassRef>().ClassEntityId = task.RefitClassId.Id;
    }

    /// <summary>
    /// Decrements the owning fleet's ShipCount, never below zero, then destroys the ship. The fleet
    /// id is rebuilt with generation 0 and normalized because ShipFleetRef holds only the numeric
    /// id.
    /// </summary>
    private static void CompleteScrap(IWorld world, ShipyardTask task)
    {
        var shipEntity = ResolveEntity(world, task.ShipId);
        if (shipEntity is null)
        {
            return;
        }

        if (shipEntity.Has<ShipFleetRef>())
        {
            var fleetId = ShipyardUiStateSystem.NormalizeEntityId(new EntityId(shipEntity.Get<ShipFleetRef>().FleetEntityId, 0));
            var fleetEntity = ResolveEntity(world, fleetId);
            if (fleetEntity is not null && fleetEntity.Has<FleetComponent>())
            {
                ref var fleet = ref fleetEntity.Get<FleetComponent>();
                fleet.ShipCount = Math.Max(0, fleet.ShipCount - 1);
            }
        }

        world.DestroyEntity(shipEntity.Id);
    }

    /// <summary>
    /// Sort record built by BuildTaskQueue. Task is used for ordering only; the loop reads the live
    /// component again through TaskId.
    /// </summary>
    private readonly record struct TaskOrderEntry(EntityId TaskId, ShipyardTask Task, double ClassSize, string UnitName);

    /// <summary>
    /// Emits nothing without an event bus, for a negative handle, or when the task component is
    /// missing. RaceId falls back to Invalid when the colony has no ColonyComponent.
    /// </summary>
    private void EmitMineralShortageEvent(IWorld world, double timestamp, IEntityRef colonyEntity, IEntityRef taskEntity, int limitingMineralHandle)
    {
        if (_eventBus is null || limitingMineralHandle < 0 || !taskEntity.Has<ShipyardTask>())
        {
            return;
        }

        var task = taskEntity.Get<ShipyardTask>();
        var resourceName = _templates.GetResourceName(limitingMineralHandle);
        var taskName = ShipyardUiStateSystem.DescribeTask(world, task);
        _eventBus.Publish(new GameEventOccurred
        {
            EventTypeId = ShipyardTaskMineralShortageEventTypeId,
            Message = $"Shortage of {resourceName} in shipyard task: {taskName} at {GetColonyName(colonyEntity)}",
            RaceId = colonyEntity.Has<ColonyComponent>() ? colonyEntity.Get<ColonyComponent>().OwnerRaceId : EntityId.Invalid,
            SystemId = EntityId.Invalid,
            PopulationId = colonyEntity.Id,
            CommanderId = EntityId.Invalid,
            Category = EventCategory.PopShipbuilding,
            X = 0,
            Y = 0,
            Timestamp = timestamp,
            ToastAction = null,
            Persistent = false,
            NotificationLevel = "toast_if_paused",
            EventDescription = ShipyardTaskMineralShortageDescription,
            DefaultBgColor = ShipyardTaskWarningBgColor,
            DefaultFgColor = ShipyardTaskWarningFgColor
        });
    }

    /// <summary>
    /// Always publishes the general completion event when a bus exists. Construction at an owned
    /// colony also sends ConstructionCompletedEvent, with the timestamp scaled by 1000 and
    /// truncated to a long.
    /// </summary>
    private void EmitTaskCompletedEvent(IWorld world, double timestamp, IEntityRef colonyEntity, IEntityRef taskEntity, ShipyardTask task)
    {
        if (_eventBus is null)
        {
            return;
        }

        _eventBus.Publish(new GameEventOccurred
        {
            EventTypeId = ShipyardTaskCompleteEventTypeId,
            Message = DescribeCompletionMessage(world, taskEntity, task, colonyEntity),
            RaceId = colonyEntity.Has<ColonyComponent>() ? colonyEntity.Get<ColonyComponent>().OwnerRaceId : EntityId.Invalid,
            SystemId = EntityId.Invalid,
            PopulationId = colonyEntity.Id,
            CommanderId = EntityId.Invalid,
            Category = EventCategory.PopShipbuilding,
            X = 0,
            Y = 0,
            Timestamp = timestamp,
            ToastAction = null,
            Persistent = false,
            NotificationLevel = "toast_success",
            EventDescription = ShipyardTaskCompleteDescription,
            DefaultBgColor = ShipyardTaskBgColor,
            DefaultFgColor = ShipyardTaskFgColor
        });
        if (task.TaskType == ShipyardTaskType.Construction && colonyEntity.Has<ColonyComponent>())
        {
            _eventBus.Publish(new ConstructionCompletedEvent(
                AutoPauseTriggerSystem.ResolveFactionPlayerId(world, colonyEntity.Get<ColonyComponent>().OwnerRaceId.Id),
                (long)(timestamp * 1000.0)));
        }
    }

    /// <summary>
    /// Picks the wording by task type; any type outside the five listed gets a generic line naming
    /// only the colony.
    /// </summary>
    private static string DescribeCompletionMessage(IWorld world, IEntityRef taskEntity, ShipyardTask task, IEntityRef colonyEntity)
    {
        return task.TaskType switch
        {
            ShipyardTaskType.Construction => $"Construction of {ResolveTaskName(world, taskEntity, task)} completed at {GetColonyName(colonyEntity)}",
            ShipyardTaskType.Repair => $"Repairs completed for {ResolveTaskName(world, taskEntity, task)} at {GetColonyName(colonyEntity)}",
            ShipyardTaskType.Refit => $"Refit completed for {ResolveTaskName(world, taskEntity, task)} at {GetColonyName(colonyEntity)}",
            ShipyardTaskType.AutoRefit => $"Auto refit completed for {ResolveTaskName(world, taskEntity, task)} at {GetColonyName(colonyEntity)}",
            ShipyardTaskType.Scrap => $"Scrapping completed for {ResolveTaskName(world, taskEntity, task)} at {GetColonyName(colonyEntity)}",
            _ => $"Shipyard task completed at {GetColonyName(colonyEntity)}"
        };
    }

    /// <summary>
    /// Reports false and size 0 when the class entity is missing or has no ShipClass.
    /// </summary>
    private static bool TryGetClassSize(IWorld world, EntityId classId, out double classSize)
    {
        var classEntity = ResolveEntity(world, classId);
        if (classEntity is null || !classEntity.Has<ShipClass>())
        {
            classSize = 0;
            return false;
        }

        classSize = classEntity.Get<ShipClass>().TotalSize;
        return true;
    }

    private static EntityId ResolveProcessingClassId(ShipyardTask task)
    {
        return task.TaskType switch
        {
            ShipyardTaskType.Refit or ShipyardTaskType.AutoRefit => ShipyardUiStateSystem.NormalizeEntityId(task.RefitClassId),
            _ => ShipyardUiStateSystem.NormalizeEntityId(task.ClassId)
        };
    }

    /// <summary>
    /// Takes the first non-blank name from the task's custom name, then the task's metadata name,
    /// then the target ship's name, and finally a fixed label.
    /// </summary>
    private static string ResolveTaskName(IWorld world, IEntityRef taskEntity, ShipyardTask task)
    {
        if (taskEntity.Has<CustomNameComponent>())
        {
            var value = taskEntity.Get<CustomNameComponent>().CustomName.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        if (taskEntity.Has<MetadataComponent>())
        {
            var value = taskEntity.Get<MetadataComponent>().Name.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        var shipEntity = ResolveEntity(world, task.ShipId);
        if (shipEntity is not null && shipEntity.Has<Ship.Components.ShipInstance>())
        {
            var value = shipEntity.Get<Ship.Components.ShipInstance>().ShipName.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return "Shipyard Task";
    }

    /// <summary>
    /// Same fallback chain as task names, ending in the numeric colony id.
    /// </summary>
    private static string GetColonyName(IEntityRef colonyEntity)
    {
        if (colonyEntity.Has<CustomNameComponent>())
        {
            var value = colonyEntity.Get<CustomNameComponent>().CustomName.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        if (colonyEntity.Has<MetadataComponent>())
        {
            var value = colonyEntity.Get<MetadataComponent>().Name.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return $"Colony {colonyEntity.Id.Id}";
    }

    /// <summary>
    /// Invalid ids resolve to null. An id with a nonzero generation that is not found is retried
    /// with generation 0, which lets ids stored with or without a generation reach the same entity.
    /// </summary>
    private static IEntityRef? ResolveEntity(IWorld world, EntityId entityId)
    {
        if (entityId == EntityId.Invalid)
        {
            return null;
        }

        var entity = world.GetEntity(entityId);
        if (entity is null && entityId.Generation != 0)
        {
            entity = world.GetEntity(new EntityId(entityId.Id, 0));
        }

        return entity;
    }
}

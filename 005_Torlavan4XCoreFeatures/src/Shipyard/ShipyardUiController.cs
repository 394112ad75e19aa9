/*
 * Builds the shipyard tab of the colony management UI and supplies the static helpers its panel
 * builders call for select options, grid rows and display strings drawn from world entities.
 * PopulateShipyardTab first refreshes derived state through ShipyardUiStateSystem, then passes one
 * state component by reference through the grid, detail, upgrade, minerals, task-creation and
 * task-list builders in a fixed order, and can time each stage. Task rows are sorted by priority,
 * given active slipway slots per shipyard, given build rates and ETAs, and can then be re-sorted
 * by ETA. Entity lookups retry with generation 0 when the stored generation no longer resolves,
 * and display names fall back from custom names to type-specific names to metadata.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core;
using Torlavan4X.Core.Features.CivilianShipping.Components;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.ClassDesign.UI;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.EventLog;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Features.Shipyard.Systems;
using Torlavan4X.Core.Features.Shipyard.UI;
using Torlavan4X.Core.Features.Shipyard.Calculations;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Shipyard;

/// <summary>
/// Holds no instance fields; the panel builders below are static readonly, so every controller
/// instance and every call shares the same builder objects.
/// </summary>
public sealed class ShipyardUiController
{
    // Performance logging is opt-in: set the TORLAVAN_PERF_UI=1 environment variable to enable it.
    private static readonly bool _perfUiEnabled =
        Environment.GetEnvironmentVariable("TORLAVAN_PERF_UI") == "1";

    /// <summary>
    /// A 365-day year, 31,536,000 seconds, with no leap days; build rates are per year, so ETAs and
    /// durations convert through this value.
    /// </summary>
    internal const double SecondsPerYear = 365 * 24 * 60 * 60;
    private static readonly ShipyardGridBuilder ShipyardGridBuilder = new();
    private static readonly ShipyardUpgradePanelBuilder UpgradePanelBuilder = new();
    private static readonly ShipyardTaskCreationPanelBuilder TaskCreationPanelBuilder = new();
    private static readonly ShipyardTaskListBuilder TaskListBuilder = new();
    private static readonly ShipyardDetailPanelBuilder DetailPanelBuilder = new();
    private static readonly ShipyardMineralsGridBuilder MineralsGridBuilder = new();

    /// <summary>
    /// Registry ids turned into resource handles by AddMineralRowByResourceId; the other minerals
    /// in TryPopulateSelectedTaskMinerals are written inline.
    /// </summary>
    internal const string DuraniumResourceId = "p4x.duranium";
    internal const string NeutroniumResourceId = "p4x.neutronium";
    /// <summary>
    /// When timing is enabled but this is null, the stage timings are still measured but the Info
    /// call is skipped.
    /// </summary>
    internal static IGameLogger? PerfLogger;

    // ------------------------------------------------------------------
    // Tab population
    // ------------------------------------------------------------------

    public void PopulateShipyardTab(WidgetDefinition root, IFeatureContext context)
    {
        // Forwards the context's world and registry to the overload that does the work.
        PopulateShipyardTab(root, context.World, context.Registry);
    }

    public void PopulateShipyardTab(WidgetDefinition root, IWorld world, IGameRegistry? registry)
    {
        // The stopwatch is null when timing is off, so each perfSw?.Elapsed falls back to 0
        // through ?? and every Restart is skipped.
        var perfSw = _perfUiEnabled ? Stopwatch.StartNew() : null;
        // The state is taken by reference and passed by ref to every builder, so values one
        // builder writes are seen by the builders after it.
        ref var state = ref ColonyManagementUiStateAccessor.EnsureState(world);
        // Derived state is refreshed before any builder runs so all panels read the same updated
        // values.
        ShipyardUiStateSystem.UpdateDerivedState(world, ref state);
        var derivedMs = perfSw?.Elapsed.TotalMilliseconds ?? 0;

        perfSw?.Restart();
        ShipyardGridBuilder.Populate(root, world, ref state);
        var gridMs = perfSw?.Elapsed.TotalMilliseconds ?? 0;

        perfSw?.Restart();
        DetailPanelBuilder.Populate(root, world, registry, ref state);
        var detailMs = perfSw?.Elapsed.TotalMilliseconds ?? 0;

        perfSw?.Restart();
        UpgradePanelBuilder.Populate(root, world, registry, ref state);
        // The minerals grid is timed together with the upgrade panel, so its cost appears inside
        // the upgrade figure.
        MineralsGridBuilder.Populate(root, world, registry, ref state);
        var upgradeMs = perfSw?.Elapsed.TotalMilliseconds ?? 0;

        perfSw?.Restart();
        TaskCreationPanelBuilder.Populate(root, world, registry, ref state);
        var taskCreateMs = perfSw?.Elapsed.TotalMilliseconds ?? 0;

        perfSw?.Restart();
        // The detail panel's task list is built before the full task list; each gets its own
        // timing.
        TaskListBuilder.PopulateDetailTasks(root, world, ref state);
        var detailTasksMs = perfSw?.Elapsed.TotalMilliseconds ?? 0;

        perfSw?.Restart();
        TaskListBuilder.Populate(root, world, ref state);
        var taskListMs = perfSw?.Elapsed.TotalMilliseconds ?? 0;

        if (perfSw != null)
        {
            // The total is the sum of the stage timings, not a separate measurement, so the time
            // spent formatting the log line is not counted.
            var totalMs = derivedMs + gridMs + detailMs + upgradeMs + taskCreateMs + detailTasksMs + taskListMs;
            PerfLogger?.Info("Core.Perf",
                $"[PopulateShipyardTab] total={totalMs:F1}ms " +
                $"derived={derivedMs:F1} grid={gridMs:F1} detail={detailMs:F1} " +
                $"upgrade={upgradeMs:F1} taskCreate={taskCreateMs:F1} detailTasks={detailTasksMs:F1} taskList={taskListMs:F1}");
        }
    }

    /// <summary>
    /// Lists every class except the one already tooled whose size fits the yard's capacity. Unlike
    /// BuildRetoolGridRows it does not drop shipping-line classes and does not filter naval or
    /// commercial classes. It returns an empty list when the entity is missing or has no Shipyard
    /// component.
    /// </summary>
    internal static List<SelectOptionDefinition> BuildRetoolOptions(IWorld world, IEntityRef? shipyardEntity)
    {
        var options = new SelectOptionBuilder();
        if (shipyardEntity == null || !shipyardEntity.Has<Shipyard.Components.Shipyard>())
            return options.Build();

        ref var shipyard = ref shipyardEntity.Get<Shipyard.Components.Shipyard>();
        var classes = ClassComponentRegistry.GetAllClassesSorted(world);
        for (var index = 0; index < classes.Count; index++)
        {
            var (classId, shipClass) = classes[index];
            if (classId == shipyard.TooledClassId)
                continue;
            if (!ShipyardClassEligibility.FitsCapacity(in shipyard, shipClass.TotalSize))
                continue;

            // The option value is only the class Id; the generation is dropped, so whatever reads
            // the selection must resolve the class from the Id alone.
            options.Add(ResolveClassDisplayName(world, classId), classId.Id, makeDefault: false);
        }

        return options.Build();
    }

    /// <summary>
    /// Encodes both Id and generation so a recycled Id gets a different key; for example Id 12,
    /// generation 3 gives "entity_12_3", and EntityId.Invalid gives "entity_0_0".
    /// </summary>
    internal static string CreateEntityRowKey(EntityId entityId)
    {
        if (entityId == EntityId.Invalid)
            return "entity_0_0";
        return $"entity_{entityId.Id}_{entityId.Generation}";
    }

    /// <summary>
    /// Builds one grid row per class the yard could retool to. Classes are skipped when they are
    /// owned by a shipping line, already tooled, too large, or do not match the yard's naval or
    /// commercial type. The result is empty when the entity has no Shipyard component.
    /// </summary>
    internal static List<Dictionary<string, object?>> BuildRetoolGridRows(
        IWorld world,
        IGameRegistry? registry,
        IEntityRef? shipyardEntity)
    {
        var rows = new List<Dictionary<string, object?>>();
        if (shipyardEntity == null || !shipyardEntity.Has<Shipyard.Components.Shipyard>())
            return rows;

        ref var shipyard = ref shipyardEntity.Get<Shipyard.Components.Shipyard>();
        var classes = ClassComponentRegistry.GetAllClassesSorted(world);
        for (var index = 0; index < classes.Count; index++)
        {
            var (classId, shipClass) = classes[index];
            var classEntity = world.GetEntity(classId);

            // Skip commercial ships (owned by shipping lines)
            if (classEntity != null && classEntity.Has<ShippingLineOwner>())
                continue;

            if (classId == shipyard.TooledClassId)
                continue;
            if (!ShipyardClassEligibility.FitsCapacity(in shipyard, shipClass.TotalSize))
                continue;

            // Filter by shipyard type: naval shipyards can't build commercial ships,
            // commercial shipyards can't build naval ships.
            if (shipyard.Type == ShipyardType.Commercial && !shipClass.Commercial)
                continue;
            if (shipyard.Type == ShipyardType.Naval && shipClass.Commercial)
                continue;

            // Size is shown in tons as TotalSize × 50, rounded up; for example TotalSize 10.01
            // gives 500.5 and is shown as 501.
            var tons = (int)Math.Ceiling(shipClass.TotalSize * 50);
            // Stats are optional; without them the build cost is 0 and the cell shows "—".
            var stats = classEntity != null && classEntity.Has<ClassDesign.Components.ShipClassStats>()
                ? classEntity.Get<ClassDesign.Components.ShipClassStats>()
                : (ClassDesign.Components.ShipClassStats?)null;
            var buildCost = stats.HasValue ? stats.Value.TotalBuildCost : 0.0;

            var hull = HullDescriptionRegistry.GetByAuroraId(registry, (int)shipClass.HullDescriptionId);

            List<WidgetDefinition>? tooltipContent = null;
            string? tooltipSeverity = null;
            // A tooltip needs both class stats and a hull description; otherwise both tooltip keys
            // are stored as null.
            if (stats != null && hull != null)
            {
                var hasObsolete = HasObsoleteComponents(world, classId);
                tooltipContent = ShipClassTooltipBuilder.BuildTooltip(shipClass, stats.Value, hull, hasObsolete, shipClass.Commercial);
                tooltipSeverity = ShipClassTooltipBuilder.GetSeverity(shipClass, hasObsolete, shipClass.Commercial);
            }

            // The context-menu payload carries the class Id and generation, while the row key
            // carries them as text through CreateEntityRowKey.
            rows.Add(new Dictionary<string, object?>
            {
                ["id"] = CreateEntityRowKey(classId),
                ["class_name"] = ResolveClassDisplayName(world, classId),
                ["size_tons"] = tons.ToString("N0"),
                ["hull"] = hull != null ? hull.Description : "—",
                ["role"] = GetRoleLabel(shipClass),
                ["build_cost"] = buildCost > 0 ? buildCost.ToString("N1") : "—",
                ["_row_tooltip_content"] = tooltipContent,
                ["_row_tooltip_severity"] = tooltipSeverity,
                ["ContextMenuItems"] = new List<MenuItemDefinition>
                {
                    new MenuItemDefinition
                    {
                        Text = "Open in Class Designer",
                        Command = "core.shipyard.open_class_in_designer",
                        CommandPayload = new { ClassId = new { classId.Id, classId.Generation } }
                    }
                }
            });
        }

        return rows;
    }

    /// <summary>
    /// Checks run in a fixed order, so a class flagged as both station and fighter is labelled
    /// "Station". A main function described as "None" becomes "Military".
    /// </summary>
    private static string GetRoleLabel(ShipClass shipClass)
    {
        if (shipClass.StationClass)
            return "Station";
        if (shipClass.FighterClass)
            return "Fighter";
        if (shipClass.Commercial)
            return "Commercial";
        var mainFunc = ClassSpecGenerator.GetMainFunctionDescription(shipClass.MainFunction);
        return mainFunc != "None" ? mainFunc : "Military";
    }

    /// <summary>
    /// Returns true at the first component design marked obsolete. Designs whose entity is missing
    /// or has no ComponentDesignStatus count as not obsolete.
    /// </summary>
    private static bool HasObsoleteComponents(IWorld world, EntityId classId)
    {
        foreach (var (designId, _, _) in ClassComponentRegistry.GetClassComponentDesigns(world, classId))
        {
            var designEntity = world.GetEntity(designId);
            if (designEntity != null && designEntity.Has<ComponentDesignStatus>())
            {
                var status = designEntity.Get<ComponentDesignStatus>();
                if (status.State == DesignState.Obsolete)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Repair, Scrap and any other type fall to the default and get no class options. Construction
    /// offers only the tooled class. Refit and AutoRefit list every non-obsolete, buildable class
    /// that fits capacity, excluding the selected ship's current class.
    /// </summary>
    internal static List<SelectOptionDefinition> BuildTaskClassOptions(
        IWorld world,
        IEntityRef? shipyardEntity,
        ShipyardTaskType taskType,
        EntityId selectedShipId)
    {
        var options = new SelectOptionBuilder();
        if (shipyardEntity == null || !shipyardEntity.Has<Shipyard.Components.Shipyard>())
            return options.Build();

        switch (taskType)
        {
            case ShipyardTaskType.Construction:
            case ShipyardTaskType.Refit:
            case ShipyardTaskType.AutoRefit:
            {
                ref var shipyard = ref shipyardEntity.Get<Shipyard.Components.Shipyard>();
                // All three types require the tooled class to exist as a ShipClass entity;
                // otherwise no options are offered, even for refits that could target other
                // classes.
                if (shipyard.TooledClassId == EntityId.Invalid ||
                    !TryGetClassEntity(world, shipyard.TooledClassId, out _, out _))
                {
                    return options.Build();
                }

                if (taskType == ShipyardTaskType.Construction)
                {
                    options.Add(ResolveClassDisplayName(world, shipyard.TooledClassId), shipyard.TooledClassId.Id, makeDefault: false);
                    return options.Build();
                }

                // If the selected ship or its class cannot be resolved, nothing is excluded and
                // every eligible class is offered.
                var excludedClassId = EntityId.Invalid;
                if (TryResolveShipClass(world, selectedShipId, out var shipClassId, out _, out _))
                    excludedClassId = shipClassId;

                var classes = ClassComponentRegistry.GetAllClassesSorted(world);
                for (var index = 0; index < classes.Count; index++)
                {
                    var (classId, candidateClass) = classes[index];
                    if (candidateClass.Obsolete || !ClassComponentRegistry.IsClassBuildable(world, classId))
                        continue;
                    if (classId == excludedClassId)
                        continue;
                    if (!ShipyardClassEligibility.FitsCapacity(in shipyard, candidateClass.TotalSize))
                        continue;

                    options.Add(ResolveClassDisplayName(world, classId), classId.Id, makeDefault: false);
                }

                return options.Build();
            }

            default:
                return options.Build();
        }
    }

    /// <summary>
    /// Lists the selected colony owner's ships that are not destroyed, by display name, for task
    /// types that target an existing ship. Every other task type gets an empty list, as does a
    /// missing colony.
    /// </summary>
    internal static List<SelectOptionDefinition> BuildTaskShipOptions(
        IWorld world,
        ColonyManagementUiStateComponent state,
        ShipyardTaskType taskType)
    {
        var options = new SelectOptionBuilder();
        if (state.SelectedColonyId == EntityId.Invalid ||
            (taskType != ShipyardTaskType.Repair &&
             taskType != ShipyardTaskType.Refit &&
             taskType != ShipyardTaskType.Scrap &&
             taskType != ShipyardTaskType.AutoRefit))
        {
            return options.Build();
        }

        var colony = world.GetEntity(state.SelectedColonyId);
        if (colony == null || !colony.Has<ColonyComponent>())
            return options.Build();

        var ownerRaceId = colony.Get<ColonyComponent>().OwnerRaceId;
        var selectedTargetClassId = ShipyardUiStateSystem.NormalizeEntityId(state.SelectedTaskClassId);
        var ships = new List<(EntityId Id, string Name)>();
        world.ForEach<ShipInstance, ShipClassRef>((shipId, ref ship, ref classRef) =>
        {
            // The ship's race is stored as a raw Id, so it is compared with the Id part of the
            // colony owner's EntityId.
            if (ship.Destroyed || ship.RaceEntityId != ownerRaceId.Id)
                return;

            if (taskType == ShipyardTaskType.Refit || taskType == ShipyardTaskType.AutoRefit)
            {
                // The class reference holds only a raw Id, so it is rebuilt with generation 0 and
                // normalized like the selected target class. For refits this drops ships that are
                // already of the target class.
                var currentClassId = ShipyardUiStateSystem.NormalizeEntityId(new EntityId(classRef.ClassEntityId, 0));
                if (selectedTargetClassId != EntityId.Invalid && currentClassId == selectedTargetClassId)
                    return;
            }

            var shipEntity = world.GetEntity(shipId);
            ships.Add((shipId, ResolveShipDisplayName(shipEntity)));
        });

        // The sort is ordinal and case-insensitive; ships with no name resolve to an empty string
        // and sort first, and ships with the same name each keep their own option.
        ships.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase));
        for (var index = 0; index < ships.Count; index++)
            options.Add(ships[index].Name, ships[index].Id.Id, makeDefault: false);

        return options.Build();
    }

    internal static List<SelectOptionDefinition> BuildTaskFleetOptions(IWorld world)
    {
        var options = new SelectOptionBuilder();
        // "No Fleet" with value 0 is added before the sorted fleets, so it always stays the first
        // option.
        options.Add("No Fleet", 0L, makeDefault: false);

        var fleets = new List<(EntityId Id, string Name)>();
        world.ForEach<FleetComponent>((fleetId, ref _) =>
        {
            var fleetEntity = world.GetEntity(fleetId);
            if (fleetEntity == null)
                return;
            fleets.Add((fleetId, ResolveEntityName(fleetEntity)));
        });

        fleets.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase));
        for (var index = 0; index < fleets.Count; index++)
            options.Add(fleets[index].Name, fleets[index].Id.Id, makeDefault: false);

        return options.Build();
    }

    /// <summary>
    /// A task can be created only when a shipyard is selected, its entity is valid and the computed
    /// cost in state is positive. Each task type then needs its own selections: a class, a ship, or
    /// both.
    /// </summary>
    internal static bool CanCreateTask(
        IWorld world,
        IEntityRef? shipyardEntity,
        ref ColonyManagementUiStateComponent state,
        ShipyardTaskType taskType)
    {
        if (shipyardEntity == null || !shipyardEntity.Has<Shipyard.Components.Shipyard>() || !state.ShipyardSelected)
            return false;
        if (state.ShipyardTaskCost <= 0)
            return false;

        return taskType switch
        {
            ShipyardTaskType.Construction => state.SelectedTaskClassId != EntityId.Invalid,
            ShipyardTaskType.Repair => state.SelectedTaskShipId != EntityId.Invalid,
            ShipyardTaskType.Scrap => state.SelectedTaskShipId != EntityId.Invalid,
            ShipyardTaskType.Refit => state.SelectedTaskClassId != EntityId.Invalid &&
                                       state.SelectedTaskShipId != EntityId.Invalid,
            ShipyardTaskType.AutoRefit => state.SelectedTaskClassId != EntityId.Invalid &&
                                           state.SelectedTaskShipId != EntityId.Invalid,
            _ => false
        };
    }

    /// <summary>
    /// A mutable struct, so code that changes a row copied from the list must write it back with
    /// rows[index] = row or the change is lost. BuildRate and Eta stay 0 unless the row is active
    /// and not paused.
    /// </summary>
    internal struct ShipyardTaskRow
    {
        public EntityId TaskId;
        public EntityId ShipyardId;
        public ShipyardTask Task;
        public double ClassSize;
        public string ShipyardName;
        public string TaskDescription;
        public string UnitName;
        public string FleetName;
        public double BuildRate;
        public double Eta;
        public bool IsActive;
    }

    /// <summary>
    /// Collects the colony's tasks, sorts them by priority, marks which ones hold a slipway,
    /// computes rate and ETA for active ones, and then re-sorts by ETA unless sortBySize is set.
    /// </summary>
    internal static List<ShipyardTaskRow> BuildTaskRows(IWorld world, EntityId colonyId, bool sortBySize)
    {
        var rows = new List<ShipyardTaskRow>();
        var currentTime = ShipyardUiStateSystem.GetCurrentSimulationTime(world);

        world.ForEach<ShipyardTask>((taskId, ref task) =>
        {
            if (ShipyardUiStateSystem.NormalizeEntityId(task.ColonyId) != colonyId)
                return;

            var taskEntity = world.GetEntity(taskId);
            if (taskEntity == null)
                return;

            var shipyardEntity = ResolveEntity(world, task.ShipyardId);
            var taskClassId = ShipyardUiStateSystem.ResolveTaskDisplayClassId(task);
            // A task whose class cannot be resolved gets size 0, so it sorts after every larger
            // class within the same priority and freighter group.
            var classSize = TryGetClassEntity(world, taskClassId, out var _, out var shipClass)
                ? shipClass.TotalSize
                : 0.0;

            rows.Add(new ShipyardTaskRow
            {
                TaskId = taskId,
                ShipyardId = ShipyardUiStateSystem.NormalizeEntityId(task.ShipyardId),
                Task = task,
                ClassSize = classSize,
                ShipyardName = shipyardEntity != null ? ResolveEntityName(shipyardEntity) : "Shipyard",
                TaskDescription = ShipyardUiStateSystem.DescribeTask(world, task),
                UnitName = ResolveTaskUnitName(world, taskEntity, task),
                FleetName = ResolveFleetName(world, task.FleetId)
            });
        });

        // Priority order must come before slot assignment, because the first rows of each shipyard
        // in this order are the ones that get the slipways.
        rows.Sort(CompareTaskRowsByPriority);
        AssignActiveTaskSlots(world, rows);
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            if (!row.Task.Paused && row.IsActive)
            {
                var shipyardEntity = ResolveEntity(world, row.ShipyardId);
                row.BuildRate = ShipyardUiStateSystem.ComputeTaskBuildRate(world, shipyardEntity, row.Task);
                // Remaining BP is clamped at 0. ETA = now + remaining / rate years; for example
                // TotalBP 1000, CompletedBP 400 and rate 300 give 2 years, which is now +
                // 63,072,000 s. A zero rate or nothing remaining gives ETA 0.
                var remainingBP = Math.Max(0, row.Task.TotalBP - row.Task.CompletedBP);
                row.Eta = row.BuildRate > 0 && remainingBP > 0
                    ? currentTime + (remainingBP / row.BuildRate) * SecondsPerYear
                    : 0.0;
            }
            // Written back because row is a copy of the struct.
            rows[index] = row;
        }

        // With sortBySize set, the priority order from above is kept.
        if (!sortBySize)
        {
            rows.Sort(CompareTaskRowsByDate);
        }

        return rows;
    }

    /// <summary>
    /// Per shipyard, the first unpaused rows up to the Slipways count become active; paused rows
    /// and rows whose shipyard cannot be resolved take no slot. For example, with 2 slipways and
    /// three unpaused tasks, the first two are active and the third waits. A negative slipway count
    /// is treated as 0. Counts are keyed by the shipyard's Id only.
    /// </summary>
    private static void AssignActiveTaskSlots(IWorld world, List<ShipyardTaskRow> rows)
    {
        var activeByShipyard = new Dictionary<long, int>();

        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            if (row.Task.Paused)
            {
                row.IsActive = false;
                rows[index] = row;
                continue;
            }

            var shipyardEntity = ResolveEntity(world, row.ShipyardId);
            if (shipyardEntity == null || !shipyardEntity.Has<Shipyard.Components.Shipyard>())
            {
                row.IsActive = false;
                rows[index] = row;
                continue;
            }

            // A copy of the component; this method only reads it.
            var shipyard = shipyardEntity.Get<Shipyard.Components.Shipyard>();
            var slotLimit = Math.Max(0, shipyard.Slipways);
            activeByShipyard.TryGetValue(row.ShipyardId.Id, out var activeCount);

            row.IsActive = activeCount < slotLimit;
            if (row.IsActive)
                activeByShipyard[row.ShipyardId.Id] = activeCount + 1;

            rows[index] = row;
        }
    }

    // This ordering mirrors the Aurora task-list presentation rules:
    // priority bucket first, warships before freighters inside the same
    // priority, larger ships before smaller ones, then unit name tie-breaks.
    private static int CompareTaskRowsByPriority(ShipyardTaskRow left, ShipyardTaskRow right)
    {
        if (left.Task.Priority != right.Task.Priority)
            return left.Task.Priority.CompareTo(right.Task.Priority);

        // False sorts before true, so non-freighters come ahead of freighters.
        var freighterOrder = left.Task.IsFreighter.CompareTo(right.Task.IsFreighter);
        if (freighterOrder != 0)
            return freighterOrder;

        // The operands are reversed, which gives descending size.
        var sizeOrder = right.ClassSize.CompareTo(left.ClassSize);
        if (sizeOrder != 0)
            return sizeOrder;

        var nameOrder = string.Compare(left.UnitName, right.UnitName, StringComparison.OrdinalIgnoreCase);
        if (nameOrder != 0)
            return nameOrder;

        // The task Id is the last tie-break, so two distinct tasks never compare equal and the
        // order is deterministic.
        return left.TaskId.Id.CompareTo(right.TaskId.Id);
    }

    private static int CompareTaskRowsByDate(ShipyardTaskRow left, ShipyardTaskRow right)
    {
        // An ETA of 0 or less means none was computed, which covers paused, inactive and
        // already-finished rows.
        var leftHasEta = left.Eta > 0;
        var rightHasEta = right.Eta > 0;

        if (leftHasEta && rightHasEta)
        {
            var etaOrder = left.Eta.CompareTo(right.Eta);
            if (etaOrder != 0)
                return etaOrder;
        }
        else if (leftHasEta != rightHasEta)
        {
            // Rows with an ETA should always come first in chronological order.
            return leftHasEta ? -1 : 1;
        }

        // Fall back to the priority ordering whenever ETA ties or when a
        // paused row has no ETA to compare against.
        return CompareTaskRowsByPriority(left, right);
    }

    /// <summary>
    /// Returns false only when no task is selected or its entity cannot be found with a
    /// ShipyardTask. True means the case was handled, even when no rows were added: scrap tasks,
    /// finished tasks and tasks without a colony add nothing.
    /// </summary>
    internal static bool TryPopulateSelectedTaskMinerals(
        DataGridDefinition grid,
        IWorld world,
        IGameRegistry registry,
        ref ColonyManagementUiStateComponent state)
    {
        if (!state.ShipyardTaskSelected || state.SelectedShipyardTaskId == EntityId.Invalid)
            return false;

        var taskEntity = ResolveEntity(world, state.SelectedShipyardTaskId);
        if (taskEntity == null || !taskEntity.Has<ShipyardTask>())
            return false;

        var task = taskEntity.Get<ShipyardTask>();
        if (task.TaskType == ShipyardTaskType.Scrap)
            return true;

        // The remaining fraction scales the mineral and BP amounts; for example CompletedBP 250 of
        // 1000 gives 0.75. A non-positive TotalBP gives 0, which counts as finished.
        var remaining = task.TotalBP > 0
            ? Math.Max(0.0, 1.0 - Math.Clamp(task.CompletedBP / task.TotalBP, 0.0, 1.0))
            : 0.0;
        if (remaining <= 0)
            return true;

        if (task.ColonyId == EntityId.Invalid)
            return true;

        var resources = registry.Get<GameResource>();
        var stockByHandle = BuildStockByHandle(world, task.ColonyId);
        // Tasks without a ShipyardTaskMinerals component get only the BP row.
        if (taskEntity.Has<ShipyardTaskMinerals>())
        {
            var minerals = taskEntity.Get<ShipyardTaskMinerals>();
            // Rows appear in this fixed order, and any mineral with a zero remaining amount is
            // skipped inside AddMineralRowByResourceId.
            AddMineralRowByResourceId(grid, resources, DuraniumResourceId, minerals.Duranium * remaining, stockByHandle);
            AddMineralRowByResourceId(grid, resources, NeutroniumResourceId, minerals.Neutronium * remaining, stockByHandle);
            AddMineralRowByResourceId(grid, resources, "p4x.corbomite", minerals.Corbomite * remaining, stockByHandle);
            AddMineralRowByResourceId(grid, resources, "p4x.tritanium", minerals.Tritanium * remaining, stockByHandle);
            AddMineralRowByResourceId(grid, resources, "p4x.boronide", minerals.Boronide * remaining, stockByHandle);
            AddMineralRowByResourceId(grid, resources, "p4x.mercassium", minerals.Mercassium * remaining, stockByHandle);
            AddMineralRowByResourceId(grid, resources, "p4x.vendarite", minerals.Vendarite * remaining, stockByHandle);
            AddMineralRowByResourceId(grid, resources, "p4x.sorium", minerals.Sorium * remaining, stockByHandle);
            AddMineralRowByResourceId(grid, resources, "p4x.uridium", minerals.Uridium * remaining, stockByHandle);
            AddMineralRowByResourceId(grid, resources, "p4x.corundium", minerals.Corundium * remaining, stockByHandle);
            AddMineralRowByResourceId(grid, resources, "p4x.gallicite", minerals.Gallicite * remaining, stockByHandle);
        }

        var bpRequired = task.TotalBP * remaining;
        if (bpRequired > 0)
            AddBpRow(grid, bpRequired);
        return true;
    }

    /// <summary>
    /// Maps resource handle to amount for one colony; if two stockpile entries share a handle, the
    /// one visited last wins.
    /// </summary>
    internal static Dictionary<int, double> BuildStockByHandle(IWorld world, EntityId colonyId)
    {
        var stockByHandle = new Dictionary<int, double>();
        var normalizedColonyId = ShipyardUiStateSystem.NormalizeEntityId(colonyId);
        world.ForEach<ColonyStockpileComponent>((_, ref stock) =>
        {
            if (ShipyardUiStateSystem.NormalizeEntityId(stock.ColonyId) != normalizedColonyId)
                return;
            stockByHandle[stock.ResourceHandle] = stock.Amount;
        });
        return stockByHandle;
    }

    internal static void AddMineralRowByResourceId(
        DataGridDefinition grid,
        IRegistry<GameResource> resources,
        string resourceId,
        double required,
        IReadOnlyDictionary<int, double> stockByHandle)
    {
        if (required <= 0)
            return;
        // The handle is passed on as returned; a negative handle is rejected later in
        // TryGetResourceByHandle, so no row is added.
        var handle = resources.GetIndex(resourceId);
        AddMineralRow(grid, resources, handle, required, stockByHandle);
    }

    internal static void AddMineralRow(
        DataGridDefinition grid,
        IRegistry<GameResource> resources,
        int resourceHandle,
        double required,
        IReadOnlyDictionary<int, double> stockByHandle)
    {
        if (!TryGetResourceByHandle(resources, resourceHandle, out var resource))
            return;

        // A resource with no stockpile entry shows 0 available.
        stockByHandle.TryGetValue(resourceHandle, out var available);
        // An empty resource colour is stored as null.
        grid.Rows.Add(new Dictionary<string, object?>
        {
            ["id"] = resource.Id,
            ["mineral"] = resource.Name,
            ["required"] = FormatWhole(required),
            ["available"] = FormatWhole(available),
            ["color"] = string.IsNullOrEmpty(resource.Color) ? null : resource.Color
        });
    }

    /// <summary>
    /// The BP row has no stock or colour, so both of those cells are null.
    /// </summary>
    internal static void AddBpRow(DataGridDefinition grid, double bpRequired)
    {
        grid.Rows.Add(new Dictionary<string, object?>
        {
            ["id"] = "bp",
            ["mineral"] = "bp",
            ["required"] = FormatWhole(bpRequired),
            ["available"] = null,
            ["color"] = null
        });
    }

    /// <summary>
    /// Finds a resource by scanning the whole registry and comparing each entry's index with the
    /// handle, so each lookup costs time proportional to the registry's size.
    /// </summary>
    internal static bool TryGetResourceByHandle(
        IRegistry<GameResource> resources,
        int resourceHandle,
        out GameResource resource)
    {
        if (resourceHandle >= 0)
        {
            foreach (var candidate in resources.GetAll())
            {
                if (resources.GetIndex(candidate.Id) == resourceHandle)
                {
                    resource = candidate;
                    return true;
                }
            }
        }

        // On failure the out value is null despite its non-nullable type, so callers must check
        // the return value before using it.
        resource = null!;
        return false;
    }

    /// <summary>
    /// Retries with generation 0 when the exact Id and generation do not resolve, then requires a
    /// Shipyard component; otherwise it returns null.
    /// </summary>
    internal static IEntityRef? ResolveSelectedShipyardEntity(IWorld world, EntityId shipyardId)
    {
        if (shipyardId == EntityId.Invalid)
            return null;
        var shipyard = world.GetEntity(shipyardId);
        if (shipyard == null && shipyardId.Generation != 0)
            shipyard = world.GetEntity(new EntityId(shipyardId.Id, 0));
        if (shipyard == null || !shipyard.Has<Shipyard.Components.Shipyard>())
            return null;
        return shipyard;
    }

    /// <summary>
    /// Tries the custom name, then the fleet name, then the metadata name, skipping blank values;
    /// the last fallback is "Entity {Id}", which ResolveTaskUnitName relies on.
    /// </summary>
    internal static string ResolveEntityName(IEntityRef entity)
    {
        if (entity.Has<CustomNameComponent>())
        {
            var customName = entity.Get<CustomNameComponent>().CustomName.ToString();
            if (!string.IsNullOrWhiteSpace(customName))
                return customName;
        }

        if (entity.Has<FleetComponent>())
        {
            var fleetName = entity.Get<FleetComponent>().Name.ToString();
            if (!string.IsNullOrWhiteSpace(fleetName))
                return fleetName;
        }

        if (entity.Has<MetadataComponent>())
        {
            var metadataName = entity.Get<MetadataComponent>().Name.ToString();
            if (!string.IsNullOrWhiteSpace(metadataName))
                return metadataName;
        }

        return $"Entity {entity.Id.Id}";
    }

    /// <summary>
    /// An invalid Id gives "No Class Assigned", and a missing entity or blank name gives "Class
    /// #{Id}".
    /// </summary>
    internal static string ResolveClassDisplayName(IWorld world, EntityId classId)
    {
        if (classId == EntityId.Invalid)
            return "No Class Assigned";

        var classEntity = world.GetEntity(classId);
        if (classEntity == null || !classEntity.Has<ShipClass>())
            return $"Class #{classId.Id}";

        var shipClass = classEntity.Get<ShipClass>();
        var displayName = shipClass.ClassName.ToString();
        return string.IsNullOrWhiteSpace(displayName) ? $"Class #{classId.Id}" : displayName;
    }

    /// <summary>
    /// Same generation-0 retry as ResolveSelectedShipyardEntity, but with no component check.
    /// </summary>
    private static IEntityRef? ResolveEntity(IWorld world, EntityId entityId)
    {
        if (entityId == EntityId.Invalid)
            return null;
        var entity = world.GetEntity(entityId);
        if (entity == null && entityId.Generation != 0)
            entity = world.GetEntity(new EntityId(entityId.Id, 0));
        return entity;
    }

    /// <summary>
    /// Rejects invalid and negative Ids and looks up the exact Id and generation, with no
    /// generation-0 retry.
    /// </summary>
    private static bool TryGetClassEntity(
        IWorld world,
        EntityId classId,
        [NotNullWhen(true)] out IEntityRef? classEntity,
        out ShipClass shipClass)
    {
        if (classId == EntityId.Invalid || classId.Id < 0)
        {
            classEntity = null;
            shipClass = default!;
            return false;
        }

        classEntity = world.GetEntity(classId);
        if (classEntity == null || !classEntity.Has<ShipClass>())
        {
            shipClass = default!;
            return false;
        }

        shipClass = classEntity.Get<ShipClass>();
        return true;
    }

    private static bool TryResolveShipClass(
        IWorld world,
        EntityId shipId,
        out EntityId classId,
        out ShipClass shipClass,
        out IEntityRef? shipEntity)
    {
        shipEntity = ResolveEntity(world, shipId);
        if (shipId == EntityId.Invalid || shipEntity == null || !shipEntity.Has<ShipClassRef>())
        {
            classId = EntityId.Invalid;
            shipClass = default!;
            return false;
        }

        // The ship's class reference stores only a raw Id, so the class Id is rebuilt with
        // generation 0 and normalized before the lookup.
        classId = ShipyardUiStateSystem.NormalizeEntityId(new EntityId(shipEntity.Get<ShipClassRef>().ClassEntityId, 0));
        return TryGetClassEntity(world, classId, out _, out shipClass);
    }

    private static double GetClassTotalBuildCost(IWorld world, EntityId classId)
    {
        return ShipyardRefitAnalysis.GetClassTotalBuildCost(world, classId);
    }

    private static double ComputeRefitCost(IWorld world, EntityId originalClassId, EntityId targetClassId)
    {
        return ShipyardRefitAnalysis.ComputeRefitCost(world, originalClassId, targetClassId);
    }

    /// <summary>
    /// Returns an empty string instead of a placeholder when nothing is found, so callers can test
    /// for a blank result.
    /// </summary>
    private static string ResolveShipDisplayName(IEntityRef? shipEntity)
    {
        if (shipEntity == null)
            return string.Empty;

        if (shipEntity.Has<CustomNameComponent>())
        {
            var customName = shipEntity.Get<CustomNameComponent>().CustomName.ToString();
            if (!string.IsNullOrWhiteSpace(customName))
                return customName;
        }

        if (shipEntity.Has<ShipInstance>())
        {
            var shipName = shipEntity.Get<ShipInstance>().ShipName.ToString();
            if (!string.IsNullOrWhiteSpace(shipName))
                return shipName;
        }

        return shipEntity.Has<MetadataComponent>() ? shipEntity.Get<MetadataComponent>().Name.ToString() : string.Empty;
    }

    /// <summary>
    /// A task name equal to ResolveEntityName's "Entity {Id}" fallback means the task has no real
    /// name, so the ship's name is tried next. If the ship has no name either, the placeholder is
    /// returned.
    /// </summary>
    private static string ResolveTaskUnitName(IWorld world, IEntityRef taskEntity, ShipyardTask task)
    {
        var taskEntityName = ResolveEntityName(taskEntity);
        if (!string.IsNullOrWhiteSpace(taskEntityName) && taskEntityName != $"Entity {taskEntity.Id.Id}")
            return taskEntityName;

        var shipEntity = ResolveEntity(world, task.ShipId);
        var shipName = ResolveShipDisplayName(shipEntity);
        return string.IsNullOrWhiteSpace(shipName) ? taskEntityName : shipName;
    }

    private static string ResolveFleetName(IWorld world, EntityId fleetId)
    {
        var fleetEntity = ResolveEntity(world, fleetId);
        return fleetEntity == null ? "No Fleet" : ResolveEntityName(fleetEntity);
    }

    /// <summary>
    /// Clamping keeps the value between 0 and 100, so the format's negative section is never used;
    /// for example 250 of 1000 gives "25.0%" and 0 gives "0.0%".
    /// </summary>
    internal static string FormatProgress(double completedBp, double totalBp)
    {
        if (totalBp <= 0)
            return "-";

        return (Math.Clamp(completedBp / totalBp, 0.0, 1.0) * 100).ToString("0.0'%';-;0.0'%'", CultureInfo.InvariantCulture);
    }

    internal static EntityId NormalizeEntityId(EntityId entityId)
        => ShipyardUiStateSystem.NormalizeEntityId(entityId);

    /// <summary>
    /// Capacity upgrades show their target only when one is set, and a continual upgrade shows its
    /// target only while it is above the current capacity. Unlisted upgrade types fall back to the
    /// enum name.
    /// </summary>
    internal static string DescribeActivity(IWorld world, Shipyard.Components.Shipyard shipyard)
    {
        ref var shipyardRef = ref shipyard;
        return shipyardRef.UpgradeType switch
        {
            ShipyardUpgradeType.None => "No Activity",
            ShipyardUpgradeType.AddSlipway => "Add Slipway",
            ShipyardUpgradeType.Add500 => "Add 500 ton Capacity",
            ShipyardUpgradeType.Add1000 => "Add 1000 ton Capacity",
            ShipyardUpgradeType.Add2000 => "Add 2000 ton Capacity",
            ShipyardUpgradeType.Add5000 => "Add 5000 ton Capacity",
            ShipyardUpgradeType.Add10000 => "Add 10,000 ton Capacity",
            ShipyardUpgradeType.CustomCapacity => shipyardRef.CapacityTarget > 0 ? "Expand: " + FormatHelper.FormatTons(shipyardRef.CapacityTarget) : "Expand Capacity",
            ShipyardUpgradeType.Retool => "Retool: " + ResolveClassDisplayName(world, shipyardRef.RetoolClassId),
            ShipyardUpgradeType.Continual => shipyardRef.CapacityTarget > shipyardRef.Capacity ? "CC Upgrade: " + FormatHelper.FormatTons(shipyardRef.CapacityTarget) : "CC Upgrade",
            _ => shipyardRef.UpgradeType.ToString()
        };
    }

    /// <summary>
    /// Continual upgrades report no percentage, only whether the target is above capacity. Other
    /// upgrades pass the completed fraction from 0 to 1 to FormatPercentage; for example 300 of
    /// 1200 BP passes 0.25.
    /// </summary>
    internal static string FormatUpgradeProgress(Shipyard.Components.Shipyard shipyard)
    {
        ref var shipyardRef = ref shipyard;
        if (shipyardRef.UpgradeType == ShipyardUpgradeType.None)
            return "-";

        if (shipyardRef.UpgradeType == ShipyardUpgradeType.Continual)
        {
            return shipyardRef.CapacityTarget <= shipyardRef.Capacity ? "-" : "In Progress";
        }

        if (shipyardRef.RequiredBP <= 0)
            return "-";

        return FormatHelper.FormatPercentage(Math.Clamp(shipyardRef.CompletedBP / shipyardRef.RequiredBP, 0.0, 1.0) * 100 / 100.0);
    }

    internal static string FormatUpgradeCompletionDate(IWorld world, double timestamp, bool paused)
    {
        if (paused)
            return "Paused";
        return FormatEta(world, timestamp);
    }

    internal static string FormatEta(IWorld world, double timestamp)
    {
        // Written as !(timestamp > 0) so that NaN also yields "-".
        if (!(timestamp > 0))
            return "-";

        return EventLogFeature.FormatGameTime(world, timestamp);
    }

    internal static string FormatRate(double rate, bool paused)
    {
        if (paused)
            return "Paused";
        // As in FormatEta, the negated comparison also treats NaN as no rate.
        if (!(rate > 0))
            return "-";
        return FormatWhole(rate);
    }

    // Formats remaining seconds into human-readable duration (e.g. "9y 8m", "42d 8h", "<1h")
    internal static string FormatRemainingDuration(double remainingSeconds)
    {
        if (remainingSeconds <= 0)
            return "-";

        // A month is one twelfth of the 365-day year, 2,628,000 s. For example, 100,000,000 s
        // gives 3 years (94,608,000 s) with 5,392,000 s left, which is 2 months, so "3y 2m".
        var years = (int)(remainingSeconds / SecondsPerYear);
        var months = (int)((remainingSeconds % SecondsPerYear) / (SecondsPerYear / 12));
        if (years > 0)
        {
            return months > 0 ? $"{years}y {months}m" : $"{years}y";
        }

        // Under a year, days and two-digit hours are used; for example 200,000 s gives 2 days
        // (172,800 s) plus 27,200 s, which is 7 hours, so "2d 07h".
        var days = (int)(remainingSeconds / (24 * 60 * 60));
        var hours = (int)((remainingSeconds % (24 * 60 * 60)) / (60 * 60));
        if (days > 0)
            return $"{days}d {hours:D2}h";
        if (hours > 0)
        {
            // Under a day, hours and two-digit minutes are shown, and anything under an hour
            // becomes "<1h".
            var minutes = (int)((remainingSeconds % (60 * 60)) / 60);
            return $"{hours}h {minutes:D2}m";
        }
        return "<1h";
    }

    /// <summary>
    /// Unlisted shipyard types fall back to the enum name.
    /// </summary>
    internal static string GetShipyardTypeLabel(ShipyardType type)
    {
        return type switch
        {
            ShipyardType.Naval => "Naval",
            ShipyardType.Commercial => "Commercial",
            ShipyardType.Repair => "Repair",
            _ => type.ToString()
        };
    }

    /// <summary>
    /// Rounds down, and zero or negative values become 0; for example 12.9 is formatted as 12.
    /// </summary>
    internal static string FormatWhole(double value)
    {
        return FormatHelper.FormatInteger(value <= 0 ? 0L : (long)Math.Floor(value));
    }
}

/*
 * Advances ground training tasks for each colony and pays for their build points from one
 * stockpiled resource. Finished tasks become new formations with their elements. The flow is as
 * follows. Tasks are grouped by colony, and resource amounts are copied into a local snapshot.
 * Each colony's capacity is computed with a leader bonus. Tasks that are not queued receive
 * progress limited by their allocation, their remaining build points and the remaining resource.
 * The snapshot is then written back to the stockpiles. Completed tasks are turned into formations,
 * and queued tasks are promoted in each colony that finished something. The set of shortage
 * reports lasts across ticks, so each shortage is announced once.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.Industry.Components;

namespace Torlavan4X.Core.Features.GroundCombat.Systems;

[ModSystem]
[RunPhase(SystemRunPhase.Tick)]
[RunOrder(-40)]
public sealed class GroundTrainingSystem : ISystem
{
    private readonly Torlavan4X.Core.Features.Industry.IndustryTemplateProvider _templates;
    private readonly IEventBus? _events;
    /// <summary>
    /// Task ids that already have a shortage event. An id leaves the set when the task makes
    /// progress or completes, so a later shortage is reported again.
    /// </summary>
    private readonly HashSet<long> _reportedMineralShortageTaskIds = new();

    public GroundTrainingSystem(Torlavan4X.Core.Features.Industry.IndustryTemplateProvider templates, IEventBus? events = null)
    {
        _templates = templates;
        _events = events;
    }

    public void Update(IWorld world, GameTime time)
    {
        if (time.DeltaTime <= 0)
            return;

        // The colony key is built from the task's PopulationId with a second argument of 0, and
        // the same key is used to look up the colony entity. The stored task is a copy. Progress
        // is later written through a ref fetched from the entity.
        var tasksByColony = new Dictionary<EntityId, List<(EntityId TaskId, GroundTrainingTask Task)>>();
        world.ForEach<GroundTrainingTask>((taskId, ref task) =>
        {
            var colonyId = new EntityId(task.PopulationId, 0);
            if (!tasksByColony.TryGetValue(colonyId, out var queue))
            {
                queue = new List<(EntityId TaskId, GroundTrainingTask Task)>();
                tasksByColony[colonyId] = queue;
            }

            queue.Add((taskId, task));
        });

        if (tasksByColony.Count == 0)
            return;

        // If the resource handle is negative, no stock is tracked. Minerals then count as
        // unlimited (double.MaxValue) and never limit progress.
        int vendariteHandle = _templates.GetResourceHandle("p4x.vendarite");
        var stockByColony = new Dictionary<EntityId, (EntityId StockpileId, double Amount)>();
        if (vendariteHandle >= 0)
        {
            world.ForEach<ColonyStockpileComponent>((stockpileId, ref stockpile) =>
            {
                if (stockpile.ResourceHandle != vendariteHandle)
                    return;

                // If a colony has several stockpiles of this resource, the last one visited is
                // used.
                stockByColony[stockpile.ColonyId] = (stockpileId, stockpile.Amount);
            });
        }

        const double SecondsPerYear = 365.0 * 24.0 * 60.0 * 60.0;
        // Example: a one-day tick gives 86400 / 31536000 = 1/365 of a year.
        double yearsElapsed = time.DeltaTime / SecondsPerYear;
        var completed = new List<(EntityId ColonyId, EntityId TaskId, GroundTrainingTask Task)>();
        var colonyIdsWithCompletions = new HashSet<EntityId>();

        foreach (var kvp in tasksByColony)
        {
            var colonyId = kvp.Key;
            var colony = world.GetEntity(colonyId);
            if (colony == null || !colony.Has<ColonyIndustryCapacityComponent>())
                continue;

            float trainingLeaderBonus = GroundCombatSupport.ResolveLeaderBonus(world, colonyId, 12);
            // A leader bonus under 0.5 counts as 0.5. Colonies with no capacity skip all of their
            // tasks this tick.
            double capacity = colony.Get<ColonyIndustryCapacityComponent>().GroundTrainingCapacity * Math.Max(0.5, trainingLeaderBonus);
            if (capacity <= 0.0)
                continue;

            var queueList = kvp.Value;
            // Tasks that are not queued sort first, with priority 0. Queued tasks follow in
            // QueueIndex order, with any index under 1 treated as 1. Ties are broken by task id,
            // so active tasks draw on the resource in id order.
            queueList.Sort(
                (left, right) =>
                {
                    int leftPriority = left.Task.Queued ? Math.Max(1, left.Task.QueueIndex) : 0;
                    int rightPriority = right.Task.Queued ? Math.Max(1, right.Task.QueueIndex) : 0;
                    int comparison = leftPriority.CompareTo(rightPriority);
                    return comparison != 0
                        ? comparison
                        : left.TaskId.Id.CompareTo(right.TaskId.Id);
                });

            for (int index = 0; index < queueList.Count; index++)
            {
                var entry = queueList[index];
                if (entry.Task.Queued)
                    continue;

                var taskEntity = world.GetEntity(entry.TaskId);
                if (taskEntity == null || !taskEntity.Has<GroundTrainingTask>())
                    continue;

                ref var task = ref taskEntity.Get<GroundTrainingTask>();
                // Each active task takes its share from the whole capacity on its own terms.
                // Example: capacity 1000, one day and a 50% task give 1000 × 1/365 × 0.5 ≈ 1.37
                // build points.
                double allocation = capacity
                                    * yearsElapsed
                                    * (GroundTrainingSupport.NormalizeTaskPercentage(task.TaskPercentage, 100f) / 100f);
                double remainingBuild = Math.Max(0.0, task.TotalBP - task.CompletedBP);
                // The snapshot amount already reflects what earlier tasks in this colony used this
                // tick. One unit of resource pays for one build point.
                double availableMinerals = stockByColony.TryGetValue(colonyId, out var stockpileState)
                    ? stockpileState.Amount
                    : double.MaxValue;
                double progress = Math.Min(allocation, Math.Min(remainingBuild, availableMinerals));

                if (progress > 0.0)
                {
                    task.CompletedBP += progress;
                    if (stockByColony.TryGetValue(colonyId, out var currentStock))
                        stockByColony[colonyId] = (currentStock.StockpileId, Math.Max(0.0, currentStock.Amount - progress));
                    _reportedMineralShortageTaskIds.Remove(entry.TaskId.Id);
                }

                // A shortage is reported only when the resource, not the allocation or the
                // remaining work, cut progress by more than the tolerance. The report is made only
                // the first time for that task, because HashSet.Add returns false when the id is
                // already present.
                if (progress + 0.0001 < Math.Min(allocation, remainingBuild)
                    && availableMinerals < Math.Min(allocation, remainingBuild)
                    && _reportedMineralShortageTaskIds.Add(entry.TaskId.Id))
                {
                    GroundCombatEventWriter.PublishTrainingMineralShortage(
                        _events,
                        world,
                        colonyId,
                        _templates.GetResourceName(vendariteHandle),
                        time.TotalTime);
                }

                // The small tolerance lets floating-point remainders still count as finished. The
                // captured task copy includes this tick's progress.
                if (task.CompletedBP + 0.0001f >= task.TotalBP)
                {
                    completed.Add((colonyId, entry.TaskId, task));
                    colonyIdsWithCompletions.Add(colonyId);
                    _reportedMineralShortageTaskIds.Remove(entry.TaskId.Id);
                }
            }
        }

        // Every tracked stockpile is written back from the snapshot, including those that did not
        // change.
        foreach (var stockEntry in stockByColony)
        {
            var stockpile = world.GetEntity(stockEntry.Value.StockpileId);
            if (stockpile == null || !stockpile.Has<ColonyStockpileComponent>())
                continue;

            stockpile.Get<ColonyStockpileComponent>().Amount = stockEntry.Value.Amount;
        }

        // Completions run after all progress is applied, so entities are created and destroyed
        // outside the per-colony loop. Promotion then follows only for colonies that finished a
        // task.
        for (int index = 0; index < completed.Count; index++)
            CompleteTask(world, completed[index]);

        foreach (var colonyId in colonyIdsWithCompletions)
            GroundTrainingSupport.PromoteQueuedTasks(world, colonyId);
    }

    /// <summary>
    /// Creates one formation and one element per resolved template element, then destroys the task.
    /// If the template does not resolve, or its entity lacks the template component, it returns
    /// early and the task entity is left in place.
    /// </summary>
    private static void CompleteTask(IWorld world, (EntityId ColonyId, EntityId TaskId, GroundTrainingTask Task) completedTask)
    {
        var resolvedTemplate = GroundTrainingSupport.ResolveTemplate(world, completedTask.Task.FormationTemplateEntityId);
        if (!resolvedTemplate.IsValid)
            return;

        var templateEntity = world.GetEntity(completedTask.Task.FormationTemplateEntityId);
        if (templateEntity == null || !templateEntity.Has<GroundFormationTemplate>())
            return;

        ref var formationTemplate = ref templateEntity.Get<GroundFormationTemplate>();
        // The count is raised before naming, so the first formation trained from a template gets
        // the number 1.
        formationTemplate.FormationsTrained++;

        var createdFormation = world.CreateEntity();
        createdFormation.Set(new GroundFormation
        {
            FormationTemplateId = (int)completedTask.Task.FormationTemplateEntityId.Id,
            RaceEntityId = completedTask.Task.RaceEntityId,
            PopulationId = completedTask.Task.PopulationId,
            ShipEntityId = EntityId.Invalid,
            ParentFormationId = (int)completedTask.Task.ParentLinkEntityId.Id,
            AssignedFormationId = (int)completedTask.Task.OrganizationLinkEntityId.Id,
            FieldPosition = completedTask.Task.FieldPosition,
            RequiredRank = formationTemplate.RequiredRank,
            ActiveSensorsOn = false,
            Civilian = false,
            DoNotRecover = false,
            ReplacementTemplateId = (int)formationTemplate.ReplacementTemplateEntityId.Id,
            UseForReplacements = formationTemplate.ReplacementTemplateEntityId != EntityId.Invalid,
            ReplacementPriority = formationTemplate.ReplacementPriority
        });
        createdFormation.Set(new Torlavan4X.Core.Components.MetadataComponent
        {
            Name = (Torlavan4X.Core.Components.FixedString32)(string.IsNullOrWhiteSpace(completedTask.Task.FormationName.ToString())
                ? GroundTrainingSupport.BuildFormationName(world, completedTask.Task.FormationTemplateEntityId, formationTemplate.FormationsTrained, useRoman: false)
                : completedTask.Task.FormationName.ToString())
        });

        for (int index = 0; index < resolvedTemplate.Elements.Count; index++)
        {
            var templateElement = resolvedTemplate.Elements[index];
            var resolvedClassEntityId = GroundCombatSupport.ResolveClassForProduction(world, templateElement.UnitClassDefEntityId);
            var createdElement = world.CreateEntity();
            // Each new element starts with morale 100, fortification 1.0 and supply 10, with no
            // species set. Its unit class is resolved through ResolveClassForProduction rather
            // than taken directly from the template.
            createdElement.Set(new GroundFormationElement
            {
                FormationEntityId = createdFormation.Id,
                UnitClassDefEntityId = resolvedClassEntityId,
                UnitCount = templateElement.Units,
                SpeciesEntityId = EntityId.Invalid,
                Morale = 100,
                FortificationLevel = 1.0f,
                CurrentSupply = 10,
                StoTargetSelection = GroundCombatSupport.DefaultStoTargetingForClass(world, resolvedClassEntityId)
            });
        }

        // The task is destroyed only after the formation and all its elements exist.
        world.DestroyEntity(completedTask.TaskId);
    }
}

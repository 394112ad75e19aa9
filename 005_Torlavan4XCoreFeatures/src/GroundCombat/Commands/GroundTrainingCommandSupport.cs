using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Validation;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.GroundCombat.Commands;

/// <summary>
/// Command handlers for ground unit training tasks. Payloads are JSON objects; tasks are named by
/// "taskEntityId" and colonies by "populationId". The active tasks of a colony share its training
/// capacity and may together claim at most 100%; a task that does not fit waits in the queue.
/// Every failure is logged as a warning under the "GroundTraining" category; no handler throws.
/// </summary>
internal static class GroundTrainingCommandSupport
{
    /// <summary>
    /// Payload: populationId, templateEntityId, and optionally taskPercentage (1 to 100, default
    /// 100) and formationName (default: the template's next formation name).
    /// </summary>
    public static void HandleCreate(IFeatureContext context, CommandContext ctx, object? payload)
    {
        IWorld world = context.World;
        if (!TryGetPayloadObject(payload, out JsonElement json)
            || !TryGetEntityId(json, "populationId", out EntityId colonyId)
            || !TryGetEntityId(json, "templateEntityId", out EntityId templateId))
        {
            ctx.Logger.Warn("GroundTraining", "Ground training aborted: populationId and templateEntityId are required.");
            return;
        }

        IEntityRef? colony = world.GetEntity(colonyId);
        GroundUnitDesignResult validation = GroundTrainingValidation.ValidateColonyForTraining(colony);
        if (!validation.IsValid)
        {
            ctx.Logger.Warn("GroundTraining", validation.FailureReason);
            return;
        }

        GroundTrainingTemplateResolution template = GroundTrainingSupport.ResolveTemplate(world, templateId);
        if (!template.IsValid)
        {
            ctx.Logger.Warn("GroundTraining", template.FailureReason);
            return;
        }

        float percentage = GroundTrainingSupport.NormalizeTaskPercentage(
            TryGetInt(json, "taskPercentage", out int requested) ? requested : 0);
        string formationName = TryGetString(json, "formationName", out string name)
            ? name
            : GroundTrainingSupport.BuildNextFormationName(world, templateId);
        // The same 0.0001 slack as promotion, so a task that brings the total to exactly 100 starts.
        bool queued = GroundTrainingSupport.GetActivePercentage(world, colonyId) + percentage > 100.0001f;

        world.CreateEntity().Set(new GroundTrainingTask
        {
            RaceEntityId = colony!.Get<ColonyComponent>().OwnerRaceId,
            PopulationId = (int)colonyId.Id,
            FormationTemplateEntityId = templateId,
            FormationName = (FixedString128)formationName,
            QueueIndex = queued ? GroundTrainingSupport.GetNextQueuedIndex(world, colonyId) : 0,
            TotalBP = template.TotalBp,
            CompletedBP = 0f,
            TaskPercentage = percentage,
            FieldPosition = GroundFieldPosition.FrontlineDefence,
            Queued = queued,
            OrganizationLinkEntityId = EntityId.Invalid,
            ParentLinkEntityId = EntityId.Invalid
        });
    }

    /// <summary>
    /// Removes the task; when it was active, queued tasks that now fit start.
    /// </summary>
    public static void HandleCancel(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (!TryResolveTask(context.World, ctx, payload, "Ground training cancel", out EntityId taskId, out GroundTrainingTask task))
            return;

        context.World.DestroyEntity(taskId);
        EntityId colonyId = new(task.PopulationId);
        GroundTrainingSupport.PromoteQueuedTasks(context.World, colonyId);
        GroundTrainingSupport.NormalizeQueuedIndices(context.World, colonyId);
    }

    /// <summary>
    /// Payload: taskEntityId, taskPercentage. An active task may not raise the colony's active total
    /// above 100%.
    /// </summary>
    public static void HandleSetPercentage(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (!TryResolveTask(context.World, ctx, payload, "Ground training percentage update", out EntityId taskId, out GroundTrainingTask task))
            return;

        if (!TryGetInt((JsonElement)payload!, "taskPercentage", out int requested))
        {
            ctx.Logger.Warn("GroundTraining", "Ground training percentage update aborted: taskPercentage is required.");
            return;
        }

        float percentage = GroundTrainingSupport.NormalizeTaskPercentage(requested);
        EntityId colonyId = new(task.PopulationId);
        if (!task.Queued && GroundTrainingSupport.GetActivePercentage(context.World, colonyId, taskId) + percentage > 100.0001f)
        {
            ctx.Logger.Warn("GroundTraining", "Ground training percentage update aborted: the colony's active tasks would exceed 100%.");
            return;
        }

        context.World.GetEntity(taskId)!.Get<GroundTrainingTask>().TaskPercentage = percentage;
        GroundTrainingSupport.PromoteQueuedTasks(context.World, colonyId);
    }

    /// <summary>
    /// Payload: taskEntityId, queueIndex (1-based place in the colony's queue). Only queued tasks
    /// move.
    /// </summary>
    public static void HandleReorder(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (!TryResolveTask(context.World, ctx, payload, "Ground training reorder", out EntityId taskId, out GroundTrainingTask task))
            return;

        if (!task.Queued || !TryGetInt((JsonElement)payload!, "queueIndex", out int queueIndex))
        {
            ctx.Logger.Warn("GroundTraining", "Ground training reorder aborted: a queued task and a queueIndex are required.");
            return;
        }

        IWorld world = context.World;
        EntityId colonyId = new(task.PopulationId);
        GroundTrainingSupport.NormalizeQueuedIndices(world, colonyId);
        var queue = new List<(EntityId TaskId, int QueueIndex)>();
        world.ForEach<GroundTrainingTask>((EntityId id, ref GroundTrainingTask other) =>
        {
            if (other.PopulationId == task.PopulationId && other.Queued && id != taskId)
                queue.Add((id, other.QueueIndex));
        });
        queue.Sort((a, b) => a.QueueIndex.CompareTo(b.QueueIndex));
        queue.Insert(Math.Clamp(queueIndex - 1, 0, queue.Count), (taskId, 0));
        for (int i = 0; i < queue.Count; i++)
            world.GetEntity(queue[i].TaskId)!.Get<GroundTrainingTask>().QueueIndex = i + 1;
    }

    /// <summary>
    /// Payload: taskEntityId, formationName (not empty).
    /// </summary>
    public static void HandleRename(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (!TryResolveTask(context.World, ctx, payload, "Ground training rename", out EntityId taskId, out _))
            return;

        if (!TryGetString((JsonElement)payload!, "formationName", out string name))
        {
            ctx.Logger.Warn("GroundTraining", "Ground training rename aborted: formationName is required.");
            return;
        }

        context.World.GetEntity(taskId)!.Get<GroundTrainingTask>().FormationName = (FixedString128)name;
    }

    /// <summary>
    /// Payload: populationId. Removes every queued task of the colony; active tasks stay.
    /// </summary>
    public static void HandleClearQueued(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (!TryGetPayloadObject(payload, out JsonElement json) || !TryGetEntityId(json, "populationId", out EntityId colonyId))
        {
            ctx.Logger.Warn("GroundTraining", "Ground training queue clear aborted: populationId is required.");
            return;
        }

        var queued = new List<EntityId>();
        context.World.ForEach<GroundTrainingTask>((EntityId id, ref GroundTrainingTask task) =>
        {
            if (task.PopulationId == colonyId.Id && task.Queued)
                queued.Add(id);
        });
        foreach (EntityId id in queued)
            context.World.DestroyEntity(id);
    }

    private static bool TryResolveTask(IWorld world, CommandContext ctx, object? payload, string action, out EntityId taskId, out GroundTrainingTask task)
    {
        task = default;
        if (!TryGetPayloadObject(payload, out JsonElement json) || !TryGetEntityId(json, "taskEntityId", out taskId))
        {
            taskId = EntityId.Invalid;
            ctx.Logger.Warn("GroundTraining", action + " aborted: taskEntityId is required.");
            return false;
        }

        IEntityRef? entity = world.GetEntity(taskId);
        if (entity is null || !entity.Has<GroundTrainingTask>())
        {
            ctx.Logger.Warn("GroundTraining", action + " aborted: the training task no longer exists.");
            return false;
        }

        task = entity.Get<GroundTrainingTask>();
        return true;
    }

    private static bool TryGetPayloadObject(object? payload, out JsonElement json)
    {
        if (payload is JsonElement element && element.ValueKind == JsonValueKind.Object)
        {
            json = element;
            return true;
        }

        json = default;
        return false;
    }

    private static bool TryGetEntityId(JsonElement json, string propertyName, out EntityId entityId)
    {
        entityId = json.TryGetProperty(propertyName, out JsonElement value)
            ? UiPayloadParser.TryParseEntityId(value) ?? EntityId.Invalid
            : EntityId.Invalid;
        return entityId != EntityId.Invalid;
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string.
    /// </summary>
    private static bool TryGetInt(JsonElement json, string propertyName, out int value)
    {
        value = 0;
        if (!json.TryGetProperty(propertyName, out JsonElement element))
            return false;

        return element.ValueKind switch
        {
            JsonValueKind.Number => element.TryGetInt32(out value),
            JsonValueKind.String => int.TryParse(element.GetString(), out value),
            _ => false
        };
    }

    /// <summary>
    /// True only for a present string that is not blank; the value is trimmed.
    /// </summary>
    private static bool TryGetString(JsonElement json, string propertyName, out string value)
    {
        value = json.TryGetProperty(propertyName, out JsonElement element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()?.Trim() ?? string.Empty
            : string.Empty;
        return value.Length > 0;
    }
}

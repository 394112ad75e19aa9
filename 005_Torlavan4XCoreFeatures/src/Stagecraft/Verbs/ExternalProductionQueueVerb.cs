/*
 * Implements production.queue, which adds one industry queue item to a colony. Execute resolves
 * the colony by id or name, checks that it carries a ColonyComponent and that its owner race is
 * human-owned according to ExternalCommandOwnership. It then validates template, amount and
 * category before touching the world. The new item entity gets a QueueIndex one above the colony's
 * highest existing index, with CapPercent 100 and not paused.
 */
using System;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.World;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// <c>production.queue</c> (Stagecraft) — queue an item for production at a colony.
/// <c>{ colony|id, template (industry template id), amount?, category?, playerId?, requestId? }</c>
///
/// <para>Creates an <see cref="IndustryQueueItemComponent"/> for the named industry template
/// at the target colony, appended at the end of the colony's queue, in the given
/// <see cref="ProductionCategory"/> (default Construction).</para>
/// </summary>
public sealed class ExternalProductionQueueVerb : IStageAction
{
    /// <inheritdoc />
    public string Verb => "production.queue";

    /// <inheritdoc />
    public JsonElement ParamSchema { get; } = StageJson.Schema(
        """
        {
          "type": "object",
          "additionalProperties": true,
          "required": ["colony-or-id", "template"],
          "properties": {
            "colony": { "type": "string", "description": "Colony name." },
            "id": { "type": "integer", "description": "Colony entity id." },
            "template": { "type": "string", "description": "Industry template id to build." },
            "amount": { "type": "integer", "minimum": 1, "description": "Number to queue (default 1)." },
            "category": { "type": "string", "description": "ProductionCategory name (default Construction)." },
            "playerId": { "type": "string" },
            "requestId": { "type": "string" }
          }
        }
        """);

    /// <inheritdoc />
    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        EntityId colonyId = ResolveColony(ctx, args);
        if (colonyId == EntityId.Invalid)
            return StageResult.Failure("Provide exactly one colony target: 'colony' (name) or 'id' (colony entity id).");

        IEntityRef? colony = ctx.World.GetEntity(colonyId);
        if (colony is null || !colony.Has<ColonyComponent>())
            return StageResult.Failure($"Target entity {colonyId.Id} is not a colony.");

        // OwnerRaceId is an EntityId, so its numeric Id is compared against the helper's set of
        // race ids.
        if (!ExternalCommandOwnership.ResolveCommandRaceIds(ctx.World)
                .Contains(colony.Get<ColonyComponent>().OwnerRaceId.Id))
            return StageResult.Failure("forbidden: colony is not owned by the bound player.");

        // ---- template ---------------------------------------------------------
        string? templateId = StageJson.GetString(args, "template");
        // The template text is not checked against any template list here; any non-blank string
        // gets queued.
        if (string.IsNullOrWhiteSpace(templateId))
            return StageResult.Failure("Missing required argument 'template' (industry template id).");

        // A missing amount defaults to 1, but an explicit 0 or negative value is rejected, so {
        // amount: 0 } fails instead of defaulting.
        int amount = StageJson.GetInt(args, "amount") ?? 1;
        if (amount < 1)
            return StageResult.Failure($"'amount' must be ≥ 1 (got {amount}).");

        // Starts at Construction so an absent or blank category keeps the default; Enum.TryParse
        // ignores case and also accepts a numeric string.
        ProductionCategory category = ProductionCategory.Construction;
        string? categoryRaw = StageJson.GetString(args, "category");
        if (!string.IsNullOrWhiteSpace(categoryRaw) &&
            !Enum.TryParse(categoryRaw, ignoreCase: true, out category))
        {
            return StageResult.Failure($"Unknown ProductionCategory '{categoryRaw}'.");
        }

        // ---- queue-index: append at end of existing queue ----------------------
        int queueIndex = GetNextQueueIndex(ctx.World, colonyId);

        // ---- create queue item ------------------------------------------------
        IEntityRef itemRef = ctx.World.CreateEntity();
        // Only colony, template, category, amount and queue position come from the request;
        // CapPercent starts at 100.0 and IsPaused at false.
        itemRef.Set(new IndustryQueueItemComponent
        {
            ColonyId = colonyId,
            TemplateId = (FixedString128)templateId!,
            ProductionCategory = category,
            Amount = amount,
            QueueIndex = queueIndex,
            CapPercent = 100.0,
            IsPaused = false,
        });

        ctx.Logger?.Info("Stagecraft",
            $"production.queue: colony {colonyId.Id} +{amount}× '{templateId}' ({category}) q{queueIndex}.");

        // The queue item is reported as created and the colony as touched; data echoes the
        // resolved values, including the queue index actually assigned.
        return StageResult.Success(
            createdRefs: new[] { new StageEntityRef(itemRef.Id, "industry_queue_item") },
            touchedRefs: new[] { new StageEntityRef(colonyId, "colony") },
            data: new
            {
                colony = colonyId.Id,
                queueItem = itemRef.Id.Id,
                template = templateId,
                amount,
                category = category.ToString(),
                queueIndex,
            });
    }

    /// <summary>
    /// Scans every queue item in the world and keeps this colony's largest QueueIndex, starting
    /// from 0. An empty queue gives 1, and indexes 1, 2 and 5 give 6; gaps are left in place, and
    /// items with index 0 or below never raise the result.
    /// </summary>
    private static int GetNextQueueIndex(IWorld world, EntityId colonyId)
    {
        int maxIndex = 0;
        world.ForEach<IndustryQueueItemComponent>((EntityId id, ref IndustryQueueItemComponent comp) =>
        {
            if (comp.ColonyId == colonyId && comp.QueueIndex > maxIndex)
                maxIndex = comp.QueueIndex;
        });
        return maxIndex + 1;
    }

    private static EntityId ResolveColony(StageContext ctx, JsonElement args)
    {
        int? id = StageJson.GetInt(args, "id");
        // A positive id takes precedence over the colony name and is built with second component 0
        // without any lookup.
        if (id is > 0)
            return new EntityId(id.Value, 0);

        string? name = StageJson.GetString(args, "colony");
        if (!string.IsNullOrWhiteSpace(name))
        {
            try
            {
                // A StageLookupException or an Invalid result makes the method return Invalid,
                // which Execute reports as the missing-target failure.
                EntityId resolved = ctx.Lookup.GetColonyByName(name);
                if (resolved != EntityId.Invalid)
                    return resolved;
            }
            catch (StageLookupException)
            {
            }
        }

        return EntityId.Invalid;
    }
}

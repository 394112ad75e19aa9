/*
 * Implements the fleet.create_task verb, which gives a fleet a single standing order. Execute
 * resolves the fleet from id or name, checks that it carries a FleetComponent, and refuses it
 * unless its race is among those ExternalCommandOwnership reports as human-owned. It then turns
 * task into an integer order, deletes every FleetStandingOrder entity pointing at the fleet, and
 * creates one new entity with order index 0. All validation runs before any world change, so a
 * rejected call leaves the world as it was.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.World;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;

namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// <c>fleet.create_task</c> (Stagecraft) — set a fleet's standing order.
/// <c>{ fleet|id, task (standing order name or int), playerId?, requestId? }</c>
/// Removes any existing <see cref="FleetStandingOrder"/> entities for the fleet, then
/// creates a new <see cref="FleetStandingOrder"/> entity.
///
/// <para><c>task</c> is the <see cref="AuroraStandingOrder"/> enum — either its name
/// (case-insensitive) or its int value.</para>
/// </summary>
public sealed class ExternalFleetCreateTaskVerb : IStageAction
{
    /// <inheritdoc />
    public string Verb => "fleet.create_task";

    /// <inheritdoc />
    public JsonElement ParamSchema { get; } = StageJson.Schema(
        """
        {
          "type": "object",
          "additionalProperties": true,
          "required": ["task"],
          "properties": {
            "fleet": { "type": "string", "description": "Fleet name." },
            "id": { "type": "integer", "description": "Fleet entity id." },
            "task": { "description": "Standing order name (AuroraStandingOrder) or its integer value.", "oneOf": [ { "type": "string" }, { "type": "integer" } ] },
            "playerId": { "type": "string" },
            "requestId": { "type": "string" }
          }
        }
        """);

    /// <inheritdoc />
    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        EntityId fleetId = ResolveFleet(ctx, args);
        if (fleetId == EntityId.Invalid)
            return StageResult.Failure("Provide exactly one fleet target: 'fleet' (name) or 'id' (fleet entity id).");

        IEntityRef? fleet = ctx.World.GetEntity(fleetId);
        if (fleet is null || !fleet.Has<FleetComponent>())
            return StageResult.Failure($"Target entity {fleetId.Id} is not a fleet.");

        // Ownership is recomputed from the whole world on every call; RaceEntityId is matched
        // against the numeric race ids the helper returns.
        if (!ExternalCommandOwnership.ResolveCommandRaceIds(ctx.World)
                .Contains(fleet.Get<FleetComponent>().RaceEntityId))
            return StageResult.Failure("forbidden: fleet is not owned by the bound player.");

        // ---- task order -------------------------------------------------------
        if (!args.TryGetProperty("task", out JsonElement taskProp))
            return StageResult.Failure("Missing required argument 'task' (standing order name or int).");

        int standingOrder;
        string taskLabel;
        // An integer is used as is, without checking that it names an AuroraStandingOrder member;
        // a number that is not a whole int32 goes to the failure branch.
        if (taskProp.ValueKind == JsonValueKind.Number && taskProp.TryGetInt32(out int orderInt))
        {
            standingOrder = orderInt;
            taskLabel = orderInt.ToString();
        }
        else if (taskProp.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(taskProp.GetString()) &&
                 Enum.TryParse<AuroraStandingOrder>(taskProp.GetString(), ignoreCase: true, out AuroraStandingOrder parsed))
        {
            // Enum.TryParse also accepts a numeric string such as "3", so that input ends up here
            // too, with the label taken from the parsed value's ToString.
            standingOrder = (int)parsed;
            taskLabel = parsed.ToString();
        }
        else
        {
            // For a string, taskProp's ToString is its value; for other kinds, such as a boolean
            // or an object, it is the raw JSON text.
            return StageResult.Failure($"Unknown standing order '{taskProp}'. Use an AuroraStandingOrder name or int.");
        }

        // Replace any existing standing order on the fleet.
        RemoveStandingOrdersFor(ctx.World, fleetId);

        // OrderIndex is 0 because the removal above leaves this as the fleet's only standing order
        // entity.
        IEntityRef standingOrderEntity = ctx.World.CreateEntity();
        standingOrderEntity.Set(new FleetStandingOrder
        {
            FleetEntityId = fleetId.Id,
            OrderIndex = 0,
            StandingOrderType = standingOrder,
        });

        ctx.Logger?.Info("Stagecraft",
            $"fleet.create_task: fleet {fleetId.Id} → standing order '{taskLabel}' ({standingOrder}).");

        return StageResult.Success(
            createdRefs: new[] { new StageEntityRef(standingOrderEntity.Id, "standing_order") },
            touchedRefs: new[] { new StageEntityRef(fleetId, "fleet") },
            data: new { fleet = fleetId.Id, task = taskLabel, standingOrder });
    }

    /// <summary>
    /// Ids are gathered inside the ForEach and destroyed only after it ends, so no entity is
    /// removed mid-scan; every matching order is removed, however many there are.
    /// </summary>
    private static void RemoveStandingOrdersFor(IWorld world, EntityId fleetId)
    {
        var stale = new List<EntityId>();
        world.ForEach<FleetStandingOrder>((EntityId id, ref FleetStandingOrder so) =>
        {
            if (so.FleetEntityId == fleetId.Id)
                stale.Add(id);
        });

        foreach (EntityId id in stale)
            world.DestroyEntity(id);
    }

    private static EntityId ResolveFleet(StageContext ctx, JsonElement args)
    {
        int? id = StageJson.GetInt(args, "id");
        // A positive id becomes an EntityId with second component 0 without any lookup; Execute
        // then checks that it really is a fleet.
        if (id is > 0)
            return new EntityId(id.Value, 0);

        string? name = StageJson.GetString(args, "fleet");
        if (!string.IsNullOrWhiteSpace(name))
        {
            try
            {
                // A StageLookupException or an Invalid result both end in Invalid, so an unknown
                // name gets the same missing-target failure as no target at all.
                EntityId resolved = ctx.Lookup.GetFleetByName(name);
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

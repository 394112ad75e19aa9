/*
 * Stores each plan as an entity with a PlanDefinition and a PlanPayload, handles create, update,
 * activate and archive commands read from JSON payloads, and answers list and single-plan queries.
 * Each command takes planId and type through TryParseIdentity, then finds the plan in a snapshot
 * from EnumeratePlans. Failures are logged as warnings and return without writing. Create starts a
 * plan as Draft v1. Update raises Version only when the stored payload text changes, and it can be
 * guarded by expectedVersion. Activate and Archive share Transition, which sets only State and the
 * timestamp. Timestamps are game ticks converted to seconds.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features._Shared;
using Torlavan4X.Core.Features.Programs.Components;

namespace Torlavan4X.Core.Features.Programs;

// Engine-owned persistence workflow for plan records (create/update/activate/archive).
internal static class ProgramsWorkflow
{
    internal static IReadOnlyList<PlanSummary> List(IWorld world, CommandContext ctx, JsonElement payload)
    {
        // Query-only annotation: enumerate, log and return the plans; never mutate world state.
        string? typeFilter = ParseOptionalString(payload, "type");
        IReadOnlyList<PlanSummary> plans = ListPlans(world, typeFilter);
        foreach (PlanSummary plan in plans)
        {
            ctx.Logger.Debug(
                "Programs",
                $"plan {plan.PlanId} type={plan.Type} state={plan.State} v{plan.Version}");
        }

        return plans;
    }

    // Reads only; no mutation. Optional Type filter mirrors the core.programs.list command payload.
    internal sealed record PlanSummary(string PlanId, string Type, string State, int Version);

    /// <summary>
    /// This scans PlanDefinition alone, while TryGet and TryFindEntity use EnumeratePlans, which
    /// needs both a PlanDefinition and a PlanPayload. A plan with no payload component can
    /// therefore be listed but not found.
    /// </summary>
    internal static IReadOnlyList<PlanSummary> ListPlans(IWorld world, string? typeFilter = null)
    {
        var results = new List<PlanSummary>();
        world.ForEach<PlanDefinition>((EntityId _, ref PlanDefinition plan) =>
        {
            if (typeFilter is not null &&
                !string.Equals((string)plan.Type, typeFilter, StringComparison.Ordinal))
            {
                return;
            }

            results.Add(new PlanSummary(
                (string)plan.PlanId,
                (string)plan.Type,
                plan.State.ToString(),
                plan.Version));
        });
        // Sorting on "type/planId" gives an order that does not depend on world iteration. For
        // example, "mission/b" comes before "route/a", and because the comparison is ordinal,
        // uppercase letters sort before lowercase.
        results.Sort((a, b) =>
            string.CompareOrdinal(a.Type + "/" + a.PlanId, b.Type + "/" + b.PlanId));
        return results;
    }

    // Single-plan lookup by (PlanId, Type). Mirrors the command identity shape. Returns false
    // when no matching plan exists; the JSON payload is empty string in that case so the caller
    // can render a not-found state without parsing.
    internal static bool TryGet(
        IWorld world,
        string planId,
        string type,
        out PlanDefinition definition,
        out string payloadJson)
    {
        // The out values are set first so they hold defaults, including an empty JSON string, when
        // nothing matches.
        definition = default;
        payloadJson = string.Empty;

        // The first entity that matches both PlanId and Type wins, and any later entity with the
        // same identity is never returned.
        foreach ((EntityId _, PlanDefinition existing, PlanPayload existingPayload) in
            EnumeratePlans(world))
        {
            if (!string.Equals((string)existing.PlanId, planId, StringComparison.Ordinal))
            {
                continue;
            }

            if (!string.Equals((string)existing.Type, type, StringComparison.Ordinal))
            {
                continue;
            }

            definition = existing;
            payloadJson = (string)existingPayload.Json;
            return true;
        }

        return false;
    }

    internal static void Create(IWorld world, CommandContext ctx, JsonElement payload)
    {
        if (!TryParseIdentity(payload, out string planId, out string type))
        {
            ctx.Logger.Warn("Programs", "core.programs.create requires planId and type.");
            return;
        }

        // Idempotent: a redundant create for an existing plan is a no-op.
        if (TryGet(world, planId, type, out _, out _))
        {
            ctx.Logger.Debug("Programs", $"create no-op: plan {type}/{planId} already exists.");
            return;
        }

        // The size check runs after the existence check, so an oversized body sent for a plan that
        // already exists is still just a no-op.
        if (!TryStorePayload(ParsePayloadJson(payload), out FixedString4096 storedPayload, out string? payloadError))
        {
            ctx.Logger.Warn("Programs", $"create rejected for {type}/{planId}: {payloadError}");
            return;
        }

        // The entity is created only after every check passes, so a rejected create leaves nothing
        // in the world.
        IEntityRef entity = world.CreateEntity();
        PlanDefinition plan = default;
        plan.PlanId = planId;
        plan.Type = type;
        plan.State = PlanState.Draft;
        plan.Version = 1;
        plan.UpdatedAtSeconds = CurrentSeconds(world);
        entity.Set(plan);
        entity.Set(new PlanPayload { Json = storedPayload });
        ctx.Logger.Debug("Programs", $"created plan {type}/{planId} (Draft v1).");
    }

    internal static void Update(IWorld world, CommandContext ctx, JsonElement payload)
    {
        if (!TryParseIdentity(payload, out string planId, out string type))
        {
            ctx.Logger.Warn("Programs", "core.programs.update requires planId and type.");
            return;
        }

        if (!TryFindEntity(world, planId, type, out EntityId entityId, out PlanDefinition definition, out string existingJson))
        {
            ctx.Logger.Warn("Programs", $"update target {type}/{planId} not found.");
            return;
        }

        // Optional optimistic concurrency: if expectedVersion is in the payload it must match.
        if (payload.TryGetProperty("expectedVersion", out JsonElement expectedVersionEl) &&
            expectedVersionEl.ValueKind == JsonValueKind.Number &&
            expectedVersionEl.GetInt32() != definition.Version)
        {
            ctx.Logger.Warn(
                "Programs",
                $"update rejected for {type}/{planId}: expected v{expectedVersionEl.GetInt32()}, " +
                $"current v{definition.Version}.");
            return;
        }

        // Presence of either key only decides whether to parse the payload again. A value of an
        // unsupported kind, such as "payload": 5, parses to empty and replaces the existing body.
        // When neither key is present, the existing body is kept.
        string incomingJson = payload.TryGetProperty("payloadJson", out JsonElement j) ||
                              payload.TryGetProperty("payload", out j)
            ? ParsePayloadJson(payload)
            : existingJson;

        if (!TryStorePayload(incomingJson, out FixedString4096 storedPayload, out string? payloadError))
        {
            ctx.Logger.Warn("Programs", $"update rejected for {type}/{planId}: {payloadError}");
            return;
        }

        // The comparison is on raw text, so "{ }" sent over a stored "{}" counts as a change and
        // bumps Version, while an identical body also leaves UpdatedAtSeconds untouched.
        if (string.Equals((string)storedPayload, existingJson, StringComparison.Ordinal))
        {
            // No-op: identical payload, do not bump Version.
            return;
        }

        // Version and timestamp change only after every check passes. Both components are written
        // together so the definition and its payload stay in step, and neither is written if the
        // entity has gone.
        definition.Version++;
        definition.UpdatedAtSeconds = CurrentSeconds(world);
        IEntityRef? entity = world.GetEntity(entityId);
        entity?.Set(definition);
        entity?.Set(new PlanPayload { Json = storedPayload });
    }

    internal static void Activate(IWorld world, CommandContext ctx, JsonElement payload)
    {
        Transition(world, ctx, payload, PlanState.Active, "activate");
    }

    internal static void Archive(IWorld world, CommandContext ctx, JsonElement payload)
    {
        Transition(world, ctx, payload, PlanState.Archived, "archive");
    }

    /// <summary>
    /// No source state is checked, so any state can move to Active or Archived, including Archived
    /// back to Active. Version is not changed by a transition.
    /// </summary>
    private static void Transition(IWorld world, CommandContext ctx, JsonElement payload, PlanState target, string action)
    {
        if (!TryParseIdentity(payload, out string planId, out string type))
        {
            ctx.Logger.Warn("Programs", $"core.programs.{action} requires planId and type.");
            return;
        }

        if (!TryFindEntity(world, planId, type, out EntityId entityId, out PlanDefinition definition, out _))
        {
            ctx.Logger.Warn("Programs", $"{action} target {type}/{planId} not found.");
            return;
        }

        // A repeated transition returns before the timestamp is touched, so UpdatedAtSeconds keeps
        // the time of the actual change.
        if (definition.State == target)
        {
            return;
        }

        definition.State = target;
        definition.UpdatedAtSeconds = CurrentSeconds(world);
        world.GetEntity(entityId)?.Set(definition);
    }

    /// <summary>
    /// Both values must be non-empty JSON strings. A numeric planId, for example, counts as
    /// missing.
    /// </summary>
    private static bool TryParseIdentity(JsonElement payload, out string planId, out string type)
    {
        planId = ParseOptionalString(payload, "planId") ?? string.Empty;
        type = ParseOptionalString(payload, "type") ?? string.Empty;
        return planId.Length > 0 && type.Length > 0;
    }

    private static string? ParseOptionalString(JsonElement payload, string key)
    {
        // The ValueKind check comes first because JsonElement.TryGetProperty throws on a
        // non-object element. Arrays and nulls therefore yield null for every key.
        if (payload.ValueKind == JsonValueKind.Object &&
            payload.TryGetProperty(key, out JsonElement value) &&
            value.ValueKind == JsonValueKind.String)
        {
            return value.GetString();
        }

        return null;
    }

    private static string ParsePayloadJson(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }

        // A string payloadJson takes precedence over payload, even when both are present. A
        // payloadJson that is not a string falls through to payload.
        if (payload.TryGetProperty("payloadJson", out JsonElement flat) &&
            flat.ValueKind == JsonValueKind.String)
        {
            return flat.GetString() ?? string.Empty;
        }

        if (payload.TryGetProperty("payload", out JsonElement nested))
        {
            // Accept either a JSON object or a JSON array as the body and serialize it back to a
            // compact string for storage. Other payload value kinds store as empty.
            if (nested.ValueKind != JsonValueKind.Object &&
                nested.ValueKind != JsonValueKind.Array)
            {
                return string.Empty;
            }

            // GetRawText returns the element's text as it appeared in the command, whitespace
            // included.
            return nested.GetRawText();
        }

        return string.Empty;
    }

    private static bool TryStorePayload(
        string payloadJson,
        out FixedString4096 stored,
        out string? error)
    {
        // Overflow is found by reading the fixed string back: if it is shorter than the input, the
        // text did not fit. Empty input always succeeds.
        stored = payloadJson;
        if (payloadJson.Length > 0 && ((string)stored).Length < payloadJson.Length)
        {
            error = "payload exceeds the kernel's 4096-byte capacity.";
            return false;
        }

        // On success the error is empty rather than null.
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Ticks are taken as 10,000,000 per second, so 25,000,000 ticks gives 2.5 seconds.
    /// </summary>
    private static double CurrentSeconds(IWorld world) =>
        GameTimeHelper.GetCurrentTicks(world) / 10_000_000.0;

    private static bool TryFindEntity(
        IWorld world,
        string planId,
        string type,
        out EntityId entityId,
        out PlanDefinition definition,
        out string existingJson)
    {
        entityId = EntityId.Invalid;
        definition = default;
        existingJson = string.Empty;

        foreach (
            (EntityId id, PlanDefinition existing, PlanPayload existingPayload) in EnumeratePlans(world))
        {
            if (!string.Equals((string)existing.PlanId, planId, StringComparison.Ordinal))
            {
                continue;
            }

            if (!string.Equals((string)existing.Type, type, StringComparison.Ordinal))
            {
                continue;
            }

            entityId = id;
            definition = existing;
            existingJson = (string)existingPayload.Json;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only entities that carry both components are included, and they are copied into a list so
    /// callers can write to the world after the enumeration ends.
    /// </summary>
    private static IEnumerable<(EntityId, PlanDefinition, PlanPayload)> EnumeratePlans(IWorld world)
    {
        var buffer = new List<(EntityId, PlanDefinition, PlanPayload)>();
        world.ForEach<PlanDefinition, PlanPayload>(
            (EntityId id, ref PlanDefinition plan, ref PlanPayload payload) =>
            {
                buffer.Add((id, plan, payload));
            });
        return buffer;
    }
}

/*
 * Turns UI command payloads into calls on the ground formation hierarchy and transport systems.
 * Each public handler expects a boxed JSON object payload and pulls out the entity ids and other
 * fields it needs through the private Try helpers. If any field is missing or invalid, the handler
 * logs a warning under the "GroundFormation" category and returns without touching the world.
 * Valid requests go to the matching system method, and a result that is not valid has its failure
 * reason logged. The helpers hold no state, so the handlers can be called in any order.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Systems;

namespace Torlavan4X.Core.Features.GroundCombat.Commands;

internal static class GroundFormationCommandSupport
{
    /// <summary>
    /// Both ids must parse to real entity ids before the call. Whether the parent link is allowed
    /// is left to the system, and its verdict only reaches the log.
    /// </summary>
    public static void HandleAssignParent(IFeatureContext context, GroundFormationHierarchySystem system, CommandContext ctx, object? payload)
    {
        if (!TryGetIds(payload, out var formationEntityId, out var parentFormationEntityId, "formationEntityId", "parentFormationEntityId"))
        {
            ctx.Logger.Warn("GroundFormation", "Formation hierarchy update aborted: formationEntityId and parentFormationEntityId are required.");
            return;
        }

        LogIfFailed(ctx, system.AssignParent(context.World, formationEntityId, parentFormationEntityId));
    }

    public static void HandleClearHierarchy(IFeatureContext context, GroundFormationHierarchySystem system, CommandContext ctx, object? payload)
    {
        if (!TryGetEntityId(payload, "formationEntityId", out var formationEntityId))
        {
            ctx.Logger.Warn("GroundFormation", "Formation hierarchy update aborted: formationEntityId is required.");
            return;
        }

        LogIfFailed(ctx, system.ClearParent(context.World, formationEntityId));
    }

    /// <summary>
    /// Works like parent assignment but reads assignedFormationEntityId. A missing or invalid
    /// support target aborts the command instead of clearing the support.
    /// </summary>
    public static void HandleAssignSupport(IFeatureContext context, GroundFormationHierarchySystem system, CommandContext ctx, object? payload)
    {
        if (!TryGetIds(payload, out var formationEntityId, out var assignedFormationEntityId, "formationEntityId", "assignedFormationEntityId"))
        {
            ctx.Logger.Warn("GroundFormation", "Formation support update aborted: formationEntityId and assignedFormationEntityId are required.");
            return;
        }

        LogIfFailed(ctx, system.AssignSupport(context.World, formationEntityId, assignedFormationEntityId));
    }

    public static void HandleClearSupport(IFeatureContext context, GroundFormationHierarchySystem system, CommandContext ctx, object? payload)
    {
        if (!TryGetEntityId(payload, "formationEntityId", out var formationEntityId))
        {
            ctx.Logger.Warn("GroundFormation", "Formation support update aborted: formationEntityId is required.");
            return;
        }

        LogIfFailed(ctx, system.ClearSupport(context.World, formationEntityId));
    }

    /// <summary>
    /// The checks short-circuit in order: object payload, then id, then position. Any of them
    /// failing gives the same warning, so the log does not say which field was at fault.
    /// </summary>
    public static void HandleSetFieldPosition(IFeatureContext context, GroundFormationHierarchySystem system, CommandContext ctx, object? payload)
    {
        if (!TryGetPayloadObject(payload, out var json) ||
            !TryGetEntityId(json, "formationEntityId", out var formationEntityId) ||
            !TryGetFieldPosition(json, out var fieldPosition))
        {
            ctx.Logger.Warn("GroundFormation", "Formation position update aborted: formationEntityId and fieldPosition are required.");
            return;
        }

        LogIfFailed(ctx, system.SetFieldPosition(context.World, formationEntityId, fieldPosition));
    }

    /// <summary>
    /// The name must be a non-empty JSON string. The handler does no other checking, so a name made
    /// only of spaces still reaches Rename.
    /// </summary>
    public static void HandleRename(IFeatureContext context, GroundFormationHierarchySystem system, CommandContext ctx, object? payload)
    {
        if (!TryGetPayloadObject(payload, out var json) ||
            !TryGetEntityId(json, "formationEntityId", out var formationEntityId) ||
            !TryGetString(json, "name", out var name))
        {
            ctx.Logger.Warn("GroundFormation", "Formation rename aborted: formationEntityId and name are required.");
            return;
        }

        LogIfFailed(ctx, system.Rename(context.World, formationEntityId, name));
    }

    public static void HandleDelete(IFeatureContext context, GroundFormationHierarchySystem system, CommandContext ctx, object? payload)
    {
        if (!TryGetEntityId(payload, "formationEntityId", out var formationEntityId))
        {
            ctx.Logger.Warn("GroundFormation", "Formation deletion aborted: formationEntityId is required.");
            return;
        }

        LogIfFailed(ctx, system.Delete(context.World, formationEntityId));
    }

    public static void HandleScrap(IFeatureContext context, GroundFormationHierarchySystem system, CommandContext ctx, object? payload)
    {
        if (!TryGetEntityId(payload, "formationEntityId", out var formationEntityId))
        {
            ctx.Logger.Warn("GroundFormation", "Formation scrap aborted: formationEntityId is required.");
            return;
        }

        // The resource index is looked up by key only after the id has been validated, so a
        // malformed payload never reaches the registry.
        var vendariteIndex = context.Registry.Get<GameResource>().GetIndex("p4x.vendarite");
        LogIfFailed(ctx, system.Scrap(context.World, formationEntityId, vendariteIndex));
    }

    public static void HandleLoad(IFeatureContext context, GroundTransportSystem system, CommandContext ctx, object? payload)
    {
        if (!TryGetIds(payload, out var formationEntityId, out var shipEntityId, "formationEntityId", "shipEntityId"))
        {
            ctx.Logger.Warn("GroundFormation", "Ground transport load aborted: formationEntityId and shipEntityId are required.");
            return;
        }

        LogIfFailed(ctx, system.Load(context.World, formationEntityId, shipEntityId));
    }

    public static void HandleUnload(IFeatureContext context, GroundTransportSystem system, CommandContext ctx, object? payload)
    {
        if (!TryGetIds(payload, out var formationEntityId, out var colonyEntityId, "formationEntityId", "colonyEntityId"))
        {
            ctx.Logger.Warn("GroundFormation", "Ground transport unload aborted: formationEntityId and colonyEntityId are required.");
            return;
        }

        LogIfFailed(ctx, system.Unload(context.World, formationEntityId, colonyEntityId));
    }

    /// <summary>
    /// The null-forgiving operator relies on every invalid result carrying a failure reason.
    /// </summary>
    private static void LogIfFailed(CommandContext ctx, GroundUnitDesignResult result)
    {
        if (!result.IsValid)
        {
            ctx.Logger.Warn("GroundFormation", result.FailureReason!);
        }
    }

    /// <summary>
    /// Both outputs are reset to Invalid on any failure. For example, a valid formationEntityId
    /// with a missing shipEntityId yields (Invalid, Invalid), not a half-filled pair.
    /// </summary>
    private static bool TryGetIds(object? payload, out EntityId left, out EntityId right, string leftProperty, string rightProperty)
    {
        if (TryGetPayloadObject(payload, out var json) &&
            TryGetEntityId(json, leftProperty, out left) &&
            TryGetEntityId(json, rightProperty, out right))
        {
            return true;
        }

        left = EntityId.Invalid;
        right = EntityId.Invalid;
        return false;
    }

    /// <summary>
    /// Handlers that pass the raw payload go through this overload, which checks the payload shape.
    /// Calls that already hold a JsonElement bind to the JsonElement overload below instead.
    /// </summary>
    private static bool TryGetEntityId(object? payload, string propertyName, out EntityId entityId)
    {
        if (TryGetPayloadObject(payload, out var json))
        {
            return TryGetEntityId(json, propertyName, out entityId);
        }

        entityId = EntityId.Invalid;
        return false;
    }

    private static bool TryGetPayloadObject(object? payload, out JsonElement json)
    {
        // Only a boxed JsonElement of kind Object is accepted. A JSON array, a string, null or any
        // other CLR object all fail here.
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
        if (json.TryGetProperty(propertyName, out var valueElement))
        {
            // A property that fails to parse, or that parses to EntityId.Invalid, gives false just
            // like a missing property. An explicit invalid id is therefore treated as absent.
            var parsed = UiPayloadParser.TryParseEntityId(valueElement);
            entityId = parsed ?? EntityId.Invalid;
            return entityId != EntityId.Invalid;
        }

        entityId = EntityId.Invalid;
        return false;
    }

    private static bool TryGetString(JsonElement json, string propertyName, out string value)
    {
        if (json.TryGetProperty(propertyName, out var valueElement) &&
            valueElement.ValueKind == JsonValueKind.String)
        {
            // The kind was already checked to be String, so the null fallback only guards the
            // call's nullable signature. An empty string is reported as missing.
            value = valueElement.GetString() ?? string.Empty;
            return value.Length > 0;
        }

        value = string.Empty;
        return false;
    }

    private static bool TryGetFieldPosition(JsonElement json, out GroundFieldPosition fieldPosition)
    {
        if (json.TryGetProperty("fieldPosition", out var valueElement))
        {
            // The number must fit an Int32 and match a declared enum member. A value of 1.5 fails
            // TryGetInt32, and an integer with no matching member fails IsDefined.
            if (valueElement.ValueKind == JsonValueKind.Number &&
                valueElement.TryGetInt32(out var numeric) &&
                Enum.IsDefined(typeof(GroundFieldPosition), numeric))
            {
                fieldPosition = (GroundFieldPosition)numeric;
                return true;
            }

            // Names are matched ignoring case, so "frontlinedefence" is read the same as
            // "FrontlineDefence".
            if (valueElement.ValueKind == JsonValueKind.String &&
                Enum.TryParse<GroundFieldPosition>(valueElement.GetString(), ignoreCase: true, out fieldPosition))
            {
                return true;
            }
        }

        // FrontlineDefence is only the out value on failure. The handler never uses it because it
        // checks the return value first.
        fieldPosition = GroundFieldPosition.FrontlineDefence;
        return false;
    }
}

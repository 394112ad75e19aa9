/*
 * Wires six engagement commands into the command dispatcher. Each handler pulls entity ids from
 * the payload with TryGet and passes them to ShipCombatService. For the target and weapon
 * assignment commands, the service's boolean result gates onMutate, so a rejected change sends no
 * notification. The open-fire and fire-at-will commands notify whenever their ids parse. onMutate
 * receives the feature context and the sending connection's id.
 */
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.SystemView;

namespace Torlavan4X.Core.Features.Combat.Systems;

/// <summary>
/// Registers engagement command handlers into the shared command dispatcher.
/// Each handler validates the payload, calls ShipCombatService, and calls
/// onMutate on success.
/// </summary>
internal static class EngagementCommandHandlers
{
    /// <summary>
    /// The dispatcher routes by these exact strings.
    /// </summary>
    internal const string AssignTargetCommand = "core.engagement.assign_target";
    internal const string ClearTargetCommand = "core.engagement.clear_target";
    internal const string AssignWeaponCommand = "core.engagement.assign_weapon";
    internal const string UnassignWeaponCommand = "core.engagement.unassign_weapon";
    internal const string OpenFireFcCommand = "core.engagement.open_fire_fc";
    internal const string FireAtWillCommand = "core.engagement.fire_at_will";

    internal static void RegisterCommands(
        IFeatureContext context,
        Action<IFeatureContext, string>? onMutate = null)
    {
        context.CommandDispatcher.Register(AssignTargetCommand, (ctx, payload) =>
        {
            // && short-circuits, so the service is called only once every id has parsed; a missing
            // fcId stops the check before targetId is read.
            if (TryGet(payload, "shipId", out var shipId)
                && TryGet(payload, "fcId", out var fcId)
                && TryGet(payload, "targetId", out var targetId)
                && ShipCombatService.AssignTarget(context.World, shipId, fcId, targetId))
            {
                // With a null onMutate the change still happens, but no one is notified.
                onMutate?.Invoke(context, ctx.ConnectionId);
            }
        });

        context.CommandDispatcher.Register(ClearTargetCommand, (ctx, payload) =>
        {
            if (TryGet(payload, "shipId", out var shipId)
                && TryGet(payload, "fcId", out var fcId)
                && ShipCombatService.ClearTarget(context.World, shipId, fcId))
            {
                onMutate?.Invoke(context, ctx.ConnectionId);
            }
        });

        context.CommandDispatcher.Register(AssignWeaponCommand, (ctx, payload) =>
        {
            if (TryGet(payload, "shipId", out var shipId)
                && TryGet(payload, "weaponId", out var weaponId)
                && TryGet(payload, "fcId", out var fcId)
                && ShipCombatService.AssignWeaponToFireControl(context.World, shipId, weaponId, fcId))
            {
                onMutate?.Invoke(context, ctx.ConnectionId);
            }
        });

        context.CommandDispatcher.Register(UnassignWeaponCommand, (ctx, payload) =>
        {
            if (TryGet(payload, "shipId", out var shipId)
                && TryGet(payload, "weaponId", out var weaponId)
                && ShipCombatService.UnassignWeapon(context.World, shipId, weaponId))
            {
                onMutate?.Invoke(context, ctx.ConnectionId);
            }
        });

        context.CommandDispatcher.Register(OpenFireFcCommand, (ctx, payload) =>
        {
            if (TryGet(payload, "shipId", out var shipId) && TryGet(payload, "fcId", out var fcId))
            {
                // Unlike the assignment handlers, no result is checked before onMutate runs.
                ShipCombatService.OpenFireFC(context.World, shipId, fcId);
                onMutate?.Invoke(context, ctx.ConnectionId);
            }
        });

        context.CommandDispatcher.Register(FireAtWillCommand, (ctx, payload) =>
        {
            if (TryGet(payload, "shipId", out var shipId) && TryGet(payload, "fcId", out var fcId))
            {
                // Same flow as open fire: only the two ids are validated before the service call
                // and the notification.
                ShipCombatService.FireAtWill(context.World, shipId, fcId);
                onMutate?.Invoke(context, ctx.ConnectionId);
            }
        });
    }

    /// <summary>
    /// Fails both when the property is absent and when it parses to EntityId.Invalid, so handlers
    /// never pass Invalid to the service. On failure, value is left as Invalid.
    /// </summary>
    private static bool TryGet(object? payload, string name, out EntityId value)
    {
        value = EntityId.Invalid;
        var maybeValue = UiPayloadParser.TryGetEntityIdProperty(payload, name);
        if (!maybeValue.HasValue || maybeValue.Value == EntityId.Invalid)
            return false;

        value = maybeValue.Value;
        return true;
    }
}

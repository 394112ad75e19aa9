/*
 * Handles four galaxy control panel commands from a client connection: switching one galaxy view
 * layer on or off, resetting all layers, and adding or removing a map label. Each handler first
 * resolves the race active for the sending connection and stops with a warning when there is none.
 * It then reads its JSON payload through small helpers that accept camelCase or PascalCase
 * property names and fall back to empty, zero or false. Layer commands change the race entity's
 * layer state and reply only to the sending connection. Label commands create or destroy separate
 * world entities that carry the creating race's id.
 */
using System;
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Shared;

namespace Torlavan4X.Core.Features.Galaxy;

internal sealed class GalaxyControlPanelController
{
    /// <summary>
    /// Binds each command id to a handler. The lambdas capture the feature context so handlers can
    /// reach the world and network, while the per-call CommandContext supplies the sender's
    /// connection and logger. The reset command discards its payload.
    /// </summary>
    internal void RegisterCommands(IFeatureContext context)
    {
        const string setLayerCommand = "core.galaxy_control_panel.set_layer";
        const string resetLayersCommand = "core.galaxy_control_panel.reset_layers";
        const string addLabelCommand = "core.galaxy_control_panel.add_label";
        const string removeLabelCommand = "core.galaxy_control_panel.remove_label";

        context.CommandDispatcher.Register(setLayerCommand, (ctx, payload) => HandleSetLayer(context, ctx, payload));
        context.CommandDispatcher.Register(resetLayersCommand, (ctx, _) => HandleResetLayers(context, ctx));
        context.CommandDispatcher.Register(addLabelCommand, (ctx, payload) => HandleAddLabel(context, ctx, payload));
        context.CommandDispatcher.Register(removeLabelCommand, (ctx, payload) => HandleRemoveLabel(context, ctx, payload));
    }

    /// <summary>
    /// Switches one layer for the caller's race. The steps run in order: race, payload, registry
    /// index, then state. Any failed step logs and returns before state is touched or a reply is
    /// sent.
    /// </summary>
    private static void HandleSetLayer(IFeatureContext context, CommandContext ctx, object payload)
    {
        IEntityRef? raceEntity = ResolveActiveRaceEntity(context, ctx);
        if (raceEntity is null)
        {
            ctx.Logger.Warn("GalaxyControlPanel", "No active race; cannot set galaxy layer.");
            return;
        }

        if (!TryReadSetLayerPayload(payload, out string layerId, out bool enabled))
        {
            ctx.Logger.Warn("GalaxyControlPanel", "Invalid set_layer payload (expected { layerId, enabled }).");
            return;
        }

        int index = GalaxyLayerRegistry.IndexOf(layerId);
        if (index < 0)
        {
            ctx.Logger.Warn("GalaxyControlPanel", $"Unknown galaxy layer id: '{layerId}'.");
            return;
        }

        // Makes sure the component exists before Get. A race with no stored state starts from
        // Default, and then only the named layer differs from it.
        EnsureLayerState(raceEntity);
        GalaxyViewLayerStateComponent layerState = raceEntity.Get<GalaxyViewLayerStateComponent>();
        layerState.Set(index, enabled);
        // The edited state is passed back to Set before the confirmation goes out, so the reply
        // follows the stored change.
        raceEntity.Set(layerState);

        context.Network.SendToConnection(
            ctx.ConnectionId,
            "GalaxyControlPanel.LayerChanged",
            new { layerId, enabled });
    }

    private static void HandleResetLayers(IFeatureContext context, CommandContext ctx)
    {
        IEntityRef? raceEntity = ResolveActiveRaceEntity(context, ctx);
        if (raceEntity is null)
        {
            ctx.Logger.Warn("GalaxyControlPanel", "No active race; cannot reset galaxy layers.");
            return;
        }

        // Replaces any existing state, or adds one if none exists. The reply carries the full
        // layer list from the registry, not per-race values.
        raceEntity.Set(GalaxyViewLayerStateComponent.Default());
        context.Network.SendToConnection(
            ctx.ConnectionId,
            "GalaxyControlPanel.LayersReset",
            new { layers = GalaxyLayerRegistry.All() });
    }

    /// <summary>
    /// Creates a label entity owned by the caller's race. Unlike the layer commands, it sends no
    /// reply to the connection.
    /// </summary>
    private static void HandleAddLabel(IFeatureContext context, CommandContext ctx, object payload)
    {
        IEntityRef? raceEntity = ResolveActiveRaceEntity(context, ctx);
        if (raceEntity is null)
        {
            ctx.Logger.Warn("GalaxyControlPanel", "No active race; cannot add galaxy map label.");
            return;
        }

        // Missing or non-numeric x, y or color read as 0, and only blank text rejects the payload.
        // For example, { text: "A" } yields a label at 0,0 with color 0.
        if (!TryReadAddLabelPayload(payload, out string text, out double x, out double y, out int color))
        {
            ctx.Logger.Warn("GalaxyControlPanel", "Invalid add_label payload (expected { text, x, y }).");
            return;
        }

        IEntityRef labelEntity = context.World.CreateEntity();
        // Group 0 is the group both fog-of-war rules in this document filter. A label has none of
        // the components they check, so both rules let every player see it.
        labelEntity.Set(new Torlavan.Api.State.ReplicationGroup { GroupId = 0 });
        labelEntity.Set(new MapLabelComponent
        {
            Text = (FixedString128)text,
            X = x,
            Y = y,
            ColorArgb = color,
            OwnerRaceId = raceEntity.Id.Id
        });
    }

    /// <summary>
    /// Deletes a label only if the entity exists, has a MapLabelComponent and belongs to the
    /// caller's race. A missing or non-label entity returns silently, while a label owned by
    /// another race logs a warning.
    /// </summary>
    private static void HandleRemoveLabel(IFeatureContext context, CommandContext ctx, object payload)
    {
        IEntityRef? raceEntity = ResolveActiveRaceEntity(context, ctx);
        if (raceEntity is null)
        {
            ctx.Logger.Warn("GalaxyControlPanel", "No active race; cannot remove galaxy map label.");
            return;
        }

        if (!TryReadRemoveLabelPayload(payload, out long labelId) || labelId <= 0)
        {
            ctx.Logger.Warn("GalaxyControlPanel", "Invalid remove_label payload (expected { labelId }).");
            return;
        }

        IEntityRef? labelEntity = context.World.GetEntity(new EntityId(labelId, 0));
        if (labelEntity is null || !labelEntity.Has<MapLabelComponent>())
            return;

        long owner = labelEntity.Get<MapLabelComponent>().OwnerRaceId;
        if (owner != raceEntity.Id.Id)
        {
            ctx.Logger.Warn("GalaxyControlPanel", "Cannot remove a map label owned by another race.");
            return;
        }

        context.World.DestroyEntity(new EntityId(labelId, 0));
    }

    /// <summary>
    /// Every out value starts at a default. A payload that is not a JSON object therefore returns
    /// false with empty text.
    /// </summary>
    private static bool TryReadAddLabelPayload(object payload, out string text, out double x, out double y, out int color)
    {
        text = string.Empty;
        x = 0;
        y = 0;
        color = 0;

        if (payload is JsonElement element && element.ValueKind == JsonValueKind.Object)
        {
            text = GetStringProperty(element, "text", "Text");
            x = GetDoubleProperty(element, "x", "X");
            y = GetDoubleProperty(element, "y", "Y");
            // Reading throws when the number is fractional or outside the int and uint ranges; a
            // colour above 2147483647 keeps its unsigned ARGB bits.
            color = GetIntProperty(element, "color", "Color");
        }

        return !string.IsNullOrWhiteSpace(text);
    }

    /// <summary>
    /// A missing, non-numeric or non-positive labelId returns false. GetInt64 throws on a
    /// fractional number or one outside the long range.
    /// </summary>
    private static bool TryReadRemoveLabelPayload(object payload, out long labelId)
    {
        labelId = 0;
        if (payload is JsonElement element && element.ValueKind == JsonValueKind.Object)
            labelId = GetLongProperty(element, "labelId", "LabelId");

        return labelId > 0;
    }

    /// <summary>
    /// Each property helper tries the camelCase name first. It uses the PascalCase name only when
    /// the camelCase one is absent or of the wrong JSON kind, so when both are valid the camelCase
    /// value wins.
    /// </summary>
    private static double GetDoubleProperty(JsonElement element, string camel, string pascal)
    {
        if (element.TryGetProperty(camel, out JsonElement value) && value.ValueKind == JsonValueKind.Number)
            return value.GetDouble();
        if (element.TryGetProperty(pascal, out JsonElement pascalValue) && pascalValue.ValueKind == JsonValueKind.Number)
            return pascalValue.GetDouble();
        return 0;
    }

    /// <summary>
    /// For example, 4294901760 fails TryGetInt32, passes GetUInt32, and the unchecked cast turns it
    /// into -65536.
    /// </summary>
    private static int GetIntProperty(JsonElement element, string camel, string pascal)
    {
        if (element.TryGetProperty(camel, out JsonElement value) && value.ValueKind == JsonValueKind.Number)
            return value.TryGetInt32(out int camelInt) ? camelInt : unchecked((int)value.GetUInt32());
        if (element.TryGetProperty(pascal, out JsonElement pascalValue) && pascalValue.ValueKind == JsonValueKind.Number)
            return pascalValue.TryGetInt32(out int pascalInt) ? pascalInt : unchecked((int)pascalValue.GetUInt32());
        return 0;
    }

    private static long GetLongProperty(JsonElement element, string camel, string pascal)
    {
        if (element.TryGetProperty(camel, out JsonElement value) && value.ValueKind == JsonValueKind.Number)
            return value.GetInt64();
        if (element.TryGetProperty(pascal, out JsonElement pascalValue) && pascalValue.ValueKind == JsonValueKind.Number)
            return pascalValue.GetInt64();
        return 0;
    }

    /// <summary>
    /// Returns null both when no race is active for the connection and when the race id does not
    /// resolve to an entity.
    /// </summary>
    private static IEntityRef? ResolveActiveRaceEntity(IFeatureContext context, CommandContext ctx)
    {
        EntityId raceId = ActiveRaceResolver.GetActiveRaceId(context.World, ctx.ConnectionId);
        return raceId == EntityId.Invalid ? null : context.World.GetEntity(raceId);
    }

    private static void EnsureLayerState(IEntityRef raceEntity)
    {
        if (!raceEntity.Has<GalaxyViewLayerStateComponent>())
            raceEntity.Set(GalaxyViewLayerStateComponent.Default());
    }

    /// <summary>
    /// Only layerId decides validity. A missing or non-boolean enabled reads as false, so a payload
    /// with only a layerId switches that layer off.
    /// </summary>
    private static bool TryReadSetLayerPayload(object payload, out string layerId, out bool enabled)
    {
        layerId = string.Empty;
        enabled = false;

        if (payload is JsonElement element && element.ValueKind == JsonValueKind.Object)
        {
            layerId = GetStringProperty(element, "layerId", "LayerId");
            enabled = GetBoolProperty(element, "enabled", "Enabled");
        }

        return !string.IsNullOrWhiteSpace(layerId);
    }

    private static string GetStringProperty(JsonElement element, string camel, string pascal)
    {
        if (element.TryGetProperty(camel, out JsonElement value) && value.ValueKind == JsonValueKind.String)
            return value.GetString() ?? string.Empty;
        if (element.TryGetProperty(pascal, out JsonElement pascalValue) && pascalValue.ValueKind == JsonValueKind.String)
            return pascalValue.GetString() ?? string.Empty;
        return string.Empty;
    }

    /// <summary>
    /// A camelCase boolean is returned at once, even when it is false. Otherwise the PascalCase
    /// boolean is used, and anything else gives false.
    /// </summary>
    private static bool GetBoolProperty(JsonElement element, string camel, string pascal)
    {
        if (element.TryGetProperty(camel, out JsonElement value)
            && value.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            return value.GetBoolean();
        }

        return element.TryGetProperty(pascal, out JsonElement pascalValue)
            && pascalValue.ValueKind is JsonValueKind.True or JsonValueKind.False
            && pascalValue.GetBoolean();
    }
}

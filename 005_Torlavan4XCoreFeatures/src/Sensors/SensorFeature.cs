/*
 * Wires up the sensor feature: on enable it registers the sensor systems and components and starts
 * a contact stream service, which it disposes on disable. It also handles three player commands,
 * each flipping one flag in a ship's SensorSettings. The commands share ToggleSetting, which reads
 * the ship id from a JSON payload, checks race ownership unless the caller is in Space Master
 * mode, and creates default settings if needed. It then applies the flip, writes the result back
 * and reports all three flags to the caller.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Sensors.Systems;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Sensors;

[Feature(FeatureId)]
[FeatureDependency(typeof(CoreFeature))]
public sealed class SensorFeature : IFeature
{
    public const string FeatureId = "torlavan4x.core.sensors";
    /// <summary>
    /// Null before OnEnable and after OnDisable.
    /// </summary>
    private SensorContactStreamService? _contactStreamService;

    public void OnEnable(IFeatureContext context)
    {
        context.RegisterSystem(new ShipSensorBootstrapSystem());
        context.RegisterSystem(new ColonySignatureBootstrapSystem());
        context.RegisterSystem(new SignatureCalculationSystem());
        context.RegisterSystem(new ColonySignatureCalculationSystem());
        context.RegisterSystem(new SensorCapabilityAggregationSystem());
        context.RegisterSystem(new SensorShipSnapshotSystem(context.Network));
        context.RegisterSystem(new DetectionSystem(context.Events));
        context.RegisterSystem(new ContactCleanupSystem(context.Events));
        context.RegisterSystem(new SensorContactEventLogSystem(context.Events));

        context.RegisterComponent<ShipSignature>("torlavan4x.core.ship_signature");
        context.RegisterComponent<ShipSensorCapabilities>("torlavan4x.core.ship_sensor_capabilities");
        context.RegisterComponent<ColonySignature>("torlavan4x.core.colony_signature");
        context.RegisterComponent<SensorSettings>("torlavan4x.core.sensor_settings");
        context.RegisterComponent<SensorContact>("torlavan4x.core.sensor_contact");
        // The service gets the same world, event bus and network that the systems above are given.
        _contactStreamService = new SensorContactStreamService(context.World, context.Events, context.Logger, context.Network);
        _contactStreamService.Start();
    }

    public void OnDisable()
    {
        // The null-conditional call lets OnDisable run without a prior enable; clearing the field
        // means the next OnEnable builds a fresh service.
        _contactStreamService?.Dispose();
        _contactStreamService = null;
    }

    [ModCommand("core.ship.toggle_active_sensors", PlayerRole.Player)]
    private void HandleToggleActiveSensors(IFeatureContext context, CommandContext ctx, object? payload)
    {
        ToggleSetting(context, ctx, payload, settings =>
        {
            settings.ActiveSensorsOn = !settings.ActiveSensorsOn;
            return settings;
        });
    }

    [ModCommand("core.ship.toggle_transponder", PlayerRole.Player)]
    private void HandleToggleTransponder(IFeatureContext context, CommandContext ctx, object? payload)
    {
        ToggleSetting(context, ctx, payload, settings =>
        {
            settings.TransponderActive = !settings.TransponderActive;
            return settings;
        });
    }

    [ModCommand("core.ship.toggle_jammer", PlayerRole.Player)]
    private void HandleToggleJammer(IFeatureContext context, CommandContext ctx, object? payload)
    {
        ToggleSetting(context, ctx, payload, settings =>
        {
            settings.ActiveJammerOn = !settings.ActiveJammerOn;
            return settings;
        });
    }

    /// <summary>
    /// Id keys are tried as shipEntityId, then entityId, then shipId, and the first valid one wins.
    /// A missing id, unknown entity or ownership mismatch returns without any reply. The ownership
    /// test applies only to entities with a ShipInstance.
    /// </summary>
    private static void ToggleSetting(IFeatureContext context, CommandContext ctx, object? payload, System.Func<SensorSettings, SensorSettings> toggle)
    {
        var world = context.World;
        var entityId = ParseEntityId(payload, "shipEntityId");
        if (entityId == EntityId.Invalid)
            entityId = ParseEntityId(payload, "entityId");
        if (entityId == EntityId.Invalid)
            entityId = ParseEntityId(payload, "shipId");
        if (entityId == EntityId.Invalid)
            return;

        var shipRef = world.GetEntity(entityId);
        if (shipRef == null)
            return;

        // Another race's ship is switched only by a Space Master.
        if (shipRef.Has<ShipInstance>() && shipRef.Get<ShipInstance>().RaceEntityId != ActiveRaceResolver.GetActiveRaceId(world, ctx.ConnectionId).Id
            && !SpaceMasterModeState.IsSpaceMasterMode(ctx.ConnectionId))
            return;

        // A ship without settings gets default ones first, so the toggle flips from the default
        // value.
        if (!shipRef.Has<SensorSettings>())
            shipRef.Set(new SensorSettings());

        // The toggle gets the value Get returns; its result is stored with Set, and that same
        // value is used for the reply.
        var settings = toggle(shipRef.Get<SensorSettings>());
        shipRef.Set(settings);

        // Only the issuing connection hears about the change, with the three flags after the
        // toggle.
        context.Network.SendToConnection(ctx.ConnectionId, "Sensors.SettingsChanged", new
        {
            shipEntityId = entityId.Id,
            activeSensors = settings.ActiveSensorsOn,
            transponder = settings.TransponderActive,
            jammer = settings.ActiveJammerOn
        });
    }

    /// <summary>
    /// Accepts a positive number or numeric string under the key, so {"shipId":"42"} gives
    /// EntityId(42). Zero, negatives, non-numeric text, a non-object element or a non-JsonElement
    /// payload give EntityId.Invalid.
    /// </summary>
    private static EntityId ParseEntityId(object? payload, string key)
    {
        if (payload is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var value))
            {
                if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var longId) && longId > 0)
                    return new EntityId(longId);
                if (value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out var parsed) && parsed > 0)
                    return new EntityId(parsed);
            }
        }

        return EntityId.Invalid;
    }
}

/*
 * Registers the ship simulation systems and component types when the feature is enabled, and
 * handles player commands that move cargo and switch a ship's overhaul state. Each cargo command
 * reads a JSON object payload through shared parse helpers, hands the values to a cargo service
 * class, and logs the returned message at Info on success or Warn on failure. The
 * MaintenanceGroupSystem built in OnEnable is kept in a field so ToggleOverhaul can find a ship's
 * maintenance group. That command therefore needs OnEnable to have run first, and it ends by
 * publishing a game event describing the change.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Systems;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Systems;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Ship;

[Feature("torlavan4x.core.ship")]
[FeatureDependency(typeof(CoreFeature))]
public sealed class ShipFeature : IFeature
{
    /// <summary>
    /// Fixed event type id, description and colors stamped on every event that ToggleOverhaul
    /// publishes.
    /// </summary>
    private const int OverhaulToggleEventTypeId = 113;
    private const string OverhaulToggleDescription = "Ship Overhaul Status";
    private const string OverhaulEventBgColor = "#12202b";
    private const string OverhaulEventFgColor = "#8ed0ff";
    /// <summary>
    /// Null until OnEnable runs; ToggleOverhaul checks for null and refuses the command if the
    /// system was never created.
    /// </summary>
    private MaintenanceGroupSystem? _maintenanceGroupSystem;

    public void OnEnable(IFeatureContext context)
    {
        // The template provider is used only by SoriumHarvestExecutionSystem below.
        var industryTemplateProvider = new IndustryTemplateProvider(context.Registry, context.Catalog);
        // One instance serves three uses: it is stored in the field, registered as a system, and
        // passed to MaintenanceTickSystem, so all three share the same group data.
        var maintenanceGroupSystem = new MaintenanceGroupSystem();
        _maintenanceGroupSystem = maintenanceGroupSystem;
        context.RegisterSystem(new AdminCommandSeedingSystem());
        context.RegisterSystem(new FuelConsumptionSystem());
        context.RegisterSystem(new FleetMovementSystem(context.Events));
        context.RegisterSystem(new FleetFormationExecutionSystem());
        context.RegisterSystem(new TransitExecutionSystem(context.Events, context.Logger, null, null));
        context.RegisterSystem(new JumpPointStabilizationSystem(context.Events, context.Logger));
        context.RegisterSystem(new JumpShockDecaySystem());
        context.RegisterSystem(new TrainingFuelBurnSystem());
        context.RegisterSystem(new FleetTrainingSystem());
        context.RegisterSystem(new TankerRefuelingSystem());
        context.RegisterSystem(new ColonyRefuelingSystem());
        context.RegisterSystem(new FleetCargoStandingOrderExecutionSystem());
        context.RegisterSystem(new ConditionalOrderEvaluatorSystem());
        context.RegisterSystem(new MoveToOrderExecutionSystem());
        context.RegisterSystem(new LogisticsStandingOrderExecutionSystem());
        context.RegisterSystem(new LandOnMothershipStandingOrderSystem());
        context.RegisterSystem(new FuelWarningSystem(context.Events));
        context.RegisterSystem(new SoriumHarvestExecutionSystem(industryTemplateProvider, context.Events));
        context.RegisterSystem(maintenanceGroupSystem);
        // MaintenanceTickSystem takes the same group system registered just above, not a new one.
        context.RegisterSystem(new MaintenanceTickSystem(maintenanceGroupSystem, context.Events));
        // Each component type is bound to a fixed string key; FleetComponent's key carries only
        // the core prefix, while every other key here begins with torlavan4x.core.
        context.RegisterComponent<FleetComponent>("core.fleet");
        context.RegisterComponent<ShipInstance>("torlavan4x.core.ship_instance");
        context.RegisterComponent<ShipClassRef>("torlavan4x.core.ship_class_ref");
        context.RegisterComponent<ShipFleetRef>("torlavan4x.core.ship_fleet_ref");
        context.RegisterComponent<SubFleet>("torlavan4x.core.sub_fleet");
        context.RegisterComponent<ShipSubFleetRef>("torlavan4x.core.ship_sub_fleet_ref");
        context.RegisterComponent<Squadron>("torlavan4x.core.squadron");
        context.RegisterComponent<ShipSquadronRef>("torlavan4x.core.ship_squadron_ref");
        context.RegisterComponent<ShipMothershipRef>("torlavan4x.core.ship_mothership_ref");
        context.RegisterComponent<FleetWaypoint>("torlavan4x.core.fleet_waypoint");
        context.RegisterComponent<FleetWaypointAction>("torlavan4x.core.fleet_waypoint_action");
        context.RegisterComponent<FleetWaypointDetails>("torlavan4x.core.fleet_waypoint_details");
        context.RegisterComponent<FleetOrderTemplate>("torlavan4x.core.fleet_order_template");
        context.RegisterComponent<FleetStandingOrder>("torlavan4x.core.fleet_standing_order");
        context.RegisterComponent<FleetConditionalOrder>("torlavan4x.core.fleet_conditional_order");
        context.RegisterComponent<StandingOrderTemplate>("torlavan4x.core.standing_order_template");
        context.RegisterComponent<NavalAdminCommand>("torlavan4x.core.naval_admin_command");
        context.RegisterComponent<ShipResources>("torlavan4x.core.ship_resources");
        context.RegisterComponent<ShipCargoEntry>("torlavan4x.core.ship_cargo_entry");
        context.RegisterComponent<ShipInstallationCargo>("torlavan4x.core.ship_installation_cargo");
        context.RegisterComponent<ShipComponentCargo>("torlavan4x.core.ship_component_cargo");
        context.RegisterComponent<ShipOrdnanceCargo>("torlavan4x.core.ship_ordnance_cargo");
        context.RegisterComponent<ColonistCargoComponent>("torlavan4x.core.colonist_cargo");
        context.RegisterComponent<FuelWarningState>("torlavan4x.core.fuel_warning_state");
        context.RegisterComponent<AutoRefuelMode>("torlavan4x.core.auto_refuel_mode");
        context.RegisterComponent<RefuelPriority>("torlavan4x.core.refuel_priority");
        context.RegisterComponent<ShipTimestamps>("torlavan4x.core.ship_timestamps");
        context.RegisterComponent<ShipMaintenanceState>("torlavan4x.core.ship_maintenance_state");
        context.RegisterComponent<ShipTrainingState>("torlavan4x.core.ship_training_state");
        context.RegisterComponent<JumpShock>("torlavan4x.core.jump_shock");
        context.RegisterComponent<StabilizationProgress>("torlavan4x.core.stabilization_progress");
        context.RegisterComponent<ShipTractorLink>("torlavan4x.core.ship_tractor_link");
        context.RegisterComponent<MovementOrderTemplate>("torlavan4x.core.movement_order_template");
        context.RegisterComponent<FormationOrdersComponent>("torlavan4x.core.formation_orders");
        context.RegisterComponent<CycleOrders>("torlavan4x.core.cycle_orders");
    }

    /// <summary>
    /// Nothing is unregistered or reset here, and _maintenanceGroupSystem keeps its reference after
    /// disabling.
    /// </summary>
    public void OnDisable()
    {
    }

    [ModCommand("core.load_minerals", PlayerRole.Player)]
    private void LoadMinerals(IFeatureContext context, CommandContext ctx, object? payload)
    {
        // Parsing fails only when the payload is not a JSON object or the ship or colony id is
        // missing; a null resource handle or amount is passed on as is for the service to judge.
        if (!TryParseCargoCommandPayload(payload, out var shipId, out var colonyId, out var resourceHandle, out var amount))
        {
            context.Logger.Warn("Cargo", $"Connection {ctx.ConnectionId}: invalid payload for core.load_minerals.");
            return;
        }

        // Success and failure both come back as a result with a message, so a rejected load is
        // logged as a warning rather than thrown.
        var result = CargoOperationService.TryLoadMinerals(context.World, shipId, colonyId, resourceHandle, amount);
        if (result.Success)
            context.Logger.Info("Cargo", result.Message);
        else
            context.Logger.Warn("Cargo", result.Message);
    }

    [ModCommand("core.unload_minerals", PlayerRole.Player)]
    private void UnloadMinerals(IFeatureContext context, CommandContext ctx, object? payload)
    {
        // The amount is parsed but discarded, so an unload takes no amount from the payload and
        // the service gets only ship, colony and resource handle.
        if (!TryParseCargoCommandPayload(payload, out var shipId, out var colonyId, out var resourceHandle, out _))
        {
            context.Logger.Warn("Cargo", $"Connection {ctx.ConnectionId}: invalid payload for core.unload_minerals.");
            return;
        }

        var result = CargoOperationService.TryUnloadMinerals(context.World, shipId, colonyId, resourceHandle);
        if (result.Success)
            context.Logger.Info("Cargo", result.Message);
        else
            context.Logger.Warn("Cargo", result.Message);
    }

    [ModCommand("core.load_installation", PlayerRole.Player)]
    private void LoadInstallation(IFeatureContext context, CommandContext ctx, object? payload)
    {
        // The installation type comes back null when it is absent or not a defined
        // InstallationType value, and the quantity when it is absent or not a whole int; parsing
        // still succeeds in both cases.
        if (!TryParseInstallationCargoPayload(payload, out var shipId, out var colonyId, out var installationType, out var quantity))
        {
            context.Logger.Warn("Cargo", $"Connection {ctx.ConnectionId}: invalid payload for core.load_installation.");
            return;
        }

        var result = InstallationCargoOperationService.TryLoadInstallation(context.World, shipId, colonyId, installationType, quantity);
        if (result.Success)
            context.Logger.Info("Cargo", result.Message);
        else
            context.Logger.Warn("Cargo", result.Message);
    }

    [ModCommand("core.unload_installation", PlayerRole.Player)]
    private void UnloadInstallation(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (!TryParseInstallationCargoPayload(payload, out var shipId, out var colonyId, out var installationType, out var quantity))
        {
            context.Logger.Warn("Cargo", $"Connection {ctx.ConnectionId}: invalid payload for core.unload_installation.");
            return;
        }

        var result = InstallationCargoOperationService.TryUnloadInstallation(context.World, shipId, colonyId, installationType, quantity);
        if (result.Success)
            context.Logger.Info("Cargo", result.Message);
        else
            context.Logger.Warn("Cargo", result.Message);
    }

    [ModCommand("core.load_ordnance", PlayerRole.Player)]
    private void LoadOrdnance(IFeatureContext context, CommandContext ctx, object? payload)
    {
        // The design handle and quantity each accept a second key name, see
        // TryParseOrdnanceCargoPayload; either may reach the service as null.
        if (!TryParseOrdnanceCargoPayload(payload, out var shipId, out var colonyId, out var designHandle, out var quantity))
        {
            context.Logger.Warn("Cargo", $"Connection {ctx.ConnectionId}: invalid payload for core.load_ordnance.");
            return;
        }

        var result = OrdnanceCargoOperationService.TryLoadOrdnance(context.World, shipId, colonyId, designHandle, quantity);
        if (result.Success)
            context.Logger.Info("Cargo", result.Message);
        else
            context.Logger.Warn("Cargo", result.Message);
    }

    [ModCommand("core.unload_ordnance", PlayerRole.Player)]
    private void UnloadOrdnance(IFeatureContext context, CommandContext ctx, object? payload)
    {
        if (!TryParseOrdnanceCargoPayload(payload, out var shipId, out var colonyId, out var designHandle, out var quantity))
        {
            context.Logger.Warn("Cargo", $"Connection {ctx.ConnectionId}: invalid payload for core.unload_ordnance.");
            return;
        }

        var result = OrdnanceCargoOperationService.TryUnloadOrdnance(context.World, shipId, colonyId, designHandle, quantity);
        if (result.Success)
            context.Logger.Info("Cargo", result.Message);
        else
            context.Logger.Warn("Cargo", result.Message);
    }

    [ModCommand("core.ship_load_default_ordnance", PlayerRole.Player)]
    private void LoadDefaultOrdnance(IFeatureContext context, CommandContext ctx, object? payload)
    {
        // Only the ship id is required here; the colony id is optional.
        if (!TryParseDefaultOrdnancePayload(payload, out var shipId, out var colonyId))
        {
            context.Logger.Warn("Cargo", $"Connection {ctx.ConnectionId}: invalid payload for core.ship_load_default_ordnance.");
            return;
        }

        // ParseEntityId yields either an id above zero or EntityId.Invalid, so when no colony was
        // given the service receives default(EntityId) in place of EntityId.Invalid.
        var result = colonyId.Id > 0
            ? OrdnanceCargoOperationService.TryLoadDefaultOrdnance(context.World, shipId, colonyId)
            : OrdnanceCargoOperationService.TryLoadDefaultOrdnance(context.World, shipId, default(EntityId));
        if (result.Success)
            context.Logger.Info("Cargo", result.Message);
        else
            context.Logger.Warn("Cargo", result.Message);
    }

    [ModCommand("core.transfer_cargo", PlayerRole.Player)]
    private void TransferCargo(IFeatureContext context, CommandContext ctx, object? payload)
    {
        // This command parses inline instead of through a Try helper because the keys it needs
        // depend on the mode.
        if (!(payload is JsonElement root) || root.ValueKind != JsonValueKind.Object)
        {
            context.Logger.Warn("Cargo", $"Connection {ctx.ConnectionId}: invalid payload for core.transfer_cargo.");
            return;
        }

        // Mode is trimmed and lowercased before the ordinal compare, so " Load_To_Reserve_Level "
        // matches; a missing or non-string mode is null and goes to the ship-to-ship path.
        var mode = TryGetString(root, "mode")?.Trim().ToLowerInvariant();
        if (string.Equals(mode, "load_to_reserve_level", StringComparison.Ordinal))
        {
            // Reserve-level loading needs only a ship and a colony; all other payload fields are
            // ignored in this mode.
            var colonyOnlyShipId = ParseEntityId(root, "shipEntityId", "shipId");
            var colonyId = ParseEntityId(root, "colonyEntityId", "colonyId", "bodyEntityId", "bodyId");
            if (colonyOnlyShipId == EntityId.Invalid || colonyId == EntityId.Invalid)
            {
                context.Logger.Warn("Cargo", $"Connection {ctx.ConnectionId}: invalid load_to_reserve_level payload.");
                return;
            }

            var reserveResult = CargoOperationService.TryLoadMineralsToReserveLevel(context.World, colonyOnlyShipId, colonyId);
            if (reserveResult.Success)
                context.Logger.Info("Cargo", reserveResult.Message);
            else
                context.Logger.Warn("Cargo", reserveResult.Message);
            // Returning here keeps a reserve-level request from falling through into the
            // ship-to-ship transfer checks below.
            return;
        }

        // Source ship ids are tried under four keys in order, so a payload using plain
        // shipEntityId is read as the source when the explicit source keys are absent.
        var sourceShipId = ParseEntityId(root, "sourceShipEntityId", "sourceShipId", "shipEntityId", "shipId");
        var targetShipId = ParseEntityId(root, "targetShipEntityId", "targetShipId");
        // A cargoType given as a number or other non-string reads as null and fails the check
        // below.
        var cargoType = TryGetString(root, "cargoType")?.Trim().ToLowerInvariant();
        if (sourceShipId == EntityId.Invalid || targetShipId == EntityId.Invalid || string.IsNullOrWhiteSpace(cargoType))
        {
            context.Logger.Warn("Cargo", $"Connection {ctx.ConnectionId}: invalid ship-to-ship transfer payload.");
            return;
        }

        // Singular and plural cargo names both match; numeric fields may be null and are passed
        // through. Components take a double quantity that falls back to amount, installations take
        // an int quantity, and any other type becomes a failed result that is logged as a warning.
        var result = cargoType switch
        {
            "mineral" or "minerals" => TransferCargoService.TryTransferMinerals(
                context.World,
                sourceShipId,
                targetShipId,
                TryParseInt(root, "resourceHandle"),
                TryParseDouble(root, "amount")),
            "installation" or "installations" => TransferCargoService.TryTransferInstallations(
                context.World,
                sourceShipId,
                targetShipId,
                ParseInstallationType(root),
                TryParseInt(root, "quantity")),
            "component" or "components" => TransferCargoService.TryTransferComponents(
                context.World,
                sourceShipId,
                targetShipId,
                TryParseInt(root, "designHandle"),
                TryParseDouble(root, "quantity") ?? TryParseDouble(root, "amount")),
            _ => ShipToShipTransferResult.Fail($"Unsupported cargo type '{cargoType}'.")
        };

        if (result.Success)
            context.Logger.Info("Cargo", result.Message);
        else
            context.Logger.Warn("Cargo", result.Message);
    }

    [ModCommand("core.ship_toggle_overhaul", PlayerRole.Player)]
    private void ToggleOverhaul(IFeatureContext context, CommandContext ctx, object? payload)
    {
        // Every check below only logs a warning and returns, so a rejected toggle leaves the
        // ship's state unchanged.
        if (!(payload is JsonElement root) || root.ValueKind != JsonValueKind.Object)
        {
            context.Logger.Warn("Maintenance", $"Connection {ctx.ConnectionId}: invalid payload for core.ship_toggle_overhaul.");
            return;
        }

        var shipId = ParseEntityId(root, "shipEntityId", "shipId");
        if (shipId == EntityId.Invalid)
        {
            context.Logger.Warn("Maintenance", $"Connection {ctx.ConnectionId}: missing ship id for core.ship_toggle_overhaul.");
            return;
        }

        // The ship must exist and carry maintenance state, a class reference and an instance,
        // since all three are read further down.
        var shipEntity = context.World.GetEntity(shipId);
        if (shipEntity is null ||
            !shipEntity.Has<ShipMaintenanceState>() ||
            !shipEntity.Has<ShipClassRef>() ||
            !shipEntity.Has<ShipInstance>())
        {
            context.Logger.Warn("Maintenance", $"Connection {ctx.ConnectionId}: ship {shipId.Id} is missing maintenance data.");
            return;
        }

        // Another race's ship is sent to overhaul only by a Space Master.
        if (shipEntity.Get<ShipInstance>().RaceEntityId != ActiveRaceResolver.GetActiveRaceId(context.World, ctx.ConnectionId).Id
            && !SpaceMasterModeState.IsSpaceMasterMode(ctx.ConnectionId))
        {
            context.Logger.Warn("Maintenance", $"Connection {ctx.ConnectionId}: ship {shipId.Id} belongs to another race.");
            return;
        }

        // The class entity is looked up with generation 0; if it is missing or has no ShipClass,
        // the commercial check is skipped and the toggle goes ahead, so only a class confirmed as
        // commercial blocks it.
        var classEntity = context.World.GetEntity(new EntityId(shipEntity.Get<ShipClassRef>().ClassEntityId, 0));
        if (classEntity is not null &&
            classEntity.Has<Torlavan4X.Core.Features.ClassDesign.Components.ShipClass>() &&
            classEntity.Get<Torlavan4X.Core.Features.ClassDesign.Components.ShipClass>().Commercial)
        {
            context.Logger.Warn("Maintenance", $"Connection {ctx.ConnectionId}: commercial ship {shipId.Id} cannot enter overhaul.");
            return;
        }

        // A ship must belong to a maintenance group with capacity above zero; a missing system, a
        // missing group and zero capacity all give the same warning.
        if (_maintenanceGroupSystem is null || !_maintenanceGroupSystem.TryGetGroupForShip(shipId, out var group) || group is null || group.Capacity <= 0)
        {
            context.Logger.Warn("Maintenance", $"Connection {ctx.ConnectionId}: ship {shipId.Id} is not in a maintenance group with capacity.");
            return;
        }

        // Taken by ref so the assignment below writes into the stored component rather than a
        // copy.
        ref var state = ref shipEntity.Get<ShipMaintenanceState>();
        // State 1 becomes 0 and any other value becomes 1, so a value of 2 turns into 1 and
        // reports the start of an overhaul.
        state.State = (byte)(state.State == 1 ? 0 : 1);

        // The message is chosen from the new state: 1 means the overhaul has begun, 0 that it is
        // complete.
        var shipName = ResolveShipName(shipEntity);
        var eventMessage = state.State == 1
            ? $"{shipName} has begun her overhaul"
            : $"{shipName} has completed her overhaul";

        // With no event bus the state change still stands and only the event is skipped; the
        // population is the group's first colony or Invalid, and the fleet id is set only when the
        // ship has a fleet reference.
        context.Events?.Publish(new GameEventOccurred
        {
            EventTypeId = OverhaulToggleEventTypeId,
            Message = eventMessage,
            RaceId = new EntityId(shipEntity.Get<ShipInstance>().RaceEntityId, 0),
            SystemId = group.Location.SystemId,
            PopulationId = group.ColonyIds.Count > 0 ? group.ColonyIds[0] : EntityId.Invalid,
            CommanderId = EntityId.Invalid,
            FleetId = shipEntity.Has<ShipFleetRef>() ? new EntityId(shipEntity.Get<ShipFleetRef>().FleetEntityId, 0) : EntityId.Invalid,
            Category = EventCategory.PopShipbuilding,
            X = group.Location.X,
            Y = group.Location.Y,
            Timestamp = 0,
            ToastAction = null,
            Persistent = false,
            NotificationLevel = "toast_if_paused",
            EventDescription = OverhaulToggleDescription,
            DefaultBgColor = OverhaulEventBgColor,
            DefaultFgColor = OverhaulEventFgColor
        });
    }

    /// <summary>
    /// Outputs are reset before any check, so a caller seeing false gets Invalid ids and null
    /// values; true needs both ids, while resource handle and amount stay optional.
    /// </summary>
    private static bool TryParseCargoCommandPayload(object? payload, out EntityId shipId, out EntityId colonyId, out int? resourceHandle, out double? amount)
    {
        shipId = EntityId.Invalid;
        colonyId = EntityId.Invalid;
        resourceHandle = null;
        amount = null;

        if (!(payload is JsonElement root) || root.ValueKind != JsonValueKind.Object)
            return false;

        shipId = ParseEntityId(root, "shipEntityId", "shipId");
        colonyId = ParseEntityId(root, "colonyEntityId", "colonyId", "bodyEntityId", "bodyId");
        resourceHandle = TryParseInt(root, "resourceHandle");
        amount = TryParseDouble(root, "amount");
        return shipId != EntityId.Invalid && colonyId != EntityId.Invalid;
    }

    /// <summary>
    /// Names are tried in order and the first property holding a positive whole number that fits in
    /// a long wins; a present but unusable value is skipped. For example,
    /// {"shipEntityId":0,"shipId":7} gives id 7 with generation 0, and a string "7" gives Invalid.
    /// </summary>
    private static EntityId ParseEntityId(JsonElement payload, params string[] propertyNames)
    {
        for (var i = 0; i < propertyNames.Length; i++)
        {
            if (payload.TryGetProperty(propertyNames[i], out var value)
                && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt64(out var id)
                && id > 0)
            {
                return new EntityId(id, 0);
            }
        }

        return EntityId.Invalid;
    }

    /// <summary>
    /// Null when the property is missing, is not a JSON number, or does not fit an int; 2.5 and
    /// 3000000000 both give null.
    /// </summary>
    private static int? TryParseInt(JsonElement payload, string propertyName)
    {
        if (!payload.TryGetProperty(propertyName, out var value))
            return null;

        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var result)
            ? result
            : null;
    }

    /// <summary>
    /// Null only when the property is missing or not a JSON number, so integers such as 5 read as
    /// 5.0.
    /// </summary>
    private static double? TryParseDouble(JsonElement payload, string propertyName)
    {
        if (!payload.TryGetProperty(propertyName, out var value))
            return null;

        return value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var result)
            ? result
            : null;
    }

    /// <summary>
    /// Same result rule as the mineral parser: true needs ship and colony, while type and quantity
    /// may stay null.
    /// </summary>
    private static bool TryParseInstallationCargoPayload(
        object? payload,
        out EntityId shipId,
        out EntityId colonyId,
        out InstallationType? installationType,
        out int? quantity)
    {
        shipId = EntityId.Invalid;
        colonyId = EntityId.Invalid;
        installationType = null;
        quantity = null;

        if (!(payload is JsonElement root) || root.ValueKind != JsonValueKind.Object)
            return false;

        shipId = ParseEntityId(root, "shipEntityId", "shipId");
        colonyId = ParseEntityId(root, "colonyEntityId", "colonyId", "bodyEntityId", "bodyId");
        quantity = TryParseInt(root, "quantity");

        // If installationType is absent or not an int, installationTypeId is tried next.
        var rawType = TryParseInt(root, "installationType") ?? TryParseInt(root, "installationTypeId");
        // Enum.IsDefined is checked against the int value, so a number with no matching member
        // leaves the type null instead of casting to an unnamed value.
        if (rawType is int typeId && Enum.IsDefined(typeof(InstallationType), typeId))
            installationType = (InstallationType)typeId;

        return shipId != EntityId.Invalid && colonyId != EntityId.Invalid;
    }

    /// <summary>
    /// Only JSON strings are read; numbers, booleans and null give null rather than text.
    /// </summary>
    private static string? TryGetString(JsonElement payload, string propertyName)
    {
        return payload.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Same fallback and defined-value check as TryParseInstallationCargoPayload, applied to an
    /// already unwrapped object for the transfer command.
    /// </summary>
    private static InstallationType? ParseInstallationType(JsonElement payload)
    {
        var raw = TryParseInt(payload, "installationType") ?? TryParseInt(payload, "installationTypeId");
        return raw is int typeId && Enum.IsDefined(typeof(InstallationType), typeId)
            ? (InstallationType)typeId
            : null;
    }

    /// <summary>
    /// Each optional value has a fallback key: designHandle then ordnanceDesignHandle, quantity
    /// then amount; a quantity of 5.5 fails the int read, so amount is used instead.
    /// </summary>
    private static bool TryParseOrdnanceCargoPayload(object? payload, out EntityId shipId, out EntityId colonyId, out int? designHandle, out int? quantity)
    {
        shipId = EntityId.Invalid;
        colonyId = EntityId.Invalid;
        designHandle = null;
        quantity = null;

        if (!(payload is JsonElement root) || root.ValueKind != JsonValueKind.Object)
            return false;

        shipId = ParseEntityId(root, "shipEntityId", "shipId");
        colonyId = ParseEntityId(root, "colonyEntityId", "colonyId", "bodyEntityId", "bodyId");
        designHandle = TryParseInt(root, "designHandle") ?? TryParseInt(root, "ordnanceDesignHandle");
        quantity = TryParseInt(root, "quantity") ?? TryParseInt(root, "amount");

        return shipId != EntityId.Invalid && colonyId != EntityId.Invalid;
    }

    /// <summary>
    /// True as soon as the ship id is valid; the colony id stays Invalid when absent and the caller
    /// deals with it.
    /// </summary>
    private static bool TryParseDefaultOrdnancePayload(object? payload, out EntityId shipId, out EntityId colonyId)
    {
        shipId = EntityId.Invalid;
        colonyId = EntityId.Invalid;

        if (!(payload is JsonElement root) || root.ValueKind != JsonValueKind.Object)
            return false;

        shipId = ParseEntityId(root, "shipEntityId", "shipId");
        colonyId = ParseEntityId(root, "colonyEntityId", "colonyId", "bodyEntityId", "bodyId");
        return shipId != EntityId.Invalid;
    }

    /// <summary>
    /// Falls back to the entity id's string form when the ship has no instance or its name is null,
    /// empty or whitespace.
    /// </summary>
    private static string ResolveShipName(IEntityRef shipEntity)
    {
        if (shipEntity.Has<ShipInstance>() && !string.IsNullOrWhiteSpace(shipEntity.Get<ShipInstance>().ShipName))
            return shipEntity.Get<ShipInstance>().ShipName;

        return shipEntity.Id.ToString();
    }
}

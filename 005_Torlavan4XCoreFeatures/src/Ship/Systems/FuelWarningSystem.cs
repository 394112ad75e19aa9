/*
 * Raises fuel warnings as game events when a ship's fuel state changes. Each tick it snapshots the
 * IDs of ships having ShipResources and ShipClassRef and resolves each ship's fuel profile. It
 * then classifies the ship as out of fuel, low fuel, tanker reserve low or no warning, and
 * compares that with the type stored in the ship's FuelWarningState. An event is published only
 * when the type changes to a warning, and the stored type is updated on every change. A ship
 * therefore warns once per drop and can warn again after recovering. Each event carries the ship's
 * display name, fleet, race, system and position.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Ship.Systems;

[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.Pre)]
[RunOrder(5)]
public sealed class FuelWarningSystem : ISystem
{
    /// <summary>
    /// Fraction of the reference amount below which a warning fires: tank capacity for regular
    /// ships, MinimumFuel for tankers.
    /// </summary>
    private const double LowFuelThreshold = 0.20;
    /// <summary>
    /// Warning type codes stored in FuelWarningState.LastWarningType. None means no warning
    /// applies.
    /// </summary>
    private const int FuelWarningTypeNone = -1;
    private const int FuelWarningTypeCritical = 0;
    private const int FuelWarningTypeLowFuel = 1;
    private const int FuelWarningTypeReserveLow = 2;
    private const int EventTypeShipOutOfFuel = 111;
    private const int EventTypeShipLowFuel = 112;
    private const int EventTypeShipReserveLow = 113;
    private readonly IEventBus _eventBus;
    /// <summary>
    /// Ship IDs are collected first, so the loop below, which may add FuelWarningState through Set,
    /// does not run inside ForEach.
    /// </summary>
    private readonly List<EntityId> _shipIds = new();

    public FuelWarningSystem(IEventBus eventBus)
    {
        // The event bus is required, and a null argument throws at construction.
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
    }

    public void Update(IWorld world, GameTime time)
    {
        _shipIds.Clear();
        // Only the ID is kept. The component references are unused.
        world.ForEach<ShipResources, ShipClassRef>((EntityId shipId, ref ShipResources _, ref ShipClassRef __) => _shipIds.Add(shipId));

        for (var i = 0; i < _shipIds.Count; i++)
        {
            var shipEntity = world.GetEntity(_shipIds[i]);
            if (shipEntity is null || !ShipFuelSupport.TryResolveFuelProfile(world, shipEntity, out var profile))
                continue;

            // Attaches the per-ship state the first time a ship with a fuel profile is seen.
            if (!shipEntity.Has<FuelWarningState>())
                shipEntity.Set(new FuelWarningState());

            ref var state = ref shipEntity.Get<FuelWarningState>();
            var warningType = ResolveWarningType(profile);
            // The same type as last time means nothing changed, so nothing is published and the
            // state is left as is.
            if (warningType == state.LastWarningType)
                continue;

            // A change back to None publishes nothing but still records None, so a later drop
            // warns again.
            if (warningType != FuelWarningTypeNone)
                PublishWarningEvent(world, shipEntity, profile, warningType, time.TotalTime);

            state.LastWarningType = warningType;
        }
    }

    private void PublishWarningEvent(
        IWorld world,
        IEntityRef shipEntity,
        ShipFuelProfile profile,
        int warningType,
        double timestamp)
    {
        var shipName = ResolveShipName(shipEntity);

        // When the ship has no fleet, or the fleet lacks FleetComponent, these defaults stay:
        // invalid IDs, an empty fleet name and position 0, 0.
        var fleetId = EntityId.Invalid;
        var fleetName = string.Empty;
        var raceId = EntityId.Invalid;
        var systemId = EntityId.Invalid;
        var x = 0.0;
        var y = 0.0;

        if (shipEntity.Has<ShipFleetRef>())
        {
            fleetId = ShipFuelSupport.NormalizeEntityId(shipEntity.Get<ShipFleetRef>().FleetEntityId);
            var fleetEntity = world.GetEntity(fleetId);
            if (fleetEntity is not null && fleetEntity.Has<FleetComponent>())
            {
                var fleet = fleetEntity.Get<FleetComponent>();
                fleetName = fleet.Name.ToString().Trim();
                raceId = ShipFuelSupport.NormalizeEntityId(fleet.RaceEntityId);
                systemId = ShipFuelSupport.NormalizeEntityId(fleet.SystemEntityId);
                x = fleet.X;
                y = fleet.Y;
            }
        }

        // Race falls back to the ship's own ShipInstance race when the fleet gave none.
        if (raceId == EntityId.Invalid && shipEntity.Has<ShipInstance>())
            raceId = ShipFuelSupport.NormalizeEntityId(shipEntity.Get<ShipInstance>().RaceEntityId);

        var (eventTypeId, notificationLevel, eventDescription, defaultBgColor, defaultFgColor, message) = BuildEventData(
            warningType,
            shipName,
            fleetName,
            profile.Fuel,
            profile.FuelCapacity);

        // The timestamp is the game's total time passed in from Update.
        _eventBus.Publish(new GameEventOccurred
        {
            EventTypeId = eventTypeId,
            Message = message,
            RaceId = raceId,
            SystemId = systemId,
            PopulationId = EntityId.Invalid,
            CommanderId = EntityId.Invalid,
            FleetId = fleetId,
            Category = EventCategory.Ship,
            X = x,
            Y = y,
            IsSmOnly = false,
            Timestamp = timestamp,
            ToastAction = null,
            Persistent = false,
            NotificationLevel = notificationLevel,
            EventDescription = eventDescription,
            DefaultBgColor = defaultBgColor,
            DefaultFgColor = defaultFgColor
        });
    }

    /// <summary>
    /// Checks run in priority order. No capacity means no warnings at all. Empty fuel is critical
    /// for any ship. Tankers and regular ships then use different thresholds.
    /// </summary>
    private static int ResolveWarningType(in ShipFuelProfile profile)
    {
        if (profile.FuelCapacity <= 0)
            return FuelWarningTypeNone; // non-fueled ship, no warnings

        if (profile.Fuel <= 0)
            return FuelWarningTypeCritical;

        // Tankers warn based on minimum fuel reserve threshold
        if (profile.Tanker)
        {
            // For example, MinimumFuel 50000 gives a threshold of 10000, so 8000 fuel warns. A
            // MinimumFuel of zero or less disables the reserve warning, and tankers never get the
            // LowFuel type.
            var reserveThreshold = profile.MinimumFuel * LowFuelThreshold;
            if (reserveThreshold <= 0 || profile.Fuel >= reserveThreshold)
                return FuelWarningTypeNone;
            return FuelWarningTypeReserveLow;
        }

        // Regular ships warn based on total tank capacity
        if (profile.Fuel >= profile.FuelCapacity * LowFuelThreshold)
            return FuelWarningTypeNone;

        // For example, capacity 100000 gives a threshold of 20000, so 15000 fuel returns LowFuel.
        return FuelWarningTypeLowFuel;
    }

    /// <summary>
    /// Maps a warning type to its event type ID, notification level, title, colors and message
    /// text. None or any unknown type throws, so only real warnings may be passed in.
    /// </summary>
    private static (int EventTypeId, string NotificationLevel, string EventDescription, string DefaultBgColor, string DefaultFgColor, string Message)
        BuildEventData(int warningType, string shipName, string fleetName, double fuel, double capacity)
    {
        // The fleet name is appended only when it is not blank.
        var location = string.IsNullOrWhiteSpace(fleetName)
            ? shipName
            : shipName + " in " + fleetName;

        return warningType switch
        {
            FuelWarningTypeCritical => (
                EventTypeShipOutOfFuel,
                "toast_error",
                "Ship Out Of Fuel",
                "#2e0f0f",
                "#ff6666",
                location + " has run out of fuel"),

            FuelWarningTypeLowFuel => (
                EventTypeShipLowFuel,
                "toast_warning",
                "Ship Low Fuel",
                "#2a180f",
                "#ffbf7f",
                $"{location} has only {FormatFuelPercent(fuel, capacity)}% fuel remaining ({FormatLitres(fuel)} litres)"),

            FuelWarningTypeReserveLow => (
                EventTypeShipReserveLow,
                "toast_warning",
                "Tanker Fuel Reserve Low",
                "#2a180f",
                "#ffbf7f",
                location + " is below minimum fuel reserve (" + FormatLitres(fuel) + " litres)"),

            _ => throw new ArgumentOutOfRangeException(nameof(warningType), warningType, "Unknown fuel warning type.")
        };
    }

    private static string FormatFuelPercent(double fuel, double capacity)
    {
        // Zero or negative capacity yields 0 instead of dividing. The invariant-culture "0.#"
        // format keeps at most one decimal, so 15000 of 100000 prints 15 and 12345 of 100000
        // prints 12.3.
        var percent = capacity <= 0 ? 0 : (fuel / capacity) * 100.0;
        return percent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The invariant-culture "N0" format rounds to whole litres with comma group separators, so
    /// 15000 becomes 15,000.
    /// </summary>
    private static string FormatLitres(double fuel)
        => fuel.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Picks the first non-blank trimmed name from CustomNameComponent, then ShipInstance, then
    /// MetadataComponent. If all are blank, it falls back to "Ship" plus the numeric entity ID.
    /// </summary>
    private static string ResolveShipName(IEntityRef shipEntity)
    {
        if (shipEntity.Has<CustomNameComponent>())
        {
            var customName = shipEntity.Get<CustomNameComponent>().CustomName.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(customName))
                return customName;
        }

        if (shipEntity.Has<ShipInstance>())
        {
            var shipName = shipEntity.Get<ShipInstance>().ShipName.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(shipName))
                return shipName;
        }

        if (shipEntity.Has<MetadataComponent>())
        {
            var metadataName = shipEntity.Get<MetadataComponent>().Name.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(metadataName))
                return metadataName;
        }

        return $"Ship {shipEntity.Id.Id}";
    }
}

/*
 * Builds the rows of the class design screen's grid of ships in a class. For a selected ship class
 * entity, the code walks every entity that has both ShipInstance and ShipClassRef, skips destroyed
 * ships and ships of other classes, and turns each remaining ship into a dictionary of display
 * cells. Populate writes these rows into a grid found inside a layout, while BuildRows returns the
 * same rows without needing a layout. Each row reads the ship's fleet, system, resources and
 * timestamps from world entities, takes capacities from the class's ShipClassStats, and gets
 * tooltip content from one naval snapshot built per call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.SystemView;

namespace Torlavan4X.Core.Features.ClassDesign.UI;

internal sealed class ClassDesignShipsInClassBuilder
{
    /// <summary>
    /// Shared instance. The class has no fields, so calls through it keep no state between them.
    /// </summary>
    internal static readonly ClassDesignShipsInClassBuilder Instance = new();

    /// <summary>
    /// A fixed 365-day year of 31,536,000 seconds, with no leap days. It is used for both the
    /// launch date and the two clocks.
    /// </summary>
    private const double SecondsPerYear = 365.0 * 24.0 * 60.0 * 60.0;

    public void Populate(WidgetDefinition layout, IFeatureContext context, ClassDesignSessionState state, EntityId selectedClassId)
    {
        // If the layout has no grid with this id, the method returns without changing anything.
        var grid = WidgetUtils.FindById(layout, "class_design_ships_in_class_grid") as DataGridDefinition;
        if (grid is null)
        {
            return;
        }

        // The rows are cleared before the selection checks below. An invalid or missing class then
        // leaves an empty grid instead of the previous class's rows.
        grid.Rows ??= [];
        grid.Rows.Clear();

        if (selectedClassId == EntityId.Invalid)
        {
            return;
        }

        var classEntity = context.World.GetEntity(selectedClassId);
        if (classEntity is null || !classEntity.Has<ShipClass>())
        {
            return;
        }

        var shipClass = classEntity.Get<ShipClass>();
        var hullAbbr = ClassDesignUiSupport.GetHullDescription(context.Registry, shipClass).HullAbbr;
        var gameTime = GetCurrentGameTime(context.World);
        // This is null when the class has no ShipClassStats. The fuel and MSP capacities then fall
        // back to 0, and those cells show "n/a".
        var classStats = classEntity.Has<ShipClassStats>() ? classEntity.Get<ShipClassStats>() : (ShipClassStats?)null;
        var rows = new List<Dictionary<string, object>>();
        // The snapshot is built once here and shared by every row's tooltip, rather than once per
        // ship.
        var snapshot = FleetTooltipBuilder.BuildMinimalShipSnapshot(context.World, context.Registry);

        context.World.ForEach<ShipInstance, ShipClassRef>((shipId, ref ship, ref classRef) =>
        {
            // Only the Id part of the selected class's EntityId is compared against the stored
            // class reference.
            if (classRef.ClassEntityId != selectedClassId.Id || ship.Destroyed)
            {
                return;
            }

            rows.Add(BuildRow(context.World, context.Registry, shipId, ship, classRef, hullAbbr, gameTime, classStats, snapshot));
        });

        // The grid gets a new list rather than the one cleared above.
        grid.Rows = rows;
    }

    /// <summary>
    /// Runs the same filtering and row building as Populate, but returns the list. It returns an
    /// empty list for an invalid id or an entity that has no ShipClass.
    /// </summary>
    public List<Dictionary<string, object>> BuildRows(IWorld world, IGameRegistry registry, EntityId selectedClassId)
    {
        var rows = new List<Dictionary<string, object>>();

        if (selectedClassId == EntityId.Invalid)
        {
            return rows;
        }

        var classEntity = world.GetEntity(selectedClassId);
        if (classEntity is null || !classEntity.Has<ShipClass>())
        {
            return rows;
        }

        var shipClass = classEntity.Get<ShipClass>();
        var hullAbbr = ClassDesignUiSupport.GetHullDescription(registry, shipClass).HullAbbr;
        var gameTime = GetCurrentGameTime(world);
        var classStats = classEntity.Has<ShipClassStats>() ? classEntity.Get<ShipClassStats>() : (ShipClassStats?)null;
        var snapshot = FleetTooltipBuilder.BuildMinimalShipSnapshot(world, registry);

        world.ForEach<ShipInstance, ShipClassRef>((shipId, ref ship, ref classRef) =>
        {
            if (classRef.ClassEntityId != selectedClassId.Id || ship.Destroyed)
            {
                return;
            }

            rows.Add(BuildRow(world, registry, shipId, ship, classRef, hullAbbr, gameTime, classStats, snapshot));
        });

        return rows;
    }

    private static Dictionary<string, object> BuildRow(
        IWorld world,
        IGameRegistry registry,
        EntityId shipId,
        ShipInstance ship,
        ShipClassRef classRef,
        string hullAbbr,
        double gameTime,
        ShipClassStats? classStats,
        NavalOrganizationSnapshot snapshot)
    {
        var shipName = FormatShipName(hullAbbr, ship);
        var fleetName = ResolveFleetName(world, shipId);
        var systemName = ResolveSystemName(world, shipId);
        var launchDate = FormatLaunchDate(ship.ConstructedGameTime);
        // Current fuel is shown as a percentage of the class's fuel capacity.
        var fuelCell = BuildResourcePercentCell(ResolveCurrentFuel(world, shipId), classStats?.FuelCapacity ?? 0.0, "Fuel capacity is not available.");
        // The ammo column always shows the muted "n/a" cell.
        var ammoCell = BuildUnavailableCell("Ammo state is not modelled yet.");
        var mspCell = BuildResourcePercentCell(ResolveCurrentMsp(world, shipId), classStats?.MSPStored ?? 0.0, "MSP capacity is not available.");
        var maintClock = FormatYearsSince(gameTime, ResolveLastOverhaul(world, shipId));
        var crewClock = FormatYearsSince(gameTime, ResolveLastShoreLeave(world, shipId));

        var row = new Dictionary<string, object>
        {
            ["id"] = shipId.Id.ToString(CultureInfo.InvariantCulture),
            ["ship_name"] = BuildCell(shipName),
            ["fleet"] = BuildCell(fleetName),
            ["system"] = BuildCell(systemName),
            ["launch_date"] = BuildCell(launchDate),
            ["fuel"] = fuelCell,
            ["ammo"] = ammoCell,
            ["msp"] = mspCell,
            ["maint_clock"] = BuildCell(maintClock),
            ["crew_clock"] = BuildCell(crewClock),
            ["_row_tooltip_content"] = FleetTooltipBuilder.BuildShipTooltip(snapshot, shipId.Id),
            ["_row_tooltip_severity"] = FleetTooltipBuilder.GetShipSeverity(snapshot, shipId.Id)
        };

        // Double-click, and both menu items, carry the ship id under "shipId", the key their
        // handlers read; the fleet command resolves the fleet from the ship.
        var shipPayload = new Dictionary<string, object?> { ["shipId"] = shipId.Id };
        DataGridRowHelper.SetDoubleClickCommand(row, "core.class_design.ships_in_class_double_click", shipPayload);
        DataGridRowHelper.AddContextMenuItems(row,
        [
            new MenuItemDefinition
            {
                Text = "Select Ship",
                Command = "core.class_design.ships_in_class_select_ship",
                CommandPayload = shipPayload
            },
            new MenuItemDefinition
            {
                Text = "Select Fleet",
                Command = "core.class_design.ships_in_class_select_fleet",
                CommandPayload = shipPayload
            }
        ]);

        return row;
    }

    /// <summary>
    /// Example: abbreviation "DD", hull number 7 and name "Kestrel" give "DD-7 Kestrel". A hull
    /// number of 0 gives "DD Kestrel", and a blank abbreviation gives just "Kestrel".
    /// </summary>
    private static string FormatShipName(string hullAbbr, ShipInstance ship)
    {
        var shipName = ship.ShipName.ToString();
        if (string.IsNullOrWhiteSpace(hullAbbr))
        {
            return shipName;
        }

        if (ship.HullNumber <= 0)
        {
            return hullAbbr + " " + shipName;
        }

        return $"{hullAbbr}-{ship.HullNumber} {shipName}";
    }

    private static string ResolveFleetName(IWorld world, EntityId shipId)
    {
        var ship = world.GetEntity(shipId);
        if (ship is null || !ship.Has<ShipFleetRef>())
        {
            return "—";
        }

        var fleetRef = ship.Get<ShipFleetRef>();
        // The fleet is looked up by its stored raw id with generation 0. ResolveSystemName uses
        // the same lookup.
        var fleet = world.GetEntity(new EntityId(fleetRef.FleetEntityId, 0));
        if (fleet is null)
        {
            return "—";
        }

        // A missing ship, fleet reference, fleet entity or FleetComponent all give the same dash.
        return fleet.Has<Core.Components.FleetComponent>()
            ? fleet.Get<Core.Components.FleetComponent>().Name.ToString()
            : "—";
    }

    private static string ResolveSystemName(IWorld world, EntityId shipId)
    {
        var ship = world.GetEntity(shipId);
        if (ship is null || !ship.Has<ShipFleetRef>())
        {
            return "—";
        }

        var fleetRef = ship.Get<ShipFleetRef>();
        var fleet = world.GetEntity(new EntityId(fleetRef.FleetEntityId, 0));
        if (fleet is null)
        {
            return "—";
        }

        if (!fleet.Has<Core.Components.FleetComponent>())
        {
            return "—";
        }

        var systemId = fleet.Get<Core.Components.FleetComponent>().SystemEntityId;

        // The system entity is also built with generation 0 from the fleet's SystemEntityId.
        var systemEntity = world.GetEntity(new EntityId(systemId, 0));
        if (systemEntity is null)
        {
            return "—";
        }

        // If the system has no metadata name, the raw id is shown instead, for example "System
        // 42".
        return systemEntity.Has<Core.Components.MetadataComponent>()
            ? systemEntity.Get<Core.Components.MetadataComponent>().Name.ToString()
            : $"System {systemId}";
    }

    private static string FormatLaunchDate(double constructedGameTime)
    {
        // A negative construction time shows a dash. Otherwise, 47,304,000 seconds is shown as
        // "T+1.50 yr".
        if (constructedGameTime < 0.0)
        {
            return "—";
        }

        return $"T+{(constructedGameTime / SecondsPerYear):0.00} yr";
    }

    private static double ResolveCurrentFuel(IWorld world, EntityId shipId)
    {
        var ship = world.GetEntity(shipId);
        // A ship without ShipResources counts as holding 0. When the class does have a capacity,
        // that shows as 0% in the danger style.
        if (ship is null || !ship.Has<ShipResources>())
        {
            return 0.0;
        }

        return ship.Get<ShipResources>().Fuel;
    }

    private static double ResolveCurrentMsp(IWorld world, EntityId shipId)
    {
        var ship = world.GetEntity(shipId);
        if (ship is null || !ship.Has<ShipResources>())
        {
            return 0.0;
        }

        return ship.Get<ShipResources>().MaintSupplyPoints;
    }

    private static double ResolveLastOverhaul(IWorld world, EntityId shipId)
    {
        var ship = world.GetEntity(shipId);
        // Returning 0 here makes FormatYearsSince show a dash. This method therefore treats a
        // missing ShipTimestamps the same as an overhaul that never happened.
        if (ship is null || !ship.Has<ShipTimestamps>())
        {
            return 0.0;
        }

        return ship.Get<ShipTimestamps>().LastOverhaulGameTime;
    }

    private static double ResolveLastShoreLeave(IWorld world, EntityId shipId)
    {
        var ship = world.GetEntity(shipId);
        if (ship is null || !ship.Has<ShipTimestamps>())
        {
            return 0.0;
        }

        return ship.Get<ShipTimestamps>().LastShoreLeaveGameTime;
    }

    private static string FormatYearsSince(double gameTime, double lastEventTime)
    {
        // Any time at or below 0 counts as no event. Example: game time 63,072,000 and last event
        // 31,536,000 give "1.00". No culture is passed, so the current culture decides the decimal
        // separator.
        if (lastEventTime <= 0.0)
        {
            return "—";
        }

        var deltaSeconds = gameTime - lastEventTime;
        var years = deltaSeconds / SecondsPerYear;
        return years.ToString("0.00");
    }

    private static double GetCurrentGameTime(IWorld world)
    {
        var gameTime = 0.0;
        // The last GameTimeComponent visited wins. If there is none, the time stays at 0.
        world.ForEach<GameTimeComponent>((_, ref component) =>
        {
            gameTime = component.TotalTime;
        });

        return gameTime;
    }

    /// <summary>
    /// Each cell is a dictionary with Text, Title and Classes keys. A null title becomes an empty
    /// string.
    /// </summary>
    private static Dictionary<string, object> BuildCell(string text, string? title = null, params string[] classes) => new()
    {
        ["Text"] = text,
        ["Title"] = title ?? string.Empty,
        ["Classes"] = classes
    };

    /// <summary>
    /// Unavailable values show "n/a" in the muted style, with the reason as the cell title.
    /// </summary>
    private static object BuildUnavailableCell(string title) => BuildCell("n/a", title, "ps-text-muted");

    private static object BuildResourcePercentCell(double current, double capacity, string unsupportedTitle)
    {
        // A capacity of zero or less cannot give a percentage, so the cell shows "n/a" instead of
        // dividing by it.
        if (capacity <= 0.0)
        {
            return BuildUnavailableCell(unsupportedTitle);
        }

        // The percentage is clamped to between 0 and 999. Example: 30 of 200 gives 15%, shown in
        // the danger style. 70 of 200 gives 35%, shown in the warning style. 100 of 200 gives 50%,
        // with no style.
        var pct = Math.Clamp((current / capacity) * 100.0, 0.0, 999.0);
        if (pct < 20d)
        {
            return BuildCell($"{pct:0}%", null, "ps-text-danger");
        }

        if (pct < 40d)
        {
            return BuildCell($"{pct:0}%", null, "ps-text-warning");
        }

        return BuildCell($"{pct:0}%");
    }
}

using System.Text.Json;
using Torlavan.Api;
using Torlavan.Engine.ECS;
using Torlavan.Tests.Engine;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Ship.Systems;
using Torlavan4X.Core.Features.Survey.Components;

namespace Torlavan.Tests.Module.Ships;

[Collection(WorkingDirectoryCollection.Name)]
public sealed class FleetOrderTests
{
    [Fact]
    public async Task AFleetsStandingAndConditionalOrdersAreStoredByCodeAndListedByName()
    {
        await using var session = await QuickStartSession.StartAsync();
        var fleetId = session.All<FleetComponent>()[0].Id;
        await session.SendAsync("core.toggle_naval_organization");
        await session.SendAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = fleetId.Id });

        await session.SendAsync("core.system_view.select_naval_standing_catalog_order", new { value = ((int)AuroraStandingOrder.RefuelatColony).ToString() });
        await session.SendAsync("core.system_view.add_naval_standing_order");
        await session.SendAsync("core.system_view.select_naval_standing_catalog_order", new { value = ((int)AuroraStandingOrder.ActivateShields).ToString() });
        await session.SendAsync("core.system_view.set_naval_standing_condition", new { value = ((int)AuroraFleetCondition.FuelLessThan50).ToString() });
        await session.SendAsync("core.system_view.add_naval_conditional_order");

        var standing = Assert.Single(session.All<FleetStandingOrder>(), o => o.Value.FleetEntityId == fleetId.Id).Value;
        Assert.Equal(AuroraStandingOrder.RefuelatColony, (AuroraStandingOrder)standing.StandingOrderType);
        var conditional = Assert.Single(session.All<FleetConditionalOrder>(), o => o.Value.FleetEntityId == fleetId.Id).Value;
        Assert.Equal(AuroraStandingOrder.ActivateShields, (AuroraStandingOrder)conditional.StandingOrderType);
        Assert.Equal(AuroraFleetCondition.FuelLessThan50, (AuroraFleetCondition)conditional.ConditionType);
        Assert.True(conditional.OrderIndex > standing.OrderIndex);
        // The orders grid names them as FleetOrderRegistry does.
        var rows = StandingGridRows(session.Player.Received("UI.Patch").Last(p => StandingGridRows(p) is not null));
        Assert.Equal(
            ["Refuel at Colony: -", "Activate Shields: Fuel Less Than 50%"],
            rows!.Value.EnumerateArray().Select(r => $"{Cell(r, "order")}: {Cell(r, "condition")}"));
    }

    [Fact]
    public async Task ASurveyStandingOrderSendsTheSurveyFleetToSurveyTheSystemsBodies()
    {
        await using var session = await QuickStartSession.StartAsync();
        var (fleetId, fleet) = session.All<FleetComponent>()[0];
        await session.SendAsync("core.toggle_naval_organization");
        await session.SendAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = fleetId.Id });
        await session.SendAsync("core.system_view.select_naval_standing_catalog_order", new { value = ((int)AuroraStandingOrder.SurveyNextFiveSystemBodies).ToString() });
        await session.SendAsync("core.system_view.add_naval_standing_order");

        // Two months at ten game days a second; only Earth, the homeworld, was surveyed before.
        await session.Player.SendCommandAsync("core.set_speed", new { factor = 864_000 });
        await Task.Delay(6000);
        await session.SendAsync("core.speed_pause");

        var surveyed = session.All<GeoSurveyProgressComponent>().Count(p => p.Value.FactionEntityId == fleet.RaceEntityId && p.Value.Completed);
        Assert.True(surveyed >= 3, $"{surveyed} bodies surveyed");
    }

    [Fact]
    public void AConditionalOrderFiresWhenItsConditionHoldsAndNeverWithoutACondition()
    {
        var world = new World();
        var (fleetId, shipId) = FleetOfOneShipWithFuel(world, 600);
        ConditionalOrder(world, fleetId, AuroraStandingOrder.ActivateShields, AuroraFleetCondition.FuelLessThan50);
        ConditionalOrder(world, fleetId, AuroraStandingOrder.ActivateShields, AuroraFleetCondition.NoCondition);
        var evaluator = new ConditionalOrderEvaluatorSystem();

        evaluator.Update(world, new GameTime(0, 1, 1));
        Assert.False(world.GetEntity(shipId)!.Get<ShipShieldState>().ShieldsRaised);
        Assert.Empty(FleetWaypointMarkers(world));

        world.GetEntity(shipId)!.Get<ShipResources>().Fuel = 400;
        evaluator.Update(world, new GameTime(1, 1, 1));
        Assert.True(world.GetEntity(shipId)!.Get<ShipShieldState>().ShieldsRaised);
        Assert.Single(FleetWaypointMarkers(world));
    }

    [Fact]
    public void WhileALogisticsWaypointIsQueuedOnlyInstantConditionalOrdersFire()
    {
        var world = new World();
        var (fleetId, shipId) = FleetOfOneShipWithFuel(world, 400);
        var refuelStop = world.CreateEntity();
        refuelStop.Set(new FleetWaypoint { FleetEntityId = fleetId.Id, OrderIndex = 0 });
        world.CreateEntity().Set(new FleetWaypointAction { WaypointEntityId = refuelStop.Id.Id, ActionType = 100 });
        ConditionalOrder(world, fleetId, AuroraStandingOrder.ResupplyatColony, AuroraFleetCondition.FuelLessThan50);
        ConditionalOrder(world, fleetId, AuroraStandingOrder.ActivateShields, AuroraFleetCondition.FuelLessThan50);

        new ConditionalOrderEvaluatorSystem().Update(world, new GameTime(0, 1, 1));

        Assert.True(world.GetEntity(shipId)!.Get<ShipShieldState>().ShieldsRaised);
        // Only the instant order fired and marked the fleet's position.
        Assert.Single(FleetWaypointMarkers(world));
    }

    /// <summary>A fleet with one ship of a class holding 1000 fuel, its shields down.</summary>
    private static (EntityId Fleet, EntityId Ship) FleetOfOneShipWithFuel(World world, double fuel)
    {
        var fleet = world.CreateEntity();
        fleet.Set(new FleetComponent { Name = "Test Fleet" });
        var shipClass = world.CreateEntity();
        shipClass.Set(new ShipClass { ClassName = "Test Class" });
        shipClass.Set(new ShipClassStats { FuelCapacity = 1000 });
        var ship = world.CreateEntity();
        ship.Set(new ShipInstance { ShipName = "Test Ship" });
        ship.Set(new ShipFleetRef { FleetEntityId = fleet.Id.Id });
        ship.Set(new ShipClassRef { ClassEntityId = shipClass.Id.Id });
        ship.Set(new ShipResources { Fuel = fuel });
        ship.Set(new ShipShieldState { ShieldsRaised = false });
        return (fleet.Id, ship.Id);
    }

    /// <summary>A conditional order as the orders panel stores it, marking the fleet's position when it fires.</summary>
    private static void ConditionalOrder(World world, EntityId fleetId, AuroraStandingOrder order, AuroraFleetCondition condition)
        => world.CreateEntity().Set(new FleetConditionalOrder
        {
            FleetEntityId = fleetId.Id,
            StandingOrderType = (int)order,
            ConditionType = (int)condition,
            CreateFleetWaypoint = true
        });

    private static List<FleetWaypoint> FleetWaypointMarkers(World world)
    {
        var markers = new List<FleetWaypoint>();
        world.ForEach((EntityId _, ref FleetWaypoint waypoint) =>
        {
            if (waypoint.OrderIndex < 0)
                markers.Add(waypoint);
        });
        return markers;
    }

    /// <summary>The last rows a UI patch gives the standing orders grid, if it gives any.</summary>
    private static JsonElement? StandingGridRows(JsonElement message)
    {
        if (!message.TryGetProperty("patches", out var patches))
            return null;
        JsonElement? rows = null;
        foreach (var patch in patches.EnumerateArray())
        {
            if (patch.TryGetProperty("elementId", out var id) && id.GetString() == "naval_standing_grid"
                && patch.GetProperty("property").GetString() == "Rows")
                rows = patch.GetProperty("value");
        }
        return rows;
    }

    private static string? Cell(JsonElement row, string column) => row.GetProperty(column).GetProperty("Text").GetString();
}

/*
 * Exercises fleet orders at two levels. The async tests start a QuickStartSession, give a fleet,
 * mostly Survey Squadron 1, orders through the naval organisation commands, run the game clock
 * through stage calls or the speed commands, and poll the live World until the expected state
 * shows, pausing the clock before they assert. The synchronous tests build a bare World by hand
 * and call ConditionalOrderEvaluatorSystem, CargoDelayCalculator or
 * MoveToOrderExecutionSystem.SelectTargets directly. The helpers at the end issue movement orders,
 * run the clock at 3600x for at most 30 s, read patched grid rows and event log dates, and build
 * the bodies, colonies and fleets the synchronous tests need.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Engine.ECS;
using Torlavan.Tests.Engine;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.CivilianShipping.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Ship.Systems;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Terraforming.Components;

namespace Torlavan.Tests.Module.Ships;

[Collection(WorkingDirectoryCollection.Name)]
public sealed class FleetOrderTests
{
    [Fact]
    public async Task AFleetsStandingAndConditionalOrdersAreStoredByCodeAndListedByName()
    {
        await using var session = await QuickStartSession.StartAsync();
        // The first fleet in the world is used; every order command below acts on the fleet
        // selected in the naval window.
        var fleetId = session.All<FleetComponent>()[0].Id;
        await session.SendAsync("core.toggle_naval_organization");
        // Selecting the fleet node makes it the target of the standing and conditional order
        // commands that follow.
        await session.SendAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = fleetId.Id });

        // The catalog value is the enum's integer code sent as a string, as the select widget
        // sends it.
        await session.SendAsync("core.system_view.select_naval_standing_catalog_order", new { value = ((int)AuroraStandingOrder.RefuelatColony).ToString() });
        await session.SendAsync("core.system_view.add_naval_standing_order");
        await session.SendAsync("core.system_view.select_naval_standing_catalog_order", new { value = ((int)AuroraStandingOrder.ActivateShields).ToString() });
        // A chosen catalog order plus a condition is added as a conditional order by
        // add_naval_conditional_order.
        await session.SendAsync("core.system_view.set_naval_standing_condition", new { value = ((int)AuroraFleetCondition.FuelLessThan50).ToString() });
        await session.SendAsync("core.system_view.add_naval_conditional_order");

        var standing = Assert.Single(session.All<FleetStandingOrder>(), o => o.Value.FleetEntityId == fleetId.Id).Value;
        Assert.Equal(AuroraStandingOrder.RefuelatColony, (AuroraStandingOrder)standing.StandingOrderType);
        var conditional = Assert.Single(session.All<FleetConditionalOrder>(), o => o.Value.FleetEntityId == fleetId.Id).Value;
        Assert.Equal(AuroraStandingOrder.ActivateShields, (AuroraStandingOrder)conditional.StandingOrderType);
        Assert.Equal(AuroraFleetCondition.FuelLessThan50, (AuroraFleetCondition)conditional.ConditionType);
        // The conditional order, added second, gets the higher OrderIndex, and it is the last row
        // of the grid.
        Assert.True(conditional.OrderIndex > standing.OrderIndex);
        // The orders grid names them as FleetOrderRegistry does.
        var rows = NavalRows(session, "naval_standing_grid");
        // A standing order has no condition, so its condition cell reads "-".
        Assert.Equal(
            ["Refuel at Colony: -", "Activate Shields: Fuel Less Than 50%"],
            rows.Select(r => $"{Cell(r, "order")}: {Cell(r, "condition")}"));

        // The grid sends the row it selects; Up and Delete then act on that order.
        var conditionalRow = rows.Last();
        // The payload carries the row's id as selectedKey together with the row itself, as the
        // grid sends them.
        await session.SendAsync("core.system_view.select_naval_standing_rows", new { selectedKey = conditionalRow.GetProperty("id").GetString(), row = conditionalRow });
        // Up moves the conditional order above the standing one, and Delete then removes it; the
        // one remaining row and the empty FleetConditionalOrder set show Delete acted on the moved
        // order.
        await session.SendAsync("core.system_view.move_naval_standing_order_up");
        await session.SendAsync("core.system_view.delete_naval_standing_order");
        rows = NavalRows(session, "naval_standing_grid");
        Assert.Equal(["Refuel at Colony"], rows.Select(r => Cell(r, "order")));
        Assert.Empty(session.All<FleetConditionalOrder>());
    }

    [Fact]
    public async Task AFleetInFormationFollowsItsAnchorAsTimeRuns()
    {
        await using var session = await QuickStartSession.StartAsync();
        var anchorId = session.All<FleetComponent>().Single(f => f.Value.Name.ToString() == "Survey Squadron 1").Id;
        await session.SendAsync("core.toggle_naval_organization");
        // One ship is picked in the fleet's ship list and detached into a fleet of its own.
        var shipRow = (await SelectFleetForItsShipRowsAsync(session, anchorId)).Last();
        await session.SendAsync("core.system_view.select_naval_ship_list_rows", new { selectedKey = new[] { shipRow.GetProperty("id").GetString() }, row = shipRow });
        // The race's civilian lines may have their starter fleets by now; the follower is the new fleet.
        var before = session.All<FleetComponent>().Select(f => f.Id).ToHashSet();
        await session.SendAsync("core.system_view.detach_naval_selection");
        // The new fleet must also belong to the anchor's race; Single fails if the detach made
        // none or more than one such fleet.
        var followerId = session.All<FleetComponent>().Single(f => !before.Contains(f.Id) && f.Value.RaceEntityId == session.World.GetEntity(anchorId)!.Get<FleetComponent>().RaceEntityId).Id;

        await session.SendAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = followerId.Id });
        // The anchor tree must hold exactly one node; its own command and payload are sent back,
        // as clicking it would, to choose it before set_formation_anchor.
        var anchorNode = NavalValue(session, "naval_formation_anchor_tree", "Nodes").EnumerateArray().Single();
        await session.SendAsync(anchorNode.GetProperty("command").GetString()!, anchorNode.GetProperty("commandPayload"));
        await session.SendAsync("core.system_view.set_formation_anchor");
        Assert.Equal(anchorId.Id, session.World.GetEntity(followerId)!.Get<FormationOrdersComponent>().AnchorFleetEntityId);

        // The anchor leaves Earth's orbit for Mars; the follower, at rest in orbit, goes with it.
        await session.SendAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = anchorId.Id });
        // The lookup task is started here and awaited inside the next call.
        var mars = Torlavan.Tests.Module.Session.SessionClient.LookupAsync(session.Server, "Mars");
        await session.SendAsync("core.system_view.set_naval_movement_location", new { value = (await mars)[0].GetProperty("id").GetProperty("id").GetInt64().ToString() });
        await session.SendAsync("core.system_view.add_naval_movement_order");
        // Get returns by reference, so assigning it to a plain var copies the follower's position
        // as it stands before the clock runs.
        var start = session.World.GetEntity(followerId)!.Get<FleetComponent>();
        // About three real seconds at normal speed, then the clock is paused before positions are
        // read.
        await session.SendAsync("core.speed_normal");
        await Task.Delay(3000);
        await session.SendAsync("core.speed_pause");

        var anchor = session.World.GetEntity(anchorId)!.Get<FleetComponent>();
        var follower = session.World.GetEntity(followerId)!.Get<FleetComponent>();
        // Straight-line distance the follower covered, and its distance from the anchor now.
        var moved = Math.Sqrt(Math.Pow(follower.X - start.X, 2) + Math.Pow(follower.Y - start.Y, 2));
        var apart = Math.Sqrt(Math.Pow(follower.X - anchor.X, 2) + Math.Pow(follower.Y - anchor.Y, 2));
        // The follower sets off a step after its anchor, so it trails it by about one step.
        Assert.True(moved > 1000 && apart < moved / 2, $"moved {moved:0} km, {apart:0} km from the anchor");
        // The follower no longer orbits a body now that its anchor has left Earth.
        Assert.Equal(0, follower.OrbitBodyId);
    }

    [Fact]
    public async Task AFreighterOrderedToLoadMineralsAtEarthLoadsThem()
    {
        await using var session = await QuickStartSession.StartAsync();
        // The shipping line builds its starter ships as the clock runs.
        bool IsFreighter((EntityId Id, CivilianShip Ship) s) => s.Ship.Role == CivilianShipRole.Freighter;
        await session.SendAsync("core.speed_normal");
        // Polls up to 100 times at 100 ms, about 10 s, until a freighter exists.
        for (var i = 0; i < 100 && !session.All<CivilianShip>().Any(IsFreighter); i++)
            await Task.Delay(100);
        await session.SendAsync("core.speed_pause");
        var shipId = session.All<CivilianShip>().First(IsFreighter).Id;
        // Orders go to the freighter's fleet, found through the ship's ShipFleetRef.
        var fleetRef = session.World.GetEntity(shipId)!.Get<ShipFleetRef>();
        var earth = (await Torlavan.Tests.Module.Session.SessionClient.LookupAsync(session.Server, "Earth"))[0].GetProperty("id").GetProperty("id").GetInt64();
        await session.SendAsync("core.toggle_naval_organization");
        await session.SendAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = fleetRef.FleetEntityId });
        await AddMovementOrderAsync(session, earth, FleetWaypointActionType.LoadAllMinerals);

        // Loading takes days of game time.
        await Torlavan.Tests.Module.Session.SessionClient.StageAsync(session.Server, "advance_time", new { speed = 200000 });
        // Polls for up to about 10 s for any cargo entry of this ship with a positive amount.
        for (var i = 0; i < 100 && !session.All<ShipCargoEntry>().Any(c => c.Value.ShipEntityId.Id == shipId.Id && c.Value.Amount > 0); i++)
            await Task.Delay(100);
        await session.SendAsync("core.speed_pause");

        Assert.Contains(session.All<ShipCargoEntry>(), c => c.Value.ShipEntityId.Id == shipId.Id && c.Value.Amount > 0);
    }

    [Fact]
    public async Task AGravitationalSurveyOrderGivenInTheNavalWindowSurveysTheLocation()
    {
        await using var session = await QuickStartSession.StartAsync();
        var (fleetId, fleet) = session.All<FleetComponent>().Single(f => f.Value.Name.ToString() == "Survey Squadron 1");
        // First survey location in the squadron's own system.
        var location = session.All<SurveyLocationComponent>().First(l => l.Value.SystemEntityId == fleet.SystemEntityId).Id;
        await session.SendAsync("core.toggle_naval_organization");
        await session.SendAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = fleetId.Id });
        await AddMovementOrderAsync(session, location.Id, FleetWaypointActionType.GravitationalSurvey);

        // The location lies about 1.5 billion km out; the fleet flies there and surveys it.
        for (var i = 0; i < 20 && !session.All<GravSurveyProgressComponent>().Any(p => p.Value.LocationEntityId == location.Id && p.Value.Completed); i++)
            await session.RunAsync(200_000, 1000);

        Assert.Contains(session.All<GravSurveyProgressComponent>(), p => p.Value.LocationEntityId == location.Id && p.Value.Completed);
    }

    [Fact]
    public async Task TwoGravitationalSurveyOrdersInARowSurveyBothLocations()
    {
        await using var session = await QuickStartSession.StartAsync();
        var (fleetId, fleet) = session.All<FleetComponent>().Single(f => f.Value.Name.ToString() == "Survey Squadron 1");
        // Two survey locations in the squadron's own system, kept as raw ids.
        var locations = session.All<SurveyLocationComponent>().Where(l => l.Value.SystemEntityId == fleet.SystemEntityId).Take(2).Select(l => l.Id.Id).ToList();
        await session.SendAsync("core.toggle_naval_organization");
        await session.SendAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = fleetId.Id });
        // The orders are added in reverse of the list; the test holds whatever order they are
        // flown in, since both must end up surveyed.
        foreach (var location in locations.AsEnumerable().Reverse())
        {
            await AddMovementOrderAsync(session, location, FleetWaypointActionType.GravitationalSurvey);
        }

        // The fleet stops at the first location to survey it before flying on to the second.
        bool BothSurveyed() => locations.All(l => session.All<GravSurveyProgressComponent>().Any(p => p.Value.LocationEntityId == l && p.Value.Completed));
        // Up to 30 rounds of about 2.3 game days each, some 69 days, stopping once both are
        // complete.
        for (var i = 0; i < 30 && !BothSurveyed(); i++)
            await session.RunAsync(200_000, 1000);

        // On failure the message lists every survey progress entry with its completion.
        Assert.True(BothSurveyed(), string.Join(", ", session.All<GravSurveyProgressComponent>().Select(p => $"{p.Value.LocationEntityId}:{p.Value.Completed}")));
    }

    [Fact]
    public async Task AStarMenuGravitationalSurveyOrderIsListedAsAGravitationalSurvey()
    {
        await using var session = await QuickStartSession.StartAsync();
        var (fleetId, fleet) = session.All<FleetComponent>().Single(f => f.Value.Name.ToString() == "Survey Squadron 1");
        var location = session.All<SurveyLocationComponent>().First(l => l.Value.SystemEntityId == fleet.SystemEntityId).Id;
        await session.SendAsync("core.toggle_naval_organization");
        await session.SendAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = fleetId.Id });
        // The system viewer's star menu: Gravitational Survey > Survey Location #n.
        await session.SendAsync("torlavan4x.core.survey.order_grav", new { locationEntityId = location.Id });
        // Selecting the fleet again brings a patch that lists its orders with the new one.
        await session.SendAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = fleetId.Id });

        // Every patch received so far is searched as raw text.
        var patches = session.Player.Received("UI.Patch").Select(p => p.GetRawText()).ToList();
        // The order must be labelled a gravitational survey and never a geological one.
        Assert.Contains(patches, p => p.Contains(": Gravitational Survey"));
        Assert.DoesNotContain(patches, p => p.Contains(": Geological Survey"));
    }

    [Fact]
    public async Task ASurveyStandingOrderSendsTheSurveyFleetToSurveyTheSystemsBodies()
    {
        await using var session = await QuickStartSession.StartAsync();
        // The first fleet and its race, whose completed surveys are counted afterwards.
        var (fleetId, fleet) = session.All<FleetComponent>()[0];
        await session.SendAsync("core.toggle_naval_organization");
        await session.SendAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = fleetId.Id });
        await session.SendAsync("core.system_view.select_naval_standing_catalog_order", new { value = ((int)AuroraStandingOrder.SurveyNextFiveSystemBodies).ToString() });
        await session.SendAsync("core.system_view.add_naval_standing_order");

        // Two months at ten game days a second; only Earth, the homeworld, was surveyed before.
        await session.RunAsync(864_000, 6000);

        // Completed geological surveys of the fleet's race; three or more are required.
        var surveyed = session.All<GeoSurveyProgressComponent>().Count(p => p.Value.FactionEntityId == fleet.RaceEntityId && p.Value.Completed);
        Assert.True(surveyed >= 3, $"{surveyed} bodies surveyed");
    }

    [Fact]
    public async Task DetachNonSurveyShipsAndDivideFleetOrdersSplitTheFleetWhenItReachesTheWaypoint()
    {
        await using var session = await QuickStartSession.StartAsync();
        var fleetId = session.All<FleetComponent>().Single(f => f.Value.Name.ToString() == "Survey Squadron 1").Id;
        // An armed escort without survey sensors joins the two survey ships; the hostile spawn that
        // brings its design stays far out, away from Earth.
        await Torlavan.Tests.Module.Session.SessionClient.ConsoleAsync(session.Player, session.Server, "sm.toggle");
        await Torlavan.Tests.Module.Session.SessionClient.ConsoleAsync(session.Player, session.Server, "core.sm_spawn_hostile_fleet 20000000000 0");
        // The spawn_ship stage adds one Hostile Beam Escort at Earth into Survey Squadron 1; its
        // id is read from the first created entry.
        var escort = (await Torlavan.Tests.Module.Session.SessionClient.StageAsync(session.Server, "spawn_ship", new { player = "Humans", @class = "Hostile Beam Escort", at = "Earth", fleet = "Survey Squadron 1" }))
            .GetProperty("created")[0].GetProperty("id").GetProperty("id").GetInt64();
        // The fleet's ships other than the escort; exactly two.
        var surveyShips = session.All<ShipFleetRef>().Where(s => s.Value.FleetEntityId == fleetId.Id && s.Id.Id != escort).Select(s => s.Id.Id).ToList();
        Assert.Equal(2, surveyShips.Count);
        var earth = (await Torlavan.Tests.Module.Session.SessionClient.LookupAsync(session.Server, "Earth"))[0].GetProperty("id").GetProperty("id").GetInt64();
        // The ship's EntityId is rebuilt from its raw id with generation 0, as these tests do
        // throughout.
        long FleetOf(long shipId) => session.World.GetEntity(new EntityId((int)shipId, 0))!.Get<ShipFleetRef>().FleetEntityId;

        // The naval window is toggled open and shut again, so each call leaves it as it found it;
        // the clock then runs at 3600x, polled up to 200 times at 100 ms, about 20 s, until done
        // holds, and is paused.
        async Task OrderAtEarthAsync(int action, Func<bool> done)
        {
            await session.SendAsync("core.toggle_naval_organization");
            await session.SendAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = fleetId.Id });
            await AddMovementOrderAsync(session, earth, action);
            await session.SendAsync("core.toggle_naval_organization");
            await Torlavan.Tests.Module.Session.SessionClient.StageAsync(session.Server, "advance_time", new { speed = 3600 });
            for (var i = 0; i < 200 && !done(); i++)
                await Task.Delay(100);
            await session.SendAsync("core.speed_pause");
        }

        // Detach Non-Survey Ships: the escort leaves into a fleet of its own, the survey ships stay.
        await OrderAtEarthAsync(FleetWaypointActionType.DetachNonSurveyShips, () => FleetOf(escort) != fleetId.Id);
        // The escort is in some other fleet now, and both survey ships are still in the original
        // one.
        Assert.NotEqual(fleetId.Id, FleetOf(escort));
        Assert.All(surveyShips, s => Assert.Equal(fleetId.Id, FleetOf(s)));
        var escortFleet = session.World.GetEntity(new EntityId((int)FleetOf(escort), 0))!.Get<FleetComponent>();
        var surveyFleet = session.World.GetEntity(fleetId)!.Get<FleetComponent>();
        // The escort's new fleet sits where the survey fleet is, with one ship against the survey
        // fleet's two.
        Assert.Equal((surveyFleet.X, surveyFleet.Y, 1, 2), (escortFleet.X, escortFleet.Y, escortFleet.ShipCount, surveyFleet.ShipCount));

        // Divide Fleet into Single Ships: the fleet keeps one survey ship, the other becomes a fleet of its own.
        await OrderAtEarthAsync(FleetWaypointActionType.DivideFleet, () => FleetOf(surveyShips[0]) != FleetOf(surveyShips[1]));
        // Each survey ship's fleet: one must be the original, the two must differ, and neither may
        // be the escort's.
        var surveyFleets = surveyShips.Select(FleetOf).ToList();
        Assert.Contains(fleetId.Id, surveyFleets);
        Assert.NotEqual(surveyFleets[0], surveyFleets[1]);
        Assert.DoesNotContain(FleetOf(escort), surveyFleets);
        // The original fleet is down to one ship.
        Assert.Equal(1, session.World.GetEntity(fleetId)!.Get<FleetComponent>().ShipCount);
    }

    [Fact]
    public async Task JoinFleetAndAbsorbFleetOrdersMoveTheShipsIntoTheOtherFleetWhenItIsReached()
    {
        await using var session = await QuickStartSession.StartAsync();
        var mainId = session.All<FleetComponent>().Single(f => f.Value.Name.ToString() == "Survey Squadron 1").Id;
        // The squadron's two ships; ships[1] is expected to be the one each detach takes.
        var ships = session.All<ShipFleetRef>().Where(s => s.Value.FleetEntityId == mainId.Id).Select(s => s.Id.Id).ToList();
        Assert.Equal(2, ships.Count);
        long FleetOf(long shipId) => session.World.GetEntity(new EntityId((int)shipId, 0))!.Get<ShipFleetRef>().FleetEntityId;
        await session.SendAsync("core.toggle_naval_organization");

        // The naval window's detach makes a second fleet of the main fleet's last ship.
        async Task<EntityId> DetachLastShipAsync()
        {
            var shipRow = (await SelectFleetForItsShipRowsAsync(session, mainId)).Last();
            await session.SendAsync("core.system_view.select_naval_ship_list_rows", new { selectedKey = new[] { shipRow.GetProperty("id").GetString() }, row = shipRow });
            var before = session.All<FleetComponent>().Select(f => f.Id).ToHashSet();
            await session.SendAsync("core.system_view.detach_naval_selection");
            var raceId = session.World.GetEntity(mainId)!.Get<FleetComponent>().RaceEntityId;
            return session.All<FleetComponent>().Single(f => !before.Contains(f.Id) && f.Value.RaceEntityId == raceId).Id;
        }

        // Selects the fleet, gives it a movement order of that action toward the destination, and
        // runs at 3600x until done holds.
        async Task OrderAsync(EntityId fleetId, long destination, int action, Func<bool> done)
        {
            await session.SendAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = fleetId.Id });
            await AddMovementOrderAsync(session, destination, action);
            await RunAt3600UntilAsync(session, done);
        }

        // Join Fleet: the detached fleet's ship goes back into the main fleet, and the detached fleet is gone.
        var joinerId = await DetachLastShipAsync();
        // The detached ship is ships[1], now in the joiner's fleet.
        Assert.Equal(joinerId.Id, FleetOf(ships[1]));
        // Join Fleet takes the other fleet's entity id as its destination.
        await OrderAsync(joinerId, mainId.Id, FleetWaypointActionType.JoinFleet, () => FleetOf(ships[1]) == mainId.Id);
        Assert.All(ships, s => Assert.Equal(mainId.Id, FleetOf(s)));
        // The joiner may be gone entirely or have lost its FleetComponent; ?. with == true accepts
        // either.
        Assert.False(session.World.GetEntity(joinerId)?.Has<FleetComponent>() == true);
        Assert.Equal(2, session.World.GetEntity(mainId)!.Get<FleetComponent>().ShipCount);

        // Absorb Fleet: a detached fleet sent to Luna is reached there by the main fleet, which takes its ship in.
        var absorbedId = await DetachLastShipAsync();
        var luna = (await Torlavan.Tests.Module.Session.SessionClient.LookupAsync(session.Server, "Luna"))[0].GetProperty("id").GetProperty("id").GetInt64();
        // The detached fleet flies to Luna first; the main fleet then goes after it there.
        await OrderAsync(absorbedId, luna, FleetWaypointActionType.MoveToSystemBody, () => session.World.GetEntity(absorbedId)!.Get<FleetComponent>().OrbitBodyId == luna);
        Assert.Equal(luna, session.World.GetEntity(absorbedId)!.Get<FleetComponent>().OrbitBodyId);
        // Luna, 384,000 km from Earth, moves on with Earth at some 30 km/s: where the main fleet is beside it is
        // read when the merge is first seen, not after the pause, which a loaded machine may be slow to serve.
        FleetComponent main = default;
        PositionComponent lunaAt = default;
        bool Absorbed()
        {
            if (FleetOf(ships[1]) != mainId.Id)
                return false;
            main = session.World.GetEntity(mainId)!.Get<FleetComponent>();
            lunaAt = session.World.GetEntity(new EntityId((int)luna, 0))!.Get<PositionComponent>();
            return true;
        }
        await OrderAsync(mainId, absorbedId.Id, FleetWaypointActionType.AbsorbFleet, Absorbed);
        Assert.All(ships, s => Assert.Equal(mainId.Id, FleetOf(s)));
        Assert.False(session.World.GetEntity(absorbedId)?.Has<FleetComponent>() == true);
        Assert.Equal(2, session.World.GetEntity(mainId)!.Get<FleetComponent>().ShipCount);
        // Manhattan distance between the main fleet and Luna at that moment must be under 50,000
        // km.
        Assert.True(Math.Abs(main.X - lunaAt.X) + Math.Abs(main.Y - lunaAt.Y) < 50_000, $"the main fleet is at {main.X:0},{main.Y:0}, Luna at {lunaAt.X:0},{lunaAt.Y:0}");

        // A day on, two fleets at Luna are each ordered to join the other: once one has merged, the
        // other's Join fails, and the event log dates that failure on the game date it happened.
        await session.RunAsync(86_400, 1000);
        var otherId = await DetachLastShipAsync();
        await session.SendAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = mainId.Id });
        // The main fleet is ordered to join the new fleet here, and the new fleet to join the main
        // one through OrderAsync just below.
        await AddMovementOrderAsync(session, otherId.Id, FleetWaypointActionType.JoinFleet);
        // Game date before the orders run, in the event log's format.
        var ordered = GameDate(session);
        // Done once both ships share a fleet, whichever merge happened.
        await OrderAsync(otherId, mainId.Id, FleetWaypointActionType.JoinFleet, () => FleetOf(ships[0]) == FleetOf(ships[1]));
        var failedOn = await EventLogDateAsync(session, "Fleet Order Failed");
        // The dates are fixed-width "yyyy-MM-dd HH:mm" strings, so ordinal comparison orders them
        // by time; the failure must fall between the order and now.
        Assert.True(string.CompareOrdinal(failedOn, ordered) >= 0 && string.CompareOrdinal(failedOn, GameDate(session)) <= 0, $"failed on {failedOn}, ordered on {ordered}, now {GameDate(session)}");
    }

    [Fact]
    public async Task CycleMovesOnAFleetWithOneMoveOrderEndsAndTheEventLogDatesItWhenItEnded()
    {
        await using var session = await QuickStartSession.StartAsync();
        var fleetId = session.All<FleetComponent>().Single(f => f.Value.Name.ToString() == "Survey Squadron 1").Id;
        var luna = (await Torlavan.Tests.Module.Session.SessionClient.LookupAsync(session.Server, "Luna"))[0].GetProperty("id").GetProperty("id").GetInt64();
        await session.SendAsync("core.toggle_naval_organization");
        await session.SendAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = fleetId.Id });
        // One movement order to Luna, then Cycle Moves is toggled on for the fleet.
        await AddMovementOrderAsync(session, luna, FleetWaypointActionType.MoveToSystemBody);
        await session.SendAsync("core.naval_org.toggle_cycle_orders");
        var ordered = GameDate(session);

        // With its one order done at Luna, an hour or more on, the fleet has no loop left and Cycle Moves ends.
        await RunAt3600UntilAsync(session, () => !session.World.GetEntity(fleetId)!.Has<CycleOrders>());
        var endedOn = await EventLogDateAsync(session, "Cycle Moves Disabled");
        // Strictly later than the order: at minute resolution the ending must fall in a later
        // minute.
        Assert.True(string.CompareOrdinal(endedOn, ordered) > 0 && string.CompareOrdinal(endedOn, GameDate(session)) <= 0, $"ended on {endedOn}, ordered on {ordered}, now {GameDate(session)}");
    }

    [Fact]
    public async Task AnOrderDelayRunsOutAtNormalSpeedAndTheFleetSetsOff()
    {
        await using var session = await QuickStartSession.StartAsync();
        var fleetId = session.All<FleetComponent>().Single(f => f.Value.Name.ToString() == "Survey Squadron 1").Id;
        // The squadron's orbit body at the start, which is Earth in the Quick Start.
        var earth = session.World.GetEntity(fleetId)!.Get<FleetComponent>().OrbitBodyId;
        var luna = (await Torlavan.Tests.Module.Session.SessionClient.LookupAsync(session.Server, "Luna"))[0].GetProperty("id").GetProperty("id").GetInt64();
        await session.SendAsync("core.toggle_naval_organization");
        await session.SendAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = fleetId.Id });
        // The delay is set before the order is added, so the new waypoint takes it.
        await session.SendAsync("core.naval_org.set_order_delay", new { value = "3" });
        await AddMovementOrderAsync(session, luna, FleetWaypointActionType.MoveToSystemBody);
        // The fleet's only waypoint starts with 3 remaining.
        Assert.Equal(3, session.All<FleetWaypoint>().Single(w => w.Value.FleetEntityId == fleetId.Id).Value.OrderDelayRemaining);

        // At 1x the game loop steps 1/60 s at a time; the 3 s wait is over in about 3 s, and the squadron leaves Earth.
        await session.Player.SendCommandAsync("core.set_speed", new { factor = 1 });
        // Polls up to 300 times at 100 ms, about 30 s, until the fleet leaves Earth's orbit.
        for (var i = 0; i < 300 && session.World.GetEntity(fleetId)!.Get<FleetComponent>().OrbitBodyId == earth; i++)
            await Task.Delay(100);
        await session.SendAsync("core.speed_pause");
        Assert.NotEqual(earth, session.World.GetEntity(fleetId)!.Get<FleetComponent>().OrbitBodyId);
    }

    [Fact]
    public async Task RepeatedMovementOrdersKeepTheOrderDelayOfTheOrderTheyCopy()
    {
        await using var session = await QuickStartSession.StartAsync();
        var fleetId = session.All<FleetComponent>().Single(f => f.Value.Name.ToString() == "Survey Squadron 1").Id;
        var luna = (await Torlavan.Tests.Module.Session.SessionClient.LookupAsync(session.Server, "Luna"))[0].GetProperty("id").GetProperty("id").GetInt64();
        await session.SendAsync("core.toggle_naval_organization");
        await session.SendAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = fleetId.Id });
        await session.SendAsync("core.naval_org.set_order_delay", new { value = "3" });
        await AddMovementOrderAsync(session, luna, FleetWaypointActionType.MoveToSystemBody);

        // Repeat count is set first; repeat_naval_movement_orders then copies the fleet's movement
        // orders.
        await session.SendAsync("core.system_view.set_naval_repeat_count", new { value = "2" });
        await session.SendAsync("core.system_view.repeat_naval_movement_orders");

        // OrderDelay, not OrderDelayRemaining, of each waypoint the fleet holds after the repeat.
        var delays = session.All<FleetWaypoint>().Where(w => w.Value.FleetEntityId == fleetId.Id).Select(w => w.Value.OrderDelay).ToList();
        Assert.Equal(new[] { 3, 3 }, delays);
    }

    [Fact]
    public async Task ARefuelFromColonyOrderGivenAtLunaFillsTheTanksFromEarthsReservesAt3600x()
    {
        await using var session = await QuickStartSession.StartAsync();
        var fleetId = session.All<FleetComponent>().Single(f => f.Value.Name.ToString() == "Survey Squadron 1").Id;
        var ships = session.All<ShipFleetRef>().Where(s => s.Value.FleetEntityId == fleetId.Id).Select(s => s.Id).ToList();
        // Fuel sums the squadron's ships; Reserves sums the reserves of every colony, not only
        // Earth's.
        double Fuel() => ships.Sum(s => session.World.GetEntity(s)!.Get<ShipResources>().Fuel);
        double Reserves() => session.All<ColonyFuelReserves>().Sum(r => r.Value.FuelAmount);
        // The squadron starts with full tanks; at Luna half its fuel is gone.
        var fullTanks = Fuel();
        var earth = await MoveToLunaAsync(session, fleetId);
        // /= 2 writes through the reference Get returns, so each ship's stored fuel is halved.
        await session.OnGameLoopAsync(w => ships.ForEach(s => w.GetEntity(s)!.Get<ShipResources>().Fuel /= 2));
        var fuelAtOrder = Fuel();
        var reservesBefore = Reserves();

        await AddMovementOrderAsync(session, earth, FleetWaypointActionType.RefuelFromColony);
        // Done when the fleet has no waypoints left.
        await RunAt3600UntilAsync(session, () => !session.All<FleetWaypoint>().Any(w => w.Value.FleetEntityId == fleetId.Id));

        // Within 1 of the fuel held at full tanks.
        Assert.True(Fuel() >= fullTanks - 1, $"fuel {fuelAtOrder:0} -> {Fuel():0} of {fullTanks:0}");
        // What the tanks took came out of the colony's reserves (which Earth's refineries add a little to meanwhile).
        Assert.True(reservesBefore - Reserves() >= (Fuel() - fuelAtOrder) * 0.9, $"reserves {reservesBefore:0} -> {Reserves():0}, fuel {fuelAtOrder:0} -> {Fuel():0}");
    }

    [Fact]
    public async Task ATransferFuelToColonyOrderGivenAtLunaPutsTheTankersFuelIntoEarthAt3600x()
    {
        await using var session = await QuickStartSession.StartAsync();
        var fleetId = session.All<FleetComponent>().Single(f => f.Value.Name.ToString() == "Survey Squadron 1").Id;
        var ships = session.All<ShipFleetRef>().Where(s => s.Value.FleetEntityId == fleetId.Id).Select(s => s.Id).ToList();
        // The survey ships' class is marked as a tanker in the class design window.
        var classId = session.World.GetEntity(ships[0])!.Get<ShipClassRef>().ClassEntityId;
        await session.OpenAsync("core.toggle_class_design", "class_design");
        // The class is chosen with an {Id, Generation} payload, generation 0.
        await session.SendAsync("core.class_design.select_class", new { Id = classId, Generation = 0 });
        await session.SendAsync("core.class_design.toggle_flag", new { flagId = "tanker" });
        // The flag is read back from the ShipClass entity itself.
        Assert.True(session.World.GetEntity(new EntityId((int)classId, 0))!.Get<ShipClass>().Tanker);
        // The fuel systems keep what they read of a ship's class for ten game days; a month passes first.
        await session.RunAsync(864_000, 3000);
        var earth = await MoveToLunaAsync(session, fleetId);
        double Fuel() => ships.Sum(s => session.World.GetEntity(s)!.Get<ShipResources>().Fuel);
        double Reserves() => session.All<ColonyFuelReserves>().Sum(r => r.Value.FuelAmount);
        var fuelBefore = Fuel();
        var reservesBefore = Reserves();
        // The fleet must hold fuel to transfer, or the later wait for zero would prove nothing.
        Assert.True(fuelBefore > 0, $"fuel {fuelBefore}");

        // Transfer Fuel to Colony at Earth, then back to Luna (so the fleet does not stay on at Earth and refuel).
        var luna = session.World.GetEntity(fleetId)!.Get<FleetComponent>().OrbitBodyId;
        await AddMovementOrderAsync(session, earth, FleetWaypointActionType.TransferFuelToColony);
        await AddMovementOrderAsync(session, luna, FleetWaypointActionType.MoveToSystemBody);
        // Done once the fleet's fuel reaches zero.
        await RunAt3600UntilAsync(session, () => Fuel() <= 0);

        // A tanker keeps no fuel above its class minimum (0 here); the rest is in the colony's reserves.
        Assert.Equal(0, Fuel());
        // For example, fleet fuel of 2000 requires the reserves to have risen by at least 1800.
        Assert.True(Reserves() >= reservesBefore + fuelBefore * 0.9, $"reserves {reservesBefore:0} -> {Reserves():0}, fleet fuel was {fuelBefore:0}");
    }

    [Fact]
    public async Task AHarvesterWithTheMoveToGasGiantWithSoriumOrderStaysInOrbitOfJupiterPastTheNpcAisTwoDayRound()
    {
        await using var session = await QuickStartSession.StartAsync();
        // Fuel comes back as a function that reads the ships' fuel live.
        var (fleetId, jupiter, Fuel) = await OrderHarvesterAtAsync(session, "Jupiter");
        // Game days elapsed, from TotalTime in seconds.
        double Days() => session.All<GameTimeComponent>().Single().Value.TotalTime / 86400;
        var fuelAtOrder = Fuel();
        // Three days after the order; the wait ends there.
        var end = Days() + 3;

        // Three days at a day a second: the NPC AI's fleet orders, every two days, leave it be.
        await Torlavan.Tests.Module.Session.SessionClient.StageAsync(session.Server, "advance_time", new { speed = 86400 });
        // Polls up to 600 times at 100 ms, about 60 s, stopping once three days are past or the
        // fleet leaves Jupiter.
        for (var i = 0; i < 600 && Days() < end && session.World.GetEntity(fleetId)!.Get<FleetComponent>().OrbitBodyId == jupiter; i++)
            await Task.Delay(100);
        await session.SendAsync("core.speed_pause");

        // Still at Jupiter, past the three days, and with more fuel than at the order.
        Assert.Equal(jupiter, session.World.GetEntity(fleetId)!.Get<FleetComponent>().OrbitBodyId);
        Assert.True(Days() >= end, $"day {Days():0.00} of {end:0.00}");
        Assert.True(Fuel() > fuelAtOrder, $"fuel {fuelAtOrder:0} -> {Fuel():0}");
    }

    [Fact]
    public async Task AHarvesterWithTheMoveToGasGiantWithSoriumOrderAtAGasGiantWithNoSoriumGoesOnToOneWithSoriumAndHarvestsThere()
    {
        await using var session = await QuickStartSession.StartAsync();
        var (fleetId, saturn, fuel) = await OrderHarvesterAtAsync(session, "Saturn");
        // Saturn keeps its other minerals; any Sorium a Quick Start gave it becomes Duranium.
        var sorium = session.Registry.Get<GameResource>().GetIndex("p4x.sorium", "p4x");
        // Only deposits on Saturn with that mineral change; the ref parameter lets the lambda
        // rewrite each deposit in place.
        await session.OnGameLoopAsync(w => w.ForEach((EntityId _, ref MineralDepositComponent d) => { if (d.BodyId.Id == saturn && d.MineralId == sorium) d.MineralId = 0; }));
        var fuelAtOrder = fuel();
        // OrbitBodyId is 0 while the fleet is in flight.
        long Orbit() => session.World.GetEntity(fleetId)!.Get<FleetComponent>().OrbitBodyId;

        // It is seen in orbit of another body, harvesting there.
        await Torlavan.Tests.Module.Session.SessionClient.RunTimeUntilAsync(session.Server, 86400, async () =>
        {
            // Keeps waiting while the fleet is in flight, still at Saturn, or has not gained fuel.
            while (Orbit() is 0 || Orbit() == saturn || fuel() <= fuelAtOrder)
                await Task.Delay(100);
            return true;
        });
    }

    [Fact]
    public void AConditionalOrderFiresWhenItsConditionHoldsAndNeverWithoutACondition()
    {
        var world = new World();
        // 600 of the class's 1000 fuel is 60%, above the 50% threshold.
        var (fleetId, shipId) = FleetOfOneShipWithFuel(world, 600);
        ConditionalOrder(world, fleetId, AuroraStandingOrder.ActivateShields, AuroraFleetCondition.FuelLessThan50);
        // A NoCondition order must never fire, under any fuel level.
        ConditionalOrder(world, fleetId, AuroraStandingOrder.ActivateShields, AuroraFleetCondition.NoCondition);
        var evaluator = new ConditionalOrderEvaluatorSystem();

        // First pass at 60% fuel: nothing fires and no marker is made.
        evaluator.Update(world, new GameTime(0, 1, 1));
        Assert.False(world.GetEntity(shipId)!.Get<ShipShieldState>().ShieldsRaised);
        Assert.Empty(FleetWaypointMarkers(world));

        // 400 of 1000 is 40%, below 50%, so the fuel condition now holds.
        world.GetEntity(shipId)!.Get<ShipResources>().Fuel = 400;
        evaluator.Update(world, new GameTime(1, 1, 1));
        Assert.True(world.GetEntity(shipId)!.Get<ShipShieldState>().ShieldsRaised);
        // Exactly one marker: the fuel order fired and the NoCondition one did not.
        Assert.Single(FleetWaypointMarkers(world));
    }

    [Fact]
    public void WhileALogisticsWaypointIsQueuedOnlyInstantConditionalOrdersFire()
    {
        var world = new World();
        // 400 of 1000 is 40%, so both conditional orders' condition holds.
        var (fleetId, shipId) = FleetOfOneShipWithFuel(world, 400);
        var refuelStop = world.CreateEntity();
        // A waypoint queued at order index 0, with an action entity pointing at it through
        // WaypointEntityId.
        refuelStop.Set(new FleetWaypoint { FleetEntityId = fleetId.Id, OrderIndex = 0 });
        world.CreateEntity().Set(new FleetWaypointAction { WaypointEntityId = refuelStop.Id.Id, ActionType = 100 });
        // Resupply and shield orders share one condition; only the shields take effect.
        ConditionalOrder(world, fleetId, AuroraStandingOrder.ResupplyatColony, AuroraFleetCondition.FuelLessThan50);
        ConditionalOrder(world, fleetId, AuroraStandingOrder.ActivateShields, AuroraFleetCondition.FuelLessThan50);

        new ConditionalOrderEvaluatorSystem().Update(world, new GameTime(0, 1, 1));

        Assert.True(world.GetEntity(shipId)!.Get<ShipShieldState>().ShieldsRaised);
        // Only the instant order fired and marked the fleet's position.
        Assert.Single(FleetWaypointMarkers(world));
    }

    [Fact]
    public void AShipOutOfMaintenanceSuppliesStillFinishesUnloadingColonists()
    {
        var world = new World();
        var (fleetId, shipId) = FleetOfOneShipWithFuel(world, 400);
        var ship = world.GetEntity(shipId)!;
        // The class stores 100 maintenance supplies while the ship holds none.
        world.GetEntity(new EntityId(ship.Get<ShipClassRef>().ClassEntityId, 0))!.Get<ShipClassStats>().MSPStored = 100;
        ship.Get<ShipResources>().MaintSupplyPoints = 0;
        // A full load of colonists to unload.
        ship.Set(new ColonistCargoComponent { Capacity = 1000, CurrentLoad = 1000 });
        var stop = world.CreateEntity();
        stop.Set(new FleetWaypoint { FleetEntityId = fleetId.Id, OrderIndex = 0 });
        world.CreateEntity().Set(new FleetWaypointAction { WaypointEntityId = stop.Id.Id, ActionType = FleetWaypointActionType.UnloadColonists });

        // Delay for the fleet's action at that waypoint, with 0 as the last argument.
        var delay = CargoDelayCalculator.ComputeDelay(world, fleetId, stop.Id, 0);

        // Finite and positive: a delay the unload can run out, not an infinite one.
        Assert.True(double.IsFinite(delay) && delay > 0, $"delay {delay}");
    }

    [Fact]
    public void ARefuelConditionalOrderSendsTheFleetToItsColonyInItsOwnSystemNotToANearerPointInAnother()
    {
        var world = new World();
        var (fleetId, _) = FleetOfOneShipWithFuel(world, 400);
        // A bare entity serves as the race, owning both colonies.
        var race = world.CreateEntity().Id;
        // The own colony is at x=1000 in the home system; the other is at x=10 around another
        // star.
        var (home, ownColony, _) = ColoniesInTwoSystems(world, race);
        // Written through the reference, so the race and system changes land on the stored fleet.
        ref var fleet = ref world.GetEntity(fleetId)!.Get<FleetComponent>();
        fleet.RaceEntityId = race.Id;
        fleet.SystemEntityId = home.Id;
        ConditionalOrder(world, fleetId, AuroraStandingOrder.RefuelatColony, AuroraFleetCondition.FuelLessThan50);

        new ConditionalOrderEvaluatorSystem().Update(world, new GameTime(0, 1, 1));

        // The one route waypoint goes to the own colony, though the other one's x=10 lies nearer
        // in raw coordinates.
        Assert.Equal(ownColony.Id, RouteTargets(world, fleetId).Single());
    }

    [Fact]
    public void TheGasGiantWithSoriumAnd10mPopOrderPassesAGasGiantWithSoriumButNoPopulationWhileEarthHas10m()
    {
        var world = new World();
        // The star's id is also used as the fleet's SystemEntityId below, matching the parent its
        // bodies orbit.
        var sun = Body(world, EntityId.Invalid, CelestialType.Star, 0);
        // A planet at x=5 with 10m population, taking Earth's part.
        world.GetEntity(Body(world, sun, CelestialType.Planet, 5))!.Set(new PopulationComponent { Count = 10_000_000 });
        // The empty giant at x=10 is much nearer than the settled one at x=1000.
        var emptyGiant = Body(world, sun, CelestialType.GasGiant, 10);
        var settledGiant = Body(world, sun, CelestialType.GasGiant, 1000);
        world.GetEntity(settledGiant)!.Set(new PopulationComponent { Count = 10_000_000 });
        Sorium(world, emptyGiant);
        Sorium(world, settledGiant);

        var targets = MoveToOrderExecutionSystem.SelectTargets(world, new MoveToOrderExecutionSystem.Dispatch(
            EntityId.Invalid, new FleetComponent { SystemEntityId = sun.Id }, AuroraStandingOrder.MovetoGasGiantwithSorium10mPop));

        // The farther giant wins because it alone has population.
        Assert.Equal(settledGiant.Id, targets.Single().TargetBodyId);
    }

    [Fact]
    public void TheGasGiantWithSoriumOrderPicksOneInTheFleetsOwnSystemNotANearerPointInAnother()
    {
        var world = new World();
        var home = Body(world, EntityId.Invalid, CelestialType.Star, 0);
        var ownGiant = Body(world, home, CelestialType.GasGiant, 1000);
        Sorium(world, ownGiant);
        // A second star's giant at x=10, nearer in raw coordinates than the own giant at x=1000.
        Sorium(world, Body(world, Body(world, EntityId.Invalid, CelestialType.Star, 0), CelestialType.GasGiant, 10));

        var targets = MoveToOrderExecutionSystem.SelectTargets(world, new MoveToOrderExecutionSystem.Dispatch(
            EntityId.Invalid, new FleetComponent { SystemEntityId = home.Id }, AuroraStandingOrder.MovetoGasGiantwithSorium));

        // Only the giant in the fleet's own system is picked.
        Assert.Equal(ownGiant.Id, targets.Single().TargetBodyId);
    }

    [Fact]
    public void TheTerraformColonyOrderPicksAColonyInTheFleetsOwnSystemNotANearerPointInAnother()
    {
        var world = new World();
        var race = world.CreateEntity().Id;
        var (home, ownColony, nearerColony) = ColoniesInTwoSystems(world, race);
        // Both colonies are marked for auto-terraform, so only the system decides between them.
        foreach (var colony in new[] { ownColony, nearerColony })
            world.GetEntity(colony)!.Set(new TerraformTargetComponent { AutoTerraform = true });

        var targets = MoveToOrderExecutionSystem.SelectTargets(world, new MoveToOrderExecutionSystem.Dispatch(
            EntityId.Invalid, new FleetComponent { RaceEntityId = race.Id, SystemEntityId = home.Id }, AuroraStandingOrder.TerraformColony));

        // The own colony wins although the other is nearer in raw coordinates.
        Assert.Equal(ownColony.Id, targets.Single().TargetBodyId);
    }

    /// <summary>A body of that type at (x, 0), orbiting the parent when there is one; its id.</summary>
    private static EntityId Body(World world, EntityId parent, CelestialType type, float x)
    {
        // The body gets only an X position, a type and, unless the parent is EntityId.Invalid, an
        // OrbitComponent.
        var body = world.CreateEntity();
        body.Set(new CelestialBodyComponent { Type = type });
        body.Set(new PositionComponent { X = x });
        if (parent != EntityId.Invalid)
            body.Set(new OrbitComponent { Parent = parent });
        return body.Id;
    }

    /// <summary>
    /// Two colonies of the race: one far out in the home system, and one in another system whose
    /// per-system coordinates lie nearer.
    /// </summary>
    private static (EntityId Home, EntityId OwnColony, EntityId NearerColony) ColoniesInTwoSystems(World world, EntityId race)
    {
        // Two stars at x=0; each colony's OrbitComponent parent tells which system it is in.
        var home = Body(world, EntityId.Invalid, CelestialType.Star, 0);
        var ownColony = Body(world, home, CelestialType.Planet, 1000);
        var nearerColony = Body(world, Body(world, EntityId.Invalid, CelestialType.Star, 0), CelestialType.Planet, 10);
        foreach (var colony in new[] { ownColony, nearerColony })
            world.GetEntity(colony)!.Set(new ColonyComponent { OwnerRaceId = race });
        return (home, ownColony, nearerColony);
    }

    /// <summary>A Sorium deposit on the body, as the harvester finds it.</summary>
    private static void Sorium(World world, EntityId body)
        => world.CreateEntity().Set(new MineralDepositComponent
        {
            BodyId = body,
            MineralId = Torlavan4X.Core.Features.Industry.IndustryFeature.Templates?.GetResourceHandle("p4x.sorium") ?? -1,
            CurrentAmount = 1000
        });

    /// <summary>The target bodies of the fleet's route waypoints.</summary>
    private static List<long> RouteTargets(World world, EntityId fleetId)
    {
        // Waypoints with a negative OrderIndex are position markers, not route stops, so they are
        // left out.
        var targets = new List<long>();
        world.ForEach((EntityId _, ref FleetWaypoint waypoint) =>
        {
            if (waypoint.FleetEntityId == fleetId.Id && waypoint.OrderIndex >= 0)
                targets.Add(waypoint.SystemBodyEntityId);
        });
        return targets;
    }

    /// <summary>Gives the fleet selected in the naval window a movement order, as its movement panel does.</summary>
    private static async Task AddMovementOrderAsync(QuickStartSession session, long destination, int action)
    {
        // Location and action are set first; add_naval_movement_order then builds the waypoint
        // from them.
        await session.SendAsync("core.system_view.set_naval_movement_location", new { value = destination.ToString() });
        await session.SendAsync("core.system_view.set_naval_movement_action", new { value = action.ToString() });
        await session.SendAsync("core.system_view.add_naval_movement_order");
    }

    /// <summary>Makes Survey Squadron 1 a Sorium harvester with half its fuel, in orbit of the body, with Move to Gas Giant with Sorium; its id, that body and its fuel.</summary>
    private static async Task<(EntityId Fleet, long Body, Func<double> Fuel)> OrderHarvesterAtAsync(QuickStartSession session, string body)
    {
        // The squadron's ships and their shared class, read from the first ship.
        var fleetId = session.All<FleetComponent>().Single(f => f.Value.Name.ToString() == "Survey Squadron 1").Id;
        var ships = session.All<ShipFleetRef>().Where(s => s.Value.FleetEntityId == fleetId.Id).Select(s => s.Id).ToList();
        var classId = session.World.GetEntity(ships[0])!.Get<ShipClassRef>().ClassEntityId;
        // The class harvest rate and the halving of fuel are written on the game loop through
        // OnGameLoopAsync.
        await session.OnGameLoopAsync(w =>
        {
            w.GetEntity(new EntityId((int)classId, 0))!.Get<ShipClassStats>().SoriumHarvestRate = 1_000_000;
            ships.ForEach(s => w.GetEntity(s)!.Get<ShipResources>().Fuel /= 2);
        });
        // The teleport stage puts the fleet in orbit of the named body before the order is given.
        await Torlavan.Tests.Module.Session.SessionClient.StageAsync(session.Server, "teleport", new { id = fleetId.Id, body });
        await session.SendAsync("core.toggle_naval_organization");
        await session.SendAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = fleetId.Id });
        await session.SendAsync("core.system_view.select_naval_standing_catalog_order", new { value = ((int)AuroraStandingOrder.MovetoGasGiantwithSorium).ToString() });
        await session.SendAsync("core.system_view.add_naval_standing_order");
        // The body returned is the fleet's orbit after the teleport; the fuel function reads the
        // ships' fuel each time it is called.
        return (fleetId, session.World.GetEntity(fleetId)!.Get<FleetComponent>().OrbitBodyId, () => ships.Sum(s => session.World.GetEntity(s)!.Get<ShipResources>().Fuel));
    }

    /// <summary>Runs the clock at 3600x until the condition holds (for up to 30 s), then pauses.</summary>
    private static async Task RunAt3600UntilAsync(QuickStartSession session, Func<bool> done)
    {
        // 3600x is started through a stage call; the poll runs up to 300 times at 100 ms, about 30
        // s.
        await Torlavan.Tests.Module.Session.SessionClient.StageAsync(session.Server, "advance_time", new { speed = 3600 });
        for (var i = 0; i < 300 && !done(); i++)
            await Task.Delay(100);
        await session.SendAsync("core.speed_pause");
    }

    /// <summary>The game date as the event log shows it.</summary>
    private static string GameDate(QuickStartSession session)
        => new DateTime(Torlavan4X.Core.Features._Shared.GameTimeHelper.GetCurrentTicks(session.World)).ToString("yyyy-MM-dd HH:mm");

    /// <summary>Opens the event log screen and waits for its rows; returns the date of the one row of that type.</summary>
    private static async Task<string> EventLogDateAsync(QuickStartSession session, string type)
    {
        // Only messages after this count are searched, for up to 60 s, for a patch naming the
        // type.
        var since = session.Player.Count;
        await session.Player.SendCommandAsync("core.toggle_event_log");
        var rows = await session.Player.WaitForAsync("UI.Patch", p => p.GetRawText().Contains(type), since, TimeSpan.FromSeconds(60));
        // From that patch's event_log_grid Rows, the one row of the type; Single fails if it
        // appears twice or not at all.
        return rows.GetProperty("patches").EnumerateArray().Where(p => p.TryGetProperty("on_id", out var id) && id.GetString() == "event_log_grid" && p.GetProperty("setter").GetString() == "Rows")
            .SelectMany(p => p.GetProperty("value").EnumerateArray()).Single(r => r.GetProperty("type").GetString() == type).GetProperty("time").GetString()!;
    }

    /// <summary>Sends the fleet from Earth to Luna at 3600x and leaves it selected in the naval window, orbiting Luna; returns Earth's id.</summary>
    private static async Task<long> MoveToLunaAsync(QuickStartSession session, EntityId fleetId)
    {
        // Both ids are looked up by name through the server.
        var earth = (await Torlavan.Tests.Module.Session.SessionClient.LookupAsync(session.Server, "Earth"))[0].GetProperty("id").GetProperty("id").GetInt64();
        var luna = (await Torlavan.Tests.Module.Session.SessionClient.LookupAsync(session.Server, "Luna"))[0].GetProperty("id").GetProperty("id").GetInt64();
        await session.SendAsync("core.toggle_naval_organization");
        await session.SendAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = fleetId.Id });
        await AddMovementOrderAsync(session, luna, FleetWaypointActionType.MoveToSystemBody);
        // Done once the fleet orbits Luna; the assert below fails if the 30 s ran out first.
        await RunAt3600UntilAsync(session, () => session.World.GetEntity(fleetId)!.Get<FleetComponent>().OrbitBodyId == luna);
        Assert.Equal(luna, session.World.GetEntity(fleetId)!.Get<FleetComponent>().OrbitBodyId);
        return earth;
    }

    /// <summary>A fleet with one ship of a class holding 1000 fuel, its shields down.</summary>
    private static (EntityId Fleet, EntityId Ship) FleetOfOneShipWithFuel(World world, double fuel)
    {
        // The class's 1000 fuel capacity makes the fuel argument read as tenths of a percent: 400
        // is 40%.
        var fleet = world.CreateEntity();
        fleet.Set(new FleetComponent { Name = "Test Fleet" });
        var shipClass = world.CreateEntity();
        shipClass.Set(new ShipClass { ClassName = "Test Class" });
        shipClass.Set(new ShipClassStats { FuelCapacity = 1000 });
        var ship = world.CreateEntity();
        ship.Set(new ShipInstance { ShipName = "Test Ship" });
        ship.Set(new ShipFleetRef { FleetEntityId = fleet.Id.Id });
        // The ship points at its fleet and class by raw id through ShipFleetRef and ShipClassRef.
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

    /// <summary>
    /// Markers are the waypoints with a negative OrderIndex, made when a conditional order fires.
    /// </summary>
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

    /// <summary>The value the last naval organisation patch gives the widget's property.</summary>
    private static JsonElement NavalValue(QuickStartSession session, string elementId, string property)
        => session.Player.Received("UI.Patch").SelectMany(p => NavalPatches(p, elementId, property)).Last().GetProperty("value");

    /// <summary>The patches in one UI.Patch message that set the widget's property.</summary>
    private static IEnumerable<JsonElement> NavalPatches(JsonElement message, string elementId, string property)
        => (message.TryGetProperty("patches", out var patches) ? patches.EnumerateArray() : [])
            .Where(p => p.TryGetProperty("elementId", out var id) && id.GetString() == elementId && p.GetProperty("property").GetString() == property);

    /// <summary>
    /// Selects the fleet in the naval window and waits for the patch that lists its ships: the first
    /// answer to a command may come before it, the more so on a loaded machine or a cold server.
    /// </summary>
    private static async Task<List<JsonElement>> SelectFleetForItsShipRowsAsync(QuickStartSession session, EntityId fleetId)
    {
        // Ship rows of every naval_ship_list_grid Rows patch in one message.
        static IEnumerable<JsonElement> ShipRows(JsonElement message)
            => NavalPatches(message, "naval_ship_list_grid", "Rows").SelectMany(p => p.GetProperty("value").EnumerateArray());
        // Only messages after this count are searched, for up to 60 s, for a patch that lists
        // ships.
        var since = session.Player.Count;
        await session.Player.SendCommandAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = fleetId.Id });
        return ShipRows(await session.Player.WaitForAsync("UI.Patch", p => ShipRows(p).Any(), since, TimeSpan.FromSeconds(60))).ToList();
    }

    /// <summary>
    /// Rows of the last patch that set that grid's Rows.
    /// </summary>
    private static List<JsonElement> NavalRows(QuickStartSession session, string gridId) => NavalValue(session, gridId, "Rows").EnumerateArray().ToList();

    /// <summary>
    /// Each cell is an object whose Text holds the shown string.
    /// </summary>
    private static string? Cell(JsonElement row, string column) => row.GetProperty(column).GetProperty("Text").GetString();
}

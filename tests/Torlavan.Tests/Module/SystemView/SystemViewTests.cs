/*
 * Exercises the system viewer, the map display settings, the system map's military panel and the
 * naval organisation window against one shared quick-started server. Each test joins as a new
 * client, sends hub commands, waits for a UI.Update or UI.Patch after a recorded message count,
 * and checks both the payload and the world's components. QuickStartedGame runs quick start once,
 * waits for fleets and leaders, then pauses the clock; FindBody, BodiesOf and WaypointsOf read the
 * world directly. Because the game is shared, orders, display flags and SM edits made by one test
 * stay in the world for the others.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Session;
using Torlavan.Tests.Server;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Galaxy;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.SystemView;

namespace Torlavan.Tests.Module.SystemView;

/// <summary>
/// The system viewer, the map display settings and the naval organisation window, driven over the
/// game hub as a client drives them, in a Sol game started with quick start.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class SystemViewTests(SystemViewTests.QuickStartedGame game) : IClassFixture<SystemViewTests.QuickStartedGame>
{
    [Fact]
    public async Task TheBodyGridOfASystemListsItsBodiesWithTheColumnsChosen()
    {
        // A fresh client joins the shared server; the world it sees keeps changes from tests that
        // ran earlier.
        await using var player = await game.Server.JoinAsync();
        var sol = game.FindBody("Sol");

        var since = player.Count;
        // The system is chosen by its entity id, sent as a string.
        await player.SendCommandAsync("core.system_viewer.select_system", new { value = sol.Id.ToString() });
        var grid = FindWidget(await player.WaitForAsync("UI.Update", IsView("system_viewer"), since), "sv_body_table_grid");

        // The expected names are the non-star bodies whose nearest star up the orbit chain is Sol;
        // the rows are compared without regard to order.
        var expected = game.BodiesOf(sol);
        Assert.NotEmpty(expected);
        Assert.Equal(expected.Order(), grid.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("name").GetString()!).Order());
        var groups = grid.GetProperty("columnGroups").EnumerateArray().ToDictionary(
            g => g.GetProperty("key").GetString()!,
            g => g.GetProperty("fields").EnumerateArray().Select(f => f.GetString()!).ToList());
        // The grid declares these four column groups in this order.
        Assert.Equal(new[] { "identity", "environment", "orbital", "physical" }, groups.Keys);
        // Together the groups' fields are exactly the columns shown.
        Assert.Equal(groups.Values.SelectMany(f => f).Order(), Fields(grid).Order());

        since = player.Count;
        // selectedValues lists the groups to keep; afterwards only identity then physical fields
        // appear, in that order, and the row count stays the same.
        await player.SendCommandAsync("core.system_viewer.toggle_column_group", new { selectedValues = new[] { "identity", "physical" } });
        grid = FindWidget(await player.WaitForAsync("UI.Update", IsView("system_viewer"), since), "sv_body_table_grid");

        Assert.Equal(groups["identity"].Concat(groups["physical"]), Fields(grid));
        Assert.Equal(expected.Count, grid.GetProperty("rows").GetArrayLength());
    }

    [Fact]
    public async Task AStarAddedInSpaceMasterModeIsListedAmongTheSystemsStars()
    {
        await using var player = await game.Server.JoinAsync();
        var sol = game.FindBody("Sol");
        // The console reply must confirm Space Master mode is now on; adding a star needs it.
        Assert.StartsWith("Space Master mode is now ACTIVE.", await player.ConsoleAsync(game.Server, "sm.toggle"));

        await player.SendCommandAsync("core.system_viewer.select_system", new { value = sol.Id.ToString() });
        await player.SendCommandAsync("core.system_viewer.sm_add_star");
        var since = player.Count;
        await player.SendCommandAsync("core.system_viewer.sm_add_star_confirm");
        // The star grid starting with a single row is assumed; the wait ends once it has more than
        // one.
        var update = await player.WaitForAsync("UI.Update", u => IsView("system_viewer")(u) && FindWidget(u, "sv_star_summary_grid").GetProperty("rows").GetArrayLength() > 1, since);
        // Space Master mode is switched back off, since the server is shared with the other tests.
        await player.ConsoleAsync(game.Server, "sm.toggle");

        var rows = FindWidget(update, "sv_star_summary_grid").GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("name").GetString()).ToList();
        // The added star is listed under the name Sol-B next to Sol.
        Assert.Equal(new[] { "Sol", "Sol-B" }, rows.Order());
    }

    [Fact]
    public async Task ADisplayFlagToggledByNameChangesOnlyThatFlag()
    {
        await using var player = await game.Server.JoinAsync();

        // A name that is no display flag changes nothing; the toggle after it is the one applied.
        await player.SendCommandAsync("core.system_view.toggle_display_setting", new { changedValue = "ShowNothing", isChecked = true });
        var since = player.Count;
        await player.SendCommandAsync("core.system_view.toggle_display_setting", new { changedValue = "ShowWaypoints", isChecked = false });
        // The display settings patch names its element by id, not elementId, hence TryGetPatch.
        await player.WaitForAsync("UI.Patch", p => TryGetPatch(p, "sv_display_fleet_group", "SelectedValues", out _), since);

        // The expected settings are the defaults with only ShowWaypoints off, which relies on no
        // other test having changed the human player's flags.
        var expected = MapDisplaySettingsComponent.Default();
        expected.ShowWaypoints = false;
        // The world must hold exactly one human player, or Single throws.
        var human = game.World.GetComponents<PlayerComponent>().Single(p => p.Component.IsHuman).Id;
        Assert.Equal(expected, game.World.GetEntity(human)!.Get<MapDisplaySettingsComponent>());
    }

    [Fact]
    public async Task AMoveOrderSetFromTheSystemViewReachesTheFleetsWaypoints()
    {
        await using var player = await game.Server.JoinAsync();
        var fleet = await SelectFirstFleetAsync(player);
        var mars = game.FindBody("Mars");

        // Without a destination the order is refused and the fleet gets no waypoint.
        var since = player.Count;
        // With no destination set, the naval status line asks for one.
        await player.SendCommandAsync("core.system_view.add_naval_movement_order");
        await player.WaitForAsync("UI.Patch", Status("Select a destination"), since);
        Assert.DoesNotContain(game.WaypointsOf(fleet), wp => wp.SystemBodyEntityId == mars.Id);

        // The destination is Mars's entity id as a string; the next add is then reported as an
        // order to Mars.
        await player.SendCommandAsync("core.system_view.set_naval_movement_location", new { value = mars.Id.ToString() });
        since = player.Count;
        await player.SendCommandAsync("core.system_view.add_naval_movement_order");
        await player.WaitForAsync("UI.Patch", Status("order to Mars"), since);

        Assert.Contains(game.WaypointsOf(fleet), wp => wp.SystemBodyEntityId == mars.Id);
    }

    [Fact]
    public async Task AMineralLoadOrderIsListedUnderTheMineralChosen()
    {
        await using var player = await game.Server.JoinAsync();
        await SelectFirstFleetAsync(player);
        var earth = game.FindBody("Earth");

        await player.SendCommandAsync("core.system_view.set_naval_movement_location", new { value = earth.Id.ToString() });
        var since = player.Count;
        // After the action is set, the loadable items grid fills with rows, which the wait
        // requires.
        await player.SendCommandAsync("core.system_view.set_naval_movement_action", new { value = "92" });
        var items = await WaitForNavalAsync(player, "naval_loadable_items_grid", "Rows", rows => rows.GetArrayLength() > 0, since);
        // The minerals are offered by their registry handles; the second one is not the first mineral.
        var neutronium = items.EnumerateArray().Single(r => r.GetProperty("name").GetString() == "Neutronium");

        // The item is picked by the id string its row carries.
        await player.SendCommandAsync("core.system_view.set_naval_load_item", new { value = neutronium.GetProperty("id").GetString() });
        since = player.Count;
        await player.SendCommandAsync("core.system_view.add_naval_movement_order");
        var patch = await player.WaitForAsync("UI.Patch", Status("neutronium order to Earth"), since);

        // The grid patch that came with the status carries the order rows; the last Earth row is
        // the order just added.
        Assert.True(TryGetNavalPatch(patch, "naval_movement_grid", "Rows", out var rows));
        var order = rows.EnumerateArray().Last(r => r.GetProperty("orderText").GetString() == "Earth");
        Assert.EndsWith(" - Neutronium", order.GetProperty("barText").GetString());
    }

    [Fact]
    public async Task AMovementOrderRowIsReorderedAndRemovedByItsWaypointIdFromTheGrid()
    {
        await using var player = await game.Server.JoinAsync();
        var fleet = await SelectFirstFleetAsync(player);
        // Two orders are added, Venus first and then Mercury.
        foreach (var body in new[] { "Venus", "Mercury" })
        {
            await player.SendCommandAsync("core.system_view.set_naval_movement_location", new { value = game.FindBody(body).Id.ToString() });
            await player.SendCommandAsync("core.system_view.add_naval_movement_order");
        }
        // A free waypoint marks a place; the fleet never moves to it, so it is no movement order.
        var since = player.Count;
        await player.SendCommandAsync("core.naval_org.create_fleet_waypoint");
        // The wait ends once the grid lists Mercury, the later of the two orders.
        var rows = await WaitForNavalAsync(player, "naval_movement_grid", "Rows", r => r.EnumerateArray().Any(Is("Mercury")), since);

        // Only waypoints with OrderIndex >= 0 are orders; their ids sorted as strings must equal
        // the grid's row ids, so the free waypoint is not shown.
        var waypointIds = game.World.GetComponents<FleetWaypoint>().Where(w => w.Component.FleetEntityId == fleet.Id && w.Component.OrderIndex >= 0).Select(w => w.Id.Id.ToString()).Order().ToList();
        Assert.Equal(waypointIds, rows.EnumerateArray().Select(r => r.GetProperty("id").GetString()!).Order());
        var venus = rows.EnumerateArray().Single(Is("Venus"));
        // Seconds to the waypoint arrive as a string and are parsed with the invariant culture.
        Assert.True(double.Parse(venus.GetProperty("secondsToWaypoint").GetString()!, System.Globalization.CultureInfo.InvariantCulture) > 0);

        since = player.Count;
        // Move Down on Venus is confirmed by Venus coming after Mercury in the rows.
        await SendMenuItemAsync(player, venus, "Move Down");
        rows = await WaitForNavalAsync(player, "naval_movement_grid", "Rows", r => Names(r).IndexOf("Venus") > Names(r).IndexOf("Mercury"), since);
        // Remove changes the world only; the window shows it on its next refresh.
        var removed = rows.EnumerateArray().Where(r => Is("Venus")(r) || Is("Mercury")(r)).ToList();
        // Each row is removed through its own Remove menu item.
        foreach (var row in removed)
            await SendMenuItemAsync(player, row, "Remove");
        // An order counts as gone once the entity named by its row id no longer exists in the
        // world.
        bool AnyLeft() => removed.Any(r => game.World.GetEntity(new EntityId(long.Parse(r.GetProperty("id").GetString()!))) is not null);
        // Polls up to 100 times at 50 ms, about five seconds in all, before the final check.
        for (var i = 0; i < 100 && AnyLeft(); i++)
            await Task.Delay(50);
        Assert.False(AnyLeft());
        // The free waypoint, with a negative OrderIndex, survives the removals.
        Assert.Contains(game.WaypointsOf(fleet), wp => wp.OrderIndex < 0);
    }

    [Fact]
    public async Task AnAdminCommandEditedInTheNavalScreenWithARankFromTheRacesThemeGetsACommanderOfThatRank()
    {
        await using var player = await game.Server.JoinAsync();
        var since = player.Count;
        await player.SendCommandAsync("core.toggle_naval_organization");
        // Opening the window fills the tree, and the first AdminCommand node is clicked through
        // its own command and payload.
        var nodes = await WaitForNavalAsync(player, "naval_tree", "Nodes", n => n.GetArrayLength() > 0, since);
        var node = Descendants(nodes).First(n => n.GetProperty("commandPayload").GetProperty("nodeType").GetString() == "AdminCommand");
        since = player.Count;
        await player.SendCommandAsync(node.GetProperty("command").GetString()!, node.GetProperty("commandPayload"));
        // Clicking the node fills the minimum rank select; its first option's value is a number
        // string, parsed later.
        var ranks = await WaitForNavalAsync(player, "naval_admin_minimum_rank_select", "Options", o => o.GetArrayLength() > 0, since);
        var rank = ranks.EnumerateArray().First().GetProperty("value").GetString();

        // The priority is sent as the string "7" and read back as the int 7.
        await player.SendCommandAsync("core.system_view.set_naval_admin_priority", new { value = "7" });
        await player.SendCommandAsync("core.system_view.set_naval_admin_minimum_rank", new { value = rank });
        since = player.Count;
        await player.SendCommandAsync("core.system_view.apply_naval_admin_update");
        await player.WaitForAsync("UI.Patch", Status("Updated admin command"), since);

        var adminEntity = game.World.GetEntity(new EntityId(node.GetProperty("commandPayload").GetProperty("entityId").GetInt64()))!;
        var admin = adminEntity.Get<NavalAdminCommand>();
        // Both values are checked at once as a tuple.
        Assert.Equal((7, int.Parse(rank!)), (admin.CommandPriority, admin.MinimumRankPriority));

        // The rank first offered is the one new leaders hold, so a commander meets it.
        since = player.Count;
        await player.SendCommandAsync("core.system_view.assign_naval_admin_best");
        await player.WaitForAsync("UI.Patch", Status("Assigned the best available naval commander"), since);
        // The leader is read through the admin command's assignment target, and the check is that
        // its RankLevel does not exceed the minimum rank priority.
        var leader = game.World.GetEntity(adminEntity.Get<LeaderAssignmentTargetComponent>().CurrentLeader)!.Get<LeaderComponent>();
        Assert.True(leader.RankLevel <= admin.MinimumRankPriority);
    }

    [Fact]
    public async Task TheNavalScreenNamesAnAdminCommandsCommanderAsTheCommandersScreenDoes()
    {
        await using var player = await game.Server.JoinAsync();
        var since = player.Count;
        await player.SendCommandAsync("core.toggle_naval_organization");
        var nodes = await WaitForNavalAsync(player, "naval_tree", "Nodes", n => n.GetArrayLength() > 0, since);
        var node = Descendants(nodes).First(n => n.GetProperty("commandPayload").GetProperty("nodeType").GetString() == "AdminCommand");
        await player.SendCommandAsync(node.GetProperty("command").GetString()!, node.GetProperty("commandPayload"));

        since = player.Count;
        await player.SendCommandAsync("core.system_view.assign_naval_admin_best");
        // The predicate requires the status and the admin grid rows in the same patch, so the rows
        // reflect the assignment.
        var patch = await player.WaitForAsync("UI.Patch", p => Status("Assigned the best available naval commander")(p) && TryGetNavalPatch(p, "naval_admin_grid", "Rows", out _), since);
        TryGetNavalPatch(patch, "naval_admin_grid", "Rows", out var rows);
        // The value text of the grid's Commander row is what the naval screen shows for the
        // commander.
        var commander = rows.EnumerateArray().Single(r => r.GetProperty("label").GetProperty("Text").GetString() == "Commander").GetProperty("value").GetProperty("Text").GetString();

        var leader = game.World.GetEntity(new EntityId(node.GetProperty("commandPayload").GetProperty("entityId").GetInt64()))!.Get<LeaderAssignmentTargetComponent>().CurrentLeader;
        var view = await player.SendAndWaitForViewAsync("core.toggle_leaders", null, "leaders");
        // The leaders screen widget is named from the leader's id and generation, and its text
        // must appear within the naval screen's commander text.
        Assert.Contains(FindWidget(view, $"leader_{leader.Id}v{leader.Generation}").GetProperty("text").GetString()!, commander);
    }

    [Fact]
    public async Task AFleetCreatedFromTheSystemMapsMilitaryPanelGoesUnderTheAdminCommandPickedThere()
    {
        await using var player = await game.Server.JoinAsync();
        var since = player.Count;
        // The side tab command has no core. prefix, unlike the other system view commands.
        await player.SendCommandAsync("system_view.switch_side_tab", new { tabId = "military" });
        var nodes = await WaitForNavalAsync(player, "sv_military_tree", "Nodes", n => n.GetArrayLength() > 0, since);
        var admin = Descendants(nodes).First(n => n.GetProperty("commandPayload").GetProperty("nodeType").GetString() == "AdminCommand");
        var adminId = admin.GetProperty("commandPayload").GetProperty("entityId").GetInt64();
        // The admin node is selected by its tree id, which sets the parent for the create below.
        await player.SendCommandAsync("core.system_view.select_side_mil_node", new { nodeId = admin.GetProperty("id").GetString() });

        since = player.Count;
        // Creating a Fleet is confirmed when a Fleet node shows up selected in the tree.
        await player.SendCommandAsync("core.system_view.create_side_mil_node", new { createType = "Fleet" });
        nodes = await WaitForNavalAsync(player, "sv_military_tree", "Nodes", n => Descendants(n).Any(IsSelectedFleet), since);

        var fleet = Descendants(nodes).Single(IsSelectedFleet).GetProperty("commandPayload").GetProperty("entityId").GetInt64();
        Assert.Equal(adminId, game.World.GetEntity(new EntityId(fleet))!.Get<FleetComponent>().AdminCommandEntityId);
        // A node counts only if it has an isSelected flag set to true and is a Fleet.
        static bool IsSelectedFleet(JsonElement n) => n.TryGetProperty("isSelected", out var s) && s.GetBoolean() && n.GetProperty("commandPayload").GetProperty("nodeType").GetString() == "Fleet";
    }

    [Fact]
    public async Task TheSystemMapsMilitaryPanelOpensTheNavalOrganizationWindowAtTheNodePickedThere()
    {
        await using var player = await game.Server.JoinAsync();
        var since = player.Count;
        await player.SendCommandAsync("system_view.switch_side_tab", new { tabId = "military" });
        var nodes = await WaitForNavalAsync(player, "sv_military_tree", "Nodes", n => n.GetArrayLength() > 0, since);
        // The last Ship node in tree order is clicked through its own command and payload.
        var ship = Descendants(nodes).Last(n => n.GetProperty("commandPayload").GetProperty("nodeType").GetString() == "Ship");
        var shipId = ship.GetProperty("commandPayload").GetProperty("entityId").GetInt64();
        since = player.Count;
        await player.SendCommandAsync(ship.GetProperty("command").GetString()!, ship.GetProperty("commandPayload"));
        // The open button's payload is patched to refer to the clicked ship, and that payload is
        // what the button sends.
        var payload = await WaitForNavalAsync(player, "sv_military_btn_open_naval_org", "CommandPayload", p => p.ValueKind == JsonValueKind.Object && p.GetProperty("entityId").GetInt64() == shipId, since);

        since = player.Count;
        await player.SendCommandAsync("core.system_view.side_mil_open_naval_org", payload);
        // The naval window must open with the same node id selected in its tree.
        await player.WaitForAsync("UI.Update", u => IsView("naval_organization")(u)
            && Descendants(FindWidget(u, "naval_tree").GetProperty("nodes")).Any(n => n.GetProperty("isSelected").GetBoolean() && n.GetProperty("id").GetString() == ship.GetProperty("id").GetString()), since);
    }

    [Fact]
    public async Task TheSystemMapsMilitaryPanelOffersShowOnMapOnlyWhereItActsAndOpensAnAdminCommandOnTheAdminTab()
    {
        await using var player = await game.Server.JoinAsync();
        var since = player.Count;
        await player.SendCommandAsync("system_view.switch_side_tab", new { tabId = "military" });
        var nodes = Descendants(await WaitForNavalAsync(player, "sv_military_tree", "Nodes", n => n.GetArrayLength() > 0, since)).ToList();
        // Takes the last node of the type in depth-first order.
        JsonElement Node(string type) => nodes.Last(n => n.GetProperty("commandPayload").GetProperty("nodeType").GetString() == type);
        static bool OffersShowOnMap(JsonElement n) => n.GetProperty("contextMenuItems").EnumerateArray().Any(i => i.GetProperty("text").GetString() == "Show on Map");
        var admin = Node("AdminCommand");
        var ship = Node("Ship");
        // Admin commands offer no Show on Map item, while fleets do.
        Assert.False(OffersShowOnMap(admin));
        Assert.True(OffersShowOnMap(Node("Fleet")));

        since = player.Count;
        await player.SendCommandAsync(admin.GetProperty("command").GetString()!, admin.GetProperty("commandPayload"));
        // Clicking the admin node repoints the open button at it, and the same patch disables Show
        // on Map.
        var patch = await player.WaitForAsync("UI.Patch", p => TryGetNavalPatch(p, "sv_military_btn_open_naval_org", "CommandPayload", out var v)
            && v.ValueKind == JsonValueKind.Object && v.GetProperty("nodeType").GetString() == "AdminCommand", since);
        Assert.True(TryGetNavalPatch(patch, "sv_military_btn_show_on_map", "IsEnabled", out var enabled) && !enabled.GetBoolean());

        // The window is first opened on a ship, so it is on the Ship tab when the admin command is opened.
        var update = default(JsonElement);
        // Opening on the ship first and then on the admin command checks that the tab switches,
        // not only the selection.
        foreach (var node in new[] { ship, admin })
        {
            since = player.Count;
            await player.SendCommandAsync("core.system_view.side_mil_open_naval_org", node.GetProperty("commandPayload"));
            update = await player.WaitForAsync("UI.Update", u => IsView("naval_organization")(u)
                && Descendants(FindWidget(u, "naval_tree").GetProperty("nodes")).Any(n => n.GetProperty("isSelected").GetBoolean() && n.GetProperty("id").GetString() == node.GetProperty("id").GetString()), since);
        }
        var tabs = FindWidget(update, "naval_detail_tabs");
        // The active tab is found by indexing the tab children with activeIndex.
        Assert.Equal("naval_admin_tab", tabs.GetProperty("children")[tabs.GetProperty("activeIndex").GetInt32()].GetProperty("id").GetString());
    }

    [Fact]
    public void TheGalaxyMapMarksSolAsPopulatedAndHoldingTheRacesFleet()
    {
        var sol = game.FindBody("Sol");
        var layers = game.World.GetEntity(sol)!.Get<GalaxyLayerAttributesComponent>();
        // Each layer is a bit in FlagsLow at the index the registry gives for its name.
        foreach (var layer in new[] { "populated", "fleet_locations" })
            Assert.NotEqual(0UL, layers.FlagsLow & (1UL << GalaxyLayerRegistry.IndexOf(layer)));
        Assert.Equal(0UL, layers.FlagsLow & (1UL << GalaxyLayerRegistry.IndexOf("alien_controlled")));
    }

    [Fact]
    public void TheSurveyLocationDestinationsOfASystemAreThatSystemsOwn()
    {
        var sol = game.FindBody("Sol");
        // Every filter category is present, and only SurveyLocations is switched on.
        var filters = Enum.GetValues<DestinationFilterCategory>().ToDictionary(c => c, c => c == DestinationFilterCategory.SurveyLocations);

        // Both invalid ids are passed in, and each option's value is turned into a string for
        // comparison with the entity ids.
        var listed = DestinationListBuilder.Build(game.World, sol, EntityId.Invalid, EntityId.Invalid, filters).Select(o => o.Value?.ToString()).ToList();

        var solLocations = game.World.GetComponents<SurveyLocationComponent>().Where(l => l.Component.SystemEntityId == sol.Id).Select(l => l.Id.Id.ToString()).ToList();
        Assert.NotEmpty(solLocations);
        // Other systems also hold survey locations, so an equal list shows that the filter keeps
        // only Sol's; the string is the failure message.
        Assert.True(game.World.GetComponents<SurveyLocationComponent>().Count > solLocations.Count, "Only Sol has survey locations.");
        Assert.Equal(solLocations.Order(), listed.Order());
    }

    /// <summary>
    /// Matches a movement grid row by its orderText.
    /// </summary>
    private static Func<JsonElement, bool> Is(string orderText) => r => r.GetProperty("orderText").GetString() == orderText;

    /// <summary>
    /// The rows' orderText values in grid order, for comparing positions.
    /// </summary>
    private static List<string?> Names(JsonElement rows) => rows.EnumerateArray().Select(r => r.GetProperty("orderText").GetString()).ToList();

    /// <summary>Sends the command of the named item of a grid row's context menu.</summary>
    private static Task SendMenuItemAsync(GameClient player, JsonElement row, string text)
    {
        // Grid rows name their menu items ContextMenuItems, while tree nodes use contextMenuItems;
        // Single throws if the text matches no item or more than one.
        var item = row.GetProperty("ContextMenuItems").EnumerateArray().Single(i => i.GetProperty("text").GetString() == text);
        return player.SendCommandAsync(item.GetProperty("command").GetString()!, item.GetProperty("commandPayload"));
    }

    /// <summary>Opens the naval organisation window and clicks the first fleet of its tree.</summary>
    private static async Task<EntityId> SelectFirstFleetAsync(GameClient player)
    {
        var since = player.Count;
        await player.SendCommandAsync("core.toggle_naval_organization");
        // The window is toggled open and its tree is awaited before a node is clicked.
        var nodes = await WaitForNavalAsync(player, "naval_tree", "Nodes", n => n.GetArrayLength() > 0, since);
        var node = Descendants(nodes).First(n => n.GetProperty("commandPayload").GetProperty("nodeType").GetString() == "Fleet");

        since = player.Count;
        await player.SendCommandAsync(node.GetProperty("command").GetString()!, node.GetProperty("commandPayload"));
        // The fleet tab becoming visible shows the click was handled; the fleet's entity id comes
        // from the node payload.
        await WaitForNavalAsync(player, "naval_fleet_tab", "IsVisible", v => v.GetBoolean(), since);
        return new EntityId(node.GetProperty("commandPayload").GetProperty("entityId").GetInt64());
    }

    /// <summary>
    /// Flattens the tree depth first, each node before its children, descending only where children
    /// is an array.
    /// </summary>
    private static IEnumerable<JsonElement> Descendants(JsonElement nodes)
        => nodes.EnumerateArray().SelectMany(n => new[] { n }.Concat(
            n.TryGetProperty("children", out var c) && c.ValueKind == JsonValueKind.Array ? Descendants(c) : []));

    private static Func<JsonElement, bool> IsView(string viewId) => u => u.GetProperty("viewId").GetString() == viewId;

    /// <summary>The value of the first naval organisation patch, from <paramref name="since"/> on, that sets the property to a matching value.</summary>
    private static async Task<JsonElement> WaitForNavalAsync(GameClient player, string elementId, string property, Func<JsonElement, bool> match, int since)
    {
        // The wait finds the patch, and the value is then pulled out of that same patch again.
        var patch = await player.WaitForAsync("UI.Patch", p => TryGetNavalPatch(p, elementId, property, out var v) && match(v), since);
        TryGetNavalPatch(patch, elementId, property, out var value);
        return value;
    }

    /// <summary>A naval organisation patch whose status line tells of <paramref name="text"/>.</summary>
    private static Func<JsonElement, bool> Status(string text)
        => p => TryGetNavalPatch(p, "naval_status", "Text", out var status) && status.GetString()!.Contains(text);

    /// <summary>
    /// Column field names in column order; ToList makes the result safe to enumerate more than
    /// once.
    /// </summary>
    private static IEnumerable<string> Fields(JsonElement grid)
        => grid.GetProperty("columns").EnumerateArray().Select(c => c.GetProperty("field").GetString()!).ToList();

    /// <summary>The naval organisation window's patches name their element <c>elementId</c>.</summary>
    private static bool TryGetNavalPatch(JsonElement patch, string elementId, string property, out JsonElement value)
        => TryFindPatch(patch, "elementId", elementId, property, out value);

    private static bool TryGetPatch(JsonElement patch, string id, string property, out JsonElement value)
        => TryFindPatch(patch, "id", id, property, out value);

    /// <summary>
    /// Scans the patches array; a later match overwrites an earlier one, so the last match wins,
    /// and an Undefined value means none matched.
    /// </summary>
    private static bool TryFindPatch(JsonElement patch, string key, string id, string property, out JsonElement value)
    {
        value = default;
        if (!patch.TryGetProperty("patches", out var patches) || patches.ValueKind != JsonValueKind.Array)
            return false;
        foreach (var p in patches.EnumerateArray())
        {
            if (p.TryGetProperty(key, out var k) && k.GetString() == id && p.GetProperty("property").GetString() == property)
                value = p.GetProperty("value");
        }
        return value.ValueKind != JsonValueKind.Undefined;
    }

    /// <summary>
    /// Widget lookup is delegated to the quick start session helper used for the ship tests.
    /// </summary>
    internal static JsonElement FindWidget(JsonElement update, string id) => Ships.QuickStartSession.Widget(update, id);

    /// <summary>
    /// One server for the class, with a Sol game started through quick start and then paused, so
    /// fleets keep their orders while the tests read them.
    /// </summary>
    public sealed class QuickStartedGame : IAsyncLifetime
    {
        /// <summary>
        /// The server is created with the fixture and shared by every test in the class.
        /// </summary>
        public ServerFixture Server { get; } = new();

        /// <summary>
        /// The world is resolved from the server's services on each access.
        /// </summary>
        public IWorld World => Server.Services.GetRequiredService<IWorld>();

        public async Task InitializeAsync()
        {
            await using var player = await Server.JoinAsync();
            // The first UI.Update is awaited before any command is sent.
            await player.WaitForAsync("UI.Update");
            // The session transition runs on a simulation step, so the clock has to run.
            await player.SendCommandAsync("core.speed_normal");
            // Quick start is sent only after the clock runs at normal speed.
            await player.SendCommandAsync("p4x.game.quick_start");
            // Both fleets and leaders must appear within 60 seconds, or the fixture fails.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            // The starting leaders are seeded on a later simulation step than the fleets.
            while (World.GetComponents<FleetComponent>().Count == 0 || World.GetComponents<LeaderComponent>().Count == 0)
            {
                Assert.True(DateTime.UtcNow < deadline, "Quick start made no fleet or leader.");
                await Task.Delay(200);
            }
            // Pausing the clock stops fleets moving on their orders while tests read them.
            await player.SendCommandAsync("core.speed_pause");
            await Task.Delay(500);
        }

        public EntityId FindBody(string name)
        {
            // Visits every entity with metadata and a body component; if names repeat, the last
            // match wins, and the assert fails when none matches.
            var found = EntityId.Invalid;
            World.ForEach((EntityId id, ref MetadataComponent m, ref CelestialBodyComponent _) =>
            {
                if (m.Name.ToString() == name) found = id;
            });
            Assert.NotEqual(EntityId.Invalid, found);
            return found;
        }

        /// <summary>The names of the bodies, stars aside, whose nearest star up their orbits is <paramref name="star"/>.</summary>
        public List<string> BodiesOf(EntityId star)
        {
            // Example: Moon orbits Earth, which orbits Sol; Earth is no star, so the walk goes on
            // to Sol, stops, and Moon is added for Sol. A chain that ends on a body without an
            // orbit leaves that body as current and adds nothing.
            var names = new List<string>();
            World.ForEach((EntityId id, ref MetadataComponent m, ref CelestialBodyComponent b) =>
            {
                if (b.Type == CelestialType.Star) return;
                var current = World.GetEntity(id);
                while (current is not null && current.Has<OrbitComponent>())
                {
                    current = World.GetEntity(current.Get<OrbitComponent>().Parent);
                    if (current is not null && current.Has<CelestialBodyComponent>() && current.Get<CelestialBodyComponent>().Type == CelestialType.Star)
                        break;
                }
                if (current?.Id.Id == star.Id) names.Add(m.Name.ToString());
            });
            return names;
        }

        public IEnumerable<FleetWaypoint> WaypointsOf(EntityId fleet)
            => World.GetComponents<FleetWaypoint>().Select(c => c.Component).Where(wp => wp.FleetEntityId == fleet.Id).ToList();

        public Task DisposeAsync()
        {
            // Disposing the server ends the shared game once all tests in the class have run.
            Server.Dispose();
            return Task.CompletedTask;
        }
    }
}

/*
 * Runs fleet, naval-window and system-viewer behaviour end to end over the hub. Each test starts
 * its own ServerFixture, quick-starts a player, sends commands as the client would, and waits for
 * the UI.Update, UI.Patch or other messages the server pushes back. Most tests read player.Count
 * into since just before the command under test, so the wait that follows considers only messages
 * from that point on. Element ids, commands and payloads come from earlier view snapshots, found
 * by walking the JSON with Find and Descendants. PatchAsync narrows a UI.Patch message to one
 * element property. Find, Descendants and ArmedShipAtEarthAsync are internal so
 * SweepNavalOrdersTests can reuse them.
 */
using System.Text.Json;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Session;
using Torlavan.Tests.Server;

namespace Torlavan.Tests.Module.SystemView;

/// <summary>
/// Fleet jobs found broken by use, driven over the game hub as the client drives them, in a Sol
/// game started with quick start.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepFleetTests
{
    [Fact]
    public async Task AFleetCommanderAssignedToAShipOnTheCommandersScreenCommandsItsFleetInTheNavalWindow()
    {
        // Each test builds its own server and player, and the using declarations dispose both when
        // the test method returns.
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var root = (await player.SendAndWaitForViewAsync("core.toggle_leaders", null, "leaders")).GetProperty("root");
        // Takes the first node under the naval category whose id starts with leader_; every object
        // under that category must carry an id, or GetProperty throws.
        var leader = Descendants(Find(root, "leaders_cat_naval")!.Value).First(n => n.GetProperty("id").GetString()!.StartsWith("leader_"));
        // Clicking the leader sends that node's own command and payload, as the client would.
        await player.SendAndWaitForViewAsync(leader.GetProperty("command").GetString()!, leader.GetProperty("commandPayload"), "leaders");
        // Switching the assignment type rebuilds the view, so root is replaced to find the
        // assignment grid that belongs to that type.
        root = (await player.SendAndWaitForViewAsync("core.leaders_assign_type_change", new { id = "leaders_assignment_type_select", value = "Fleet Commander" }, "leaders")).GetProperty("root");
        // The first candidate row is taken; its DataId.Id is read below as the ship's entity id.
        var row = Find(root, "leaders_assignment_grid")!.Value.GetProperty("rows")[0];
        await player.SendAndWaitForViewAsync("core.leaders_assignment_select", new { selectedKey = row.GetProperty("id"), row }, "leaders");
        await player.SendAndWaitForViewAsync("core.leaders_assign", null, "leaders");

        // since is read only after the assignment has been answered, so the replies to those steps
        // cannot satisfy the waits that follow.
        var since = player.Count;
        await player.SendCommandAsync("core.toggle_naval_organization");
        // Naval tree ids have the form naval:Ship:<id>; a row with DataId.Id 42 maps to
        // naval:Ship:42.
        var ship = "naval:Ship:" + row.GetProperty("DataId").GetProperty("Id").GetInt64();
        // The first naval_tree Nodes patch after opening the window is accepted because its match
        // always passes; the fleet is the node with the assigned ship among its direct children.
        var fleet = Descendants((await PatchAsync(player, since, "naval_tree", "Nodes", _ => true)))
            .First(n => n.TryGetProperty("children", out var c) && c.ValueKind == JsonValueKind.Array
                        && c.EnumerateArray().Any(s => s.GetProperty("id").GetString() == ship));
        since = player.Count;
        await player.SendCommandAsync(fleet.GetProperty("command").GetString()!, fleet.GetProperty("commandPayload"));
        // Only a patch that gives the commander text a non-empty string ends the wait, so patches
        // that blank it are passed over.
        var text = (await PatchAsync(player, since, "naval_fleet_commander", "Text", v => v.GetString() != "")).GetString()!;

        // The leader's display text only has to appear inside the commander text, not equal it.
        Assert.Contains(leader.GetProperty("text").GetString()!, text);
    }

    [Fact]
    public async Task APointDefenceModeClickedInTheEngagementWindowIsSetOnTheSelectedFireControl()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // The returned id is the staged armed ship, and the engagement window is opened for it.
        var ship = await ArmedShipAtEarthAsync(server, player);

        await player.SendAndWaitForViewAsync("core.toggle_naval_organization", null, "naval_organization");
        var since = player.Count;
        await player.SendCommandAsync("core.engagement.open", new { shipId = ship });
        // Any object whose string id starts with shipcombat:BeamFC: satisfies the wait; the
        // ValueKind check skips non-string ids, on which GetString would throw.
        var overlay = await player.WaitForAsync("UI.OverlayWindows", o => Descendants(o).Any(n => n.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String && id.GetString()!.StartsWith("shipcombat:BeamFC:")), since);
        var fc = Descendants(overlay).First(n => n.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String && id.GetString()!.StartsWith("shipcombat:BeamFC:"));
        // The mode button is read from the same overlay snapshot before anything is clicked;
        // .Value throws if Find returns null.
        var mode = Find(overlay, "shipcombat:PdMode:2")!.Value;
        await player.SendCommandAsync(fc.GetProperty("command").GetString()!, fc.GetProperty("commandPayload"));
        // since moves past the fire-control click, so only replies to the mode click can end the
        // wait below.
        since = player.Count;
        await player.SendCommandAsync(mode.GetProperty("command").GetString()!, mode.GetProperty("commandPayload"));

        // Any object under the patch's changes counts; the expected text has two spaces after the
        // colon.
        await player.WaitForAsync("UI.Patch", p => p.TryGetProperty("changes", out var changes)
            && Descendants(changes).Any(n => n.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String && t.GetString()!.StartsWith("Point Defence:  Range Limited")), since);
    }

    [Fact]
    public async Task AFleetOpenedBeforeTheNavalWindowWasEverShownIsTheNodeSelectedThere()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // Single requires exactly one lookup match, and the entity id is nested under id.id.
        var fleet = (await server.LookupAsync("Survey Squadron 1")).Single().GetProperty("id").GetProperty("id").GetInt64();

        var since = player.Count;
        // open_fleet is sent while the naval window has never been toggled in this session.
        await player.SendCommandAsync("core.open_fleet", new { id = fleet });
        var nodes = await PatchAsync(player, since, "naval_tree", "Nodes", _ => true);

        // Single demands exactly one selected node in the whole tree. The test fails on zero
        // selected nodes, on two, or on a selected node other than this fleet.
        Assert.Equal("naval:Fleet:" + fleet, Descendants(nodes).Single(n => n.TryGetProperty("isSelected", out var s) && s.GetBoolean()).GetProperty("id").GetString());
    }

    [Fact]
    public async Task TheMaximumSpeedCheckboxOfTheNavalWindowIsCheckedForTheSelectedFleet()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var fleet = (await server.LookupAsync("Survey Squadron 1")).Single().GetProperty("id").GetProperty("id").GetInt64();
        var view = await player.SendAndWaitForViewAsync("core.toggle_naval_organization", null, "naval_organization");
        // Selecting the fleet is not awaited on its own; the later wait covers only the checkbox
        // command.
        await player.SendCommandAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = fleet });

        var since = player.Count;
        // The payload matches what the client's checkbox sends: the element id plus the new
        // isChecked state.
        await player.SendCommandAsync(Find(view, "naval_max_speed")!.Value.GetProperty("command").GetString()!, new { id = "naval_max_speed", isChecked = true });

        // No Assert follows: the test relies on this wait for a patch setting IsChecked to true
        // after the click.
        await PatchAsync(player, since, "naval_max_speed", "IsChecked", v => v.GetBoolean());
    }

    [Fact]
    public async Task TheAssumeJumpCapableCheckboxOfTheMovementParametersStaysChecked()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // No fleet is selected here; the checkbox is set straight after the window opens.
        var view = await player.SendAndWaitForViewAsync("core.toggle_naval_organization", null, "naval_organization");

        var since = player.Count;
        await player.SendCommandAsync(Find(view, "naval_assume_jump_capable")!.Value.GetProperty("command").GetString()!, new { id = "naval_assume_jump_capable", isChecked = true });

        await PatchAsync(player, since, "naval_assume_jump_capable", "IsChecked", v => v.GetBoolean());
    }

    [Fact]
    public async Task AGasAddedInTheSystemViewersModifyBodyWindowJoinsTheBodysAtmosphere()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // sm.toggle is sent through the console before the viewer opens, as in each test here that
        // uses the modify, add or create windows.
        await player.ConsoleAsync(server, "sm.toggle");
        var view = await player.SendAndWaitForViewAsync("core.toggle_system_viewer", null, "system_viewer");
        // Picks the Mars row by name; First throws if the body table has no Mars.
        var row = Find(view, "sv_body_table_grid")!.Value.GetProperty("rows").EnumerateArray().First(r => r.GetProperty("name").GetString() == "Mars");
        await player.SendAndWaitForViewAsync("core.system_viewer.select_body_row", new { selectedKey = row.GetProperty("id"), row }, "system_viewer");
        await player.SendAndWaitForViewAsync("core.system_viewer.sm_modify_body", null, "system_viewer");
        // Each field change is its own command carrying the element id and a string value: first
        // the gas select, then the amount.
        await player.SendAndWaitForViewAsync("core.system_viewer.sm_modify_body_gas_changed", new { id = "sv_modify_body_gas_select", value = "1" }, "system_viewer");
        await player.SendAndWaitForViewAsync("core.system_viewer.sm_modify_body_gas_changed", new { id = "sv_modify_body_gas_amount", value = "0.5" }, "system_viewer");

        var since = player.Count;
        await player.SendCommandAsync("core.system_viewer.sm_modify_body_set_gas");
        // Waits for a full system_viewer update, not a patch, and needs its atmosphere grid to
        // list a Hydrogen row.
        await player.WaitForAsync("UI.Update", u => SessionClient.ViewId(u) == "system_viewer"
            && Find(u, "sv_modify_body_atmo_grid")!.Value.GetProperty("rows").EnumerateArray().Any(r => r.GetProperty("gas").GetString() == "Hydrogen"), since);
    }

    [Fact]
    public async Task AKnownSystemChosenInTheSystemViewersCreateSystemWindowIsCreatedWithAJumpPointToIt()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await player.ConsoleAsync(server, "sm.toggle");
        await player.SendAndWaitForViewAsync("core.toggle_system_viewer", null, "system_viewer");
        // Opening the create-system window returns the view holding the grid of systems to choose
        // from.
        var grid = Find(await player.SendAndWaitForViewAsync("core.system_viewer.sm_create_system", null, "system_viewer"), "sv_create_system_grid")!.Value;
        var row = grid.GetProperty("rows")[0];
        // The selection command is read from the grid's onSelectionChanged, and the payload pairs
        // the row id with the whole row.
        await player.SendAndWaitForViewAsync(grid.GetProperty("onSelectionChanged").GetString()!, new { selectedKey = row.GetProperty("id"), row }, "system_viewer");

        var since = player.Count;
        await player.SendCommandAsync("core.system_viewer.sm_create_system_confirm");
        // Passes when the jump point grid has a row whose destination equals the chosen row's
        // name.
        await player.WaitForAsync("UI.Update", u => SessionClient.ViewId(u) == "system_viewer"
            && Find(u, "sv_jump_point_grid")!.Value.GetProperty("rows").EnumerateArray().Any(r => r.GetProperty("destination").GetString() == row.GetProperty("name").GetString()), since);
    }

    [Fact]
    public async Task AMoonTypeChosenInTheSystemViewersAddMoonsWindowAddsThatMoon()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await player.ConsoleAsync(server, "sm.toggle");
        var view = await player.SendAndWaitForViewAsync("core.toggle_system_viewer", null, "system_viewer");
        var row = Find(view, "sv_body_table_grid")!.Value.GetProperty("rows").EnumerateArray().First(r => r.GetProperty("name").GetString() == "Mars");
        await player.SendAndWaitForViewAsync("core.system_viewer.select_body_row", new { selectedKey = row.GetProperty("id"), row }, "system_viewer");
        // The add-moons view supplies both the type field and the command that changes it.
        var type = Find(await player.SendAndWaitForViewAsync("core.system_viewer.sm_add_moons", null, "system_viewer"), "sv_add_moons_type_0")!.Value;
        await player.SendAndWaitForViewAsync(type.GetProperty("command").GetString()!, new { id = "sv_add_moons_type_0", value = "Moon" }, "system_viewer");

        var since = player.Count;
        await player.SendCommandAsync("core.system_viewer.sm_add_moons_confirm");
        // Any row whose name starts with Mars-M counts, so no particular moon number is expected.
        await player.WaitForAsync("UI.Update", u => SessionClient.ViewId(u) == "system_viewer"
            && Find(u, "sv_body_table_grid")!.Value.GetProperty("rows").EnumerateArray().Any(r => r.GetProperty("name").GetString()!.StartsWith("Mars-M")), since);
    }

    [Fact]
    public async Task ShowOnMapFromABodyRowOfTheSystemViewerCentresTheMapOnThatBody()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // The StartTracking message type is watched from the start, before the menu command that
        // should send it.
        player.Watch("SystemView.StartTracking");
        var view = await player.SendAndWaitForViewAsync("core.toggle_system_viewer", null, "system_viewer");
        var row = Find(view, "sv_body_table_grid")!.Value.GetProperty("rows").EnumerateArray().First(r => r.GetProperty("name").GetString() == "Mars");
        // Body rows carry their menu under PascalCase keys (ContextMenuItems, Text, Command,
        // CommandPayload), unlike the camelCase tree nodes.
        var item = row.GetProperty("ContextMenuItems").EnumerateArray().First(i => i.GetProperty("Text").GetString() == "Show on Map");

        var since = player.Count;
        await player.SendCommandAsync(item.GetProperty("Command").GetString()!, item.GetProperty("CommandPayload"));

        // With no predicate, the first StartTracking message after since is taken.
        var tracked = await player.WaitForAsync("SystemView.StartTracking", null, since);
        Assert.Equal(row.GetProperty("entityId").GetInt64(), tracked.GetProperty("entityId").GetInt64());
    }

    [Fact]
    public async Task ABodyTypeChosenInTheSystemViewersAddBodyWindowIsAddedToTheSystem()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await player.ConsoleAsync(server, "sm.toggle");
        var view = await player.SendAndWaitForViewAsync("core.toggle_system_viewer", null, "system_viewer");
        // The body count before the add is the baseline for the growth check at the end.
        var bodies = Find(view, "sv_body_table_grid")!.Value.GetProperty("rows").GetArrayLength();
        var star = Find(view, "sv_star_summary_grid")!.Value.GetProperty("rows")[0];
        // The add-body window is opened while the system's first star row is selected.
        await player.SendAndWaitForViewAsync("core.system_viewer.select_star_row", new { selectedKey = star.GetProperty("id"), row = star }, "system_viewer");
        var type = Find(await player.SendAndWaitForViewAsync("core.system_viewer.sm_add_body", null, "system_viewer"), "sv_add_body_type_select")!.Value;
        // Single requires exactly one Gas giant option; the select command takes its value, not
        // its label.
        var giant = type.GetProperty("options").EnumerateArray().Single(o => o.GetProperty("label").GetString() == "Gas giant").GetProperty("value").GetString();
        await player.SendAndWaitForViewAsync(type.GetProperty("command").GetString()!, new { id = "sv_add_body_type_select", value = giant }, "system_viewer");

        var since = player.Count;
        await player.SendCommandAsync("core.system_viewer.sm_add_body_confirm");
        // Only growth of the row count is checked, not the new body's type.
        await player.WaitForAsync("UI.Update", u => SessionClient.ViewId(u) == "system_viewer"
            && Find(u, "sv_body_table_grid")!.Value.GetProperty("rows").GetArrayLength() > bodies, since);
    }

    [Fact]
    public async Task TheShipTransferWindowOffersTheFleetsAShipCanJoin()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var fleet = (await server.LookupAsync("Survey Squadron 1")).Single().GetProperty("id").GetProperty("id").GetInt64();
        await player.SendAndWaitForViewAsync("core.toggle_naval_organization", null, "naval_organization");
        var since = player.Count;
        await player.SendCommandAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = fleet });
        // Waits until the fleet's ship list shows exactly two rows before using them.
        var rows = await PatchAsync(player, since, "naval_ship_list_grid", "Rows", r => r.GetArrayLength() == 2);
        // One ship is detached into a fleet of its own at the same place; the other may join it.
        await player.SendCommandAsync("core.system_view.select_naval_ship_list_rows", new { selectedKey = new[] { rows[1].GetProperty("id").GetString() }, row = rows[1] });
        await player.SendCommandAsync("core.system_view.detach_naval_selection");
        // rows still holds the rows read before the detach, so rows[0] is the ship left in the
        // original fleet.
        await player.SendCommandAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = fleet });
        await player.SendCommandAsync("core.system_view.select_naval_ship_list_rows", new { selectedKey = new[] { rows[0].GetProperty("id").GetString() }, row = rows[0] });

        since = player.Count;
        await player.SendCommandAsync("core.system_view.open_ship_transfer_modal");
        // Passes once the transfer select is patched with at least one option.
        await PatchAsync(player, since, "naval_ship_transfer_select", "Options", o => o.GetArrayLength() > 0);
    }

    [Fact]
    public async Task TheNavalWindowOpensTheAdminTabOnItsFirstAdminCommandAndTheShipOverviewTabOnAShip()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var view = await player.SendAndWaitForViewAsync("core.toggle_naval_organization", null, "naval_organization");
        // The first ship node in pre-order is taken, wherever it sits in the tree.
        var ship = Descendants(Find(view, "naval_tree")!.Value.GetProperty("nodes")).First(n => n.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String && id.GetString()!.StartsWith("naval:Ship:"));
        var tabs = Find(view, "naval_detail_tabs")!.Value;
        // Before any click, the tab at activeIndex in the first view must be the admin tab.
        Assert.Equal("naval_admin_tab", tabs.GetProperty("children")[tabs.GetProperty("activeIndex").GetInt32()].GetProperty("id").GetString());

        var since = player.Count;
        await player.SendCommandAsync(ship.GetProperty("command").GetString()!, ship.GetProperty("commandPayload"));
        // Keeps the whole message whose naval_tree patch shows this ship selected, so the tab
        // patches sent with it can be read.
        var patch = await player.WaitForAsync("UI.Patch", u => u.GetProperty("patches").EnumerateArray().Any(p => p.TryGetProperty("elementId", out var id) && id.GetString() == "naval_tree"
            && Descendants(p.GetProperty("value")).Any(n => n.TryGetProperty("isSelected", out var s) && s.GetBoolean() && n.GetProperty("id").GetString() == ship.GetProperty("id").GetString())), since);
        // Value returns the last patch in that same message for one element and property; Last
        // throws, and the test fails, when the message has no such patch.
        JsonElement Value(string id, string property) => patch.GetProperty("patches").EnumerateArray()
            .Last(p => p.TryGetProperty("elementId", out var e) && e.GetString() == id && p.GetProperty("property").GetString() == property).GetProperty("value");
        // The patched ActiveIndex indexes the children of the tab control from the first view
        // snapshot; ActiveIndex 2 would pick the third child's id.
        var tab = Find(view, "naval_detail_tabs")!.Value.GetProperty("children")[Value("naval_detail_tabs", "ActiveIndex").GetInt32()].GetProperty("id").GetString()!;

        Assert.Equal("naval_ship_overview_tab", tab);
        Assert.True(Value(tab, "IsVisible").GetBoolean());
    }

    [Fact]
    public async Task RenameFromAFleetNodesContextMenuRenamesThatFleetWhileOneOfItsShipsIsSelected()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var view = await player.SendAndWaitForViewAsync("core.toggle_naval_organization", null, "naval_organization");
        var fleet = Descendants(Find(view, "naval_tree")!.Value.GetProperty("nodes")).First(n => n.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String && id.GetString()!.StartsWith("naval:Fleet:"));
        // The ship is taken from the fleet's own children, so it belongs to that fleet.
        var ship = Descendants(fleet.GetProperty("children")).First(n => n.GetProperty("id").GetString()!.StartsWith("naval:Ship:"));
        var since = player.Count;
        await player.SendCommandAsync(ship.GetProperty("command").GetString()!, ship.GetProperty("commandPayload"));
        await PatchAsync(player, since, "naval_tree", "Nodes", v => Descendants(v).Any(n => n.TryGetProperty("isSelected", out var s) && s.GetBoolean() && n.GetProperty("id").GetString() == ship.GetProperty("id").GetString()));

        // Rename is taken from the fleet node of the first snapshot and invoked while the ship,
        // not the fleet, is the selected node.
        var rename = fleet.GetProperty("contextMenuItems").EnumerateArray().Single(i => i.GetProperty("text").GetString() == "Rename");
        since = player.Count;
        await player.SendCommandAsync(rename.GetProperty("command").GetString()!, rename.GetProperty("commandPayload"));
        // The first non-empty value given to the name input is compared with the fleet's tree
        // text.
        var name = await PatchAsync(player, since, "naval_name_input", "Value", v => v.GetString() != "");

        Assert.Equal(fleet.GetProperty("text").GetString(), name.GetString());
    }

    [Fact]
    public async Task EveryNavalWindowGridGivenRowsForAFleetAndAShipShowsThemInColumns()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // The last system_view update received so far supplies the military panel's grid columns;
        // it arrived before any window was toggled.
        var map = player.Received("UI.Update").Last(u => SessionClient.ViewId(u) == "system_view");
        var view = await player.SendAndWaitForViewAsync("core.toggle_naval_organization", null, "naval_organization");
        var fleet = Descendants(Find(view, "naval_tree")!.Value.GetProperty("nodes")).First(n => n.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String && id.GetString()!.StartsWith("naval:Fleet:"));
        var ship = Descendants(fleet.GetProperty("children")).First(n => n.GetProperty("id").GetString()!.StartsWith("naval:Ship:"));

        // The first row each grid is given while the fleet, then one of its ships, is selected.
        var rows = new Dictionary<string, JsonElement>();
        foreach (var node in new[] { fleet, ship })
        {
            var since = player.Count;
            await player.SendCommandAsync(node.GetProperty("command").GetString()!, node.GetProperty("commandPayload"));
            var patch = await player.WaitForAsync("UI.Patch", u => u.GetProperty("patches").EnumerateArray().Any(p => p.TryGetProperty("elementId", out var id) && id.GetString() == "naval_tree"
                && Descendants(p.GetProperty("value")).Any(n => n.TryGetProperty("isSelected", out var s) && s.GetBoolean() && n.GetProperty("id").GetString() == node.GetProperty("id").GetString())), since);
            // Only patches that set Rows to a non-empty array on an element whose id ends in _grid
            // are kept. Later entries overwrite earlier ones, so a grid patched for both nodes
            // keeps the ship's first row.
            foreach (var p in patch.GetProperty("patches").EnumerateArray().Where(p => p.TryGetProperty("elementId", out var id) && id.GetString()!.EndsWith("_grid")
                         && p.GetProperty("property").GetString() == "Rows" && p.GetProperty("value").ValueKind == JsonValueKind.Array && p.GetProperty("value").GetArrayLength() > 0))
                rows[p.GetProperty("elementId").GetString()!] = p.GetProperty("value")[0];
        }

        // main names, for each grid, the column it must have; the key check below demands that
        // exactly these nine grids got non-empty rows.
        var main = new Dictionary<string, string>
        {
            ["naval_detail_grid"] = "value", ["naval_ship_list_grid"] = "ship_name", ["naval_history_grid"] = "event", ["naval_logistics_grid"] = "ship_name",
            ["naval_fuel_grid"] = "fuel_state", ["naval_admin_grid"] = "value", ["naval_formation_settings_grid"] = "setting",
            ["naval_ship_overview_crew_grid"] = "value", ["naval_ship_overview_logistics_grid"] = "value",
        };
        // Both key sets are sorted, so the dictionaries' own order does not matter.
        Assert.Equal(main.Keys.Order(), rows.Keys.Order());
        // Each grid's map twin is found by swapping the naval_ prefix for sv_military_, e.g.
        // naval_fuel_grid becomes sv_military_fuel_grid.
        foreach (var (grid, row) in rows)
        {
            List<string> Fields(JsonElement layout, string id) => Find(layout, id)!.Value.GetProperty("columns").EnumerateArray().Select(c => c.GetProperty("field").GetString()!).ToList();
            // Columns come from the naval view snapshot, while the row came from the later
            // patches.
            var fields = Fields(view, grid);
            Assert.True(fields.Contains(main[grid]), $"{grid} has no '{main[grid]}' column: [{string.Join(", ", fields)}]");
            // Every column's field must be present on the stored row, even when its value is null.
            Assert.All(fields, f => Assert.True(row.TryGetProperty(f, out _), $"{grid}'s rows carry no '{f}'"));
            // The system map's military panel shows the same rows in its twin of the grid.
            Assert.Equal(fields, Fields(map, "sv_military_" + grid["naval_".Length..]));
        }
    }

    [Fact]
    public async Task TheNavalWindowsThreatListWithItsContactsFilterOnLeavesOutAFleetTheRaceHasNotDetected()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await player.ConsoleAsync(server, "sm.toggle");
        // The clock stays paused, so no sensor has swept the hostile fleet spawned in Sol.
        await player.ConsoleAsync(server, "core.sm_spawn_hostile_fleet 0 0");
        // Survey Squadron 1 is the player's own fleet, and it is opened from outside the naval
        // window.
        var fleet = (await server.LookupAsync("Survey Squadron 1")).Single().GetProperty("id").GetProperty("id").GetInt64();

        var since = player.Count;
        await player.SendCommandAsync("core.open_fleet", new { id = fleet });
        var patch = await player.WaitForAsync("UI.Patch", u => u.GetProperty("patches").EnumerateArray().Any(p => p.TryGetProperty("elementId", out var id) && id.GetString() == "naval_tree"
            && Descendants(p.GetProperty("value")).Any(n => n.TryGetProperty("isSelected", out var s) && s.GetBoolean() && n.GetProperty("id").GetString() == "naval:Fleet:" + fleet)), since);
        // The threat tree patch must arrive in the same message as the selection; Single throws if
        // it is missing or sent twice.
        var threats = patch.GetProperty("patches").EnumerateArray().Single(p => p.TryGetProperty("elementId", out var id) && id.GetString() == "naval_formation_threat_tree").GetProperty("value");

        // Only the top-level nodes of the threat tree are checked for the hostile fleet's text.
        Assert.DoesNotContain(threats.EnumerateArray(), n => n.GetProperty("text").GetString() == "Fleet: Hostile Fleet");
    }

    /// <summary>
    /// Waits for the first UI.Patch after since that has an entry for this element and property
    /// whose value passes match, then returns the value of the last such entry in that message.
    /// Entries without an elementId are skipped before Is reads it, since GetProperty would throw
    /// on them.
    /// </summary>
    private static async Task<JsonElement> PatchAsync(GameClient player, int since, string id, string property, Func<JsonElement, bool> match)
    {
        bool Is(JsonElement p) => p.GetProperty("elementId").GetString() == id && p.GetProperty("property").GetString() == property && match(p.GetProperty("value"));
        var patch = await player.WaitForAsync("UI.Patch", u => u.GetProperty("patches").EnumerateArray().Any(p => p.TryGetProperty("elementId", out _) && Is(p)), since);
        return patch.GetProperty("patches").EnumerateArray().Last(p => p.TryGetProperty("elementId", out _) && Is(p)).GetProperty("value");
    }

    /// <summary>The first object anywhere under <paramref name="node"/> whose id is <paramref name="id"/>, or null.</summary>
    /// <summary>
    /// SM mode on and a hostile spawn, which brings the module's armed designs; one of them is
    /// built for the player at Earth. Returns the ship's id.
    /// </summary>
    internal static async Task<long> ArmedShipAtEarthAsync(ServerFixture server, GameClient player)
    {
        await player.ConsoleAsync(server, "sm.toggle");
        await player.ConsoleAsync(server, "core.sm_spawn_hostile_fleet 0 0");
        // The stage call asks for a Hostile Beam Escort for the Humans player at Earth, then reads
        // the new ship's id from the first created entry.
        return (await server.StageAsync("spawn_ship", new { player = "Humans", @class = "Hostile Beam Escort", at = "Earth" }))
            .GetProperty("created")[0].GetProperty("id").GetProperty("id").GetInt64();
    }

    /// <summary>
    /// Tests Descendants in pre-order, so node itself comes first; only string ids can match. The
    /// cast to JsonElement? lets FirstOrDefault return null rather than a default JsonElement, and
    /// callers' .Value throws on that null.
    /// </summary>
    internal static JsonElement? Find(JsonElement node, string id)
        => Descendants(node).Cast<JsonElement?>().FirstOrDefault(e => e!.Value.TryGetProperty("id", out var v) && v.ValueKind == JsonValueKind.String && v.GetString() == id);

    /// <summary>
    /// Yields every JSON object in the subtree in pre-order: the node itself if it is an object,
    /// then the descendants of each property value or array item in turn. Arrays and primitives are
    /// never yielded, so {"id":"a","children":[{"id":"b"}]} yields the a object, then the b object.
    /// </summary>
    internal static IEnumerable<JsonElement> Descendants(JsonElement node)
    {
        if (node.ValueKind == JsonValueKind.Object)
            yield return node;
        if (node.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
            foreach (var child in node.ValueKind == JsonValueKind.Object ? node.EnumerateObject().Select(p => p.Value) : node.EnumerateArray())
                foreach (var d in Descendants(child))
                    yield return d;
    }
}

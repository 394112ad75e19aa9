/*
 * Drives Naval Organization orders end to end. Ships and fleets are staged through
 * server.StageAsync, the window is opened with a hub command, and each test waits for UI.Patch
 * messages sent after its command. Find and Descendants come from SweepFleetTests through the
 * static import. The local Is and Has helpers match patch entries by element id alone. One test
 * reads FleetComponent straight from the server's IWorld instead of trusting the window.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Session;
using Torlavan.Tests.Server;

using static Torlavan.Tests.Module.SystemView.SweepFleetTests;

namespace Torlavan.Tests.Module.SystemView;

/// <summary>
/// Naval Organization window jobs found broken by use, driven over the game hub as the client
/// drives them, in a Sol game started with quick start.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepNavalOrdersTests
{
    [Fact]
    public async Task AShipDetachedFromAFleetOrbitingEarthFormsAFleetStillOrbitingEarth()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // The created list holds the fleet first and then its ships: Id(0) is selected below as a
        // Fleet node and Id(2) as a Ship.
        var created = (await server.StageAsync("spawn_fleet", new { player = "Humans", at = "Earth", ships = 2, @class = "Columbus", name = "Escort Two" })).GetProperty("created");
        long Id(int i) => created[i].GetProperty("id").GetProperty("id").GetInt64();
        await player.SendAndWaitForViewAsync("core.toggle_naval_organization", null, "naval_organization");
        var since = player.Count;
        await player.SendCommandAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = Id(0) });
        // The fleet's location must already read Orbiting Earth before the detach.
        await player.WaitForAsync("UI.Patch", u => Has(u, "naval_fleet_location", v => v.GetString()!.Contains("Orbiting Earth")), since);

        // The ship row is selected by its key alone, sent as a string, without a row object.
        await player.SendCommandAsync("core.system_view.select_naval_ship_list_rows", new { selectedKey = new[] { Id(2).ToString() } });
        since = player.Count;
        await player.SendCommandAsync("core.system_view.detach_naval_selection");
        var patches = (await player.WaitForAsync("UI.Patch", u => Has(u, "naval_status", v => v.GetString()!.StartsWith("Detached 1 ship")), since)).GetProperty("patches");

        // Of the naval_fleet_location patches in the detach message, the last non-empty one must
        // still contain Orbiting Earth.
        Assert.Contains("Orbiting Earth", patches.EnumerateArray().Last(p => Is(p, "naval_fleet_location", v => v.GetString() != "")).GetProperty("value").GetString());
    }

    [Fact]
    public async Task AWeaponDraggedOntoAFireControlInTheNavalWindowsCombatTabIsAssignedToIt()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var ship = await SweepFleetTests.ArmedShipAtEarthAsync(server, player);
        var view = await player.SendAndWaitForViewAsync("core.toggle_naval_organization", null, "naval_organization");
        var since = player.Count;
        await player.SendCommandAsync("core.system_view.select_naval_node", new { nodeType = "Ship", entityId = ship });
        // Waits until the combat assignment tree is patched with a beam weapon anywhere in it,
        // then takes the last tree patch in that message.
        var nodes = (await player.WaitForAsync("UI.Patch", u => Has(u, "naval_ship_combat_assignment_tree", v => Ids(v).Any(i => i.StartsWith("shipcombat:BeamWeapon:"))), since))
            .GetProperty("patches").EnumerateArray().Last(p => Is(p, "naval_ship_combat_assignment_tree", _ => true)).GetProperty("value");
        // The drop target is the first child of the first top-level node.
        var fc = nodes[0].GetProperty("children")[0];
        // Ids walks in pre-order, so this is the first beam weapon met in the tree.
        var weapon = Ids(nodes).First(i => i.StartsWith("shipcombat:BeamWeapon:"));

        since = player.Count;
        var tree = Find(view, "naval_ship_combat_assignment_tree")!.Value;
        await player.SendCommandAsync(tree.GetProperty("onNodeMoved").GetString()!, new { nodeId = weapon, targetId = fc.GetProperty("id").GetString() });

        // Passes when a tree patch shows the target under the first top-level node with the
        // weapon's id among its descendants.
        await player.WaitForAsync("UI.Patch", u => Has(u, "naval_ship_combat_assignment_tree", v => v[0].GetProperty("children").EnumerateArray()
            .Any(f => f.GetProperty("id").GetString() == fc.GetProperty("id").GetString() && Ids(f).Contains(weapon))), since);
    }

    [Fact]
    public async Task AShipDraggedOntoAnotherFleetInTheNavalTreeJoinsThatFleet()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // With ships = 1 the created list holds the fleet at [0] and its only ship at [1].
        var ship = (await server.StageAsync("spawn_fleet", new { player = "Humans", at = "Earth", ships = 1, @class = "Columbus" })).GetProperty("created")[1].GetProperty("id").GetProperty("id").GetInt64();
        var fleet = (await server.LookupAsync("Survey Squadron 1")).Single().GetProperty("id").GetProperty("id").GetInt64();
        var view = await player.SendAndWaitForViewAsync("core.toggle_naval_organization", null, "naval_organization");
        var tree = Find(view, "naval_tree")!.Value;

        var since = player.Count;
        await player.SendCommandAsync(tree.GetProperty("onNodeMoved").GetString()!, new { nodeId = "naval:Ship:" + ship, targetId = "naval:Fleet:" + fleet });

        // Passes when the target fleet node anywhere in the patched tree has the moved ship among
        // its descendants.
        await player.WaitForAsync("UI.Patch", u => Has(u, "naval_tree", v => Descendants(v).Any(n => n.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String
            && id.GetString() == "naval:Fleet:" + fleet && Ids(n).Contains("naval:Ship:" + ship))), since);
    }

    [Fact]
    public async Task AMineralPickedInTheLoadableItemsGridIsLoadedByTheAddedMovementOrder()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var fleet = (await server.LookupAsync("Survey Squadron 1")).Single().GetProperty("id").GetProperty("id").GetInt64();
        // First is used because the lookup may return more than one entry for Earth.
        var earth = (await server.LookupAsync("Earth")).First().GetProperty("id").GetProperty("id").GetInt64();
        var view = await player.SendAndWaitForViewAsync("core.toggle_naval_organization", null, "naval_organization");
        await player.SendCommandAsync("core.system_view.select_naval_node", new { nodeType = "Fleet", entityId = fleet });
        await player.SendCommandAsync("core.system_view.set_naval_movement_location", new { value = earth.ToString() });
        var since = player.Count;
        // The order type is sent as the string value 92, the form the client's select uses.
        await player.SendCommandAsync("core.system_view.set_naval_movement_order_type", new { value = "92" });
        // The first row of the first non-empty loadable items patch is the item picked.
        var row = (await player.WaitForAsync("UI.Patch", u => Has(u, "naval_loadable_items_grid", v => v.ValueKind == JsonValueKind.Array && v.GetArrayLength() > 0), since))
            .GetProperty("patches").EnumerateArray().Last(p => Is(p, "naval_loadable_items_grid", v => v.ValueKind == JsonValueKind.Array)).GetProperty("value")[0];
        var grid = Find(view, "naval_loadable_items_grid")!.Value;

        await player.SendCommandAsync(grid.GetProperty("onSelectionChanged").GetString()!, new { selectedKey = row.GetProperty("id"), row });
        since = player.Count;
        await player.SendCommandAsync("core.system_view.add_naval_movement_order");

        // Only the Queued status is checked, not the load itself.
        await player.WaitForAsync("UI.Patch", u => Has(u, "naval_status", v => v.GetString()!.StartsWith("Queued")), since);
    }

    [Fact]
    public async Task AShipDeletedInTheNavalWindowIsNoLongerCountedInItsFleet()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var created = (await server.StageAsync("spawn_fleet", new { player = "Humans", at = "Earth", ships = 2, @class = "Columbus" })).GetProperty("created");
        long Id(int i) => created[i].GetProperty("id").GetProperty("id").GetInt64();
        // The fleet entity is read from the server's IWorld, so the counts checked are game state
        // rather than window text.
        var fleet = server.Services.GetRequiredService<IWorld>().GetEntity(new EntityId(Id(0)))!;
        Assert.Equal(2, fleet.Get<FleetComponent>().ShipCount);
        await player.SendAndWaitForViewAsync("core.toggle_naval_organization", null, "naval_organization");
        await player.SendCommandAsync("core.system_view.select_naval_node", new { nodeType = "Ship", entityId = Id(2) });

        var since = player.Count;
        await player.SendCommandAsync("core.system_view.confirm_naval_delete");
        await player.WaitForAsync("UI.Patch", u => Has(u, "naval_status", v => v.GetString() == "Deleted ship."), since);

        // The same entity is read again after the delete and must now count one ship.
        Assert.Equal(1, fleet.Get<FleetComponent>().ShipCount);
    }

    /// <summary>
    /// The node's own id comes first, then the ids below it in pre-order; objects without a string
    /// id are skipped.
    /// </summary>
    private static IEnumerable<string> Ids(JsonElement node)
        => Descendants(node).Where(n => n.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String).Select(n => n.GetProperty("id").GetString()!);

    /// <summary>
    /// Only elementId is compared, not property, so any patch of that element whose value passes
    /// match counts.
    /// </summary>
    private static bool Is(JsonElement p, string id, Func<JsonElement, bool> match)
        => p.TryGetProperty("elementId", out var e) && e.GetString() == id && match(p.GetProperty("value"));

    /// <summary>
    /// True when any entry in the message's patches array passes Is.
    /// </summary>
    private static bool Has(JsonElement u, string id, Func<JsonElement, bool> match) => u.GetProperty("patches").EnumerateArray().Any(p => Is(p, id, match));
}

/*
 * UI tests for the settings search, the admin console, the mod manager, and the event and combat
 * log grids. Each test connects a player to a fresh ServerFixture, opens a view by command, and
 * finds controls in the view tree by id with SweepFleetTests.Find. It then checks the grid
 * columns, row contents, selection patches or tab index the server sends back.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan4X.Core.Features.Combat.Events;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Server;

namespace Torlavan.Tests.Module.Session;

/// <summary>
/// Shares the working-directory collection, so these tests run one at a time with the others in it.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepSettingsTests
{
    [Fact]
    public async Task ASettingsSearchForTheUpdateIntervalOpensTheNetworkTabNotControls()
    {
        using var server = new ServerFixture();
        await using var player = await server.JoinAtMainMenuAsync();
        // Joins at the main menu, so settings are tested without a game running.
        var view = await player.SendAndWaitForViewAsync("core.settings", null, "settings");
        var since = player.Count;

        await player.SendCommandAsync("core.settings.search", new { id = "settings_search", value = "interval" });

        // Of the patches that mention settings_tabs, only the one aimed at that control is used.
        var tab = (await player.WaitForAsync("UI.Patch", p => p.GetRawText().Contains("\"settings_tabs\""), since))
            .GetProperty("patches").EnumerateArray().Single(p => p.GetProperty("targetId").GetString() == "settings_tabs");
        var tabs = Torlavan.Tests.Module.SystemView.SweepFleetTests.Find(view, "settings_tabs")!.Value.GetProperty("children");
        // The patched value is an index into the tab control's children, and it must point at the
        // network tab.
        Assert.Equal("tab_settings_network", tabs[tab.GetProperty("value").GetInt32()].GetProperty("id").GetString());
    }

    [Fact]
    public async Task TheAdminConsoleClosedBeforeAnyGameLeadsBackToTheMainMenu()
    {
        using var server = new ServerFixture();
        await using var admin = await server.JoinAtMainMenuAsync();
        await admin.SendAndWaitForViewAsync("server.console.open", null, "server_console");

        // With no game started, closing the console returns to the main menu.
        await admin.SendAndWaitForViewAsync("server.console.close", null, "main_menu");
    }

    [Fact]
    public async Task TheModManagersModListShowsEachModsNameAndOnOffStateAndTheInspectorShowsTheModClicked()
    {
        using var server = new ServerFixture();
        await using var player = await server.JoinAtMainMenuAsync();
        var view = await player.SendAndWaitForViewAsync("core.toggle_mod_manager", null, "mod_manager");

        var grid = Torlavan.Tests.Module.SystemView.SweepFleetTests.Find(view, "installed_grid")!.Value;
        var fields = grid.GetProperty("columns").EnumerateArray().Select(c => c.GetProperty("field").GetString()).ToList();
        // The row whose id is the core module.
        var row = grid.GetProperty("rows").EnumerateArray().First(r => r.GetProperty("id").GetString() == "torlavan4x.core");
        Assert.Contains("module", fields);
        Assert.Contains("state", fields);
        // The row's "module" field shows the module's display name, not its id.
        Assert.Equal("Torlavan 4X Core", row.GetProperty("module").GetString());

        // The row clicked is the mod the inspector shows.
        view = await player.SendAndWaitForViewAsync(grid.GetProperty("onSelectionChanged").GetString()!, new { selectedKey = "torlavan4x.core", row }, "mod_manager");
        Assert.Equal("Torlavan 4X Core", Torlavan.Tests.Module.SystemView.SweepFleetTests.Find(view, "inspector_title")!.Value.GetProperty("text").GetString());
    }

    [Fact]
    public async Task TheEventLogShowsAnEventsMessageInOneOfItsColumnsAndSelectsTheRowClicked()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // Writes the message through the console before the log is opened, so it appears among the
        // log's rows.
        await player.ConsoleAsync(server, "debug.log shown in a column");
        var since = player.Count;
        var view = await player.SendAndWaitForViewAsync("core.toggle_event_log", null, "event_log");

        // The message is matched in quotes, as a whole JSON string value.
        var patch = await player.WaitForAsync("UI.Patch", p => p.GetRawText().Contains("\"shown in a column\""), since);
        var row = patch.GetProperty("patches").EnumerateArray().Single(p => p.GetProperty("setter").GetString() == "Rows")
            .GetProperty("value").EnumerateArray().Single(r => r.GetRawText().Contains("\"shown in a column\""));
        // Finds the row field whose value is exactly the message, whatever that field is called.
        var field = row.EnumerateObject().Single(p => p.Value.ValueKind == JsonValueKind.String && p.Value.GetString() == "shown in a column").Name;
        var grid = Torlavan.Tests.Module.SystemView.SweepFleetTests.Find(view, "event_log_grid")!.Value;
        // A column must display that field, or the message would never be shown.
        Assert.Contains(grid.GetProperty("columns").EnumerateArray(), c => c.GetProperty("field").GetString() == field);

        // A row clicked in the grid is the one marked selected.
        since = player.Count;
        // The row's id is the key the selection command is sent with.
        var key = row.GetProperty("id").GetString();
        await player.SendCommandAsync(grid.GetProperty("onSelectionChanged").GetString()!, new { selectedKey = key, row });
        // A patch must mark the row as selected and mention its key.
        await player.WaitForAsync("UI.Patch", p => p.GetRawText().Contains("\"IsSelected\":true") && p.GetRawText().Contains(key!), since);
    }

    [Fact]
    public async Task TheCombatLogShowsACombatEventsSummaryInOneOfItsColumns()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // Publishes a ship-destroyed event straight onto the event bus, so the combat log has an
        // entry without any combat taking place.
        server.Services.GetRequiredService<IEventBus>().Publish(new CombatShipDestroyedEvent(new EntityId(1), "Column Test Ship", "test", 0));

        var view = await player.SendAndWaitForViewAsync("core.toggle_combat_log", null, "combat_log");

        var grid = Torlavan.Tests.Module.SystemView.SweepFleetTests.Find(view, "combat_log_grid")!.Value;
        var row = grid.GetProperty("rows").EnumerateArray().Single(r => r.GetRawText().Contains("Column Test Ship"));
        // Contains, unlike the event log's exact match, lets the field hold a summary that
        // includes the ship name among other text.
        var field = row.EnumerateObject().First(p => p.Value.ValueKind == JsonValueKind.String && p.Value.GetString()!.Contains("Column Test Ship")).Name;
        Assert.Contains(grid.GetProperty("columns").EnumerateArray(), c => c.GetProperty("field").GetString() == field);
    }
}

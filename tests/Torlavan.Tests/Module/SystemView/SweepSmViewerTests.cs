/*
 * Drives the system viewer's Space Master menu over the game hub, with each test on its own server
 * holding a quick-started Sol game. Each test turns Space Master mode on through the console,
 * opens the system viewer, sends menu commands and waits for a system_viewer update that shows the
 * result. Widgets are looked up with Find from SweepFleetTests, which returns a nullable element.
 * Because of that, the wait predicates use ?. and compare with true, so an update without the
 * widget simply does not match.
 */
using System.Text.Json;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Session;
using Torlavan.Tests.Server;

using static Torlavan.Tests.Module.SystemView.SweepFleetTests;

namespace Torlavan.Tests.Module.SystemView;

/// <summary>
/// System viewer SM menu jobs found broken by use, driven over the game hub in a Sol game started with quick start.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepSmViewerTests
{
    [Fact]
    public async Task TheAddStarWindowShowsItsSpectralClassAsOneOfTheSelectsOptions()
    {
        // Each test owns its server and disposes it at the end, so a menu job here cannot leak
        // state into another test.
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // On a fresh server a single toggle switches Space Master mode on, which the SM menu
        // commands below need.
        await player.ConsoleAsync(server, "sm.toggle");
        await player.SendAndWaitForViewAsync("core.toggle_system_viewer", null, "system_viewer");

        // The count taken before the command makes the wait skip every message that arrived
        // earlier.
        var since = player.Count;
        await player.SendCommandAsync("core.system_viewer.sm_add_star");
        // Requiring a non-empty options list means the matched update is one in which the select
        // is already filled.
        var update = await player.WaitForAsync("UI.Update", u => SessionClient.ViewId(u) == "system_viewer"
            && Find(u, "sv_add_star_spectral")?.GetProperty("options").GetArrayLength() > 0, since);

        var spectral = Find(update, "sv_add_star_spectral")!.Value;
        // The selected value must also be one of the offered options, or the select would show a
        // value it cannot list.
        Assert.Equal("Core:core.g2_v", spectral.GetProperty("value").GetString());
        Assert.Contains(spectral.GetProperty("options").EnumerateArray(), o => o.GetProperty("value").GetString() == "Core:core.g2_v");
    }

    [Fact]
    public async Task RenameSystemForAllRacesGivesTheSystemTheNameTypedInItsOwnWindow()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await player.ConsoleAsync(server, "sm.toggle");
        await player.SendAndWaitForViewAsync("core.toggle_system_viewer", null, "system_viewer");

        // Open, set input and confirm go in this order; the typed name travels as the id and value
        // of the window's input.
        await player.SendCommandAsync("core.system_viewer.sm_rename_sys_all_open");
        await player.SendCommandAsync("core.system_viewer.sm_rename_sys_all_set_input", new { id = "sv_rename_sys_all_input", value = "Helios" });
        await player.SendCommandAsync("core.system_viewer.sm_rename_sys_all_confirm");

        // The rename shows up as a "Helios" label among the system selector's options.
        await player.WaitForAsync("UI.Update", u => SessionClient.ViewId(u) == "system_viewer"
            && Find(u, "sv_system_selector")?.GetProperty("options").EnumerateArray().Any(o => o.GetProperty("label").GetString() == "Helios") == true);
    }

    [Fact]
    public async Task ModifyBodyUpdateShowsTheNewDiameterInTheBodyTable()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await player.ConsoleAsync(server, "sm.toggle");
        var view = await player.SendAndWaitForViewAsync("core.toggle_system_viewer", null, "system_viewer");
        // Mars is taken from the body grid of the first view, and its row id is used as the
        // selection key below.
        var row = Find(view, "sv_body_table_grid")!.Value.GetProperty("rows").EnumerateArray().First(r => r.GetProperty("name").GetString() == "Mars");

        // The selection carries both the key and the whole row.
        await player.SendCommandAsync("core.system_viewer.select_body_row", new { selectedKey = row.GetProperty("id"), row });
        await player.SendCommandAsync("core.system_viewer.sm_modify_body");
        // The diameter is sent as the string "8000"; the grid later shows it formatted as "8,000
        // km".
        await player.SendCommandAsync("core.system_viewer.sm_modify_body_set_diameter", new { id = "sv_modify_body_diameter", value = "8000" });
        await player.SendCommandAsync("core.system_viewer.sm_modify_body_update");

        await player.WaitForAsync("UI.Update", u => SessionClient.ViewId(u) == "system_viewer"
            && Find(u, "sv_body_table_grid")?.GetProperty("rows").EnumerateArray().Any(r => r.GetProperty("name").GetString() == "Mars"
                && r.GetProperty("diameter").GetString() == "8,000 km") == true);
    }

    [Fact]
    public async Task EverySystemViewerGridGivenRowsShowsThemInColumns()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await player.ConsoleAsync(server, "sm.toggle");
        // Views from several states are kept, because some grids only have rows once a body is
        // selected or a modify or create window is open.
        var views = new List<JsonElement> { await player.SendAndWaitForViewAsync("core.toggle_system_viewer", null, "system_viewer") };
        var earth = Find(views[0], "sv_body_table_grid")!.Value.GetProperty("rows").EnumerateArray().First(r => r.GetProperty("name").GetString() == "Earth");
        views.Add(await player.SendAndWaitForViewAsync("core.system_viewer.select_body_row", new { selectedKey = earth.GetProperty("id"), row = earth }, "system_viewer"));
        views.Add(await player.SendAndWaitForViewAsync("core.system_viewer.sm_modify_body", null, "system_viewer"));
        // Cancel closes the modify window before the create-system window is opened; its view is
        // not kept.
        await player.SendAndWaitForViewAsync("core.system_viewer.sm_modify_body_cancel", null, "system_viewer");
        views.Add(await player.SendAndWaitForViewAsync("core.system_viewer.sm_create_system", null, "system_viewer"));

        // Maps each grid id to one field that must appear among its columns.
        var main = new Dictionary<string, string>
        {
            ["sv_star_summary_grid"] = "name", ["sv_jump_point_grid"] = "destination", ["sv_mineral_detail_grid"] = "mineral", ["sv_atmosphere_grid"] = "gas",
            ["sv_cc_projection_grid"] = "period", ["sv_modify_body_atmo_grid"] = "gas", ["sv_create_system_grid"] = "name",
        };
        foreach (var (grid, field) in main)
        {
            // Views are searched in order for the first where the grid has rows, and every view
            // passed on the way must contain the grid, or .Value throws; if no view has rows,
            // First fails the test.
            var shown = views.Select(v => Find(v, grid)!.Value).First(g => g.GetProperty("rows").GetArrayLength() > 0);
            var fields = shown.GetProperty("columns").EnumerateArray().Select(c => c.GetProperty("field").GetString()!).ToList();
            var row = shown.GetProperty("rows")[0];
            // The named field must be a column, and every column field must be a property of the
            // first row.
            Assert.True(fields.Contains(field), $"{grid} has no '{field}' column: [{string.Join(", ", fields)}]");
            Assert.All(fields, f => Assert.True(row.TryGetProperty(f, out _), $"{grid}'s rows carry no '{f}'"));
        }
    }
}

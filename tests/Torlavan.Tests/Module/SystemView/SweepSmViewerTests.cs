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
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await player.ConsoleAsync(server, "sm.toggle");
        await player.SendAndWaitForViewAsync("core.toggle_system_viewer", null, "system_viewer");

        var since = player.Count;
        await player.SendCommandAsync("core.system_viewer.sm_add_star");
        var update = await player.WaitForAsync("UI.Update", u => SessionClient.ViewId(u) == "system_viewer"
            && Find(u, "sv_add_star_spectral")?.GetProperty("options").GetArrayLength() > 0, since);

        var spectral = Find(update, "sv_add_star_spectral")!.Value;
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

        await player.SendCommandAsync("core.system_viewer.sm_rename_sys_all_open");
        await player.SendCommandAsync("core.system_viewer.sm_rename_sys_all_set_input", new { id = "sv_rename_sys_all_input", value = "Helios" });
        await player.SendCommandAsync("core.system_viewer.sm_rename_sys_all_confirm");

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
        var row = Find(view, "sv_body_table_grid")!.Value.GetProperty("rows").EnumerateArray().First(r => r.GetProperty("name").GetString() == "Mars");

        await player.SendCommandAsync("core.system_viewer.select_body_row", new { selectedKey = row.GetProperty("id"), row });
        await player.SendCommandAsync("core.system_viewer.sm_modify_body");
        await player.SendCommandAsync("core.system_viewer.sm_modify_body_set_diameter", new { id = "sv_modify_body_diameter", value = "8000" });
        await player.SendCommandAsync("core.system_viewer.sm_modify_body_update");

        await player.WaitForAsync("UI.Update", u => SessionClient.ViewId(u) == "system_viewer"
            && Find(u, "sv_body_table_grid")?.GetProperty("rows").EnumerateArray().Any(r => r.GetProperty("name").GetString() == "Mars"
                && r.GetProperty("diameter").GetString() == "8,000 km") == true);
    }
}

/*
 * Checks that the system viewer's modify body window shows the same carbon dioxide share for Mars
 * as the body detail's atmosphere grid, over a hub session from the server fixture. The Mars row
 * is selected and the detail update read, then the modify command is sent, and each wait is bound
 * to messages after a recorded count.
 */
using System.Globalization;
using System.Text.Json;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Session;
using Torlavan.Tests.Server;

using static Torlavan.Tests.Module.SystemView.SweepFleetTests;

namespace Torlavan.Tests.Module.SystemView;

/// <summary>
/// Atmosphere jobs found broken by use, driven over the game hub in a Sol game started with quick start.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepAtmosphereTests
{
    [Fact]
    public async Task TheModifyBodyWindowShowsAGasShareAsTheBodysAtmosphereGridDoes()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await player.ConsoleAsync(server, "sm.toggle");
        var view = await player.SendAndWaitForViewAsync("core.toggle_system_viewer", null, "system_viewer");
        var row = Find(view, "sv_body_table_grid")!.Value.GetProperty("rows").EnumerateArray().First(r => r.GetProperty("name").GetString() == "Mars");
        var since = player.Count;
        await player.SendCommandAsync("core.system_viewer.select_body_row", new { selectedKey = row.GetProperty("id"), row });
        // Waits until the detail's atmosphere grid carries a carbon dioxide row.
        var detail = await player.WaitForAsync("UI.Update", u => SessionClient.ViewId(u) == "system_viewer" && CarbonDioxide(u, "sv_atmosphere_grid") != null, since);

        // The count is taken again so the detail update above cannot satisfy the next wait.
        since = player.Count;
        await player.SendCommandAsync("core.system_viewer.sm_modify_body");
        var modify = await player.WaitForAsync("UI.Update", u => SessionClient.ViewId(u) == "system_viewer" && CarbonDioxide(u, "sv_modify_body_atmo_grid") != null, since);

        var share = double.Parse(CarbonDioxide(detail, "sv_atmosphere_grid")!, CultureInfo.InvariantCulture);
        Assert.InRange(share, 90, 100);
        // The detail value is parsed with the invariant culture and must reappear in the modify
        // grid with two decimals and a percent sign.
        Assert.Equal(share.ToString("0.00", CultureInfo.InvariantCulture) + "%", CarbonDioxide(modify, "sv_modify_body_atmo_grid"));
    }

    /// <summary>
    /// Returns the percentage text of the Carbon Dioxide row, or null when the grid or that row is
    /// absent.
    /// </summary>
    private static string? CarbonDioxide(JsonElement update, string grid)
        => Find(update, grid)?.GetProperty("rows").EnumerateArray().Where(r => r.GetProperty("gas").GetString() == "Carbon Dioxide")
            .Select(r => r.GetProperty("percentage").GetString()).FirstOrDefault();
}

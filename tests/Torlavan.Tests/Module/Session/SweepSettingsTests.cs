using System.Text.Json;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Server;

namespace Torlavan.Tests.Module.Session;

[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepSettingsTests
{
    [Fact]
    public async Task ASettingsSearchForTheUpdateIntervalOpensTheNetworkTabNotControls()
    {
        using var server = new ServerFixture();
        await using var player = await server.JoinAtMainMenuAsync();
        await player.SendAndWaitForViewAsync("core.settings", null, "settings");
        var since = player.Count;

        await player.SendCommandAsync("core.settings.search", new { id = "settings_search", value = "interval" });

        // The layout's tabs: Audio, Display, Gameplay, Accessibility, Network (4), Controls (5).
        var tab = (await player.WaitForAsync("UI.Patch", p => p.GetRawText().Contains("\"settings_tabs\""), since))
            .GetProperty("patches").EnumerateArray().Single(p => p.GetProperty("targetId").GetString() == "settings_tabs");
        Assert.Equal(4, tab.GetProperty("value").GetInt32());
    }

    [Fact]
    public async Task TheAdminConsoleClosedBeforeAnyGameLeadsBackToTheMainMenu()
    {
        using var server = new ServerFixture();
        await using var admin = await server.JoinAtMainMenuAsync();
        await admin.SendAndWaitForViewAsync("server.console.open", null, "server_console");

        await admin.SendAndWaitForViewAsync("server.console.close", null, "main_menu");
    }
}

using System.Text.Json;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Server;

namespace Torlavan.Tests.Module.Session;

[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepJoinTests
{
    [Fact]
    public async Task ApplyOnTheInGameGameInfoKeepsTheRunningGameAndReturnsToIt()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var since = player.Count;
        await player.SendCommandAsync("p4x.game.info");
        await player.WaitForAsync("UI.OverlayWindows", o => o.GetRawText().Contains("\"Apply\""), since);
        await player.SendCommandAsync("p4x.game.info.setting", new { id = "inp_research_speed", value = "300" });

        // Apply closes the window onto the game; it does not open the race editor for a new one.
        await player.SendAndWaitForViewAsync("p4x.game.info.create", null, "system_view");
        Assert.DoesNotContain(player.Received("UI.Update"), u => SessionClient.ViewId(u) == "race_editor");
        Assert.Single(await server.LookupAsync("Humans"));
    }
}

/*
 * Tests of what happens to a running game when players join, leave or reconnect, and when the
 * game-info and other windows are closed. Each test starts its own ServerFixture, in single-player
 * or "Multiplayer" mode, and drives one or more client connections with commands. It then waits on
 * their messages or reads IGameLoop.TimeScale directly. WaitForTheClockToRunAsync reads IWorld
 * game time to prove the clock is not paused.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Server;

namespace Torlavan.Tests.Module.Session;

/// <summary>
/// xUnit does not run tests of one collection in parallel, so these tests share the working
/// directory one at a time.
/// </summary>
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
        // The game-info window counts as open once an overlay message containing an "Apply" button
        // arrives.
        await player.WaitForAsync("UI.OverlayWindows", o => o.GetRawText().Contains("\"Apply\""), since);
        await player.SendCommandAsync("p4x.game.info.setting", new { id = "inp_research_speed", value = "300" });

        // Apply closes the window onto the game; it does not open the race editor for a new one.
        await player.SendAndWaitForViewAsync("p4x.game.info.create", null, "system_view");
        // If any UI.Update had shown the race editor, a new game would have begun.
        Assert.DoesNotContain(player.Received("UI.Update"), u => SessionClient.ViewId(u) == "race_editor");
        // A single Humans race shows the running game was kept rather than a second one being
        // created.
        Assert.Single(await server.LookupAsync("Humans"));
    }

    [Fact]
    public async Task WhenAPlayerLeavesTheGameRunsAtTheSpeedTheOthersAgreeOn()
    {
        using var server = new ServerFixture("Multiplayer");
        await using var alice = await server.JoinAsNameAsync("Alice");
        // No using here, because the test disposes Bob itself to make him leave.
        var bob = await server.JoinAsNameAsync("Bob");
        await alice.SendAndWaitForViewAsync("p4x.game.quick_start", null, "system_view");
        alice.Watch("Time.SpeedChanged");
        await alice.SendCommandAsync("core.request_speed", new { value = 30 });
        await bob.SendCommandAsync("core.request_speed", new { value = 5 });
        // With requests of 30 and 5, the game runs at the slower one.
        await alice.WaitForAsync("Time.SpeedChanged", s => s.GetProperty("currentSpeed").GetDouble() == 5);

        // Bob's slower request goes with him: the game runs at Alice's speed, as the HUD says.
        var since = alice.Count;
        // Bob's disconnect must withdraw his request of 5.
        await bob.DisposeAsync();
        // Only messages after Bob leaves count, so the earlier 30 does not satisfy this wait.
        await alice.WaitForAsync("Time.SpeedChanged", s => s.GetProperty("currentSpeed").GetDouble() == 30, since);
        Assert.Equal(30, server.Services.GetRequiredService<IGameLoop>().TimeScale);
    }

    [Fact]
    public async Task APlayerClosingOneOfTwoConnectionsKeepsTheirSpeedRequest()
    {
        using var server = new ServerFixture("Multiplayer");
        await using var alice = await server.JoinAsNameAsync("Alice");
        await using var bob = await server.JoinAsNameAsync("Bob");
        // Reusing Alice's access token opens a second connection for the same player.
        var aliceSecondTab = await server.JoinAsync("?access_token=" + alice.Token());
        // Waiting for the first UI.Update confirms the second connection is in place before the
        // game starts.
        await aliceSecondTab.WaitForAsync("UI.Update");
        await alice.SendAndWaitForViewAsync("p4x.game.quick_start", null, "system_view");
        await alice.SendCommandAsync("core.request_speed", new { value = 5 });
        await bob.SendCommandAsync("core.request_speed", new { value = 30 });
        // An awaited console round trip between the speed requests and the TimeScale check.
        await bob.ConsoleAsync(server, "player.roles");
        // With requests of 5 and 30, the agreed speed is 5.
        Assert.Equal(5, server.Services.GetRequiredService<IGameLoop>().TimeScale);

        // Alice is still connected, so the slower speed she asked for still holds.
        await aliceSecondTab.DisposeAsync();
        // One real second for the server to handle the closed connection before the speed is
        // checked again.
        await Task.Delay(1000);
        await bob.ConsoleAsync(server, "player.roles");
        Assert.Equal(5, server.Services.GetRequiredService<IGameLoop>().TimeScale);
    }

    [Fact]
    public async Task InSinglePlayerASpeedSetAfterAnotherClientLeftKeepsTheClockRunning()
    {
        using var server = new ServerFixture();
        // The first client is disposed by hand, so it has no using.
        var first = await server.QuickStartAsync();
        await first.DisposeAsync();
        await using var player = await server.JoinAsync();
        await player.WaitForAsync("UI.Update");
        player.Watch("Time.SpeedChanged");

        // Only the other client left; the speed this one sets holds.
        await player.SendCommandAsync("core.set_speed", new { value = 3600 });
        // 7200 game seconds must pass, so a paused clock fails here, within the helper's 60-second
        // real-time limit.
        await WaitForTheClockToRunAsync(server, 7200);
        Assert.Equal(3600, server.Services.GetRequiredService<IGameLoop>().TimeScale);
        // No speed change to 0 may reach the remaining client, meaning the clock never paused on
        // the way.
        Assert.DoesNotContain(player.Received("Time.SpeedChanged"), s => s.GetProperty("currentSpeed").GetDouble() == 0);
    }

    [Fact]
    public async Task APlayerWhoReconnectsWhilePausedKeepsTheSpeedTheyAskForNext()
    {
        using var server = new ServerFixture("Multiplayer");
        await using var alice = await server.JoinAsNameAsync("Alice");
        await alice.SendAndWaitForViewAsync("p4x.game.quick_start", null, "system_view");
        // The token is kept so the player can reconnect as the same identity after disposing.
        var token = alice.Token();

        // Alice leaves and comes back while the game is paused, then asks for a speed.
        await alice.DisposeAsync();
        await Task.Delay(1000);
        await using var back = await server.JoinAsync("?access_token=" + token);
        await back.WaitForAsync("UI.Update");
        await back.SendCommandAsync("core.request_speed", new { value = 30 });
        // The reconnected player's request must actually start the clock, not just be recorded.
        await WaitForTheClockToRunAsync(server, 60);
        Assert.Equal(30, server.Services.GetRequiredService<IGameLoop>().TimeScale);
    }

    [Fact]
    public async Task AScreenLeftByClosingTheGameInfoOpenedOverItOpensAgainOnItsToggle()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // The naming policy screen is open when game info is opened over it.
        await player.SendAndWaitForViewAsync("core.toggle_naming_policy", null, "naming_policy");
        var since = player.Count;
        await player.SendCommandAsync("p4x.game.info");
        await player.WaitForAsync("UI.OverlayWindows", o => o.GetRawText().Contains("\"Apply\""), since);
        // Closing game info goes back to the game view, not to the naming policy screen.
        await player.SendAndWaitForViewAsync("p4x.game.info.close", null, "system_view");

        // The toggle must open the naming policy screen again instead of treating it as still open
        // and closing it.
        await player.SendAndWaitForViewAsync("core.toggle_naming_policy", null, "naming_policy");
    }

    /// <summary>Waits until the game clock has run on by that many game seconds; a paused clock fails.</summary>
    private static async Task WaitForTheClockToRunAsync(ServerFixture server, double seconds)
    {
        // Reads TotalTime from the last GameTimeComponent the world visits, or 0 if there is none.
        double Clock()
        {
            double total = 0;
            server.Services.GetRequiredService<IWorld>().ForEach((EntityId _, ref GameTimeComponent clock) => total = clock.TotalTime);
            return total;
        }

        var start = Clock();
        // The limit is 60 real seconds from now, whatever the game speed.
        var until = DateTime.UtcNow.AddSeconds(60);
        // Polls every 100 ms. For example, starting at TotalTime 100 with seconds = 60, it returns
        // once TotalTime reaches 160.
        while (Clock() < start + seconds)
        {
            Assert.True(DateTime.UtcNow < until, "the game clock stood still");
            await Task.Delay(100);
        }
    }
}

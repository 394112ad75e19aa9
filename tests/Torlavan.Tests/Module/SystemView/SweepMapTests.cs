/*
 * Checks that a screen left for the galaxy map or the naval window comes back on its own next
 * toggle rather than closing. Each test opens a screen, shows the other window, then sends the
 * first screen's toggle again. It expects the very next UI.Update to carry that screen's view id.
 */
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Session;
using Torlavan.Tests.Server;

namespace Torlavan.Tests.Module.SystemView;

/// <summary>
/// Map, combat log, mining, survey and stagecraft jobs found broken by use, driven over the game
/// hub as the client drives them, in a Sol game started with quick start.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepMapTests
{
    [Fact]
    public async Task AScreenLeftForTheGalaxyMapOpensAgainOnItsNextToggle()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await player.SendAndWaitForViewAsync("core.toggle_leaders", null, "leaders");
        // The galaxy map is shown while the leaders screen is open; the leaders screen is never
        // closed explicitly.
        await player.SendAndWaitForViewAsync("core.toggle_galaxy_view", null, "galaxy_view");

        var since = player.Count;
        await player.SendCommandAsync("core.toggle_leaders");

        // No predicate is given, so the first UI.Update after since decides the result; an update
        // for any other view fails the assertion.
        Assert.Equal("leaders", SessionClient.ViewId(await player.WaitForAsync("UI.Update", since: since)));
    }

    [Fact]
    public async Task TheCombatLogLeftForTheNavalWindowOpensAgainOnItsNextToggle()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await player.SendAndWaitForViewAsync("core.toggle_combat_log", null, "combat_log");
        await player.SendAndWaitForViewAsync("core.toggle_naval_organization", null, "naval_organization");

        var since = player.Count;
        await player.SendCommandAsync("core.toggle_combat_log");

        // Sending the combat log toggle after the naval window opened must bring back combat_log.
        Assert.Equal("combat_log", SessionClient.ViewId(await player.WaitForAsync("UI.Update", since: since)));
    }

    [Fact]
    public async Task GroundForcesLeftForTheGalaxyMapOpensAgainOnItsNextToggle()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await player.SendAndWaitForViewAsync("ground.forces.toggle", null, "ground_forces");
        await player.SendAndWaitForViewAsync("core.toggle_galaxy_view", null, "galaxy_view");

        var since = player.Count;
        await player.SendCommandAsync("ground.forces.toggle");

        Assert.Equal("ground_forces", SessionClient.ViewId(await player.WaitForAsync("UI.Update", since: since)));
    }
}

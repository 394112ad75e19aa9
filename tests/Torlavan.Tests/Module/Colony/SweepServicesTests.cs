/*
 * Tests drive screen navigation: the command palette's index, core.navigate.entity, and reopening
 * a screen after switching away. Watch is called with the message types the test later waits on.
 * Opening the palette returns a FullIndex array of entries carrying type, name, parentName and id;
 * entries are picked from it and their ids sent to core.navigate.entity. Each switch is confirmed
 * by a SystemView.SystemChanged message or by the view that opens.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Session;
using Torlavan.Tests.Server;
using Torlavan4X.Core.Components;

namespace Torlavan.Tests.Module.Colony;

/// <summary>
/// Planning programs, the command palette, prisoners, naming policy and wealth driven as the client
/// drives them.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepServicesTests
{
    [Fact]
    public async Task APlanetOfAnotherSystemChosenInTheCommandPaletteSwitchesTheMapToThatSystem()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        player.Watch("CommandPalette.FullIndex", "SystemView.SystemChanged");
        var since = player.Count;
        await player.SendCommandAsync("core.command_palette.open");
        // A null predicate takes the first FullIndex message after the count.
        var index = (await player.WaitForAsync("CommandPalette.FullIndex", null, since)).EnumerateArray().ToList();
        string IdOf(string type, string name) => index.First(e => e.GetProperty("type").GetString() == type && e.GetProperty("name").GetString() == name).GetProperty("id").GetString()!;
        // The planet needs a parentName that is a string other than "Sol"; the pattern skips
        // entries whose parentName isn't a string.
        var planet = index.First(e => e.GetProperty("type").GetString() == "Planet" && e.GetProperty("parentName").GetString() is { } parent && parent != "Sol");
        // The expected system is the palette entry whose name equals that planet's parentName.
        var system = IdOf("System", planet.GetProperty("parentName").GetString()!);

        // From Earth the map is on Sol; the other system's planet then switches it.
        await player.SendCommandAsync("core.navigate.entity", new { entityId = IdOf("Planet", "Earth") });
        since = player.Count;
        await player.SendCommandAsync("core.navigate.entity", new { entityId = planet.GetProperty("id").GetString() });
        // The id is compared as text because IdOf returns the palette's string id.
        await player.WaitForAsync("SystemView.SystemChanged", m => m.GetProperty("systemId").ToString() == system, since);
    }

    [Fact]
    public async Task ASystemChosenInTheCommandPaletteFromTheColonyScreenOpensTheMapOnIt()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        player.Watch("CommandPalette.FullIndex");
        await player.SendAndWaitForViewAsync("core.toggle_colony", null, "colony_management");
        var since = player.Count;
        await player.SendCommandAsync("core.command_palette.open");
        // Sol's palette entry is picked while the colony screen is showing.
        var sol = (await player.WaitForAsync("CommandPalette.FullIndex", null, since)).EnumerateArray()
            .First(e => e.GetProperty("type").GetString() == "System" && e.GetProperty("name").GetString() == "Sol");

        // Passes only if navigating to the system opens system_view rather than leaving the colony
        // screen in place.
        await player.SendAndWaitForViewAsync("core.navigate.entity", new { entityId = sol.GetProperty("id").GetString() }, "system_view");
    }

    [Fact]
    public async Task AFleetInAnotherSystemChosenInTheCommandPaletteSwitchesTheMapToThatSystem()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        player.Watch("CommandPalette.FullIndex", "SystemView.SystemChanged");
        var since = player.Count;
        await player.SendCommandAsync("core.command_palette.open");
        var index = (await player.WaitForAsync("CommandPalette.FullIndex", null, since)).EnumerateArray().ToList();
        // Without a name the first entry of the type is taken, so the fleet is whichever fleet the
        // palette lists first.
        string IdOf(string type, string? name = null) => index.First(e => e.GetProperty("type").GetString() == type && (name is null || e.GetProperty("name").GetString() == name)).GetProperty("id").GetString()!;
        var fleet = long.Parse(IdOf("Fleet"));
        var system = long.Parse(IdOf("System", "System 2"));
        // The fleet has jumped on to the other system.
        await ColonyScreenTests.OnGameLoopAsync(server, player, world => world.GetEntity(new EntityId(fleet, 0))!.Get<FleetComponent>().SystemEntityId = system);

        // Navigating to Earth first puts the map on Earth's system, so the fleet navigation has to
        // change it.
        await player.SendCommandAsync("core.navigate.entity", new { entityId = IdOf("Planet", "Earth") });
        since = player.Count;
        await player.SendCommandAsync("core.navigate.entity", new { entityId = fleet.ToString() });
        // Here systemId is read as a number and must equal System 2's id that the fleet was moved
        // to.
        await player.WaitForAsync("SystemView.SystemChanged", m => m.GetProperty("systemId").GetInt64() == system, since);
    }

    [Fact]
    public async Task TheNamingPolicyOpensAgainAfterThePaletteWentFromItToTheGalaxyView()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await player.SendAndWaitForViewAsync("core.toggle_naming_policy", null, "naming_policy");
        // The palette's screenId form of core.navigate.entity moves the client off the naming
        // policy screen.
        await player.SendAndWaitForViewAsync("core.navigate.entity", new { screenId = "galaxy_view" }, "galaxy_view");

        // The toggle must open the naming policy again after the switch, not treat it as still
        // open.
        await player.SendAndWaitForViewAsync("core.toggle_naming_policy", null, "naming_policy");
    }
}

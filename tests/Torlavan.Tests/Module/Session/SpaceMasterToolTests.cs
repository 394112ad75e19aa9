/*
 * Drives the Space Master console tools through a player who quick-starts a game and switches
 * Space Master mode on, typing lines as the console input does. Results are checked three ways:
 * through console replies (ids pulled out with a regex), through stage verbs such as lookup and
 * inspect_survey, and through IWorld components read directly. The tests cover spawning fleets,
 * planets and hostile races, editing components and mineral deposits, injecting events, unlocking
 * research, completing surveys and instant ship builds paid in build points.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Server;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Survey.Components;

namespace Torlavan.Tests.Module.Session;

/// <summary>
/// The Space Master console tools, typed by a player who switched Space Master mode on.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class SpaceMasterToolTests
{
    /// <summary>
    /// Entities from lookup carry their id nested as id.id.
    /// </summary>
    private static long Id(JsonElement entity) => entity.GetProperty("id").GetProperty("id").GetInt64();

    /// <summary>
    /// Takes the digits after the first "Id = " in a console reply; a reply without one gives an
    /// empty string.
    /// </summary>
    private static string SpawnedId(string reply) => Regex.Match(reply, @"Id = (\d+)").Groups[1].Value;

    /// <summary>
    /// The sm.toggle reply must report the mode as ACTIVE before the player is handed to the test.
    /// </summary>
    private static async Task<GameClient> StartAsSpaceMasterAsync(ServerFixture server)
    {
        var player = await server.QuickStartAsync();
        Assert.StartsWith("Space Master mode is now ACTIVE.", await player.ConsoleAsync(server, "sm.toggle"));
        return player;
    }

    [Fact]
    public async Task SpaceMasterToolsAreRefusedUntilSpaceMasterModeIsOn()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();

        // Without sm.toggle the tool refuses with an error instead of spawning.
        Assert.StartsWith("Error: Space Master mode is not active", await player.ConsoleAsync(server, "core.spawn_planet 5000 5000"));
    }

    [Fact]
    public async Task SpawnedFleetsAndPlanetsStandWhereTheyWereAskedFor()
    {
        using var server = new ServerFixture();
        await using var player = await StartAsSpaceMasterAsync(server);
        var humans = Id((await server.LookupAsync("Humans")).Single());

        // Both spawn replies carry the new entity's id, which select_entity then describes.
        var fleet = SpawnedId(await player.ConsoleAsync(server, "core.spawn_fleet 1000 2000 3"));
        var planet = SpawnedId(await player.ConsoleAsync(server, "core.spawn_planet 5000 6000"));

        var fleetSummary = await player.ConsoleAsync(server, $"core.select_entity {fleet}");
        Assert.Contains("Position: X=1000, Y=2000", fleetSummary);
        // The summary writes the race reference as the race id followed by ",0".
        Assert.Contains($"RaceEntityId={humans},0", fleetSummary);
        var world = server.Services.GetRequiredService<IWorld>();
        // The spawned fleet is placed in the Sol system, checked on its FleetComponent in the
        // world.
        Assert.Equal(Id((await server.LookupAsync("Sol")).Single()), world.GetEntity(new EntityId(long.Parse(fleet)))!.Get<FleetComponent>().SystemEntityId);
        // An unknown race name as the last argument is refused.
        Assert.StartsWith("Error: No race", await player.ConsoleAsync(server, "core.spawn_fleet 1000 2000 1 nobody"));
        var described = await player.ConsoleAsync(server, $"core.select_entity {planet}");
        Assert.Contains("Position: X=5000, Y=6000", described);
        Assert.Contains("Type=Planet", described);
    }

    [Fact]
    public async Task AHostileRaceSpawnedWithItsFleetIsLookedUpUnderItsName()
    {
        using var server = new ServerFixture();
        await using var player = await StartAsSpaceMasterAsync(server);

        var reply = await player.ConsoleAsync(server, "core.sm_spawn_hostile_fleet 1000 2000");

        var race = (await server.LookupAsync("Unknown Hostiles")).Single();
        Assert.Equal(Regex.Match(reply, @"Race ID: (\d+)").Groups[1].Value, Id(race).ToString());
        Assert.Equal("Unknown Hostiles", race.GetProperty("name").GetString());
    }

    [Fact]
    public async Task AnEditedComponentValueIsWhatTheEntityThenHolds()
    {
        using var server = new ServerFixture();
        await using var player = await StartAsSpaceMasterAsync(server);
        var earth = Id((await server.LookupAsync("Earth")).Single());

        // The entity is named in the id,0 form; the line sets Population's Count field to 5.
        await player.ConsoleAsync(server, $"core.edit_entity {earth},0 Population Count 5");

        Assert.Contains("Population: Count=5,", await player.ConsoleAsync(server, $"core.select_entity {earth}"));
    }

    [Fact]
    public async Task AnInjectedEventIsLoggedForTheRace()
    {
        using var server = new ServerFixture();
        await using var player = await StartAsSpaceMasterAsync(server);
        var race = Id((await server.LookupAsync("Humans")).Single());

        // The event is logged for the Humans race, so it shows in that player's event log.
        await player.ConsoleAsync(server, $"core.trigger_event 60 Monolith_found 0 0 {race}");
        var since = player.Count;
        await player.SendCommandAsync("core.toggle_event_log");

        var rows = await player.WaitForAsync("UI.Patch", p => p.GetRawText().Contains("event_log_grid"), since);
        Assert.Contains("Monolith_found", rows.GetRawText());
    }

    [Fact]
    public async Task AMineralDepositIsAddedEditedAndRemoved()
    {
        using var server = new ServerFixture();
        await using var player = await StartAsSpaceMasterAsync(server);
        var planet = SpawnedId(await player.ConsoleAsync(server, "core.spawn_planet 5000 6000"));

        // The reply starts with "Added mineral deposit" and names the deposit's id, which the
        // later lines use.
        var added = await player.ConsoleAsync(server, $"core.add_mineral_deposit {planet} p4x:duranium 1000 0.5");
        Assert.StartsWith("Added mineral deposit", added);
        var deposit = SpawnedId(added);
        Assert.StartsWith("Edited mineral deposit", await player.ConsoleAsync(server, $"core.edit_mineral_deposit {deposit} current_amount 250"));
        // An accessibility of 7 is refused, and a non-numeric amount likewise.
        Assert.StartsWith("Error", await player.ConsoleAsync(server, $"core.edit_mineral_deposit {deposit} accessibility 7"));
        Assert.StartsWith("Error", await player.ConsoleAsync(server, $"core.edit_mineral_deposit {deposit} current_amount lots"));
        // The two refused edits left the deposit as it was: amount 250, accessibility still 0.5.
        Assert.Contains("CurrentAmount=250, Accessibility=0.5", await player.ConsoleAsync(server, $"core.select_entity {deposit}"));
        // A second deposit of the same mineral on the same body is refused with an error that
        // starts "Error: Body".
        Assert.StartsWith("Error: Body", await player.ConsoleAsync(server, $"core.add_mineral_deposit {planet} p4x:duranium 5 0.5"));
        Assert.DoesNotContain("Error", await player.ConsoleAsync(server, $"core.remove_mineral_deposit {deposit}"));

        // Removing the same deposit again reports an error, so the first removal took effect.
        Assert.StartsWith("Error", await player.ConsoleAsync(server, $"core.remove_mineral_deposit {deposit}"));
    }

    [Fact]
    public async Task UnlockingAllTechnologyCompletesItForTheRaces()
    {
        using var server = new ServerFixture();
        await using var player = await StartAsSpaceMasterAsync(server);

        // The reply gives a count of unlocked technologies, matched with \d+.
        Assert.Matches(@"^Unlocked \d+ technologies", await player.ConsoleAsync(server, "dev.unlock_all_tech"));

        var research = await server.StageAsync("inspect_research", new { race = "Humans" });
        // inspect_research reports at least one completed technology for Humans.
        Assert.True(research.GetProperty("data").GetProperty("completedCount").GetInt32() > 0);
    }

    [Fact]
    public async Task CompletingAllGravSurveysChartsTheHomeSystem()
    {
        using var server = new ServerFixture();
        await using var player = await StartAsSpaceMasterAsync(server);
        var race = Id((await server.LookupAsync("Humans")).Single());

        // The race id given decides whose grav surveys are completed.
        Assert.StartsWith("Completed ", await player.ConsoleAsync(server, $"core.complete_all_grav {race}"));

        var survey = await server.StageAsync("inspect_survey", new { race = "Humans" });
        var sol = survey.GetProperty("data").GetProperty("systems").EnumerateArray().Single(s => s.GetProperty("name").GetString() == "Sol");
        Assert.True(sol.GetProperty("gravSurveyComplete").GetBoolean());
    }

    [Fact]
    public async Task AFullGeoSurveyRunTwiceKeepsOneRecordPerBody()
    {
        using var server = new ServerFixture();
        await using var player = await StartAsSpaceMasterAsync(server);
        var world = server.Services.GetRequiredService<IWorld>();
        // The full geo survey command belongs to the system viewer, so the viewer is opened first.
        await player.SendAndWaitForViewAsync("core.toggle_system_viewer", null, "system_viewer");

        await player.SendAndWaitForViewAsync("core.system_viewer.sm_full_geo_survey", null, "system_viewer");
        // The survey is run a second time on purpose; records it makes again must not be added
        // twice.
        await player.SendAndWaitForViewAsync("core.system_viewer.sm_full_geo_survey", null, "system_viewer");

        var records = world.GetComponents<SurveyedBodyRecordComponent>().Select(r => (r.Component.FactionEntityId, r.Component.BodyEntityId)).ToList();
        var progress = world.GetComponents<GeoSurveyProgressComponent>().Select(p => (p.Component.FactionEntityId, p.Component.BodyEntityId)).ToList();
        Assert.NotEmpty(records);
        // A list with no duplicate faction and body pair has as many entries as its distinct
        // pairs; the progress components obey the same rule.
        Assert.Equal(records.Distinct().Count(), records.Count);
        Assert.Equal(progress.Distinct().Count(), progress.Count);
    }

    [Fact]
    public async Task AnInstantBuildIsTheClassOwnersFromItsOwnPointsInOneFleet()
    {
        using var server = new ServerFixture();
        await using var player = await StartAsSpaceMasterAsync(server);
        var world = server.Services.GetRequiredService<IWorld>();
        var humans = Id((await server.LookupAsync("Humans")).Single());
        // Sums the ship build points the starting resources components hold for one race id.
        double Points(long race) => world.GetComponents<RaceStartingResourcesComponent>().Where(r => r.Id.Id == race).Sum(r => r.Component.ShipBuildPoints);
        async Task<List<(long Race, long Fleet)>> BuildAsync()
        {
            // Ships that exist before the build are noted, so only new ones are returned with
            // their race and fleet.
            var before = world.GetComponents<ShipInstance>().Select(s => s.Id).ToHashSet();
            var since = player.Count;
            await player.SendCommandAsync("core.class_design.sm_instant_build");
            // Waiting for the class design view's refresh makes sure the build has been handled
            // before the world is read.
            await player.WaitForAsync("UI.Update", u => SessionClient.ViewId(u) == "class_design", since);
            return world.GetComponents<ShipInstance>().Where(s => !before.Contains(s.Id))
                .Select(s => (s.Component.RaceEntityId, world.GetEntity(s.Id)!.Get<ShipFleetRef>().FleetEntityId)).ToList();
        }

        // Paused, so only the builds make ships.
        await player.SendCommandAsync("core.speed_pause");
        // The reply names the Humans race as the one whose build points were set to 150.
        Assert.Contains($"race entity {humans},0", await player.ConsoleAsync(server, "dev.set_build_points 150"));
        await player.SendAndWaitForViewAsync("core.toggle_class_design", null, "class_design");
        // A new class costs 35 build points a ship.
        await player.SendAndWaitForViewAsync("core.class_design.new_class", null, "class_design");
        // Two ships of the new class are asked for in one build.
        await player.SendAndWaitForViewAsync("core.class_design.sm_set_ship_count", new { value = 2 }, "class_design");

        var built = await BuildAsync();
        Assert.Equal(2, built.Count);
        Assert.All(built, ship => Assert.Equal(humans, ship.Race));
        // Both ships were put in one fleet.
        Assert.Single(built.Select(ship => ship.Fleet).Distinct());
        // Two ships at 35 points each cost 70, so 150 - 70 leaves 80.
        Assert.Equal(80, Points(humans));
        // The latest UI.Update shows 80 in the sm_build_points_display widget.
        Assert.Matches("\"text\":\"80\",[^{}]*\"id\":\"sm_build_points_display\"", player.Received("UI.Update")[^1].GetRawText());
        // Every other race still has 0 build points; only the class owner paid.
        Assert.All(world.GetComponents<RaceStartingResourcesComponent>().Where(r => r.Id.Id != humans), r => Assert.Equal(0, r.Component.ShipBuildPoints));

        // Outside Space Master mode the build is paid for only when the race can afford it.
        var since = player.Count;
        Assert.StartsWith("Space Master mode is now INACTIVE.", await player.ConsoleAsync(server, "sm.toggle"));
        // Switching the mode off refreshes the class design view, and that refresh is awaited
        // before building again.
        await player.WaitForAsync("UI.Update", u => SessionClient.ViewId(u) == "class_design", since);
        // With 80 points the race can pay 70 for two more ships.
        Assert.Equal(2, (await BuildAsync()).Count);
        // With 10 points left, less than one ship's 35, the next build makes no ships.
        Assert.Empty(await BuildAsync());
        // The refused build took no points, so 80 - 70 = 10 is left.
        Assert.Equal(10, Points(humans));
    }
}

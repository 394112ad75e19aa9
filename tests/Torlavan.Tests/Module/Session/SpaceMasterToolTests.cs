using System.Text.Json;
using System.Text.RegularExpressions;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Server;

namespace Torlavan.Tests.Module.Session;

/// <summary>
/// The Space Master console tools, typed by a player who switched Space Master mode on.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class SpaceMasterToolTests
{
    private static long Id(JsonElement entity) => entity.GetProperty("id").GetProperty("id").GetInt64();

    private static string SpawnedId(string reply) => Regex.Match(reply, @"Id = (\d+)").Groups[1].Value;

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

        Assert.StartsWith("Error: Space Master mode is not active", await player.ConsoleAsync(server, "core.spawn_planet 5000 5000"));
    }

    [Fact]
    public async Task SpawnedFleetsAndPlanetsStandWhereTheyWereAskedFor()
    {
        using var server = new ServerFixture();
        await using var player = await StartAsSpaceMasterAsync(server);

        var fleet = SpawnedId(await player.ConsoleAsync(server, "core.spawn_fleet 1000 2000 3"));
        var planet = SpawnedId(await player.ConsoleAsync(server, "core.spawn_planet 5000 6000"));

        Assert.Contains("Position: X=1000, Y=2000", await player.ConsoleAsync(server, $"core.select_entity {fleet}"));
        var described = await player.ConsoleAsync(server, $"core.select_entity {planet}");
        Assert.Contains("Position: X=5000, Y=6000", described);
        Assert.Contains("Type=Planet", described);
    }

    [Fact]
    public async Task AnEditedComponentValueIsWhatTheEntityThenHolds()
    {
        using var server = new ServerFixture();
        await using var player = await StartAsSpaceMasterAsync(server);
        var earth = Id((await server.LookupAsync("Earth")).Single());

        await player.ConsoleAsync(server, $"core.edit_entity {earth},0 Population Count 5");

        Assert.Contains("Population: Count=5,", await player.ConsoleAsync(server, $"core.select_entity {earth}"));
    }

    [Fact]
    public async Task AnInjectedEventIsLoggedForTheRace()
    {
        using var server = new ServerFixture();
        await using var player = await StartAsSpaceMasterAsync(server);
        var race = Id((await server.LookupAsync("Humans")).Single());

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

        var added = await player.ConsoleAsync(server, $"core.add_mineral_deposit {planet} p4x:duranium 1000 0.5");
        Assert.StartsWith("Added mineral deposit", added);
        var deposit = SpawnedId(added);
        Assert.StartsWith("Edited mineral deposit", await player.ConsoleAsync(server, $"core.edit_mineral_deposit {deposit} current_amount 250"));
        Assert.StartsWith("Error: Body", await player.ConsoleAsync(server, $"core.add_mineral_deposit {planet} p4x:duranium 5 0.5"));
        Assert.DoesNotContain("Error", await player.ConsoleAsync(server, $"core.remove_mineral_deposit {deposit}"));

        Assert.StartsWith("Error", await player.ConsoleAsync(server, $"core.remove_mineral_deposit {deposit}"));
    }

    [Fact]
    public async Task UnlockingAllTechnologyCompletesItForTheRaces()
    {
        using var server = new ServerFixture();
        await using var player = await StartAsSpaceMasterAsync(server);

        Assert.Matches(@"^Unlocked \d+ technologies", await player.ConsoleAsync(server, "dev.unlock_all_tech"));

        var research = await server.StageAsync("inspect_research", new { race = "Humans" });
        Assert.True(research.GetProperty("data").GetProperty("completedCount").GetInt32() > 0);
    }

    [Fact]
    public async Task CompletingAllGravSurveysChartsTheHomeSystem()
    {
        using var server = new ServerFixture();
        await using var player = await StartAsSpaceMasterAsync(server);
        var race = Id((await server.LookupAsync("Humans")).Single());

        Assert.StartsWith("Completed ", await player.ConsoleAsync(server, $"core.complete_all_grav {race}"));

        var survey = await server.StageAsync("inspect_survey", new { race = "Humans" });
        var sol = survey.GetProperty("data").GetProperty("systems").EnumerateArray().Single(s => s.GetProperty("name").GetString() == "Sol");
        Assert.True(sol.GetProperty("gravSurveyComplete").GetBoolean());
    }
}

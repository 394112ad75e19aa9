/*
 * Plays whole game flows through a server fixture and a connected client: quick start, the
 * new-game wizard, the race editor, console save and load, the save browser and screen navigation.
 * Most steps send a command and wait for the named view to arrive. The tests then check the world
 * through the server's lookup stage or with a query run on the game loop. RunPastAsync runs time
 * until the client's HUD passes a date, for tests that need the clock advanced first.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Naming;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Server;

namespace Torlavan.Tests.Module.Session;

[Collection(WorkingDirectoryCollection.Name)]
public sealed class GameSessionTests
{
    /// <summary>
    /// Lookup results nest an entity's numeric id under id.id and its owner's under owner.id; these
    /// helpers read those.
    /// </summary>
    private static long Id(JsonElement entity) => entity.GetProperty("id").GetProperty("id").GetInt64();

    private static long OwnerId(JsonElement entity) => entity.GetProperty("owner").GetProperty("id").GetInt64();

    [Fact]
    public async Task QuickStartFromTheMainMenuBuildsSolThePlayersRaceAndItsHomeworld()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();

        // Asks for the entities named Humans and Earth plus up to 1024 bodies; the checks below
        // rely on the named ones coming first, in the order asked.
        var found = await server.StageAsync("lookup", new { names = new[] { "Humans", "Earth" }, query = new { kind = "body", limit = 1024 } });

        var entities = found.GetProperty("data").EnumerateArray().ToList();
        Assert.Equal("race", entities[0].GetProperty("kind").GetString());
        Assert.Equal("colony", entities[1].GetProperty("kind").GetString());
        // The colony's owner id is the race's id, tying Earth to the player's race.
        Assert.Equal(Id(entities[0]), OwnerId(entities[1]));
        Assert.Contains(entities, e => e.GetProperty("kind").GetString() == "body" && e.GetProperty("name").GetString() == "Sol");
        // At least nine bodies, Sol among them, must have been created for the system.
        Assert.True(entities.Count(e => e.GetProperty("kind").GetString() == "body") >= 9);
        // The race is the player's: it may become their active race without Space Master mode.
        player.Watch("Player.ActiveRaceChanged");
        // The race id is sent as a string value, and the event returns it as a number.
        await player.SendCommandAsync("core.set_active_race", new { value = Id(entities[0]).ToString() });
        Assert.Equal(Id(entities[0]), (await player.WaitForAsync("Player.ActiveRaceChanged")).GetProperty("raceId").GetInt64());
    }

    [Fact]
    public async Task NewGameRunsThroughScenarioGameInfoAndTheRaceEditorIntoTheGame()
    {
        using var server = new ServerFixture();
        await using var player = await server.JoinAtMainMenuAsync();

        // Each step sends a command and waits for the view that should follow: scenario select,
        // game info, race editor, then the system view.
        await player.SendAndWaitForViewAsync("p4x.game.new", null, "scenario_select");
        await player.SendAndWaitForViewAsync("p4x.scenario.select", new { scenarioId = "p4x.sol_system" }, "scenario_select");
        await player.SendAndWaitForViewAsync("p4x.scenario.confirm", null, "game_info");
        await player.SendAndWaitForViewAsync("p4x.game.info.setting", new { id = "inp_starting_year", value = "2100" }, "game_info");
        await player.SendAndWaitForViewAsync("p4x.game.info.create", null, "race_editor");
        await player.SendAndWaitForViewAsync("core.race_editor.set", new { id = "inp_race_name", value = "Terrans" }, "race_editor");
        var game = await player.SendAndWaitForViewAsync("core.race_editor.confirm", null, "system_view");

        var found = await server.LookupAsync("Terrans", "Earth");
        Assert.Equal(["race", "colony"], found.Select(e => e.GetProperty("kind").GetString()));
        Assert.Equal(Id(found[0]), OwnerId(found[1]));
        // The HUD clock starts on the year the game was set up with.
        Assert.StartsWith("2100-01-01", Ships.QuickStartSession.Widget(game, "lbl_time").GetProperty("text").GetString());
        // So does the event log's time column.
        await player.ConsoleAsync(server, "debug.log");
        // Counts the messages received so far, so the wait below only matches patches that arrive
        // after the event log is opened.
        var since = player.Count;
        await player.SendCommandAsync("core.toggle_event_log");
        // Matches the raw patch text, so the time must appear exactly in this quoted form.
        await player.WaitForAsync("UI.Patch", p => p.GetRawText().Contains("\"time\":\"2100-01-01 00:00\""), since);
    }

    [Fact]
    public async Task TheRankThemePickedInTheRaceEditorIsTheRacesWhenAnEarlierGamesRaceHadItsName()
    {
        using var server = new ServerFixture();
        await using var player = await server.JoinAtMainMenuAsync();
        var registry = server.Services.GetRequiredService<IGameRegistry>();

        string? rankTheme = null;
        // Two games in a row, each with a race named Navy: the first starts with p4x.game.new and
        // the second with p4x.game.new.confirm, each picking a different rank theme.
        foreach (var (open, theme) in new[] { ("p4x.game.new", "Core:Royal_Navy"), ("p4x.game.new.confirm", "Core:United_States") })
        {
            await player.SendAndWaitForViewAsync(open, null, "scenario_select");
            await player.SendAndWaitForViewAsync("p4x.scenario.confirm", null, "game_info");
            await player.SendAndWaitForViewAsync("p4x.game.info.create", null, "race_editor");
            await player.SendAndWaitForViewAsync("core.race_editor.set", new { id = "inp_race_name", value = "Navy" }, "race_editor");
            await player.SendAndWaitForViewAsync("core.race_editor.set", new { id = "sel_rank_theme", value = theme }, "race_editor");
            await player.SendAndWaitForViewAsync("core.race_editor.confirm", null, "system_view");
            // Each pass overwrites rankTheme, so the assertion below sees only the second game's
            // result.
            rankTheme = await Colony.ColonyScreenTests.OnGameLoopAsync(server, player, world =>
            {
                // Stays -1 if no race is named Navy; if several races have that name, the last one
                // visited wins.
                var handle = -1;
                world.ForEach((EntityId id, ref RaceComponent race) =>
                {
                    if (race.Name.ToString() == "Navy")
                        handle = world.GetEntity(id)!.Get<FactionRankProfileComponent>().RankThemeHandle;
                });
                // Turns the handle into its theme id through the game registry resolved from the
                // server's services.
                return NamingThemeRegistry.GetRankThemeId(registry, handle);
            });
        }

        // The second game's race holds the theme picked for it, not the one the first game's race of that name had.
        Assert.Equal("Core:United_States", rankTheme);
    }

    [Fact]
    public async Task TheInfrastructureTheRaceEditorShowsIsTheStartedHomeworlds()
    {
        using var server = new ServerFixture();
        await using var player = await server.JoinAtMainMenuAsync();

        await player.SendAndWaitForViewAsync("p4x.game.new", null, "scenario_select");
        await player.SendAndWaitForViewAsync("p4x.scenario.confirm", null, "game_info");
        await player.SendAndWaitForViewAsync("p4x.game.info.create", null, "race_editor");
        await player.SendAndWaitForViewAsync("core.race_editor.set", new { id = "inp_race_name", value = "Builders" }, "race_editor");
        // Setting population to 320 makes the editor show Infrastructure 200, the number the
        // started colony must then hold.
        var editor = await player.SendAndWaitForViewAsync("core.race_editor.set", new { id = "inp_population", value = "320" }, "race_editor");
        Assert.Contains("Infrastructure 200", editor.GetRawText());
        await player.SendAndWaitForViewAsync("core.race_editor.confirm", null, "system_view");

        var infrastructure = await Colony.ColonyScreenTests.OnGameLoopAsync(server, player, world =>
        {
            // Stays -1 unless a colony owned by the race named Builders is found; colonies whose
            // owner entity is gone are skipped.
            var count = -1;
            world.ForEach((EntityId id, ref ColonyComponent colony) =>
            {
                var owner = world.GetEntity(colony.OwnerRaceId);
                if (owner is not null && owner.Get<RaceComponent>().Name.ToString() == "Builders")
                    count = world.GetEntity(id)!.Get<Torlavan4X.Core.Features.Industry.Components.ColonyIndustryCapacityComponent>().InfrastructureCount;
            });
            return count;
        });

        Assert.Equal(200, infrastructure);
    }

    [Fact]
    public async Task AGameSavedAndLoadedAtTheConsoleComesBackAsItWasSaved()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var earth = (await server.LookupAsync("Earth")).Single();

        // A console save writes Saves/before.json under the data directory.
        Assert.Equal("Saved successfully to 'before'.", await player.ConsoleAsync(server, "save before"));
        Assert.True(File.Exists(Path.Combine(server.DataDirectory, "Saves", "before.json")));
        // Destroys Earth through the server stage, so the load below has something to restore.
        Assert.True((await server.StageAsync("destroy", new { id = Id(earth) })).GetProperty("ok").GetBoolean());
        Assert.Empty(await server.LookupAsync("Earth"));

        Assert.StartsWith("Loaded 'before' successfully.", await player.ConsoleAsync(server, "load before"));
        // The restored Earth keeps the id it had when saved.
        Assert.Equal(Id(earth), Id((await server.LookupAsync("Earth")).Single()));
        // Loading a save that does not exist fails and leaves the world as it was, with one Earth.
        Assert.StartsWith("Error: Load failed", await player.ConsoleAsync(server, "load missing"));
        Assert.Single(await server.LookupAsync("Earth"));
    }

    [Fact]
    public async Task AGameLoadedAtTheConsoleGoesOnFromItsSavedDateAndTheSaveListNamesEachSave()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await RunPastAsync(server, player, "2050-01-01 00:00");
        await player.ConsoleAsync(server, "save before");
        var saved = "";
        // Reads the saved moment's date from the world's clock, then runs time past it so the load
        // has to take the game back.
        server.Services.GetRequiredService<IWorld>().ForEach((EntityId _, ref GameTimeComponent clock) => saved = clock.FormattedDate);
        await RunPastAsync(server, player, saved);

        Assert.StartsWith("Loaded 'before' successfully.", await player.ConsoleAsync(server, "load before"));
        // Waits half a second before saving again; the tick counts compared below must still
        // match.
        await Task.Delay(500);
        await player.ConsoleAsync(server, "save after");
        player.Watch("OnSaveListReceived");
        await player.SendCommandAsync("core.persistence.show_browser");

        // Each row names its save; the game saved after the load is at the date it was loaded at.
        var saves = (await player.WaitForAsync("OnSaveListReceived")).EnumerateArray()
            .ToDictionary(s => s.GetProperty("saveName").GetString()!, s => s.GetProperty("tickCount").GetInt64());
        // Ordering the keys makes the check independent of the order the browser lists saves in.
        Assert.Equal(["after", "before"], saves.Keys.Order());
        Assert.Equal(saves["before"], saves["after"]);
    }

    [Fact]
    public async Task AQuickStartAfterTimeHasRunStartsItsClockOnTheStartYear()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await RunPastAsync(server, player, "2050-01-02");

        // A quick start from a running game first brings up the main menu view, and the confirm
        // then builds the new game.
        await player.SendAndWaitForViewAsync("p4x.game.quick_start", null, "main_menu");
        await player.SendAndWaitForViewAsync("p4x.game.quick_start.confirm", null, "system_view");
        // Opening settings and going back yields a freshly built system view, whose HUD is read
        // below.
        await player.SendAndWaitForViewAsync("core.settings", null, "settings");
        var game = await player.SendAndWaitForViewAsync("core.navigation.back", null, "system_view");

        // The new game's HUD clock reads the default start year's first moment, not the old game's time.
        Assert.Equal("2050-01-01 00:00", Ships.QuickStartSession.Widget(game, "lbl_time").GetProperty("text").GetString());
    }

    /// <summary>Runs the clock until the player's HUD shows a date past <paramref name="date"/>, then pauses it.</summary>
    private static Task RunPastAsync(ServerFixture server, GameClient player, string date)
    {
        // Only HUD patches received after this call count.
        var since = player.Count;
        // CompareOrdinal orders the zero-padded, year-first date strings the same way as the
        // dates, so a patch matches once its HUD date sorts after the given one.
        return server.RunTimeUntilAsync(100_000, () => player.WaitForAsync("UI.Patch", p => string.CompareOrdinal(StagecraftTests.HudDate(p), date) > 0, since));
    }

    [Fact]
    public async Task AUiLoadItsModPolicyRefusesKeepsTheWorldAndSaysWhy()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await player.ConsoleAsync(server, "save modded");
        // The save names a mod this server does not have.
        var path = Path.Combine(server.DataDirectory, "Saves", "modded.json");
        var save = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path))!;
        // Adds a mod entry to the save header's Mods list and writes the file back, so the save
        // asks for a mod the server lacks.
        save["header"]!["Mods"]!.AsArray().Add(new System.Text.Json.Nodes.JsonObject { ["Id"] = "missing.mod", ["Version"] = "1.0.0" });
        File.WriteAllText(path, save.ToJsonString());

        // Loads with the Abort policy; the toast must name that policy, and exactly one Earth must
        // still be there.
        await player.SendCommandAsync("core.load_save", new { saveName = "modded", policy = "Abort" });

        var toast = await player.WaitForAsync("Toast.Show", t => t.GetProperty("title").GetString() == "Load Game");
        Assert.Contains("Abort", toast.GetProperty("message").GetString());
        Assert.Single(await server.LookupAsync("Earth"));
    }

    [Fact]
    public async Task ScreensOpenOverTheGameAndBackReturnsToIt()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();

        // Each back command must land on the system view again, after the settings screen and
        // after a navigated event log.
        await player.SendAndWaitForViewAsync("core.settings", null, "settings");
        await player.SendAndWaitForViewAsync("core.navigation.back", null, "system_view");
        await player.SendAndWaitForViewAsync("core.navigate_to_screen", new { screenId = "event_log" }, "event_log");
        await player.SendAndWaitForViewAsync("core.navigation.back", null, "system_view");
    }
}

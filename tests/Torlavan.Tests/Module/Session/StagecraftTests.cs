/*
 * End-to-end tests of the Stagecraft tool verbs against a live ServerFixture. Each test starts a
 * fresh server, often connects a player through QuickStartAsync, and calls verbs through
 * StageAsync, whose JSON result carries an "ok" flag and either "data" or "error". The tests then
 * check the outcome through the lookup endpoint, the player's received UI patches, or the
 * IGameLoop and IWorld services resolved from the server. The two Aurora import tests build a
 * small SQLite save with CreateAuroraDb before importing it.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan.Tests.AuroraImporter;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Server;

namespace Torlavan.Tests.Module.Session;

/// <summary>
/// The Stagecraft verbs as a tool calls them: POST /api/stage/invoke, which the game runs as the
/// stage.&lt;verb&gt; UI command through the verb registry.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class StagecraftTests
{
    /// <summary>
    /// Entity ids from the lookup come back as a nested object, so the number is read from "id"
    /// inside "id".
    /// </summary>
    private static long Id(JsonElement entity) => entity.GetProperty("id").GetProperty("id").GetInt64();

    /// <summary>
    /// Unwraps a verb result, failing the test if "ok" is false. Callers that expect a refusal read
    /// "ok" and "error" themselves instead.
    /// </summary>
    private static JsonElement Data(JsonElement result)
    {
        // The raw result is the failure message, so a refused verb shows its error text in the
        // test output.
        Assert.True(result.GetProperty("ok").GetBoolean(), result.GetRawText());
        return result.GetProperty("data");
    }

    [Fact]
    public async Task StartGameBuildsTheScenarioWithTheAskedNumberOfNprs()
    {
        using var server = new ServerFixture();

        // With npr_count = 1 the scenario holds the player race plus one NPR, which is why two
        // races are expected below.
        var started = Data(await server.StageAsync("start_game", new { npr_count = 1 }));

        Assert.Equal("p4x.sol_system", started.GetProperty("scenario").GetString());
        var races = started.GetProperty("races").EnumerateArray().ToList();
        Assert.Equal(2, races.Count);
        // Exactly one of the two races must be the player race named Humans.
        Assert.Single(races, r => r.GetProperty("isPlayer").GetBoolean() && r.GetProperty("name").GetString() == "Humans");
        Assert.True(started.GetProperty("colonies").GetInt32() >= 2);
        // The race and the starting ship class are found under their names and kinds.
        var found = await server.LookupAsync("Humans", "Columbus");
        // The expected value is an ordered sequence, so this relies on lookup results coming back
        // in the order the names were passed.
        Assert.Equal([("race", "Humans"), ("ship_class", "Columbus")], found.Select(e => (e.GetProperty("kind").GetString(), e.GetProperty("name").GetString())));
    }

    [Fact]
    public async Task AFleetTeleportedToABodyStaysThereWhileTimeRuns()
    {
        using var server = new ServerFixture();
        // npr_count = 0 leaves only the player race in the world.
        Data(await server.StageAsync("start_game", new { npr_count = 0 }));

        Data(await server.StageAsync("teleport", new { fleet = "Survey Squadron 1", body = "Mars" }));
        // Mars's x before any time runs, the reference the wait below compares against.
        var mars = (await server.LookupAsync("Mars")).Single().GetProperty("x").GetDouble();
        // Runs until Mars has moved on along its orbit.
        await server.RunTimeUntilAsync(86_400, async () =>
        {
            // Exact equality, so any change in x, however small, ends the poll. The poll checks
            // every 100 ms.
            while ((await server.LookupAsync("Mars")).Single().GetProperty("x").GetDouble() == mars)
                await Task.Delay(100);
            return mars;
        });

        var found = await server.LookupAsync("Survey Squadron 1", "Mars");
        // found[0] is the fleet and found[1] is Mars, in the order the names were passed. After
        // Mars has moved, matching coordinates show the fleet moved with it.
        Assert.Equal(found[1].GetProperty("x").GetDouble(), found[0].GetProperty("x").GetDouble());
        Assert.Equal(found[1].GetProperty("y").GetDouble(), found[0].GetProperty("y").GetDouble());
    }

    [Fact]
    public async Task ABlueprintSpawnsWithItsOverridesAndResetGoesBackToTheStartedGame()
    {
        using var server = new ServerFixture();
        Data(await server.StageAsync("start_game", new { npr_count = 0 }));

        // Overrides are keyed by component name. Here "core.metadata" replaces the blueprint's
        // name, so the spawned body can be looked up as "New Mars".
        Data(await server.StageAsync("spawn_from_blueprint", new { blueprintId = "sol.mars", overrides = new Dictionary<string, object> { ["core.metadata"] = new { Name = "New Mars" } } }));
        Assert.Equal("body", (await server.LookupAsync("New Mars")).Single().GetProperty("kind").GetString());

        // Reset must drop entities spawned after start_game and keep the scenario's own ones, such
        // as Earth.
        Data(await server.StageAsync("reset", new { }));
        Assert.Empty(await server.LookupAsync("New Mars"));
        Assert.Single(await server.LookupAsync("Earth"));
    }

    [Fact]
    public async Task AfterAResetTheConnectedPlayersHudDateRunsOnWithTheClock()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        Data(await server.StageAsync("reset", new { }));

        // The player's message count before the clock runs. It is passed to WaitForAsync as the
        // point the wait starts from.
        var since = player.Count;

        // The clock runs until the player, still on the game view, is sent a HUD date past the scenario's start.
        await server.RunTimeUntilAsync(3600, () => player.WaitForAsync("UI.Patch", p => string.CompareOrdinal(HudDate(p), "2050-01-01 00:00") > 0, since));
    }

    [Fact]
    public async Task ASpawnedNprHasAHomeworldColonyWithIndustry()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();

        // spawn_npr answers with the new race's id, and inspect_npr takes that id as a string.
        var race = Data(await server.StageAsync("spawn_npr", new { race_name = "Vorlon" })).GetProperty("raceId").GetInt64();

        var npr = Data(await server.StageAsync("inspect_npr", new { race = race.ToString() }));
        Assert.Equal("Vorlon", npr.GetProperty("race").GetProperty("name").GetString());
        // Single requires exactly one colony flagged as homeworld.
        var home = npr.GetProperty("colonies").EnumerateArray().Single(c => c.GetProperty("isHomeworld").GetBoolean());
        Assert.True(home.GetProperty("totalIndustry").GetDouble() > 0);
    }

    [Fact]
    public async Task AStockpileSetOnAColonyIsWhatTheColonyHolds()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();

        // The colony is named "Earth" and the resource "duranium".
        Data(await server.StageAsync("set_stockpile", new { colony = "Earth", resource = "duranium", amount = 1234 }));

        // The race argument also takes a name, as here, not only a numeric id.
        var humans = Data(await server.StageAsync("inspect_npr", new { race = "Humans" }));
        var earth = humans.GetProperty("colonies").EnumerateArray().Single(c => c.GetProperty("name").GetString() == "Earth");
        Assert.Equal(1234, earth.GetProperty("stockpile").GetProperty("duranium").GetDouble());
    }

    [Fact]
    public async Task InspectResearchAnswersForARaceAndRefusesAnIdThatIsNoEntity()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var humans = Id((await server.LookupAsync("Humans")).Single());

        // The race is passed as the entity id found by lookup, converted to a string.
        var research = Data(await server.StageAsync("inspect_research", new { race = humans.ToString() }));
        // An id with no entity behind it must give a refusal with an error message, not an
        // exception.
        var unknown = await server.StageAsync("inspect_research", new { race = "999999" });

        Assert.Equal("Humans", research.GetProperty("raceName").GetString());
        Assert.True(research.GetProperty("labs").GetInt32() > 0);
        Assert.False(unknown.GetProperty("ok").GetBoolean());
        Assert.Equal("Could not resolve race '999999'.", unknown.GetProperty("error").GetString());
    }

    [Fact]
    public async Task AdvanceTimeSetsTheSpeedOfTheGameLoop()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();

        // The verb's reported timeScale and the game loop's TimeScale must agree.
        Assert.Equal(5, Data(await server.StageAsync("advance_time", new { speed = 5 })).GetProperty("timeScale").GetDouble());
        Assert.Equal(5, server.Services.GetRequiredService<IGameLoop>().TimeScale);
        // Pausing sets the loop's TimeScale to 0.
        Data(await server.StageAsync("advance_time", new { pause = true }));
        Assert.Equal(0, server.Services.GetRequiredService<IGameLoop>().TimeScale);
        // pause = false together with speed sets the new speed in a single call.
        Data(await server.StageAsync("advance_time", new { pause = false, speed = 2 }));
        Assert.Equal(2, server.Services.GetRequiredService<IGameLoop>().TimeScale);
    }

    [Fact]
    public async Task ALoadedFixtureBringsBackTheWorldItWasSavedFrom()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // The GUID in "N" format (32 hex digits) makes the fixture name unique, so a save left by
        // another run cannot satisfy the list and load checks.
        var name = "t1-" + Guid.NewGuid().ToString("N");
        var earth = Id((await server.LookupAsync("Earth")).Single());

        Data(await server.StageAsync("save_fixture", new { name }));
        // Earth is destroyed after saving, so finding it again can only come from the fixture
        // load.
        Data(await server.StageAsync("destroy", new { id = earth }));
        Assert.Contains(name, Data(await server.StageAsync("list_fixtures", new { })).GetProperty("fixtures").EnumerateArray().Select(f => f.GetString()));
        Data(await server.StageAsync("load_fixture", new { name }));

        // The reloaded Earth keeps its saved entity id, not just its name.
        Assert.Equal(earth, Id((await server.LookupAsync("Earth")).Single()));
        // Loading a name that was never saved is refused.
        Assert.False((await server.StageAsync("load_fixture", new { name = name + "-missing" })).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task TheExternalSystemsQueryListsSolAndTheGeneratedSystemsAndDetailsEach()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();

        // systems.query returns the system list as an array directly under "data".
        var systems = Data(await server.StageAsync("systems.query", new { })).EnumerateArray().ToList();
        var sol = systems.Single(s => s.GetProperty("name").GetString() == "Sol").GetProperty("id").GetInt64();
        // The first system whose systemIndex is a number is the one detailed as a generated
        // system.
        var generated = systems.First(s => s.GetProperty("systemIndex").ValueKind == JsonValueKind.Number).GetProperty("id").GetInt64();
        var solDetail = Data(await server.StageAsync("systems.detail", new { id = sol }));
        var detail = Data(await server.StageAsync("systems.detail", new { id = generated }));

        Assert.All(systems, s => Assert.False(string.IsNullOrEmpty(s.GetProperty("name").GetString())));
        Assert.Equal("Sol", solDetail.GetProperty("name").GetString());
        Assert.True(solDetail.GetProperty("bodyCount").GetInt32() >= 9);
        Assert.Equal(generated, detail.GetProperty("systemId").GetInt64());
        // The detail's bodyCount must equal the number of entries in its bodies list.
        Assert.Equal(detail.GetProperty("bodyCount").GetInt32(), detail.GetProperty("bodies").GetArrayLength());
        // An id with no system entity gives this exact error text.
        Assert.Equal("System entity 999999 not found.", (await server.StageAsync("systems.detail", new { id = 999999 })).GetProperty("error").GetString());
    }

    [Fact]
    public async Task AnAuroraGameIsImportedIntoTheWorldAndExportedAgain()
    {
        using var server = new ServerFixture();
        // The save is written into the server's own data directory and passed to the verb by full
        // path.
        var db = Path.Combine(server.DataDirectory, "aurora.db");
        CreateAuroraDb(db);

        // The import report's "mapped" count must be positive. Its raw text is the failure message
        // below.
        var report = Data(await server.StageAsync("import_aurora", new { db_path = db }));
        var exported = Data(await server.StageAsync("export_aurora_ir", new { })).GetProperty("ir");

        Assert.True(report.GetProperty("mapped").GetInt32() > 0, report.GetRawText());
        // The game goes on from the imported game time, counted from the game's own start year (2050).
        await Task.Delay(500);
        // Stays 0 if no entity has a GameTimeComponent. Otherwise the ForEach leaves the last
        // clock's Ticks here.
        var ticks = 0L;
        server.Services.GetRequiredService<IWorld>().ForEach((EntityId _, ref GameTimeComponent clock) => ticks = clock.Ticks);
        // Ticks are read as DateTime ticks. The default gameTime of 31,557,600 seconds is 365.25
        // days: from 2050-01-01 that is 365 days to 2051-01-01 plus 6 hours, so the save's own
        // start year of 2025 plays no part.
        Assert.Equal(new DateTime(2051, 1, 1, 6, 0, 0), new DateTime(ticks));
        var found = await server.LookupAsync("Earth", "Humans");
        // Looking up "Earth" finds the imported population as a colony, not the body. "Humans"
        // finds the race.
        Assert.Equal(["colony", "race"], found.Select(e => e.GetProperty("kind").GetString()));
        // The colony's owner id must be the race's entity id.
        Assert.Equal(Id(found[1]), found[0].GetProperty("owner").GetProperty("id").GetInt64());
        Assert.Contains(exported.GetProperty("bodies").EnumerateArray(), b => b.GetProperty("name").GetString() == "Earth");
        // Clears pooled SQLite connections so none is left holding the save file open.
        SqliteConnection.ClearAllPools();
    }

    [Fact]
    public async Task AnImportedGamesHudDateIsTheDateOfANewEventLogRow()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var db = Path.Combine(server.DataDirectory, "aurora.db");
        // A game started in 2100 with a year of game time.
        CreateAuroraDb(db, gameTime: 31_536_000, startYear: 2100);

        var since = player.Count;
        Data(await server.StageAsync("import_aurora", new { db_path = db }));
        // The ordinal test against "2051" accepts "2051-01-01 00:00", because that string extends
        // the prefix "2051". A date computed from 2100 would also pass, so the date is checked
        // against the event log row below. The wait allows up to 60 seconds.
        var hud = await player.WaitForAsync("UI.Patch", p => HudDate(p) is { } date && string.CompareOrdinal(date, "2051") > 0, since, TimeSpan.FromSeconds(60));
        // Writes a log entry through the console so the event log has a row stamped after the
        // import.
        await player.ConsoleAsync(server, "debug.log after the import");
        since = player.Count;
        await player.SendCommandAsync("core.toggle_event_log");
        // The message is matched with its quotes so that only a patch carrying it as a JSON string
        // value counts.
        var rows = await player.WaitForAsync("UI.Patch", p => p.GetRawText().Contains("\"after the import\""), since, TimeSpan.FromSeconds(60));

        // Grid row patches are addressed by "on_id" with the setter "Rows". The message row is
        // taken from all rows in those patches.
        var row = rows.GetProperty("patches").EnumerateArray().Where(p => p.TryGetProperty("on_id", out var id) && id.GetString() == "event_log_grid" && p.GetProperty("setter").GetString() == "Rows")
            .SelectMany(p => p.GetProperty("value").EnumerateArray()).Single(r => r.GetProperty("message").GetString() == "after the import");
        // The row's time text must equal the HUD date the import produced.
        Assert.Equal(HudDate(hud), row.GetProperty("time").GetString());
        SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// Returns the last lbl_time value in one UI.Patch message, or null if that message does not
    /// touch lbl_time. Other test classes reuse it because it is internal.
    /// </summary>
    internal static string? HudDate(JsonElement patch) => patch.GetProperty("patches").EnumerateArray()
        .Where(x => x.TryGetProperty("targetId", out var id) && id.GetString() == "lbl_time")
        .Select(x => x.GetProperty("value").GetString()).LastOrDefault();

    /// <summary>An Aurora save of one game: Sol with Earth, the human race on it, a tech and a deposit.</summary>
    private static void CreateAuroraDb(string path, long gameTime = 31557600, int startYear = 2025) => AuroraDbReaderTests.CreateDb(path, $"""
            INSERT INTO FCT_Game VALUES (7, 'Test Game', {gameTime}, {startYear}, 1.0, 100, 1000, 1);
            INSERT INTO GovType VALUES (3, 'Democracy');
            INSERT INTO FCT_System VALUES (11, 7, 42, 1, 1.0, 1, 0);
            INSERT INTO DIM_KnownSystems VALUES (42, 0, 1.5, -2.5);
            INSERT INTO FCT_Star VALUES (101, 11, 7, 5, 'Sol', 1.0, 1);
            INSERT INTO FCT_SystemBody VALUES (21, 11, 7, 'Earth', 3, 3, 1, 4, 1.0, 6371, 1.0, 0.0167, 0, 0, 8766, 0, 0, 1.0, 0.0);
            INSERT INTO FCT_Race VALUES (1, 7, 0, NULL, 'Humans', 100, 1000, 200, 5000, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1);
            INSERT INTO FCT_Population VALUES (51, 7, 1, 11, 21, 'Earth', 8500.5, 1);
            INSERT INTO FCT_TechSystem VALUES (61, 'Trans-Newtonian Technology');
            INSERT INTO FCT_RaceTech VALUES (7, 1, 61, 0);
            INSERT INTO FCT_MineralDeposit VALUES (21, 11, 7, 1, 150000, 0.8, 100000, 1.0);
            """);
}

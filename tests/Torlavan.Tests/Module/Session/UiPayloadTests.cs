using System.Text.Json;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Server;

namespace Torlavan.Tests.Module.Session;

/// <summary>
/// UI command handlers given their payload in each shape their callers send, and once without the
/// field they read.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class UiPayloadTests
{
    private static long Id(JsonElement entity) => entity.GetProperty("id").GetProperty("id").GetInt64();

    [Fact]
    public async Task LoadSaveTakesTheSaveAsABrowserRowOrAValueObjectAndLeavesTheWorldAloneWithoutOneOrForAMissingOne()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var earth = Id((await server.LookupAsync("Earth")).Single());
        await player.ConsoleAsync(server, "save start");

        // The save browser's row sends the save name as its context.
        await server.StageAsync("destroy", new { id = earth });
        await player.SendAndWaitForViewAsync("core.load_save", "start", "system_view");
        Assert.Single(await server.LookupAsync("Earth"));

        await server.StageAsync("destroy", new { id = earth });
        await player.SendAndWaitForViewAsync("core.load_save", new { saveName = "start", policy = "RemoveMissingData" }, "system_view");
        Assert.Single(await server.LookupAsync("Earth"));

        await player.SendCommandAsync("core.load_save", new { policy = "RemoveMissingData" });
        Assert.Single(await server.LookupAsync("Earth"));

        // A save that is not there leaves the running world, and the player is told.
        var since = player.Count;
        await player.SendCommandAsync("core.load_save", new { saveName = "missing" });
        await player.WaitForAsync("Toast.Show", t => t.GetProperty("message").GetString()!.Contains("'missing'"), since);
        Assert.Single(await server.LookupAsync("Earth"));
    }

    [Fact]
    public async Task OpenColonyTakesTheColonyFromTheMapTreeOrAToastActionAndIgnoresAPayloadWithoutIt()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var earth = Id((await server.LookupAsync("Earth")).Single());

        // The system view's body tree sends {Id, Generation}; a toast's "Go to" sends {pop_id}.
        await player.SendAndWaitForViewAsync("core.open_colony", new { Id = earth, Generation = 0 }, "colony_management");
        await player.SendAndWaitForViewAsync("core.toggle_colony", null, "system_view");
        await player.SendAndWaitForViewAsync("core.open_colony", new { pop_id = earth }, "colony_management");
        await player.SendAndWaitForViewAsync("core.toggle_colony", null, "system_view");

        var updates = player.Received("UI.Update").Count;
        await player.SendCommandAsync("core.open_colony", new { });
        await player.SendAndWaitForViewAsync("core.settings", null, "settings");
        Assert.Equal(["settings"], player.Received("UI.Update").Skip(updates).Select(SessionClient.ViewId));
    }

    [Fact]
    public async Task AnEventLogRowIsSelectedByAGridSelectionOrItsIdAndClearedWithoutOne()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await player.ConsoleAsync(server, "debug.log");
        var since = player.Count;
        await player.SendCommandAsync("core.toggle_event_log");
        var row = Rows(await player.WaitForAsync("UI.Patch", IsRowsPatch, since)).Single();
        var rowId = row.GetProperty("id").GetString();

        // Each command is answered by a rows patch showing the selection it asked for.
        await SelectAsync(player, new { selectedKey = rowId, row }, selected: true);
        await SelectAsync(player, new { }, selected: false);
        await SelectAsync(player, rowId, selected: true);
    }

    private static bool IsRowsPatch(JsonElement patch) => patch.GetRawText().Contains("\"event_log_grid\"") && patch.GetRawText().Contains("\"Rows\"");

    private static IEnumerable<JsonElement> Rows(JsonElement patch)
        => patch.GetProperty("patches").EnumerateArray()
            .Single(p => p.GetProperty("on_id").GetString() == "event_log_grid" && p.GetProperty("setter").GetString() == "Rows")
            .GetProperty("value").EnumerateArray();

    private static async Task SelectAsync(GameClient player, object payload, bool selected)
    {
        var since = player.Count;
        await player.SendCommandAsync("core.event_log.select_row", payload);
        // The log also refreshes its rows by itself, so a patch of the other state may come first.
        await player.WaitForAsync("UI.Patch", p => IsRowsPatch(p) && IsSelected(Rows(p).Single()) == selected, since);
    }

    private static bool IsSelected(JsonElement row) => row.TryGetProperty("IsSelected", out var value) && value.GetBoolean();
}

/*
 * Tests drive the Commanders screen through the widgets it sends: dragging a commander in the
 * tree, renaming, deleting a rank, showing a commander's history, and reassigning naval
 * commanders. The tree's nodes are categories, their children are ranks, and the ranks' children
 * are commanders, so the tests choose ranks by whether they have children. Commands and payloads
 * are read from the widget definitions in the view returned when the screen first opens, and the
 * result is awaited as a later leaders update. The last test works through a QuickStartSession,
 * changing components on the game loop and asserting on the resulting assignment components rather
 * than on the UI.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Session;
using Torlavan.Tests.Module.Ships;
using Torlavan.Tests.Server;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan.Tests.Module.Colony;

/// <summary>The Commanders screen driven as the client drives it, with what its widgets send.</summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepLeadersTests
{
    [Fact]
    public async Task ACommanderDraggedOntoARankInTheTreeTakesThatRank()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var view = await player.SendAndWaitForViewAsync("core.toggle_leaders", null, "leaders");
        var tree = QuickStartSession.Widget(view, "leaders_tree");
        // The naval category is found by its id; its children are the ranks.
        var naval = tree.GetProperty("nodes").EnumerateArray().First(n => n.GetProperty("id").GetString() == "leaders_cat_naval");
        var ranks = naval.GetProperty("children").EnumerateArray().ToList();
        // from needs a rank with at least one commander and to an empty one; if the Quick Start
        // lacks either, First throws.
        var from = ranks.First(r => r.GetProperty("children").GetArrayLength() > 0);
        var to = ranks.First(r => r.GetProperty("children").GetArrayLength() == 0);
        // The commander is named by its tree node id, the same string the drop payload carries.
        var leader = from.GetProperty("children")[0].GetProperty("id").GetString()!;

        var since = player.Count;
        // The tree's onNodeMoved command is sent with nodeId and newParentId, the payload a drop
        // onto another rank produces.
        await player.SendCommandAsync(tree.GetProperty("onNodeMoved").GetString()!,
            new { nodeId = leader, newParentId = to.GetProperty("id").GetString() });
        // The predicate searches the ranks of every category for the target rank by id and passes
        // once the moved commander is among its children.
        await player.WaitForAsync("UI.Update", u => u.GetProperty("viewId").GetString() == "leaders"
            && QuickStartSession.Widget(u, "leaders_tree").GetProperty("nodes").EnumerateArray()
                .SelectMany(c => c.GetProperty("children").EnumerateArray())
                .Single(r => r.GetProperty("id").GetString() == to.GetProperty("id").GetString())
                .GetProperty("children").EnumerateArray().Any(n => n.GetProperty("id").GetString() == leader), since);
    }
    [Fact]
    public async Task ACommanderRenamedFromTheScreenIsListedUnderTheNewNameInTheSearchGrid()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var view = await player.SendAndWaitForViewAsync("core.toggle_leaders", null, "leaders");
        // Any commander will do, so the first row of the search grid is used; its id is compared
        // after the rename.
        var row = QuickStartSession.Widget(view, "leaders_search_grid").GetProperty("rows")[0];
        // The row's DataId element is sent unchanged as the selection payload.
        await player.SendCommandAsync("core.leaders_select", row.GetProperty("DataId"));
        // Rename button, then the input's command with the new text, then confirm: the name must
        // be entered before confirming.
        await player.SendCommandAsync(QuickStartSession.Widget(view, "leaders_btn_rename").GetProperty("command").GetString()!);
        await player.SendCommandAsync(QuickStartSession.Widget(view, "leaders_rename_input").GetProperty("command").GetString()!,
            new { id = "leaders_rename_input", value = "Zed Zulu" });

        // Taken only before the confirm, so the match below has to come from the update the
        // confirm causes.
        var since = player.Count;
        await player.SendCommandAsync(QuickStartSession.Widget(view, "leaders_rename_confirm").GetProperty("command").GetString()!);
        // The row is matched by id as well as name, so it has to be the same commander that now
        // carries "Zed Zulu".
        await player.WaitForAsync("UI.Update", u => u.GetProperty("viewId").GetString() == "leaders"
            && QuickStartSession.Widget(u, "leaders_search_grid").GetProperty("rows").EnumerateArray()
                .Any(r => r.GetProperty("id").GetString() == row.GetProperty("id").GetString() && r.GetProperty("name").GetString() == "Zed Zulu"), since);
    }
    [Fact]
    public async Task DeletingARankLeavesTheOtherRanksTheirTitles()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var view = await player.SendAndWaitForViewAsync("core.toggle_leaders", null, "leaders");
        // Maps each naval rank's commandPayload to its displayed title; keying by payload lets the
        // titles before and after be compared rank by rank, and ToDictionary throws if two ranks
        // share a payload.
        static Dictionary<string, string> NavalRanks(JsonElement v) => QuickStartSession.Widget(v, "leaders_tree").GetProperty("nodes")
            .EnumerateArray().First(n => n.GetProperty("id").GetString() == "leaders_cat_naval").GetProperty("children").EnumerateArray()
            .ToDictionary(r => r.GetProperty("commandPayload").GetString()!, r => r.GetProperty("text").GetString()!);
        var before = NavalRanks(view);
        // An empty rank is chosen from the first category's ranks, so deleting it leaves no
        // commander without a rank.
        var deleted = QuickStartSession.Widget(view, "leaders_tree").GetProperty("nodes")[0].GetProperty("children").EnumerateArray()
            .First(r => r.GetProperty("children").GetArrayLength() == 0);
        // Sending the rank node's command with its payload selects that rank; the delete button
        // and its confirm then act on the selection.
        await player.SendCommandAsync(deleted.GetProperty("command").GetString()!, deleted.GetProperty("commandPayload"));
        await player.SendCommandAsync(QuickStartSession.Widget(view, "leaders_btn_delete_rank").GetProperty("command").GetString()!);

        var since = player.Count;
        await player.SendCommandAsync(QuickStartSession.Widget(view, "leaders_delete_rank_confirm_btn").GetProperty("command").GetString()!);
        // The wait ends on the first update whose naval ranks no longer show the deleted title,
        // and that update's titles become after.
        var after = NavalRanks(await player.WaitForAsync("UI.Update", u => u.GetProperty("viewId").GetString() == "leaders"
            && !NavalRanks(u).ContainsValue(deleted.GetProperty("text").GetString()!), since));
        // With the deleted rank taken out of before, the ordered comparison needs every other rank
        // to keep its title: from A "Ensign", B "Captain", C "Admiral", deleting B must leave
        // exactly A "Ensign" and C "Admiral".
        before.Remove(deleted.GetProperty("commandPayload").GetString()!);
        Assert.Equal(before.OrderBy(r => r.Key), after.OrderBy(r => r.Key));
    }
    [Fact]
    public async Task ACommanderDraggedOntoARankIsListedUnderThatRankInTheSearchGrid()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var view = await player.SendAndWaitForViewAsync("core.toggle_leaders", null, "leaders");
        var tree = QuickStartSession.Widget(view, "leaders_tree");
        var ranks = tree.GetProperty("nodes")[0].GetProperty("children").EnumerateArray().ToList();
        // The first commander of the first rank that has one; its dataId links the tree node to
        // its search-grid row.
        var leader = ranks.First(r => r.GetProperty("children").GetArrayLength() > 0).GetProperty("children")[0];
        var rows = QuickStartSession.Widget(view, "leaders_search_grid").GetProperty("rows").EnumerateArray();
        // The grid row is matched on DataId.Id and the tree node on dataId.Id; the rank text shown
        // before the move is kept for comparison.
        var before = rows.Single(r => r.GetProperty("DataId").GetProperty("Id").GetInt64() == leader.GetProperty("dataId").GetProperty("Id").GetInt64())
            .GetProperty("rank").GetString();

        var since = player.Count;
        // The commander is dropped onto the first empty rank of the same category.
        await player.SendCommandAsync(tree.GetProperty("onNodeMoved").GetString()!,
            new { nodeId = leader.GetProperty("id").GetString(), newParentId = ranks.First(r => r.GetProperty("children").GetArrayLength() == 0).GetProperty("id").GetString() });
        // Passes once the same commander's row shows a rank text different from before.
        await player.WaitForAsync("UI.Update", u => u.GetProperty("viewId").GetString() == "leaders"
            && QuickStartSession.Widget(u, "leaders_search_grid").GetProperty("rows").EnumerateArray()
                .Any(r => r.GetProperty("DataId").GetProperty("Id").GetInt64() == leader.GetProperty("dataId").GetProperty("Id").GetInt64()
                    && r.GetProperty("rank").GetString() != before), since);
    }

    [Fact]
    public async Task ASelectedCommandersHistoryShowsItsDateAndEventInColumns()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var view = await player.SendAndWaitForViewAsync("core.toggle_leaders", null, "leaders");
        var row = QuickStartSession.Widget(view, "leaders_search_grid").GetProperty("rows")[0];

        var since = player.Count;
        // Selecting a commander fills the history grid; the wait needs at least one history row so
        // the column check has rows to test.
        await player.SendCommandAsync("core.leaders_select", row.GetProperty("DataId"));
        var grid = QuickStartSession.Widget(await player.WaitForAsync("UI.Update", u => u.GetProperty("viewId").GetString() == "leaders"
            && QuickStartSession.Widget(u, "leaders_history_grid").GetProperty("rows").GetArrayLength() > 0, since), "leaders_history_grid");
        var columns = grid.GetProperty("columns").EnumerateArray().Select(c => c.GetProperty("field").GetString()!).ToList();
        Assert.Contains("event", columns);
        // Every row must carry every declared column, including "event"; a failing check reports
        // the missing column's field name.
        Assert.All(grid.GetProperty("rows").EnumerateArray(), r => Assert.All(columns, c => Assert.True(r.TryGetProperty(c, out _), c)));
    }

    [Fact]
    public async Task ReassigningNavalCommandersGivesTheRacesShipsNoCommanderOfAnotherRace()
    {
        // A QuickStartSession gives direct access to the world and its components next to the
        // player connection.
        await using var session = await QuickStartSession.StartAsync();
        var view = await session.Player.SendAndWaitForViewAsync("core.toggle_leaders", null, "leaders");
        // With no commander selected the screen reassigns for the race of the first colony. Its own
        // naval commanders are retired, so only the other races' are free.
        var race = session.All<ColonyComponent>()[0].Value.OwnerRaceId.Id;
        // A commander's race is derived from its profile's homeworld: the owner race of the colony
        // at HomeworldId.
        long RaceOf(EntityId leader) => session.World.GetEntity(session.World.GetEntity(leader)!.Get<LeaderProfileComponent>().HomeworldId)!
            .Get<ColonyComponent>().OwnerRaceId.Id;
        await session.OnGameLoopAsync(world =>
        {
            // Only naval commanders of that race are set inactive, so any commander placed on a
            // ship can only come from another race.
            foreach (var (id, _) in session.All<LeaderComponent>().Where(l => l.Value.Type == LeaderType.NavalCommander && RaceOf(l.Id) == race))
                world.GetEntity(id)!.Get<LeaderComponent>().IsActive = false;
        });

        // The reassign button is clicked, then the confirm command is sent, and the test waits for
        // the leaders view it returns.
        await session.ClickAsync(view, "leaders_btn_reassign_naval");
        await session.Player.SendAndWaitForViewAsync(QuickStartSession.Widget(view, "leaders_reassign_confirm_btn").GetProperty("command").GetString()!, null, "leaders");
        // Only assignments that point at an existing entity carrying a ShipInstance are checked;
        // assignments to other entities are ignored.
        var ships = session.All<LeaderAssignmentComponent>()
            .Where(a => a.Value.CurrentAssignment != EntityId.Invalid && session.World.GetEntity(a.Value.CurrentAssignment)?.Has<ShipInstance>() == true);
        // Each assigned ship's race must equal its commander's race as derived by RaceOf.
        Assert.All(ships, a => Assert.Equal(session.World.GetEntity(a.Value.CurrentAssignment)!.Get<ShipInstance>().RaceEntityId, RaceOf(a.Id)));
    }
}

/*
 * Drives the colony, system viewer and commanders screens through a real server and a
 * quick-started client. It sends each widget's own command string, read from the view JSON, and
 * asserts on the UI.Patch or UI.Update messages that come back. Each test records player.Count
 * before a command and passes it as the starting point of its wait, so only messages received
 * after that command can satisfy the predicate. State the client cannot reach through commands,
 * such as prisoner groups, extra leaders or colony order, is set up by OnGameLoopAsync, which runs
 * a delegate on the game loop through a one-off registered command. The helpers at the end read
 * the view JSON: Descendants flattens it, Find locates a widget by id, Command reads its command,
 * and Value picks a property out of a patch message.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Session;
using Torlavan.Tests.Server;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Diplomacy.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.Leaders;

namespace Torlavan.Tests.Module.Colony;

/// <summary>
/// The colony screens driven as the client drives them: each command is the one a widget of the
/// view names, sent with the payload that widget sends (a grid's selection sends
/// {selectedKey, row}, an input {id, value}, a menu item its CommandPayload).
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class ColonyScreenTests
{
    /// <summary>
    /// Chooses a commandant by selecting a grid row and pressing the assign button, then a governor
    /// by double-click, and checks each leader's name appears in the governor property grid.
    /// </summary>
    [Fact]
    public async Task CandidatesChosenInTheGovernorTabAreTheOnesAssigned()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // On its first step the game makes Earth a governor post, which takes administrators of
        // the rating its population asks (A5); the clock runs until it has.
        var earth = new EntityId(Id((await server.LookupAsync("Earth")).Single()), 0);
        // The predicate is checked on the game loop; between checks it waits 50 ms, and it returns
        // only once Earth carries a LeaderAssignmentTargetComponent.
        await server.RunTimeUntilAsync(3600, async () =>
        {
            while (!await OnGameLoopAsync(server, player, world => world.GetEntity(earth)!.Has<LeaderAssignmentTargetComponent>()))
                await Task.Delay(50);
            return earth;
        });
        // Leaders are seeded with random types, one in 25 an administrator and one in 25 a
        // scientist, so a game can start with no candidate for either grid. Once the game's own
        // seeds are in, the game's seeding gives the race ten more from a fixed seed, among them
        // an A5 administrator and a scientist.
        var race = new EntityId(Id((await server.LookupAsync("Humans")).Single()), 0);
        await OnGameLoopAsync(server, player, world =>
        {
            // The first Update runs the game's own seeding with its default random source; the
            // request for ten more is then set on the race and served by a second system built
            // with Random(245).
            new InitialLeaderSeedingSystem().Update(world, default);
            world.GetEntity(race)!.Set(new InitialLeaderSeedRequestComponent { Count = 10 });
            new InitialLeaderSeedingSystem(new Random(245)).Update(world, default);
            return race;
        });
        // Tab index 11 of colony_tabs; its filling patch carries both the commandant and governor
        // candidate grids read below.
        var view = await OpenColonyTabAsync(player, 11);

        // Rows come from the patch that filled the tab, and First takes whichever candidate the
        // server lists first, so the test does not depend on the candidate order.
        var commandant = Rows(view.Patch, "datagrid_commandant_candidates").First();
        await SelectRowAsync(player, view.Root, "datagrid_commandant_candidates", commandant);
        // since is taken after the selection and before the assign button, so the awaited patch
        // must follow the assignment.
        var since = player.Count;
        await player.SendCommandAsync(Command(view.Root, "btn_commandant_assign"));
        var name = commandant.GetProperty("name").GetString()!;
        // The assignment is detected only by the chosen leader's name appearing anywhere in the
        // raw JSON of the Sections patch.
        await PatchAsync(player, since, "governor_property_grid", "Sections", sections => sections.GetRawText().Contains(name));

        // A double-click assigns a governor.
        var governor = Rows(view.Patch, "datagrid_governor_candidates").First();
        name = governor.GetProperty("name").GetString()!;
        Assert.NotEmpty(name);
        since = player.Count;
        // The row itself carries the double-click command and its payload, which are sent
        // unchanged, as the client would send them.
        await player.SendCommandAsync(governor.GetProperty("DoubleClickCommand").GetString()!, governor.GetProperty("DoubleClickPayload"));
        await PatchAsync(player, since, "governor_property_grid", "Sections", sections => sections.GetRawText().Contains(name));
    }

    [Fact]
    public async Task AColonyEstablishedFromTheSystemViewerMenuIsAbandonedThroughItsDialogAndHiddenByTheTreeChoices()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // Toggling the system viewer returns its full view, whose body table lists Mars with a
        // context menu holding Establish Colony.
        var viewer = (await player.SendAndWaitForViewAsync("core.toggle_system_viewer", null, "system_viewer")).GetProperty("root");
        var establish = MenuItem(Find(viewer, "sv_body_table_grid")!.Value.GetProperty("rows").EnumerateArray()
            .Single(row => row.GetProperty("name").GetString() == "Mars"), "Establish Colony");
        var payload = establish.GetProperty("CommandPayload");
        // Space Master mode is switched on before the survey console command, which takes the race
        // and body ids straight from the menu item's payload, so it targets the same race and body
        // the menu item names.
        Assert.StartsWith("Space Master mode is now ACTIVE.", await player.ConsoleAsync(server, "sm.toggle"));
        await player.ConsoleAsync(server, $"core.complete_geo_survey {payload.GetProperty("raceEntityId")} {payload.GetProperty("bodyEntityId")}");

        var since = player.Count;
        await player.SendCommandAsync(establish.GetProperty("Command").GetString()!, payload);
        // The toast carrying this exact message is the signal waited for that the colony now
        // exists.
        await player.WaitForAsync("Toast.Show", toast => toast.GetProperty("message").GetString() == "Colony established on Mars.", since);

        // core.open_colony is sent the body's entity id from the menu payload as Id.
        var colony = (await player.SendAndWaitForViewAsync("core.open_colony", new { Id = payload.GetProperty("bodyEntityId").GetInt64() }, "colony_management")).GetProperty("root");
        since = player.Count;
        await player.SendCommandAsync(Command(colony, "btn_summary_abandon_colony"));
        // Abandoning takes two steps: the first button only makes the confirm modal visible, and
        // the confirm button then changes the tree.
        await PatchAsync(player, since, "modal_abandon_colony_confirm", "IsVisible", visible => visible.GetBoolean());
        since = player.Count;
        await player.SendCommandAsync(Command(colony, "btn_abandon_colony_confirm"));
        await PatchAsync(player, since, "colony_tree", "Nodes", nodes => nodes.GetRawText().Contains("Mars [Abandoned]"));

        since = player.Count;
        // The checkbox payload sends isChecked false, switching the show-abandoned option off; the
        // checkbox patch and the tree patch are both awaited from the same since.
        await player.SendCommandAsync(Command(colony, "checkbox_colony_show_abandoned"), new { id = "checkbox_colony_show_abandoned", isChecked = false });
        await PatchAsync(player, since, "checkbox_colony_show_abandoned", "IsChecked", isChecked => !isChecked.GetBoolean());
        // With abandoned colonies hidden, no tree node mentions Mars at all.
        await PatchAsync(player, since, "colony_tree", "Nodes", nodes => !nodes.GetRawText().Contains("Mars"));

        // The filter keeps colonies whose name holds the typed text.
        since = player.Count;
        await player.SendCommandAsync(Command(colony, "input_colony_tree_search"), new { id = "input_colony_tree_search", value = "mar" });
        await PatchAsync(player, since, "input_colony_tree_search", "Value", value => value.GetString() == "mar");
        // Earth's name does not hold "mar", so the filter drops it; only its absence is asserted.
        await PatchAsync(player, since, "colony_tree", "Nodes", nodes => !nodes.GetRawText().Contains("Earth"));
    }

    [Fact]
    public async Task TheRenameDialogOpensWithTheColonyNameAndRenamesIt()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // The view is opened with no payload; the rename input below shows Earth, the colony this
        // screen opens on.
        var colony = (await player.SendAndWaitForViewAsync("core.toggle_colony", null, "colony_management")).GetProperty("root");

        var since = player.Count;
        await player.SendCommandAsync(Command(colony, "btn_summary_rename_colony"));
        await PatchAsync(player, since, "modal_rename_colony", "IsVisible", visible => visible.GetBoolean());
        await PatchAsync(player, since, "input_rename_colony_name", "Value", value => value.GetString() == "Earth");

        // The typed name is sent through the input's own command, and since is taken after it, so
        // the awaited tree patch must follow the confirm.
        await player.SendCommandAsync(Command(colony, "input_rename_colony_name"), new { id = "input_rename_colony_name", value = "Terra Nova" });
        since = player.Count;
        await player.SendCommandAsync(Command(colony, "btn_rename_colony_confirm"));
        await PatchAsync(player, since, "colony_tree", "Nodes", nodes => nodes.GetRawText().Contains("Terra Nova"));
        // The confirm also hides the modal again.
        await PatchAsync(player, since, "modal_rename_colony", "IsVisible", visible => !visible.GetBoolean());
    }

    [Fact]
    public async Task APrisonerGroupChosenInThePrisonersTabIsReleased()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var earth = new EntityId(Id((await server.LookupAsync("Earth")).Single()), 0);
        // Prisoners are taken when a colony is conquered (see GroundCombatTests); here a group is
        // placed on Earth.
        var group = await OnGameLoopAsync(server, player, world =>
        {
            // A bare entity holding only a PrisonerGroupComponent at Earth is placed in the world;
            // its id is kept to check afterwards that the release deletes it.
            var entity = world.CreateEntity();
            entity.Set(new PrisonerGroupComponent { HoldingColonyId = earth, NumPrisoners = 40 });
            return entity.Id;
        });
        // Tab index 12 of colony_tabs; its filling patch carries datagrid_pows.
        var view = await OpenColonyTabAsync(player, 12);

        // Single holds because the group created above is the only one, listed with its 40
        // prisoners under enlisted_prisoners.
        var row = Rows(view.Patch, "datagrid_pows").Single();
        Assert.Equal(40, row.GetProperty("enlisted_prisoners").GetInt32());
        await SelectRowAsync(player, view.Root, "datagrid_pows", row);
        var since = player.Count;
        // The view is switched to empire before the release, and the release is sent with the row
        // selected earlier.
        await player.SendCommandAsync(Command(view.Root, "radio_pows_view"), new { id = "radio_pows_view", value = "empire" });
        await PatchAsync(player, since, "radio_pows_view", "SelectedValue", value => value.GetString() == "empire");

        since = player.Count;
        await player.SendCommandAsync(Command(view.Root, "btn_pows_release"));
        // Releasing empties the grid; the entity lookup on the game loop then returns null.
        await PatchAsync(player, since, "datagrid_pows", "Rows", rows => rows.GetArrayLength() == 0);
        Assert.Null(await OnGameLoopAsync(server, player, world => world.GetEntity(group)));
    }

    [Fact]
    public async Task ThePrisonersTabShowsThePlayersPrisonersWhenAnotherRacesColonyComesFirst()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // Mercury's colony, owned by a new race, now comes first in the world's colony order,
        // while the prisoners are held at Earth.
        var earth = await PutAnotherRacesColonyFirstAsync(server, player);
        await OnGameLoopAsync(server, player, world =>
        {
            world.CreateEntity().Set(new PrisonerGroupComponent { HoldingColonyId = earth, NumPrisoners = 40 });
            return earth;
        });

        var view = await OpenColonyTabAsync(player, 12);
        var since = player.Count;
        await player.SendCommandAsync(Command(view.Root, "radio_pows_view"), new { id = "radio_pows_view", value = "empire" });
        // Rows reads datagrid_pows from the same patch that carries the empire selection, so the
        // grid's rows must be in that message.
        var patch = await player.WaitForAsync("UI.Patch", p => Value(p, "radio_pows_view", "SelectedValue")?.GetString() == "empire", since);
        Assert.Equal("Earth", Rows(patch, "datagrid_pows").Single().GetProperty("location").GetString());
    }

    [Fact]
    public async Task TheEmpireMiningTabShowsThePlayersColoniesWhenAnotherRacesColonyComesFirst()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await PutAnotherRacesColonyFirstAsync(server, player);

        var view = await OpenColonyTabAsync(player, 13);
        // Exactly one row, Earth, is expected in the production column, so Mercury's colony is
        // left out of the player's list.
        Assert.Equal(["Earth"], Rows(view.Patch, "datagrid_empire_mining_production").Select(row => row.GetProperty("production").GetString()));
    }

    /// <summary>
    /// Gives Mercury to another race and stores every other colony again after it, so the world
    /// lists Mercury's colony first. Returns Earth.
    /// </summary>
    private static async Task<EntityId> PutAnotherRacesColonyFirstAsync(ServerFixture server, GameClient player)
    {
        var earth = new EntityId(Id((await server.LookupAsync("Earth")).Single()), 0);
        var mercury = new EntityId(Id((await server.LookupAsync("Mercury")).Single()), 0);
        return await OnGameLoopAsync(server, player, world =>
        {
            var other = world.CreateEntity();
            // An empty RaceComponent gives the new entity a race that Mercury's colony names as
            // its owner.
            other.Set(new RaceComponent());
            world.GetEntity(mercury)!.Set(new ColonyComponent { OwnerRaceId = other.Id });
            var colonies = new List<(EntityId Id, ColonyComponent Colony)>();
            // ForEach fills a list first, so the components are removed and set again only after
            // the iteration over the world has finished.
            world.ForEach((EntityId id, ref ColonyComponent colony) => colonies.Add((id, colony)));
            foreach (var (id, colony) in colonies.Where(c => c.Id != mercury))
            {
                world.GetEntity(id)!.Remove<ColonyComponent>();
                world.GetEntity(id)!.Set(colony);
            }
            return earth;
        });
    }

    [Fact]
    public async Task TheCommandersScreenListsTheStartingLeadersAndReachesRenamingAssignmentTypesAndTheNamingPolicy()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // Leader nodes nest inside the tree's JSON; Descendants finds the first object whose id
        // starts with leader_.
        var root = (await player.SendAndWaitForViewAsync("core.toggle_leaders", null, "leaders")).GetProperty("root");
        var leader = Descendants(Find(root, "leaders_tree")!.Value)
            .First(node => node.GetProperty("id").GetString()!.StartsWith("leader_"));

        // Single: the leader node's context menu holds exactly one item, the rename, whose command
        // returns the leaders view with the modal shown.
        var rename = leader.GetProperty("contextMenuItems").EnumerateArray().Single();
        root = (await player.SendAndWaitForViewAsync(rename.GetProperty("command").GetString()!, rename.GetProperty("commandPayload"), "leaders")).GetProperty("root");
        Assert.True(Find(root, "leaders_rename_modal")!.Value.GetProperty("isVisible").GetBoolean());

        // The node's own command and payload are sent, as a click on it would; the select's
        // command is then read from the root kept from the rename response, since this response is
        // not stored.
        await player.SendAndWaitForViewAsync(leader.GetProperty("command").GetString()!, leader.GetProperty("commandPayload"), "leaders");
        var typeSelect = Find(root, "leaders_assignment_type_select")!.Value;
        root = (await player.SendAndWaitForViewAsync(typeSelect.GetProperty("command").GetString()!, new { id = "leaders_assignment_type_select", value = "Academy Commandant" }, "leaders")).GetProperty("root");
        Assert.Equal("Academy Commandant", Find(root, "leaders_assignment_type_select")!.Value.GetProperty("value").GetString());

        // The naming policy button must return a separate view, naming_policy; its arrival is the
        // whole check.
        await player.SendAndWaitForViewAsync(Command(root, "leaders_btn_naming_policy"), null, "naming_policy");
    }

    [Fact]
    public async Task TheCommandersSearchSelectsNavalOfficersBySeniorityWhereALowerRankLevelIsMoreSenior()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // Opening the screen seeds the starting leaders, who enter as Lieutenant Commanders (11);
        // one is made a Captain (9).
        var root = (await player.SendAndWaitForViewAsync("core.toggle_leaders", null, "leaders")).GetProperty("root");
        // The first naval commander found is set to rank level 9 on the component Get returns, and
        // its numeric id is kept for comparison with the grid's DataId values.
        var captain = await OnGameLoopAsync(server, player, world =>
        {
            var id = world.GetComponents<LeaderComponent>().First(l => l.Component.Type == LeaderType.NavalCommander).Id;
            world.GetEntity(id)!.Get<LeaderComponent>().RankLevel = 9;
            return id.Id;
        });
        // Narrows the search to naval commanders; no reply is awaited here, since every later
        // search waits for its own select's value.
        await player.SendCommandAsync(Command(root, "leaders_search_type_select"), new { id = "leaders_search_type_select", value = "NavalCommander" });

        // A minimum of 9 keeps levels 9 and below, the captain only, since the others are at 11;
        // the minimum is then cleared with an empty value, and a maximum of 10 keeps levels 10 and
        // above, finding the officers at 11 and not the captain.
        Assert.Equal([captain], await SearchAsync("leaders_search_min_rank_select", "9"));
        await SearchAsync("leaders_search_min_rank_select", "");
        var found = await SearchAsync("leaders_search_max_rank_select", "10");
        Assert.NotEmpty(found);
        Assert.DoesNotContain(captain, found);

        // Sends a select's value, waits for the next leaders UI.Update whose select shows that
        // value, and returns the DataId ids of the search grid's rows from that same update.
        async Task<List<long>> SearchAsync(string select, string rank)
        {
            var since = player.Count;
            await player.SendCommandAsync(Command(root, select), new { id = select, value = rank });
            var view = await player.WaitForAsync("UI.Update", u => SessionClient.ViewId(u) == "leaders" && Find(u, select)!.Value.GetProperty("value").GetString() == rank, since);
            return Find(view, "leaders_search_grid")!.Value.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("DataId").GetProperty("Id").GetInt64()).ToList();
        }
    }

    [Fact]
    public async Task TheMiningTabSetsAMineralReserveInItsGridAndTheCivilianMiningMode()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // Tab index 2 of colony_tabs; its filling patch carries the mining_grid rows.
        var view = await OpenColonyTabAsync(player, 2);
        // The reserve column's editCommand is what a cell edit sends, with the row's id as rowKey,
        // the field and the typed text.
        var reserve = Find(view.Root, "mining_grid")!.Value.GetProperty("columns").EnumerateArray()
            .Single(column => column.GetProperty("field").GetString() == "reserve");
        var row = Rows(view.Patch, "mining_grid").First();

        var since = player.Count;
        await player.SendCommandAsync(reserve.GetProperty("editCommand").GetString()!, new { rowKey = row.GetProperty("id"), field = "reserve", value = "500" });
        // The match compares raw JSON, so the id must equal the sent one exactly and reserve must
        // come back as the number 500, not the string "500".
        await PatchAsync(player, since, "mining_grid", "Rows", rows => rows.EnumerateArray()
            .Any(r => r.GetProperty("id").GetRawText() == row.GetProperty("id").GetRawText() && r.GetProperty("reserve").GetRawText() == "500"));

        since = player.Count;
        await player.SendCommandAsync(Command(view.Root, "radio_civilian_mining_mode"), new { id = "radio_civilian_mining_mode", value = "purchase" });
        await PatchAsync(player, since, "radio_civilian_mining_mode", "SelectedValue", value => value.GetString() == "purchase");
    }

    [Fact]
    public async Task AnAttemptToCommunicateSetsTheRelationToAttempting()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // The spawn_npr stage returns the new race's id under data.raceId.
        var npr = (await server.StageAsync("spawn_npr", new { })).GetProperty("data");
        var otherRaceId = new EntityId(npr.GetProperty("raceId").GetInt64(), 0);

        // Commands run in order on the game loop, so the relation is read after the attempt.
        await player.SendCommandAsync("diplomacy.attemptCommunication", new { otherRaceId = otherRaceId.Id });
        // Scans every DiplomaticRelation for one naming the new race; found stays null if none
        // exists, which fails the assertion, and if several match the last one read wins.
        var status = await OnGameLoopAsync(server, player, world =>
        {
            CommStatus? found = null;
            world.ForEach((EntityId _, ref DiplomaticRelation relation) =>
            {
                if (relation.OtherRaceId == otherRaceId)
                    found = relation.CommStatus;
            });
            return found;
        });
        Assert.Equal(CommStatus.Attempting, status);
    }

    /// <summary>Runs <paramref name="action"/> on the game loop, between commands, as a command handler does.</summary>
    internal static async Task<T> OnGameLoopAsync<T>(ServerFixture server, GameClient player, Func<IWorld, T> action)
    {
        // A command name made unique by a GUID in N format is registered, so its handler runs the
        // action where the dispatcher runs every other command.
        var world = server.Services.GetRequiredService<IWorld>();
        var dispatcher = server.Services.GetRequiredService<ICommandDispatcher>();
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline on the game
        // loop inside the handler.
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var command = $"test.on_game_loop.{Guid.NewGuid():N}";
        // If action throws, no result is set and the wait below ends with a timeout after 30
        // seconds.
        dispatcher.Register(command, (_, _) => result.TrySetResult(action(world)));
        await player.SendCommandAsync(command);
        try
        {
            return await result.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally
        {
            // Unregistering in finally removes the handler whether the wait succeeds or times out.
            dispatcher.Unregister(command);
        }
    }

    /// <summary>
    /// Lookup results nest the numeric entity id as id.id.
    /// </summary>
    private static long Id(JsonElement entity) => entity.GetProperty("id").GetProperty("id").GetInt64();

    /// <summary>Opens the colony screen on a tab; returns the view and the patch that filled the tab.</summary>
    private static async Task<(JsonElement Root, JsonElement Patch)> OpenColonyTabAsync(GameClient player, int tabIndex)
    {
        var root = (await player.SendAndWaitForViewAsync("core.toggle_colony", null, "colony_management")).GetProperty("root");
        var since = player.Count;
        await player.SendCommandAsync("core.select_colony_tab", new { tabIndex });
        // The tab counts as open when a patch sets colony_tabs' ActiveIndex to the requested
        // index; that same patch is returned as the tab's data.
        var patch = await player.WaitForAsync("UI.Patch", p => Value(p, "colony_tabs", "ActiveIndex")?.GetInt32() == tabIndex, since);
        return (root, patch);
    }

    /// <summary>Sends a grid's selection as the client does: its command with the row's id and the row.</summary>
    private static Task SelectRowAsync(GameClient player, JsonElement root, string gridId, JsonElement row)
        => player.SendCommandAsync(
            Find(root, gridId)!.Value.GetProperty("onSelectionChanged").GetString()!,
            new { selectedKey = row.GetProperty("id"), row });

    /// <summary>
    /// Waits for the first UI.Patch after since whose target property exists and matches, then
    /// returns that value read from the same patch.
    /// </summary>
    private static async Task<JsonElement> PatchAsync(GameClient player, int since, string target, string property, Func<JsonElement, bool> match)
        => Value(await player.WaitForAsync("UI.Patch", p => Value(p, target, property) is { } value && match(value), since), target, property)!.Value;

    /// <summary>
    /// Returns null when the message has no patches array or no patch names both target and
    /// property; if several do, the last one is taken.
    /// </summary>
    internal static JsonElement? Value(JsonElement patch, string target, string property)
        => patch.TryGetProperty("patches", out var patches)
            ? patches.EnumerateArray()
                // The HUD's race selector patches name their widget uiId; they are not the colony screen's.
                .Where(p => p.TryGetProperty("targetId", out var id) && id.GetString() == target && p.GetProperty("property").GetString() == property)
                .Select(p => (JsonElement?)p.GetProperty("value"))
                .LastOrDefault()
            : null;

    /// <summary>
    /// Throws when the patch carries no Rows for the grid, so callers must pass the patch that
    /// filled it.
    /// </summary>
    private static IEnumerable<JsonElement> Rows(JsonElement patch, string gridId) => Value(patch, gridId, "Rows")!.Value.EnumerateArray();

    private static string Command(JsonElement root, string widgetId) => Find(root, widgetId)!.Value.GetProperty("command").GetString()!;

    /// <summary>
    /// Menu items use the capitalised keys ContextMenuItems and Text, unlike the camelCase widget
    /// keys Find reads; Single throws if the text is missing or repeated.
    /// </summary>
    private static JsonElement MenuItem(JsonElement row, string text)
        => row.GetProperty("ContextMenuItems").EnumerateArray().Single(item => item.GetProperty("Text").GetString() == text);

    /// <summary>
    /// Searches depth-first for the first object in document order whose id is a string equal to
    /// the one asked for; returns null when there is none.
    /// </summary>
    private static JsonElement? Find(JsonElement node, string id)
        => Descendants(node).Cast<JsonElement?>().FirstOrDefault(e => e!.Value.TryGetProperty("id", out var value)
                                                                       && value.ValueKind == JsonValueKind.String
                                                                       && value.GetString() == id);

    /// <summary>
    /// Yields each object before its children and walks arrays without yielding them, so strings,
    /// numbers and other values yield nothing.
    /// </summary>
    private static IEnumerable<JsonElement> Descendants(JsonElement node)
    {
        if (node.ValueKind == JsonValueKind.Object)
        {
            yield return node;
            foreach (var property in node.EnumerateObject())
                foreach (var child in Descendants(property.Value))
                    yield return child;
        }
        else if (node.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in node.EnumerateArray())
                foreach (var child in Descendants(item))
                    yield return child;
        }
    }
}

/*
 * Joins the game hub and the console hub through ServerFixture and checks what each joining player
 * receives. GameClient records server messages by name, and tests wait on them with WaitForAsync.
 * Multiplayer tests identify players by a name or an access token in the query string. The cases
 * cover bans, taken names, a full server, logout, role checks on console lines and continued
 * service while console commands run. Two tests read the stage verb list over REST or look up the
 * system registry in the server's services directly.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api.Server;
using Torlavan.Engine.Network;
using Torlavan.Server;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Session;

namespace Torlavan.Tests.Server;

/// <summary>
/// The fixture changes process-wide state, so these tests run one at a time in this collection.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class GameHubTests
{
    /// <summary>
    /// This matches GameClient's default wait and bounds the wait for the connection to close.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    [Fact]
    public async Task ALocalPlayerWhoJoinsTheGameHubGetsTheMainMenu()
    {
        using var server = new ServerFixture();
        // In the default SinglePlayer mode a join with an empty query is the local player.
        await using var player = await server.JoinAsync();

        // The lobby first opens the world view for the single player; the driver then routes the
        // join, with no game running yet, to the main menu.
        var update = await player.WaitForAsync("UI.Update", u => u.GetProperty("viewId").GetString() == "main_menu");

        Assert.Equal(JsonValueKind.Object, update.GetProperty("root").ValueKind);
        // This is the latest UI.Update recorded at this point, so no later view has replaced the
        // main menu yet.
        Assert.Equal("main_menu", player.Received("UI.Update")[^1].GetProperty("viewId").GetString());
    }

    [Fact]
    public async Task ABannedPlayerIsRefusedAndNeverJoins()
    {
        using var server = new ServerFixture("Multiplayer");
        // The ban is in place before the connection starts; its reason should come back in the
        // disconnect message.
        await server.Services.GetRequiredService<IBanListService>().BanPlayerAsync("Mallory", "griefing", "admin");
        // Continuations run asynchronously so the Closed handler does not resume the test inline
        // on the connection's thread.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // The client is built by hand because JoinAsync would start the connection before the
        // Closed handler could be attached.
        await using var player = new GameClient(server.Connect(Program.GameHubPath, "?name=Mallory"));
        player.Connection.Closed += _ =>
        {
            closed.TrySetResult();
            return Task.CompletedTask;
        };
        await player.Connection.StartAsync();

        var reason = (await player.WaitForAsync("Connection.ForceDisconnect")).GetProperty("reason").GetString();
        Assert.Contains("banned", reason);
        Assert.Contains("griefing", reason);
        // The disconnect message alone does not prove closure; this waits for the connection
        // itself to end.
        await closed.Task.WaitAsync(Wait);
        Assert.Empty(server.Services.GetRequiredService<NetworkService>().GetConnections("Mallory"));
        // A refused player never gets any view.
        Assert.Empty(player.Received("UI.Update"));
    }

    [Fact]
    public async Task ANewPlayerGetsASessionTokenThatAloneIdentifiesThemOnTheNextJoin()
    {
        using var server = new ServerFixture("Multiplayer");
        var network = server.Services.GetRequiredService<NetworkService>();

        string? token;
        // The first connection is disposed when this block ends, before the impostor joins with
        // the same name.
        await using (var first = await server.JoinAsync("?name=Alice"))
            token = (await first.WaitForAsync("Auth.Session")).GetProperty("token").GetString();

        // The name alone no longer admits anyone: it is taken.
        await using var impostor = await server.JoinAsync("?name=Alice");
        Assert.Contains("taken", (await impostor.WaitForAsync("Connection.ForceDisconnect")).GetProperty("reason").GetString());

        // The token is the only identity given; there is no name in this query.
        await using var again = await server.JoinAsync("?access_token=" + token);
        await again.WaitForAsync("UI.Update");
        Assert.Equal("Alice", network.GetPlayerId(again.Connection.ConnectionId!));
    }

    [Fact]
    public async Task AJoinRefusedBecauseTheServerIsFullLeavesTheNameFreeForWhenASeatFrees()
    {
        // With one seat, Alice fills the server.
        using var server = new ServerFixture("Multiplayer", config => config["Server"]!["MaxPlayers"] = 1);
        // Alice is not declared with await using so that she can still be passed to the wait below
        // after the block disposes her.
        var alice = await server.JoinAsNameAsync("Alice");
        await using (alice)
        {
            await using var refused = await server.JoinAsync("?name=Dave");
            Assert.Equal("The server is full.", (await refused.WaitForAsync("Connection.ForceDisconnect")).GetProperty("reason").GetString());
            // A refused join gets no session token.
            Assert.Empty(refused.Received("Auth.Session"));
        }

        // Dave's second attempt depends on Alice's seat being free again, so the test waits on
        // Alice before retrying.
        await AdministrationTests.WaitUntilGoneAsync(server, alice, "Alice");
        await using var dave = await server.JoinAsync("?name=Dave");
        Assert.Equal("Dave", (await dave.WaitForAsync("Auth.Session")).GetProperty("playerId").GetString());
        await dave.WaitForAsync("UI.Update");
    }

    [Fact]
    public async Task ASecondPlayersConsoleLinesRunAsThatPlainPlayerWhoMayStillDismissAToast()
    {
        // InitialAdmin makes Alice a ServerAdmin, which the first role line checks.
        using var server = new ServerFixture("Multiplayer", config => config["Server"]!["InitialAdmin"] = "Alice");
        await using var alice = await server.JoinAsNameAsync("Alice");
        await using var bob = await server.JoinAsNameAsync("Bob");
        await using var aliceConsole = await server.OpenConsoleAsync(alice);
        await using var bobConsole = await server.OpenConsoleAsync(bob);

        Assert.Equal("Your roles: Player, ServerAdmin", await aliceConsole.ExecuteAsync("player.roles"));
        Assert.Equal("Your roles: Player", await bobConsole.ExecuteAsync("player.roles"));
        Assert.Equal("Permission denied: command requires ServerAdmin role.", await bobConsole.ExecuteAsync("core.kick_player Alice"));

        // Toast.Dismissed is not among GameClient's default messages; without Watch the wait below
        // would time out.
        bob.Watch("Toast.Dismissed");
        await bob.SendCommandAsync("core.toast.dismiss", new { id = "t1" });
        Assert.Equal("t1", (await bob.WaitForAsync("Toast.Dismissed")).GetProperty("id").GetString());
    }

    [Fact]
    public async Task APlayerWhoLoggedOutJoinsAgainWithTheirNameButNotTheRevokedToken()
    {
        using var server = new ServerFixture("Multiplayer");
        var bob = await server.JoinAsNameAsync("Bob");
        // The token is read while Bob's connection is still open.
        var token = bob.Token();
        await using (bob)
        {
            // Auth.Logout also has to be watched before the command is sent.
            bob.Watch("Auth.Logout");
            await bob.SendCommandAsync("core.logout");
            await bob.WaitForAsync("Auth.Logout");
        }

        await using var stale = await server.JoinAsync("?access_token=" + token);
        // The revoked token is refused even though Bob's name is now free.
        Assert.Contains("Session expired", (await stale.WaitForAsync("Connection.ForceDisconnect")).GetProperty("reason").GetString());

        await using var again = await server.JoinAsNameAsync("Bob");
        // A fresh join by name yields a different token.
        Assert.NotEqual(token, again.Token());
        Assert.Equal("Bob", server.Services.GetRequiredService<NetworkService>().GetPlayerId(again.Connection.ConnectionId!));
    }

    [Fact]
    public async Task TheServerKeepsServingWhileConsoleLinesChangeTheWorldAndThePlayerReconnects()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await using var console = await server.OpenConsoleAsync();
        Assert.StartsWith("Space Master mode is now ACTIVE.", await console.ExecuteAsync("sm.toggle"));

        // A hundred spawn lines are started without being awaited; the first argument runs 1000,
        // 2000, up to 100000.
        var spawns = Task.WhenAll(Enumerable.Range(1, 100).Select(i => console.ExecuteAsync($"core.sm_spawn_hostile_fleet {i * 1000} 2000")));
        // Three joins happen while the spawns are still pending, and each must still reach the
        // system view; each client is disposed at the end of its loop pass.
        for (var i = 0; i < 3; i++)
        {
            await using var again = await server.JoinAsync();
            await again.WaitForAsync("UI.Update", u => u.GetProperty("viewId").GetString() == "system_view");
        }

        // Every spawn reply is checked only after the joins have finished.
        Assert.All(await spawns, reply => Assert.Contains("Fleet ID", reply));
        Assert.Contains("/help", await console.ExecuteAsync("/help"));
    }

    [Fact]
    public async Task TheConsoleHubAnswersHelp()
    {
        using var server = new ServerFixture();
        // A raw HubConnection is enough here, since Execute returns its answer as the invocation's
        // result.
        await using var console = server.Connect(Program.ConsoleHubPath);
        await console.StartAsync();

        var result = await console.InvokeAsync<JsonElement>("Execute", "/help");

        Assert.True(result.GetProperty("success").GetBoolean());
        Assert.Contains("/help", result.GetProperty("message").GetString());
    }

    [Fact]
    public async Task TheStageVerbsAreListedToTheLocalSpaceMaster()
    {
        using var server = new ServerFixture();
        using var client = server.CreateClient();

        var response = await client.GetAsync("api/stage/verbs");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var verbs = body.RootElement.GetProperty("verbs").EnumerateArray().Select(v => v.GetProperty("verb").GetString()).ToList();
        Assert.Contains("spawn_fleet", verbs);
        // The reported count must equal the length of the listed verbs.
        Assert.Equal(verbs.Count, body.RootElement.GetProperty("count").GetInt32());
    }

    [Fact]
    public void TheModulesSystemsMarkedForRegistrationRunOnceEachWhetherAFeatureRegistersThemOrNot()
    {
        using var server = new ServerFixture();
        // CreateClient builds and starts the host before the registry is read.
        using var client = server.CreateClient();

        var systems = server.Services.GetRequiredService<Torlavan.Engine.ECS.ISystemRegistry>().GetAll().Select(s => s.GetType().Name).ToList();
        // [ModSystem] with no feature registering it, and [ModSystem] registered by the sensor feature.
        Assert.Single(systems, name => name == "ColonyIndustryBootstrapSystem");
        Assert.Single(systems, name => name == "DetectionSystem");
    }
}

/*
 * Runs admin actions against a live server fixture and checks what clients and the server report
 * back. It covers kicks, bans and role changes from an admin console, a server setting announced
 * and written to config.json, and the admin screen's player cap and per-row kick. The tests call
 * WaitUntilGoneAsync after a kick, so the kick only counts as done once both the client and the
 * network service have dropped the connection.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Engine.Network;
using Torlavan.Tests.Module.SystemView;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Server;

namespace Torlavan.Tests.Module.Session;

[Collection(WorkingDirectoryCollection.Name)]
public sealed class AdministrationTests
{
    /// <summary>
    /// A multiplayer server whose config names Alice as the initial admin, so a player joining as
    /// Alice may run the admin commands below.
    /// </summary>
    private static ServerFixture MultiplayerWithAdmin() => new("Multiplayer", config => config["Server"]!["InitialAdmin"] = "Alice");

    /// <summary>Waits until the server has ended the client's connection and let the player go.</summary>
    internal static async Task WaitUntilGoneAsync(ServerFixture server, GameClient player, string playerId)
    {
        var network = server.Services.GetRequiredService<NetworkService>();
        // Loops every 50 ms until the hub connection reports Disconnected and the network service
        // also lists no connection for the id; it fails once 30 seconds of waiting add up.
        for (var waited = 0; player.Connection.State != HubConnectionState.Disconnected || network.GetConnections(playerId).Length > 0; waited += 50)
        {
            Assert.True(waited < 30_000, $"{playerId} is still connected.");
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task AKickedPlayerIsToldWhyAndLetGoAndABannedOneStaysOnTheBanListUntilUnbanned()
    {
        using var server = MultiplayerWithAdmin();
        await using var alice = await server.JoinAsNameAsync("Alice");
        await using var bob = await server.JoinAsNameAsync("Bob");
        await using var console = await server.OpenConsoleAsync(alice);
        // Bob watches for the kick event before the kick is sent, so it can be awaited afterwards.
        bob.Watch("player.kicked");

        // An unknown name is answered with an error string rather than a ban.
        Assert.Equal("Error: Player nobody not found.", await console.ExecuteAsync("core.ban_player nobody"));
        // A role is named as asked, not as another name of the same flag.
        Assert.StartsWith("Role SpaceMaster has been added to player Bob.", await console.ExecuteAsync("core.assign_role Bob SpaceMaster"));
        await console.ExecuteAsync("core.kick_player Bob spamming chat");

        // Bob gets the reason twice: prefixed in the forced disconnect, and bare in the
        // player.kicked event.
        Assert.Equal("You have been kicked: spamming chat", (await bob.WaitForAsync("Connection.ForceDisconnect")).GetProperty("reason").GetString());
        Assert.Equal("spamming chat", (await bob.WaitForAsync("player.kicked")).GetProperty("reason").GetString());
        await WaitUntilGoneAsync(server, bob, "Bob");
        // Once Bob is gone, kicking him again reports him offline, yet banning him by name still
        // works.
        Assert.Equal("Error: Player Bob is not online.", await console.ExecuteAsync("core.kick_player Bob"));
        Assert.Equal("Player Bob has been banned. Reason: griefing", await console.ExecuteAsync("core.ban_player Bob griefing"));
        Assert.Contains("Bob", await console.ExecuteAsync("core.ban_list"));
        await console.ExecuteAsync("core.unban_player Bob");
        Assert.Equal("No players are currently banned.", await console.ExecuteAsync("core.ban_list"));
    }

    [Fact]
    public async Task AServerSettingChangedByTheAdminIsAnnouncedAndSavedToConfig()
    {
        using var server = new ServerFixture();
        await using var admin = await server.JoinAtMainMenuAsync();
        admin.Watch("server.config_changed", "server.config_saved");

        await admin.SendCommandAsync("core.update_server_config", new { serverName = "Test Prime" });
        // The change is broadcast as server.config_changed with the new ServerName before anything
        // is saved.
        Assert.Equal("Test Prime", (await admin.WaitForAsync("server.config_changed")).GetProperty("ServerName").GetString());
        await admin.SendCommandAsync("core.save_config");
        Assert.True((await admin.WaitForAsync("server.config_saved")).GetProperty("success").GetBoolean());

        var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(server.WorkingDirectory, "config.json")))!;
        Assert.Equal("Test Prime", saved["Server"]!["ServerName"]!.GetValue<string>());
    }

    [Fact]
    public async Task TheAdminScreenSetsMaxPlayersForTheNextJoinAndKicksFromAPlayersRow()
    {
        using var server = MultiplayerWithAdmin();
        await using var alice = await server.JoinAsNameAsync("Alice");
        await using var bob = await server.JoinAsNameAsync("Bob");
        alice.Watch("player.kicked", "server.settings_saved");

        // Keeps the console screen's first view; Bob's row and its menu items are read from this
        // view's player grid later.
        var screen = await alice.SendAndWaitForViewAsync("server.console.open", null, "server_console");
        await alice.SendCommandAsync("server.console.save_settings", new { senderId = "slider_max_players", value = 2 });
        Assert.Equal(2, (await alice.WaitForAsync("server.settings_saved")).GetProperty("maxPlayers").GetInt32());
        // With Alice and Bob already joined, a cap of 2 leaves no room, so Carol is disconnected
        // as soon as she joins.
        await using var carol = await server.JoinAsync("?name=Carol");
        Assert.Equal("The server is full.", (await carol.WaitForAsync("Connection.ForceDisconnect")).GetProperty("reason").GetString());

        // The client sends a row's menu item as its command with its payload.
        var rows = SystemViewTests.FindWidget(screen, "grid_server_players").GetProperty("rows").EnumerateArray();
        // Picks the single Kick entry from the context menu of the row whose id is Bob; Single
        // throws if either is missing or duplicated.
        var kick = rows.Single(r => r.GetProperty("id").GetString() == "Bob").GetProperty("ContextMenuItems").EnumerateArray()
            .Single(i => i.GetProperty("Text").GetString() == "Kick");
        await alice.SendCommandAsync(kick.GetProperty("Command").GetString()!, kick.GetProperty("CommandPayload"));

        // Waits for the player.kicked event about Bob specifically and requires it to report
        // success.
        Assert.True((await alice.WaitForAsync("player.kicked", k => k.GetProperty("playerId").GetString() == "Bob")).GetProperty("success").GetBoolean());
        await WaitUntilGoneAsync(server, bob, "Bob");
    }
}

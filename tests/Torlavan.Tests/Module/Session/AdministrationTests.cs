using System.Text.Json.Nodes;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Server;

namespace Torlavan.Tests.Module.Session;

[Collection(WorkingDirectoryCollection.Name)]
public sealed class AdministrationTests
{
    [Fact]
    public async Task AKickedPlayerIsToldWhyAndABannedOneStaysOnTheBanListUntilUnbanned()
    {
        using var server = new ServerFixture();
        await using var admin = await server.JoinAtMainMenuAsync();
        admin.Watch("player.kicked");
        const string player = "00000000000000000000000000000001";

        Assert.StartsWith("Error: Player nobody is not online", await admin.ConsoleAsync(server, "core.kick_player nobody"));
        await admin.ConsoleAsync(server, $"core.kick_player {player} spamming chat");

        Assert.Equal("You have been kicked: spamming chat", (await admin.WaitForAsync("Connection.ForceDisconnect")).GetProperty("reason").GetString());
        Assert.Equal("spamming chat", (await admin.WaitForAsync("player.kicked")).GetProperty("reason").GetString());
        Assert.Equal($"Player {player} has been banned. Reason: griefing", await admin.ConsoleAsync(server, $"core.ban_player {player} griefing"));
        Assert.Contains(player, await admin.ConsoleAsync(server, "core.ban_list"));
        await admin.ConsoleAsync(server, $"core.unban_player {player}");
        Assert.Equal("No players are currently banned.", await admin.ConsoleAsync(server, "core.ban_list"));
    }

    [Fact]
    public async Task AServerSettingChangedByTheAdminIsAnnouncedAndSavedToConfig()
    {
        using var server = new ServerFixture();
        await using var admin = await server.JoinAtMainMenuAsync();
        admin.Watch("server.config_changed", "server.config_saved");

        await admin.SendCommandAsync("core.update_server_config", new { serverName = "Test Prime" });
        Assert.Equal("Test Prime", (await admin.WaitForAsync("server.config_changed")).GetProperty("ServerName").GetString());
        await admin.SendCommandAsync("core.save_config");
        Assert.True((await admin.WaitForAsync("server.config_saved")).GetProperty("success").GetBoolean());

        var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(server.WorkingDirectory, "config.json")))!;
        Assert.Equal("Test Prime", saved["Server"]!["ServerName"]!.GetValue<string>());
    }
}

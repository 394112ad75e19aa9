using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api.Server;
using Torlavan.Engine.Network;
using Torlavan.Server;
using Torlavan.Tests.Engine;

namespace Torlavan.Tests.Server;

[Collection(WorkingDirectoryCollection.Name)]
public sealed class GameHubTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    [Fact]
    public async Task ALocalPlayerWhoJoinsTheGameHubGetsTheMainMenu()
    {
        using var server = new ServerFixture();
        await using var player = await server.JoinAsync();

        // The lobby first opens the world view for the single player; the driver then routes the
        // join, with no game running yet, to the main menu.
        var update = await player.WaitForAsync("UI.Update", u => u.GetProperty("viewId").GetString() == "main_menu");

        Assert.Equal(JsonValueKind.Object, update.GetProperty("root").ValueKind);
        Assert.Equal("main_menu", player.Received("UI.Update")[^1].GetProperty("viewId").GetString());
    }

    [Fact]
    public async Task ABannedPlayerIsRefusedAndNeverJoins()
    {
        using var server = new ServerFixture("Multiplayer");
        await server.Services.GetRequiredService<IBanListService>().BanPlayerAsync("Mallory", "griefing", "admin");
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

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
        await closed.Task.WaitAsync(Wait);
        Assert.Empty(server.Services.GetRequiredService<NetworkService>().GetConnections("Mallory"));
        Assert.Empty(player.Received("UI.Update"));
    }

    [Fact]
    public async Task ANewPlayerGetsASessionTokenThatAloneIdentifiesThemOnTheNextJoin()
    {
        using var server = new ServerFixture("Multiplayer");
        var network = server.Services.GetRequiredService<NetworkService>();

        string? token;
        await using (var first = await server.JoinAsync("?name=Alice"))
            token = (await first.WaitForAsync("Auth.Session")).GetProperty("token").GetString();

        // The name alone no longer admits anyone: it is taken.
        await using var impostor = await server.JoinAsync("?name=Alice");
        Assert.Contains("taken", (await impostor.WaitForAsync("Connection.ForceDisconnect")).GetProperty("reason").GetString());

        await using var again = await server.JoinAsync("?access_token=" + token);
        await again.WaitForAsync("UI.Update");
        Assert.Equal("Alice", network.GetPlayerId(again.Connection.ConnectionId!));
    }

    [Fact]
    public async Task TheConsoleHubAnswersHelp()
    {
        using var server = new ServerFixture();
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
        Assert.Equal(verbs.Count, body.RootElement.GetProperty("count").GetInt32());
    }

    [Fact]
    public void TheModulesSystemsMarkedForRegistrationRunOnceEachWhetherAFeatureRegistersThemOrNot()
    {
        using var server = new ServerFixture();
        using var client = server.CreateClient();

        var systems = server.Services.GetRequiredService<Torlavan.Engine.ECS.ISystemRegistry>().GetAll().Select(s => s.GetType().Name).ToList();
        // [ModSystem] with no feature registering it, and [ModSystem] registered by the sensor feature.
        Assert.Single(systems, name => name == "ColonyIndustryBootstrapSystem");
        Assert.Single(systems, name => name == "DetectionSystem");
    }
}

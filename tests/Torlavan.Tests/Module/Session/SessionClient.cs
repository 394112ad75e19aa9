using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api.Console;
using Torlavan.Tests.Server;

namespace Torlavan.Tests.Module.Session;

/// <summary>
/// Steps a player takes on the in-process server: join and reach the main menu, quick-start a game,
/// type a console line through the UI (<c>console.execute</c>, which runs on the game loop) and call
/// a Stagecraft verb through the HTTP gateway.
/// </summary>
internal static class SessionClient
{
    public static string? ViewId(JsonElement update) => update.GetProperty("viewId").GetString();

    public static async Task<GameClient> JoinAtMainMenuAsync(this ServerFixture server)
    {
        var player = await server.JoinAsync();
        await player.WaitForAsync("UI.Update", u => ViewId(u) == "main_menu");
        return player;
    }

    /// <summary>
    /// Joins and starts the Sol scenario from the main menu, as a player does (<see cref="Ships.QuickStartSession.StartAsync"/>):
    /// the whole start is in the world, the clock paused and auto-pause off.
    /// </summary>
    public static async Task<GameClient> QuickStartAsync(this ServerFixture server)
        => (await Ships.QuickStartSession.StartAsync(server)).Player;

    public static async Task<JsonElement> SendAndWaitForViewAsync(this GameClient player, string command, object? payload, string viewId)
    {
        var since = player.Count;
        await player.SendCommandAsync(command, payload);
        return await player.WaitForAsync("UI.Update", u => ViewId(u) == viewId, since);
    }

    /// <summary>Runs a console line as the player's console input does and returns what it printed.</summary>
    public static async Task<string> ConsoleAsync(this GameClient player, ServerFixture server, string line)
    {
        var console = server.Services.GetRequiredService<IConsoleService>();
        var sessionId = player.Connection.ConnectionId!;
        var before = console.GetBuffer(sessionId).Count;
        await player.SendCommandAsync("console.execute", new { value = line });
        for (var waited = 0; waited < 30_000; waited += 50)
        {
            var buffer = console.GetBuffer(sessionId);
            // The buffer holds the echoed line, then the output.
            if (buffer.Count >= before + 2)
                return string.Join("\n", buffer.Skip(before + 1));
            await Task.Delay(50);
        }

        throw new TimeoutException($"No console output for '{line}'.");
    }

    /// <summary>Joins a Multiplayer server by name, as a new player (or one who logged out).</summary>
    public static async Task<GameClient> JoinAsNameAsync(this ServerFixture server, string name)
    {
        var player = await server.JoinAsync("?name=" + name);
        await player.WaitForAsync("UI.Update");
        return player;
    }

    /// <summary>The session token the player was sent on joining.</summary>
    public static string Token(this GameClient player) => player.Received("Auth.Session")[0].GetProperty("token").GetString()!;

    /// <summary>A started console hub connection, as the player (SinglePlayer: none needed).</summary>
    public static async Task<HubConnection> OpenConsoleAsync(this ServerFixture server, GameClient? player = null)
    {
        var console = server.Connect(Torlavan.Server.Program.ConsoleHubPath, player is null ? "" : "?access_token=" + player.Token());
        await console.StartAsync();
        return console;
    }

    /// <summary>Runs a line on the console hub; what it printed.</summary>
    public static async Task<string> ExecuteAsync(this HubConnection console, string line)
        => (await console.InvokeAsync<JsonElement>("Execute", line)).GetProperty("message").GetString()!;

    /// <summary>POST /api/stage/invoke; the gateway's <c>StageResultPayload</c>.</summary>
    public static async Task<JsonElement> StageAsync(this ServerFixture server, string verb, object args)
    {
        using var http = server.CreateClient();
        // The controller maps its gateway connection once per process; each test server gets
        // the mapping a first call would have made on it.
        var network = server.Services.GetRequiredService<Torlavan.Engine.Network.NetworkService>();
        if (network.GetPlayerId(Torlavan.Server.Controllers.StageController.GatewayConnectionId) is null)
            network.MapConnection(Torlavan.Server.Hubs.GameHub.LocalPlayerId, Torlavan.Server.Controllers.StageController.GatewayConnectionId);
        var response = await http.PostAsJsonAsync("api/stage/invoke", new { verb, args, timeoutMs = 20_000 });
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>Runs the game clock at <paramref name="speed"/> until what <paramref name="seen"/> waits for has come, then pauses it; what came.</summary>
    public static async Task<T> RunTimeUntilAsync<T>(this ServerFixture server, int speed, Func<Task<T>> seen)
    {
        await server.StageAsync("advance_time", new { speed });
        var result = await seen().WaitAsync(TimeSpan.FromSeconds(60));
        await server.StageAsync("advance_time", new { pause = true });
        return result;
    }

    /// <summary>The entities a <c>lookup</c> of the names resolves, in order; names that resolve nowhere are left out.</summary>
    public static async Task<List<JsonElement>> LookupAsync(this ServerFixture server, params string[] names)
        => (await server.StageAsync("lookup", new { names })).GetProperty("data").EnumerateArray().ToList();
}

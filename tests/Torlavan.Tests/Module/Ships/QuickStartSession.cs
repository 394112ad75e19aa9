using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Tests.Server;
using Torlavan4X.Core.Components;

namespace Torlavan.Tests.Module.Ships;

/// <summary>
/// The server in-process with the local player joined and a quick-start game running, then paused
/// so that only the player's commands change the world.
/// </summary>
internal sealed class QuickStartSession : IAsyncDisposable
{
    private readonly ServerFixture _server;

    private QuickStartSession(ServerFixture server, GameClient player)
    {
        _server = server;
        Player = player;
    }

    public GameClient Player { get; }

    public ServerFixture Server => _server;

    public IWorld World => _server.Services.GetRequiredService<IWorld>();

    public IGameRegistry Registry => _server.Services.GetRequiredService<IGameRegistry>();

    /// <summary>Quick-starts on <paramref name="server"/> (by default a new one) and waits for the whole start.</summary>
    public static async Task<QuickStartSession> StartAsync(ServerFixture? server = null)
    {
        server ??= new ServerFixture();
        var player = await server.JoinAsync();
        var session = new QuickStartSession(server, player);
        await player.WaitForAsync("UI.Update", u => u.GetProperty("viewId").GetString() == "main_menu");
        // The queued session starts on the first simulated frame, so the clock must run.
        await player.SendCommandAsync("core.speed_normal");
        await player.SendCommandAsync("p4x.game.quick_start");
        for (var i = 0; i < 300 && session.Count<ColonyComponent>() == 0; i++)
            await Task.Delay(100);
        // Auto-pause off, as the settings' checkbox leaves it: the clock runs only as the test asks.
        await player.SendCommandAsync("core.toggle_autopause", new { id = "check_auto_pause", isChecked = false });
        // The pause is answered in a frame after the one that loads the scenario, so the whole start,
        // fleets included, is in the world by then; colonies alone may be seen while it loads.
        var since = player.Count;
        await player.SendCommandAsync("core.speed_pause");
        await player.WaitForAsync("UI.Patch", p => p.GetRawText().Contains("{\"id\":\"hud_speed_preset\",\"prop\":\"SelectedValue\",\"val\":\"0\"}"), since, TimeSpan.FromSeconds(60));
        await Task.Delay(500);
        return session;
    }

    /// <summary>Sends a command and waits until the server has answered it with a screen or a toast.</summary>
    public async Task SendAsync(string type, object? payload = null)
    {
        var since = Player.Count;
        await Player.SendCommandAsync(type, payload);
        await WaitForAnswerAsync(since);
    }

    private async Task WaitForAnswerAsync(int since)
    {
        for (var i = 0; i < 300 && Player.Count == since; i++)
            await Task.Delay(50);
        // Several messages may answer one command; let them all arrive.
        await Task.Delay(300);
    }

    /// <summary>Sends a command that opens a screen and waits for that screen.</summary>
    public async Task OpenAsync(string type, string viewId)
    {
        var since = Player.Count;
        await Player.SendCommandAsync(type);
        await Player.WaitForAsync("UI.Update", u => u.GetProperty("viewId").GetString() == viewId, since);
    }

    /// <summary>The last screen of that view the player was sent.</summary>
    public JsonElement View(string viewId)
        => Player.Received("UI.Update").Last(u => u.GetProperty("viewId").GetString() == viewId);

    /// <summary>The widget of that id in a screen.</summary>
    public static JsonElement Widget(JsonElement view, string id)
    {
        var stack = new Stack<JsonElement>([view.GetProperty("root")]);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            if (node.ValueKind == JsonValueKind.Array)
                foreach (var item in node.EnumerateArray()) stack.Push(item);
            if (node.ValueKind != JsonValueKind.Object) continue;
            if (node.TryGetProperty("id", out var nodeId) && nodeId.ValueKind == JsonValueKind.String && nodeId.GetString() == id)
                return node;
            foreach (var property in node.EnumerateObject()) stack.Push(property.Value);
        }
        throw new Xunit.Sdk.XunitException($"No widget {id} in view {view.GetProperty("viewId")}.");
    }

    /// <summary>The value of the option of a select (or item of a radio group) with that label.</summary>
    public static string OptionValue(JsonElement widget, string label)
    {
        var list = widget.TryGetProperty("options", out var options) ? options : widget.GetProperty("items");
        return list.EnumerateArray().First(o => o.GetProperty("label").GetString() == label).GetProperty("value").GetString()!;
    }

    /// <summary>Sends what a widget sends: its command with the value typed or chosen in it.</summary>
    public Task InputAsync(JsonElement view, string id, string value)
        => SendAsync(Widget(view, id).GetProperty("command").GetString()!, new { id, value });

    /// <summary>Clicks a button of the screen.</summary>
    public Task ClickAsync(JsonElement view, string id)
        => SendAsync(Widget(view, id).GetProperty("command").GetString()!);

    /// <summary>Selects a grid's row as the client does: its selection command with the row's id and the row.</summary>
    public Task SelectRowAsync(JsonElement view, string gridId, Func<JsonElement, bool> match)
    {
        var grid = Widget(view, gridId);
        var row = grid.GetProperty("rows").EnumerateArray().First(match);
        return SendAsync(grid.GetProperty("onSelectionChanged").GetString()!, new { selectedKey = row.GetProperty("id"), row });
    }

    /// <summary>Lets the clock run at <paramref name="factor"/> times real time for the given real time; then pauses.</summary>
    public async Task RunAsync(double factor, int milliseconds)
    {
        await Player.SendCommandAsync("core.set_speed", new { factor });
        await Task.Delay(milliseconds);
        await SendAsync("core.speed_pause");
    }

    /// <summary>Changes the world on the game loop, between commands, as a command handler does.</summary>
    public async Task OnGameLoopAsync(Action<IWorld> action)
    {
        var dispatcher = _server.Services.GetRequiredService<Torlavan.Api.UI.ICommandDispatcher>();
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var command = $"test.on_game_loop.{Guid.NewGuid():N}";
        dispatcher.Register(command, (_, _) =>
        {
            action(World);
            done.TrySetResult();
        });
        await Player.SendCommandAsync(command);
        try
        {
            await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally
        {
            dispatcher.Unregister(command);
        }
    }

    /// <summary>The entities holding <typeparamref name="T"/>, with their values.</summary>
    public List<(EntityId Id, T Value)> All<T>() where T : unmanaged, IComponent
    {
        var found = new List<(EntityId, T)>();
        World.ForEach((EntityId id, ref T value) => found.Add((id, value)));
        return found;
    }

    private int Count<T>() where T : unmanaged, IComponent
    {
        try
        {
            return All<T>().Count;
        }
        catch (Exception)
        {
            // The world is read while the game loop is building it.
            return 0;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Player.DisposeAsync();
        _server.Dispose();
    }
}

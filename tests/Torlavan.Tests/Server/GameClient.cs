using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Torlavan.Api.Network;

namespace Torlavan.Tests.Server;

/// <summary>
/// A game hub connection that records the server's messages by name and sends UI commands as the
/// client does (<c>SendInput</c> with an <see cref="InputBatch"/>).
/// </summary>
public sealed class GameClient : IAsyncDisposable
{
    /// <summary>Message names recorded from the start; <see cref="Watch"/> adds others.</summary>
    public static readonly string[] DefaultMessages =
    [
        "UI.Update", "UI.Patch", "UI.OverlayWindows", "Toast.Show", "stage.result", "Input.Definitions",
        "Connection.ForceDisconnect", "Connection.SessionRestored", "Auth.Session", "Window.StateChanged",
        "OnFeatureStateChanged", "Lobby.StateUpdated",
    ];

    private readonly List<(string Name, JsonElement Payload)> _messages = new();
    private readonly List<(string Name, Func<JsonElement, bool> Match, TaskCompletionSource<JsonElement> Result)> _waiters = new();

    public GameClient(HubConnection connection)
    {
        Connection = connection;
        Watch(DefaultMessages);
    }

    public HubConnection Connection { get; }

    /// <summary>How many messages have arrived; pass it as <c>since</c> to wait only for later ones.</summary>
    public int Count
    {
        get
        {
            lock (_messages) return _messages.Count;
        }
    }

    /// <summary>Records the named messages too.</summary>
    public void Watch(params string[] names)
    {
        foreach (var name in names)
            Connection.On<JsonElement>(name, payload => Record(name, payload));
    }

    /// <summary>The payloads of the named messages received so far.</summary>
    public IReadOnlyList<JsonElement> Received(string name)
    {
        lock (_messages) return _messages.Where(m => m.Name == name).Select(m => m.Payload).ToList();
    }

    /// <summary>Sends one UI command: <c>{type, payload}</c>, as a client command.</summary>
    public Task SendCommandAsync(string type, object? payload = null)
        => Connection.InvokeAsync("SendInput", new InputBatch { Commands = { new { type, payload } } });

    /// <summary>
    /// The first message of that name, among those from index <paramref name="since"/> on, that
    /// matches; waits up to <paramref name="timeout"/> (default 30 s) for it.
    /// </summary>
    public Task<JsonElement> WaitForAsync(string name, Func<JsonElement, bool>? match = null, int since = 0, TimeSpan? timeout = null)
    {
        match ??= _ => true;
        var result = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_messages)
        {
            var found = _messages.Skip(since).FirstOrDefault(m => m.Name == name && match(m.Payload));
            if (found.Name is not null) return Task.FromResult(found.Payload);
            _waiters.Add((name, match, result));
        }

        return result.Task.WaitAsync(timeout ?? TimeSpan.FromSeconds(30));
    }

    private void Record(string name, JsonElement payload)
    {
        lock (_messages)
        {
            _messages.Add((name, payload.Clone()));
            foreach (var waiter in _waiters.Where(w => w.Name == name && w.Match(payload)).ToList())
            {
                _waiters.Remove(waiter);
                waiter.Result.TrySetResult(payload.Clone());
            }
        }
    }

    public ValueTask DisposeAsync() => Connection.DisposeAsync();
}

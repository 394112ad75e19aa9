using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Server;
using Torlavan4X.Core.Components;
using Xunit.Abstractions;

namespace Torlavan.Tests.Module.Session;

[Collection(WorkingDirectoryCollection.Name)]
public sealed class ExploreTests(ITestOutputHelper output)
{
    static readonly string[] Extra = { "Player.ActiveRaceChanged", "OnSaveListReceived", "CommandPalette.FullIndex", "CommandPalette.Options", "CommandPalette.Patch", "CommandPalette.Schemas", "CommandPalette.Toggle", "Settings.Audio", "Settings.Interface", "Settings.Network", "Toast.Dismissed", "Toast.PreferencesUpdated", "player.banned", "player.kicked", "player.role_updated", "player.roles", "server.committed", "server.config_changed", "server.config_saved", "server.mode_changed", "server.settings_saved", "sm.status", "Auth.Logout", "spacemaster.mutation", "SystemView.CenterOn", "SystemView.SystemChanged", "GameState" };

    [Fact]
    public async Task Explore()
    {
        using var server = new ServerFixture();
        await using var player = await server.JoinAsync();
        player.Watch(Extra);
        var log = server.Services.GetRequiredService<IGameLogger>();
        await player.WaitForAsync("UI.Update", u => u.GetProperty("viewId").GetString() == "main_menu");
        var script = File.ReadAllLines("/tmp/torlavan/t1run/script.txt");
        var all = GameClient.DefaultMessages.Concat(Extra).ToArray();
        var seen = all.ToDictionary(n => n, n => 0);
        await using var console = server.Connect(Torlavan.Server.Program.ConsoleHubPath);
        await console.StartAsync();
        foreach (var line in script)
        {
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
            var sp = line.IndexOf(' ');
            var cmd = sp < 0 ? line : line[..sp];
            var payload = sp < 0 ? null : line[(sp + 1)..];
            log.Info("EXPLORE", "=== " + line);
            output.WriteLine("=== " + line);
            if (cmd == "con")
            {
                var r = await console.InvokeAsync<JsonElement>("Execute", payload);
                output.WriteLine("   con: " + Trunc(r.GetRawText(), 600));
                continue;
            }
            if (cmd == "http")
            {
                var sp2 = payload!.IndexOf(' ');
                var verb = sp2 < 0 ? payload : payload[..sp2];
                var args = sp2 < 0 ? "{}" : payload[(sp2 + 1)..];
                using var http = server.CreateClient();
                var resp = await http.PostAsync("api/stage/invoke", new StringContent("{\"verb\":\"" + verb + "\",\"args\":" + args + ",\"timeoutMs\":20000}", System.Text.Encoding.UTF8, "application/json"));
                output.WriteLine($"   http {(int)resp.StatusCode}: " + Trunc(await resp.Content.ReadAsStringAsync(), 700));
                continue;
            }
            if (cmd == "wait") { await Task.Delay(int.Parse(payload!)); continue; }
            await player.SendCommandAsync(cmd, payload is null ? null : JsonDocument.Parse(payload).RootElement);
            await Task.Delay(700);
            foreach (var n in all)
            {
                var got = player.Received(n);
                for (int i = seen[n]; i < got.Count; i++)
                    output.WriteLine($"   << {n} {Trunc(n == "UI.Update" ? "viewId=" + got[i].GetProperty("viewId") + " " + got[i].GetRawText() : got[i].GetRawText(), n == "UI.Update" ? 200 : 400)}");
                seen[n] = got.Count;
            }
        }
    }

    static string Trunc(string s, int n) => s.Length > n ? s[..n] + "..." : s;
}

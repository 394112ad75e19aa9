using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Server;

namespace Torlavan.Tests.Module.Session;

[Collection(WorkingDirectoryCollection.Name)]
public sealed class PlayerServicesTests
{
    [Fact]
    public async Task AnAudioSettingIsKeptForThePlayerAndShownWhenSettingsOpenAgain()
    {
        using var server = new ServerFixture();
        await using var player = await server.JoinAtMainMenuAsync();
        player.Watch("Settings.Audio");
        await player.SendAndWaitForViewAsync("core.settings", null, "settings");

        await player.SendCommandAsync("core.settings.set_audio", new { id = "slider_master_volume", value = 35 });

        Assert.Equal(35, (await player.WaitForAsync("Settings.Audio")).GetProperty("masterVolume").GetDouble());
        await player.SendCommandAsync("core.settings.close");
        var since = player.Count;
        await player.SendCommandAsync("core.settings");
        var shown = await player.WaitForAsync("UI.Patch", p => p.TryGetProperty("patches", out var patches)
            && patches.EnumerateArray().Any(x => x.GetProperty("targetId").GetString() == "slider_master_volume"), since);
        Assert.Equal(35, shown.GetProperty("patches").EnumerateArray()
            .Single(x => x.GetProperty("targetId").GetString() == "slider_master_volume").GetProperty("value").GetDouble());
    }

    [Fact]
    public async Task AFeatureSwitchedOffInTheModManagerIsDisabledAndAnnounced()
    {
        using var server = new ServerFixture();
        await using var player = await server.JoinAtMainMenuAsync();
        await player.SendAndWaitForViewAsync("core.toggle_mod_manager", null, "mod_manager");

        await player.SendCommandAsync("core.toggle_feature", new { featureId = "torlavan4x.core.programs", enabled = false });

        var changed = await player.WaitForAsync("OnFeatureStateChanged");
        Assert.Equal("torlavan4x.core.programs", changed.GetProperty("featureId").GetString());
        Assert.False(changed.GetProperty("enabled").GetBoolean());
        Assert.DoesNotContain("torlavan4x.core.programs", server.Services.GetRequiredService<IFeatureManager>().GetActiveIds());
    }

    [Fact]
    public async Task AnotherRaceBecomesActiveOnlyInSpaceMasterMode()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var npr = (await server.StageAsync("spawn_npr", new { })).GetProperty("data").GetProperty("raceId").GetInt64();

        await player.SendCommandAsync("core.set_active_race", new { value = npr.ToString() });
        await player.SendCommandAsync("sm.toggle");
        await player.SendCommandAsync("core.set_active_race", new { value = npr.ToString() });

        Assert.Equal(npr, (await player.WaitForAsync("Player.ActiveRaceChanged")).GetProperty("raceId").GetInt64());
        Assert.Single(player.Received("Player.ActiveRaceChanged"));
        Assert.Contains("ACTIVE", await player.ConsoleAsync(server, "sm.status"));
    }

    [Fact]
    public async Task AToastReachesThePlayerUntilTheyMuteAllToasts()
    {
        using var server = new ServerFixture();
        await using var player = await server.JoinAtMainMenuAsync();
        player.Watch("Toast.PreferencesUpdated");

        await player.ConsoleAsync(server, "debug.toast first");
        Assert.Equal("first", (await player.WaitForAsync("Toast.Show")).GetProperty("message").GetString());
        await player.SendCommandAsync("core.toast.toggle_global_mute");
        Assert.True((await player.WaitForAsync("Toast.PreferencesUpdated")).GetProperty("globalMute").GetBoolean());
        await player.ConsoleAsync(server, "debug.toast second");

        Assert.Single(player.Received("Toast.Show"));
    }

    [Fact]
    public async Task AnEventOfTheGameIsListedInTheEventLog()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var logged = await player.ConsoleAsync(server, "debug.log");
        var message = logged[(logged.IndexOf(": ", StringComparison.Ordinal) + 2)..];

        var since = player.Count;
        await player.SendCommandAsync("core.toggle_event_log");

        var rows = await player.WaitForAsync("UI.Patch", p => p.GetRawText().Contains("event_log_grid"), since);
        Assert.Contains(message, rows.GetRawText());
    }

    [Fact]
    public async Task TheCommandPaletteIndexesTheSystemsOfTheGame()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        player.Watch("CommandPalette.FullIndex", "CommandPalette.Toggle");
        var since = player.Count;

        await player.SendCommandAsync("core.command_palette.open");

        await player.WaitForAsync("CommandPalette.Toggle");
        var index = await player.WaitForAsync("CommandPalette.FullIndex", i => i.GetRawText().Contains("\"System\""), since);
        Assert.Contains(index.EnumerateArray(), e => e.GetProperty("type").GetString() == "System" && e.GetProperty("name").GetString() == "Sol");
    }
}

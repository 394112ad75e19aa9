using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Server;
using Torlavan4X.Core.Features.Programs.Components;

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
            && patches.EnumerateArray().Any(x => x.TryGetProperty("targetId", out var id) && id.GetString() == "slider_master_volume"), since);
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
        player.Watch("Player.ActiveRaceChanged");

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
        var message = logged[(logged.LastIndexOf(": ", StringComparison.Ordinal) + 2)..];

        var since = player.Count;
        await player.SendCommandAsync("core.toggle_event_log");

        var rows = await player.WaitForAsync("UI.Patch", p => p.GetRawText().Contains("event_log_grid"), since);
        Assert.Contains(message, rows.GetRawText());
    }

    [Fact]
    public async Task TheCommandPaletteIndexesTheGameAndOffersAFleetItsDestinations()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        player.Watch("CommandPalette.FullIndex", "CommandPalette.Toggle");
        var since = player.Count;

        await player.SendCommandAsync("core.command_palette.open");

        await player.WaitForAsync("CommandPalette.Toggle");
        var index = await player.WaitForAsync("CommandPalette.FullIndex", i => i.GetRawText().Contains("\"System\""), since);
        Assert.Contains(index.EnumerateArray(), e => e.GetProperty("type").GetString() == "System" && e.GetProperty("name").GetString() == "Sol");

        // A fleet order's destination step offers the bodies of the fleet's system.
        player.Watch("CommandPalette.Options");
        var fleet = (await server.LookupAsync("Survey Squadron 1")).Single().GetProperty("id").GetProperty("id").GetInt64();
        await player.SendCommandAsync("core.command_palette.request_options", new { parameter_key = "destination", fleet_id = fleet.ToString() });
        var destinations = await player.WaitForAsync("CommandPalette.Options");
        Assert.Contains(destinations.GetProperty("options").EnumerateArray(), o => o.GetProperty("name").GetString() == "Mars");
    }

    [Fact]
    public async Task AKeyBoundToAnActionIsInTheDefinitionsAndRefusedForAnother()
    {
        using var server = new ServerFixture();
        await using var player = await server.JoinAtMainMenuAsync();
        await player.SendAndWaitForViewAsync("core.settings", null, "settings");
        var since = player.Count;

        await player.SendCommandAsync("core.input.set_binding", new { actionId = "camera.pan_up", key = "F9" });

        var definitions = await player.WaitForAsync("Input.Definitions", since: since);
        var panUp = definitions.GetProperty("actions").EnumerateArray().Single(a => a.GetProperty("id").GetString() == "camera.pan_up");
        Assert.Equal("F9", panUp.GetProperty("binding").GetProperty("key").GetString());
        since = player.Count;
        await player.SendCommandAsync("core.input.set_binding", new { actionId = "camera.pan_down", key = "A" });
        var alert = await player.WaitForAsync("UI.Patch", p => p.GetRawText().Contains("Already bound"), since, TimeSpan.FromSeconds(5));
        Assert.Contains("Already bound to: Pan Left", alert.GetRawText());
    }

    [Fact]
    public async Task AProgramCreatedAndActivatedIsKeptInTheGameInItsNewState()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();

        await player.SendCommandAsync("core.programs.create", new { planId = "mine-mars", type = "mining", payload = new { body = "Mars" } });
        await player.SendCommandAsync("core.programs.activate", new { planId = "mine-mars", type = "mining" });
        await player.ConsoleAsync(server, "save programs");

        using var save = JsonDocument.Parse(File.ReadAllText(Path.Combine(server.DataDirectory, "Saves", "programs.json")));
        var plan = save.RootElement.GetProperty("world").EnumerateArray()
            .SelectMany(e => e.GetProperty("components").EnumerateObject())
            .Select(c => c.Value)
            .Single(c => c.TryGetProperty("planId", out var id) && id.GetString() == "mine-mars");
        Assert.Equal((int)PlanState.Active, plan.GetProperty("state").GetInt32());
        Assert.Equal("mining", plan.GetProperty("type").GetString());
    }
}

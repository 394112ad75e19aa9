/*
 * Exercises a player's services on an in-process server: settings, the mod manager and a local mod
 * hub, auto-pause, the active race, toasts, the event and combat logs, the command palette, key
 * bindings and programs. Each test joins through a GameClient, sends UI commands and waits for
 * what the server pushes back (UI.Update, UI.Patch, Toast.Show and other messages); it then checks
 * the result against server services, console output or stage verbs. Most waits first record
 * player.Count and pass it as since, so a message that came before the command cannot satisfy the
 * wait. Descendants walks view JSON, ClickInspectorActionAsync drives the mod manager's inspector,
 * and WriteModZip builds a loadable mod for the hub tests.
 */
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Server;
using Torlavan.Tests.Module.SystemView;
using Torlavan.Stubs.ModHub;
using Torlavan4X.Core.Features.Combat.Events;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.Programs.Components;

namespace Torlavan.Tests.Module.Session;

/// <summary>
/// Tests in this xUnit collection run one at a time, not in parallel with each other, since they
/// share the working directory.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class PlayerServicesTests
{
    [Fact]
    public async Task EveryChoiceAndSliderEndTheSettingsViewOffersIsKeptAndShownWhenSettingsOpenAgain()
    {
        // Each test owns its server and disposes it at the end, so no state outlives the test
        // through the fixture.
        using var server = new ServerFixture();
        await using var player = await server.JoinAtMainMenuAsync();
        var view = await player.SendAndWaitForViewAsync("core.settings", null, "settings");

        // Every option of each select, then each slider's end, as the client sends them.
        var kept = new Dictionary<string, string>();
        // Descendants yields every JSON object under the root, so widgets are found however deeply
        // the layout nests them.
        foreach (var widget in Descendants(view.GetProperty("root")))
        {
            // A widget without a command, or with a non-string one, gets null here and is skipped
            // by the next test.
            var command = widget.TryGetProperty("command", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
            if (command is not ("core.settings.set_interface" or "core.settings.set_audio"))
                continue;
            var id = widget.GetProperty("id").GetString()!;
            // A Select contributes all of its option values and a Slider only its max; any other
            // widget type contributes nothing and sends no command.
            var values = widget.GetProperty("Type").GetString() switch
            {
                "Select" => widget.GetProperty("options").EnumerateArray().Select(o => o.GetProperty("value")).ToList(),
                "Slider" => [widget.GetProperty("max")],
                _ => [],
            };
            // The values are sent in order, and kept keeps only the last one per id: for a select
            // with options a, b, c, all three are sent and c is expected on reopening.
            foreach (var value in values)
            {
                await player.SendCommandAsync(command, new { id, value });
                // JsonElement.ToString gives the bare text of a string and the raw text of a
                // number, the same conversion used on the patch values, so the two sides compare
                // like for like.
                kept[id] = value.ToString();
            }
        }

        // The view is closed and opened again, so what is shown must come from the stored settings
        // and not from the still-open view.
        await player.SendCommandAsync("core.settings.close");
        var since = player.Count;
        await player.SendCommandAsync("core.settings");
        // The wait matches the first patch after reopening that mentions select_theme, and its
        // patches are turned into a targetId-to-value map.
        var shown = (await player.WaitForAsync("UI.Patch", p => p.GetRawText().Contains("\"select_theme\""), since))
            .GetProperty("patches").EnumerateArray().ToDictionary(p => p.GetProperty("targetId").GetString()!, p => p.GetProperty("value").ToString());
        // kept is keyed by widget id, so this counts the distinct settable widgets the view
        // offered and guards against the loop having found none.
        Assert.Equal(10, kept.Count);
        Assert.All(kept, k => Assert.Equal(k.Value, shown[k.Key]));
    }

    [Fact]
    public async Task AFeatureSwitchedOffInTheModManagerIsDisabledAndAnnounced()
    {
        using var server = new ServerFixture();
        await using var player = await server.JoinAtMainMenuAsync();
        await player.SendAndWaitForViewAsync("core.toggle_mod_manager", null, "mod_manager");

        // The programs feature is switched off by id while the mod manager view is open.
        await player.SendCommandAsync("core.toggle_feature", new { featureId = "torlavan4x.core.programs", enabled = false });

        var changed = await player.WaitForAsync("OnFeatureStateChanged");
        Assert.Equal("torlavan4x.core.programs", changed.GetProperty("featureId").GetString());
        Assert.False(changed.GetProperty("enabled").GetBoolean());
        // Besides the client's notice, the feature manager itself must no longer list the feature
        // as active.
        Assert.DoesNotContain("torlavan4x.core.programs", server.Services.GetRequiredService<IFeatureManager>().GetActiveIds());
    }

    [Fact]
    public async Task AModOfTheHubIsInstalledEnabledByTheInspectorAndUninstalledWhileRunning()
    {
        // A fresh temp folder serves as the hub's mods folder, so the hub lists only the zip
        // written here.
        var zips = Directory.CreateTempSubdirectory("torlavan-hub-").FullName;
        WriteModZip(Path.Combine(zips, "SampleMod.zip"));
        // Port 0 lets the OS pick a free port; the actual address is read from hub.Urls after
        // StartAsync.
        await using var hub = ModHubServer.Build(["--urls", "http://127.0.0.1:0", "--mods", zips]);
        await hub.StartAsync();
        using var server = new ServerFixture("SinglePlayer", config =>
        {
            // The game server is pointed at the started hub's real port, and mod downloads are
            // switched on.
            config["Hub"]!["Port"] = new Uri(hub.Urls.Single()).Port;
            config["Hub"]!["EnableModDownloads"] = true;
        });
        await using var player = await server.JoinAtMainMenuAsync();
        // The install is expected to unpack the zip's top folder, SampleMod, under the server's
        // Modules folder.
        var modDir = Path.Combine(server.WorkingDirectory, "Modules", "SampleMod");

        await player.SendCommandAsync("core.toggle_mod_manager");
        // The hub's mods are listed once the Mod Manager has fetched them.
        var listed = await player.WaitForAsync("UI.Update", u => SessionClient.ViewId(u) == "mod_manager"
            && SystemViewTests.FindWidget(u, "hub_mod_grid").GetProperty("rows") is { ValueKind: JsonValueKind.Array } rows && rows.GetArrayLength() > 0);
        // Only one mod was put in the hub folder, so the first row is the sample mod; this row is
        // reused later for the uninstall.
        var row = SystemViewTests.FindWidget(listed, "hub_mod_grid").GetProperty("rows")[0];
        await ClickInspectorActionAsync(player, row, "Install");
        await player.WaitForAsync("Toast.Show", t => t.GetProperty("message").GetString()!.StartsWith("Mod installed"));
        // module.json on disk shows the zip was unpacked into the expected folder.
        Assert.True(File.Exists(Path.Combine(modDir, "module.json")));

        var installed = await player.WaitForAsync("UI.Update", u => SessionClient.ViewId(u) == "mod_manager"
            && SystemViewTests.FindWidget(u, "installed_grid").GetProperty("rows").EnumerateArray().Any(r => r.GetProperty("id").GetString() == "sample.mod"));
        // The row is picked from the installed grid by the feature id sample.mod, and its
        // inspector button must read Enable.
        await ClickInspectorActionAsync(player, SystemViewTests.FindWidget(installed, "installed_grid").GetProperty("rows").EnumerateArray().First(r => r.GetProperty("id").GetString() == "sample.mod"), "Enable");
        // The wait passes only when the enable notice names sample.mod with enabled true.
        await player.WaitForAsync("OnFeatureStateChanged", c => c.GetProperty("featureId").GetString() == "sample.mod" && c.GetProperty("enabled").GetBoolean());

        // The module id differs in case from its running feature's id, which the uninstall stops.
        await ClickInspectorActionAsync(player, row, "Uninstall");
        // The toast names the module id in its own case, Sample.Mod, while the feature notices use
        // sample.mod.
        await player.WaitForAsync("Toast.Show", t => t.GetProperty("message").GetString()!.StartsWith("Uninstalled Sample.Mod"));
        await player.WaitForAsync("OnFeatureStateChanged", c => c.GetProperty("featureId").GetString() == "sample.mod" && !c.GetProperty("enabled").GetBoolean());
        // Both the files and the running feature are gone after the uninstall.
        Assert.False(Directory.Exists(modDir));
        Assert.DoesNotContain("sample.mod", server.Services.GetRequiredService<IFeatureManager>().GetActiveIds());
    }

    [Fact]
    public async Task OnlyTheServerAdminInstallsOrUninstallsAModOfTheHub()
    {
        var zips = Directory.CreateTempSubdirectory("torlavan-hub-").FullName;
        // A mod of data only: the process keeps the sample mod's assembly loaded once loaded.
        using (var zip = ZipFile.Open(Path.Combine(zips, "DataMod.zip"), ZipArchiveMode.Create))
        using (var module = new StreamWriter(zip.CreateEntry("DataMod/module.json").Open()))
            module.Write("""{"id": "Data.Mod", "displayName": "Data Mod", "version": "1.0.0"}""");
        await using var hub = ModHubServer.Build(["--urls", "http://127.0.0.1:0", "--mods", zips]);
        await hub.StartAsync();
        // Multiplayer mode with Alice set as the initial admin, so Bob joins as an ordinary
        // player.
        using var server = new ServerFixture("Multiplayer", config =>
        {
            config["Server"]!["InitialAdmin"] = "Alice";
            config["Hub"]!["Port"] = new Uri(hub.Urls.Single()).Port;
            config["Hub"]!["EnableModDownloads"] = true;
        });
        await using var alice = await server.JoinAsNameAsync("Alice");
        await using var bob = await server.JoinAsNameAsync("Bob");
        // The download address is built from the hub's bound URL and the served zip's name.
        var install = new { downloadUrl = hub.Urls.Single() + "/api/mods/files/DataMod.zip" };
        try
        {
            await alice.SendAndWaitForViewAsync("core.toggle_mod_manager", null, "mod_manager");
            await bob.SendAndWaitForViewAsync("core.toggle_mod_manager", null, "mod_manager");

            // Bob's command goes first each time; only the admin's is carried out.
            await bob.SendCommandAsync("core.install_mod", install);
            await alice.SendCommandAsync("core.install_mod", install);
            // Alice's success toast is awaited before the uninstall, so both of her commands act
            // on an installed mod.
            await alice.WaitForAsync("Toast.Show", t => t.GetProperty("message").GetString()!.StartsWith("Mod installed"));
            await bob.SendCommandAsync("core.uninstall_mod", new { modId = "Data.Mod" });
            await alice.SendCommandAsync("core.uninstall_mod", new { modId = "Data.Mod" });
            await alice.WaitForAsync("Toast.Show", t => t.GetProperty("message").GetString()!.StartsWith("Uninstalled Data.Mod"));
            // Bob's refused install and uninstall send him no toast at all.
            Assert.Empty(bob.Received("Toast.Show"));
        }
        finally
        {
            // The hub's list is kept for the process; the next test's hub is another.
            Torlavan4X.Core.Features.ModManager.ModManagerFeature.HubBrowseCache = null;
        }
    }

    [Fact]
    public async Task WithDownloadsOffNothingIsInstalledAndTheCoreModuleIsNeitherUninstalledNorSwitchedOff()
    {
        using var server = new ServerFixture();
        await using var player = await server.JoinAtMainMenuAsync();
        await player.SendAndWaitForViewAsync("core.toggle_mod_manager", null, "mod_manager");

        // With the default configuration the install is refused, and the toast's title says so.
        await player.SendCommandAsync("core.install_mod", new { downloadUrl = "mods/files/SampleMod.zip" });
        Assert.Equal("Install failed", (await player.WaitForAsync("Toast.Show")).GetProperty("title").GetString());
        // Uninstalling the core module itself fails with a toast.
        await player.SendCommandAsync("core.uninstall_mod", new { modId = "torlavan4x.core" });
        await player.WaitForAsync("Toast.Show", t => t.GetProperty("message").GetString()!.StartsWith("Could not uninstall"));

        // The core module is still active and no feature changed state.
        Assert.Contains("torlavan4x.core", server.Services.GetRequiredService<IFeatureManager>().GetActiveIds());
        Assert.Empty(player.Received("OnFeatureStateChanged"));
    }

    [Fact]
    public async Task AFleetReachingTheEndOfItsOrdersPausesTheGame()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        player.Watch("AutoPause.Triggered");
        // Auto-pause is switched on through the checkbox command, with the checked state in the
        // payload.
        await player.SendCommandAsync("core.toggle_autopause", new { id = "check_auto_pause", isChecked = true });
        var fleet = (await server.LookupAsync("Survey Squadron 1")).Single();

        // An order to where the fleet stands is carried out on the next tick.
        await server.StageAsync("fleet.move", new
        {
            id = fleet.GetProperty("id").GetProperty("id").GetInt64(),
            at = new { x = fleet.GetProperty("x").GetDouble(), y = fleet.GetProperty("y").GetDouble() },
        });
        // Normal speed starts the clock, so the staged move order can complete on the next tick.
        await player.SendCommandAsync("core.speed_normal");

        // Only the trigger whose eventId is fleet_arrived counts.
        await player.WaitForAsync("AutoPause.Triggered", t => t.GetProperty("eventId").GetString() == "fleet_arrived");
        var loop = server.Services.GetRequiredService<IGameLoop>();
        // The pause may land after the notice, so the time scale is polled every 50 ms for at most
        // 100 rounds, about 5 seconds.
        for (var i = 0; i < 100 && loop.TimeScale != 0; i++)
            await Task.Delay(50);
        Assert.Equal(0, loop.TimeScale);
    }

    [Fact]
    public async Task AnotherRaceBecomesActiveOnlyInSpaceMasterMode()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // The spawn_npr stage verb creates another race and reports its id in data.raceId.
        var npr = (await server.StageAsync("spawn_npr", new { })).GetProperty("data").GetProperty("raceId").GetInt64();
        player.Watch("Player.ActiveRaceChanged");

        // This first request comes before Space Master mode is on and must change nothing.
        await player.SendCommandAsync("core.set_active_race", new { value = npr.ToString() });
        await player.SendCommandAsync("sm.toggle");
        // The same request after sm.toggle must be carried out.
        await player.SendCommandAsync("core.set_active_race", new { value = npr.ToString() });

        Assert.Equal(npr, (await player.WaitForAsync("Player.ActiveRaceChanged")).GetProperty("raceId").GetInt64());
        // Exactly one change notice arrived, so the first request was refused and not merely
        // delayed.
        Assert.Single(player.Received("Player.ActiveRaceChanged"));
        Assert.Contains("ACTIVE", await player.ConsoleAsync(server, "sm.status"));
    }

    [Fact]
    public async Task AToastReachesThePlayerUntilTheyMuteAllToasts()
    {
        using var server = new ServerFixture();
        await using var player = await server.JoinAtMainMenuAsync();
        player.Watch("Toast.PreferencesUpdated");

        // debug.toast sends the rest of the line as a toast message.
        await player.ConsoleAsync(server, "debug.toast first");
        Assert.Equal("first", (await player.WaitForAsync("Toast.Show")).GetProperty("message").GetString());
        await player.SendCommandAsync("core.toast.toggle_global_mute");
        // The server confirms the global mute in the preferences it sends back before the second
        // toast is raised.
        Assert.True((await player.WaitForAsync("Toast.PreferencesUpdated")).GetProperty("globalMute").GetBoolean());
        await player.ConsoleAsync(server, "debug.toast second");

        // Only the first toast arrived; the second was withheld by the mute.
        Assert.Single(player.Received("Toast.Show"));
    }

    [Fact]
    public async Task ABurstOfAnEventTypeThePlayerMutedSendsThemNoSummaryToast()
    {
        using var server = new ServerFixture("Multiplayer");
        await using var player = await server.JoinAsNameAsync("Muter");
        player.Watch("Toast.PreferencesUpdated");
        // The mute is by event type id, and the wait below makes sure it is in force before any
        // event is published.
        await player.SendCommandAsync("core.toast.mute_type", new { event_type_id = 15 });
        await player.WaitForAsync("Toast.PreferencesUpdated");

        // Four of the muted type, then four of another, whose summary comes in the same flush or later.
        var events = server.Services.GetRequiredService<IEventBus>();
        // Both bursts go straight onto the event bus with toast notification level, four events of
        // each type.
        foreach (var (type, text) in new[] { (15, "muted"), (36, "shown") })
            for (var i = 0; i < 4; i++)
                events.Publish(new GameEventOccurred { EventTypeId = type, Message = $"{text} {i}", NotificationLevel = "toast", EventDescription = "Burst" });
        // The summary for the unmuted burst comes as one toast, "4 events: shown 3"; once it has
        // arrived, any summary from the same flush would have come too.
        await player.WaitForAsync("Toast.Show", t => t.GetProperty("message").GetString() == "4 events: shown 3");
        // One more unmuted event gives a later point to wait for, so a muted summary sent after
        // the first flush would also have been seen.
        events.Publish(new GameEventOccurred { EventTypeId = 36, Message = "after", NotificationLevel = "toast", EventDescription = "Burst" });
        await player.WaitForAsync("Toast.Show", t => t.GetProperty("message").GetString() == "after");

        Assert.DoesNotContain(player.Received("Toast.Show"), t => t.GetProperty("message").GetString()!.Contains("muted"));
    }

    [Fact]
    public async Task AnEventOfTheGameIsListedInTheEventLog()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var logged = await player.ConsoleAsync(server, "debug.log");
        // The slice keeps what follows the last ": " in the console output; for output ending "x:
        // hello" it is "hello". Without a ": " LastIndexOf gives -1, so the slice starts at index
        // 1.
        var message = logged[(logged.LastIndexOf(": ", StringComparison.Ordinal) + 2)..];

        var since = player.Count;
        await player.SendCommandAsync("core.toggle_event_log");

        // The first patch after the log opens that touches event_log_grid carries the rows.
        var rows = await player.WaitForAsync("UI.Patch", p => p.GetRawText().Contains("event_log_grid"), since);
        Assert.Contains(message, rows.GetRawText());
    }

    [Fact]
    public async Task AnEventRowWithNoColourChosenShowsItsTypesDefaultColour()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // Everything after debug.log becomes the logged message, here "in its default colour".
        await player.ConsoleAsync(server, "debug.log in its default colour");

        var since = player.Count;
        await player.SendCommandAsync("core.toggle_event_log");

        var patch = await player.WaitForAsync("UI.Patch", p => p.GetRawText().Contains("\"in its default colour\""), since);
        // The Rows patch is found first, then the one row holding the logged message.
        var row = patch.GetProperty("patches").EnumerateArray().Single(p => p.GetProperty("setter").GetString() == "Rows")
            .GetProperty("value").EnumerateArray().Single(r => r.GetRawText().Contains("\"in its default colour\""));
        Assert.True(row.TryGetProperty("bg_color", out var colour));
        // The row carries a non-empty background colour even though none was chosen for it.
        Assert.NotEmpty(colour.GetString()!);
    }

    [Fact]
    public async Task TheEventLogsLastDayFilterLeavesOutOlderEvents()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // This entry is logged on the first game day, before time is advanced.
        await player.ConsoleAsync(server, "debug.log first day");
        var since = player.Count;
        await server.StageAsync("advance_time", new { speed = 86_400 });
        // Runs until the HUD date is past the first day.
        await player.WaitForAsync("UI.Patch", p => p.GetRawText().Contains("\"value\":\"2050-01-03"), since);
        // The clock is paused again, so the second entry is logged at a known later date.
        await server.StageAsync("advance_time", new { pause = true });
        await player.ConsoleAsync(server, "debug.log third day");
        var view = await player.SendAndWaitForViewAsync("core.toggle_event_log", null, "event_log");

        since = player.Count;
        var filter = Ships.QuickStartSession.Widget(view, "event_log_time_filter");
        var lastDay = Ships.QuickStartSession.OptionValue(filter, "Last day");
        // The filter is set with the command and option value the view itself offers for "Last
        // day".
        await player.SendCommandAsync(filter.GetProperty("command").GetString()!, new { id = "event_log_time_filter", value = lastDay });
        // The awaited patch sets the filter's Value to the chosen option; its text also holds the
        // rows that the filter leaves.
        var rows = (await player.WaitForAsync("UI.Patch", p => p.GetRawText().Contains($"\"setter\":\"Value\",\"value\":\"{lastDay}\""), since)).GetRawText();
        Assert.Contains("\"third day\"", rows);
        Assert.DoesNotContain("\"first day\"", rows);
    }

    [Fact]
    public async Task ANewGameStartsWithEmptyEventAndCombatLogs()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await player.ConsoleAsync(server, "debug.log first game");
        // A combat entry is published straight onto the event bus, so the first game has one in
        // the combat log too.
        server.Services.GetRequiredService<IEventBus>().Publish(new CombatShipDestroyedEvent(new EntityId(1), "First Game Ship", "test", 0));
        // Quick start from a running game answers with the main menu; the confirm then starts a
        // new game in the system view.
        await player.SendAndWaitForViewAsync("p4x.game.quick_start", null, "main_menu");
        await player.SendAndWaitForViewAsync("p4x.game.quick_start.confirm", null, "system_view");
        await player.ConsoleAsync(server, "debug.log second game");

        var since = player.Count;
        await player.SendCommandAsync("core.toggle_event_log");

        // The wait needs the second game's entry in an event_log_grid patch, so the rows checked
        // are ones built after the restart.
        var rows = (await player.WaitForAsync("UI.Patch", p => p.GetRawText().Contains("event_log_grid") && p.GetRawText().Contains("\"second game\""), since)).GetRawText();
        Assert.DoesNotContain("\"first game\"", rows);
        var combatLog = (await player.SendAndWaitForViewAsync("core.toggle_combat_log", null, "combat_log")).GetRawText();
        // The combat log of the new game no longer names the ship destroyed in the first.
        Assert.DoesNotContain("First Game Ship", combatLog);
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
        // The wait needs an index holding System entries that came after the palette was opened.
        var index = await player.WaitForAsync("CommandPalette.FullIndex", i => i.GetRawText().Contains("\"System\""), since);
        Assert.Contains(index.EnumerateArray(), e => e.GetProperty("type").GetString() == "System" && e.GetProperty("name").GetString() == "Sol");

        // A fleet order's destination step offers the bodies of the fleet's system.
        player.Watch("CommandPalette.Options");
        var fleet = (await server.LookupAsync("Survey Squadron 1")).Single().GetProperty("id").GetProperty("id").GetInt64();
        // The destination step is asked for with the fleet's id sent as a string.
        await player.SendCommandAsync("core.command_palette.request_options", new { parameter_key = "destination", fleet_id = fleet.ToString() });
        var destinations = await player.WaitForAsync("CommandPalette.Options");
        // Mars is among the bodies offered for the fleet's destination.
        Assert.Contains(destinations.GetProperty("options").EnumerateArray(), o => o.GetProperty("name").GetString() == "Mars");
    }

    [Fact]
    public async Task TheCommandPaletteListsTheLeadersByTheNamesTheCommandersScreenShows()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // Opening the commanders screen seeds the starting leaders.
        var view = await player.SendAndWaitForViewAsync("core.toggle_leaders", null, "leaders");
        // The names shown are the texts of all widgets whose id starts with leader_.
        var shown = Descendants(view).Where(n => n.TryGetProperty("id", out var id) && id.GetString()!.StartsWith("leader_"))
            .Select(n => n.GetProperty("text").GetString()).ToHashSet();
        player.Watch("CommandPalette.FullIndex");
        var since = player.Count;

        await player.SendCommandAsync("core.command_palette.open");

        var index = await player.WaitForAsync("CommandPalette.FullIndex", i => i.GetRawText().Contains("\"Leader\""), since);
        var listed = index.EnumerateArray().Where(e => e.GetProperty("type").GetString() == "Leader").Select(e => e.GetProperty("name").GetString()).ToHashSet();
        // Without this, an empty screen would let the subset check pass.
        Assert.NotEmpty(shown);
        // Every leader name on the commanders screen is among the palette's Leader entries; the
        // palette may list more.
        Assert.Subset(listed, shown);
    }

    [Fact]
    public async Task AKeyBoundToAnActionIsInTheDefinitionsAndRefusedForAnother()
    {
        using var server = new ServerFixture();
        await using var player = await server.JoinAtMainMenuAsync();
        await player.SendAndWaitForViewAsync("core.settings", null, "settings");
        var since = player.Count;

        // F9 is bound to pan up, and the server answers with the full action definitions.
        await player.SendCommandAsync("core.input.set_binding", new { actionId = "camera.pan_up", key = "F9" });

        var definitions = await player.WaitForAsync("Input.Definitions", since: since);
        var panUp = definitions.GetProperty("actions").EnumerateArray().Single(a => a.GetProperty("id").GetString() == "camera.pan_up");
        Assert.Equal("F9", panUp.GetProperty("binding").GetProperty("key").GetString());
        since = player.Count;
        // The key A is then asked for pan down, and the alert expected below names Pan Left as its
        // holder.
        await player.SendCommandAsync("core.input.set_binding", new { actionId = "camera.pan_down", key = "A" });
        // The alert patch is awaited for at most 5 seconds.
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
        // The console save writes the game to programs.json under the server's Saves folder.
        await player.ConsoleAsync(server, "save programs");

        using var save = JsonDocument.Parse(File.ReadAllText(Path.Combine(server.DataDirectory, "Saves", "programs.json")));
        // Every component of every saved entity is flattened into one list, and the single one
        // with planId mine-mars is the plan.
        var plan = save.RootElement.GetProperty("world").EnumerateArray()
            .SelectMany(e => e.GetProperty("components").EnumerateObject())
            .Select(c => c.Value)
            .Single(c => c.TryGetProperty("planId", out var id) && id.GetString() == "mine-mars");
        // The state is stored as the enum's integer value, so it is compared as int.
        Assert.Equal((int)PlanState.Active, plan.GetProperty("state").GetInt32());
        Assert.Equal("mining", plan.GetProperty("type").GetString());
    }

    private static IEnumerable<JsonElement> Descendants(JsonElement node)
    {
        // Objects are yielded before their children, in depth-first order; arrays are not yielded
        // themselves but their elements are walked, and strings, numbers and other scalars yield
        // nothing.
        if (node.ValueKind == JsonValueKind.Object)
        {
            yield return node;
            foreach (var child in node.EnumerateObject().SelectMany(p => Descendants(p.Value)))
                yield return child;
        }
        else if (node.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in node.EnumerateArray().SelectMany(Descendants))
                yield return child;
        }
    }

    /// <summary>Selects the hub row as its own command does and clicks the inspector's button once it reads <paramref name="text"/>.</summary>
    private static async Task ClickInspectorActionAsync(GameClient player, JsonElement row, string text)
    {
        // Recording the count first keeps an inspector state from an earlier update from
        // satisfying the wait.
        var since = player.Count;
        await player.SendCommandAsync(row.GetProperty("command").GetString()!, row.GetProperty("commandPayload"));
        // The wait passes only on a mod_manager update whose inspector_action button reads the
        // wanted text and is enabled, so the click is never sent to a stale or disabled button.
        var action = SystemViewTests.FindWidget(await player.WaitForAsync("UI.Update", u => SessionClient.ViewId(u) == "mod_manager"
            && SystemViewTests.FindWidget(u, "inspector_action") is var a && a.GetProperty("text").GetString() == text && a.GetProperty("isEnabled").GetBoolean(), since), "inspector_action");
        // The click sends the button's own command and payload, as the client would.
        await player.SendCommandAsync(action.GetProperty("command").GetString()!, action.GetProperty("commandPayload"));
    }

    /// <summary>
    /// A mod zip as a hub serves it: one top folder with module.json, a feature manifest and an
    /// assembly holding a feature that does nothing; the module's id differs in case from the
    /// feature's, as the core module's does.
    /// </summary>
    private static void WriteModZip(string path)
    {
        // The assembly is built in memory against the core library and saved into the zip, so no
        // dll file has to exist on disk.
        var assembly = new PersistedAssemblyBuilder(new AssemblyName("SampleMod"), typeof(object).Assembly);
        // The type is public, sealed and implements IFeature, so the loader can find and create
        // it.
        var feature = assembly.DefineDynamicModule("SampleMod").DefineType("SampleMod.SampleFeature", TypeAttributes.Public | TypeAttributes.Sealed, typeof(object), [typeof(IFeature)]);
        feature.DefineDefaultConstructor(MethodAttributes.Public);
        // The FeatureAttribute carries the lowercase id sample.mod, which is the id the feature
        // notices report.
        feature.SetCustomAttribute(new CustomAttributeBuilder(typeof(FeatureAttribute).GetConstructor([typeof(string)])!, ["sample.mod"]));
        // Every IFeature method gets a public final virtual implementation with the same
        // parameters, void return and a body that is a single ret.
        foreach (var method in typeof(IFeature).GetMethods())
        {
            feature.DefineMethod(method.Name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.NewSlot | MethodAttributes.HideBySig,
                typeof(void), method.GetParameters().Select(p => p.ParameterType).ToArray()).GetILGenerator().Emit(OpCodes.Ret);
        }
        // CreateType completes the type, which must happen before the assembly is saved.
        feature.CreateType();

        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var dll = zip.CreateEntry("SampleMod/SampleMod.dll").Open())
            assembly.Save(dll);
        using (var module = new StreamWriter(zip.CreateEntry("SampleMod/module.json").Open()))
            module.Write("""{"id": "Sample.Mod", "displayName": "Sample Mod", "version": "1.0.0", "description": "A sample."}""");
        // The feature manifest uses the lowercase id, while module.json above uses Sample.Mod.
        using (var manifest = new StreamWriter(zip.CreateEntry("SampleMod/Features/Sample/feature.json").Open()))
            manifest.Write("""{"id": "sample.mod", "displayName": "Sample Mod", "version": "1.0.0"}""");
    }
}

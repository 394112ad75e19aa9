/*
 * Each test starts its own server with a Quick Start player, opens an empire screen or sets up
 * world state, and sends the command a widget declares with the payload that widget would send. It
 * then waits for a UI.Update, UI.Patch or view whose content shows the effect. The message count
 * read just before the decisive command is handed to the wait as its starting point, so replies to
 * earlier commands can't satisfy it. Some tests act on the world through
 * ColonyScreenTests.OnGameLoopAsync, and one advances game time until a leader exists. The shared
 * WorkingDirectoryCollection keeps these tests from running in parallel with the rest of that
 * collection.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Session;
using Torlavan.Tests.Module.Ships;
using Torlavan.Tests.Server;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Combat.Systems;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan.Tests.Module.Colony;

/// <summary>Empire screens driven as the client drives them, with the values their widgets offer.</summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepEmpireTests
{
    [Fact]
    public async Task TheMineralSearchsAsteroidChoiceOffersOnlyAsteroidsWhichLeavesEarthOut()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // The view from the first open is kept and read for widget definitions such as commands
        // and options; later updates are only checked, never used as a source of commands.
        var view = await player.SendAndWaitForViewAsync("core.toggle_mineral_survey", null, "mineral_survey");
        var filter = QuickStartSession.Widget(view, "ms_asteroid_filter");

        var since = player.Count;
        // The value comes from the filter's own "Only asteroids" option instead of a literal, so
        // the test breaks if the widget and the handler disagree on it.
        await player.SendCommandAsync(filter.GetProperty("command").GetString()!,
            new { id = "ms_asteroid_filter", value = QuickStartSession.OptionValue(filter, "Only asteroids") });
        // Passing needs the body count label to read "No bodies shown", that is, no non-asteroid
        // body such as Earth is left in the list.
        await player.WaitForAsync("UI.Update", u => u.GetProperty("viewId").GetString() == "mineral_survey"
            && QuickStartSession.Widget(u, "ms_body_count").GetProperty("text").GetString() == "No bodies shown", since);
    }

    [Fact]
    public async Task TheResearchTabsScientistChoiceOffersTheMatchingScientists()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var view = await player.SendAndWaitForViewAsync("core.toggle_colony", null, "colony_management");
        // Tab 5 holds the research widgets, including the scientists radio read from the view
        // below.
        await player.SendCommandAsync("core.select_colony_tab", new { tabIndex = 5 });
        var radio = QuickStartSession.Widget(view, "radio_matching_scientists");

        var since = player.Count;
        await player.SendCommandAsync(radio.GetProperty("command").GetString()!,
            new { id = "radio_matching_scientists", value = QuickStartSession.OptionValue(radio, "Matching scientists") });
        // The regex matches the serialized patch loosely on whitespace and requires the radio's
        // SelectedValue to come back as "matching" after the "Matching scientists" option was
        // sent.
        await player.WaitForAsync("UI.Patch", p => Regex.IsMatch(p.GetRawText(),
            """radio_matching_scientists",\s*"property":\s*"SelectedValue",\s*"value":\s*"matching"""), since);
    }

    [Fact]
    public async Task RelationsTurnedHostileByCombatAreLoggedUnderTheirOwnEventType()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var humans = (await server.LookupAsync("Humans")).Single().GetProperty("id").GetProperty("id").GetInt64();
        // The staged NPR's race id is read from data.raceId of the stage reply.
        var zorgons = (await server.StageAsync("spawn_npr", new { race_name = "Zorgons" })).GetProperty("data").GetProperty("raceId").GetInt64();
        // Starting at -95 leaves only a 5-point margin, so the single penalty below is what tips
        // the status.
        await server.StageAsync("set_relation", new { race_a = "Humans", race_b = "Zorgons", status = "Neutral", points = -95 });

        // A Zorgon ship's hit of 10 shield damage on a ship of the player's takes the relations past -100.
        await ColonyScreenTests.OnGameLoopAsync(server, player, world =>
        {
            // Stays Invalid if the player has no ship; each Human ship overwrites it, so the last
            // one visited is the target.
            var target = EntityId.Invalid;
            world.ForEach((EntityId id, ref ShipInstance ship) => { if (ship.RaceEntityId == humans) target = id; });
            // The attacker is a bare entity carrying only a ShipInstance with the Zorgon race,
            // which is what ties the hit to that race.
            var attacker = world.CreateEntity();
            attacker.Set(new ShipInstance { RaceEntityId = zorgons });
            // The server's own IEventBus is passed in, so anything the service publishes goes
            // through the same bus as the running game.
            CombatDiplomacyEscalationService.ApplyCombatDamagePenalty(world, attacker.Id, target, 10, 0, 0, 1, server.Services.GetRequiredService<IEventBus>());
            return target;
        });

        var since = player.Count;
        await player.SendCommandAsync("core.toggle_event_log");
        // The wait finds the row by its text; the assertion below then checks that the same patch
        // files it under "Diplomatic Status Change".
        var rows = await player.WaitForAsync("UI.Patch", p => p.GetRawText().Contains("collapsed into hostility"), since);
        Assert.Matches("\"type\":\\s*\"Diplomatic Status Change\"", rows.GetRawText());
    }

    [Fact]
    public async Task TheCommanderDiedToastsActionOpensTheCommandersScreenAtThatCommander()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // The races' first leaders are seeded once the clock runs; it runs until one is.
        var leader = await server.RunTimeUntilAsync(3600, async () =>
        {
            // Zero means no leader yet, so the loop keeps sampling the world while
            // RunTimeUntilAsync advances the clock.
            var found = 0L;
            while (found == 0)
                found = await ColonyScreenTests.OnGameLoopAsync(server, player, world =>
                {
                    var last = 0L;
                    // Each leader overwrites last, so the result is the last leader visited, or 0
                    // when there is none.
                    world.ForEach((EntityId id, ref LeaderComponent _) => last = id.Id);
                    return last;
                });
            return found;
        });

        // The toast's action "core.open_commander:cmdr_id:N" comes back as that command with {cmdr_id: N}.
        var view = await player.SendAndWaitForViewAsync("core.open_commander", new { cmdr_id = leader }, "leaders");
        // For a leader with id 42 the regex needs "leader_42v0" and, within the same JSON object
        // (no brace in between), "isSelected": true; the doubled braces become literal ones in the
        // character class.
        Assert.Matches($"\"id\":\\s*\"leader_{leader}v0\"[^{{}}]*\"isSelected\":\\s*true", view.GetRawText());
    }

    [Fact]
    public async Task TheWealthAndEmpireMiningTabsGridsShowTheirRowsInColumns()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var view = await player.SendAndWaitForViewAsync("core.toggle_colony", null, "colony_management");
        // Each entry pairs a colony tab with its grids and a column every grid must have; tab 7 is
        // wealth and tab 13 is empire mining.
        var tabs = new (int Tab, (string Grid, string Main)[] Grids)[]
        {
            (7, [("wealth_history_grid", "balance"), ("wealth_income_grid", "amount"), ("wealth_expenditure_grid", "amount")]),
            (13, [("datagrid_empire_mining_production", "production"), ("datagrid_empire_mining_stockpiles", "stockpiles")]),
        };
        foreach (var (tab, grids) in tabs)
        {
            // Taken per tab, so every grid of a tab must be filled by a patch sent after that tab
            // was selected.
            var since = player.Count;
            await player.SendCommandAsync("core.select_colony_tab", new { tabIndex = tab });
            foreach (var (grid, main) in grids)
            {
                // An empty Rows array would make the column check pass vacuously, so only a patch
                // with at least one row counts.
                var patch = await player.WaitForAsync("UI.Patch", p => ColonyScreenTests.Value(p, grid, "Rows")?.GetArrayLength() > 0, since);
                var rows = ColonyScreenTests.Value(patch, grid, "Rows")!.Value.EnumerateArray().ToList();
                // Columns come from the grid's definition in the first view while rows come from
                // the later patch, so the two are checked against each other.
                var fields = QuickStartSession.Widget(view, grid).GetProperty("columns").EnumerateArray().Select(c => c.GetProperty("field").GetString()!).ToList();
                Assert.True(fields.Contains(main), $"{grid} has no '{main}' column: [{string.Join(", ", fields)}]");
                // Every declared column must appear as a property on every row; the message names
                // the first missing field.
                Assert.All(fields, f => Assert.True(rows.All(r => r.TryGetProperty(f, out _)), $"{grid}'s rows carry no '{f}'"));
            }
        }
    }
}

/*
 * Tests drive the colony screen's industry and research tabs, a console colonist load, and a
 * research toast reached by running game time. The static import of ColonyScreenTests makes Value
 * and OnGameLoopAsync available unqualified. Value reads one property of one widget out of a
 * UI.Patch as a nullable element, which the waits test with ?. or is not null. Most tests wait for
 * a patch carrying some text or value, pick a row out of it, send that row's own command and
 * payload, and wait again from a fresh message count.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Session;
using Torlavan.Tests.Server;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Ship.Components;

using static Torlavan.Tests.Module.Colony.ColonyScreenTests;

namespace Torlavan.Tests.Module.Colony;

/// <summary>Colony screen production and research widgets driven with the payloads they send.</summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepProductionTests
{
    [Fact]
    public async Task TheFuelRowOfTheIndustryQueueIsSelectedByItsOwnCommandSoPauseStopsFuel()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await player.SendAndWaitForViewAsync("core.toggle_colony", null, "colony_management");
        var since = player.Count;
        // Tab 1 is the industry tab that holds industry_queue_grid.
        await player.SendCommandAsync("core.select_colony_tab", new { tabIndex = 1 });
        var rows = await player.WaitForAsync("UI.Patch", p => p.GetRawText().Contains("production:fuel"), since);
        // The row is found by its Id "production:fuel"; Single throws unless exactly one row
        // carries it.
        var fuel = Value(rows, "industry_queue_grid", "Rows")!.Value.EnumerateArray().Single(r => r.GetProperty("Id").GetString() == "production:fuel");

        since = player.Count;
        // The row's own Command and CommandPayload are sent, as a click on it would send them; the
        // pause button then reading "Stop Fuel" shows that the fuel row became the selection.
        await player.SendCommandAsync(fuel.GetProperty("Command").GetString()!, fuel.GetProperty("CommandPayload"));
        await player.WaitForAsync("UI.Patch", p => Value(p, "btn_industry_queue_pause", "Text")?.GetString() == "Stop Fuel", since);
    }

    [Fact]
    public async Task ColonistsLoadedFromEarthLeaveItAsPeopleNotMillions()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // The created array is read by position below: its first entry is the fleet and its second
        // the ship given a colonist hold.
        var created = (await server.StageAsync("spawn_fleet", new { player = "Humans", at = "Earth", ships = 1, @class = "Columbus" })).GetProperty("created");
        var fleet = created[0].GetProperty("id").GetProperty("id").GetInt64();
        var earth = new EntityId((await server.LookupAsync("Earth")).Single().GetProperty("id").GetProperty("id").GetInt64(), 0);
        var before = await OnGameLoopAsync(server, player, world =>
        {
            // A hold of 1000 caps the load at 1000 colonists; Earth's population before loading is
            // returned for the comparison.
            world.GetEntity(new EntityId(created[1].GetProperty("id").GetProperty("id").GetInt64(), 0))!.Set(new ColonistCargoComponent { Capacity = 1000 });
            return world.GetEntity(earth)!.Get<PopulationComponent>().Count;
        });

        // Both ids are written with ",0", matching the EntityId(…, 0) form used in this test.
        Assert.Equal("Loaded 1000 colonists from Earth.", await player.ConsoleAsync(server, $"core.load_colonists {fleet},0 {earth.Id},0"));
        // Earth must lose exactly the 1000 loaded: from 5000000 it must read 4999000.
        Assert.Equal(before - 1000, await OnGameLoopAsync(server, player, world => world.GetEntity(earth)!.Get<PopulationComponent>().Count));
    }

    [Fact]
    public async Task ADesignDoubleClickedInTheResearchTabIsDescribedAsADesign()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await OnGameLoopAsync(server, player, world =>
        {
            // A design entity in the Researching state is enough for it to appear as a project row
            // in the research tab.
            var design = world.CreateEntity();
            design.Set(new ComponentDesign { ComponentName = "Test Laser", DevelopmentCost = 100 });
            design.Set(new ComponentDesignStatus { State = DesignState.Researching });
            return design.Id;
        });
        await player.SendAndWaitForViewAsync("core.toggle_colony", null, "colony_management");
        var since = player.Count;
        await player.SendCommandAsync("core.select_colony_tab", new { tabIndex = 5 });
        var rows = await player.WaitForAsync("UI.Patch", p => p.GetRawText().Contains("Test Laser"), since);
        // The row is found by its technology column text.
        var row = Value(rows, "research_available_projects_grid", "Rows")!.Value.EnumerateArray().Single(r => r.GetProperty("technology").GetString() == "Test Laser");

        // The double click is sent first; the category change that follows is the message whose
        // patch is waited on for the description.
        await player.SendCommandAsync(row.GetProperty("DoubleClickCommand").GetString()!, row.GetProperty("DoubleClickPayload"));
        since = player.Count;
        await player.SendCommandAsync("core.research.category_changed", new { id = "select_research_category", value = "All Fields" });
        await player.WaitForAsync("UI.Patch", p => Value(p, "label_project_description", "Text")?.GetString() == "A custom component design awaiting research assignment.", since);
    }

    [Fact]
    public async Task TheIndustryTreeSearchFiltersTheProjectTree()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await player.SendAndWaitForViewAsync("core.toggle_colony", null, "colony_management");
        var since = player.Count;
        await player.SendCommandAsync("core.select_colony_tab", new { tabIndex = 1 });
        // Waiting until the tree's nodes have been sent ensures the filter is applied to a tree
        // that is already filled.
        await player.WaitForAsync("UI.Patch", p => Value(p, "industry_tree", "Nodes") is not null, since);

        since = player.Count;
        await player.SendCommandAsync("core.industry_set_tree_filter", new { id = "input_industry_tree_search", value = "mine" });
        // Passes once the tree's FilterText comes back as the sent "mine".
        await player.WaitForAsync("UI.Patch", p => Value(p, "industry_tree", "FilterText")?.GetString() == "mine", since);
    }

    [Fact]
    public async Task TheResearchCompletedToastOpensTheColonyTheProjectRanAt()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var earth = (await server.LookupAsync("Earth")).Single().GetProperty("id").GetProperty("id").GetInt64();
        var humans = (await server.LookupAsync("Humans")).Single().GetProperty("id").GetProperty("id").GetInt64();
        // A project one research point short of its cost, as ResearchProjectFactory creates it at Earth.
        await OnGameLoopAsync(server, player, world =>
        {
            var project = world.CreateEntity();
            // Progress 2499 of 2500 means a single further point completes the project; RaceId
            // takes the race id narrowed to int.
            project.Set(new ResearchProjectAssignment
            {
                TechnologyId = "tech:nuclear_thermal_engine", Field = "Core:PowerAndPropulsion", TotalCostRP = 2500, ProgressRP = 2499,
                LabCount = 10, ColonyId = new EntityId(earth, 0), RaceId = (int)humans, IsActive = true,
            });
            return project.Id;
        });

        var since = player.Count;
        // The count is taken before time starts to run, so the toast must come from this project's
        // completion while the clock advances.
        var toast = await server.RunTimeUntilAsync(86400, () => player.WaitForAsync("Toast.Show", t => t.GetProperty("title").GetString() == "Research Completed", since));
        Assert.Equal("core.open_colony", toast.GetProperty("actionCommand").GetString());
        // The toast's action must open the colony screen with pop_id set to Earth's id, the colony
        // the project was assigned to.
        Assert.Equal(earth, toast.GetProperty("actionPayload").GetProperty("pop_id").GetInt64());
    }

    [Fact]
    public async Task TheIndustryMiningAndResearchTabsGridsShowTheirRowsInColumns()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var view = await player.SendAndWaitForViewAsync("core.toggle_colony", null, "colony_management");
        // Each entry pairs a colony tab with its grids and a column every grid must have.
        var tabs = new (int Tab, (string Grid, string Main)[] Grids)[]
        {
            (1, [("industry_queue_grid", "project")]),
            (2, [("mining_modifiers_grid", "modifier"), ("mineral_usage_grid", "usage_mineral")]),
            // A Quick Start has a scientist only by chance, so the scientists grid is left out.
            (5, [("research_available_projects_grid", "technology")]),
        };
        foreach (var (tab, grids) in tabs)
        {
            var since = player.Count;
            await player.SendCommandAsync("core.select_colony_tab", new { tabIndex = tab });
            foreach (var (grid, main) in grids)
            {
                // Only a patch with rows is used, so the column check never runs against an empty
                // grid.
                var patch = await player.WaitForAsync("UI.Patch", p => Value(p, grid, "Rows")?.GetArrayLength() > 0, since);
                var rows = Value(patch, grid, "Rows")!.Value.EnumerateArray().ToList();
                // Columns are read from the grid definition in the first view through
                // SweepFleetTests.Find, while rows come from the patch.
                var fields = Torlavan.Tests.Module.SystemView.SweepFleetTests.Find(view, grid)!.Value.GetProperty("columns").EnumerateArray().Select(c => c.GetProperty("field").GetString()!).ToList();
                Assert.True(fields.Contains(main), $"{grid} has no '{main}' column: [{string.Join(", ", fields)}]");
                // ETA is carried only by queued items, not by the fuel and MSP rows a Quick Start's queue holds.
                Assert.All(fields.Where(f => f != "eta"), f => Assert.True(rows.All(r => r.TryGetProperty(f, out _)), $"{grid}'s rows carry no '{f}'"));
            }
        }
    }
}

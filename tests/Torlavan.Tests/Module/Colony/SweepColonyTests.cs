/*
 * Exercises single widgets of the colony manager's tabs by sending command names with the payloads
 * their widgets send, then waiting for the UI.Patch that shows the result. Value, imported from
 * ColonyScreenTests, reads one target's property out of a patch message. The first three tests
 * drive a ServerFixture and client by hand; the others use QuickStartSession to start the game,
 * open views, send commands and run code on the game loop.
 */
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Session;
using Torlavan.Tests.Module.Ships;
using Torlavan.Tests.Server;

using static Torlavan.Tests.Module.Colony.ColonyScreenTests;

namespace Torlavan.Tests.Module.Colony;

/// <summary>The colony manager's tabs driven with the payloads their widgets send.</summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepColonyTests
{
    [Fact]
    public async Task SettingAFuelWarningKeepsTheConstantWarningModeTheGovernorTabShows()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await player.SendAndWaitForViewAsync("core.toggle_colony", null, "colony_management");
        var since = player.Count;
        await player.SendCommandAsync("core.select_colony_tab", new { tabIndex = 11 });
        // Selecting tab index 11 is followed by a patch showing radio_warning_mode as constant,
        // the mode the test then expects to survive the fuel change.
        await player.WaitForAsync("UI.Patch", p => Value(p, "radio_warning_mode", "SelectedValue")?.GetString() == "constant", since);

        since = player.Count;
        // The command name is sent directly with the input's payload; the patch echoes 500 back as
        // a string.
        await player.SendCommandAsync("core.colony_set_fuel_warning", new { id = "input_fuel_warning", value = "500" });
        await player.WaitForAsync("UI.Patch", p => Value(p, "input_fuel_warning", "Value")?.GetString() == "500", since);

        // Patches carry only what changed, so the screen is opened again to read the mode it shows.
        await player.SendAndWaitForViewAsync("core.toggle_colony", null, "system_view");
        var view = await player.SendAndWaitForViewAsync("core.toggle_colony", null, "colony_management");
        // The full view uses the camelCase key selectedValue, while patches use SelectedValue.
        Assert.Equal("constant", QuickStartSession.Widget(view, "radio_warning_mode").GetProperty("selectedValue").GetString());
    }

    [Fact]
    public async Task ChoosingNoneInTheTerraformGasSelectClearsTheGasChosenBefore()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await player.SendAndWaitForViewAsync("core.toggle_colony", null, "colony_management");
        var since = player.Count;
        await player.SendCommandAsync("core.select_colony_tab", new { tabIndex = 10 });
        // The patch for tab index 10 is the first one carrying the gas select's Options.
        var tab = await player.WaitForAsync("UI.Patch", p => Value(p, "select_colony_terraform_gas", "Options") is not null, since);
        var options = Value(tab, "select_colony_terraform_gas", "Options")!.Value.EnumerateArray().ToList();
        // gas is the first option with a non-empty value; none is read from the option labelled
        // None, whatever its value.
        var gas = options.First(o => o.GetProperty("value").GetString() != "").GetProperty("value").GetString();
        var none = options.Single(o => o.GetProperty("label").GetString() == "None").GetProperty("value").GetString();

        since = player.Count;
        await player.SendCommandAsync("core.terraform_select_gas", new { id = "select_colony_terraform_gas", value = gas });
        // Each choice is confirmed by the patch echoing the sent value before the next choice is
        // sent.
        await player.WaitForAsync("UI.Patch", p => Value(p, "select_colony_terraform_gas", "Value")?.GetString() == gas, since);
        since = player.Count;
        await player.SendCommandAsync("core.terraform_select_gas", new { id = "select_colony_terraform_gas", value = none });
        await player.WaitForAsync("UI.Patch", p => Value(p, "select_colony_terraform_gas", "Value")?.GetString() == none, since);
    }

    [Fact]
    public async Task ASpaceMasterSetsAnInstallationsDemandInTheCivilianTabsGrid()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        await player.ConsoleAsync(server, "sm.toggle");
        var view = await player.SendAndWaitForViewAsync("core.toggle_colony", null, "colony_management");
        // The demand column and its editCommand are read from the full view, opened after Space
        // Master mode was switched on.
        var demand = QuickStartSession.Widget(view, "datagrid_sm_unified_installations").GetProperty("columns").EnumerateArray()
            .Single(c => c.GetProperty("field").GetString() == "demand");
        var since = player.Count;
        await player.SendCommandAsync("core.select_colony_tab", new { tabIndex = 8 });
        // Tab index 8 is awaited until the grid has at least one row; exactly one row may have a
        // type starting with Automated Mine.
        var tab = await player.WaitForAsync("UI.Patch", p => Value(p, "datagrid_sm_unified_installations", "Rows")?.GetArrayLength() > 0, since);
        var mines = Value(tab, "datagrid_sm_unified_installations", "Rows")!.Value.EnumerateArray()
            .Single(r => r.GetProperty("installation_type").GetString()!.StartsWith("Automated Mine"));

        // A cell edit sends the column's command with the row's id, the column's field and the value typed.
        since = player.Count;
        await player.SendCommandAsync(demand.GetProperty("editCommand").GetString()!, new { rowKey = mines.GetProperty("id"), field = "demand", value = "50" });
        // Demand comes back as the string "50", unlike the mining reserve in ColonyScreenTests,
        // which comes back as a number.
        await player.WaitForAsync("UI.Patch", p => Value(p, "datagrid_sm_unified_installations", "Rows") is { } rows
            && rows.EnumerateArray().Any(r => r.GetProperty("installation_type").GetString()!.StartsWith("Automated Mine") && r.GetProperty("demand").GetString() == "50"), since);
    }

    [Fact]
    public async Task TheAncientConstructsTabListsAConstructsBodyInItsColumns()
    {
        await using var session = await QuickStartSession.StartAsync();
        // The first colony the session lists gets an active AncientConstructComponent on the same
        // entity, so the tab should list one construct row.
        var colony = session.All<Torlavan4X.Core.Components.ColonyComponent>().First().Id;
        await session.OnGameLoopAsync(w => w.GetEntity(colony)!.Set(
            new Torlavan4X.Core.Features.Ruins.Components.AncientConstructComponent { ResearchField = 1, ResearchBonus = 1.1, IsActive = true }));
        await session.OpenAsync("core.toggle_colony", "colony_management");
        var columns = QuickStartSession.Widget(session.View("colony_management"), "datagrid_ancient_constructs").GetProperty("columns")
            .EnumerateArray().Select(c => c.GetProperty("field").GetString()).ToList();
        // Column fields are read from the full view before the tab is selected; the rows arrive
        // later in the tab's patch.
        Assert.Contains("body", columns);
        Assert.Contains("field", columns);

        // Changing to the tab sends its rows.
        var since = session.Player.Count;
        await session.Player.SendCommandAsync("core.select_colony_tab", new { tabIndex = 14 });
        var patch = await session.Player.WaitForAsync("UI.Patch", p => Value(p, "datagrid_ancient_constructs", "Rows")?.GetArrayLength() > 0, since);
        // Assert.Single requires exactly one construct row, whose body cell must be non-empty.
        var row = Assert.Single(Value(patch, "datagrid_ancient_constructs", "Rows")!.Value.EnumerateArray());
        Assert.False(string.IsNullOrEmpty(row.GetProperty("body").GetString()));
    }

    [Fact]
    public async Task AStagedShipyardUpgradeListsItsMineralsInTheShipyardTabsMineralGrid()
    {
        await using var session = await QuickStartSession.StartAsync();
        var (yardId, yard) = session.All<Torlavan4X.Core.Features.Shipyard.Components.Shipyard>().First();
        await session.OpenAsync("core.toggle_colony", "colony_management");
        // The first shipyard's colony is selected before the shipyard tab and the yard itself, in
        // the order the client selects them.
        await session.SendAsync("core.select_colony", new { entityId = yard.ColonyId.Id });
        await session.SendAsync("core.select_colony_tab", new { tabIndex = 3 });
        // selectedKey is the yard's numeric id sent as a string, the form a grid selection sends.
        await session.SendAsync("core.shipyard_selection_changed", new { selectedKey = yardId.Id.ToString() });
        var columns = QuickStartSession.Widget(session.View("colony_management"), "grid_shipyard_minerals").GetProperty("columns")
            .EnumerateArray().Select(c => c.GetProperty("field").GetString()).ToList();
        // The column fields must match exactly and in this order.
        Assert.Equal(["mineral", "required", "available"], columns);

        // The Add Slipway button's payload stages that upgrade; its cost is split between Duranium and Neutronium.
        var since = session.Player.Count;
        await session.Player.SendCommandAsync("core.shipyard_select_upgrade_type", new { upgradeType = "AddSlipway" });
        var patch = await session.Player.WaitForAsync("UI.Patch", p => Value(p, "grid_shipyard_minerals", "Rows")?.GetArrayLength() > 0, since);
        var minerals = Value(patch, "grid_shipyard_minerals", "Rows")!.Value.EnumerateArray().Select(r => r.GetProperty("mineral").GetString()).ToList();
        // The two minerals must be listed in exactly this order.
        Assert.Equal(["Duranium", "Neutronium"], minerals);
    }

    [Fact]
    public async Task EveryTerraformingTabGridShowsEarthsRowsInItsColumns()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("core.toggle_colony", "colony_management");
        var view = session.View("colony_management");
        // Each grid maps to the one field its columns must include.
        var grids = new Dictionary<string, string>
        {
            ["terraform_atmosphere_grid"] = "gas", ["terraform_atmosphere_summary_grid"] = "property",
            ["terraform_temperature_summary_grid"] = "property", ["terraform_colony_cost_grid"] = "factor",
            ["terraform_species_requirements_grid"] = "requirement", ["terraform_hydrographic_grid"] = "property",
            ["terraform_radiation_grid"] = "property", ["terraform_body_rate_grid"] = "property",
        };

        var since = session.Player.Count;
        await session.Player.SendCommandAsync("core.select_colony_tab", new { tabIndex = 10 });
        // A single patch must carry rows for all eight grids; the columns checked against them
        // come from the view opened before the tab was chosen.
        var patch = await session.Player.WaitForAsync("UI.Patch", p => grids.Keys.All(g => Value(p, g, "Rows")?.GetArrayLength() > 0), since);
        foreach (var (grid, main) in grids)
        {
            var columns = QuickStartSession.Widget(view, grid).GetProperty("columns").EnumerateArray().Select(c => c.GetProperty("field").GetString()!).ToList();
            Assert.Contains(main, columns);
            // Each row must have a property for every column field; the message names the grid and
            // field that is missing.
            Assert.All(Value(patch, grid, "Rows")!.Value.EnumerateArray(), r => Assert.All(columns, c => Assert.True(r.TryGetProperty(c, out _), $"{grid}.{c}")));
        }
    }
}

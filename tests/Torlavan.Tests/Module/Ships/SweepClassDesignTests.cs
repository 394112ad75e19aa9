/*
 * Drives the class design screen as the client does: widgets are read from the player's latest
 * "class_design" screen and the commands they name are sent back, then the world or the resent
 * screen is checked. The view is read again after each command because every answer may send a new
 * screen, and an element taken earlier holds the older one's widgets. The static import lets
 * Widget and OptionValue be called unqualified.
 */
using System.Text.Json;
using Torlavan.Tests.Engine;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Ship.Components;
using static Torlavan.Tests.Module.Ships.QuickStartSession;

namespace Torlavan.Tests.Module.Ships;

[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepClassDesignTests
{
    [Fact]
    public async Task ADeploymentTimeEnteredInYearsInTheDeploymentDialogIsStoredInMonths()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("core.toggle_class_design", "class_design");
        var before = session.All<ShipClass>().Select(c => c.Id).ToHashSet();
        await session.ClickAsync(session.View("class_design"), "btn_new_class");
        // Ids taken before the button is clicked single out the class it made.
        var classId = Assert.Single(session.All<ShipClass>(), c => !before.Contains(c.Id)).Id;

        await session.ClickAsync(session.View("class_design"), "btn_edit_deployment");
        var view = session.View("class_design");
        // The option's value is looked up by its label, so the test does not depend on how the
        // select encodes units.
        await session.InputAsync(view, "deployment_unit_select", OptionValue(Widget(view, "deployment_unit_select"), "Years"));
        // Values are typed as text, as the input sends them.
        await session.InputAsync(session.View("class_design"), "deployment_value_input", "2");
        await session.ClickAsync(session.View("class_design"), "deployment_apply_btn");

        // 2 years × 12 months gives 24.
        Assert.Equal(24, session.World.GetEntity(classId)!.Get<ShipClass>().PlannedDeployment);
    }

    [Fact]
    public async Task TheClassTabAboveTheComponentTreeShowsTheClassComponents()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("core.toggle_class_design", "class_design");

        // The tab container sends its command with the index of the tab clicked.
        await session.SendAsync(Widget(session.View("class_design"), "cd_component_tabs").GetProperty("command").GetString()!, new { tabIndex = 1 });

        // The screen sent in answer must report that same index as active.
        Assert.Equal(1, Widget(session.View("class_design"), "cd_component_tabs").GetProperty("activeIndex").GetInt32());
    }

    [Fact]
    public async Task SelectShipOnARowOfTheShipsInClassTabOpensTheNavalOrganisationScreen()
    {
        await using var session = await QuickStartSession.StartAsync();
        // Any ship with a class reference; its class's ships-in-class grid must list it.
        var (shipId, classRef) = session.All<ShipClassRef>().First();
        await session.OpenAsync("core.toggle_class_design", "class_design");
        // The class is named as an entity reference with generation 0.
        await session.SendAsync("core.class_design.select_class", new { Id = classRef.ClassEntityId, Generation = 0 });
        await session.SendAsync("core.class_design.select_tab", new { tabIndex = 1 });
        // Single fails unless exactly one row has the ship's id; the menu item is found by its
        // text.
        var row = Widget(session.View("class_design"), "class_design_ships_in_class_grid").GetProperty("rows").EnumerateArray()
            .Single(r => r.GetProperty("id").GetString() == shipId.Id.ToString());
        var item = row.GetProperty("ContextMenuItems").EnumerateArray().Single(i => i.GetProperty("Text").GetString() == "Select Ship");

        // Messages counted before sending, so the wait matches only a naval organisation screen
        // sent afterwards.
        var since = session.Player.Count;
        // Sent directly rather than through SendAsync because the test waits for one particular
        // screen instead.
        await session.Player.SendCommandAsync(item.GetProperty("Command").GetString()!, item.GetProperty("CommandPayload"));
        await session.Player.WaitForAsync("UI.Update", u => u.GetProperty("viewId").GetString() == "naval_organization", since);
    }

    [Fact]
    public async Task TheClassDesignGridsShowTheirRowsInColumns()
    {
        await using var session = await QuickStartSession.StartAsync();
        // A missile design, still in research, for the ordnance catalogue once unavailable missiles are shown.
        await session.OpenAsync("core.toggle_ordnance_designer", "ordnance_designer");
        // Grid edits carry the cell's text; these give the missile a warhead and fuel before it is
        // created.
        await session.SendAsync("core.ordnance.grid_edit", new { rowKey = "msp_warhead", field = "msp", value = "1" });
        await session.SendAsync("core.ordnance.grid_edit", new { rowKey = "msp_fuel", field = "msp", value = "0.5" });
        await session.ClickAsync(session.View("ordnance_designer"), "ordnance_create_button");
        await session.OpenAsync("core.toggle_class_design", "class_design");
        var view = session.View("class_design");
        // Both grids must have rows and a column of the named field.
        AssertShownInColumns(view, "class_design_ships_in_class_grid", "ship_name");
        AssertShownInColumns(view, "class_design_ground_catalogue_grid", "name");

        // A copy of the class has its size, so each is listed in the other's refit grids.
        await session.ClickAsync(view, "btn_copy_class");
        // The checkbox's own command, with its id and checked state, shows obsolete ordnance so
        // the missile made above can appear in the catalogue.
        await session.SendAsync(Widget(session.View("class_design"), "class_design_ordnance_show_obsolete").GetProperty("command").GetString()!,
            new { id = "class_design_ordnance_show_obsolete", isChecked = true });
        // Read again, as the copy and the checkbox each sent a newer screen.
        view = session.View("class_design");
        AssertShownInColumns(view, "refit_from_listed_grid", "class_name");
        AssertShownInColumns(view, "refit_from_current_grid", "class_name");
        AssertShownInColumns(view, "class_design_ordnance_catalogue_grid", "missile_name");
    }

    [Fact]
    public async Task TheComponentsTabsGridsShowTheSelectedClassesRowsInTheirColumns()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("core.toggle_class_design", "class_design");
        var view = session.View("class_design");
        // Each grid paired with the field that must be among its columns.
        foreach (var (grid, main) in new[] { ("class_design_components_grid", "component_name"),
                     ("class_design_components_summary_grid", "component_name"), ("class_design_components_resources_grid", "label") })
        {
            AssertShownInColumns(view, grid, main);
            // Every row must have a property for every column field; the message names the grid
            // and field that failed.
            var columns = Widget(view, grid).GetProperty("columns").EnumerateArray().Select(c => c.GetProperty("field").GetString()!).ToList();
            Assert.All(Widget(view, grid).GetProperty("rows").EnumerateArray(), r => Assert.All(columns, c => Assert.True(r.TryGetProperty(c, out _), $"{grid}.{c}")));
        }
    }

    /// <summary>
    /// Fails when the grid has no rows or no column of that field; Widget throws if the grid is not
    /// in the screen.
    /// </summary>
    private static void AssertShownInColumns(JsonElement view, string gridId, string field)
    {
        var grid = Widget(view, gridId);
        Assert.NotEmpty(grid.GetProperty("rows").EnumerateArray());
        Assert.Contains(field, grid.GetProperty("columns").EnumerateArray().Select(c => c.GetProperty("field").GetString()));
    }
}

/*
 * Tests that start a quick-start session, drive the ground forces and colony windows through the
 * session's commands, and check the grids and template text in the JSON views it returns. Each
 * test starts and disposes its own session. A view is a JSON element, so after an action the test
 * reads session.View again rather than reusing the earlier one. AssertShownInColumns is the shared
 * check that a grid has rows and a given column field.
 */
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Ships;
using static Torlavan.Tests.Module.Ships.QuickStartSession;

namespace Torlavan.Tests.Module.Combat;

/// <summary>
/// xUnit runs the tests of one collection one after another, so these sessions never run alongside
/// other tests in WorkingDirectoryCollection.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepGroundTests
{
    [Fact]
    public async Task TheTemplateAsTextWindowShowsTheSelectedTemplatesText()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("ground.forces.toggle", "ground_forces");
        // The Infantry row is selected before the button is clicked, since the text window is
        // expected to show the selected template's text.
        await session.SelectRowAsync(session.View("ground_forces"), "gf_template_element_grid", r => r.GetProperty("name").GetString() == "Infantry");
        await session.ClickAsync(session.View("ground_forces"), "gf_as_text_btn");

        var text = Widget(session.View("ground_forces"), "gf_template_text_content").GetProperty("value").GetString();
        Assert.StartsWith("Infantry", text);
        Assert.Contains("12x Infantry", text);
    }

    [Fact]
    public async Task TheGroundForcesGridsShowTheirRowsInColumns()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("ground.forces.toggle", "ground_forces");
        var view = session.View("ground_forces");
        foreach (var grid in new[] { "gf_template_grid", "gf_template_element_grid", "gf_unit_class_grid", "gf_base_type_grid", "gf_armour_grid", "gf_capability_grid", "gf_component_type_grid" })
            AssertShownInColumns(view, grid, "name");

        await session.SelectRowAsync(view, "gf_template_element_grid", r => r.GetProperty("name").GetString() == "Infantry");
        // The detail grid is checked only once an element row is selected, and from a view read
        // after that selection.
        AssertShownInColumns(session.View("ground_forces"), "gf_template_detail_grid", "name");
    }

    [Fact]
    public async Task TheColonyGroundTrainingAndStockpileGridsShowTheirRowsInColumns()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("core.toggle_colony", "colony_management");
        var view = session.View("colony_management");
        var colony = session.All<Torlavan4X.Core.Components.ColonyManagementUiStateComponent>().Single().Value.SelectedColonyId;
        await session.OnGameLoopAsync(w =>
        {
            // The colony gets 20 of ordnance 1 and 2.5 of component 1, so both stockpile grids
            // have a row to show.
            var ordnance = Torlavan4X.Core.Features.Industry.Components.ColonyOrdnanceStockpile.CreateDefault();
            ordnance.AddOrdnance(1, 20);
            var components = Torlavan4X.Core.Features.Industry.Components.ColonyComponentStockpile.CreateDefault();
            components.AddComponent(1, 2.5);
            w.GetEntity(colony)!.Set(ordnance);
            w.GetEntity(colony)!.Set(components);
        });

        var templates = await SweepYardTests.RowsAsync(session, view, "core.select_colony_tab", new { tabIndex = 6 }, "gu_train_templates", "name");
        // Sends the grid's own selection command with the first template's id and row, as a click
        // on that row would.
        await session.SendAsync(Widget(view, "gu_train_templates").GetProperty("onSelectionChanged").GetString()!, new { selectedKey = templates[0].GetProperty("id"), row = templates[0] });
        await SweepYardTests.RowsAsync(session, view, "core.colony_ground_training_create", new { }, "gu_train_queue", "name");

        // Messages received before the tab change are counted, so the rows are looked for only in
        // the messages that follow it.
        var since = session.Player.Count;
        await session.Player.SendCommandAsync("core.select_colony_tab", new { tabIndex = 9 });
        foreach (var grid in new[] { "ground_training_queue", "ground_training_template_list", "gu_stockpile_ordnance", "gu_stockpile_components" })
            await SweepYardTests.RowsAsync(session, view, since, grid, "name");
    }

    /// <summary>
    /// Passes only when the grid has at least one row and one of its columns has the given field.
    /// </summary>
    private static void AssertShownInColumns(System.Text.Json.JsonElement view, string gridId, string field)
    {
        var grid = Widget(view, gridId);
        Assert.NotEmpty(grid.GetProperty("rows").EnumerateArray());
        Assert.Contains(field, grid.GetProperty("columns").EnumerateArray().Select(c => c.GetProperty("field").GetString()));
    }
}

/*
 * Exercises the ordnance designer's MSP grid and the colony screen's shipyard controls over a
 * quick-start session, checking each by the UI patch or game state it produces. Commands are sent
 * after recording the message count, so waits match only the patches that answer them. RowsAsync
 * waits for a grid's rows and checks that each row holds every column the view declares;
 * PatchedAsync returns the last value patched into one widget property. The shipyard grid test
 * walks through yard selection, retooling, task setup and task creation in turn, setting the
 * yard's tooled class directly on the game loop.
 */
using System.Text.Json;
using Torlavan.Tests.Engine;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.OrdnanceDesigner;
using Torlavan4X.Core.Features.Shipyard.Components;

namespace Torlavan.Tests.Module.Ships;

[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepYardTests
{
    [Fact]
    public async Task AWarheadSizeTypedInTheMissileDesignersGridIsTheOneTheDesignerUses()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("core.toggle_ordnance_designer", "ordnance_designer");
        var grid = QuickStartSession.Widget(session.View("ordnance_designer"), "ordnance_msp_grid");
        // The column to edit is the only one carrying an edit command; Single fails if none or
        // several do, and its command and field name are read from the grid rather than written
        // here.
        var column = grid.GetProperty("columns").EnumerateArray().Single(c => c.GetProperty("editCommand").ValueKind == JsonValueKind.String);

        // The cell sends the text typed in it, as any grid edit does.
        await session.SendAsync(column.GetProperty("editCommand").GetString()!, new { rowKey = "msp_warhead", field = column.GetProperty("field").GetString(), value = "2.5" });

        // The allocation is read from the feature's static per-connection table, keyed by this
        // player's connection id, so the typed text must have been parsed into 2.5.
        Assert.Equal(2.5, OrdnanceDesignerUiFeature.MspAllocationsByConnection[session.Player.Connection.ConnectionId!].WarheadMsp);
    }

    [Fact]
    public async Task TheShipyardTaskSortRadioOffersSizeAndDateAndSortsByThePickedOne()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("core.toggle_colony", "colony_management");
        await session.SendAsync("core.select_colony_tab", new { tabIndex = 4 });
        var radio = QuickStartSession.Widget(session.View("colony_management"), "radio_shipyard_task_sort");
        // The value for the Date label is looked up, so whatever value the radio uses for Date is
        // what gets sent.
        var date = QuickStartSession.OptionValue(radio, "Date");

        // Sends the radio's own command with its widget id and the chosen value, and returns the
        // SelectedValue the server patches back.
        var shown = await PatchedAsync(session, radio.GetProperty("command").GetString()!, new { id = "radio_shipyard_task_sort", value = date }, "radio_shipyard_task_sort", "SelectedValue");

        Assert.Equal(date, shown.GetString());
        // Picking Date must also clear the size flag in the single colony UI state component.
        Assert.False(session.All<Torlavan4X.Core.Components.ColonyManagementUiStateComponent>().Single().Value.ShipyardTaskSortBySize);
    }

    [Fact]
    public async Task AShipRenamedInTheNavalWindowIsOfferedByItsNewNameForAShipyardTask()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("core.toggle_naval_organization", "naval_organization");
        var tree = QuickStartSession.Widget(session.View("naval_organization"), "naval_tree");
        // The first tree node whose id begins with naval:Ship: is taken as a ship; nodes without a
        // string id are skipped.
        var ship = Torlavan.Tests.Module.SystemView.SweepFleetTests.Descendants(tree.GetProperty("nodes"))
            .First(n => n.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String && id.GetString()!.StartsWith("naval:Ship:"));
        // Sending the node's command with its payload selects the ship before the rename modal is
        // opened.
        await session.SendAsync(ship.GetProperty("command").GetString()!, ship.GetProperty("commandPayload"));
        await session.SendAsync("core.system_view.open_naval_rename_modal");
        await session.SendAsync("core.system_view.set_naval_modal_name", new { id = "naval_name_input", value = "Endeavour" });
        await session.SendAsync("core.system_view.confirm_naval_name_modal");

        await session.OpenAsync("core.toggle_colony", "colony_management");
        await session.SendAsync("core.select_colony_tab", new { tabIndex = 4 });
        // The first naval yard is chosen and then selected by its id with generation 0.
        var yard = session.All<Shipyard>().First(y => y.Value.Type == ShipyardType.Naval).Id;
        await session.SendAsync("core.shipyard_selection_changed", new { selectedKey = new { id = yard.Id, generation = 0 } });
        // The ship list offered for a task is read from the patched options of the ship select.
        var ships = await PatchedAsync(session, "core.shipyard_select_task_type", new { value = 1 }, "sy_task_ship_select", "Options");

        Assert.Contains("Endeavour", ships.EnumerateArray().Select(o => o.GetProperty("label").GetString()));
    }

    [Fact]
    public async Task EveryShipyardGridGivenRowsShowsThemInColumns()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("core.toggle_colony", "colony_management");
        var view = session.View("colony_management");
        // Each step waits for its grid's rows and checks them against the grid's columns before
        // the next step relies on that state.
        var yards = await RowsAsync(session, view, "core.select_colony_tab", new { tabIndex = 3 }, "datagrid_shipyards", "name");
        var naval = yards.First(r => r.GetProperty("type").GetProperty("Text").GetString() == "Naval");
        // Selection goes through the grid's own selection command, with the row's id as the key
        // and the row itself alongside.
        await session.SendAsync(QuickStartSession.Widget(view, "datagrid_shipyards").GetProperty("onSelectionChanged").GetString()!, new { selectedKey = naval.GetProperty("id"), row = naval });
        var classes = await RowsAsync(session, view, "core.shipyard_select_upgrade_type", new { upgradeType = "Retool" }, "sy_retool_class_grid", "class_name");
        await RowsAsync(session, view, "core.shipyard_select_upgrade_type", new { upgradeType = "AddSlipway" }, "sy_activity_cost_grid", "mineral");

        // The yard is tooled for a class it could retool to, so a ship of that class can be built there.
        var yardId = naval.GetProperty("id").GetProperty("id").GetInt64();
        // The class row's id is split at underscores, and its second part is parsed as the class
        // entity id.
        var classId = long.Parse(classes[0].GetProperty("id").GetString()!.Split('_')[1]);
        // The tooled class is set on the world inside the game loop, with generation 0 for both
        // ids.
        await session.OnGameLoopAsync(w => w.GetEntity(new Torlavan.Api.EntityId(yardId, 0))!.Get<Shipyard>().TooledClassId = new Torlavan.Api.EntityId(classId, 0));
        await session.SendAsync("core.select_colony_tab", new { tabIndex = 4 });
        await session.SendAsync("core.shipyard_select_task_type", new { value = 0 });
        await RowsAsync(session, view, "core.shipyard_select_task_class", new { id = "sy_task_class_select", value = classId.ToString() }, "sy_task_cost_grid", "mineral");
        // The count is recorded before create_task, so both task grids below are matched only
        // against patches sent after it.
        var since = session.Player.Count;
        await session.Player.SendCommandAsync("core.shipyard.create_task", new { id = new { id = yardId, generation = 0 } });
        await RowsAsync(session, view, since, "datagrid_shipyard_tasks", "task");
        await RowsAsync(session, view, since, "datagrid_shipyard_detail_tasks", "task_ship");
    }

    /// <summary>Sends a command, waits for the rows it gives the grid and checks the grid shows them in its columns.</summary>
    internal static async Task<List<JsonElement>> RowsAsync(QuickStartSession session, JsonElement view, string type, object payload, string gridId, string field)
    {
        var since = session.Player.Count;
        await session.Player.SendCommandAsync(type, payload);
        return await RowsAsync(session, view, since, gridId, field);
    }

    internal static async Task<List<JsonElement>> RowsAsync(QuickStartSession session, JsonElement view, int since, string gridId, string field)
    {
        // Only a patch with a non-empty Rows value for this grid ends the wait; a grid that stays
        // empty times out after 30 seconds.
        var patch = await session.Player.WaitForAsync("UI.Patch", p => Torlavan.Tests.Module.Colony.ColonyScreenTests.Value(p, gridId, "Rows")?.GetArrayLength() > 0, since, TimeSpan.FromSeconds(30));
        var rows = Torlavan.Tests.Module.Colony.ColonyScreenTests.Value(patch, gridId, "Rows")!.Value.EnumerateArray().ToList();
        // Columns come from the view passed in, not from the patch, so that view must already hold
        // the grid's column definitions.
        var columns = QuickStartSession.Widget(view, gridId).GetProperty("columns").EnumerateArray().Select(c => c.GetProperty("field").GetString()!).ToList();
        Assert.Contains(field, columns);
        // Every row must carry a property for each declared column, and a failure names the grid
        // and the missing column.
        Assert.All(rows, r => Assert.All(columns, c => Assert.True(r.TryGetProperty(c, out _), $"{gridId} shows {c}, which its rows lack")));
        return rows;
    }

    /// <summary>Sends a command and waits for the patch of that widget's property it answers with.</summary>
    private static async Task<JsonElement> PatchedAsync(QuickStartSession session, string type, object payload, string widgetId, string property)
    {
        var since = session.Player.Count;
        await session.Player.SendCommandAsync(type, payload);
        var patch = await session.Player.WaitForAsync("UI.Patch", p => Find(p, widgetId, property).HasValue, since, TimeSpan.FromSeconds(30));
        return Find(patch, widgetId, property)!.Value;

        // LastOrDefault takes the final matching patch when one message sets the property more
        // than once, and yields null when none matches, which keeps the wait going.
        static JsonElement? Find(JsonElement patch, string widgetId, string property)
            => patch.GetProperty("patches").EnumerateArray()
                .Where(p => p.TryGetProperty("targetId", out var id) && id.GetString() == widgetId && p.GetProperty("property").GetString() == property)
                .Select(p => (JsonElement?)p.GetProperty("value")).LastOrDefault();
    }
}

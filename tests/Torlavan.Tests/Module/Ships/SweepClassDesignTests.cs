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
        var classId = Assert.Single(session.All<ShipClass>(), c => !before.Contains(c.Id)).Id;

        await session.ClickAsync(session.View("class_design"), "btn_edit_deployment");
        var view = session.View("class_design");
        await session.InputAsync(view, "deployment_unit_select", OptionValue(Widget(view, "deployment_unit_select"), "Years"));
        await session.InputAsync(session.View("class_design"), "deployment_value_input", "2");
        await session.ClickAsync(session.View("class_design"), "deployment_apply_btn");

        Assert.Equal(24, session.World.GetEntity(classId)!.Get<ShipClass>().PlannedDeployment);
    }

    [Fact]
    public async Task TheClassTabAboveTheComponentTreeShowsTheClassComponents()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("core.toggle_class_design", "class_design");

        // The tab container sends its command with the index of the tab clicked.
        await session.SendAsync(Widget(session.View("class_design"), "cd_component_tabs").GetProperty("command").GetString()!, new { tabIndex = 1 });

        Assert.Equal(1, Widget(session.View("class_design"), "cd_component_tabs").GetProperty("activeIndex").GetInt32());
    }

    [Fact]
    public async Task SelectShipOnARowOfTheShipsInClassTabOpensTheNavalOrganisationScreen()
    {
        await using var session = await QuickStartSession.StartAsync();
        var (shipId, classRef) = session.All<ShipClassRef>().First();
        await session.OpenAsync("core.toggle_class_design", "class_design");
        await session.SendAsync("core.class_design.select_class", new { Id = classRef.ClassEntityId, Generation = 0 });
        await session.SendAsync("core.class_design.select_tab", new { tabIndex = 1 });
        var row = Widget(session.View("class_design"), "class_design_ships_in_class_grid").GetProperty("rows").EnumerateArray()
            .Single(r => r.GetProperty("id").GetString() == shipId.Id.ToString());
        var item = row.GetProperty("ContextMenuItems").EnumerateArray().Single(i => i.GetProperty("Text").GetString() == "Select Ship");

        var since = session.Player.Count;
        await session.Player.SendCommandAsync(item.GetProperty("Command").GetString()!, item.GetProperty("CommandPayload"));
        await session.Player.WaitForAsync("UI.Update", u => u.GetProperty("viewId").GetString() == "naval_organization", since);
    }
}

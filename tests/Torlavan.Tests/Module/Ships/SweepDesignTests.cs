/*
 * Checks several design screens, class design, turret designer, ground forces and the colony
 * shipyard tab, by sending the commands their widgets name and then reading the world, the resent
 * screen, or per-connection state that the feature classes hold statically and look up by the
 * player's connection id. One test adds entities itself through OnGameLoopAsync, so the world is
 * changed inside a command handler on the game loop and not from the test's thread while the loop
 * may be running.
 */
using Torlavan.Api;
using Torlavan.Tests.Engine;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Features.TurretDesigner;
using static Torlavan.Tests.Module.Ships.QuickStartSession;

namespace Torlavan.Tests.Module.Ships;

[Collection(WorkingDirectoryCollection.Name)]
public sealed class SweepDesignTests
{
    [Fact]
    public async Task TheClassDesignScreensNewClassButtonMakesAClassAndSelectsIt()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("core.toggle_class_design", "class_design");
        var before = session.All<ShipClass>().Select(c => c.Id).ToHashSet();

        await session.ClickAsync(session.View("class_design"), "btn_new_class");

        var classId = Assert.Single(session.All<ShipClass>(), c => !before.Contains(c.Id)).Id;
        // The class list widget's id is built from the class's entity id; it must be marked
        // selected.
        Assert.True(Widget(session.View("class_design"), $"cd_class_{classId.Id}").GetProperty("isSelected").GetBoolean());
    }

    [Fact]
    public async Task TheMothershipClassChosenForAnInstantBuildIsKeptAsTheClassWhoseShipsAreOffered()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("core.toggle_class_design", "class_design");
        var classId = session.All<ShipClass>().First().Id;

        // The select sends the chosen class's id as text.
        await session.InputAsync(session.View("class_design"), "sm_mothership_class_select", classId.Id.ToString());

        // The choice is kept in the feature's session state for this connection, not in the world.
        Assert.Equal(classId.Id, ClassDesignUiFeature.GetOrCreateSessionState(session.Player.Connection.ConnectionId!).SmMothershipClassId);
    }

    [Fact]
    public async Task ATrackingSpeedTypedInTheTurretParameterGridIsTheOneTheDesignerUses()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("core.toggle_turret_designer", "turret_designer");
        var grid = Widget(session.View("turret_designer"), "turret_parameter_grid");
        // The one column with an edit command is the editable one; Single fails if there are none
        // or several.
        var column = grid.GetProperty("columns").EnumerateArray().Single(c => c.GetProperty("editCommand").ValueKind == System.Text.Json.JsonValueKind.String);

        // The cell sends the text typed in it, as any grid edit does.
        await session.SendAsync(column.GetProperty("editCommand").GetString()!, new { rowKey = "param_tracking_speed", field = column.GetProperty("field").GetString(), value = "5000" });

        // The designer's parameters for this connection must hold the number parsed from "5000".
        Assert.Equal(5000, TurretDesignerUiFeature.ParameterByConnection[session.Player.Connection.ConnectionId!].DesiredTrackingSpeed);
    }

    [Fact]
    public async Task TheQuickStartsInfantryTemplateIsOfferedInTheOrganisationTemplateTree()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("ground.forces.toggle", "ground_forces");
        // Only the tree's top-level nodes are searched, for one whose text contains "Infantry".
        Assert.Contains(Widget(session.View("ground_forces"), "gf_org_template_tree").GetProperty("nodes").EnumerateArray(),
            n => n.GetProperty("text").GetString()!.Contains("Infantry"));
    }

    [Fact]
    public async Task ATemplateFilledOnTheScreenAndDroppedIntoAnOrganisationIsConstructedAtTheColonyShown()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("ground.forces.toggle", "ground_forces");
        await session.ClickAsync(session.View("ground_forces"), "gf_open_create_template_btn");
        await session.InputAsync(session.View("ground_forces"), "gf_new_template_name", "Rifle Company");
        await session.InputAsync(session.View("ground_forces"), "gf_new_template_abbr", "RC");
        await session.ClickAsync(session.View("ground_forces"), "gf_create_template_confirm");
        // The template made on the screen is found by the abbreviation typed; Single fails on none
        // or duplicates.
        var (templateId, template) = Assert.Single(session.All<GroundFormationTemplate>(), t => t.Value.Abbreviation.ToString() == "RC");
        // Any unit class of the template's race will do for its elements.
        var classId = session.All<GroundUnitClassDef>().First(c => c.Value.RaceEntityId == template.RaceEntityId).Id;
        // The element grid's row is matched by the template's id and the template grid's row by
        // the unit class's id, as the code reads them.
        await session.SelectRowAsync(session.View("ground_forces"), "gf_template_element_grid", r => r.GetProperty("id").GetInt64() == templateId.Id);
        await session.SelectRowAsync(session.View("ground_forces"), "gf_template_grid", r => r.GetProperty("id").GetInt64() == classId.Id);
        // Five units of the selected class are added to the template.
        await session.InputAsync(session.View("ground_forces"), "gf_template_units", "5");
        await session.ClickAsync(session.View("ground_forces"), "gf_add_units_btn");
        await session.ClickAsync(session.View("ground_forces"), "gf_open_create_org_btn");
        await session.InputAsync(session.View("ground_forces"), "gf_create_org_name", "1st Division");
        await session.ClickAsync(session.View("ground_forces"), "gf_create_org_confirm");

        // The filled template is offered in the template tree; dropping it on the organisation sends the tree's move command.
        var view = session.View("ground_forces");
        // The template's node is found by the name typed into the template, its id taken for the
        // drop.
        var templateNode = Widget(view, "gf_org_template_tree").GetProperty("nodes").EnumerateArray()
            .Single(n => n.GetProperty("text").GetString()!.Contains("Rifle Company")).GetProperty("id").GetString();
        var orgNode = Widget(view, "gf_org_tree").GetProperty("nodes").EnumerateArray()
            .Single(n => n.GetProperty("text").GetString() == "1st Division").GetProperty("id").GetString();
        // A drag and drop is sent as the tree's move command with the moved node and the node it
        // was dropped on.
        await session.SendAsync(Widget(view, "gf_org_tree").GetProperty("onNodeMoved").GetString()!, new { nodeId = templateNode, targetId = orgNode });
        // The organisation is picked in its tree, as the player does before constructing it.
        var org = Widget(session.View("ground_forces"), orgNode!);
        await session.SendAsync(org.GetProperty("command").GetString()!, org.GetProperty("commandPayload"));
        await session.ClickAsync(session.View("ground_forces"), "gf_construct_org_btn");

        // Construction goes to the colony the select shows, which the player did not have to pick again.
        var shown = Widget(session.View("ground_forces"), "gf_org_colony_select").GetProperty("value").GetString();
        var task = Assert.Single(session.All<GroundTrainingTask>(), t => t.Value.FormationTemplateEntityId == templateId).Value;
        Assert.Equal(shown, task.PopulationId.ToString());
    }

    [Fact]
    public async Task AColonyPickedInTheOrderOfBattleListsTheUnitsStationedThere()
    {
        await using var session = await QuickStartSession.StartAsync();
        // The player's race is the single one with an owner player set.
        var playerRace = session.All<RaceComponent>().Single(r => r.Value.OwnerPlayerId != EntityId.Invalid).Id;
        var (colonyId, _) = session.All<ColonyComponent>().First(c => c.Value.OwnerRaceId == playerRace);
        var classId = session.All<GroundUnitClassDef>().First(c => c.Value.RaceEntityId == playerRace).Id;
        // Two formations there, of 3 and 4 units of one class.
        await session.OnGameLoopAsync(world =>
        {
            foreach (var units in new[] { 3, 4 })
            {
                var formation = world.CreateEntity();
                // The formation is placed by the colony's id cast to int.
                formation.Set(new GroundFormation { RaceEntityId = playerRace, PopulationId = (int)colonyId.Id });
                world.CreateEntity().Set(new GroundFormationElement { FormationEntityId = formation.Id, UnitClassDefEntityId = classId, UnitCount = units });
            }
        });
        await session.OpenAsync("ground.forces.toggle", "ground_forces");
        // Groups the order of battle by location, so colonies appear as nodes.
        await session.SendAsync("ground.forces.toggle_oob_filter", new { id = "gf_oob_group_location", isChecked = true });

        // The colony's node id is built from its entity id.
        var node = Widget(session.View("ground_forces"), $"gf_oob_col_{colonyId.Id}");
        await session.SendAsync(node.GetProperty("command").GetString()!, node.GetProperty("commandPayload"));

        var rows = Widget(session.View("ground_forces"), "gf_formation_element_grid").GetProperty("rows").EnumerateArray();
        // The grid must show a row whose units are 3 + 4 = 7, the two formations' units of the one
        // class.
        Assert.Contains(rows, r => r.TryGetProperty("units", out var units) && units.GetString() == "7");
    }

    [Fact]
    public async Task AClassPickedInTheShipyardsRetoolListIsTheOneChosenForRetooling()
    {
        await using var session = await QuickStartSession.StartAsync();
        var (yardId, yard) = session.All<Shipyard>().First(y => y.Value.Type == ShipyardType.Naval);
        await session.OpenAsync("core.toggle_colony", "colony_management");
        // The yard's own colony is selected, so the shipyard tab lists that yard.
        await session.SendAsync("core.select_colony", new { entityId = yard.ColonyId.Id });
        await session.SendAsync("core.select_colony_tab", new { tabIndex = 3 });
        await session.SendAsync("core.shipyard_selection_changed", new { selectedKey = yardId.Id.ToString() });
        // Here the upgrade type is sent by its name.
        await session.SendAsync("core.shipyard_select_upgrade_type", new { upgradeType = "Retool" });
        var classId = session.All<ShipClass>().First(c => c.Value.OwnerRaceId == yard.RaceId).Id;

        var grid = Widget(session.View("colony_management"), "sy_retool_class_grid");
        // The retool grid's row key has the form entity_{id}_0.
        await session.SendAsync(grid.GetProperty("onSelectionChanged").GetString()!, new { selectedKey = $"entity_{classId.Id}_0" });

        // The choice lands on the single colony-management UI state component, which Single
        // requires to exist only once.
        Assert.Equal(classId.Id, session.All<ColonyManagementUiStateComponent>().Single().Value.SelectedRetoolClassId.Id);
    }
}

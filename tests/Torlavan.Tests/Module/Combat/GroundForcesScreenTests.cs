/*
 * Drives the ground forces screen through a quick-start session the way a player would: it opens
 * the view, selects grid rows, types into inputs, clicks buttons and sends node or context menu
 * commands. It then checks the resulting components and the widget rows the view reports. Covered
 * are designing unit classes, series and templates, capability names, copy-and-upgrade after
 * research, reparenting a formation, and fortification gained over game time. Each test starts and
 * disposes its own session. The xUnit collection keeps these tests from running in parallel with
 * others in the same working-directory collection.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Session;
using Torlavan.Tests.Module.Ships;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.GroundCombat;
using Torlavan4X.Core.Features.GroundCombat.Components;
using static Torlavan.Tests.Module.Ships.QuickStartSession;

namespace Torlavan.Tests.Module.Combat;

[Collection(WorkingDirectoryCollection.Name)]
public sealed class GroundForcesScreenTests
{
    /// <summary>
    /// Reads an entity's display name from its metadata component; the entity must exist, or the
    /// dereference throws.
    /// </summary>
    private static string Name(QuickStartSession session, EntityId id)
        => session.World.GetEntity(id)!.Get<MetadataComponent>().Name.ToString();

    [Fact]
    public async Task AUnitClassDesignedOnTheScreenJoinsASeriesAndFillsATemplateOfEightWhoseRowShowsPersonnelAndWarnings()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("ground.forces.toggle", "ground_forces");
        // No base type row is picked here, so the class keeps whatever base type the grid already
        // has selected.
        await session.SelectRowAsync(session.View("ground_forces"), "gf_component_type_grid", r => r.GetProperty("name").GetString() == "Personal Weapons");
        await session.InputAsync(session.View("ground_forces"), "gf_unit_name", "Riflemen");
        await session.ClickAsync(session.View("ground_forces"), "gf_create_unit_class_btn");
        // Assert.Single with a predicate finds the one class named Riflemen and deconstructs it to
        // its id.
        var (classId, _) = Assert.Single(session.All<GroundUnitClassDef>(), c => Name(session, c.Id) == "Riflemen");

        // The unassigned tree's context menu adds the class to the series selected on the left.
        await session.ClickAsync(session.View("ground_forces"), "gf_open_create_series_btn");
        await session.InputAsync(session.View("ground_forces"), "gf_new_series_name", "Line");
        await session.ClickAsync(session.View("ground_forces"), "gf_create_series_confirm");
        // The node's widget id embeds the class's raw entity index. Its first menu entry is sent
        // with its own command and payload, just as choosing it would send them.
        var classNode = Widget(session.View("ground_forces"), $"gfseries:class:{classId.Id}");
        var add = classNode.GetProperty("contextMenuItems")[0];
        await session.SendAsync(add.GetProperty("command").GetString()!, add.GetProperty("commandPayload"));
        Assert.Single(session.All<GroundUnitSeriesClassLink>(), l => l.Value.ClassDefEntityId == classId);

        // The name typed for a new template is kept although another template is selected.
        await session.SelectRowAsync(session.View("ground_forces"), "gf_template_element_grid", _ => true);
        await session.ClickAsync(session.View("ground_forces"), "gf_open_create_template_btn");
        await session.InputAsync(session.View("ground_forces"), "gf_new_template_name", "Line Battalion");
        await session.ClickAsync(session.View("ground_forces"), "gf_create_template_confirm");
        // The template grid lists unit classes keyed by class id, so the new class is picked from
        // it.
        await session.SelectRowAsync(session.View("ground_forces"), "gf_template_grid", r => r.GetProperty("id").GetInt64() == classId.Id);
        await session.InputAsync(session.View("ground_forces"), "gf_template_units", "8");
        await session.ClickAsync(session.View("ground_forces"), "gf_add_units_btn");

        var (templateId, _) = Assert.Single(session.All<GroundFormationTemplate>(), t => Name(session, t.Id) == "Line Battalion");
        var element = Assert.Single(session.All<GroundFormationTemplateElement>(), e => e.Value.FormationTemplateEntityId == templateId).Value;
        Assert.Equal((classId, 8), (element.UnitClassDefEntityId, element.Units));
        // The element grid's summary row for the template is keyed by the template's id.
        var row = Widget(session.View("ground_forces"), "gf_template_element_grid").GetProperty("rows").EnumerateArray()
            .Single(r => r.GetProperty("id").GetInt64() == templateId.Id);
        // Personal weapons draw 0.03 supply a unit, which 72 personnel serve: 576 for 8 units.
        Assert.Equal("576", row.GetProperty("personnel").GetString());
        // Eight units at 0.03 supply each come to 0.24, which the row shows as 0.2.
        Assert.Equal("0.2", row.GetProperty("supply").GetString());
        Assert.Equal("None", row.GetProperty("warnings").GetString());
    }

    [Fact]
    public async Task AStaticUnitClassIsDesignedFromAQuickStartInItsStartingArmour()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("ground.forces.toggle", "ground_forces");
        await session.SelectRowAsync(session.View("ground_forces"), "gf_base_type_grid", r => r.GetProperty("name").GetString() == "Static");
        await session.SelectRowAsync(session.View("ground_forces"), "gf_component_type_grid", r => r.GetProperty("name").GetString() == "Crew-Served Anti-Personnel");
        await session.InputAsync(session.View("ground_forces"), "gf_unit_name", "Bunker");
        await session.ClickAsync(session.View("ground_forces"), "gf_create_unit_class_btn");

        // Armour 0 is the Light Static Armour of the starting research.
        var bunker = Assert.Single(session.All<GroundUnitClassDef>(), c => Name(session, c.Id) == "Bunker").Value;
        Assert.Equal((GroundUnitBaseType.Static, 0), (bunker.BaseType, bunker.ArmourType));
    }

    [Fact]
    public async Task AGrantedCapabilityIsOfferedInTheDesignerUnderItsNameAtTheTablesId()
    {
        await using var session = await QuickStartSession.StartAsync();
        // The technology is granted through a staging command before the screen opens, so the
        // capability grid is built after the grant.
        await session.Server.StageAsync("grant_technology", new { tech = "High Gravity Capability" });
        await session.OpenAsync("ground.forces.toggle", "ground_forces");

        // GroundCapabilityIndex.HighGravity, which ground combat checks, is id 2.
        var row = Widget(session.View("ground_forces"), "gf_capability_grid").GetProperty("rows").EnumerateArray()
            .Single(r => r.GetProperty("id").GetInt32() == 2);
        // The row's name is the technology's name without the word Capability.
        Assert.Equal("High Gravity", row.GetProperty("name").GetString());
    }

    [Fact]
    public async Task CopyAndUpgradeOfATemplateTakesTheNextAntiVehicleWeaponOnceItIsResearched()
    {
        await using var session = await QuickStartSession.StartAsync();
        // The light anti-vehicle weapon is granted first, so the AT Bunker can be designed with
        // it.
        await session.Server.StageAsync("grant_technology", new { tech = "Light Anti-Vehicle Weapon: AP 2 DAM 6 SHOT 1" });
        await session.OpenAsync("ground.forces.toggle", "ground_forces");
        await session.SelectRowAsync(session.View("ground_forces"), "gf_base_type_grid", r => r.GetProperty("name").GetString() == "Static");
        await session.SelectRowAsync(session.View("ground_forces"), "gf_component_type_grid", r => r.GetProperty("id").GetInt32() == 4);
        await session.InputAsync(session.View("ground_forces"), "gf_unit_name", "AT Bunker");
        await session.ClickAsync(session.View("ground_forces"), "gf_create_unit_class_btn");
        var (classId, _) = Assert.Single(session.All<GroundUnitClassDef>(), c => Name(session, c.Id) == "AT Bunker");
        await session.ClickAsync(session.View("ground_forces"), "gf_open_create_template_btn");
        await session.InputAsync(session.View("ground_forces"), "gf_new_template_name", "AT Line");
        await session.ClickAsync(session.View("ground_forces"), "gf_create_template_confirm");
        await session.SelectRowAsync(session.View("ground_forces"), "gf_template_grid", r => r.GetProperty("id").GetInt64() == classId.Id);
        await session.ClickAsync(session.View("ground_forces"), "gf_add_units_btn");

        // The medium weapon is granted only after the template exists, so copy and upgrade has a
        // newer weapon to take.
        await session.Server.StageAsync("grant_technology", new { tech = "Medium Anti-Vehicle Weapon: AP 4 DAM 4 SHOT 1" });
        await session.ClickAsync(session.View("ground_forces"), "gf_copy_upgrade_btn");

        // The copy is named after the class with (Upgraded) appended, and its ComponentA becomes
        // 5.
        var upgraded = Assert.Single(session.All<GroundUnitClassDef>(), c => Name(session, c.Id) == "AT Bunker (Upgraded)").Value;
        Assert.Equal(5, upgraded.ComponentA);
    }

    [Fact]
    public async Task AParentChosenInTheSelectIsGivenToTheSelectedFormation()
    {
        await using var session = await QuickStartSession.StartAsync();
        // The player's race is the one race whose owner player id is valid. The colony and unit
        // class are the first ones of that race.
        var playerRace = session.All<RaceComponent>().Single(r => r.Value.OwnerPlayerId != EntityId.Invalid).Id;
        var (colonyId, _) = session.All<ColonyComponent>().First(c => c.Value.OwnerRaceId == playerRace);
        var (classId, _) = session.All<GroundUnitClassDef>().First(c => c.Value.RaceEntityId == playerRace);
        // Builds a formation at that colony with a single one-unit element, so that it appears as
        // a node in the screen's tree.
        EntityId Formation()
        {
            var formation = session.World.CreateEntity();
            formation.Set(new GroundFormation { RaceEntityId = playerRace, PopulationId = (int)colonyId.Id });
            session.World.CreateEntity().Set(new GroundFormationElement { FormationEntityId = formation.Id, UnitClassDefEntityId = classId, UnitCount = 1 });
            return formation.Id;
        }
        // Tuple elements are evaluated left to right, so the child is created before the parent.
        var (child, parent) = (Formation(), Formation());

        await session.OpenAsync("ground.forces.toggle", "ground_forces");
        var node = Widget(session.View("ground_forces"), $"gf_formation_{child.Id}");
        // Sending the node's own command and payload selects the child formation, as clicking the
        // node would.
        await session.SendAsync(node.GetProperty("command").GetString()!, node.GetProperty("commandPayload"));
        // The select takes the parent's raw entity index as text. Applying it stores that index as
        // the child's ParentFormationId.
        await session.InputAsync(session.View("ground_forces"), "gf_parent_select", parent.Id.ToString());
        await session.ClickAsync(session.View("ground_forces"), "gf_apply_parent_btn");

        Assert.Equal((int)parent.Id, session.World.GetEntity(child)!.Get<GroundFormation>().ParentFormationId);
    }

    [Fact]
    public async Task AFormationInFrontlineDefenceFortifiesByGameTimeAtFiveTimesSpeed()
    {
        await using var session = await QuickStartSession.StartAsync();
        // A training task is queued, then the clock runs at factor 36000 until the template's
        // formation appears, polling at most 300 times at 100 ms intervals.
        var (templateId, _) = await GroundTrainingJobTests.QueueTrainingTaskAsync(session);
        await session.Player.SendCommandAsync("core.set_speed", new { factor = 36000 });
        for (var i = 0; i < 300 && session.All<GroundFormation>().Count(f => f.Value.FormationTemplateId == (int)templateId.Id) == 0; i++)
            await Task.Delay(100);
        await session.SendAsync("core.speed_pause");
        var (formationId, _) = session.All<GroundFormation>().First(f => f.Value.FormationTemplateId == (int)templateId.Id);
        // The field position is changed by command and then polled until the world shows it.
        await session.Player.SendCommandAsync("ground.formation.set_field_position", new { formationEntityId = formationId.Id, fieldPosition = "FrontlineDefence" });
        for (var i = 0; i < 300 && session.World.GetEntity(formationId)!.Get<GroundFormation>().FieldPosition != GroundFieldPosition.FrontlineDefence; i++)
            await Task.Delay(100);

        // The quick start's infantry cannot fortify (self-fortification 1); these may reach 3. A day
        // in defence adds 0.2 times the terrain's modifier and the leader bonus: at 5x each 1/60 s
        // step adds some 4e-8, less than half the float spacing at 1.
        var (elementId, element) = session.All<GroundFormationElement>().First(e => e.Value.FormationEntityId == formationId);
        // Both values are set inside the game loop callback, in the same pass that raises
        // MaxSelfFort, so the rate and start time match the moment fortifying can begin.
        double rate = 0, start = 0;
        await session.OnGameLoopAsync(w =>
        {
            w.GetEntity(element.UnitClassDefEntityId)!.Get<GroundUnitClassDef>().MaxSelfFort = 3f;
            var populationId = w.GetEntity(formationId)!.Get<GroundFormation>().PopulationId;
            // The rate is fortification per game second: 0.2 a day, times the terrain modifier,
            // times the leader bonus floored at 0.5, divided by 86400. With both factors at 1 it
            // is about 2.3e-6 a second.
            rate = 0.2 * GroundCombatSupport.ResolveTerrain(w, populationId).FortificationModifier
                * Math.Max(0.5f, GroundCombatSupport.ResolveLeaderBonus(w, new EntityId(populationId, 0), 33)) / 86400.0;
            w.ForEach((EntityId _, ref GameTimeComponent g) => start = g.TotalTime);
        });
        // Runs the session at 5x. The check below only needs more than 5 game seconds to have
        // passed.
        await session.RunAsync(5, 4000);

        var elapsed = session.All<GameTimeComponent>().Single().Value.TotalTime - start;
        // The gain is measured against the element copy taken before the clock ran.
        var gained = session.World.GetEntity(elementId)!.Get<GroundFormationElement>().FortificationLevel - element.FortificationLevel;
        Assert.True(elapsed > 5 && rate > 0, $"{elapsed} game s, {rate}/s");
        // The gain must fall within 10% of rate times elapsed, so step increments lost to float
        // rounding would fail the check.
        Assert.InRange(gained, 0.9 * rate * elapsed, 1.1 * rate * elapsed);
    }
}

/*
 * Checks component, turret and ordnance design both end to end and at the calculator level. The
 * async tests start a QuickStartSession, send UI commands or widget inputs to the designer views,
 * and then read the resulting ComponentDesign, TurretDesign or OrdnanceDesign entities, or the
 * view JSON as rebuilt, from the session's world. The synchronous tests call the engine, sensor
 * and turret calculators directly with hand-built registries and inputs, and their expected stats
 * are traced from the formulas in the comments.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Engine.Data;
using Torlavan.Tests.Engine;
using Torlavan4X.Core.Features.ComponentDesigner.Calculations;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using Torlavan4X.Core.Features.Research.Data;
using Torlavan4X.Core.Features.TurretDesigner.Calculations;
using Torlavan4X.Core.Features.TurretDesigner.Components;
using static Torlavan.Tests.Module.Ships.QuickStartSession;

namespace Torlavan.Tests.Module.Ships;

[Collection(WorkingDirectoryCollection.Name)]
public sealed class ComponentDesignTests
{
    [Fact]
    public async Task TheDesignerRefusesAnUnresearchedEngineTechAndBuildsTheResearchedOneFromItsFormulas()
    {
        await using var session = await QuickStartSession.StartAsync();
        // Both handles come from the session's registry; the nuclear thermal engine is the tech
        // the designer refuses below, and the radioisotope engine is the one it accepts.
        var nuclearThermal = TechnologyRegistry.GetTechHandle(session.Registry, "tech:nuclear_thermal_engine");
        var radioisotope = TechnologyRegistry.GetTechHandle(session.Registry, "tech:aurora_27450_nuclear_radioisotope_engine");
        await session.SendAsync("core.toggle_designer");
        await session.SendAsync("core.designer_select_category", new { value = "Core:Engines" });
        // Dropdown 4 is set to 20 before any tech is chosen; the 20 HS in the stats asserted later
        // comes from this.
        await session.SendAsync("core.designer_select_dropdown", new { id = "designer_dropdown_4", value = "20" });
        // Ids of the designs that already exist, so the new one can be told apart as the only id
        // outside this set.
        var before = session.All<ComponentDesign>().Select(d => d.Id).ToHashSet();

        // Only messages after this count answer the dropdown change; WaitForAsync looks past it.
        var since = session.Player.Count;
        await session.SendAsync("core.designer_select_dropdown", new { id = "designer_dropdown_0", value = nuclearThermal.ToString() });
        // The first patch with changes after the selection must turn the create button off for the
        // unresearched tech.
        Assert.False(CreateEnabled(await session.Player.WaitForAsync("UI.Patch", p => p.TryGetProperty("changes", out _), since)));
        await session.SendAsync("core.designer_create");

        // The refusal is the last toast shown, and no design was added.
        Assert.Equal("Design Not Created", session.Player.Received("Toast.Show")[^1].GetProperty("title").GetString());
        Assert.Equal(before.Count, session.All<ComponentDesign>().Count);

        // The create button is enabled again once the researched tech is chosen.
        since = session.Player.Count;
        await session.SendAsync("core.designer_select_dropdown", new { id = "designer_dropdown_0", value = radioisotope.ToString() });
        Assert.True(CreateEnabled(await session.Player.WaitForAsync("UI.Patch", p => p.TryGetProperty("changes", out _), since)));
        await session.SendAsync("core.designer_create");

        // Assert.Single with a predicate both finds the new design and proves the create made
        // exactly one.
        var (designId, design) = Assert.Single(session.All<ComponentDesign>(), d => !before.Contains(d.Id));
        var stats = JsonDocument.Parse(design.StatsJson.ToString()).RootElement;
        // 2.5 engine power per HS (the tech's first value) x 20 HS at normal power.
        Assert.Equal(50, stats.GetProperty("engine_power").GetDouble());
        // 20 HS giving 1000 tons means 50 tons per HS.
        Assert.Equal(1000, stats.GetProperty("size_tons").GetDouble());
        // Cost is half the power; research costs floor(sqrt(cost x 5000)).
        Assert.Equal(25, stats.GetProperty("cost").GetDouble());
        // 25 x 5000 = 125000, whose square root is about 353.55, floored to 353.
        Assert.Equal(353, design.DevelopmentCost);
        Assert.Equal("engine", design.ComponentType.ToString());
        Assert.Equal(DesignState.Researching, session.World.GetEntity(designId)!.Get<ComponentDesignStatus>().State);

        // Keeps only IsEnabled changes to designer_create_button and returns the last one, or null
        // when the patch has none.
        static bool? CreateEnabled(JsonElement patch) => patch.GetProperty("changes").EnumerateArray()
            .Where(c => c.GetProperty("widgetId").GetString() == "designer_create_button" && c.GetProperty("property").GetString() == "IsEnabled")
            .Select(c => (bool?)c.GetProperty("value").GetBoolean()).LastOrDefault();
    }

    [Fact]
    public async Task ARailgunDesignedFromTheCategoryListBecomesATwinTurretAndIsStockedUnderItsName()
    {
        await using var session = await QuickStartSession.StartAsync();
        // Sm mode is toggled through the console before the designer opens; the railgun is later
        // made with designer_sm_instant_button.
        await session.SendAsync("console.execute", new { value = "sm.toggle" });
        await session.OpenAsync("core.toggle_designer", "component_designer");
        var designer = session.View("component_designer");
        // The category is picked through the select's own option list, by its Engines label, as a
        // player's choice would send it.
        await session.InputAsync(designer, "designer_category_select", OptionValue(Widget(designer, "designer_category_select"), "Engines"));
        // The view is read again so the dropdowns are those of the Engines category.
        designer = session.View("component_designer");
        // Power options run from the lowest factor up, with Normal Power last.
        var powers = Widget(designer, "designer_dropdown_1").GetProperty("options").EnumerateArray().Select(o => o.GetProperty("label").GetString()).ToList();
        Assert.Equal(["Power x0.5", "Power x0.55"], powers[..2]);
        Assert.Equal("Normal Power", powers[^1]);
        // Each widget id stands once, so the client's patches never alternate between two widgets.
        var ids = new List<string>();
        // Walks the whole view tree: arrays element by element, and objects both recorded, when
        // they have a type and a string id, and descended into through every property, so nested
        // widgets are counted too.
        void Collect(JsonElement e)
        {
            if (e.ValueKind == JsonValueKind.Array) foreach (var i in e.EnumerateArray()) Collect(i);
            if (e.ValueKind != JsonValueKind.Object) return;
            if (e.TryGetProperty("type", out _) && e.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String) ids.Add(id.GetString()!);
            foreach (var p in e.EnumerateObject()) Collect(p.Value);
        }
        Collect(designer.GetProperty("root"));
        // Any repeated id would make the distinct count smaller than the list.
        Assert.Equal(ids.Count, ids.Distinct().Count());

        await session.InputAsync(designer, "designer_category_select", OptionValue(Widget(designer, "designer_category_select"), "Railguns"));
        await session.InputAsync(session.View("component_designer"), "designer_design_name_input", "Test Railgun");
        await session.ClickAsync(session.View("component_designer"), "designer_sm_instant_button");
        // The railgun is found by its typed name; Single proves one design of that name exists.
        var (railgunId, _) = Assert.Single(session.All<ComponentDesign>(), d => d.Value.ComponentName.ToString() == "Test Railgun");

        await session.OpenAsync("core.toggle_turret_designer", "turret_designer");
        var turretDesigner = session.View("turret_designer");
        await session.InputAsync(turretDesigner, "turret_weapon_select", OptionValue(Widget(turretDesigner, "turret_weapon_select"), "Test Railgun"));
        // Twin must give a turret of two weapons, checked below together with the railgun as its
        // base weapon.
        await session.InputAsync(turretDesigner, "turret_count_group", OptionValue(Widget(turretDesigner, "turret_count_group"), "Twin"));
        await session.ClickAsync(turretDesigner, "turret_instant_button");
        var turret = Assert.Single(session.All<TurretDesign>()).Value;
        Assert.Equal((railgunId.Id, 2), (turret.BaseWeaponEntityId, turret.WeaponCount));

        // Three of the railgun stocked at the home colony, as its ground-unit stockpile lists them.
        var playerRace = session.All<RaceComponent>().Single(r => r.Value.OwnerPlayerId != EntityId.Invalid).Id;
        // First colony owned by that race; its entity is written to directly below.
        var (colonyId, _) = session.All<ColonyComponent>().First(c => c.Value.OwnerRaceId == playerRace);
        var colony = session.World.GetEntity(colonyId)!;
        // A colony gets its stockpile on its first delivery.
        if (!colony.Has<ColonyComponentStockpile>())
            colony.Set(ColonyComponentStockpile.CreateDefault());
        // The stockpile is keyed by the design's entity id as an int; 3 is the quantity the grid
        // must then show.
        colony.Get<ColonyComponentStockpile>().AddComponent((int)railgunId.Id, 3);
        await session.OpenAsync("core.toggle_colony", "colony_management");
        // The colony and tab are chosen, then the window is closed and opened again, and the
        // stockpile grid is read from the view as reopened.
        await session.SendAsync("core.select_colony", new { entityId = colonyId.Id });
        await session.SendAsync("core.select_colony_tab", new { tabIndex = 9 });
        await session.SendAsync("core.toggle_colony");
        await session.OpenAsync("core.toggle_colony", "colony_management");
        var stock = Widget(session.View("colony_management"), "gu_stockpile_components").GetProperty("rows").EnumerateArray();
        // Quantities come through as text, so 3 is compared as the string "3".
        Assert.Contains(stock, row => row.GetProperty("name").GetString() == "Test Railgun" && row.GetProperty("quantity").GetString() == "3");
    }

    [Fact]
    public async Task AMissileDesignChosenAmongThePreviousDesignsIsLoadedIntoTheDesigner()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.OpenAsync("core.toggle_ordnance_designer", "ordnance_designer");
        var designer = session.View("ordnance_designer");
        // Warhead and fuel sizes plus a name are entered before the create button is clicked.
        await session.InputAsync(designer, "ordnance_msp_warhead", "2");
        await session.InputAsync(designer, "ordnance_msp_fuel", "1");
        await session.InputAsync(designer, "ordnance_design_name_input", "Test ASM");
        await session.ClickAsync(designer, "ordnance_create_button");
        var (missileId, _) = Assert.Single(session.All<OrdnanceDesign>(), d => d.Value.DesignName.ToString() == "Test ASM");
        // Closing and reopening the designer makes the view list the design just created.
        await session.SendAsync("core.toggle_ordnance_designer");
        await session.OpenAsync("core.toggle_ordnance_designer", "ordnance_designer");
        designer = session.View("ordnance_designer");
        var grid = Widget(designer, "ordnance_existing_designs_grid");
        // The grid's selection is wired to core.ordnance.select_design, and its rows carry the
        // design entity ids.
        Assert.Equal("core.ordnance.select_design", grid.GetProperty("onSelectionChanged").GetString());
        Assert.Contains(grid.GetProperty("rows").EnumerateArray(), row => row.GetProperty("id").GetInt64() == missileId.Id);

        // The name is changed first, so seeing Test ASM again after the load shows the load
        // overwrote it.
        await session.InputAsync(designer, "ordnance_design_name_input", "Draft");
        var previous = Widget(designer, "ordnance_previous_design_select").GetProperty("options").EnumerateArray()
            .First(o => o.GetProperty("label").GetString()!.StartsWith("Test ASM")).GetProperty("value").GetString()!;
        await session.InputAsync(designer, "ordnance_previous_design_select", previous);
        // Choosing a previous design only opens a confirm modal; the load happens when its confirm
        // button is clicked.
        Assert.True(Widget(session.View("ordnance_designer"), "ordnance_load_confirm_modal").GetProperty("isVisible").GetBoolean());
        await session.ClickAsync(designer, "ordnance_load_confirm_button");

        // The loaded design's name is back in the name input.
        Assert.Equal("Test ASM", Widget(session.View("ordnance_designer"), "ordnance_design_name_input").GetProperty("value").GetString());
    }

    [Fact]
    public void AnEngineBelowNormalPowerCostsLessAndBurnsLessFuelPerPowerAndALargeOneCountsAsCommercial()
    {
        // A fresh registry holding only three test techs; AdditionalInfo1 carries the value each
        // formula reads: 5 EP per HS, 0.9 fuel, 0.75 thermal.
        var registry = new GameRegistry();
        var technologies = registry.Get<TechnologyDefinition>();
        technologies.Add(new TechnologyDefinition { Id = "tech:test_engine", Name = "Test Engine", TechTypeId = 40, DevelopCost = 100, AdditionalInfo1 = 5 });
        technologies.Add(new TechnologyDefinition { Id = "tech:test_fuel", Name = "Test Fuel", TechTypeId = 41, DevelopCost = 100, AdditionalInfo1 = 0.9 });
        technologies.Add(new TechnologyDefinition { Id = "tech:test_thermal", Name = "Test Thermal", TechTypeId = 42, DevelopCost = 100, AdditionalInfo1 = 0.75 });
        int Handle(string id) => TechnologyRegistry.GetTechHandle(registry, id);
        // Registers the calculators so ComponentCalculationRegistry can find the one for "engine".
        CalculatorRegistration.RegisterAll();
        // Tech slots 0, 2 and 3 hold the engine, fuel and thermal techs, and -1 leaves a slot
        // empty; the dictionary gives field 1 power 0.5 and field 4 a size of 25 HS.
        var input = new CalculationInput(
            "Core:Engines",
            [Handle("tech:test_engine"), -1, Handle("tech:test_fuel"), Handle("tech:test_thermal"), -1, -1, -1, -1],
            0,
            [false, false],
            new Dictionary<int, double> { [1] = 0.5, [4] = 25 });

        // Computed by the engine calculator, with the tech values read from this registry.
        var stats = ComponentCalculationRegistry.Calculate("engine", input, registry);

        // 5 EP per HS x 25 HS x 0.5 power.
        Assert.Equal(62.5, stats.Get("engine_power"));
        // 0.9 l per EPH x 0.5^2.5 x sqrt(10 / 25).
        Assert.Equal(0.9 * Math.Pow(0.5, 2.5) * Math.Sqrt(0.4), stats.Get("fuel_per_eph"), 1e-9);
        // Thermal reduction 0.75 of the power.
        Assert.Equal(46.875, stats.Get("thermal_signature"));
        // Half the power x 0.75 thermal, x 0.5 below normal power.
        Assert.Equal(11.71875, stats.Get("cost"));
        // This 25 HS engine at half power is classed commercial and not military.
        Assert.Equal(1, stats.Get("is_commercial"));
        Assert.Equal(0, stats.Get("is_military"));
        // Floor of sqrt(11.71875 x 5000) = floor(sqrt(58593.75)) = floor(242.06) = 242, the same
        // rule as the 353 in the designer test.
        Assert.Equal(242, ComponentCalculationRegistry.CalculateDevelopmentCost("engine", input, registry));
    }

    [Fact]
    public void ASensorOfFineResolutionSeesAThousandTonTargetAtItsFullRange()
    {
        // Resolution 10 resolves 500 tons, so a 1000-ton target is seen at the full range.
        var input = new CalculationInput("Core:Sensors", [], 0, [], new Dictionary<int, double> { [3] = 10 });
        // The missile fire control and the active sensor calculators both get the same input and
        // an empty registry.
        foreach (var stats in new[] { new MissileFireControlCalculator().Calculate(input, new GameRegistry()), new ActiveSensorCalculator().Calculate(input, new GameRegistry()) })
            Assert.Equal(stats.Get("range"), stats.Get("range_1000"));
    }

    [Fact]
    public void ATurretsArmourCostsWhatItsArmourTypeCostsPerUnit()
    {
        // Builds turrets that differ only in the last argument, the armour type's cost per unit;
        // the other arguments stay fixed.
        TurretDesignOutput Turret(double armourTypeCost) => TurretCalculator.Calculate(new TurretDesignInput(
            3, 10, 6, 1, 3, 1, 3, 10000, new double[11], 1, 10000, 1, 1250, 5, armourTypeCost));

        // Costs at a per-unit price of 1 and 0.5 are compared.
        var atOne = Turret(1);
        var atHalf = Turret(0.5);

        Assert.True(atOne.ArmourCost > 0);
        // Halving the per-unit price halves the armour cost, within 0.01.
        Assert.Equal(atOne.ArmourCost * 0.5, atHalf.ArmourCost, 0.01);
        // The armour cost is also the entry at index 1 of the turret's material costs.
        Assert.Equal(atHalf.ArmourCost, atHalf.MaterialCosts[1]);
    }
}

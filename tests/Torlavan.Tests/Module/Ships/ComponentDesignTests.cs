using System.Text.Json;
using Torlavan.Api;
using Torlavan.Engine.Data;
using Torlavan.Tests.Engine;
using Torlavan4X.Core.Features.ComponentDesigner.Calculations;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan.Tests.Module.Ships;

[Collection(WorkingDirectoryCollection.Name)]
public sealed class ComponentDesignTests
{
    [Fact]
    public async Task TheDesignerRefusesAnUnresearchedEngineTechAndBuildsTheResearchedOneFromItsFormulas()
    {
        await using var session = await QuickStartSession.StartAsync();
        var nuclearThermal = TechnologyRegistry.GetTechHandle(session.Registry, "tech:nuclear_thermal_engine");
        var radioisotope = TechnologyRegistry.GetTechHandle(session.Registry, "tech:aurora_27450_nuclear_radioisotope_engine");
        await session.SendAsync("core.toggle_designer");
        await session.SendAsync("core.designer_select_category", new { value = "Core:Engines" });
        await session.SendAsync("core.designer_select_dropdown", new { id = "designer_dropdown_4", value = "20" });
        var before = session.All<ComponentDesign>().Select(d => d.Id).ToHashSet();

        await session.SendAsync("core.designer_select_dropdown", new { id = "designer_dropdown_0", value = nuclearThermal.ToString() });
        await session.SendAsync("core.designer_create");

        Assert.Equal("Design Not Created", session.Player.Received("Toast.Show")[^1].GetProperty("title").GetString());
        Assert.Equal(before.Count, session.All<ComponentDesign>().Count);

        await session.SendAsync("core.designer_select_dropdown", new { id = "designer_dropdown_0", value = radioisotope.ToString() });
        await session.SendAsync("core.designer_create");

        var (designId, design) = Assert.Single(session.All<ComponentDesign>(), d => !before.Contains(d.Id));
        var stats = JsonDocument.Parse(design.StatsJson.ToString()).RootElement;
        // 2.5 engine power per HS (the tech's first value) x 20 HS at normal power.
        Assert.Equal(50, stats.GetProperty("engine_power").GetDouble());
        Assert.Equal(1000, stats.GetProperty("size_tons").GetDouble());
        // Cost is half the power; research costs floor(sqrt(cost x 5000)).
        Assert.Equal(25, stats.GetProperty("cost").GetDouble());
        Assert.Equal(353, design.DevelopmentCost);
        Assert.Equal("engine", design.ComponentType.ToString());
        Assert.Equal(DesignState.Researching, session.World.GetEntity(designId)!.Get<ComponentDesignStatus>().State);
    }

    [Fact]
    public void AnEngineBelowNormalPowerCostsLessAndBurnsLessFuelPerPowerAndALargeOneCountsAsCommercial()
    {
        var registry = new GameRegistry();
        var technologies = registry.Get<TechnologyDefinition>();
        technologies.Add(new TechnologyDefinition { Id = "tech:test_engine", Name = "Test Engine", TechTypeId = 40, DevelopCost = 100, AdditionalInfo1 = 5 });
        technologies.Add(new TechnologyDefinition { Id = "tech:test_fuel", Name = "Test Fuel", TechTypeId = 41, DevelopCost = 100, AdditionalInfo1 = 0.9 });
        technologies.Add(new TechnologyDefinition { Id = "tech:test_thermal", Name = "Test Thermal", TechTypeId = 42, DevelopCost = 100, AdditionalInfo1 = 0.75 });
        int Handle(string id) => TechnologyRegistry.GetTechHandle(registry, id);
        CalculatorRegistration.RegisterAll();
        var input = new CalculationInput(
            "Core:Engines",
            [Handle("tech:test_engine"), -1, Handle("tech:test_fuel"), Handle("tech:test_thermal"), -1, -1, -1, -1],
            0,
            [false, false],
            new Dictionary<int, double> { [1] = 0.5, [4] = 25 });

        var stats = ComponentCalculationRegistry.Calculate("engine", input, registry);

        // 5 EP per HS x 25 HS x 0.5 power.
        Assert.Equal(62.5, stats.Get("engine_power"));
        // 0.9 l per EPH x 0.5^2.5 x sqrt(10 / 25).
        Assert.Equal(0.9 * Math.Pow(0.5, 2.5) * Math.Sqrt(0.4), stats.Get("fuel_per_eph"), 1e-9);
        // Thermal reduction 0.75 of the power.
        Assert.Equal(46.875, stats.Get("thermal_signature"));
        // Half the power x 0.75 thermal, x 0.5 below normal power.
        Assert.Equal(11.71875, stats.Get("cost"));
        Assert.Equal(1, stats.Get("is_commercial"));
        Assert.Equal(0, stats.Get("is_military"));
        Assert.Equal(242, ComponentCalculationRegistry.CalculateDevelopmentCost("engine", input, registry));
    }
}

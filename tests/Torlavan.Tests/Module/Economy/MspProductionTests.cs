/*
 * Tests that MSP production turns a colony's duranium, uridium and gallicite stockpiles into
 * maintenance supplies. The stockpile bootstrap is registered before production, and the test
 * reads the colony's ColonyMSPStockpile without ever setting it.
 */
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Industry.Systems;
using Torlavan4X.Core.Features.Mining.Components;

namespace Torlavan.Tests.Module.Economy;

public sealed class MspProductionTests
{
    private readonly ModuleSimulation _sim = new();

    [Fact]
    public void MaintenanceFacilitiesTurnDuraniumUridiumAndGalliciteIntoSuppliesUntilTheScarcestRunsOut()
    {
        var resources = _sim.Registry.Get<GameResource>();
        foreach (var id in new[] { "p4x:duranium", "p4x:uridium", "p4x:gallicite" })
            resources.Add(new GameResource { Id = id });
        // As IndustryFeature joins them: the stockpile bootstrap, then production.
        var templates = new IndustryTemplateProvider(_sim.Registry, _sim.Catalog);
        _sim.Register(new ColonyMSPStockpileBootstrapSystem(), new MSPProductionSystem(templates, _sim.Events));

        var colony = _sim.World.CreateEntity();
        colony.Set(new ColonyComponent());
        // A capacity of 365 a year makes one MSP a day.
        colony.Set(new ColonyIndustryCapacityComponent { MspCapacity = 365 });
        // Maps each mineral id to its stockpile entity, so Left reads that entity's amount.
        var stock = new Dictionary<string, EntityId>();
        foreach (var (id, amount) in new[] { ("p4x:duranium", 100d), ("p4x:uridium", 0.5d), ("p4x:gallicite", 100d) })
        {
            var entity = _sim.World.CreateEntity();
            entity.Set(new ColonyStockpileComponent { ColonyId = colony.Id, ResourceHandle = resources.GetIndex(id), Amount = amount });
            stock[id] = entity.Id;
        }
        double Left(string id) => _sim.Entity(stock[id]).Get<ColonyStockpileComponent>().Amount;
        double Msp() => _sim.Entity(colony.Id).Get<ColonyMSPStockpile>().MSPAmount;

        // One MSP a day, each taking 0.1 duranium, 0.05 uridium and 0.1 gallicite.
        _sim.RunDays(5);
        // Five days give 5 MSP and spend 0.5 of duranium and of gallicite and 0.25 of uridium.
        Assert.Equal(5, Msp(), 6);
        Assert.Equal(99.5, Left("p4x:duranium"), 6);
        Assert.Equal(0.25, Left("p4x:uridium"), 6);
        Assert.Equal(99.5, Left("p4x:gallicite"), 6);

        // Half a ton of uridium pays for ten MSP in all.
        _sim.RunDays(30);
        Assert.Equal(10, Msp(), 6);
        Assert.Equal(0, Left("p4x:uridium"), 6);
        Assert.Equal(99, Left("p4x:duranium"), 6);
        Assert.Equal(99, Left("p4x:gallicite"), 6);
    }
}

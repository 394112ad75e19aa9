using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Industry.Systems;
using Torlavan4X.Core.Features.Mining.Components;

namespace Torlavan.Tests.Module.Economy;

public sealed class IndustryProductionTests
{
    private const string MineTemplate = "p4x:construction.mine";

    private readonly ModuleSimulation _sim = new();
    private readonly int _duranium;
    private readonly int _corundium;

    public IndustryProductionTests()
    {
        var resources = _sim.Registry.Get<GameResource>();
        resources.Add(new GameResource { Id = "p4x:duranium", Name = "Duranium" });
        resources.Add(new GameResource { Id = "p4x:corundium", Name = "Corundium" });
        _duranium = resources.GetIndex("p4x:duranium");
        _corundium = resources.GetIndex("p4x:corundium");
        // As in the module's industry_templates.json: 120 BP, 60 duranium and 60 corundium.
        _sim.Registry.Get<IndustryTemplateDefinition>().Add(new IndustryTemplateDefinition
        {
            Id = MineTemplate,
            Name = "Mine",
            Category = "Mining",
            ProductionCategory = ProductionCategory.Construction,
            InstallationType = InstallationType.Mine,
            BpCost = 120,
            ResourceCosts = new() { ["p4x:duranium"] = 60, ["p4x:corundium"] = 60 },
        });
        // As IndustryFeature joins it.
        _sim.Register(new IndustryProductionSystem(new IndustryTemplateProvider(_sim.Registry, _sim.Catalog), _sim.Events));
    }

    /// <summary>
    /// A colony of 100 construction factories (1200 BP a year at the default rate) holding the
    /// given minerals, with one mine queued at full capacity.
    /// </summary>
    private (EntityId Colony, EntityId Item) ColonyBuildingAMine(double duranium, double corundium)
    {
        var colony = _sim.World.CreateEntity();
        colony.Set(new ColonyComponent());
        colony.Set(new PopulationComponent { Count = 10_000_000 });
        colony.Set(new ColonyIndustryCapacityComponent { FactoryCount = 100 });
        foreach (var (handle, amount) in new[] { (_duranium, duranium), (_corundium, corundium) })
        {
            if (amount > 0)
                _sim.World.CreateEntity().Set(new ColonyStockpileComponent { ColonyId = colony.Id, ResourceHandle = handle, Amount = amount });
        }

        var item = _sim.World.CreateEntity();
        item.Set(new IndustryQueueItemComponent
        {
            ColonyId = colony.Id,
            TemplateId = MineTemplate,
            ProductionCategory = ProductionCategory.Construction,
            Amount = 1,
            CapPercent = 100,
        });
        return (colony.Id, item.Id);
    }

    private double Stock(EntityId colonyId, int handle)
    {
        double amount = 0;
        _sim.World.ForEach((EntityId _, ref ColonyStockpileComponent stock) =>
        {
            if (stock.ColonyId == colonyId && stock.ResourceHandle == handle)
                amount += stock.Amount;
        });
        return amount;
    }

    [Fact]
    public void AQueuedMineSpendsMineralsAsItProgressesAndIsBuiltWhenPaidInFull()
    {
        var (colony, item) = ColonyBuildingAMine(duranium: 1000, corundium: 1000);

        _sim.RunDays(73.1);
        // 1200 BP a year for a fifth of a year gives 240 BP: the 120 BP mine is built and
        // its 60 + 60 minerals are spent; nothing more is, as the order was for one.
        Assert.Null(_sim.World.GetEntity(item));
        Assert.Equal(1, _sim.Entity(colony).Get<ColonyIndustryCapacityComponent>().MineCount);
        Assert.Equal(940, Stock(colony, _duranium), 6);
        Assert.Equal(940, Stock(colony, _corundium), 6);
    }

    [Fact]
    public void AnItemIsRefusedWhatAMissingMineralCannotPayForAndIsCappedByTheScarcestOne()
    {
        var (unpaid, unpaidItem) = ColonyBuildingAMine(duranium: 1000, corundium: 0);
        var (scarce, scarceItem) = ColonyBuildingAMine(duranium: 1000, corundium: 10);

        _sim.RunDays(73.1);

        Assert.Equal(0, _sim.Entity(unpaidItem).Get<IndustryQueueItemComponent>().ProgressBp);
        Assert.Equal(1000, Stock(unpaid, _duranium));
        Assert.Equal(0, _sim.Entity(unpaid).Get<ColonyIndustryCapacityComponent>().MineCount);

        // Ten corundium at half a ton per BP pay for 20 BP, which take ten duranium.
        Assert.Equal(20, _sim.Entity(scarceItem).Get<IndustryQueueItemComponent>().ProgressBp, 6);
        Assert.Equal(0, Stock(scarce, _corundium), 6);
        Assert.Equal(990, Stock(scarce, _duranium), 6);
    }
}

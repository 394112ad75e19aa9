using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Industry.Systems;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan.Tests.Module.Ships;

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

    [Fact]
    public async Task AFighterBuiltAtEarthJoinsTheFleetTheFighterBuiltBeforeItFormedInOrbitThere()
    {
        await using var session = await QuickStartSession.StartAsync();
        var colony = session.All<ColonyComponent>().First(c => c.Value.IsCapital).Id;
        var surveyFleet = session.All<FleetComponent>().Single(f => f.Value.Name.ToString() == "Survey Squadron 1").Id;
        var classId = session.World.GetEntity(session.All<ShipFleetRef>().First(s => s.Value.FleetEntityId == surveyFleet.Id).Id)!.Get<ShipClassRef>().ClassEntityId;
        // The survey ship's class is made a fighter class and Earth given fighter factories; a moment
        // at normal speed works out their capacity, and a fighter costs what they make in a day.
        // Earth goes round the Sun in a day, so in every 1/60 s step of the game loop it moves on by
        // more than a float's step (4-16 km out there) before a fleet in its orbit is carried along.
        await session.OnGameLoopAsync(w =>
        {
            w.GetEntity(new EntityId((int)classId, 0))!.Get<Torlavan4X.Core.Features.ClassDesign.Components.ShipClass>().FighterClass = true;
            w.GetEntity(colony)!.Get<ColonyIndustryCapacityComponent>().FighterFactoryCount = 100;
            w.GetEntity(colony)!.Get<OrbitComponent>().OrbitalPeriod = 86_400;
        });
        for (var i = 0; i < 30 && session.World.GetEntity(colony)!.Get<ColonyIndustryCapacityComponent>().FighterCapacity <= 0; i++)
            await session.RunAsync(1, 300);
        var perDay = session.World.GetEntity(colony)!.Get<ColonyIndustryCapacityComponent>().FighterCapacity / 365;
        await session.OnGameLoopAsync(w => w.GetEntity(new EntityId((int)classId, 0))!.Get<Torlavan4X.Core.Features.ClassDesign.Components.ShipClassStats>().TotalBuildCost = perDay);
        await session.OpenAsync("core.toggle_colony", "colony_management");
        var fleetsBefore = session.All<FleetComponent>().Select(f => f.Id.Id).ToHashSet();
        List<long> FighterFleets() => session.All<ShipClassRef>().Where(s => s.Value.ClassEntityId == classId)
            .Select(s => session.World.GetEntity(s.Id)!.Get<ShipFleetRef>().FleetEntityId).Where(f => !fleetsBefore.Contains((int)f)).ToList();

        // One fighter is queued and built, then another.
        for (var built = 1; built <= 2; built++)
        {
            await session.SendAsync("core.industry_queue_fighter", new { value = classId.ToString() });
            var item = Assert.Single(session.All<IndustryQueueItemComponent>(), q => q.Value.ShipClassId.Id == classId);
            Assert.Equal(colony, item.Value.ColonyId);
            await Torlavan.Tests.Module.Session.SessionClient.StageAsync(session.Server, "advance_time", new { speed = 86400 });
            for (var i = 0; i < 300 && FighterFleets().Count < built; i++)
                await Task.Delay(100);
            await session.SendAsync("core.speed_pause");
            Assert.Equal(built, FighterFleets().Count);
        }

        // The second is in the fleet the first formed, which is in orbit of Earth.
        var fleet = Assert.Single(FighterFleets().Distinct());
        Assert.Equal(colony.Id, session.World.GetEntity(new EntityId((int)fleet, 0))!.Get<FleetComponent>().OrbitBodyId);
    }

    [Fact]
    public void TheFighterListOffersASmallClassAndNotAFrigate()
    {
        foreach (var (name, size) in new[] { ("Small", 8.0), ("Frigate", 15.0) })
        {
            var shipClass = _sim.World.CreateEntity();
            shipClass.Set(new ShipClass { ClassName = name, TotalSize = size });
            shipClass.Set(new ClassBuildCost());
        }

        var fighters = ClassComponentRegistry.GetAvailableFighterClassesForIndustry(_sim.World);

        Assert.Equal(["Small"], fighters.Select(f => f.Class.ClassName.ToString()));
    }
}

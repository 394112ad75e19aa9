/*
 * Tests MiningExtractionSystem and CMCCreationSystem in a ModuleSimulation where only the
 * extraction system is registered. Deposits are separate entities that point at a body by BodyId.
 * Here a colony's own entity serves as the body, so its mines work the deposits made on it. A test
 * runs whole days and then reads how much each deposit has left and how much the colony's
 * stockpile entities hold of that mineral.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Mining.Systems;
using Torlavan4X.Core.Features.Survey.Components;

namespace Torlavan.Tests.Module.Economy;

public sealed class MiningExtractionTests
{
    private readonly ModuleSimulation _sim = new();

    public MiningExtractionTests() => _sim.Register(new MiningExtractionSystem());

    private EntityId Deposit(EntityId bodyId, int mineral, double amount, double accessibility)
    {
        var deposit = _sim.World.CreateEntity();
        deposit.Set(new MineralDepositComponent
        {
            BodyId = bodyId,
            MineralId = mineral,
            OriginalAmount = amount,
            CurrentAmount = amount,
            Accessibility = accessibility,
            OriginalAccessibility = accessibility,
        });
        return deposit.Id;
    }

    private double Left(EntityId depositId) => _sim.Entity(depositId).Get<MineralDepositComponent>().CurrentAmount;

    /// <summary>
    /// Sums every stockpile entity of the colony and mineral, matching on the id number only, and
    /// returns 0 when there are none.
    /// </summary>
    private double Stock(EntityId colonyId, int mineral)
    {
        double amount = 0;
        _sim.World.ForEach((EntityId _, ref ColonyStockpileComponent stock) =>
        {
            if (stock.ColonyId.Id == colonyId.Id && stock.ResourceHandle == mineral)
                amount += stock.Amount;
        });
        return amount;
    }

    private EntityId MiningColony(EntityId ownerRaceId = default)
    {
        // The colony sits on its body: 73 manned mines at the default 10 tons a year each.
        var colony = _sim.World.CreateEntity();
        colony.Set(new ColonyComponent { OwnerRaceId = ownerRaceId });
        colony.Set(new PopulationComponent { Count = 10_000_000 });
        colony.Set(new ColonyIndustryCapacityComponent { MineCount = 73 });
        return colony.Id;
    }

    [Fact]
    public void MinesExtractAtEachDepositsAccessibilityAndStopWhenItIsEmpty()
    {
        var colony = MiningColony();
        var rich = Deposit(colony, mineral: 1, amount: 100, accessibility: 0.5);
        var poor = Deposit(colony, mineral: 2, amount: 5, accessibility: 1.0);

        // Ten days (30 eight-hour cycles) of 730 tons a year: 20 tons at full accessibility.
        _sim.RunDays(10.1);
        // Rich gives 10 tons, half the 20 tons, for its 0.5 accessibility. Poor holds only 5,
        // gives all of them and stops at exactly 0.
        Assert.Equal(90, Left(rich), 6);
        Assert.Equal(10, Stock(colony, 1), 6);
        Assert.Equal(0, Left(poor));
        Assert.Equal(5, Stock(colony, 2), 6);

        // Ten more days take another 10 tons from rich, while the empty poor deposit adds nothing.
        _sim.RunDays(10);
        Assert.Equal(80, Left(rich), 6);
        Assert.Equal(20, Stock(colony, 1), 6);
        Assert.Equal(0, Left(poor));
        Assert.Equal(5, Stock(colony, 2), 6);
    }

    [Fact]
    public void AHiddenDepositIsMinedOnlyOnceTheColonysOwnRaceHasSurveyedTheBody()
    {
        var race = _sim.World.CreateEntity().Id;
        var otherRace = _sim.World.CreateEntity().Id;
        var colony = MiningColony(race);
        var deposit = Deposit(colony, mineral: 1, amount: 100, accessibility: 1.0);
        _sim.Entity(deposit).Set(new MineralHiddenComponent());
        // A survey by another race leaves the hidden deposit unmined.
        _sim.World.CreateEntity().Set(new SurveyedBodyRecordComponent { FactionEntityId = otherRace.Id, BodyEntityId = colony.Id });

        _sim.RunDays(10.1);
        Assert.Equal(100, Left(deposit));
        Assert.Equal(0, Stock(colony, 1));

        // Once the colony's own race has a survey record for the body, the next ten days take the
        // full 20 tons.
        _sim.World.CreateEntity().Set(new SurveyedBodyRecordComponent { FactionEntityId = race.Id, BodyEntityId = colony.Id });
        _sim.RunDays(10);
        Assert.Equal(80, Left(deposit), 6);
        Assert.Equal(20, Stock(colony, 1), 6);
    }

    [Fact]
    public void ACivilianMiningColonyWithNoPopulationIsMinedOncePerCycle()
    {
        // No people, one civilian mining complex and a stored total of 730 tons a year.
        var colony = _sim.World.CreateEntity();
        colony.Set(new ColonyComponent());
        colony.Set(new ColonyIndustryCapacityComponent { CivilianMiningComplexCount = 1, TotalMiningRate = 730 });
        // CmcColonyTag marks the colony as a civilian mining colony, which is mined even though it
        // has no population component.
        colony.Set(new CmcColonyTag());
        var deposit = Deposit(colony.Id, mineral: 1, amount: 100, accessibility: 1.0);

        // Ten days of 730 tons a year take 20 tons from the deposit.
        _sim.RunDays(10.1);
        Assert.Equal(80, Left(deposit), 6);
    }

    [Fact]
    public void ACivilianMiningColonyIsCreatedOnceOnARichSurveyedBodyAndMinesIt()
    {
        var race = _sim.World.CreateEntity();
        race.Set(new RaceComponent());
        // The race owns two ordinary mining colonies before the passes run.
        MiningColony(race.Id);
        MiningColony(race.Id);
        var body = _sim.World.CreateEntity();
        body.Set(new OrbitComponent { Distance = 1 });
        var deposit = Deposit(body.Id, mineral: 1, amount: 20_000, accessibility: 1.0);
        _sim.World.CreateEntity().Set(new SurveyedBodyRecordComponent { FactionEntityId = race.Id.Id, BodyEntityId = body.Id.Id });

        // Every roll passes, so each yearly pass places a colony on any body still a candidate.
        var creation = new CMCCreationSystem(() => 0);
        creation.ProcessAnnualCreation(_sim.World);
        // After a second pass the count is still one: the body is not colonised twice.
        creation.ProcessAnnualCreation(_sim.World);
        var colonies = 0;
        _sim.World.ForEach((EntityId _, ref CmcColonyTag _) => colonies++);
        Assert.Equal(1, colonies);
        // The tag is set on the body entity itself.
        Assert.True(body.Has<CmcColonyTag>());

        _sim.RunDays(10.1);
        // The new colony's extraction has drawn on the 20,000 tons.
        Assert.True(Left(deposit) < 20_000);
    }
}

/*
 * Exercises the ground combat systems by hand on a bare world. Formations and their elements are
 * built as separate entities. The detection and resolution systems, plus telemetry where events
 * are checked, are updated in their registered order with a hand-made game clock, and the results
 * are read back from the components. Covered are one combat round and its casualty arithmetic, a
 * wiped-out formation ending the battle with destroyed and status events, conquest turning
 * leftover foreign units into prisoners, and boarders taking one ship of a fleet into a new fleet.
 */
using Torlavan.Api;
using Torlavan.Engine.ECS;
using Torlavan.Engine.Events;
using Torlavan.Engine.Logging;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Combat.Events;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;
using Torlavan4X.Core.Features.GroundCombat.Systems;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan.Tests.Module.Combat;

public sealed class GroundCombatTests
{
    /// <summary>The game seconds of one ground combat round.</summary>
    private static double Period => GroundCombatConstants.MinGroundCombatPeriod;

    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts with its own empty world.
    /// </summary>
    private readonly World _world = new();

    /// <summary>
    /// Infantry with personal weapons (component 1: 1 shot, penetration 1) against armour 1, and a
    /// colony on a body the default species finds comfortable, with no oxygen: barren terrain, no
    /// environmental penalty.
    /// </summary>
    private (IEntityRef UnitClass, int ColonyId) AddInfantryClassAndColony()
    {
        var unitClass = _world.CreateEntity();
        unitClass.Set(new GroundUnitClassDef
        {
            BaseType = GroundUnitBaseType.Infantry,
            ComponentA = 1, ComponentB = -1, ComponentC = -1, ComponentD = -1,
            HitPoints = 1f, ArmourStrengthMod = 1f, WeaponStrengthMod = 1f, ToHitMod = 1f,
        });
        var colony = _world.CreateEntity();
        // Gravity 1, 288.15 K and pressure 1 make the comfortable body the summary describes. The
        // colony id returned is this entity's raw index, which formations store as their
        // population id.
        colony.Set(new BodyEnvironmentComponent { SurfaceGravity = 1, SurfaceTemperature = 288.15, AtmosphericPressure = 1 });
        return (unitClass, (int)colony.Id.Id);
    }

    [Fact]
    public void TwoHostileFormationsFightARoundOnceAPeriodHasPassed()
    {
        var (unitClass, colonyId) = AddInfantryClassAndColony();
        // Each formation gets a freshly created entity as its race, so the two sides belong to
        // different races on opposite frontline positions.
        var attacker = AddFormation(colonyId, _world.CreateEntity().Id, GroundFieldPosition.FrontlineAttack, unitClass.Id);
        var defender = AddFormation(colonyId, _world.CreateEntity().Id, GroundFieldPosition.FrontlineDefence, unitClass.Id);

        // The systems in the order GroundCombatFeature registers them.
        var detection = new GroundCombatDetectionSystem();
        var resolution = new GroundCombatResolutionSystem();
        // Runs one frame with the given step and running total, calling detection before
        // resolution as they are registered.
        void Tick(double dt, double total)
        {
            var time = new GameTime(total, dt, 1);
            detection.Update(_world, time);
            resolution.Update(_world, time);
        }

        // Half a period has passed, so no round has resolved yet and both sides still hold their
        // starting 100 units.
        Tick(Period / 2, Period / 2);
        Assert.Equal(100, Element(defender).UnitCount);
        Assert.Equal(100, Element(attacker).UnitCount);

        // The second half brings the total to one full period, so exactly one round resolves.
        Tick(Period / 2, Period);

        // 100 units x 1 shot at 20% (base chance at morale 100) give 20 hits, all penetrating;
        // each deals 100 morale / 100 units / 2 = 0.5, so 10 one-hit-point units fall, 5 morale each.
        var hit = Element(defender);
        Assert.Equal(90, hit.UnitCount);
        Assert.Equal(50, hit.Morale);
        // The defenders' reply at morale 50 (10%) gives 9 hits of 50 / 90 / 4 = 0.14: one attacker falls.
        Assert.Equal(99, Element(attacker).UnitCount);
        // The round drew down the attacker's supply from its starting 100.
        Assert.True(Element(attacker).CurrentSupply < 100);

        // There is one combat state per formation, and each has counted one round and reset its
        // accumulator after spending the period.
        var states = new List<GroundCombatState>();
        _world.ForEach((EntityId _, ref GroundCombatState state) => states.Add(state));
        Assert.Equal(2, states.Count);
        Assert.All(states, state =>
        {
            Assert.Equal(1, state.ConsecutiveCombatRounds);
            Assert.Equal(0, state.AccumulatedSeconds, 6);
        });
    }

    [Fact]
    public void AFormationWipedOutInARoundIsLoggedAsDestroyedAndTheBattleEnds()
    {
        var (unitClass, colonyId) = AddInfantryClassAndColony();
        AddFormation(colonyId, _world.CreateEntity().Id, GroundFieldPosition.FrontlineAttack, unitClass.Id);
        // Get returns the component by reference, so this assignment changes the stored element
        // itself.
        var defender = _world.GetEntity(AddFormation(colonyId, _world.CreateEntity().Id, GroundFieldPosition.FrontlineDefence, unitClass.Id))!;
        // 10 damage in the first round is twice 5 one-hit-point units.
        defender.Get<GroundFormationElement>().UnitCount = 5;
        // The name goes on the formation entity rather than the element, and the destroyed event
        // reports that name.
        _world.GetEntity(defender.Get<GroundFormationElement>().FormationEntityId)!.Set(new MetadataComponent { Name = "1st Infantry" });

        var events = new EventBus(new GameLogger(writeToConsole: false));
        var destroyed = new List<string>();
        var status = new List<bool>();
        events.Subscribe<GroundCombatFormationDestroyedEvent>(e => destroyed.Add(e.FormationName));
        events.Subscribe<GroundCombatStatusChangedEvent>(e => status.Add(e.IsActive));
        // The systems in the order GroundCombatFeature registers them (all in the simulation phase).
        var detection = new GroundCombatDetectionSystem();
        var resolution = new GroundCombatResolutionSystem(events);
        var telemetry = new GroundCombatTelemetrySystem(events);
        double total = 0;
        // total is captured and advanced by each call, so every frame carries a running game time.
        void Tick(double dt)
        {
            var time = new GameTime(total += dt, dt, 1);
            detection.Update(_world, time);
            resolution.Update(_world, time);
            telemetry.Update(_world, time);
        }

        // The first full period kills all five defenders. The third half-period then lets the
        // systems see the empty formation and close the battle.
        Tick(Period / 2);
        Tick(Period / 2);
        Assert.Equal(0, defender.Get<GroundFormationElement>().UnitCount);
        Tick(Period / 2);

        // There is one destroyed event under the formation's name, and the status went active and
        // then inactive, once each.
        Assert.Equal(["1st Infantry"], destroyed);
        Assert.Equal([true, false], status);
        var states = 0;
        // No combat state entity remains once the battle has ended.
        _world.ForEach((EntityId _, ref GroundCombatState _) => states++);
        Assert.Equal(0, states);
    }

    [Fact]
    public void UnitsOfOtherRacesLeftOnAConqueredColonyAreHeldThereAsPrisoners()
    {
        var unitClass = _world.CreateEntity();
        unitClass.Set(new GroundUnitClassDef { BaseType = GroundUnitBaseType.Infantry, Size = 1f });
        // There are three races: the colony's owner, which has no formation there, an occupant
        // with 100 units, and a third race whose seven units are left behind.
        EntityId owner = _world.CreateEntity().Id, occupant = _world.CreateEntity().Id, third = _world.CreateEntity().Id;
        var colony = _world.CreateEntity();
        colony.Set(new ColonyComponent { OwnerRaceId = owner });
        colony.Set(new PopulationComponent { Count = 1000 });
        AddFormation((int)colony.Id.Id, occupant, GroundFieldPosition.FrontlineAttack, unitClass.Id);
        var beaten = _world.GetEntity(AddFormation((int)colony.Id.Id, third, GroundFieldPosition.FrontlineAttack, unitClass.Id))!;
        var species = _world.CreateEntity().Id;
        beaten.Get<GroundFormationElement>().UnitCount = 7;
        beaten.Get<GroundFormationElement>().SpeciesEntityId = species;

        // A single update with a 1 s step and a total of 1 s is enough for conquest to act.
        new ColonyConquestSystem().Update(_world, new GameTime(1, 1, 1));

        Assert.Equal(occupant, colony.Get<ColonyComponent>().OwnerRaceId);
        var prisoners = new List<PrisonerGroupComponent>();
        _world.ForEach((EntityId _, ref PrisonerGroupComponent group) => prisoners.Add(group));
        var held = Assert.Single(prisoners);
        // The prisoner group records the holding colony, the third race, the species set on the
        // element and its seven units.
        Assert.Equal((colony.Id, third, species, 7), (held.HoldingColonyId, held.PrisonerRaceId, held.PrisonerSpeciesId, held.NumPrisoners));
        // The beaten element's entity is removed once its units become prisoners.
        Assert.Null(_world.GetEntity(beaten.Id));
    }

    [Fact]
    public void BoardersWhoCaptureOneShipOfAFleetTakeThatShipAloneIntoAFleetOfTheirOwn()
    {
        EntityId defender = _world.CreateEntity().Id, boarders = _world.CreateEntity().Id;
        // The boarders ride a transport whose class has a boarding-capable component.
        var design = _world.CreateEntity();
        // Boarding capability is read from the component design's stats JSON. A class component
        // then links that design to the transport class with quantity 1.
        design.Set(new ComponentDesign { StatsJson = "{\"boarding_capable\": true}" });
        var transportClass = _world.CreateEntity();
        _world.CreateEntity().Set(new ClassComponent { ShipClassEntityId = transportClass.Id.Id, ComponentDesignEntityId = design.Id.Id, Quantity = 1 });
        var transport = _world.CreateEntity();
        transport.Set(new ShipClassRef { ClassEntityId = transportClass.Id.Id });
        var marines = _world.CreateEntity();
        marines.Set(new GroundUnitClassDef { BaseType = GroundUnitBaseType.Infantry, Size = 1f });
        _world.CreateEntity().Set(new GroundUnitCapability { UnitClassDefEntityId = marines.Id, CapabilityType = 1 });
        var formation = _world.CreateEntity();
        // The formation is carried on the transport ship instead of being placed at a colony.
        formation.Set(new GroundFormation { RaceEntityId = boarders, ShipEntityId = transport.Id });
        _world.CreateEntity().Set(new GroundFormationElement { FormationEntityId = formation.Id, UnitClassDefEntityId = marines.Id, UnitCount = 10, Morale = 100 });

        // Two defender ships share a fleet; the target has no crew left, so it falls at once.
        var fleet = _world.CreateEntity();
        // Fleet and ship references store the raw entity index (Id.Id), not the full EntityId.
        fleet.Set(new FleetComponent { RaceEntityId = defender.Id, ShipCount = 2 });
        var target = _world.CreateEntity();
        target.Set(new ShipInstance { RaceEntityId = defender.Id });
        target.Set(new ShipCrew { CurrentCrewTotal = 0 });
        target.Set(new ShipFleetRef { FleetEntityId = fleet.Id.Id });
        var other = _world.CreateEntity();
        other.Set(new ShipInstance { RaceEntityId = defender.Id });
        other.Set(new ShipFleetRef { FleetEntityId = fleet.Id.Id });
        // The attempt needs one second, which the 1 s update below meets.
        _world.CreateEntity().Set(new BoardingAttempt { AttackerFormationEntityId = formation.Id, TargetShipEntityId = target.Id, RequiredSeconds = 1 });

        new ColonyConquestSystem().Update(_world, new GameTime(1, 1, 1));

        Assert.Equal(boarders.Id, target.Get<ShipInstance>().RaceEntityId);
        // The old fleet stays with the defender with its count cut to 1, and the other ship
        // remains in it.
        Assert.Equal((defender.Id, 1), (fleet.Get<FleetComponent>().RaceEntityId, fleet.Get<FleetComponent>().ShipCount));
        Assert.Equal(fleet.Id.Id, other.Get<ShipFleetRef>().FleetEntityId);
        // The captured ship's new fleet index is rebuilt into an EntityId with 0 as its second
        // argument so the entity can be looked up.
        var capturedFleet = _world.GetEntity(new EntityId(target.Get<ShipFleetRef>().FleetEntityId, 0))!;
        Assert.Equal((boarders.Id, 1), (capturedFleet.Get<FleetComponent>().RaceEntityId, capturedFleet.Get<FleetComponent>().ShipCount));
    }

    /// <summary>
    /// Creates a formation of the given race at the colony and field position, plus one element of
    /// 100 units at morale 100, supply 100 and fortification 1. It returns the element's id rather
    /// than the formation's, because the tests read and change the element.
    /// </summary>
    private EntityId AddFormation(int colonyId, EntityId raceId, GroundFieldPosition position, EntityId unitClassId)
    {
        var formation = _world.CreateEntity();
        formation.Set(new GroundFormation { RaceEntityId = raceId, PopulationId = colonyId, FieldPosition = position });
        var element = _world.CreateEntity();
        element.Set(new GroundFormationElement
        {
            FormationEntityId = formation.Id,
            UnitClassDefEntityId = unitClassId,
            UnitCount = 100,
            Morale = 100,
            FortificationLevel = 1f,
            CurrentSupply = 100,
        });
        return element.Id;
    }

    /// <summary>
    /// Returns a copy of the element component, good for reading only. Changes must go through Get
    /// on the entity.
    /// </summary>
    private GroundFormationElement Element(EntityId id) => _world.GetEntity(id)!.Get<GroundFormationElement>();
}

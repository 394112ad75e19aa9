/*
 * Runs the sensor systems by hand on a small World and checks which contacts they make and how
 * those contacts are reported. AddShip builds each ship from a fleet entity, which holds race,
 * system and X position, plus a ship entity that points to the fleet and to a shared class with an
 * active sensor. RunSensors steps the bootstrap, signature, capability and detection systems in
 * one fixed order at a given game time. The first test reads the SensorContact entities and the
 * created events. The second starts a stream service over a NetworkService whose sends are
 * captured, to see the messages a contact produces.
 */
using Torlavan.Api;
using Torlavan.Api.Network;
using Torlavan.Engine.ECS;
using Torlavan.Engine.Events;
using Torlavan.Engine.Logging;
using Torlavan.Engine.Network;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Diplomacy;
using Torlavan4X.Core.Features.Diplomacy.Components;
using Torlavan4X.Core.Features.Sensors;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Sensors.Events;
using Torlavan4X.Core.Features.Sensors.Systems;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan.Tests.Module.Combat;

public sealed class SensorDetectionTests
{
    /// <summary>
    /// A new World per test, since xUnit builds a new instance for each test.
    /// </summary>
    private readonly World _world = new();

    [Fact]
    public void ActiveSensorsMakeAContactInsideTheirRangeOnlyAndFlagItHostileWhenTheRelationIs()
    {
        var shipClass = AddSensorClass();
        // The system is a bare entity; the ships only need to share its id to be in the same
        // system.
        long systemId = _world.CreateEntity().Id.Id;
        EntityId us = _world.CreateEntity().Id, them = _world.CreateEntity().Id;
        EntityId ourShip = AddShip(us, systemId, 0, shipClass);
        // 600,000 km is inside the class's 1,000,000 km active range, while 3,000,000 km is
        // outside it.
        EntityId near = AddShip(them, systemId, 600_000, shipClass);
        EntityId far = AddShip(them, systemId, 3_000_000, shipClass);

        // Only the relation from us toward them is set to Hostile; the reverse direction stays as
        // created.
        HoldHostile(us, them);

        // The list collects every SensorContactCreatedEvent published during detection, so
        // hostility can be checked per detecting side.
        var events = new EventBus(new GameLogger(writeToConsole: false));
        var created = new List<SensorContactCreatedEvent>();
        events.Subscribe<SensorContactCreatedEvent>(created.Add);
        // Detection runs on the first five-second increment.
        RunSensors(new DetectionSystem(events), new GameTime(5, 5, 1));

        var contacts = new List<SensorContact>();
        _world.ForEach((EntityId _, ref SensorContact contact) => contacts.Add(contact));
        // Exactly one contact is made by our side: the near ship, not the far one.
        var ours = contacts.Where(c => c.DetectingFactionId == us.Id).ToList();
        var seen = Assert.Single(ours);
        Assert.Equal(near.Id, seen.TargetEntityId);
        // The contact takes its X position from the target's fleet.
        Assert.Equal(600_000, seen.PositionX, 3);
        // The near ship sees ours back; the far one sees nothing.
        Assert.Equal(ourShip.Id, Assert.Single(contacts, c => c.DetectingFactionId == them.Id).TargetEntityId);
        Assert.DoesNotContain(contacts, c => c.TargetEntityId == far.Id);

        // We hold them hostile; they hold us neutral.
        Assert.True(created.Single(e => e.Contact.DetectingFactionId == us.Id).IsHostile);
        Assert.False(created.Single(e => e.Contact.DetectingFactionId == them.Id).IsHostile);
    }

    [Fact]
    public void AHostileContactIsStreamedAsHostileWhenCreatedAndWhenUpdated()
    {
        var shipClass = AddSensorClass();
        long systemId = _world.CreateEntity().Id.Id;
        // The race is owned by a player entity whose name matches the connection registered below,
        // so the stream service can reach that player.
        var player = _world.CreateEntity();
        player.Set(new PlayerComponent { Name = "Alice" });
        var usRace = _world.CreateEntity();
        usRace.Set(new RaceComponent { OwnerPlayerId = player.Id });
        EntityId us = usRace.Id, them = _world.CreateEntity().Id;
        AddShip(us, systemId, 0, shipClass);
        AddShip(them, systemId, 600_000, shipClass);
        HoldHostile(us, them);

        var network = new NetworkService();
        network.HandleConnect("Alice", "alice-1");
        var sent = new List<(string Type, SensorContactDto Dto)>();
        // Sends are captured instead of going out, and a completed task is returned so the sender
        // can carry on.
        network.OnSendToConnection = (_, type, payload) =>
        {
            sent.Add((type, (SensorContactDto)payload!));
            return Task.CompletedTask;
        };
        var events = new EventBus(new GameLogger(writeToConsole: false));
        // The stream service is started before any detection runs, so it sees the contact events
        // of both increments.
        new SensorContactStreamService(_world, events, new GameLogger(writeToConsole: false), network).Start();
        // Two five-second increments: the first creates the contact, the second updates it.
        var detection = new DetectionSystem(events);
        RunSensors(detection, new GameTime(5, 5, 1));
        RunSensors(detection, new GameTime(10, 5, 1));

        // Exactly two messages go out, created and then updated, and both carry the hostile
        // status.
        Assert.Equal(["Sensors.ContactCreated", "Sensors.ContactUpdated"], sent.Select(s => s.Type));
        Assert.All(sent, s => Assert.Equal("Hostile", s.Dto.ContactStatus));
    }

    /// <summary>One class for every ship: an active sensor of 1,000,000 km at resolution 1, and a
    /// cross-section of 1, so the full range applies.</summary>
    private EntityId AddSensorClass()
    {
        // Every ship points to this one class entity by its id.
        var shipClass = _world.CreateEntity();
        shipClass.Set(new ShipClassStats
        {
            HasActiveSensors = true, ActiveSensorRangeKm = 1_000_000, ActiveSensorStrength = 10,
            ActiveSensorResolution = 1, CrossSection = 1,
        });
        return shipClass.Id;
    }

    private void HoldHostile(EntityId us, EntityId them)
    {
        // The relation is created as not fixed at game time 0 and is then fetched for the same
        // pair (us, them) to set its status.
        DiplomaticRelationRegistry.CreateRelation(_world, us, them, isFixed: false, currentGameTime: 0);
        DiplomaticRelationRegistry.GetRelationEntity(_world, us, them)!.Get<DiplomaticRelation>().DiplomaticStatus =
            DiplomaticStatus.Hostile;
    }

    /// <summary>The systems in the order SensorFeature registers them.</summary>
    private void RunSensors(DetectionSystem detection, GameTime time)
    {
        // Bootstrap comes first, so ships have sensor data before signatures and capabilities are
        // worked out and detection reads them.
        new ShipSensorBootstrapSystem().Update(_world, time);
        new SignatureCalculationSystem().Update(_world, time);
        new SensorCapabilityAggregationSystem().Update(_world, time);
        detection.Update(_world, time);
    }

    /// <summary>
    /// The fleet carries position and system; the ship links to it and to its class through plain
    /// long ids, and the returned ship id is what contacts name as target.
    /// </summary>
    private EntityId AddShip(EntityId raceId, long systemId, double x, EntityId classId)
    {
        var fleet = _world.CreateEntity();
        fleet.Set(new FleetComponent { RaceEntityId = raceId.Id, SystemEntityId = systemId, X = x, ShipCount = 1 });
        var ship = _world.CreateEntity();
        ship.Set(new ShipInstance { RaceEntityId = raceId.Id });
        ship.Set(new ShipFleetRef { FleetEntityId = fleet.Id.Id });
        ship.Set(new ShipClassRef { ClassEntityId = classId.Id });
        return ship.Id;
    }
}

/*
 * Turns sensor contact events into player-facing event log entries. The constructor subscribes to
 * contact-created and contact-updated events. Those handlers only enqueue, under a lock. Update
 * later drains both queues and publishes GameEventOccurred messages, with class, race and system
 * names resolved from the world at that moment. Only updates flagged as re-establishments are
 * queued. A name that cannot be resolved comes back empty, and the message builders then
 * substitute generic wording.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Sensors.Events;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Sensors.Systems;

[ModSystem(SystemGroup.SimulationEvents)]
[RunPhase(SystemRunPhase.SubsystemAllFleetsPreStandard)]
[RunOrder(-70)]
public sealed class SensorContactEventLogSystem : ISystem
{
    /// <summary>
    /// These ids are put on published events so that consumers can tell a first detection from a
    /// re-established contact.
    /// </summary>
    private const int AlienShipDetectedEventTypeId = 36;
    private const int ContactReestablishedEventTypeId = 272;
    private readonly IEventBus _events;
    /// <summary>
    /// Both queues are filled by the bus handlers and drained by Update, and every access locks on
    /// the queue itself.
    /// </summary>
    private readonly Queue<SensorContact> _pending = new();
    private readonly Queue<(SensorContact Contact, bool IsHostile)> _pendingReestablish = new();

    public SensorContactEventLogSystem(IEventBus events)
    {
        _events = events;
        _events.Subscribe<SensorContactCreatedEvent>(OnContactCreated);
        _events.Subscribe<SensorContactUpdatedEvent>(OnContactReestablished);
    }

    public void Update(IWorld world, GameTime time)
    {
        // New detections are drained and published before re-establishments, so within one tick
        // the created entries always come first. Publishing happens while the lock is held.
        lock (_pending)
        {
            while (_pending.Count > 0)
                PublishContactEvent(world, _pending.Dequeue());
        }

        lock (_pendingReestablish)
        {
            while (_pendingReestablish.Count > 0)
            {
                var (contact, isHostile) = _pendingReestablish.Dequeue();
                PublishReestablishedEvent(world, contact, isHostile);
            }
        }
    }

    private void OnContactCreated(SensorContactCreatedEvent e)
    {
        lock (_pending)
            _pending.Enqueue(e.Contact);
    }

    private void OnContactReestablished(SensorContactUpdatedEvent e)
    {
        // Ordinary contact updates are ignored, and only re-establishments produce a log entry.
        if (!e.IsReestablishment) return;
        lock (_pendingReestablish)
            _pendingReestablish.Enqueue((e.Contact, e.IsHostile));
    }

    private void PublishContactEvent(IWorld world, SensorContact contact)
    {
        string className = ResolveClassName(world, contact.TargetEntityId);
        string raceName = ResolveRaceName(world, contact.ContactFactionId);
        string systemName = ResolveSystemName(world, contact.SystemId);
        (EntityId focusFleet, string? toastAction) = ResolveFocusTarget(world, contact.TargetEntityId);

        // RaceId carries the detecting faction, while the contact's own faction is used only for
        // the race name in the text. Timestamp is the contact's creation time.
        _events.Publish(new GameEventOccurred
        {
            EventTypeId = AlienShipDetectedEventTypeId,
            Message = BuildMessage(className, raceName, systemName),
            Category = EventCategory.Ship,
            RaceId = new EntityId(contact.DetectingFactionId, 0),
            SystemId = new EntityId(contact.SystemId, 0),
            FleetId = focusFleet,
            X = contact.PositionX,
            Y = contact.PositionY,
            Timestamp = contact.CreationTime,
            EventDescription = "Alien Ship Detected",
            NotificationLevel = "toast",
            Persistent = true,
            ToastAction = toastAction
        });
    }

    private static string BuildMessage(string className, string raceName, string systemName)
    {
        // Blank names fall back to generic text. For example, an empty class, race "Vel" and an
        // empty system give "A new alien ship from the Vel has been detected in this system."
        string race = string.IsNullOrWhiteSpace(raceName) ? "an unknown race" : raceName;
        string system = string.IsNullOrWhiteSpace(systemName) ? "this system" : systemName;
        if (string.IsNullOrWhiteSpace(className))
            return $"A new alien ship from the {race} has been detected in {system}.";
        return $"A new alien ship of the {className} class from the {race} has been detected in {system}.";
    }

    private void PublishReestablishedEvent(IWorld world, SensorContact contact, bool isHostile)
    {
        string className = ResolveClassName(world, contact.TargetEntityId);
        string raceName = ResolveRaceName(world, contact.ContactFactionId);
        string systemName = ResolveSystemName(world, contact.SystemId);
        (EntityId focusFleet, string? toastAction) = ResolveFocusTarget(world, contact.TargetEntityId);

        // This mirrors PublishContactEvent, but it uses the re-establishment type id, its own
        // message and the contact's ReestablishedTime as the timestamp.
        _events.Publish(new GameEventOccurred
        {
            EventTypeId = ContactReestablishedEventTypeId,
            Message = BuildReestablishedMessage(className, raceName, systemName, isHostile),
            Category = EventCategory.Ship,
            RaceId = new EntityId(contact.DetectingFactionId, 0),
            SystemId = new EntityId(contact.SystemId, 0),
            FleetId = focusFleet,
            X = contact.PositionX,
            Y = contact.PositionY,
            Timestamp = contact.ReestablishedTime,
            EventDescription = "Contact Re-established",
            NotificationLevel = "toast",
            Persistent = true,
            ToastAction = toastAction
        });
    }

    private static string BuildReestablishedMessage(string className, string raceName, string systemName, bool isHostile)
    {
        string race = string.IsNullOrWhiteSpace(raceName) ? "an unknown race" : raceName;
        string system = string.IsNullOrWhiteSpace(systemName) ? "this system" : systemName;
        string subject = !string.IsNullOrWhiteSpace(className)
            ? "an alien ship of the " + className + " class"
            : "an alien ship";
        // Hostility changes only the title. For example, hostile, class "Spear", race "Vel" and
        // system "Orin" give "Hostile contact re-established: an alien ship of the Spear class
        // from the Vel has been detected again in Orin."
        string title = isHostile ? "Hostile contact re-established" : "Contact re-established";
        return $"{title}: {subject} from the {race} has been detected again in {system}.";
    }

    private static (EntityId FocusFleet, string? ToastAction) ResolveFocusTarget(IWorld world, long targetEntityId)
    {
        // Non-positive ids and missing entities yield no focus. A ship is tested before a colony,
        // so an entity with a ShipFleetRef always resolves through its fleet.
        if (targetEntityId <= 0) return (EntityId.Invalid, null);

        IEntityRef? targetRef = world.GetEntity(new EntityId(targetEntityId, 0));
        if (targetRef == null) return (EntityId.Invalid, null);

        if (targetRef.Has<ShipFleetRef>())
        {
            long fleetId = targetRef.Get<ShipFleetRef>().FleetEntityId;
            // A fleet id of 0 or less counts as "no fleet", so the ship gets neither a focus nor
            // an action.
            return fleetId > 0
                ? (new EntityId(fleetId, 0), $"core.goto_system:fleet_id:{fleetId}")
                : (EntityId.Invalid, null);
        }

        if (targetRef.Has<ColonyComponent>())
            return (EntityId.Invalid, $"core.goto_system:body_id:{targetEntityId}");

        return (EntityId.Invalid, null);
    }

    private static string ResolveClassName(IWorld world, long targetEntityId)
    {
        if (targetEntityId <= 0) return string.Empty;

        IEntityRef? targetRef = world.GetEntity(new EntityId(targetEntityId, 0));
        // The class name is reached through two hops: from the ship's ShipClassRef to the class
        // entity's ShipClass. If either hop fails, the result is empty.
        if (targetRef != null && targetRef.Has<ShipClassRef>())
        {
            IEntityRef? classRef = world.GetEntity(new EntityId(targetRef.Get<ShipClassRef>().ClassEntityId, 0));
            if (classRef != null && classRef.Has<ShipClass>())
                return classRef.Get<ShipClass>().ClassName.ToString();
        }
        return string.Empty;
    }

    private static string ResolveRaceName(IWorld world, long factionId)
    {
        if (factionId <= 0) return string.Empty;
        string name = string.Empty;
        // Every race entity is scanned, because the faction id is matched against the entity id.
        // If several match, the last one visited wins, and no match leaves the name empty.
        world.ForEach<RaceComponent>((EntityId id, ref RaceComponent race) =>
        {
            if (id.Id == factionId) name = race.Name.ToString();
        });
        return name;
    }

    private static string ResolveSystemName(IWorld world, long systemId)
    {
        if (systemId <= 0) return string.Empty;
        IEntityRef? systemRef = world.GetEntity(new EntityId(systemId, 0));
        // The system's display name comes from its MetadataComponent. If that component or the
        // entity is absent, the result is an empty string.
        return systemRef != null && systemRef.Has<MetadataComponent>()
            ? systemRef.Get<MetadataComponent>().Name.ToString()
            : string.Empty;
    }
}

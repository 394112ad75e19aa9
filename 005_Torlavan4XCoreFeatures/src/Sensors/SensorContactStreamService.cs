/*
 * Forwards sensor contact events from the event bus to the network connections of the player who
 * owns the detecting faction. Start subscribes four handlers, and Stop or Dispose removes them.
 * Created and updated contacts go out as a full SensorContactDto; lost and expired contacts send
 * only their contact id. Each send first resolves the faction to its owning player's connections,
 * trying the player's name first and then the last recorded connection. A failed send is logged
 * and does not stop delivery to the remaining connections.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Network;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Sensors.Enums;
using Torlavan4X.Core.Features.Sensors.Events;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Sensors;

internal sealed class SensorContactStreamService : IDisposable
{
    private readonly IWorld _world;
    private readonly IEventBus _events;
    private readonly IGameLogger _logger;
    private readonly INetworkService _network;
    /// <summary>
    /// Set by the first Dispose, so later calls return without calling Stop again.
    /// </summary>
    private bool _disposed;

    public SensorContactStreamService(IWorld world, IEventBus events, IGameLogger logger, INetworkService network)
    {
        _world = world;
        _events = events;
        _logger = logger;
        _network = network;
    }

    /// <summary>
    /// SensorFeature calls Start right after construction; Stop, reached through Dispose,
    /// unsubscribes the same four handler methods.
    /// </summary>
    public void Start()
    {
        _events.Subscribe<SensorContactCreatedEvent>(OnContactCreated);
        _events.Subscribe<SensorContactUpdatedEvent>(OnContactUpdated);
        _events.Subscribe<SensorContactLostEvent>(OnContactLost);
        _events.Subscribe<SensorContactExpiredEvent>(OnContactExpired);
    }

    public void Stop()
    {
        _events.Unsubscribe<SensorContactCreatedEvent>(OnContactCreated);
        _events.Unsubscribe<SensorContactUpdatedEvent>(OnContactUpdated);
        _events.Unsubscribe<SensorContactLostEvent>(OnContactLost);
        _events.Unsubscribe<SensorContactExpiredEvent>(OnContactExpired);
    }

    /// <summary>
    /// Created and updated events both send a full snapshot built from the contact and the event's
    /// hostility flag.
    /// </summary>
    private void OnContactCreated(SensorContactCreatedEvent evt)
        => PublishToFactionConnections(evt.Contact.DetectingFactionId, "Sensors.ContactCreated", BuildDto(evt.Contact, evt.IsHostile));

    private void OnContactUpdated(SensorContactUpdatedEvent evt)
        => PublishToFactionConnections(evt.Contact.DetectingFactionId, "Sensors.ContactUpdated", BuildDto(evt.Contact, evt.IsHostile));

    /// <summary>
    /// A lost event still carries the contact, so its id and faction come from it; the expired
    /// event carries those two values directly.
    /// </summary>
    private void OnContactLost(SensorContactLostEvent evt)
        => PublishToFactionConnections(evt.Contact.DetectingFactionId, "Sensors.ContactLost", new { contactId = evt.Contact.ContactId });

    private void OnContactExpired(SensorContactExpiredEvent evt)
        => PublishToFactionConnections(evt.DetectingFactionId, "Sensors.ContactExpired", new { contactId = evt.ContactId });

    /// <summary>
    /// LastUpdateAge is clamped at zero, so with now 500 and LastUpdateTime 520 the age is 0 rather
    /// than -20, and with LastUpdateTime 480 it is 20.
    /// </summary>
    private SensorContactDto BuildDto(in SensorContact contact, bool isHostile)
    {
        var now = ResolveCurrentTime();
        return new SensorContactDto
        {
            ContactId = contact.ContactId,
            ContactMethod = DescribeMethod(contact.ContactMethod),
            ContactType = contact.ContactType.ToString(),
            ContactStatus = ResolveStatus(contact, isHostile).ToString(),
            Signature = contact.Signature,
            SystemId = contact.SystemId,
            PositionX = contact.PositionX,
            PositionY = contact.PositionY,
            Speed = contact.Speed,
            Description = ResolveDescription(contact),
            LastUpdateAge = Math.Max(0, now - contact.LastUpdateTime)
        };
    }

    /// <summary>
    /// Each send has its own try, so one failing connection is logged as a warning and the loop
    /// moves on to the next id.
    /// </summary>
    private void PublishToFactionConnections(long factionId, string eventType, object payload)
    {
        foreach (var connectionId in ResolveFactionConnections(factionId))
        {
            try
            {
                _network.SendToConnection(connectionId, eventType, payload);
            }
            catch (Exception ex)
            {
                _logger.Warn("Sensors", $"Failed to send {eventType} to {connectionId}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Lazy iterator that yields nothing when any link in faction to RaceComponent to owner entity
    /// is missing or invalid.
    /// </summary>
    private IEnumerable<string> ResolveFactionConnections(long factionId)
    {
        if (factionId <= 0)
            yield break;

        var faction = _world.GetEntity(new EntityId(factionId));
        if (faction == null || !faction.Has<global::Torlavan4X.Core.Components.RaceComponent>())
            yield break;

        var ownerId = faction.Get<global::Torlavan4X.Core.Components.RaceComponent>().OwnerPlayerId;
        if (ownerId == EntityId.Invalid)
            yield break;

        var owner = _world.GetEntity(ownerId);
        if (owner == null)
            yield break;

        // Primary path: when the player name has any connections, only non-blank ones are yielded
        // and the fallback is skipped, even if every entry turns out to be blank.
        if (owner.Has<global::Torlavan4X.Core.Components.PlayerComponent>())
        {
            var playerName = owner.Get<global::Torlavan4X.Core.Components.PlayerComponent>().Name.ToString();
            if (!string.IsNullOrWhiteSpace(playerName))
            {
                var playerConnections = _network.GetConnections(playerName);
                if (playerConnections.Length > 0)
                {
                    for (var i = 0; i < playerConnections.Length; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(playerConnections[i]))
                            yield return playerConnections[i];
                    }

                    yield break;
                }
            }
        }

        // Fallback path: it needs a ConnectionStatusComponent with a non-blank LastConnectionId.
        if (!owner.Has<global::Torlavan4X.Core.Components.ConnectionStatusComponent>())
            yield break;

        var connectionStatus = owner.Get<global::Torlavan4X.Core.Components.ConnectionStatusComponent>();
        var lastConnectionId = connectionStatus.LastConnectionId.ToString();
        if (string.IsNullOrWhiteSpace(lastConnectionId))
            yield break;

        // If the network cannot map that connection to a player, the last connection id is the
        // only target.
        var sessionPlayerName = _network.GetPlayerId(lastConnectionId);
        if (string.IsNullOrWhiteSpace(sessionPlayerName))
        {
            yield return lastConnectionId;
            yield break;
        }

        // A mapped player with no open connections still gets the last connection id, rather than
        // nothing.
        var connections = _network.GetConnections(sessionPlayerName);
        if (connections.Length == 0)
        {
            yield return lastConnectionId;
            yield break;
        }

        for (var i = 0; i < connections.Length; i++)
        {
            if (!string.IsNullOrWhiteSpace(connections[i]))
                yield return connections[i];
        }
    }

    /// <summary>
    /// Order matters: a contact in the detecting faction is Friendly even when isHostile is true;
    /// otherwise hostility wins, then Population contacts are Civilian and all other types Neutral.
    /// </summary>
    private ContactStatus ResolveStatus(in SensorContact contact, bool isHostile)
    {
        if (contact.ContactFactionId == contact.DetectingFactionId)
            return ContactStatus.Friendly;

        if (isHostile)
            return ContactStatus.Hostile;

        return contact.ContactType == ContactType.Population
            ? ContactStatus.Civilian
            : ContactStatus.Neutral;
    }

    /// <summary>
    /// A non-blank ship name comes first, then a metadata name; otherwise a label such as "Ship
    /// Contact #42" is built, using "Population Contact" for population contacts.
    /// </summary>
    private string ResolveDescription(in SensorContact contact)
    {
        var target = _world.GetEntity(new EntityId(contact.TargetEntityId));
        if (target != null)
        {
            if (target.Has<ShipInstance>())
            {
                var shipName = target.Get<ShipInstance>().ShipName.ToString();
                if (!string.IsNullOrWhiteSpace(shipName))
                    return shipName;
            }

            if (target.Has<MetadataComponent>())
            {
                var name = target.Get<MetadataComponent>().Name.ToString();
                if (!string.IsNullOrWhiteSpace(name))
                    return name;
            }
        }

        return contact.ContactType == ContactType.Population
            ? $"Population Contact #{contact.ContactId}"
            : $"Ship Contact #{contact.ContactId}";
    }

    /// <summary>
    /// Takes the largest TotalTime over every GameTimeComponent; with none present it returns 0,
    /// which drives LastUpdateAge to 0 for positive update times.
    /// </summary>
    private double ResolveCurrentTime()
    {
        double totalTime = 0;
        _world.ForEach<GameTimeComponent>((EntityId _, ref GameTimeComponent gameTime) =>
        {
            totalTime = Math.Max(totalTime, gameTime.TotalTime);
        });
        return totalTime;
    }

    /// <summary>
    /// Five methods get short labels; any other value falls back to its enum name.
    /// </summary>
    private static string DescribeMethod(ContactMethod method)
    {
        return method switch
        {
            ContactMethod.Active => "Active",
            ContactMethod.ThermalPassive => "Thermal",
            ContactMethod.EMPassive => "EM",
            ContactMethod.Transponder => "Transponder",
            ContactMethod.ActiveMissile => "Missile",
            _ => method.ToString()
        };
    }

    /// <summary>
    /// Safe to call more than once: only the first call unsubscribes.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        Stop();
    }
}

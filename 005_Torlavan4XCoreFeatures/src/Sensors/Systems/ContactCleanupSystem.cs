/*
 * At end of turn, removes sensor contacts that are too old or whose target is gone or destroyed.
 * It publishes a SensorContactExpiredEvent for each one, which the contact stream service forwards
 * to the detecting faction. Without an event bus the contacts are still removed, but nobody is
 * told.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Sensors.Events;
using Torlavan4X.Core.Features.Ship.Components;
using System.Collections.Generic;

namespace Torlavan4X.Core.Features.Sensors.Systems;

[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.EndTurn)]
[RunOrder(-77)]
public sealed class ContactCleanupSystem : ISystem
{
    private readonly IEventBus? _events;

    public ContactCleanupSystem(IEventBus? events = null)
    {
        _events = events;
    }

    public void Update(IWorld world, GameTime time)
    {
        // Nothing happens on turns that DetectionSupport.ShouldProcessIncrement rejects.
        if (!DetectionSupport.ShouldProcessIncrement(time))
            return;

        var toRemove = new List<EntityId>();

        world.ForEach<SensorContact>((EntityId entityId, ref SensorContact contact) =>
        {
            // 86400 × 365 = 31,536,000 units of TotalTime; a contact whose last update is further
            // back than that expires.
            const double MaxContactAgeDays = 86400.0 * 365.0; // 1 year expiration
            if (time.TotalTime - contact.LastUpdateTime > MaxContactAgeDays)
            {
                _events?.Publish(new SensorContactExpiredEvent(contact.DetectingFactionId, contact.ContactId));
                toRemove.Add(entityId);
                return;
            }

            // A target that no longer exists, or a ship marked Destroyed, also expires the
            // contact; other live targets keep it.
            var target = world.GetEntity(new EntityId(contact.TargetEntityId));
            if (target == null ||
                (target.Has<ShipInstance>() && target.Get<ShipInstance>().Destroyed))
            {
                _events?.Publish(new SensorContactExpiredEvent(contact.DetectingFactionId, contact.ContactId));
                toRemove.Add(entityId);
            }
        });

        // Contact entities are destroyed only after the ForEach ends, so the walk never sees
        // entities removed under it.
        foreach (var id in toRemove)
        {
            world.DestroyEntity(id);
        }
    }
}

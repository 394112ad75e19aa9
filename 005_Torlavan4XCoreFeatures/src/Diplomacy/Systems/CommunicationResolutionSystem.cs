/*
 * Resolves communication attempts between races once per simulation tick. Update walks every
 * relation and skips fixed ones. Attempting relations pass contact and mirror checks, then a
 * random roll either establishes communication, adjusts the relation's modifier, or declares
 * communication impossible. Impossible relations wait out a cooldown before resetting. Mirror
 * relations are written at once, while the rolled side is queued and written after the walk, and
 * outcomes publish diplomacy log events on the event bus.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Diplomacy.Components;
using System.Collections.Generic;

namespace Torlavan4X.Core.Features.Diplomacy.Systems;

[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.PreUpdate)]
[RunOrder(80)]
public sealed class CommunicationResolutionSystem : ISystem
{
    private readonly IEventBus _eventBus;
    private readonly DiplomacyConfigProvider _configProvider;
    /// <summary>
    /// One unseeded generator per system instance supplies every roll, so outcomes differ between
    /// runs.
    /// </summary>
    private readonly Random _random = new();

    private const int CommEstablishedEventTypeId = 1001;
    private const int CommImpossibleEventTypeId = 1002;
    private const int CommModifierChangeEventTypeId = 1003;

    public CommunicationResolutionSystem(IEventBus eventBus, DiplomacyConfigProvider configProvider)
    {
        _eventBus = eventBus;
        _configProvider = configProvider;
    }

    /// <summary>
    /// Resolves attempting relations and counts down impossible ones, gathering changed relations
    /// to write once the walk ends.
    /// </summary>
    public void Update(IWorld world, GameTime time)
    {
        // A tick with no elapsed time resolves nothing, so no roll happens.
        if (time.DeltaTime <= 0)
            return;

        var config = _configProvider.GetConfig();
        var gameTime = time.TotalTime;
        var updates = new List<(Torlavan.Api.EntityId, Components.DiplomaticRelation)>();

        world.ForEach<Components.DiplomaticRelation>((relationId, ref relation) =>
        {
            // Fixed relations never change status here.
            if (relation.IsFixedRelation)
                return;

            if (relation.CommStatus == CommStatus.Attempting)
            {
                ProcessAttemptingCommunication(world, relationId, ref relation, config, gameTime, updates);
            }
            else if (relation.CommStatus == CommStatus.Impossible)
            {
                ProcessImpossibleCooldown(ref relation, config, gameTime, updates);
            }
        });

        // Entries are written after the walk rather than inside the ForEach callback. An entity
        // that no longer exists by then is skipped.
        foreach (var (entityId, updatedRelation) in updates)
        {
            var entity = world.GetEntity(entityId);
            if (entity is not null)
            {
                // A relation already resolved by its mirror this tick keeps that status.
                if (updatedRelation.CommStatus == CommStatus.Attempting
                    && entity.Has<Components.DiplomaticRelation>()
                    && entity.Get<Components.DiplomaticRelation>().CommStatus != CommStatus.Attempting)
                    continue;
                entity.Set(updatedRelation);
            }
        }
    }

    /// <summary>
    /// Resolves one attempting relation only when all of these hold: both race entities exist with
    /// a RaceComponent, the races have seen each other in a shared system, and the mirror relation
    /// is attempting or established. Otherwise it returns without queuing, and the attempt waits
    /// for a later tick. A roll of 100 or more establishes both sides, a roll above -50 only
    /// adjusts the modifier, and -50 or lower makes both sides impossible.
    /// </summary>
    private void ProcessAttemptingCommunication(
        IWorld world,
        EntityId relationId,
        ref Components.DiplomaticRelation relation,
        DiplomacyConfig config,
        double gameTime,
        List<(EntityId, Components.DiplomaticRelation)> updates)
    {
        var viewerRaceEntity = world.GetEntity(relation.ViewerRaceId);
        if (viewerRaceEntity is null || !viewerRaceEntity.Has<Torlavan4X.Core.Components.RaceComponent>())
            return;

        var otherRaceEntity = world.GetEntity(relation.OtherRaceId);
        if (otherRaceEntity is null || !otherRaceEntity.Has<Torlavan4X.Core.Components.RaceComponent>())
            return;

        // A relation of a race with itself is established without a roll, and its display name is
        // that race's own name.
        if (relation.ViewerRaceId == relation.OtherRaceId)
        {
            relation.CommStatus = CommStatus.Established;
            relation.DiplomaticPoints = config.Communication.EstablishedPointBonus;
            relation.CommEstablishedTime = gameTime;
            UpdateDisplayName(viewerRaceEntity, ref relation);
            EmitEvent(CommEstablishedEventTypeId, relation, "Communication established (same race)");
            updates.Add((relationId, relation));
            return;
        }

        if (!HasMutualContact(world, relation.ViewerRaceId, relation.OtherRaceId))
            return;

        var otherRelation = DiplomaticRelationRegistry.GetRelation(world, relation.OtherRaceId, relation.ViewerRaceId);
        // A one-sided attempt waits until the other race also attempts or has already established
        // communication.
        if (!otherRelation.HasValue || (otherRelation.Value.CommStatus != CommStatus.Attempting && otherRelation.Value.CommStatus != CommStatus.Established))
            return;

        var rollResult = PerformCommunicationRoll(world, relation, config);

        // Example: a die of 70 with a modifier of 30 and no species bonus gives 100, which is
        // enough to establish.
        if (rollResult >= 100.0)
        {
            relation.CommStatus = CommStatus.Established;
            relation.DiplomaticPoints = config.Communication.EstablishedPointBonus;
            relation.CommEstablishedTime = gameTime;
            // Each side's display name becomes the other race's name.
            UpdateDisplayName(otherRaceEntity, ref relation);

            EmitEvent(CommEstablishedEventTypeId, relation, $"Communication established (roll: {rollResult})");

            if (otherRelation.HasValue)
            {
                var otherRel = otherRelation.Value;
                otherRel.CommStatus = CommStatus.Established;
                otherRel.DiplomaticPoints = config.Communication.EstablishedPointBonus;
                otherRel.CommEstablishedTime = gameTime;
                UpdateDisplayName(viewerRaceEntity, ref otherRel);

                var otherEntity = DiplomaticRelationRegistry.GetRelationEntity(world, relation.OtherRaceId, relation.ViewerRaceId);
                // The mirror is written straight to its entity instead of being queued.
                otherEntity?.Set(otherRel);
            }
        }
        else if (rollResult > -50.0)
        {
            // Example: a roll of 75 falls in the above-70 band and raises the modifier by 3. An
            // event is published only when the change exceeds 0.001.
            var oldModifier = relation.CommModifier;
            relation.CommModifier = UpdateCommModifier(rollResult, config, relation.CommModifier);

            if (Math.Abs(relation.CommModifier - oldModifier) > 0.001)
            {
                EmitEvent(CommModifierChangeEventTypeId, relation, $"Communication modifier updated: {oldModifier:F1} → {relation.CommModifier:F1} (roll: {rollResult})");
            }
        }
        else
        {
            // Example: a die of 10 with a modifier of -65 gives -55, which makes communication
            // impossible. The modifier then drops by 500 and points by 100 on both sides.
            relation.CommStatus = CommStatus.Impossible;
            relation.CommModifier -= 500.0;
            relation.DiplomaticPoints -= 100.0;
            relation.CommImpossibleTime = gameTime;

            EmitEvent(CommImpossibleEventTypeId, relation, $"Communication declared impossible (roll: {rollResult})");

            if (otherRelation.HasValue)
            {
                var otherRel = otherRelation.Value;
                otherRel.CommStatus = CommStatus.Impossible;
                otherRel.CommModifier -= 500.0;
                otherRel.DiplomaticPoints -= 100.0;
                otherRel.CommImpossibleTime = gameTime;

                var otherEntity = DiplomaticRelationRegistry.GetRelationEntity(world, relation.OtherRaceId, relation.ViewerRaceId);
                otherEntity?.Set(otherRel);
            }
        }

        // Every path that gets this far queues the relation, including a roll that left the
        // modifier unchanged.
        updates.Add((relationId, relation));
    }

    /// <summary>
    /// The cooldown is measured as game time since CommImpossibleTime. Once it has passed, status
    /// returns to None and the modifier to zero, while points keep their penalty. Example: a
    /// relation made impossible at time 1000 with a 15768000 cooldown resets from time 15769000 on.
    /// </summary>
    private void ProcessImpossibleCooldown(
        ref Components.DiplomaticRelation relation,
        DiplomacyConfig config,
        double gameTime,
        List<(EntityId, Components.DiplomaticRelation)> updates)
    {
        if (gameTime - relation.CommImpossibleTime >= config.Communication.CommImpossibleCooldownTicks)
        {
            relation.CommStatus = CommStatus.None;
            relation.CommModifier = 0.0;
        }
    }

    /// <summary>
    /// True when the viewer has a sensor contact on the other race, and the other has one on the
    /// viewer, with the same system id. Contacts are matched on the raw Id of each race entity. No
    /// contacts, or contacts only in different systems, give false.
    /// </summary>
    private bool HasMutualContact(IWorld world, EntityId viewerRaceId, EntityId alienRaceId)
    {
        var viewerSystemIds = new HashSet<long>();
        var alienSystemIds = new HashSet<long>();

        world.ForEach<Features.Sensors.Components.SensorContact>((id, ref contact) =>
        {
            if (contact.DetectingFactionId == viewerRaceId.Id && contact.ContactFactionId == alienRaceId.Id)
            {
                viewerSystemIds.Add(contact.SystemId);
            }
            else if (contact.DetectingFactionId == alienRaceId.Id && contact.ContactFactionId == viewerRaceId.Id)
            {
                alienSystemIds.Add(contact.SystemId);
            }
        });

        foreach (var systemId in viewerSystemIds)
        {
            if (alienSystemIds.Contains(systemId))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Draws 1 to 100 inclusive and adds the relation's modifier. When both races resolve to
    /// species data, it also adds the floor of their average Diplomacy. Example: 40 plus a modifier
    /// of 12 plus diplomacy 5 and 8 (average 6.5, floored to 6) gives 58.
    /// </summary>
    private double PerformCommunicationRoll(IWorld world, Components.DiplomaticRelation relation, DiplomacyConfig config)
    {
        var rnd = _random.Next(1, 101);
        var roll = rnd + relation.CommModifier;

        var viewerRace = world.GetEntity(relation.ViewerRaceId);
        var otherRace = world.GetEntity(relation.OtherRaceId);

        if (viewerRace is null || otherRace is null)
        {
            return roll;
        }

        var viewerSpecies = GetSpeciesComponent(world, viewerRace);
        var otherSpecies = GetSpeciesComponent(world, otherRace);

        if (viewerSpecies.HasValue && otherSpecies.HasValue)
        {
            var viewerDip = viewerSpecies.Value.Diplomacy;
            var otherDip = otherSpecies.Value.Diplomacy;
            var avgDip = (otherDip + viewerDip) / 2.0;
            var diplomacyBonus = (int)Math.Floor(avgDip);
            roll += diplomacyBonus;
        }

        return roll;
    }

    /// <summary>
    /// Adds an amount by band, with each band's lower bound exclusive: above 90 +10, above 80 +5,
    /// above 70 +3, above 50 +2, above 25 +1, above 0 -1, above -25 -2, above -50 -3. A roll of -50
    /// or lower leaves the modifier unchanged. Example: exactly 50 is not above 50, so it gains 1.
    /// </summary>
    private double UpdateCommModifier(double roll, DiplomacyConfig config, double currentModifier)
    {
        var newModifier = currentModifier;

        if (roll > 90.0)
        {
            newModifier += 10.0;
        }
        else if (roll > 80.0)
        {
            newModifier += 5.0;
        }
        else if (roll > 70.0)
        {
            newModifier += 3.0;
        }
        else if (roll > 50.0)
        {
            newModifier += 2.0;
        }
        else if (roll > 25.0)
        {
            newModifier += 1.0;
        }
        else if (roll > 0.0)
        {
            newModifier -= 1.0;
        }
        else if (roll > -25.0)
        {
            newModifier -= 2.0;
        }
        else if (roll > -50.0)
        {
            newModifier -= 3.0;
        }

        return newModifier;
    }

    /// <summary>
    /// Leaves the name unchanged when the entity lacks a RaceComponent.
    /// </summary>
    private void UpdateDisplayName(IEntityRef raceEntity, ref Components.DiplomaticRelation relation)
    {
        if (raceEntity.Has<Torlavan4X.Core.Components.RaceComponent>())
        {
            var race = raceEntity.Get<Torlavan4X.Core.Components.RaceComponent>();
            relation.DisplayName = race.Name;
        }
    }

    private Features.Economy.Components.SpeciesComponent? GetSpeciesComponent(IWorld world, IEntityRef raceEntity)
    {
        raceEntity.Has<Torlavan4X.Core.Components.RaceComponent>();
        return null;
    }

    /// <summary>
    /// Publishes a persistent info-level diplomacy log event attributed to the relation's viewer
    /// race. No event is sent for the mirror side, and nothing is sent when the event bus is null.
    /// </summary>
    private void EmitEvent(int eventTypeId, Components.DiplomaticRelation relation, string message)
    {
        _eventBus?.Publish(new Features.EventLog.Components.GameEventOccurred
        {
            EventTypeId = eventTypeId,
            Message = message,
            RaceId = relation.ViewerRaceId,
            SystemId = Torlavan.Api.EntityId.Invalid,
            PopulationId = Torlavan.Api.EntityId.Invalid,
            CommanderId = Torlavan.Api.EntityId.Invalid,
            FleetId = Torlavan.Api.EntityId.Invalid,
            Category = Features.EventLog.Components.EventCategory.Diplomacy,
            X = 0,
            Y = 0,
            Timestamp = 0,
            ToastAction = null,
            Persistent = true,
            NotificationLevel = "info",
            EventDescription = message,
            DefaultBgColor = null,
            DefaultFgColor = null,
            IsSmOnly = false
        });
    }
}

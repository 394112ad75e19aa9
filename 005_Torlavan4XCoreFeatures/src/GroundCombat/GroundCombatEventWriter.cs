/*
 * Turns ground-combat outcomes into notifications on an event bus. Each public method resolves
 * display names for the entities involved. It then publishes a typed ground-combat event, followed
 * by a generic GameEventOccurred log entry that carries the message, category, toast action,
 * notification level and colours. Every method returns without publishing anything when the bus is
 * null. A commander death also publishes a LeaderDiedEvent for the player who owns the colony.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Combat.Events;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.AutoPause;

namespace Torlavan4X.Core.Features.GroundCombat;

internal static class GroundCombatEventWriter
{
    /// <summary>
    /// The boarding, training-shortage and complex-destruction log entries all share this event
    /// type id; commander deaths use the one below instead.
    /// </summary>
    private const int GroundCombatUpdateEventTypeId = 15;
    private const int CommanderDiedEventTypeId = 42;

    public static void PublishBoardingResolved(
        IEventBus? events,
        IWorld? world,
        EntityId formationId,
        EntityId shipId,
        bool captured,
        double timestamp)
    {
        if (events is null)
        {
            return;
        }

        // Example of the fallback: a ship whose Id is 7 and which has no usable metadata name is
        // shown as "Ship 7".
        var shipName = ResolveName(world, shipId, $"Ship {shipId.Id}");
        var formationName = ResolveName(world, formationId, $"Formation {formationId.Id}");
        // The captured flag picks the wording, e.g. "Formation 3 captured Ship 7." or "Formation 3
        // was repelled while boarding Ship 7."
        var eventMessage = captured
            ? $"{formationName} captured {shipName}."
            : $"{formationName} was repelled while boarding {shipName}.";

        // The typed event is always published before the generic log entry, so a listener on both
        // sees them in that order.
        events.Publish(new GroundCombatBoardingResolvedEvent(shipId, shipName, formationName, captured, timestamp));
        // The boarding entry links to no population, commander or fleet and has no toast action,
        // so the toast opens nothing.
        events.Publish(new GameEventOccurred
        {
            EventTypeId = GroundCombatUpdateEventTypeId,
            Message = eventMessage,
            RaceId = EntityId.Invalid,
            SystemId = EntityId.Invalid,
            PopulationId = EntityId.Invalid,
            CommanderId = EntityId.Invalid,
            FleetId = EntityId.Invalid,
            Category = EventCategory.Combat,
            X = 0,
            Y = 0,
            IsSmOnly = false,
            Timestamp = timestamp,
            ToastAction = null,
            Persistent = false,
            NotificationLevel = "toast",
            EventDescription = "Ground Combat Update",
            DefaultBgColor = "#2e0f0f",
            DefaultFgColor = "#ff6666"
        });
    }

    public static void PublishTrainingMineralShortage(
        IEventBus? events,
        IWorld? world,
        EntityId colonyId,
        string resourceName,
        double timestamp)
    {
        if (events is null)
        {
            return;
        }

        var colonyName = ResolveName(world, colonyId, $"Body {colonyId.Id}");
        // Any resource name is inserted as given, e.g. "Shortage of Duranium halted ground-force
        // training at Body 12."
        var eventMessage = $"Shortage of {resourceName} halted ground-force training at {colonyName}.";

        events.Publish(new GroundCombatTrainingShortageEvent(colonyId, colonyName, resourceName, timestamp));
        // Of the four methods, only this one uses "toast_if_paused"; the others use "toast".
        events.Publish(new GameEventOccurred
        {
            EventTypeId = GroundCombatUpdateEventTypeId,
            Message = eventMessage,
            RaceId = EntityId.Invalid,
            SystemId = EntityId.Invalid,
            PopulationId = colonyId,
            CommanderId = EntityId.Invalid,
            FleetId = EntityId.Invalid,
            Category = EventCategory.PopGroundUnits,
            X = 0,
            Y = 0,
            IsSmOnly = false,
            Timestamp = timestamp,
            ToastAction = $"core.open_colony:pop_id:{colonyId.Id}",
            Persistent = false,
            NotificationLevel = "toast_if_paused",
            EventDescription = "Ground Combat Update",
            DefaultBgColor = "#2a180f",
            DefaultFgColor = "#ffbf7f"
        });
    }

    public static void PublishGfccDestroyed(
        IEventBus? events,
        IWorld? world,
        EntityId colonyId,
        int lostCount,
        double timestamp)
    {
        // A zero or negative loss count publishes nothing, so callers may pass a raw difference
        // without checking it first.
        if (events is null || lostCount <= 0)
        {
            return;
        }

        var colonyName = ResolveName(world, colonyId, $"Body {colonyId.Id}");
        // The wording is singular only for exactly 1; a count of 3 gives "3 Ground Force
        // Construction Complexes destroyed on Body 12."
        var eventMessage = lostCount == 1
            ? $"Ground Force Construction Complex destroyed on {colonyName}."
            : $"{lostCount} Ground Force Construction Complexes destroyed on {colonyName}.";

        events.Publish(new GroundCombatInstallationDestroyedEvent(colonyId, colonyName, "Ground Force Construction Complex", lostCount, timestamp));
        events.Publish(new GameEventOccurred
        {
            EventTypeId = GroundCombatUpdateEventTypeId,
            Message = eventMessage,
            RaceId = EntityId.Invalid,
            SystemId = EntityId.Invalid,
            PopulationId = colonyId,
            CommanderId = EntityId.Invalid,
            FleetId = EntityId.Invalid,
            Category = EventCategory.PopGroundUnits,
            X = 0,
            Y = 0,
            IsSmOnly = false,
            Timestamp = timestamp,
            ToastAction = $"core.open_colony:pop_id:{colonyId.Id}",
            Persistent = false,
            NotificationLevel = "toast",
            EventDescription = "Ground Combat Update",
            DefaultBgColor = "#2e0f0f",
            DefaultFgColor = "#ff6666"
        });
    }

    public static void PublishCommanderKilled(
        IEventBus? events,
        IWorld? world,
        EntityId colonyId,
        EntityId leaderId,
        double timestamp)
    {
        if (events is null)
        {
            return;
        }

        var colonyName = ResolveName(world, colonyId, $"Body {colonyId.Id}");
        var leaderName = ResolveName(world, leaderId, $"Commander {leaderId.Id}");
        var eventMessage = $"{leaderName} was killed in the fighting on {colonyName}.";

        events.Publish(new GroundCombatCommanderKilledEvent(colonyId, colonyName, leaderId, leaderName, timestamp));
        // Among the four log entries, only this one is marked Persistent, and its toast action
        // opens the commander rather than the colony.
        events.Publish(new GameEventOccurred
        {
            EventTypeId = CommanderDiedEventTypeId,
            Message = eventMessage,
            RaceId = EntityId.Invalid,
            SystemId = EntityId.Invalid,
            PopulationId = colonyId,
            CommanderId = leaderId,
            FleetId = EntityId.Invalid,
            Category = EventCategory.Commander,
            X = 0,
            Y = 0,
            IsSmOnly = false,
            Timestamp = timestamp,
            ToastAction = $"core.open_commander:cmdr_id:{leaderId.Id}",
            Persistent = true,
            NotificationLevel = "toast",
            EventDescription = "Commander Died",
            DefaultBgColor = "#2e0f0f",
            DefaultFgColor = "#ff6666"
        });
        // The commander was the colony's, so the colony's owner lost a leader.
        var colony = world?.GetEntity(colonyId);
        // The leader-death event is sent only when the colony entity exists and carries a
        // ColonyComponent; otherwise only the two earlier events go out.
        if (colony is not null && colony.Has<ColonyComponent>())
        {
            // The owner race id is mapped to a player id, and the timestamp becomes whole
            // milliseconds by truncation, e.g. 12.3456 gives 12345.
            events.Publish(new LeaderDiedEvent(
                AutoPauseTriggerSystem.ResolveFactionPlayerId(world!, colony.Get<ColonyComponent>().OwnerRaceId.Id),
                (long)(timestamp * 1000.0)));
        }
    }

    /// <summary>
    /// Returns the trimmed metadata name, or the fallback when the entity is missing, has no
    /// MetadataComponent, or its name is blank after trimming; "  Kestrel " gives "Kestrel", and "
    /// " gives the fallback.
    /// </summary>
    private static string ResolveName(IWorld? world, EntityId entityId, string fallback)
    {
        var entity = world!.GetEntity(entityId);
        if (entity is null || !entity.Has<MetadataComponent>())
        {
            return fallback;
        }

        var name = entity.Get<MetadataComponent>().Name.ToString().Trim();
        return string.IsNullOrWhiteSpace(name) ? fallback : name;
    }
}

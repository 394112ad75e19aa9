/*
 * Turns turn-by-turn changes in world state into ground-combat events on the event bus by
 * comparing each turn's snapshot with the one kept from the previous Update. Update runs five
 * publishers in a fixed order. The first rebuilds _activeRacesByBody, so the casualty and
 * formation-loss checks that follow see the bodies in combat this turn, not last turn. Each diff
 * publisher builds a fresh dictionary, publishes for keys that changed or vanished, then replaces
 * its stored snapshot. The first Update after construction therefore only records baselines, apart
 * from combat-start and STO events. ResolveEntityName supplies every event's display names, with a
 * fallback when none can be found.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Combat.Events;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.GroundCombat.Systems;

[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.TurnProcessing)]
[RunOrder(-74)]
public sealed class GroundCombatTelemetrySystem : ISystem
{
    private readonly IEventBus _events;
    /// <summary>
    /// Maps a body id to the races that held GroundCombatState there last turn. A body counts as in
    /// combat exactly when it is a key; the race sets are stored, but only the presence of a key is
    /// ever read.
    /// </summary>
    private readonly Dictionary<long, HashSet<long>> _activeRacesByBody = new();
    /// <summary>
    /// Maps a population entity id to its Count from the previous turn.
    /// </summary>
    private readonly Dictionary<long, long> _populationByBody = new();
    private readonly Dictionary<long, long> _colonyOwnerByBody = new();
    /// <summary>
    /// Formations tracked last turn, with the PopulationId and name captured then, so a formation
    /// that has since vanished can still be reported by name.
    /// </summary>
    private readonly Dictionary<long, (long PopulationId, string Name)> _formations = new();
    /// <summary>
    /// Ids of PendingBeamHit entities already reported, so a hit that stays in the world across
    /// several turns is published once.
    /// </summary>
    private readonly HashSet<long> _publishedStoHitKeys = new();

    public GroundCombatTelemetrySystem(IEventBus events)
    {
        _events = events;
    }

    public void Update(IWorld world, GameTime time)
    {
        PublishCombatStatus(world, time.TotalTime);
        PublishPopulationCasualties(world, time.TotalTime);
        PublishConquest(world, time.TotalTime);
        PublishFormationLosses(world, time.TotalTime);
        PublishStoEngagements(world, time.TotalTime);
    }

    /// <summary>
    /// Groups GroundCombatState entries by body. A body present now but not last turn publishes a
    /// started event (true); one present last turn but gone now publishes an ended event (false). A
    /// change of races on a body that is still contested publishes nothing.
    /// </summary>
    private void PublishCombatStatus(IWorld world, double timestamp)
    {
        Dictionary<long, HashSet<long>> current = new();
        world.ForEach<GroundCombatState>((EntityId _, ref GroundCombatState state) =>
        {
            if (!current.TryGetValue(state.SystemBodyEntityId.Id, out HashSet<long>? races))
            {
                races = new HashSet<long>();
                current[state.SystemBodyEntityId.Id] = races;
            }

            races.Add(state.RaceEntityId.Id);
        });

        foreach (KeyValuePair<long, HashSet<long>> item in current)
        {
            if (!_activeRacesByBody.ContainsKey(item.Key))
            {
                _events.Publish(new GroundCombatStatusChangedEvent(
                    new EntityId(item.Key),
                    ResolveEntityName(world, new EntityId(item.Key), $"Body {item.Key}"),
                    true,
                    timestamp));
            }
        }

        foreach (KeyValuePair<long, HashSet<long>> item in _activeRacesByBody)
        {
            if (!current.ContainsKey(item.Key))
            {
                _events.Publish(new GroundCombatStatusChangedEvent(
                    new EntityId(item.Key),
                    ResolveEntityName(world, new EntityId(item.Key), $"Body {item.Key}"),
                    false,
                    timestamp));
            }
        }

        // The snapshot is replaced only after both loops, because the ended check has to read last
        // turn's keys.
        _activeRacesByBody.Clear();
        foreach (KeyValuePair<long, HashSet<long>> item in current)
            _activeRacesByBody[item.Key] = item.Value;
    }

    private void PublishPopulationCasualties(IWorld world, double timestamp)
    {
        Dictionary<long, long> current = new();
        world.ForEach<PopulationComponent>((EntityId entityId, ref PopulationComponent population) =>
        {
            current[entityId.Id] = population.Count;
        });

        foreach (KeyValuePair<long, long> item in current)
        {
            // Only drops are reported, and only for ids seen last turn. For example, 1200 followed
            // by 1150 publishes 50 casualties, while a rise or a newly seen population publishes
            // nothing.
            if (!_populationByBody.TryGetValue(item.Key, out long previous) || item.Value >= previous)
                continue;
            // _activeRacesByBody already holds this turn's state, so only a drop on an id that is
            // in combat now is published.
            if (!_activeRacesByBody.ContainsKey(item.Key))
                continue;

            _events.Publish(new GroundCombatPopulationCasualtiesEvent(
                new EntityId(item.Key),
                ResolveEntityName(world, new EntityId(item.Key), $"Body {item.Key}"),
                previous - item.Value,
                timestamp));
        }

        _populationByBody.Clear();
        foreach (KeyValuePair<long, long> item in current)
            _populationByBody[item.Key] = item.Value;
    }

    /// <summary>
    /// Publishes when a colony's OwnerRaceId differs from last turn's, naming the new owner before
    /// the previous one. Unlike casualties, this does not require active combat, and a newly seen
    /// colony is only recorded.
    /// </summary>
    private void PublishConquest(IWorld world, double timestamp)
    {
        Dictionary<long, long> current = new();
        world.ForEach<ColonyComponent>((EntityId colonyId, ref ColonyComponent colony) =>
        {
            current[colonyId.Id] = colony.OwnerRaceId.Id;
        });

        foreach (KeyValuePair<long, long> item in current)
        {
            if (!_colonyOwnerByBody.TryGetValue(item.Key, out long previousOwner) || previousOwner == item.Value)
                continue;

            _events.Publish(new GroundCombatConquestEvent(
                new EntityId(item.Key),
                ResolveEntityName(world, new EntityId(item.Key), $"Body {item.Key}"),
                ResolveEntityName(world, new EntityId(item.Value), $"Race {item.Value}"),
                ResolveEntityName(world, new EntityId(previousOwner), $"Race {previousOwner}"),
                timestamp));
        }

        _colonyOwnerByBody.Clear();
        foreach (KeyValuePair<long, long> item in current)
            _colonyOwnerByBody[item.Key] = item.Value;
    }

    /// <summary>
    /// Only formations with a positive PopulationId, no ShipEntityId and units left are tracked, so
    /// formations aboard ships never count as losses, and a formation wiped out in combat (which
    /// stays in the world with no units) counts as lost. The name is captured while the entity
    /// still exists, because after destruction it can no longer be resolved.
    /// </summary>
    private void PublishFormationLosses(IWorld world, double timestamp)
    {
        Dictionary<long, (long PopulationId, string Name)> current = new();
        world.ForEach<GroundFormation>((EntityId formationId, ref GroundFormation formation) =>
        {
            if (formation.PopulationId <= 0 || formation.ShipEntityId != EntityId.Invalid
                || !GroundCombatSupport.FormationHasUnits(world, formationId))
                return;

            current[formationId.Id] = (formation.PopulationId, ResolveEntityName(world, formationId, $"Formation {formationId.Id}"));
        });

        // A formation tracked last turn that no longer passes the filter above is reported only if
        // its PopulationId is a current combat key. The name comes from last turn's capture.
        foreach (KeyValuePair<long, (long PopulationId, string Name)> previous in _formations)
        {
            if (current.ContainsKey(previous.Key))
                continue;
            if (!_activeRacesByBody.ContainsKey(previous.Value.PopulationId))
                continue;

            _events.Publish(new GroundCombatFormationDestroyedEvent(
                new EntityId(previous.Value.PopulationId),
                ResolveEntityName(world, new EntityId(previous.Value.PopulationId), $"Body {previous.Value.PopulationId}"),
                previous.Value.Name,
                timestamp));
        }

        _formations.Clear();
        foreach (KeyValuePair<long, (long PopulationId, string Name)> item in current)
            _formations[item.Key] = item.Value;
    }

    private void PublishStoEngagements(IWorld world, double timestamp)
    {
        // Only hits that have no attacker ship and do have a weapon design are reported here.
        world.ForEach<PendingBeamHit>((EntityId hitId, ref PendingBeamHit hit) =>
        {
            if (hit.AttackerShipEntityId != EntityId.Invalid || hit.WeaponComponentDesignEntityId == EntityId.Invalid)
                return;

            long hitKey = hitId.Id;
            // HashSet.Add returns false for an id already reported, which skips the hit.
            if (!_publishedStoHitKeys.Add(hitKey))
                return;

            EntityId orbitBodyId = ResolveOrbitBodyId(world, hit.TargetEntityId);
            string weaponName = ResolveEntityName(world, hit.WeaponComponentDesignEntityId, "STO battery");
            _events.Publish(new GroundCombatStoEngagementEvent(
                orbitBodyId,
                ResolveEntityName(world, orbitBodyId, $"Body {orbitBodyId.Id}"),
                ResolveEntityName(world, hit.TargetEntityId, $"Target {hit.TargetEntityId.Id}"),
                weaponName,
                hit.Damage,
                timestamp));
        });

        // A second pass collects every live hit id, so keys of hits that have left the world are
        // dropped. Without this pass, the set would grow every turn and a reused entity id would
        // never publish again.
        HashSet<long> liveKeys = new();
        world.ForEach<PendingBeamHit>((EntityId hitId, ref PendingBeamHit _) =>
        {
            liveKeys.Add(hitId.Id);
        });
        _publishedStoHitKeys.RemoveWhere(id => !liveKeys.Contains(id));
    }

    /// <summary>
    /// Follows the target ship's ShipFleetRef to its fleet and returns that fleet's OrbitBodyId. A
    /// missing entity or component, or an orbit id of zero or less, gives EntityId.Invalid, and the
    /// event then uses the body-name fallback.
    /// </summary>
    private static EntityId ResolveOrbitBodyId(IWorld world, EntityId shipId)
    {
        IEntityRef? shipRef = world.GetEntity(shipId);
        if (shipRef is null || !shipRef.Has<ShipFleetRef>())
            return EntityId.Invalid;

        EntityId fleetId = new(shipRef.Get<ShipFleetRef>().FleetEntityId);
        IEntityRef? fleetRef = world.GetEntity(fleetId);
        if (fleetRef is null || !fleetRef.Has<FleetComponent>())
            return EntityId.Invalid;

        long orbitBodyId = fleetRef.Get<FleetComponent>().OrbitBodyId;
        return orbitBodyId > 0 ? new EntityId(orbitBodyId) : EntityId.Invalid;
    }

    /// <summary>
    /// Prefers a non-blank MetadataComponent name, then a non-blank ComponentDesign name, then the
    /// fallback. This lets weapon designs that have no metadata still show their component name.
    /// </summary>
    private static string ResolveEntityName(IWorld world, EntityId entityId, string fallback)
    {
        IEntityRef? entity = world.GetEntity(entityId);
        if (entity is null)
            return fallback;

        if (entity.Has<MetadataComponent>())
        {
            string metadataName = entity.Get<MetadataComponent>().Name.ToString();
            if (!string.IsNullOrWhiteSpace(metadataName))
                return metadataName;
        }

        if (entity.Has<ComponentDesign>())
        {
            ComponentDesign design = entity.Get<ComponentDesign>();
            string designName = design.ComponentName.ToString();
            if (!string.IsNullOrWhiteSpace(designName))
                return designName;
        }

        return fallback;
    }
}

/*
 * Turns combat events that hit NPC-owned ships into diplomatic and fleet reactions. The event-bus
 * handlers only append beam, missile and ship-destroyed events to lists. Each simulation tick,
 * Update takes a snapshot of those lists and clears them, then handles each attack. For an attack
 * it resolves the target's and attacker's races and may mark both directions of their relation
 * hostile. It then asks the diplomacy brain for a combat decision based on live ship counts, may
 * order a retreat to the home colony, and recalls that race's movable assigned fleets in the same
 * system toward a local colony body.
 */
using System;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Combat.Events;
using Torlavan4X.Core.Features.Diplomacy;
using Torlavan4X.Core.Features.Diplomacy.Components;
using Torlavan4X.Core.Features.Npc.Data;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Ship.Systems;

namespace Torlavan4X.Core.Features.Npc.Systems;

[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.SimulationTick)]
[RunOrder(75)]
[OverridableByCapability("torlavan4x.ai.npr")]
public sealed class NpcCombatResponseSystem : ISystem, IDisposable
{
    /// <summary>
    /// Fallback brain, used only when the registry is null or returns no brain; may itself be null.
    /// </summary>
    private readonly INpcDiplomacyBrain _brain;
    private readonly INpcBrainRegistry _brainRegistry;
    private readonly IEventBus _events;
    /// <summary>
    /// Guards against double subscription, because both the constructor and every Update call
    /// EnsureSubscribed.
    /// </summary>
    private bool _subscribed;
    /// <summary>
    /// Filled by the bus handlers between ticks and drained in Update, so world changes happen only
    /// inside the simulation tick.
    /// </summary>
    private readonly System.Collections.Generic.List<CombatBeamAttackEvent> _beamEvents = new();
    private readonly System.Collections.Generic.List<CombatMissileAttackEvent> _missileEvents = new();
    private readonly System.Collections.Generic.List<CombatShipDestroyedEvent> _shipDestroyedEvents = new();

    /// <summary>
    /// Every dependency is optional, and the null-forgiving assignments let the fields hold null.
    /// Later code checks _events and _brainRegistry for null and falls back past a null _brain.
    /// </summary>
    public NpcCombatResponseSystem(
        INpcDiplomacyBrain? brain = null,
        IEventBus? events = null,
        INpcBrainRegistry? brainRegistry = null)
    {
        _brainRegistry = brainRegistry!;
        _brain = brain!;
        _events = events!;
        // Subscribing here means events raised before the first Update are already buffered. With
        // no bus this is a no-op.
        EnsureSubscribed();
    }

    public void Update(IWorld world, GameTime time)
    {
        // A zero or negative delta returns before draining, so buffered events stay queued until a
        // tick where time advances.
        if (time.DeltaTime <= 0)
        {
            return;
        }

        // The bus field cannot change after construction, so this only has an effect after Dispose
        // has unsubscribed. A later Update then subscribes again.
        EnsureSubscribed();

        if (_beamEvents.Count == 0 && _missileEvents.Count == 0 && _shipDestroyedEvents.Count == 0)
        {
            return;
        }

        // Resolution order each tick: the registry's brain, then the injected one, then a new
        // default. A registered brain therefore overrides the constructor argument.
        var brain = _brainRegistry?.Get<INpcDiplomacyBrain>()
            ?? _brain
            ?? new DefaultNpcDiplomacyBrain();

        // Copying and clearing before processing means an event raised during processing lands in
        // the emptied list for the next tick. Otherwise it would be added to a List that foreach
        // is enumerating, which throws.
        var beamSnapshot = _beamEvents.ToArray();
        var missileSnapshot = _missileEvents.ToArray();
        var destroyedSnapshot = _shipDestroyedEvents.ToArray();
        _beamEvents.Clear();
        _missileEvents.Clear();
        _shipDestroyedEvents.Clear();

        // Beam and missile attacks get identical handling. All attacks are processed before any
        // destruction in the same tick.
        foreach (var evt in beamSnapshot)
        {
            ProcessAttackOnNprShip(world, brain, evt.TargetId, evt.AttackerId);
        }

        foreach (var evt in missileSnapshot)
        {
            ProcessAttackOnNprShip(world, brain, evt.TargetId, evt.AttackerId);
        }

        foreach (var evt in destroyedSnapshot)
        {
            ProcessShipDestroyed(world, brain, evt.ShipId);
        }
    }

    public void Dispose()
    {
        Unsubscribe();
    }

    /// <summary>
    /// Idempotent, and does nothing without a bus.
    /// </summary>
    private void EnsureSubscribed()
    {
        if (_subscribed || _events == null)
        {
            return;
        }

        _events.Subscribe<CombatBeamAttackEvent>(OnBeamAttack);
        _events.Subscribe<CombatMissileAttackEvent>(OnMissileAttack);
        _events.Subscribe<CombatShipDestroyedEvent>(OnShipDestroyed);
        _subscribed = true;
    }

    private void Unsubscribe()
    {
        if (!_subscribed || _events == null)
        {
            return;
        }

        _events.Unsubscribe<CombatBeamAttackEvent>(OnBeamAttack);
        _events.Unsubscribe<CombatMissileAttackEvent>(OnMissileAttack);
        _events.Unsubscribe<CombatShipDestroyedEvent>(OnShipDestroyed);
        _subscribed = false;
    }

    private void OnBeamAttack(CombatBeamAttackEvent evt) => _beamEvents.Add(evt);

    private void OnMissileAttack(CombatMissileAttackEvent evt) => _missileEvents.Add(evt);

    private void OnShipDestroyed(CombatShipDestroyedEvent evt) => _shipDestroyedEvents.Add(evt);

    /// <summary>
    /// Bails out unless the target resolves to a race, that race has a diplomacy personality, and
    /// the attacker also resolves to a race. Races lacking NpcDesignPhilosophyComponent or a
    /// registered philosophy are therefore ignored.
    /// </summary>
    private void ProcessAttackOnNprShip(
        IWorld world,
        INpcDiplomacyBrain brain,
        EntityId targetId,
        EntityId attackerId)
    {
        var targetRaceId = ResolveShipRaceId(world, targetId);
        if (targetRaceId == null)
        {
            return;
        }

        var personality = GetPersonality(world, targetRaceId.Value);
        if (personality == null)
        {
            return;
        }

        var attackerRaceId = ResolveShipRaceId(world, attackerId);
        if (attackerRaceId == null)
        {
            return;
        }

        // Asked on every attack event. SetHostileStatus skips the write when a relation is already
        // hostile, so repeats are cheap.
        if (brain.ShouldDeclareWar(targetRaceId.Value, attackerRaceId.Value, world))
        {
            SetHostileStatus(world, targetRaceId.Value, attackerRaceId.Value);
        }

        // Strengths are plain counts of surviving ships per race, e.g. 12 against 5, passed to the
        // brain as doubles.
        var nprStrength = EstimateFleetStrength(world, targetRaceId.Value);
        var attackerStrength = EstimateFleetStrength(world, attackerRaceId.Value);
        var combatDecision = brain.DecideCombatAction(personality, targetRaceId.Value, world, nprStrength, attackerStrength);

        // Only Retreat issues orders, while Engage and HoldPosition keep current orders. The
        // recall below runs for every decision. A retreating fleet that also passes the recall
        // filters therefore ends with the local colony waypoint in place of the home-colony one.
        switch (combatDecision)
        {
            case CombatDecision.Retreat:
                IssueRetreatOrder(world, targetId, targetRaceId.Value);
                break;
            case CombatDecision.Engage:
                break;
            case CombatDecision.HoldPosition:
                break;
        }

        RecallFleetsToDefendColony(world, targetId, targetRaceId.Value, personality);
    }

    private void ProcessShipDestroyed(IWorld world, INpcDiplomacyBrain brain, EntityId shipId)
    {
        var raceId = ResolveShipRaceId(world, shipId);
        if (raceId == null)
        {
            return;
        }
    }

    /// <summary>
    /// Relations are stored per ordered race pair, so both directions are set. A direction with no
    /// relation entity or component is left untouched.
    /// </summary>
    private static void SetHostileStatus(IWorld world, EntityId nprRaceId, EntityId attackerRaceId)
    {
        var relationEntity = DiplomaticRelationRegistry.GetRelationEntity(world, nprRaceId, attackerRaceId);
        if (relationEntity != null && relationEntity.Has<DiplomaticRelation>())
        {
            var relation = relationEntity.Get<DiplomaticRelation>();
            if (relation.DiplomaticStatus != DiplomaticStatus.Hostile)
            {
                relation.DiplomaticStatus = DiplomaticStatus.Hostile;
                relationEntity.Set(relation);
            }
        }

        var reverseEntity = DiplomaticRelationRegistry.GetRelationEntity(world, attackerRaceId, nprRaceId);
        if (reverseEntity != null && reverseEntity.Has<DiplomaticRelation>())
        {
            var relation = reverseEntity.Get<DiplomaticRelation>();
            if (relation.DiplomaticStatus != DiplomaticStatus.Hostile)
            {
                relation.DiplomaticStatus = DiplomaticStatus.Hostile;
                reverseEntity.Set(relation);
            }
        }
    }

    /// <summary>
    /// Needs both a fleet and a home colony body, otherwise no order is given. Existing waypoints
    /// are removed first, so the fleet gets a single waypoint at index 0 that moves it to the home
    /// body.
    /// </summary>
    private static void IssueRetreatOrder(IWorld world, EntityId targetShipId, EntityId nprRaceId)
    {
        var fleetId = ResolveFleetForShip(world, targetShipId);
        if (fleetId == null)
        {
            return;
        }

        var homeBodyId = NpcFleetOrderSystem.FindHomeColonyBody(world, nprRaceId.Id);
        if (homeBodyId == EntityId.Invalid)
        {
            return;
        }

        // A body without PositionComponent yields (0, 0), and the waypoint is still created at
        // that point.
        var (targetX, targetY) = GetBodyPosition(world, homeBodyId);

        ClearFleetWaypoints(world, fleetId.Value);

        var waypointId = WaypointCreationSupport.CreateWaypoint(world, fleetId.Value, 0, homeBodyId.Id, targetX, targetY);
        WaypointCreationSupport.AttachAction(world, waypointId, FleetWaypointActionType.MoveToPopulation, 0, null);
    }

    /// <summary>
    /// Waypoints are matched by the fleet's numeric id only. Ids are collected first and destroyed
    /// afterwards, so entities are not removed while ForEach is still walking them.
    /// </summary>
    internal static void ClearFleetWaypoints(IWorld world, EntityId fleetId)
    {
        var waypointIds = new System.Collections.Generic.List<EntityId>();
        world.ForEach<FleetWaypoint>((wpId, ref wp) =>
        {
            if (wp.FleetEntityId == fleetId.Id)
            {
                waypointIds.Add(wpId);
            }
        });

        foreach (var wpId in waypointIds)
        {
            WaypointCreationSupport.DestroyWaypointWithActions(world, wpId);
        }
    }

    /// <summary>
    /// Does nothing unless the personality enables recall and both a colony body and a system can
    /// be found for the attacked entity.
    /// </summary>
    private static void RecallFleetsToDefendColony(IWorld world, EntityId attackedEntityId, EntityId nprRaceId, NpcDiplomacyPersonalityDefinition personality)
    {
        if (!personality.RecallFleetsOnAttack)
        {
            return;
        }

        var colonyBodyId = FindColonyBodyNearEntity(world, attackedEntityId, nprRaceId);
        if (colonyBodyId == EntityId.Invalid)
        {
            return;
        }

        var colonySystemId = ResolveSystemForEntity(world, attackedEntityId);
        if (colonySystemId == EntityId.Invalid)
        {
            return;
        }

        var (targetX, targetY) = GetBodyPosition(world, colonyBodyId);

        // Only fleets carrying NpcFleetAssignmentComponent, owned by the attacked race, in the
        // attacked entity's system and with positive speed are redirected. Each has its waypoints
        // replaced by one MoveToPopulation waypoint at the colony body.
        world.ForEach<FleetComponent, NpcFleetAssignmentComponent>((fleetId, ref fleet, ref assignment) =>
        {
            if (fleet.RaceEntityId != nprRaceId.Id)
            {
                return;
            }

            if (fleet.SystemEntityId != colonySystemId.Id)
            {
                return;
            }

            if (fleet.Speed <= 0)
            {
                return;
            }

            ClearFleetWaypoints(world, fleetId);

            var waypointId = WaypointCreationSupport.CreateWaypoint(world, fleetId, 0, colonyBodyId.Id, targetX, targetY);
            WaypointCreationSupport.AttachAction(world, waypointId, FleetWaypointActionType.MoveToPopulation, 0, null);
        });
    }

    /// <summary>
    /// Accepts either a ship or a fleet entity, and ShipInstance is checked first. A race id of
    /// zero or less counts as unowned. The returned id always has generation 0.
    /// </summary>
    internal static EntityId? ResolveShipRaceId(IWorld world, EntityId shipEntityId)
    {
        var shipEntity = world.GetEntity(shipEntityId);
        if (shipEntity == null)
        {
            return null;
        }

        if (shipEntity.Has<ShipInstance>())
        {
            var ship = shipEntity.Get<ShipInstance>();
            if (ship.RaceEntityId <= 0)
            {
                return null;
            }

            return new EntityId(ship.RaceEntityId, 0);
        }

        if (shipEntity.Has<FleetComponent>())
        {
            var fleet = shipEntity.Get<FleetComponent>();
            if (fleet.RaceEntityId <= 0)
            {
                return null;
            }

            return new EntityId(fleet.RaceEntityId, 0);
        }

        return null;
    }

    /// <summary>
    /// Chain: race entity, then philosophy component, then philosophy definition, then personality
    /// id (empty becomes "default"), then personality. Any failed lookup yields null; the final
    /// TryGetById result is returned as is.
    /// </summary>
    internal static NpcDiplomacyPersonalityDefinition? GetPersonality(IWorld world, EntityId raceEntityId)
    {
        var raceEntity = world.GetEntity(raceEntityId);
        if (raceEntity == null || !raceEntity.Has<NpcDesignPhilosophyComponent>())
        {
            return null;
        }

        var philosophy = raceEntity.Get<NpcDesignPhilosophyComponent>();
        if (!NpcDesignPhilosophyRegistry.TryGetById(philosophy.PhilosophyId.ToString(), out var defDef))
        {
            return null;
        }

        var personalityId = defDef.DiplomacyPersonality;
        if (string.IsNullOrEmpty(personalityId))
        {
            personalityId = "default";
        }

        NpcDiplomacyPersonalityRegistry.TryGetById(personalityId, out var personality);
        return personality;
    }

    /// <summary>
    /// Every non-destroyed ship of the race weighs 1 regardless of its design. For example, three
    /// live ships and one destroyed ship give 3.
    /// </summary>
    internal static double EstimateFleetStrength(IWorld world, EntityId raceId)
    {
        var count = 0;

        world.ForEach<ShipInstance>((shipEntityId, ref ship) =>
        {
            if (ship.Destroyed)
            {
                return;
            }

            if (ship.RaceEntityId != raceId.Id)
            {
                return;
            }

            count++;
        });

        return count;
    }

    /// <summary>
    /// A fleet entity is its own fleet. A ship maps through ShipFleetRef, and a ship without a
    /// positive fleet reference gives null.
    /// </summary>
    private static EntityId? ResolveFleetForShip(IWorld world, EntityId shipEntityId)
    {
        var shipEntity = world.GetEntity(shipEntityId);
        if (shipEntity == null)
        {
            return null;
        }

        if (shipEntity.Has<FleetComponent>())
        {
            return new EntityId(shipEntityId.Id, 0);
        }

        if (shipEntity.Has<ShipFleetRef>())
        {
            var fleetRef = shipEntity.Get<ShipFleetRef>();
            if (fleetRef.FleetEntityId > 0)
            {
                return new EntityId(fleetRef.FleetEntityId, 0);
            }
        }

        return null;
    }

    private static (double X, double Y) GetBodyPosition(IWorld world, EntityId bodyId)
    {
        var entity = world.GetEntity(bodyId);
        if (entity != null && entity.Has<PositionComponent>())
        {
            var position = entity.Get<PositionComponent>();
            return (position.X, position.Y);
        }

        return (0, 0);
    }

    /// <summary>
    /// Returns the body a colony orbits, not the colony entity itself. The first colony in ForEach
    /// order owned by the race whose orbit parent lies under the system wins. Later colonies are
    /// skipped via the result check.
    /// </summary>
    private static EntityId FindColonyBodyNearEntity(IWorld world, EntityId entityId, EntityId nprRaceId)
    {
        var systemId = ResolveSystemForEntity(world, entityId);
        if (systemId == EntityId.Invalid)
        {
            return EntityId.Invalid;
        }

        EntityId result = EntityId.Invalid;

        world.ForEach<ColonyComponent>((colonyId, ref colony) =>
        {
            if (result != EntityId.Invalid)
            {
                return;
            }

            if (colony.OwnerRaceId != nprRaceId)
            {
                return;
            }

            var colonyEntity = world.GetEntity(colonyId);
            if (colonyEntity != null && colonyEntity.Has<OrbitComponent>())
            {
                var orbit = colonyEntity.Get<OrbitComponent>();
                // The system id comes from the attacked fleet's SystemEntityId and is matched
                // against the parent's orbit ancestors.
                if (orbit.Parent != EntityId.Invalid && IsChildOfSystem(world, orbit.Parent, systemId))
                {
                    result = orbit.Parent;
                }
            }
        });

        return result;
    }

    /// <summary>
    /// Resolves the system id directly from a fleet, or for a ship via its fleet. Any missing link
    /// or non-positive id gives Invalid.
    /// </summary>
    private static EntityId ResolveSystemForEntity(IWorld world, EntityId entityId)
    {
        var entity = world.GetEntity(entityId);
        if (entity == null)
        {
            return EntityId.Invalid;
        }

        if (entity.Has<FleetComponent>())
        {
            var fleet = entity.Get<FleetComponent>();
            if (fleet.SystemEntityId <= 0)
            {
                return EntityId.Invalid;
            }

            return new EntityId(fleet.SystemEntityId, 0);
        }

        if (entity.Has<ShipFleetRef>())
        {
            var fleetRef = entity.Get<ShipFleetRef>();
            if (fleetRef.FleetEntityId > 0)
            {
                var fleetEntity = world.GetEntity(new EntityId(fleetRef.FleetEntityId, 0));
                if (fleetEntity != null && fleetEntity.Has<FleetComponent>())
                {
                    var fleet = fleetEntity.Get<FleetComponent>();
                    if (fleet.SystemEntityId <= 0)
                    {
                        return EntityId.Invalid;
                    }

                    return new EntityId(fleet.SystemEntityId, 0);
                }
            }
        }

        return EntityId.Invalid;
    }

    /// <summary>
    /// Walks orbit parents up to 16 steps, which bounds the loop if parent links ever form a cycle.
    /// Example: moon, then planet, then star matches on the third pass (i = 2). A body deeper than
    /// 16 levels returns false.
    /// </summary>
    private static bool IsChildOfSystem(IWorld world, EntityId bodyId, EntityId systemStarId)
    {
        var current = bodyId;
        for (int i = 0; i < 16; i++)
        {
            if (current == systemStarId)
            {
                return true;
            }

            var entity = world.GetEntity(current);
            if (entity == null || !entity.Has<OrbitComponent>())
            {
                return false;
            }

            current = entity.Get<OrbitComponent>().Parent;
            if (current == EntityId.Invalid)
            {
                return false;
            }
        }

        return false;
    }
}

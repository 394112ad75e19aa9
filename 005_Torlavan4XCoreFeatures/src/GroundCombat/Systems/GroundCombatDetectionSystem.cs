/*
 * Keeps one GroundCombatState entity per race on each body where ground combat is active. The
 * first pass groups grounded formations that still have units by body, recording their races and
 * whether any stands in frontline attack. Existing states are then grouped by body. States on
 * bodies that are no longer active are destroyed. On active bodies, each present race's state
 * gains the frame time or is created, and states for absent races are removed.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.GroundCombat.Components;

namespace Torlavan4X.Core.Features.GroundCombat.Systems
{
    [ModSystem(SystemGroup.Simulation)]
    [RunPhase(SystemRunPhase.Update)]
    [RunOrder(-79)]
    public sealed class GroundCombatDetectionSystem : ISystem
    {
        /// <summary>
        /// A tally built fresh each update; one race alone, even attacking, never makes a body
        /// active, and two races with no attacker don't either.
        /// </summary>
        private sealed class BodyCombatZone
        {
            public HashSet<long> Races { get; } = new HashSet<long>();
            public bool HasAttackers { get; set; }
            public bool IsActive => HasAttackers && Races.Count >= 2;
        }

        public void Update(IWorld world, GameTime time)
        {
            // Keyed by the formation's PopulationId, used as the body id and later matched against
            // the int cast of a state's SystemBodyEntityId.Id.
            var zones = new Dictionary<int, BodyCombatZone>();

            world.ForEach<GroundFormation>((EntityId entity, ref GroundFormation formation) =>
            {
                // A formation with no population id, or still tied to a ship, is not counted on
                // any body.
                if (formation.PopulationId <= 0) return;
                if (formation.ShipEntityId != EntityId.Invalid) return;
                // A formation whose elements have all been wiped out fights no more.
                if (!GroundCombatSupport.FormationHasUnits(world, entity)) return;

                int bodyId = formation.PopulationId;
                if (!zones.TryGetValue(bodyId, out BodyCombatZone? zone))
                {
                    zone = new BodyCombatZone();
                    zones[bodyId] = zone;
                }

                // Races is a set keyed by Id alone, so several formations of one race count once.
                zone.Races.Add(formation.RaceEntityId.Id);
                if (formation.FieldPosition == GroundFieldPosition.FrontlineAttack)
                {
                    zone.HasAttackers = true;
                }
            });

            // States are gathered first so the passes below destroy and create entities outside
            // this ForEach.
            var existingStates = new Dictionary<int, List<(EntityId StateEntityId, GroundCombatState State)>>();

            world.ForEach<GroundCombatState>((EntityId stateEntityId, ref GroundCombatState state) =>
            {
                int bodyId = (int)state.SystemBodyEntityId.Id;
                if (!existingStates.TryGetValue(bodyId, out var list))
                {
                    list = new List<(EntityId, GroundCombatState)>();
                    existingStates[bodyId] = list;
                }
                list.Add((stateEntityId, state));
            });

            foreach (var kvp in existingStates)
            {
                int bodyId = kvp.Key;
                // A body with states but no active zone, such as one whose last attacker was wiped
                // out, loses every state here.
                bool shouldExist = zones.TryGetValue(bodyId, out var zone) && zone.IsActive;

                if (!shouldExist)
                {
                    for (int i = 0; i < kvp.Value.Count; i++)
                    {
                        world.DestroyEntity(kvp.Value[i].StateEntityId);
                    }
                }
            }

            foreach (var kvp in zones)
            {
                int bodyId = kvp.Key;
                BodyCombatZone zone = kvp.Value;

                if (!zone.IsActive) continue;

                // A missing key leaves currentList null, which the two checks below treat as a
                // body with no states yet.
                existingStates.TryGetValue(bodyId, out var currentList);

                var existingRaceLookup = new Dictionary<long, EntityId>();
                if (currentList != null)
                {
                    for (int i = 0; i < currentList.Count; i++)
                    {
                        // Maps race id to its state entity so each race in the zone is matched
                        // with one lookup.
                        existingRaceLookup[currentList[i].State.RaceEntityId.Id] = currentList[i].StateEntityId;
                    }
                }

                foreach (long raceId in zone.Races)
                {
                    if (existingRaceLookup.TryGetValue(raceId, out EntityId existingEntity))
                    {
                        // Adds this frame's time to the stored component; three frames of 0.016 s
                        // raise it by 0.048.
                        world.GetEntity(existingEntity).Get<GroundCombatState>().AccumulatedSeconds += time.DeltaTime;
                    }
                    else
                    {
                        // A new state starts with zero rounds and this frame's time already
                        // counted.
                        world.CreateEntity().Set(new GroundCombatState
                        {
                            RaceEntityId = new EntityId(raceId, 0),
                            SystemBodyEntityId = new EntityId(bodyId, 0),
                            ConsecutiveCombatRounds = 0,
                            AccumulatedSeconds = time.DeltaTime
                        });
                    }
                }

                if (currentList != null)
                {
                    for (int i = 0; i < currentList.Count; i++)
                    {
                        // A race that left a still-active body loses its state while the remaining
                        // races keep theirs.
                        if (!zone.Races.Contains(currentList[i].State.RaceEntityId.Id))
                        {
                            world.DestroyEntity(currentList[i].StateEntityId);
                        }
                    }
                }
            }
        }
    }
}

/*
 * Rebuilds, on every update, a table of maintenance groups keyed by race and maintenance location,
 * for readers such as TryGetGroupForShip and Groups. Update clears both dictionaries and then runs
 * four passes in a fixed order. First, colonies with maintenance facilities add capacity and an
 * economic modifier. Next, ships with maintenance modules add orbital capacity. Then
 * non-commercial ships add their tonnage and are mapped to their group. Last, FinalizeRatios turns
 * capacity, tonnage and modifier into a 0-to-1 ratio, so it must run after all accumulation.
 * Unlike the standing-order systems, it does not check time.DeltaTime.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ColonySummary;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Ship.Systems
{
    [ModSystem(group: SystemGroup.Pipeline)]
    [RunOrder(15)]
    public sealed class MaintenanceGroupSystem : ISystem
    {
        /// <summary>
        /// Dictionary key with value equality over both members. GetOrCreateGroup always builds it
        /// from a normalized race id, so equal races at the same location map to the same group.
        /// </summary>
        private readonly struct MaintenanceGroupKey : IEquatable<MaintenanceGroupKey>
        {
            public MaintenanceGroupKey(EntityId RaceId, MaintenanceSummaryQueries.MaintenanceLocationKey Location)
            {
                this.RaceId = RaceId;
                this.Location = Location;
            }

            public EntityId RaceId { get; init; }

            public MaintenanceSummaryQueries.MaintenanceLocationKey Location { get; init; }

            /// <summary>
            /// Produces text of the form "MaintenanceGroupKey { RaceId = …, Location = … }".
            /// </summary>
            public override string ToString()
            {
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                builder.Append("MaintenanceGroupKey");
                builder.Append(" { ");

                if (PrintMembers(builder))
                {
                    builder.Append(' ');
                }

                builder.Append('}');
                return builder.ToString();
            }

            private bool PrintMembers(System.Text.StringBuilder builder)
            {
                builder.Append("RaceId = ");
                builder.Append(RaceId.ToString());
                builder.Append(", Location = ");
                builder.Append(Location.ToString());

                return true;
            }

            public static bool operator !=(MaintenanceGroupKey left, MaintenanceGroupKey right)
            {
                return !(left == right);
            }

            public static bool operator ==(MaintenanceGroupKey left, MaintenanceGroupKey right)
            {
                return left.Equals(right);
            }

            public override int GetHashCode()
            {
                // Combines both members' hashes, so keys that are equal under Equals always hash
                // the same.
                return EqualityComparer<EntityId>.Default.GetHashCode(RaceId) * -1521134295
                    + EqualityComparer<MaintenanceSummaryQueries.MaintenanceLocationKey>.Default.GetHashCode(Location);
            }

            public override bool Equals(object obj)
            {
                return obj is MaintenanceGroupKey && Equals((MaintenanceGroupKey)obj);
            }

            /// <summary>
            /// Two keys are equal only when both the race id and the location compare equal under
            /// the default comparers.
            /// </summary>
            public bool Equals(MaintenanceGroupKey other)
            {
                return EqualityComparer<EntityId>.Default.Equals(RaceId, other.RaceId)
                    && EqualityComparer<MaintenanceSummaryQueries.MaintenanceLocationKey>.Default.Equals(Location, other.Location);
            }

            public void Deconstruct(out EntityId RaceId, out MaintenanceSummaryQueries.MaintenanceLocationKey Location)
            {
                RaceId = this.RaceId;
                Location = this.Location;
            }
        }

        /// <summary>
        /// Mutable result for one race at one location. It is filled in over the Update passes and
        /// read through Groups or TryGetGroupForShip.
        /// </summary>
        public sealed class MaintenanceGroupSnapshot
        {
            public MaintenanceGroupSnapshot(EntityId raceId, MaintenanceSummaryQueries.MaintenanceLocationKey location)
            {
                RaceId = raceId;
                Location = location;
            }

            public EntityId RaceId { get; }

            public MaintenanceSummaryQueries.MaintenanceLocationKey Location { get; }

            /// <summary>
            /// Sum of facility capacity from colonies plus module count times race rate from ships
            /// at this location.
            /// </summary>
            public double Capacity { get; set; }

            /// <summary>
            /// Total tonnage of non-commercial, non-destroyed ships assigned here.
            /// </summary>
            public double Tonnage { get; set; }

            /// <summary>
            /// Set by FinalizeRatios: 0 without capacity, 1 without tonnage, otherwise
            /// capacity/tonnage times EconomicProdModifier, clamped to [0, 1].
            /// </summary>
            public double Ratio { get; set; }

            /// <summary>Same semantics as <see cref="ColonyProductionModifiers.EconomicProdModifier"/>; the lowest value among the group's colonies.</summary>
            public double EconomicProdModifier { get; set; } = 1.0;

            /// <summary>
            /// Normalized colony ids, added without duplicates.
            /// </summary>
            public List<EntityId> ColonyIds { get; } = new List<EntityId>();

            public List<EntityId> ShipIds { get; } = new List<EntityId>();
        }

        /// <summary>
        /// Cleared at the start of every Update, so a group only exists if something added capacity
        /// or a ship to it this tick.
        /// </summary>
        private readonly Dictionary<MaintenanceGroupKey, MaintenanceGroupSnapshot> _groups =
            new Dictionary<MaintenanceGroupKey, MaintenanceGroupSnapshot>();
        /// <summary>
        /// Normalized ship id mapped to its group key. It is rebuilt together with _groups, so
        /// every key here names a group in _groups.
        /// </summary>
        private readonly Dictionary<EntityId, MaintenanceGroupKey> _shipToGroup =
            new Dictionary<EntityId, MaintenanceGroupKey>();

        /// <summary>
        /// Live view of the dictionary's values. A reader holding it during Update can see groups
        /// partly built.
        /// </summary>
        public IReadOnlyCollection<MaintenanceGroupSnapshot> Groups => _groups.Values;

        public bool TryGetGroupForShip(EntityId shipId, out MaintenanceGroupSnapshot group)
        {
            // The input id is normalized first so that it matches the form stored by
            // AssignMaintainedShips.
            EntityId normalizedShipId = MaintenanceSummaryQueries.NormalizeEntityId(shipId);
            MaintenanceGroupKey key;
            MaintenanceGroupSnapshot snapshot;
            if (_shipToGroup.TryGetValue(normalizedShipId, out key) &&
                _groups.TryGetValue(key, out snapshot))
            {
                group = snapshot;
                return true;
            }

            group = null;
            return false;
        }

        public void Update(IWorld world, GameTime time)
        {
            // Both maps are rebuilt from scratch, so ships or colonies that stop qualifying drop
            // out at once.
            _groups.Clear();
            _shipToGroup.Clear();

            AssembleColonyCapacity(world);
            AssembleOrbitalCapacity(world);
            AssignMaintainedShips(world);
            FinalizeRatios();
        }

        private void AssembleColonyCapacity(IWorld world)
        {
            world.ForEach((EntityId colonyId, ref ColonyComponent colony, ref ColonyIndustryCapacityComponent capacity) =>
            {
                // Colonies with no maintenance facilities, no resolvable location, or no positive
                // capacity add nothing and create no group.
                if (capacity.MaintenanceFacilityCount <= 0)
                {
                    return;
                }

                MaintenanceSummaryQueries.MaintenanceLocationKey locationKey;
                if (!MaintenanceSummaryQueries.TryCreateLocationKey(world, colonyId, out locationKey))
                {
                    return;
                }

                double maintenanceCapacity = MaintenanceSummaryQueries.GetFacilityCapacity(world, colonyId, false);
                if (maintenanceCapacity <= 0.0)
                {
                    return;
                }

                IEntityRef colonyRef = world.GetEntity(colonyId);
                // Missing entities and non-positive modifiers both fall back to 1.
                float econMod = 1f;
                if (colonyRef != null)
                {
                    ColonyProductionModifiers mods = ColonyProductionModifiers.FromEntity(colonyRef);
                    econMod = mods.EconomicProdModifier > 0f ? mods.EconomicProdModifier : 1f;
                }

                MaintenanceGroupSnapshot group = GetOrCreateGroup(colony.OwnerRaceId, locationKey);
                group.Capacity += maintenanceCapacity;
                // The first colony's modifier replaces the default outright, even if it is above
                // 1. After that, the lowest one wins. Example: 1.2 then 0.8 gives 0.8, while a
                // lone 1.2 stays 1.2.
                group.EconomicProdModifier = group.ColonyIds.Count == 0 ? econMod : Math.Min(group.EconomicProdModifier, econMod);
                AddUnique(group.ColonyIds, MaintenanceSummaryQueries.NormalizeEntityId(colonyId));
            });
        }

        private void AssembleOrbitalCapacity(IWorld world)
        {
            world.ForEach((EntityId shipId, ref ShipInstance ship, ref ShipFleetRef fleetRef, ref ShipClassRef classRef) =>
            {
                MaintenanceSummaryQueries.MaintenanceLocationKey locationKey;
                // Destroyed ships and ships whose fleet has no location key are skipped.
                // Commercial classes are not checked here, so any ship with maintenance modules
                // adds capacity.
                if (ship.Destroyed ||
                    !MaintenanceSummaryQueries.TryGetFleetLocationKey(
                        world,
                        new EntityId(fleetRef.FleetEntityId),
                        out locationKey))
                {
                    return;
                }

                EntityId classId = new EntityId(classRef.ClassEntityId);
                // Ships whose class has no maintenance modules add no orbital capacity.
                double maintenanceModuleCount = MaintenanceSummaryQueries.ResolveMaintenanceModuleCount(world, classId);
                if (maintenanceModuleCount <= 0.0)
                {
                    return;
                }

                EntityId raceId = new EntityId(ship.RaceEntityId);
                // Per-module capacity comes from the race's production rates, or the fallback
                // value when no positive rate is found.
                double singleMaintenanceCapacity = ResolveRaceMaintenanceCapacity(world, raceId);
                if (singleMaintenanceCapacity <= 0.0)
                {
                    return;
                }

                MaintenanceGroupSnapshot group = GetOrCreateGroup(raceId, locationKey);
                // Example: 2 modules at a race rate of 1000 add 2000 to the group's capacity.
                group.Capacity += maintenanceModuleCount * singleMaintenanceCapacity;
            });
        }

        private void AssignMaintainedShips(IWorld world)
        {
            world.ForEach((EntityId shipId, ref ShipInstance ship, ref ShipFleetRef fleetRef, ref ShipClassRef classRef) =>
            {
                MaintenanceSummaryQueries.MaintenanceLocationKey locationKey;
                if (ship.Destroyed ||
                    !MaintenanceSummaryQueries.TryGetFleetLocationKey(
                        world,
                        new EntityId(fleetRef.FleetEntityId),
                        out locationKey))
                {
                    return;
                }

                EntityId classId = new EntityId(classRef.ClassEntityId);
                IEntityRef classRefEntity = MaintenanceSummaryQueries.ResolveEntity(world, classId);
                // Commercial classes, and classes that do not resolve to a ShipClass, add no
                // tonnage and are not mapped to a group.
                if (classRefEntity == null || !classRefEntity.Has<ShipClass>() || classRefEntity.Get<ShipClass>().Commercial)
                {
                    return;
                }

                EntityId raceId = new EntityId(ship.RaceEntityId);
                // The group is fetched before the tonnage check. A ship with zero tonnage can
                // therefore still create an empty group that has no capacity and no ships.
                MaintenanceGroupSnapshot group = GetOrCreateGroup(raceId, locationKey);
                double tonnage = MaintenanceSummaryQueries.ResolveShipTonnage(world, classId);
                if (tonnage <= 0.0)
                {
                    return;
                }

                group.Tonnage += tonnage;
                EntityId normalizedShipId = MaintenanceSummaryQueries.NormalizeEntityId(shipId);
                AddUnique(group.ShipIds, normalizedShipId);
                // The key is rebuilt from the group's stored, already normalized race id and
                // location, so it equals the one used in _groups.
                _shipToGroup[normalizedShipId] = new MaintenanceGroupKey(group.RaceId, group.Location);
            });
        }

        private void FinalizeRatios()
        {
            foreach (MaintenanceGroupSnapshot group in _groups.Values)
            {
                // Groups with tonnage but no capacity get 0; this branch also covers groups that
                // are empty in both.
                if (group.Capacity <= 0.0)
                {
                    group.Ratio = 0.0;
                    continue;
                }

                // Capacity with no tonnage to maintain is fully sufficient.
                if (group.Tonnage <= 0.0)
                {
                    group.Ratio = 1.0;
                    continue;
                }

                // Example: capacity 500, tonnage 1000 and modifier 0.9 give 0.45. Capacity 3000
                // with tonnage 1000 gives 3, clamped to 1.
                group.Ratio = Math.Clamp(
                    (group.Capacity / group.Tonnage) * group.EconomicProdModifier,
                    0.0,
                    1.0);
            }
        }

        private MaintenanceGroupSnapshot GetOrCreateGroup(EntityId raceId, MaintenanceSummaryQueries.MaintenanceLocationKey location)
        {
            // Normalizing here makes differently formed ids for the same race land in one group.
            MaintenanceGroupKey key = new MaintenanceGroupKey(
                MaintenanceSummaryQueries.NormalizeEntityId(raceId),
                location);

            MaintenanceGroupSnapshot group;
            if (_groups.TryGetValue(key, out group))
            {
                return group;
            }

            group = new MaintenanceGroupSnapshot(key.RaceId, key.Location);
            _groups[key] = group;
            return group;
        }

        /// <summary>
        /// Linear Contains check, so the lists stay free of duplicate ids.
        /// </summary>
        private static void AddUnique(List<EntityId> items, EntityId entityId)
        {
            if (!items.Contains(entityId))
            {
                items.Add(entityId);
            }
        }

        private static double ResolveRaceMaintenanceCapacity(IWorld world, EntityId raceId)
        {
            IEntityRef raceRef = MaintenanceSummaryQueries.ResolveEntity(world, raceId);
            if (raceRef != null && raceRef.Has<RaceProductionRates>())
            {
                double maintenanceCapacity = raceRef.Get<RaceProductionRates>().MaintenanceCapacity;
                if (maintenanceCapacity > 0.0)
                {
                    return maintenanceCapacity;
                }
            }

            // Used when the race does not resolve, lacks RaceProductionRates, or has a
            // non-positive MaintenanceCapacity.
            return 1000.0;
        }
    }
}

/*
 * Rebuilds colony sectors on every simulation tick and assigns star systems to them. Colonies with
 * a positive sector command count become seeds, and each seed gets one sector entity keyed by its
 * HQ colony. Hop distances from each HQ system, limited by the sector's radius, decide which
 * sector claims each system for each race. The steps must run in the order Update calls them,
 * since each reads the collections the earlier steps filled. All collections are reusable fields
 * that each step clears before refilling.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Ship;

namespace Torlavan4X.Core.Features.Colony.Systems;

[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.Simulation)]
[RunOrder(-10)]
public sealed class SectorManagementSystem : ISystem
{
    /// <summary>
    /// One seed per qualifying colony, rebuilt every tick; the later steps loop over this list.
    /// </summary>
    private readonly List<SectorSeed> _sectorSeeds = new();
    /// <summary>
    /// Maps an HQ colony's Id to its sector entity. It starts each tick with every existing sector
    /// and gains newly created ones.
    /// </summary>
    private readonly Dictionary<long, EntityId> _sectorIdsByHq = new();
    private readonly HashSet<long> _activeSectorIds = new();
    private readonly List<EntityId> _staleSectorIds = new();
    /// <summary>
    /// Sector Id to a map of reachable system Id to hop distance from the HQ system.
    /// </summary>
    private readonly Dictionary<long, Dictionary<long, int>> _reachableSystemsBySector = new();
    private readonly Dictionary<SystemRaceKey, SectorChoice> _bestAssignments = new();
    /// <summary>
    /// Every system-race pair with at least one colony, even when no sector reaches it. An
    /// assignment outside this set is cleared.
    /// </summary>
    private readonly HashSet<SystemRaceKey> _ownedSystems = new();
    private readonly List<EntityId> _assignmentsToClear = new();
    /// <summary>
    /// Highest colony admin level per sector. It then gives AdminRankRequired as this value plus
    /// one.
    /// </summary>
    private readonly Dictionary<long, int> _maxAdminBySector = new();

    public void Update(IWorld world, GameTime time)
    {
        CollectSectorSeeds(world);
        SyncSectorEntities(world);
        // Built fresh each tick, so route changes take effect at once.
        Dictionary<long, List<long>> adjacency = SectorRangeCalculator.BuildAdjacency(world);
        ComputeReachableSystems(adjacency);
        ComputeBestAssignments(world);
        ComputeAdminRanks(world);
        ApplyAssignments(world);
    }

    /// <summary>
    /// Skips colonies with no industry capacity component, a SectorCommandCount of zero or less, or
    /// no resolvable system.
    /// </summary>
    private void CollectSectorSeeds(IWorld world)
    {
        _sectorSeeds.Clear();
        world.ForEach<ColonyComponent>((EntityId colonyId, ref ColonyComponent colony) =>
        {
            IEntityRef? colonyEntity = world.GetEntity(colonyId);
            if (colonyEntity == null
                || !colonyEntity.Has<ColonyIndustryCapacityComponent>())
            {
                return;
            }

            ColonyIndustryCapacityComponent industry = colonyEntity.Get<ColonyIndustryCapacityComponent>();
            if (industry.SectorCommandCount <= 0)
            {
                return;
            }

            EntityId hqSystemId = FleetFactory.ResolveSystemEntityId(world, NormalizeEntityId(colonyId));
            if (hqSystemId == EntityId.Invalid)
            {
                return;
            }

            _sectorSeeds.Add(new SectorSeed(
                NormalizeEntityId(colonyId),
                NormalizeEntityId(colony.OwnerRaceId),
                hqSystemId,
                industry.SectorCommandCount,
                SectorRangeCalculator.ComputeRadius(industry.SectorCommandCount),
                BuildSectorName(colonyEntity, colonyId)));
        });
    }

    /// <summary>
    /// Marks every existing sector stale, then unmarks those that still match a seed. Matched and
    /// new sectors get fresh components, and the sectors left stale are stripped. If two sectors
    /// share an HQ, the one enumerated last stays in the map.
    /// </summary>
    private void SyncSectorEntities(IWorld world)
    {
        _sectorIdsByHq.Clear();
        _activeSectorIds.Clear();
        _staleSectorIds.Clear();
        world.ForEach<SectorEntity>((EntityId sectorId, ref SectorEntity sector) =>
        {
            _sectorIdsByHq[sector.HqColonyEntityId] = NormalizeEntityId(sectorId);
            _staleSectorIds.Add(NormalizeEntityId(sectorId));
        });

        for (int i = 0; i < _sectorSeeds.Count; i++)
        {
            SectorSeed seed = _sectorSeeds[i];
            // No sector exists for this HQ yet, so a new entity is created and recorded.
            if (!_sectorIdsByHq.TryGetValue(seed.HqColonyId.Id, out EntityId sectorId))
            {
                sectorId = NormalizeEntityId(world.CreateEntity().Id);
                _sectorIdsByHq[seed.HqColonyId.Id] = sectorId;
            }

            _activeSectorIds.Add(sectorId.Id);
            // Equality works here because both ids were normalized with a zero second field.
            _staleSectorIds.Remove(sectorId);

            IEntityRef? sectorEntity = world.GetEntity(sectorId);
            if (sectorEntity == null)
            {
                continue;
            }

            // AdminRankRequired starts at 1 and is replaced later in the same tick by
            // ComputeAdminRanks.
            sectorEntity.Set(new SectorEntity
            {
                Name = seed.Name,
                RaceEntityId = seed.RaceId.Id,
                HqColonyEntityId = seed.HqColonyId.Id,
                SectorCommandLevel = seed.Level,
                CommandRadius = seed.Radius,
                AdminRankRequired = 1
            });
            sectorEntity.Set(new MetadataComponent
            {
                Name = ToMetadataName(seed.Name.ToString())
            });
        }

        for (int i = 0; i < _staleSectorIds.Count; i++)
        {
            DeactivateSectorEntity(world, _staleSectorIds[i]);
        }
    }

    /// <summary>
    /// A seed without a sector id is skipped. Otherwise its HQ system is the origin and its radius
    /// limits the reach.
    /// </summary>
    private void ComputeReachableSystems(IReadOnlyDictionary<long, List<long>> adjacency)
    {
        _reachableSystemsBySector.Clear();
        for (int i = 0; i < _sectorSeeds.Count; i++)
        {
            SectorSeed seed = _sectorSeeds[i];
            if (!_sectorIdsByHq.TryGetValue(seed.HqColonyId.Id, out EntityId sectorId))
            {
                continue;
            }

            _reachableSystemsBySector[sectorId.Id] = SectorRangeCalculator.ComputeDistances(
                adjacency,
                seed.HqSystemId.Id,
                seed.Radius);
        }
    }

    /// <summary>
    /// Compares every same-race sector that reaches a colony's system. Smaller distance wins, then
    /// higher level, then lower sector Id. For example, sector 7 (distance 2, level 1) loses to
    /// sector 9 (distance 2, level 3). Against sector 5 (distance 2, level 3), sector 9 loses on
    /// Id.
    /// </summary>
    private void ComputeBestAssignments(IWorld world)
    {
        _bestAssignments.Clear();
        _ownedSystems.Clear();
        world.ForEach<ColonyComponent>((EntityId colonyId, ref ColonyComponent colony) =>
        {
            EntityId raceId = NormalizeEntityId(colony.OwnerRaceId);
            EntityId systemId = FleetFactory.ResolveSystemEntityId(world, NormalizeEntityId(colonyId));
            if (raceId == EntityId.Invalid || systemId == EntityId.Invalid)
            {
                return;
            }

            SystemRaceKey key = new SystemRaceKey(systemId.Id, raceId.Id);
            _ownedSystems.Add(key);
            for (int i = 0; i < _sectorSeeds.Count; i++)
            {
                SectorSeed seed = _sectorSeeds[i];
                if (seed.RaceId != raceId
                    || !_sectorIdsByHq.TryGetValue(seed.HqColonyId.Id, out EntityId sectorId)
                    || !_reachableSystemsBySector.TryGetValue(sectorId.Id, out Dictionary<long, int>? distances)
                    || !distances.TryGetValue(systemId.Id, out int distance))
                {
                    continue;
                }

                SectorChoice choice = new SectorChoice(sectorId, distance, seed.Level);
                if (!_bestAssignments.TryGetValue(key, out SectorChoice existing)
                    || choice.Distance < existing.Distance
                    || (choice.Distance == existing.Distance && choice.Level > existing.Level)
                    || (choice.Distance == existing.Distance
                        && choice.Level == existing.Level
                        && choice.SectorId.Id < existing.SectorId.Id))
                {
                    _bestAssignments[key] = choice;
                }
            }
        });
    }

    /// <summary>
    /// Every seeded sector starts at 0. Each colony whose system-race pair has a chosen sector
    /// raises that sector's maximum to its own admin level. Colonies at levels 2 and 4 give a
    /// required rank of 5, and a sector with no assigned colonies keeps rank 1.
    /// </summary>
    private void ComputeAdminRanks(IWorld world)
    {
        _maxAdminBySector.Clear();
        for (int i = 0; i < _sectorSeeds.Count; i++)
        {
            if (_sectorIdsByHq.TryGetValue(_sectorSeeds[i].HqColonyId.Id, out EntityId sectorId))
            {
                _maxAdminBySector[sectorId.Id] = 0;
            }
        }

        world.ForEach<ColonyComponent>((EntityId colonyId, ref ColonyComponent colony) =>
        {
            EntityId raceId = NormalizeEntityId(colony.OwnerRaceId);
            EntityId systemId = FleetFactory.ResolveSystemEntityId(world, NormalizeEntityId(colonyId));
            if (raceId == EntityId.Invalid || systemId == EntityId.Invalid)
            {
                return;
            }

            if (!_bestAssignments.TryGetValue(new SystemRaceKey(systemId.Id, raceId.Id), out SectorChoice choice))
            {
                return;
            }

            IEntityRef? colonyEntity = world.GetEntity(colonyId);
            if (colonyEntity == null)
            {
                return;
            }

            int adminLevel = AdminLevelCalculator.ComputeAdminLevel(world, colonyEntity);
            if (!_maxAdminBySector.TryGetValue(choice.SectorId.Id, out int maxAdmin)
                || adminLevel > maxAdmin)
            {
                _maxAdminBySector[choice.SectorId.Id] = adminLevel;
            }
        });

        foreach (KeyValuePair<long, int> entry in _maxAdminBySector)
        {
            // Sector ids were normalized, so rebuilding with a zero second field finds the same
            // entity.
            IEntityRef? sectorEntity = world.GetEntity(new EntityId(entry.Key, 0));
            if (sectorEntity != null && sectorEntity.Has<SectorEntity>())
            {
                sectorEntity.Get<SectorEntity>().AdminRankRequired = entry.Value + 1;
            }
        }
    }

    /// <summary>
    /// Removes stale assignments, then writes one for every chosen system-race pair. An assignment
    /// stays only if its sector Id is positive, its race still owns a colony there, and the chosen
    /// sector matches.
    /// </summary>
    private void ApplyAssignments(IWorld world)
    {
        _assignmentsToClear.Clear();
        world.ForEach<SectorAssignment>((EntityId systemId, ref SectorAssignment assignment) =>
        {
            SystemRaceKey key = new SystemRaceKey(systemId.Id, assignment.RaceEntityId);
            if (assignment.SectorEntityId <= 0L
                || !_ownedSystems.Contains(key)
                || !_bestAssignments.TryGetValue(key, out SectorChoice expected)
                || expected.SectorId.Id != assignment.SectorEntityId)
            {
                _assignmentsToClear.Add(NormalizeEntityId(systemId));
            }
        });

        // Removal happens after the ForEach finishes, so no components are removed while that
        // query runs.
        for (int i = 0; i < _assignmentsToClear.Count; i++)
        {
            IEntityRef? systemEntity = world.GetEntity(_assignmentsToClear[i]);
            systemEntity?.Remove<SectorAssignment>();
        }

        // SectorAssignment sits on the system entity, so each pair writes to its system's single
        // component.
        foreach (KeyValuePair<SystemRaceKey, SectorChoice> pair in _bestAssignments)
        {
            IEntityRef? systemEntity = world.GetEntity(new EntityId(pair.Key.SystemId, 0));
            if (systemEntity == null)
            {
                continue;
            }

            systemEntity.Set(new SectorAssignment
            {
                SectorEntityId = pair.Value.SectorId.Id,
                RaceEntityId = pair.Key.RaceId
            });
        }
    }

    /// <summary>
    /// Strips the sector, leader target and metadata components but keeps the entity. With
    /// SectorEntity gone, the next tick's sync no longer finds it.
    /// </summary>
    private static void DeactivateSectorEntity(IWorld world, EntityId sectorId)
    {
        IEntityRef? entity = world.GetEntity(sectorId);
        if (entity == null)
        {
            return;
        }

        if (entity.Has<SectorEntity>())
        {
            entity.Remove<SectorEntity>();
        }

        if (entity.Has<LeaderAssignmentTargetComponent>())
        {
            entity.Remove<LeaderAssignmentTargetComponent>();
        }

        if (entity.Has<MetadataComponent>())
        {
            entity.Remove<MetadataComponent>();
        }
    }

    /// <summary>
    /// A blank or missing colony name falls back to "Colony {Id}". " Sector" is then appended and
    /// the result cut to 128 characters, so "Vega" becomes "Vega Sector".
    /// </summary>
    private static FixedString128 BuildSectorName(IEntityRef colonyEntity, EntityId colonyId)
    {
        string colonyName = colonyEntity.Has<MetadataComponent>()
            ? colonyEntity.Get<MetadataComponent>().Name.ToString().Trim()
            : string.Empty;
        if (string.IsNullOrWhiteSpace(colonyName))
        {
            colonyName = $"Colony {colonyId.Id}";
        }

        string sectorName = $"{colonyName} Sector";
        return sectorName.Length <= 128 ? sectorName : sectorName[..128];
    }

    /// <summary>
    /// Whitespace-only input gives an empty name, and anything longer than 32 characters keeps its
    /// first 32.
    /// </summary>
    private static FixedString32 ToMetadataName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Length <= 32 ? value : value[..32];
    }

    /// <summary>
    /// Keeps only the Id part and sets the second field to 0, so ids from different sources compare
    /// equal. Invalid stays Invalid.
    /// </summary>
    private static EntityId NormalizeEntityId(EntityId entityId)
    {
        return entityId == EntityId.Invalid ? EntityId.Invalid : new EntityId(entityId.Id, 0);
    }

    /// <summary>
    /// Level is the colony's SectorCommandCount, and Radius is what ComputeRadius derives from it.
    /// </summary>
    private readonly record struct SectorSeed(
        EntityId HqColonyId,
        EntityId RaceId,
        EntityId HqSystemId,
        int Level,
        int Radius,
        FixedString128 Name);

    /// <summary>
    /// Dictionary key pairing a system with an owning race, because one system can hold colonies of
    /// several races.
    /// </summary>
    private readonly record struct SystemRaceKey(long SystemId, long RaceId);

    /// <summary>
    /// Candidate sector for a system-race pair, with the fields the tie-breaking rules compare.
    /// </summary>
    private readonly record struct SectorChoice(EntityId SectorId, int Distance, int Level);
}

/*
 * Keeps a leader assignment slot on every colony, on each star system that holds a colony, and on
 * every sector entity; it runs in the simulation group during the pre-turn setup phase. Update
 * first collects the ids, then rewrites each slot's requirement, display name and category. The
 * leader already in the slot is carried over in normalized form. Colony slots require an
 * administrator rating that scales with population. System slots keep the default rating of 1 and
 * mirror their leader into SectorCommandComponent. Sector slots take their rating from
 * SectorEntity.AdminRankRequired.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship;

namespace Torlavan4X.Core.Features.Leaders;

[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.PreTurnSetup)]
public sealed class LeaderAssignmentTargetSyncSystem : ISystem
{
    /// <summary>
    /// These buffers are reused and cleared at the start of each Update, so no ids carry over from
    /// one turn to the next.
    /// </summary>
    private readonly List<EntityId> _colonyIds = new();
    /// <summary>
    /// Systems are deduplicated by raw Id, so several colonies in one system yield a single sector
    /// slot.
    /// </summary>
    private readonly HashSet<long> _seenSystemIds = new();
    private readonly List<EntityId> _systemIds = new();
    private readonly List<EntityId> _sectorIds = new();

    public void Update(IWorld world, GameTime time)
    {
        _colonyIds.Clear();
        _seenSystemIds.Clear();
        _systemIds.Clear();
        _sectorIds.Clear();

        // Ids are gathered first and the slots are written in separate loops after both ForEach
        // passes, so no Set call runs inside an iteration callback.
        world.ForEach<ColonyComponent>((EntityId colonyId, ref ColonyComponent _) =>
        {
            _colonyIds.Add(NormalizeEntityId(colonyId));
            // The system id is resolved from the raw colony id and stored without normalization.
            EntityId systemId = FleetFactory.ResolveSystemEntityId(world, colonyId);
            if (systemId != EntityId.Invalid && _seenSystemIds.Add(systemId.Id))
            {
                _systemIds.Add(systemId);
            }
        });

        world.ForEach<SectorEntity>((EntityId sectorId, ref SectorEntity _) =>
        {
            _sectorIds.Add(NormalizeEntityId(sectorId));
        });

        for (int i = 0; i < _colonyIds.Count; i++)
        {
            EnsureGovernorTarget(world, _colonyIds[i]);
        }

        for (int i = 0; i < _systemIds.Count; i++)
        {
            EnsureSectorTarget(world, _systemIds[i]);
        }

        for (int i = 0; i < _sectorIds.Count; i++)
        {
            EnsureSectorEntityTarget(world, _sectorIds[i]);
        }
    }

    internal static void EnsureGovernorTarget(IWorld world, EntityId colonyId)
    {
        IEntityRef? colony = world.GetEntity(colonyId);
        if (colony == null)
        {
            return;
        }

        // An existing governor survives the rewrite; a colony that has no slot yet starts with
        // Invalid.
        EntityId currentGovernor = colony.Has<LeaderAssignmentTargetComponent>()
            ? NormalizeEntityId(colony.Get<LeaderAssignmentTargetComponent>().CurrentLeader)
            : EntityId.Invalid;
        LeaderAssignmentRequirement requirement = CreateAdministratorRequirement();
        requirement.MinAdminRating = ComputeAdminLevel(colony);

        colony.Set(new LeaderAssignmentTargetComponent
        {
            Requirement = requirement,
            CurrentLeader = currentGovernor,
            AssignmentName = ToFixedName($"Governor of {GetEntityName(colony, "Colony", colonyId)}"),
            AssignmentCategory = "Colony",
        });
    }

    /// <summary>
    /// Colony ruling slot requirement: one administrator band per 5,000 population, clamped to bands 1 to 5.
    /// </summary>
    private static int ComputeAdminLevel(IEntityRef colony)
    {
        // A colony without PopulationComponent counts as population 0, which the clamp raises to
        // band 1.
        long population = 0L;
        if (colony.Has<PopulationComponent>())
        {
            population = colony.Get<PopulationComponent>().Count;
        }

        // For example, a population of 12,000 gives 2.4, which rounds up to 3; a population of
        // 30,000 gives 6, which is clamped to 5.
        int requiredLevel = (int)Math.Ceiling(population / 5_000d);
        return Math.Clamp(requiredLevel, 1, 5);
    }

    private static void EnsureSectorTarget(IWorld world, EntityId systemId)
    {
        IEntityRef? system = world.GetEntity(systemId);
        if (system == null)
        {
            return;
        }

        // The leader comes from the existing slot first, then from SectorCommandComponent, then
        // defaults to Invalid. Both components are then written with that same id, so they agree
        // after every pass.
        EntityId currentSectorGovernor = system.Has<LeaderAssignmentTargetComponent>()
            ? NormalizeEntityId(system.Get<LeaderAssignmentTargetComponent>().CurrentLeader)
            : system.Has<SectorCommandComponent>()
                ? NormalizeEntityId(system.Get<SectorCommandComponent>().SectorCommander)
                : EntityId.Invalid;
        system.Set(new SectorCommandComponent
        {
            SectorCommander = currentSectorGovernor,
        });
        system.Set(new LeaderAssignmentTargetComponent
        {
            Requirement = CreateAdministratorRequirement(),
            CurrentLeader = currentSectorGovernor,
            AssignmentName = ToFixedName($"Sector Governor of {GetEntityName(system, "System", systemId)}"),
            AssignmentCategory = "Sector",
        });
    }

    private static void EnsureSectorEntityTarget(IWorld world, EntityId sectorId)
    {
        IEntityRef? sector = world.GetEntity(sectorId);
        if (sector == null || !sector.Has<SectorEntity>())
        {
            return;
        }

        // If MetadataComponent has no usable name, the sector's own Name becomes the fallback
        // prefix, followed by its numeric id.
        SectorEntity sectorData = sector.Get<SectorEntity>();
        EntityId currentLeader = sector.Has<LeaderAssignmentTargetComponent>()
            ? NormalizeEntityId(sector.Get<LeaderAssignmentTargetComponent>().CurrentLeader)
            : EntityId.Invalid;
        LeaderAssignmentRequirement requirement = CreateAdministratorRequirement();
        requirement.MinAdminRating = sectorData.AdminRankRequired;

        sector.Set(new LeaderAssignmentTargetComponent
        {
            Requirement = requirement,
            CurrentLeader = currentLeader,
            AssignmentName = ToFixedName($"Sector Governor of {GetEntityName(sector, sectorData.Name.ToString(), sectorId)}"),
            AssignmentCategory = "Sector",
        });
    }

    /// <summary>
    /// Returns a new value on each call, so callers can overwrite MinAdminRating without affecting
    /// other slots. Only the system-level sector slot keeps the rating of 1.
    /// </summary>
    private static LeaderAssignmentRequirement CreateAdministratorRequirement()
    {
        return new LeaderAssignmentRequirement
        {
            RequiredType = LeaderType.CivilianAdministrator,
            MinRank = 0,
            MaxRank = 0,
            RequiredAbility = string.Empty,
            MinAdminRating = 1,
            RequiresSectorGovernor = false,
        };
    }

    /// <summary>
    /// Prefers the trimmed metadata name; a blank or missing name yields the prefix plus the
    /// numeric Id, such as Colony 42.
    /// </summary>
    private static string GetEntityName(IEntityRef entity, string fallbackPrefix, EntityId entityId)
    {
        if (entity.Has<MetadataComponent>())
        {
            string name = entity.Get<MetadataComponent>().Name.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }
        }

        return $"{fallbackPrefix} {entityId.Id}";
    }

    /// <summary>
    /// Titles are cut to 32 characters. After the 12-character "Governor of " prefix, only 20
    /// characters of a colony name remain; after the 19-character "Sector Governor of " prefix,
    /// only 13 remain.
    /// </summary>
    private static FixedString32 ToFixedName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Length <= 32 ? value : value[..32];
    }

    /// <summary>
    /// Keeps the Id and rebuilds the id with its second constructor value set to 0, so every stored
    /// leader id carries 0 there whatever the source held. Invalid passes through unchanged.
    /// </summary>
    private static EntityId NormalizeEntityId(EntityId entityId) =>
        entityId == EntityId.Invalid
            ? EntityId.Invalid
            : new EntityId(entityId.Id, 0);
}

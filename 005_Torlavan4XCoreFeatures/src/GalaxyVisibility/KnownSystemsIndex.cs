/*
 * Snapshots which star systems each faction knows, which systems it is present in, and which jump
 * points it has revealed. Build scans fleets, colonies and jump point survey states once. Presence
 * always implies knowledge. A charted or explored jump point is marked revealed, its own system
 * present, and its linked system only known. Ids of 0 or less are never stored, so every query
 * answers false for them.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.SystemGeneration.Components;

namespace Torlavan4X.Core.Features.GalaxyVisibility;

internal sealed class KnownSystemsIndex
{
    private readonly Dictionary<long, HashSet<long>> _knownByFaction = new();
    private readonly Dictionary<long, HashSet<long>> _presentByFaction = new();
    private readonly Dictionary<long, HashSet<long>> _revealedJumpPointsByFaction = new();

    private KnownSystemsIndex() { }

    public static KnownSystemsIndex Build(IWorld world)
    {
        KnownSystemsIndex idx = new KnownSystemsIndex();

        // Each fleet marks its race present in its current system. Fleets with no system or no
        // race are skipped.
        world.ForEach<FleetComponent>((EntityId _, ref FleetComponent fleet) =>
        {
            long raceId = fleet.RaceEntityId;
            long systemId = fleet.SystemEntityId;
            if (raceId <= 0 || systemId <= 0) return;
            idx.AddPresent(raceId, systemId);
        });

        // The system is found by walking up from the colony entity, since the colony component
        // itself supplies only the owner.
        world.ForEach<ColonyComponent>((EntityId colonyId, ref ColonyComponent colony) =>
        {
            long systemId = ResolveSystemId(world, world.GetEntity(colonyId));
            long raceId = colony.OwnerRaceId.Id;
            if (raceId <= 0 || systemId <= 0) return;
            idx.AddPresent(raceId, systemId);
        });

        world.ForEach<JumpPointSurveyState>((EntityId _, ref JumpPointSurveyState reveal) =>
        {
            if (!reveal.Charted && !reveal.Explored) return;
            long raceId = reveal.FactionEntityId;
            if (raceId <= 0) return;
            // The jump point counts as revealed even when its entity is missing, because this runs
            // before the lookup below.
            idx.AddRevealedJumpPoint(raceId, reveal.JumpPointEntityId);

            IEntityRef? jpRef = world.GetEntity(new EntityId(reveal.JumpPointEntityId, 0));
            if (jpRef is null || !jpRef.Has<JumpPointComponent>())
                return;
            ref JumpPointComponent jp = ref jpRef.Get<JumpPointComponent>();
            if (jp.SystemEntityId > 0)
                idx.AddPresent(raceId, jp.SystemEntityId);
            // Only the far side becomes known, not present. The faction sees the linked system
            // without being counted as in it.
            if (jp.LinkedSystemEntityId > 0)
                idx.AddKnown(raceId, jp.LinkedSystemEntityId);
        });

        return idx;
    }

    public bool IsSystemKnown(long factionId, long systemId)
        => factionId > 0 && systemId > 0
           && _knownByFaction.TryGetValue(factionId, out HashSet<long>? known)
           && known.Contains(systemId);

    public bool IsSystemPresent(long factionId, long systemId)
        => factionId > 0 && systemId > 0
           && _presentByFaction.TryGetValue(factionId, out HashSet<long>? present)
           && present.Contains(systemId);

    public bool IsJumpPointRevealed(long factionId, long jumpPointId)
        => factionId > 0 && jumpPointId > 0
           && _revealedJumpPointsByFaction.TryGetValue(factionId, out HashSet<long>? revealed)
           && revealed.Contains(jumpPointId);

    private void AddKnown(long factionId, long systemId) => Add(_knownByFaction, factionId, systemId);
    private void AddPresent(long factionId, long systemId)
    {
        Add(_presentByFaction, factionId, systemId);
        Add(_knownByFaction, factionId, systemId);
    }
    private void AddRevealedJumpPoint(long factionId, long jumpPointId) => Add(_revealedJumpPointsByFaction, factionId, jumpPointId);

    private static void Add(Dictionary<long, HashSet<long>> map, long factionId, long systemId)
    {
        if (factionId <= 0 || systemId <= 0) return;
        if (!map.TryGetValue(factionId, out HashSet<long>? set))
        {
            set = new HashSet<long>();
            map[factionId] = set;
        }
        set.Add(systemId);
    }

    /// <summary>
    /// Walks the orbit chain for at most 8 steps. It stops at the first entity that is a generated
    /// system, or a fleet or jump point with a positive system id. For example, an entity whose
    /// orbit parent is a planet, whose own orbit parent is the system entity, resolves on the third
    /// step to the system's id. An invalid parent, an entity with none of these components, or a
    /// chain longer than 8 gives 0.
    /// </summary>
    private static long ResolveSystemId(IWorld world, IEntityRef? entity)
    {
        for (int depth = 0; depth < 8 && entity is not null; depth++)
        {
            if (entity.Has<GeneratedSystemComponent>())
                return entity.Id.Id;
            if (entity.Has<FleetComponent>())
            {
                long sys = entity.Get<FleetComponent>().SystemEntityId;
                if (sys > 0) return sys;
            }
            if (entity.Has<JumpPointComponent>())
            {
                long sys = entity.Get<JumpPointComponent>().SystemEntityId;
                if (sys > 0) return sys;
            }
            if (entity.Has<OrbitComponent>())
            {
                EntityId parent = entity.Get<OrbitComponent>().Parent;
                entity = parent == EntityId.Invalid ? null : world.GetEntity(parent);
                continue;
            }
            break;
        }
        return 0;
    }
}

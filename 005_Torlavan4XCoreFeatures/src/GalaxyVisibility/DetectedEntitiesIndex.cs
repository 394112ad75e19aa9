/*
 * Builds a one-time snapshot of which entities each faction currently detects, from every
 * SensorContact in the world. Stale contacts and those with a non-positive faction or target id
 * are skipped. Targets that are ships in a fleet are recorded under their fleet. Nothing updates
 * the snapshot after Build, so callers replace it with a new Build to see changes.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Sensors.Systems;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.GalaxyVisibility;

internal sealed class DetectedEntitiesIndex
{
    /// <summary>
    /// Maps each faction id to the set of entity ids it detects. Factions that detect nothing have
    /// no entry.
    /// </summary>
    private readonly Dictionary<long, HashSet<long>> _detectedByFaction = new();

    private DetectedEntitiesIndex() { }

    public static DetectedEntitiesIndex Build(IWorld world)
    {
        DetectedEntitiesIndex idx = new DetectedEntitiesIndex();
        double currentSimTime = DetectionSupport.GetDetectionReferenceTime(world);

        world.ForEach<SensorContact>((EntityId _, ref SensorContact contact) =>
        {
            if (!DetectionSupport.IsContactCurrent(contact.LastUpdateTime, currentSimTime))
                return;
            long detectingFaction = contact.DetectingFactionId;
            if (detectingFaction <= 0 || contact.TargetEntityId <= 0)
                return;

            foreach (long revealedId in ResolveRevealedEntities(world, contact.TargetEntityId))
                idx.Add(detectingFaction, revealedId);
        });

        return idx;
    }

    /// <summary>
    /// Non-positive ids and unknown factions give false, so a viewer with faction 0 detects
    /// nothing.
    /// </summary>
    public bool IsDetected(long factionId, long entityId)
        => factionId > 0 && entityId > 0
           && _detectedByFaction.TryGetValue(factionId, out HashSet<long>? set)
           && set.Contains(entityId);

    private void Add(long factionId, long entityId)
    {
        if (factionId <= 0 || entityId <= 0) return;
        if (!_detectedByFaction.TryGetValue(factionId, out HashSet<long>? set))
        {
            set = new HashSet<long>();
            _detectedByFaction[factionId] = set;
        }
        set.Add(entityId);
    }

    /// <summary>Contacts can target a ship; map galaxy presence to the parent fleet.</summary>
    private static IEnumerable<long> ResolveRevealedEntities(IWorld world, long targetEntityId)
    {
        IEntityRef? target = world.GetEntity(new EntityId(targetEntityId, 0));
        if (target is null)
            yield break;

        // A ship whose fleet id is 0 or less reveals nothing, not even the ship itself. Targets
        // that no longer resolve to an entity are dropped the same way.
        if (target.Has<ShipFleetRef>())
        {
            long fleetId = target.Get<ShipFleetRef>().FleetEntityId;
            if (fleetId > 0)
                yield return fleetId;
        }
        else
        {
            yield return target.Id.Id;
        }
    }
}

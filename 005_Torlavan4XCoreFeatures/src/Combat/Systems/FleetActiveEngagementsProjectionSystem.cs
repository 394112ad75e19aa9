using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Combat.Systems;

/// <summary>
/// Maintains a <see cref="FleetActiveEngagements"/> component on each fleet entity
/// that is currently firing at targets reported by ship Fire Controls.
/// Runs each simulation tick after <see cref="FireControlTargetingSystem"/> has
/// resolved auto-targets.
/// Stale entries (fleet no longer firing) are cleared on the same pass.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.Simulation)]
[RunOrder(-30)]
public sealed class FleetActiveEngagementsProjectionSystem : ISystem
{
    public void Update(IWorld world, GameTime time)
    {
        // Collect engaged fleets: firingFleetId → (hostileFleetId → fire control count).
        var byFiringFleet = new Dictionary<long, Dictionary<long, int>>();

        world.ForEach<ShipFireControlInstance>((_, ref fc) =>
        {
            // Only open-fire beam fire controls outside point defence mode count here; missile
            // fire is projected by a separate system.
            if (!fc.OpenFire || fc.PointDefenceMode > 0 || fc.FireControlType != FireControlType.Beam)
                return;
            if (fc.TargetEntityId == EntityId.Invalid)
                return;

            if (!TryResolveFleetId(world, fc.ShipEntityId, out var firingFleetId))
                return;
            // The target must belong to a fleet; targets without a ShipFleetRef are left out of
            // the counts.
            if (!TryResolveFleetId(world, fc.TargetEntityId, out var hostileFleetId))
                return;

            if (!byFiringFleet.TryGetValue(firingFleetId, out var targets))
                byFiringFleet[firingFleetId] = targets = [];

            // Counts fire controls, so three fire controls on the same hostile fleet give an entry
            // of 3.
            targets[hostileFleetId] = targets.TryGetValue(hostileFleetId, out var existing) ? existing + 1 : 1;
        });

        // Upsert FleetActiveEngagements on each firing fleet entity.
        foreach (var (fleetEntityId, targets) in byFiringFleet)
        {
            var fleetEntity = world.GetEntity(new EntityId(fleetEntityId));
            if (fleetEntity is null)
                continue;

            // An existing component is reused when present, but PopulateEntries clears it, so no
            // old entries survive.
            var eng = fleetEntity.Has<FleetActiveEngagements>()
                ? fleetEntity.Get<FleetActiveEngagements>()
                : default;

            PopulateEntries(ref eng, targets);
            fleetEntity.Set(eng);
        }

        // Clear stale entries on fleets that were engaged in previous ticks but are no longer.
        var stale = new List<EntityId>();
        // Stale fleets are collected first and cleared afterwards, so components are not set while
        // they are being iterated.
        world.ForEach<FleetActiveEngagements>((entityId, ref eng) =>
        {
            // Fleets already at Count 0 are skipped, so only those that were engaged are
            // rewritten.
            if (eng.Count > 0 && !byFiringFleet.ContainsKey(entityId.Id))
                stale.Add(entityId);
        });
        foreach (var entityId in stale)
        {
            var entity = world.GetEntity(entityId);
            if (entity is null)
                continue;
            var eng = entity.Get<FleetActiveEngagements>();
            eng.Clear();
            entity.Set(eng);
        }
    }

    private static void PopulateEntries(
        ref FleetActiveEngagements eng,
        Dictionary<long, int> targets)
    {
        eng.Clear();
        var idx = 0;
        foreach (var (hostileFleetId, count) in targets)
        {
            // At most four hostile fleets are stored; extra targets are dropped in the
            // dictionary's enumeration order.
            if (idx >= 4)
                break;
            eng.SetEntry(idx, hostileFleetId, count);
            idx++;
        }
        eng.Count = idx;
    }

    /// <summary>
    /// Resolves the parent fleet entity ID of a ship entity via its <see cref="ShipFleetRef"/>.
    /// Entities without a fleet reference yield false.
    /// </summary>
    private static bool TryResolveFleetId(IWorld world, EntityId shipOrEntityId, out long fleetId)
    {
        fleetId = 0;
        var entity = world.GetEntity(shipOrEntityId);
        if (entity is null || !entity.Has<ShipFleetRef>())
            return false;

        fleetId = entity.Get<ShipFleetRef>().FleetEntityId;
        // A fleet id of zero means unassigned and is reported as no fleet.
        return fleetId != 0;
    }
}

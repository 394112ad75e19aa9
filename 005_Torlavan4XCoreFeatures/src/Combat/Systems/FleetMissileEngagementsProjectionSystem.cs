using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Combat.Systems;

/// <summary>
/// Maintains a <see cref="FleetMissileEngagements"/> component on each fleet entity
/// with at least one ship that is currently firing missile-type weapons at a target.
/// Holds only a Count (number of targeted missile fire controls in the fleet).
/// Stale entries are cleared when all firing ships in a fleet stop.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.Simulation)]
[RunOrder(-29)]
public sealed class FleetMissileEngagementsProjectionSystem : ISystem
{
    public void Update(IWorld world, GameTime time)
    {
        // Collect: firingFleetId → number of open-fire missile fire controls with a target.
        var countByFleet = new Dictionary<long, int>();

        world.ForEach<ShipFireControlInstance>((_, ref fc) =>
        {
            // Unlike the beam projection, point defence mode is not filtered out here.
            if (!fc.OpenFire
                || fc.FireControlType != FireControlType.Missile
                || fc.TargetEntityId == EntityId.Invalid)
                return;

            if (!TryResolveFleetId(world, fc.ShipEntityId, out var firingFleetId))
                return;

            countByFleet[firingFleetId] = countByFleet.TryGetValue(firingFleetId, out var c) ? c + 1 : 1;
        });

        foreach (var (fleetEntityId, count) in countByFleet)
        {
            var fleetEntity = world.GetEntity(new EntityId(fleetEntityId));
            // The component is replaced outright with the new count each tick rather than merged.
            fleetEntity?.Set(new FleetMissileEngagements { Count = count });
        }

        // Clear stale entries on fleets that were firing last tick but are no longer.
        var stale = new List<EntityId>();
        // Collecting first and setting afterwards avoids changing components during iteration.
        world.ForEach<FleetMissileEngagements>((entityId, ref eng) =>
        {
            // Fleets that stopped firing are reset to a Count of 0 instead of having the component
            // removed.
            if (eng.Count > 0 && !countByFleet.ContainsKey(entityId.Id))
                stale.Add(entityId);
        });
        foreach (var entityId in stale)
        {
            var entity = world.GetEntity(entityId);
            if (entity is null)
                continue;
            entity.Set(new FleetMissileEngagements { Count = 0 });
        }
    }

    private static bool TryResolveFleetId(IWorld world, EntityId shipOrEntityId, out long fleetId)
    {
        fleetId = 0;
        var entity = world.GetEntity(shipOrEntityId);
        if (entity is null || !entity.Has<ShipFleetRef>())
            return false;

        fleetId = entity.Get<ShipFleetRef>().FleetEntityId;
        // A zero fleet id counts as no fleet, so those fire controls are not counted.
        return fleetId != 0;
    }
}

/*
 * Each update collects entities with orbit and position components and positive Distance, tags
 * each with its orbit depth, and sorts them ascending so a parent is placed before its satellites.
 * Each position is then recomputed from total elapsed time and offset by the parent's position set
 * earlier in the same pass. Depths are cached per entity id the first time an entity is seen.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Systems;

/// <summary>Updates Position for entities with OrbitComponent.</summary>
[ModSystem(SystemGroup.PreSimulation)]
public class OrbitSystem : ISystem
{
    private IWorld? _collectWorld;
    private readonly WorldEach2<OrbitComponent, PositionComponent> _collectEntry;
    private readonly Dictionary<EntityId, int> _depthByOrbit = new();
    private readonly List<(EntityId Id, int Depth)> _entries = new();

    public OrbitSystem()
    {
        // Created once so each frame's ForEach reuses one delegate instead of a new method-group
        // conversion.
        _collectEntry = CollectEntry;
    }

    public void Update(IWorld world, GameTime time)
    {
        _entries.Clear();
        // CollectEntry reads the world from this field, since the callback receives none.
        _collectWorld = world;
        world.ForEach<OrbitComponent, PositionComponent>(_collectEntry);
        _entries.Sort((a, b) => a.Depth.CompareTo(b.Depth));

        foreach (var (id, _) in _entries)
        {
            var entity = world.GetEntity(id);
            if (entity == null) continue;
            var orb = entity.Get<OrbitComponent>();
            ref var pos = ref entity.Get<PositionComponent>();
            // A non-positive period falls back to 31,536,000 seconds, a 365-day year.
            var period = orb.OrbitalPeriod > 0 ? orb.OrbitalPeriod : 365 * 24 * 3600.0;
            // E.g. InitialAngle 0 at a quarter period gives theta = π/2.
            var theta = orb.InitialAngle + 2 * Math.PI * time.TotalTime / period;
            float cx = 0, cy = 0;
            var parentEntity = world.GetEntity(orb.Parent);
            if (parentEntity != null && parentEntity.Has<PositionComponent>())
            {
                var parentPos = parentEntity.Get<PositionComponent>();
                cx = parentPos.X;
                cy = parentPos.Y;
            }
            var r = orb.DistanceInKm;
            var dist = orb.DisplayDistance > 0 ? orb.DisplayDistance : orb.Distance;
            var (dx, dy) = OrbitalMath.ComputePosition(dist, orb.Eccentricity, orb.ArgumentOfPerihelion, theta, r);
            pos.X = cx + (float)dx;
            pos.Y = cy + (float)dy;
        }
    }

    private void CollectEntry(EntityId id, ref OrbitComponent orbit, ref PositionComponent _)
    {
        if (orbit.Distance <= 0) return;
        if (!_depthByOrbit.TryGetValue(id, out var depth))
        {
            depth = ComputeOrbitDepth(_collectWorld!, orbit.Parent);
            _depthByOrbit[id] = depth;
        }
        _entries.Add((id, depth));
    }

    /// <summary>Depth = how many parent-orbit hops from this entity to the root (primary). Used to update parents before children.</summary>
    private static int ComputeOrbitDepth(IWorld world, EntityId parentId, int maxDepth = 10)
    {
        if (maxDepth <= 0) return 0;
        var parent = world.GetEntity(parentId);
        // E.g. moon → planet with an orbit → star without one: the planet adds 1 and the star
        // returns 0, so the moon's depth is 1.
        if (parent == null || !parent.Has<OrbitComponent>()) return 0;
        var parentOrbit = parent.Get<OrbitComponent>();
        return 1 + ComputeOrbitDepth(world, parentOrbit.Parent, maxDepth - 1);
    }
}

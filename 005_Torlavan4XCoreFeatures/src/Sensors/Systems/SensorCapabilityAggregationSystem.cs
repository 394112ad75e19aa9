/*
 * Keeps every ship's ShipSensorCapabilities equal to the aggregate of its ship class. Each class
 * is aggregated at most once per update through a cache cleared at the start. A ship's component
 * is overwritten only when it differs from the class aggregate.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Sensors.Systems;

[ModSystem(Torlavan.Api.Modding.SystemGroup.Domain)]
[RunPhase(SystemRunPhase.DomainUpdate)]
[RunOrder(-79)]
public sealed class SensorCapabilityAggregationSystem : ISystem
{
    private readonly Dictionary<long, ShipSensorCapabilities> _capabilitiesByClass = new();

    public void Update(IWorld world, GameTime time)
    {
        _capabilitiesByClass.Clear();

        world.ForEach<ShipClassRef, ShipSensorCapabilities>((EntityId entityId, ref ShipClassRef shipClassRef, ref ShipSensorCapabilities capabilities) =>
        {
            if (!_capabilitiesByClass.TryGetValue(shipClassRef.ClassEntityId, out var aggregate))
            {
                // Ships sharing a class reuse this value. For example, ten ships of one class
                // trigger a single Aggregate call per update.
                aggregate = SensorCapabilitySupport.Aggregate(world, new EntityId(shipClassRef.ClassEntityId, 0));
                _capabilitiesByClass[shipClassRef.ClassEntityId] = aggregate;
            }

            if (!SensorCapabilitySupport.AreEqual(in capabilities, in aggregate))
            {
                capabilities = aggregate;
            }
        });
    }
}

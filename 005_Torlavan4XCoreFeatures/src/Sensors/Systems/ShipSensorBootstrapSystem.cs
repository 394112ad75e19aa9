/*
 * Ensures that every ship instance with a class reference carries ShipSignature,
 * ShipSensorCapabilities and SensorSettings components. The ForEach only records the ids of ships
 * missing any of the three. Components are added afterwards, outside the iteration, and components
 * already present are never replaced.
 */
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Sensors.Systems;

[ModSystem(SystemGroup.SimulationEvents)]
[RunPhase(SystemRunPhase.SubsystemAllFleetsPreStandard)]
[RunOrder(-100)]
public sealed class ShipSensorBootstrapSystem : ISystem
{
    /// <summary>
    /// This list is reused across ticks and cleared at the start of each Update.
    /// </summary>
    private readonly List<EntityId> _missingShipIds = new();

    public void Update(IWorld world, GameTime time)
    {
        _missingShipIds.Clear();
        world.ForEach((EntityId shipId, ref ShipInstance _, ref ShipClassRef __) =>
        {
            IEntityRef? shipRef = world.GetEntity(shipId);
            if (shipRef == null)
                return;

            if (shipRef.Has<ShipSignature>() &&
                shipRef.Has<ShipSensorCapabilities>() &&
                shipRef.Has<SensorSettings>())
            {
                return;
            }

            _missingShipIds.Add(shipId);
        });

        for (int i = 0; i < _missingShipIds.Count; i++)
        {
            // The ship is fetched again, and one that has disappeared since collection is skipped.
            IEntityRef? shipRef = world.GetEntity(_missingShipIds[i]);
            if (shipRef == null)
                continue;

            if (!shipRef.Has<ShipSignature>())
                shipRef.Set(default(ShipSignature));

            if (!shipRef.Has<ShipSensorCapabilities>())
            {
                // Capabilities are aggregated from the class once, when the component is first
                // added. A class without stats yields default, all-zero capabilities.
                ShipSensorCapabilities capabilities = shipRef.Has<ShipClassRef>()
                    ? SensorCapabilitySupport.Aggregate(world, new EntityId(shipRef.Get<ShipClassRef>().ClassEntityId, 0))
                    : default;
                shipRef.Set(capabilities);
            }

            if (!shipRef.Has<SensorSettings>())
                shipRef.Set(new SensorSettings());
        }
    }
}

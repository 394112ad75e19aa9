/*
 * Drains fuel each tick from ships in fleets under naval admin commands whose type id equals
 * TrainingAdminTypeId. The burn scales with engine power, fuel efficiency and elapsed hours, and
 * fuel is never pushed below zero.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Ship.Systems;

/// <summary>
/// Burns fuel for ships whose fleet is assigned to a Training administrative
/// command. Training ships burn at a flat 10% throttle regardless
/// of their commanded speed, using their actual engine power and fuel efficiency.
/// </summary>
[ModSystem]
[RunPhase(SystemRunPhase.Simulation)]
[RunOrder(1)]
public sealed class TrainingFuelBurnSystem : ISystem
{
    private const double SecondsPerHour = 3600.0;
    private const double StationaryThrottle = 0.1;
    private const int TrainingAdminTypeId = 5;

    public void Update(IWorld world, GameTime time)
    {
        var deltaHours = time.DeltaTime / SecondsPerHour;
        if (deltaHours <= 0.0)
            return;

        // Every fleet is scanned once for each matching admin command, so cost grows with commands
        // times fleets.
        world.ForEach((EntityId adminId, ref NavalAdminCommand admin) =>
        {
            if (admin.AdminTypeId != TrainingAdminTypeId)
                return;

            var adminEntityId = adminId.Id;
            world.ForEach((EntityId fleetId, ref FleetComponent fleet) =>
            {
                if (fleet.AdminCommandEntityId != adminEntityId)
                    return;

                ShipFuelSupport.CollectFleetShipProfiles(world, fleetId, _shipProfiles);
                for (var i = 0; i < _shipProfiles.Count; i++)
                {
                    var profile = _shipProfiles[i];
                    // Commercial ships, ships in overhaul and ships with no engine power burn
                    // nothing.
                    if (profile.Commercial || profile.InOverhaul || profile.EnginePower <= 0.0)
                        continue;

                    var shipEntity = world.GetEntity(profile.ShipId);
                    if (shipEntity is null || !shipEntity.Has<ShipResources>())
                        continue;

                    // Example: engine power 1000, fuel efficiency 0.5 and a two-hour tick burn
                    // 1000 × 0.1 × 0.5 × 2 = 100 fuel.
                    var fuelBurn = profile.EnginePower * StationaryThrottle
                                   * profile.FuelEfficiency * deltaHours;
                    ref var resources = ref shipEntity.Get<ShipResources>();
                    resources.Fuel = Math.Max(0.0, resources.Fuel - fuelBurn);
                }
            });
        });
    }

    /// <summary>
    /// Buffer refilled by CollectFleetShipProfiles for each matching fleet.
    /// </summary>
    private readonly List<ShipFuelProfile> _shipProfiles = new();
}

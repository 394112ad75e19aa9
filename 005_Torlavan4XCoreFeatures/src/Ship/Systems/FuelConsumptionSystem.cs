/*
 * Burns ship fuel for moving fleets and slows each fleet to what its fuel allows. It handles
 * fleets that are in a system, moving and not orbiting a body, skipping NPR races and fleets in
 * cargo or order delay. Ship fuel profiles are gathered into a reused list. A first pass finds the
 * highest speed every powered ship can sustain this tick. A second pass charges each powered
 * ship's fuel at that whole-number speed, and the result is written back to the fleet's Speed.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Npc;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Ship.Systems;

[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.Pre)]
[RunOrder(-1)]
public sealed class FuelConsumptionSystem : ISystem
{
    private const double SecondsPerHour = 60.0 * 60.0;
    /// <summary>
    /// Scratch list reused for every fleet and across ticks instead of allocating one per fleet.
    /// </summary>
    private readonly List<ShipFuelProfile> _shipProfiles = new();

    public void Update(IWorld world, GameTime time)
    {
        if (time.DeltaTime <= 0)
            return;

        var deltaHours = time.DeltaTime / SecondsPerHour;
        if (deltaHours <= 0)
            return;

        world.ForEach<FleetComponent>((fleetId, ref fleet) =>
        {
            if (fleet.Speed <= 0 || fleet.SystemEntityId <= 0 || fleet.OrbitBodyId > 0)
                return;

            if (NprRaceHelper.IsNprRace(world, fleet.RaceEntityId))
                return;

            if (ShipFuelSupport.IsInCargoDelay(world, fleetId) || ShipFuelSupport.IsInOrderDelay(world, fleetId))
                return;

            ShipFuelSupport.CollectFleetShipProfiles(world, fleetId, _shipProfiles);
            if (_shipProfiles.Count == 0)
                return;

            // Both the requested speed and each ship's top speed are floored at 1, so the cap
            // never drops below 1.
            var requestedSpeed = Math.Max(1.0, fleet.Speed);
            var fleetCapSpeed = requestedSpeed;
            var hasPropulsion = false;

            for (var i = 0; i < _shipProfiles.Count; i++)
            {
                var profile = _shipProfiles[i];
                if (profile.EnginePower <= 0)
                    continue;

                hasPropulsion = true;
                var shipMaxSpeed = Math.Max(1.0, profile.MaxSpeed);
                if (shipMaxSpeed < fleetCapSpeed)
                    fleetCapSpeed = shipMaxSpeed;

                // A powered ship with no fuel pins the fleet to speed 1. The loop keeps going so
                // that hasPropulsion is still set and the other ships are still checked.
                if (profile.Fuel <= 0)
                {
                    fleetCapSpeed = 1.0;
                    continue;
                }

                var speed = Math.Min(requestedSpeed, shipMaxSpeed);
                var requiredFuel = ComputeFuelUse(profile.EnginePower, speed, shipMaxSpeed, profile.FuelEfficiency, deltaHours);
                // Ships with enough fuel for the tick do not limit the fleet. The requiredFuel <=
                // 0 check also keeps the division below from dividing by zero.
                if (requiredFuel <= profile.Fuel || requiredFuel <= 0)
                    continue;

                // Fuel use is linear in speed, so scaling speed by Fuel / requiredFuel gives the
                // speed that burns exactly the fuel left. With 10 fuel and 25 required at speed
                // 500, the cap becomes 200.
                var maxSpeedWithFuel = speed * (profile.Fuel / requiredFuel);
                if (maxSpeedWithFuel < fleetCapSpeed)
                    fleetCapSpeed = Math.Max(1.0, maxSpeedWithFuel);
            }

            // If no ship has engine power, the fleet keeps its speed and burns nothing.
            if (!hasPropulsion)
                return;

            // Floored to a whole number of at least 1, so fuel is charged for the same speed that
            // is written to the fleet.
            var fleetSpeed = Math.Max(1, (int)Math.Floor(fleetCapSpeed));

            for (var i = 0; i < _shipProfiles.Count; i++)
            {
                var profile = _shipProfiles[i];
                if (profile.EnginePower <= 0)
                    continue;

                var shipEntity = world.GetEntity(profile.ShipId);
                if (shipEntity is null || !shipEntity.Has<ShipResources>())
                    continue;

                ref var resources = ref shipEntity.Get<ShipResources>();
                var shipMaxSpeed = Math.Max(1.0, profile.MaxSpeed);
                var frameFuel = ComputeFuelUse(profile.EnginePower, fleetSpeed, shipMaxSpeed, profile.FuelEfficiency, deltaHours);
                // Clamped so a ship's fuel never goes negative.
                resources.Fuel = Math.Max(0.0, resources.Fuel - frameFuel);
            }

            fleet.Speed = fleetSpeed;
        });
    }

    /// <summary>
    /// Fuel for the tick is proportional to engine power, the fraction of top speed used,
    /// efficiency and hours. Power 100 at speed 500 of 1000, with efficiency 0.5 over one hour,
    /// gives 100 × 0.5 × 0.5 × 1 = 25. Any non-positive input returns 0.
    /// </summary>
    private static double ComputeFuelUse(
        double enginePower,
        double speed,
        double shipMaxSpeed,
        double fuelEfficiency,
        double deltaHours)
    {
        if (enginePower <= 0 || speed <= 0 || shipMaxSpeed <= 0 || fuelEfficiency <= 0 || deltaHours <= 0)
            return 0.0;

        return enginePower * (speed / shipMaxSpeed) * fuelEfficiency * deltaHours;
    }
}

/*
 * Recomputes ship detection signatures on each update. For every entity carrying a ship class
 * reference and a signature, the system looks up the class entity's stats. The static helper then
 * derives thermal, EM, cross-section and max-speed values from the fleet's speed, the class size
 * and the current shields. The stored signature is overwritten only when some field moved beyond a
 * small tolerance. The helper also turns a colony population into a colony signature, with a
 * separate tolerant comparison for each signature kind.
 */
using System;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Sensors.Systems;

internal static class SignatureCalculationSupport
{
    /// <summary>
    /// Thermal has a floor of size/20 that applies even at rest. It rises to the class thermal
    /// rating scaled by current over max speed once that value exceeds the floor. Example: size 400
    /// gives a floor of 20, and a rating of 100 at speed 2000 of 4000 gives 50, so thermal is 50.
    /// EM is shield HP times 30, and cross-section is floored at 0.3.
    /// </summary>
    public static ShipSignature CalculateShipSignature(IWorld world, EntityId shipId, ShipClassStats classStats)
    {
        var shipEntity = world.GetEntity(shipId);
        double currentSpeed = ResolveCurrentSpeed(world, shipEntity, classStats);
        double effectiveMaxSpeed = classStats.Speed > 0 ? classStats.Speed : 0.0;
        double classSize = ResolveClassSize(world, shipEntity, classStats);
        double speedThermal = classSize > 0.0 ? classSize / 20.0 : 0.0;

        double thermal = speedThermal;
        if (classStats.TotalEnginePower > 0 && effectiveMaxSpeed > 0.0 && currentSpeed > 0.0)
        {
            thermal = Math.Max(speedThermal, classStats.ThermalSignature * (currentSpeed / effectiveMaxSpeed));
        }

        double shieldStrength = ResolveCurrentShieldStrength(shipEntity);
        double em = shieldStrength > 0.0 ? shieldStrength * 30.0 : 0.0;

        return new ShipSignature
        {
            Thermal = (float)thermal,
            EM = (float)em,
            CrossSection = (float)Math.Max(classStats.CrossSection, 0.3),
            EffectiveMaxSpeed = (float)effectiveMaxSpeed
        };
    }

    public static ColonySignature CalculateColonySignature(long populationCount)
    {
        // Population is scaled to millions and negatives are clamped to 0. For example, 2,500,000
        // gives 2.5, so thermal is 12.5 and EM is 125.
        double populationMillions = Math.Max(0.0, populationCount / 1_000_000.0);
        return new ColonySignature
        {
            Thermal = (float)(populationMillions * 5.0),
            EM = (float)(populationMillions * 50.0)
        };
    }

    public static bool AreEqual(in ShipSignature left, in ShipSignature right)
    {
        return NearlyEqual(left.Thermal, right.Thermal) &&
               NearlyEqual(left.EM, right.EM) &&
               NearlyEqual(left.CrossSection, right.CrossSection) &&
               NearlyEqual(left.EffectiveMaxSpeed, right.EffectiveMaxSpeed);
    }

    public static bool AreEqual(in ColonySignature left, in ColonySignature right)
    {
        return NearlyEqual(left.Thermal, right.Thermal) && NearlyEqual(left.EM, right.EM);
    }

    /// <summary>
    /// Uses the fleet's speed capped at the class maximum: a fleet speed of 5000 with a class speed
    /// of 3000 gives 3000, and a stopped fleet gives 0. A ship with no resolvable fleet or fleet
    /// component is treated as moving at its class maximum.
    /// </summary>
    private static double ResolveCurrentSpeed(IWorld world, IEntityRef? shipEntity, ShipClassStats classStats)
    {
        if (shipEntity != null && shipEntity.Has<ShipFleetRef>())
        {
            var fleetRef = shipEntity.Get<ShipFleetRef>();
            var fleetEntity = world.GetEntity(new EntityId(fleetRef.FleetEntityId));
            if (fleetEntity != null && fleetEntity.Has<Core.Components.FleetComponent>())
            {
                int movementSpeed = fleetEntity.Get<Core.Components.FleetComponent>().Speed;
                if (movementSpeed <= 0)
                {
                    return 0.0;
                }

                return classStats.Speed > 0.0
                    ? Math.Min(movementSpeed, classStats.Speed)
                    : movementSpeed;
            }
        }

        return classStats.Speed > 0 ? classStats.Speed : 0.0;
    }

    /// <summary>
    /// Prefers the ShipClass total size reached through the ship's own class reference, then
    /// FinalSizeHS, then cross-section floored at 0.3. A non-positive value at one step falls
    /// through to the next.
    /// </summary>
    private static double ResolveClassSize(IWorld world, IEntityRef? shipEntity, ShipClassStats classStats)
    {
        if (shipEntity != null && shipEntity.Has<ShipClassRef>())
        {
            var classRef = shipEntity.Get<ShipClassRef>();
            var classEntity = world.GetEntity(new EntityId(classRef.ClassEntityId));
            if (classEntity != null && classEntity.Has<ShipClass>())
            {
                double totalSize = classEntity.Get<ShipClass>().TotalSize;
                if (totalSize > 0.0)
                {
                    return totalSize;
                }
            }
        }

        if (classStats.FinalSizeHS > 0.0)
        {
            return classStats.FinalSizeHS;
        }

        return Math.Max(classStats.CrossSection, 0.3);
    }

    /// <summary>
    /// A ship without resources reads as unshielded, and negative shield HP is clamped to 0, so EM
    /// cannot go negative.
    /// </summary>
    private static double ResolveCurrentShieldStrength(IEntityRef? shipEntity)
    {
        if (shipEntity == null || !shipEntity.Has<ShipResources>())
        {
            return 0.0;
        }

        return Math.Max(0.0, shipEntity.Get<ShipResources>().ShieldHP);
    }

    /// <summary>
    /// Uses an absolute tolerance of 0.0001, so tiny recomputation differences count as equal.
    /// </summary>
    private static bool NearlyEqual(float left, float right)
    {
        return Math.Abs(left - right) <= 0.0001f;
    }
}

[RunOrder(-80)]
[RunPhase(SystemRunPhase.MovementUpdate)]
[ModSystem(SystemGroup.Universe)]
public sealed class SignatureCalculationSystem : ISystem
{
    public void Update(IWorld world, GameTime time)
    {
        world.ForEach<ShipClassRef, ShipSignature>((shipId, ref shipClassRef, ref signature) =>
        {
            var classEntity = world.GetEntity(new EntityId(shipClassRef.ClassEntityId));
            // A ship whose class entity is missing or has no stats keeps its previous signature
            // unchanged.
            if (classEntity == null || !classEntity.Has<ShipClassStats>())
            {
                return;
            }

            ShipSignature calculated = SignatureCalculationSupport.CalculateShipSignature(world, shipId, classEntity.Get<ShipClassStats>());
            // Assigning through the ref writes the component. Skipping the write when values match
            // within tolerance leaves the stored signature untouched.
            if (!SignatureCalculationSupport.AreEqual(signature, calculated))
            {
                signature = calculated;
            }
        });
    }
}

/*
 * Adds up the two force measures used for occupation. Ground strength is the unit count times
 * unit-class size, summed over formation elements stationed on a given body and not aboard a ship.
 * Fleet strength is the total size of each non-commercial ship in a race's fleets within one
 * system, scaled by TonsPerHullSize.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Colony.Systems;

/// <summary>
/// Helpers for aggregating ground strength on a body and non-commercial fleet strength by race/system.
/// </summary>
internal static class ForceCalculationSupport
{
    /// <summary>
    /// Converts a ship class TotalSize into tonnage, so a TotalSize of 2 counts as 100.
    /// </summary>
    private const double TonsPerHullSize = 50.0;

    internal static double GetGroundFormationStrength(IWorld world, int bodyId)
    {
        double totalStrength = 0;

        world.ForEach((EntityId formationId, ref GroundFormationElement element) =>
        {
            var formationEntity = world.GetEntity(element.FormationEntityId);
            if (formationEntity == null || !formationEntity.Has<GroundFormation>())
                return;

            var formation = formationEntity.Get<GroundFormation>();
            // Only formations whose population id equals the given body id and that have no
            // carrying ship are counted.
            if (formation.PopulationId != bodyId || formation.ShipEntityId != EntityId.Invalid)
                return;

            var unitClassEntity = world.GetEntity(element.UnitClassDefEntityId);
            if (unitClassEntity == null || !unitClassEntity.Has<Features.GroundCombat.Components.GroundUnitClassDef>())
                return;

            var unitClass = unitClassEntity.Get<Features.GroundCombat.Components.GroundUnitClassDef>();
            // Negative unit counts are clamped to zero, so 3 units of size 20 add 60 and -2 units
            // add nothing.
            totalStrength += Math.Max(0, element.UnitCount) * unitClass.Size;
        });

        return totalStrength;
    }

    internal static double GetMilitaryFleetStrength(IWorld world, long raceId, long systemId)
    {
        double totalStrength = 0;

        world.ForEach((EntityId fleetId, ref FleetComponent fleet) =>
        {
            if (fleet.RaceEntityId != raceId || fleet.SystemEntityId != systemId)
                return;

            // Every ShipFleetRef in the world is scanned once for each matching fleet, matched by
            // the fleet's numeric id.
            world.ForEach((EntityId shipId, ref ShipFleetRef fleetRef) =>
            {
                if (fleetRef.FleetEntityId != fleetId.Id)
                    return;

                var shipEntity = world.GetEntity(shipId);
                if (shipEntity == null || !shipEntity.Has<ShipClassRef>())
                    return;

                var classRef = shipEntity.Get<ShipClassRef>();
                // The class id is rebuilt from its numeric value before the lookup.
                var classEntity = world.GetEntity(new EntityId(classRef.ClassEntityId));
                if (classEntity == null || !classEntity.Has<ShipClass>())
                    return;

                var shipClass = classEntity.Get<ShipClass>();
                // Commercial hulls add no strength.
                if (shipClass.Commercial)
                    return;

                totalStrength += Math.Max(0.0, shipClass.TotalSize) * TonsPerHullSize;
            });
        });

        return totalStrength;
    }
}

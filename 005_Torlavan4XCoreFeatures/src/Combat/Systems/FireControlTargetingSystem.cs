/*
 * Gives open-fire fire controls that have no target the nearest enemy contact within range. Each
 * update builds a set of race pairs at war and groups hostile sensor contacts by the faction that
 * detected them. For every qualifying fire control, it matches the ship's race to one of those
 * groups. It reads weapon range from the component design's stats and position from the ship's
 * fleet. The chosen target is written back to the fire control entity.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Diplomacy.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Combat.Systems;

/// <summary>
/// Dedicated simulation-level system that auto-acquires fire control targets for
/// ships that are "Open Fire" but have no explicit target assigned.
/// The closest hostile contact within the fire control's range is chosen.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.Simulation)]
[RunOrder(-55)]
public sealed class FireControlTargetingSystem : ISystem
{
    public void Update(IWorld world, GameTime time)
    {
        // Build hostile pair lookup from diplomatic relations.
        var hostilePairs = new HashSet<(long viewer, long other)>();
        // Pairs are directional. A contact qualifies only if its (detecting faction, contact
        // faction) pair exactly matches a stored (viewer, other) pair.
        world.ForEach<DiplomaticRelation>((_, ref rel) =>
        {
            if (rel.DiplomaticStatus == DiplomaticStatus.War)
                hostilePairs.Add((rel.ViewerRaceId.Id, rel.OtherRaceId.Id));
        });

        if (hostilePairs.Count == 0)
            return;

        // Build: DetectingFactionId → list of (posX, posY, targetEntityId) for each live hostile contact.
        var contactsByDetector = new Dictionary<long, List<(double X, double Y, long TargetId)>>();
        world.ForEach<SensorContact>((_, ref contact) =>
        {
            // Contacts with no positive target id give nothing to lock onto.
            if (contact.TargetEntityId <= 0)
                return;

            if (!hostilePairs.Contains((contact.DetectingFactionId, contact.ContactFactionId)))
                return;

            if (!contactsByDetector.TryGetValue(contact.DetectingFactionId, out var list))
            {
                list = [];
                contactsByDetector[contact.DetectingFactionId] = list;
            }

            list.Add((contact.PositionX, contact.PositionY, contact.TargetEntityId));
        });

        if (contactsByDetector.Count == 0)
            return;

        world.ForEach<ShipFireControlInstance>((fcId, ref fc) =>
        {
            if (!fc.OpenFire)
                return;

            // Fire controls in a point defence mode are not given ship targets here.
            if (fc.PointDefenceMode > 0)
                return;

            // An existing target, whether set by hand or on an earlier tick, is kept; only empty
            // fire controls are filled.
            if (fc.TargetEntityId != EntityId.Invalid)
                return;

            // Resolve firing ship's faction.
            var shipEntity = world.GetEntity(fc.ShipEntityId);
            if (shipEntity is null || !shipEntity.Has<ShipInstance>())
                return;

            // The ship's race entity id serves as the detecting-faction key, so only contacts
            // found by that race's sensors are candidates.
            var factionId = shipEntity.Get<ShipInstance>().RaceEntityId;
            if (!contactsByDetector.TryGetValue(factionId, out var hostileContacts))
                return;

            if (hostileContacts.Count == 0)
                return;

            var fcRange = ResolveFireControlRange(world, fc.ComponentDesignEntityId);
            // A zero or negative range, including a design with neither range stat, disables
            // auto-targeting.
            if (fcRange <= 0)
                return;

            if (!TryResolveShipPosition(world, fc.ShipEntityId, out double shipX, out double shipY))
                return;

            // Pick the closest hostile contact within range.
            long bestTargetId = 0;
            double bestDistSq = double.MaxValue;
            // Compares squared distances to avoid square roots, and the range boundary is
            // inclusive. Example: range 10, ship at (0,0), contact at (6,8): distSq 100 is not
            // above 100, so the contact qualifies. On a tie the earlier contact stays, since only
            // a strictly smaller distance replaces it.
            foreach (var (cx, cy, candidateTargetId) in hostileContacts)
            {
                var dx = cx - shipX;
                var dy = cy - shipY;
                var distSq = dx * dx + dy * dy;
                if (distSq > fcRange * fcRange)
                    continue;
                if (distSq < bestDistSq)
                {
                    bestDistSq = distSq;
                    bestTargetId = candidateTargetId;
                }
            }

            if (bestTargetId <= 0)
                return;

            // Mutate the local copy and Set it back on the fire control entity.
            fc.TargetEntityId = new EntityId(bestTargetId);
            var fcEntity = world.GetEntity(fcId);
            // Set stores the updated component on the entity; if the entity is missing, the write
            // is skipped.
            fcEntity?.Set(fc);
        });
    }

    /// <summary>Resolves the weapon range from the fire control component's design stats.</summary>
    private static double ResolveFireControlRange(IWorld world, EntityId designEntityId)
    {
        var designEntity = world.GetEntity(designEntityId);
        if (designEntity is null || !designEntity.Has<ComponentDesign>())
            return 0;

        var stats = ShipClassCalculator.ParseStatsJson(designEntity.Get<ComponentDesign>().StatsJson.ToString());
        // "range" takes priority over "max_range"; with neither present, 0 is returned and the
        // caller skips the fire control.
        return TryGetStat(stats, "range", out double range)
            ? range
            : TryGetStat(stats, "max_range", out double maxRange)
                ? maxRange
                : 0;
    }

    private static bool TryGetStat(
        IReadOnlyDictionary<string, double> stats,
        string key,
        out double value)
    {
        if (stats.TryGetValue(key, out value))
            return true;

        value = 0;
        return false;
    }

    /// <summary>Resolves the firing ship's position via its fleet entity.</summary>
    private static bool TryResolveShipPosition(IWorld world, EntityId shipId, out double x, out double y)
    {
        // Outputs are zeroed first, so a failed lookup returns (0,0) together with false.
        x = 0;
        y = 0;

        var ship = world.GetEntity(shipId);
        if (ship is null || !ship.Has<ShipFleetRef>())
            return false;

        var fleetRef = ship.Get<ShipFleetRef>();
        // The fleet's X and Y are used as the ship's position, so every ship in one fleet measures
        // range from the same point.
        var fleetEntity = world.GetEntity(new EntityId(fleetRef.FleetEntityId));
        if (fleetEntity is null || !fleetEntity.Has<FleetComponent>())
            return false;

        var fleet = fleetEntity.Get<FleetComponent>();
        x = fleet.X;
        y = fleet.Y;
        return true;
    }
}

/*
 * Computes per-fleet summary statistics from the world in one call to Build and returns them keyed
 * by fleet entity ID. Build first groups ship IDs by their ShipFleetRef. It then makes separate
 * ForEach passes that fold internal components into per-ship HTK totals, and weapons plus fire
 * controls into per-ship offensive and point-defence ranges, all keyed by the raw ship ID. A final
 * loop walks each fleet's ships, skips missing or destroyed ones, sums resources, shields, HTK and
 * class capacities, takes range maxima, and writes a class composition string. Nothing is kept
 * between calls, so each call rebuilds every map.
 */
#nullable enable
using Torlavan.Api;
using Torlavan4X.Core.Features.CivilianShipping.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Systems;

/// <summary>
/// Snapshot helper that pre-computes per-fleet aggregate statistics.
/// </summary>
internal static class FleetAggregateBuilder
{
    /// <summary>
    /// Builds a dictionary of fleet ID → pre-computed aggregate stats.
    /// Performs four world passes: ships→fleets, internal components→HTK,
    /// weapons→ranges and fire controls→point-defence ranges, then aggregates per fleet.
    /// </summary>
    public static Dictionary<long, FleetAggregateData> Build(
        IWorld world,
        Torlavan.Api.Data.IGameRegistry? registry)
    {
        // Step 1: Build shipsByFleet map — one pass over all ships that have a fleet ref
        var shipsByFleet = new Dictionary<long, List<EntityId>>();

        // A ship with a positive fleet ID goes into exactly one list, so a fleet appears in the
        // result only if at least one ship points to it. Destroyed ships are still grouped here
        // and are filtered out later.
        world.ForEach((EntityId shipId, ref ShipFleetRef fleetRef) =>
        {
            if (fleetRef.FleetEntityId <= 0) return; // skip ships without a fleet

            if (!shipsByFleet.TryGetValue(fleetRef.FleetEntityId, out var list))
            {
                list = new List<EntityId>();
                shipsByFleet[fleetRef.FleetEntityId] = list;
            }
            list.Add(shipId);
        });

        // Step 1.5: Build per-ship internal HTK and weapon/fire-control range maps in one pass
        var shipHtk = new Dictionary<long, (double Current, double Max)>();
        // Sums the internal components onto their owning ship ID, clamping negative values to zero
        // first. Example: components with CurrentHTK 3 and -1 and MaxHTK 4 and 2 give the ship (3,
        // 6).
        world.ForEach((EntityId _, ref ShipInternalComponentInstance comp) =>
        {
            long sid = comp.ShipEntityId.Id;
            if (!shipHtk.TryGetValue(sid, out var acc)) acc = (0, 0);
            shipHtk[sid] = (
                acc.Current + Math.Max(0, comp.CurrentHTK),
                acc.Max     + Math.Max(0, comp.MaxHTK)
            );
        });

        var shipWeaponRanges = new Dictionary<long, (double OffensiveRange, double PdRange)>();
        world.ForEach((EntityId _, ref ShipWeaponInstance weapon) =>
        {
            // Parse the component design's stats JSON and resolve the weapon range.
            // Missile launchers are skipped.
            long sid = weapon.ShipEntityId.Id;
            // The accumulator is read before the design checks. A weapon whose design entity is
            // missing or lacks ComponentDesign returns without writing, so the ship's entry stays
            // unchanged or absent.
            if (!shipWeaponRanges.TryGetValue(sid, out var acc)) acc = (0, 0);
            var designEntity = world.GetEntity(weapon.ComponentDesignEntityId);
            if (designEntity is null || !designEntity.Has<Features.ComponentDesigner.Components.ComponentDesign>())
                return;
            var design = designEntity.Get<Features.ComponentDesigner.Components.ComponentDesign>();
            string typeStr = design.ComponentType.ToString();
            if (string.Equals(typeStr, "missile_launcher", StringComparison.OrdinalIgnoreCase))
                return;
            var statsJson  = Features.ClassDesign.Calculations.ShipClassCalculator
                                .ParseStatsJson(design.StatsJson.ToString());
            double range   = ResolveWeaponRangeKm(typeStr, statsJson);
            // Only gauss and CIWS feed the point-defence maximum, and every other non-missile type
            // feeds the offensive maximum. Example: a ship with a 150,000 km beam and a 30,000 km
            // gauss ends at (150000, 30000).
            bool isPd      = string.Equals(typeStr, "gauss",   StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(typeStr, "ciws",    StringComparison.OrdinalIgnoreCase);
            if (isPd)
                shipWeaponRanges[sid] = (acc.OffensiveRange, Math.Max(acc.PdRange, range));
            else
                shipWeaponRanges[sid] = (Math.Max(acc.OffensiveRange, range), acc.PdRange);
        });

        // Runs after the weapon pass and only raises PdRange. A PointDefenceRange of 50,000 lifts
        // the example ship to (150000, 50000) and leaves its offensive range alone. A ship with
        // only fire controls gets an entry with offensive range 0.
        world.ForEach((EntityId _, ref ShipFireControlInstance fireControl) =>
        {
            long sid = fireControl.ShipEntityId.Id;
            if (!shipWeaponRanges.TryGetValue(sid, out var acc)) acc = (0, 0);
            shipWeaponRanges[sid] = (acc.OffensiveRange, Math.Max(acc.PdRange, fireControl.PointDefenceRange));
        });

        // Step 2: Aggregate over each fleet's ships
        var result = new Dictionary<long, FleetAggregateData>(shipsByFleet.Count);

        foreach (var (fleetId, shipIds) in shipsByFleet)
        {
            // Fields start at zero and CompositionJson starts at "[]", so a fleet whose listed
            // ships are all missing or destroyed still gets an entry, with ShipCount 0.
            var agg = new FleetAggregateData();
            // Per-ship-class aggregation for composition summary
            var classCounts = new Dictionary<long, int>();
            var classNames  = new Dictionary<long, string>();
            var classTonnage = new Dictionary<long, double>();
            var classHullAbbr = new Dictionary<long, string>();

            foreach (var shipId in shipIds)
            {
                var shipRef = world.GetEntity(shipId);
                if (shipRef is null) continue;

                // A ship without a ShipInstance is treated as alive and counted.
                bool destroyed = shipRef.Has<ShipInstance>() && shipRef.Get<ShipInstance>().Destroyed;
                if (destroyed) continue;
                agg.ShipCount++;
                if (shipRef.Has<CivilianShip>()) agg.CivilianShipCount++;
                if (shipRef.Has<JumpShock>())    agg.HasJumpShock = true;
                // AnyActiveSensors needs both the capability and the setting switched on. A ship
                // that has active sensors turned off does not set it.
                if (shipRef.Has<ShipSensorCapabilities>() &&
                    shipRef.Get<ShipSensorCapabilities>().HasActiveSensors &&
                    shipRef.Has<SensorSettings>() &&
                    shipRef.Get<SensorSettings>().ActiveSensorsOn)
                    agg.AnyActiveSensors = true;

                // ShipResources
                if (shipRef.Has<ShipResources>())
                {
                    var res = shipRef.Get<ShipResources>();
                    agg.TotalFuel += res.Fuel;
                    agg.TotalMsp  += res.MaintSupplyPoints;
                }

                // ShipShieldState
                if (shipRef.Has<ShipShieldState>())
                {
                    var shield = shipRef.Get<ShipShieldState>();
                    agg.TotalShield    += shield.CurrentStrength;
                    agg.TotalShieldCap += shield.MaxStrength;
                }

                // Class-level stats (tonnage, totals, composition)
                if (shipRef.Has<ShipClassRef>())
                {
                    long classId = shipRef.Get<ShipClassRef>().ClassEntityId;
                    // The class entity is looked up with generation 0. If it is not found, tonnage
                    // resolves to 0, no capacities are added and the name falls back to "Unknown".
                    var classRef = world.GetEntity(new EntityId(classId, 0));
                    double tonnage = ResolveShipClassTonnage(classRef);

                    if (classRef is not null && classRef.Has<Features.ClassDesign.Components.ShipClassStats>())
                    {
                        var cls = classRef.Get<Features.ClassDesign.Components.ShipClassStats>();
                        agg.TotalFuelCap += cls.FuelCapacity;
                        agg.TotalMspCap  += cls.MSPStored;
                    }

                    // Name and hull abbreviation are captured from the first live ship of each
                    // class, and later ships of that class only raise the count. The abbreviation
                    // stays empty when there is no registry, no ShipClass, or no hull match.
                    if (!classCounts.ContainsKey(classId))
                    {
                        classCounts[classId]  = 0;
                        classNames[classId]   = classRef is not null && classRef.Has<Features.ClassDesign.Components.ShipClass>()
                            ? classRef.Get<Features.ClassDesign.Components.ShipClass>().ClassName.ToString()
                            : "Unknown";
                        classHullAbbr[classId] = classRef is not null && classRef.Has<Features.ClassDesign.Components.ShipClass>() && registry is not null
                            ? Features.ClassDesign.Data.HullDescriptionRegistry
                                  .GetByAuroraId(registry, (int)classRef.Get<Features.ClassDesign.Components.ShipClass>().HullDescriptionId)
                                  ?.HullAbbr ?? string.Empty
                            : string.Empty;
                    }
                    classCounts[classId]++;
                    // Tonnage is stored per ship, not summed. A non-positive value keeps any
                    // earlier entry, and a class that never gets one is written with tonnage 0.
                    if (tonnage > 0) classTonnage[classId] = tonnage;
                }

                // Internal HTK and weapon/fire-control range from pre-built maps
                if (shipHtk.TryGetValue(shipId.Id, out var htk))
                {
                    agg.TotalInternalHtk    += htk.Current;
                    agg.TotalMaxInternalHtk += htk.Max;
                }
                // The fleet range is the largest of the per-ship maxima, not a sum.
                if (shipWeaponRanges.TryGetValue(shipId.Id, out var wr))
                {
                    agg.MaxOffensiveRangeKm = Math.Max(agg.MaxOffensiveRangeKm, wr.OffensiveRange);
                    agg.MaxPdRangeKm        = Math.Max(agg.MaxPdRangeKm,        wr.PdRange);
                }
            }

            // Serialize composition as JSON: [["ClassName",Count,Tonnage(,"HullAbbr")],...]
            if (classCounts.Count > 0)
            {
                var sb = new System.Text.StringBuilder("[");
                bool first = true;
                // Entries follow dictionary enumeration order. Example: two live ships of class
                // "Escort" at 60 HS with hull abbreviation "DD" produce [["Escort",2,3000,"DD"]].
                // Without an abbreviation the fourth element is left out.
                foreach (var (cid, count) in classCounts)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    string name = classNames.TryGetValue(cid, out var n) ? n : "Unknown";
                    // Tonnage is rounded to the nearest whole number, and Invariant formatting
                    // keeps the digits independent of the current culture.
                    long tonnage = classTonnage.TryGetValue(cid, out var t) ? (long)Math.Round(t) : 0;
                    classHullAbbr.TryGetValue(cid, out var hullAbbr);
                    if (!string.IsNullOrEmpty(hullAbbr))
                        sb.Append(FormattableString.Invariant($"[\"{name}\",{count},{tonnage},\"{hullAbbr}\"]"));
                    else
                        sb.Append(FormattableString.Invariant($"[\"{name}\",{count},{tonnage}]"));
                }
                sb.Append(']');
                agg.CompositionJson = sb.ToString();
            }

            result[fleetId] = agg;
        }

        return result;
    }

    /// <summary>
    /// Resolves the display range in km for a weapon component.
    /// Beam fire control instances return 0; all other types read stats["range_km"],
    /// falling back to stats["max_range_km"], then stats["base_range_km"].
    /// </summary>
    private static double ResolveWeaponRangeKm(string componentType, Dictionary<string, double> stats)
    {
        if (string.Equals(componentType, "beam_fire_control", StringComparison.OrdinalIgnoreCase))
            return 0;
        // A zero or negative value counts as missing and falls through to the next key. For
        // example, range_km 0 with max_range_km 80,000 returns 80,000, and no positive key at all
        // returns 0.
        if (stats.TryGetValue("range_km",       out double a) && a > 0) return a;
        if (stats.TryGetValue("max_range_km",   out double b) && b > 0) return b;
        if (stats.TryGetValue("base_range_km",  out double c) && c > 0) return c;
        return 0;
    }

    /// <summary>
    /// Returns ship tonnage from computed ship-class stats (final HS × 50),
    /// falling back to the class total size × 50.
    /// </summary>
    private static double ResolveShipClassTonnage(IEntityRef? classEntity)
    {
        if (classEntity is null)
            return 0;

        if (classEntity.Has<Features.ClassDesign.Components.ShipClassStats>())
        {
            var cls = classEntity.Get<Features.ClassDesign.Components.ShipClassStats>();
            // Example: FinalSizeHS 60 gives 3,000. A non-positive FinalSizeHS falls through to
            // ShipClass.TotalSize clamped at zero, and an entity with neither component yields 0.
            if (cls.FinalSizeHS > 0)
                return cls.FinalSizeHS * 50.0;
        }

        if (classEntity.Has<Features.ClassDesign.Components.ShipClass>())
            return Math.Max(0, classEntity.Get<Features.ClassDesign.Components.ShipClass>().TotalSize) * 50.0;

        return 0;
    }
}

/// <summary>Per-fleet aggregate statistics computed in FleetAggregateBuilder.</summary>
internal sealed class FleetAggregateData
{
    // Resources (summed over all ship instances)
    public double TotalFuel;
    /// <summary>
    /// Capacity totals come from each live ship's class stats, while current Fuel and Msp come from
    /// ShipResources, so the current and capacity totals can cover different sets of ships.
    /// </summary>
    public double TotalFuelCap;
    public double TotalMsp;
    public double TotalMspCap;

    // Defence
    public double TotalShield;
    public double TotalShieldCap;

    // Internal HTK (summed over all internal components across all ships)
    public double TotalInternalHtk;
    public double TotalMaxInternalHtk;

    // Weapon ranges (fleet-level maximum across all ships)
    public double MaxOffensiveRangeKm;  // non-point-defence weapons
    public double MaxPdRangeKm;         // gauss, CIWS, fire-control point defence

    // Flags
    public int     ShipCount;
    /// <summary>
    /// Both counts exclude destroyed and missing ships, and CivilianShipCount is always at most
    /// ShipCount.
    /// </summary>
    public int     CivilianShipCount;
    public bool    HasJumpShock;
    public bool    AnyActiveSensors;

    // Ship-class composition JSON: [["ClassName",Count,Tonnage(,"HullAbbr")],...]
    public string  CompositionJson = "[]";
}

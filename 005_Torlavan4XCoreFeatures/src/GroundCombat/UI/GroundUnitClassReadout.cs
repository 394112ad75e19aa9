/*
 * Builds a read-only property grid describing one ground unit class entity, and falls back to a
 * one-field prompt when the entity is missing or lacks a GroundUnitClassDef. BuildSections adds
 * sections in a fixed order: core stats, maintenance, one block per distinct component type, an
 * STO weapon block, capabilities, the non-combat flag, and then minerals with development cost.
 * The STO helpers read the weapon design entity's ComponentDesign, using its material costs and
 * its parsed stats JSON, and every missing value counts as zero. All numbers are formatted with
 * the invariant culture.
 */
using Torlavan.Api;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.GroundCombat.UI;

/// <summary>
/// Read-only formatter for selected ground unit class definitions.
/// </summary>
internal static class GroundUnitClassReadout
{
    /// <summary>
    /// Annual maintenance is the class cost times this factor, so a cost of 80 shows 10.
    /// </summary>
    private const float AnnualMaintenanceFactor = 0.125f;
    /// <summary>
    /// Multiplied directly by the active sensor range for "Max Range vs Missile", so a 1,000,000 km
    /// sensor shows 90,000 km.
    /// </summary>
    private const double MissileRangeFactorSquared = 0.09;

    /// <summary>
    /// These names are indexed in parallel with MineralDisplayIds and with the 11-slot arrays from
    /// ResolveMinerals, so all three must keep the same order; index 6 is the fallback mineral.
    /// </summary>
    public static readonly string[] MineralDisplayNames =
    [
        "Duranium", "Neutronium", "Corbomite", "Tritanium", "Boronide",
        "Mercassium", "Vendarite", "Sorium", "Uridium", "Corundium", "Gallicite"
    ];

    /// <summary>
    /// Each id is passed as mineralId together with the name at the same index.
    /// </summary>
    public static readonly string[] MineralDisplayIds =
    [
        "p4x.duranium", "p4x.neutronium", "p4x.corbomite", "p4x.tritanium",
        "p4x.boronide", "p4x.mercassium", "p4x.vendarite", "p4x.sorium",
        "p4x.uridium", "p4x.corundium", "p4x.gallicite"
    ];

    /// <summary>
    /// These private aliases return the same public arrays, so a reorder there changes the lookups
    /// here too.
    /// </summary>
    private static string[] MineralNames => MineralDisplayNames;
    private static string[] MineralIds => MineralDisplayIds;

    public static List<PropertySection> BuildSections(IWorld world, EntityId classId)
    {
        var classRef = world.GetEntity(classId);
        // A missing entity or a missing class definition produces a single wrapped prompt section
        // instead of any stats.
        if (classRef is null || !classRef.Has<GroundUnitClassDef>())
        {
            return PropertyGridBuilder.Create()
                .Section()
                    .Field("Class", "Select a unit class to view its details.", isWrapped: true)
                .Build();
        }

        // The ref readonly access avoids copying the struct, and the same reference is later
        // passed by in.
        ref readonly var unitClass = ref classRef.Get<GroundUnitClassDef>();
        // Either a linked weapon design or a positive range marks the class as STO; the flag
        // drives the fallback weapon block and how minerals are shown.
        bool isSto = unitClass.StoWeaponDesignEntityId != EntityId.Invalid
                  || unitClass.StoMaxWeaponRange > 0;

        // Core stats section
        var gridBuilder = PropertyGridBuilder.Create()
            .Section()
                .Field("Transport Size", $"{FormatSize(unitClass.Size)} tons")
                .Field("Cost", FormatCost(unitClass.Cost))
                .Field("Armour", FormatArmour(unitClass.ArmourStrengthMod))
                .Field("Hit Points", FormatArmour(unitClass.HitPoints));

        float annualMaintenance = unitClass.Cost * AnnualMaintenanceFactor;

        gridBuilder.Section()
            .Field("Annual Maintenance", FormatCost(annualMaintenance))
            .Field("Resupply Cost", FormatCost(unitClass.UnitSupplyCost));

        // Group components by type and count occurrences
        var componentCounts = new Dictionary<int, int>();
        // Four fixed component slots; ids of zero or below count as empty and are skipped.
        int[] componentIds =
        [
            unitClass.ComponentA,
            unitClass.ComponentB,
            unitClass.ComponentC,
            unitClass.ComponentD,
        ];

        foreach (int ct in componentIds)
        {
            if (ct <= 0)
                continue;
            // TryAdd stores 1 on first sight and later duplicates increment it, so slots [5, 5, 0,
            // 7] give {5: 2, 7: 1}.
            if (!componentCounts.TryAdd(ct, 1))
                componentCounts[ct]++;
        }

        // Each distinct component type gets one section, and the branches are tested in order, so
        // a type with HQ capacity never reaches the weapon or STO branches.
        foreach (var (hp, count) in componentCounts)
        {
            var ct = GroundCombatDataRegistry.GetComponentType(hp);
            // Duplicates are labelled with their count, for example "Rifle x2".
            string label = count > 1 ? $"{ct.Name} x{count}" : ct.Name;

            if (ct.HQMaxSize > 0)
            {
                gridBuilder.Section()
                    .Field(label, "")
                    .Field("HQ Capacity", ct.HQMaxSize.ToString(global::System.Globalization.CultureInfo.InvariantCulture), mono: true);
            }
            else if (ct.GroundWeapon)
            {
                // Shots scale with the component count, while penetration and damage scale only
                // with the class weapon modifier; Pen 2 with modifier 1.5 shows "3".
                gridBuilder.Section()
                    .Field(label, "")
                    .Field("Shots", (ct.Shots * count).ToString(global::System.Globalization.CultureInfo.InvariantCulture), mono: true)
                    .Field("Penetration", FormatPen(ct.Pen * unitClass.WeaponStrengthMod), mono: true)
                    .Field("Damage", FormatPen(ct.Dmg * unitClass.WeaponStrengthMod), mono: true);
            }
            else if (ct.IsSto)
            {
                // The block is filled from the class-level STO fields rather than from the
                // component, and the component label is not shown here.
                AppendStoWeaponBlock(gridBuilder, world, ToStoReadout(in unitClass));
            }
            else if (ct.ConstructionRate > 0)
            {
                // Construction, survey and decontamination rates show the per-component value and
                // are not multiplied by count, unlike shots and supply points.
                gridBuilder.Section()
                    .Field(label, "")
                    .Field("Construction", FormatStat(ct.ConstructionRate), mono: true);
            }
            else if (ct.LogisticsPoints > 0)
            {
                gridBuilder.Section()
                    .Field(label, "")
                    .Field("Supply Points", (ct.LogisticsPoints * count).ToString(global::System.Globalization.CultureInfo.InvariantCulture), mono: true);
            }
            else if (ct.GeosurveyRate > 0)
            {
                gridBuilder.Section()
                    .Field(label, "")
                    .Field("Geo Survey", FormatStat(ct.GeosurveyRate), mono: true);
            }
            else if (ct.XenoarchaeologyRate > 0)
            {
                gridBuilder.Section()
                    .Field(label, "")
                    .Field("Xenoarchaeology", FormatStat(ct.XenoarchaeologyRate), mono: true);
            }
            else if (ct.DecontaminationRate > 0)
            {
                gridBuilder.Section()
                    .Field(label, "")
                    .Field("Decontamination", FormatStat(ct.DecontaminationRate) + "%", mono: true);
            }
            else
            {
                gridBuilder.Section()
                    .Field(label, "");
            }
        }

        // The weapon block is added here only when the class has no counted components, so an STO
        // class without components still shows its weapon; any component at all skips this block.
        if (isSto && !componentCounts.Values.Any() && unitClass.StoMaxWeaponRange > 0)
        {
            AppendStoWeaponBlock(gridBuilder, world, ToStoReadout(in unitClass));
        }

        // Capabilities section
        var capabilityNames = GetCapabilityNames(world, classId);
        // Capabilities arrive already sorted, and each one is shown as its own "Yes" field in a
        // shared section.
        if (capabilityNames.Count > 0)
        {
            var section = gridBuilder.Section();
            foreach (var name in capabilityNames)
                section.Field(name, "Yes");
        }

        if (unitClass.NonCombat)
        {
            gridBuilder.Section()
                .Field("Non-Combat Class", "Yes");
        }

        // Minerals & Dev Cost section
        AppendMineralsAndDevCost(gridBuilder, world, in unitClass, isSto);

        return gridBuilder.Build();
    }

    /// <summary>
    /// Copies the seven STO fields into a flat readout, so AppendStoWeaponBlock needs no
    /// GroundUnitClassDef.
    /// </summary>
    private static StoWeaponReadout ToStoReadout(in GroundUnitClassDef unitClass) =>
        new(
            unitClass.StoWeaponDesignEntityId,
            unitClass.StoMaxWeaponRange,
            unitClass.StoMaxFireControlRange,
            unitClass.StoTrackingSpeed,
            unitClass.StoActiveSensorRange,
            unitClass.StoRechargeTime,
            unitClass.StoEccm);

    /// <summary>Flat snapshot of STO weapon fields the property grid needs.</summary>
    /// <param name="WeaponDesignId">ECS design component id for the STO weapon component, if any. Used to render the weapon name.</param>
    /// <param name="MaxWeaponRange">Maximum weapon range (km).</param>
    /// <param name="MaxFireControlRange">Maximum fire control range (km).</param>
    /// <param name="TrackingSpeed">Tracking speed in km/s.</param>
    /// <param name="ActiveSensorRange">Active sensor range (km).</param>
    /// <param name="RechargeTime">Recharge time in seconds. Shown only when &gt; 0.</param>
    /// <param name="Eccm">ECCM rating. Shown only when &gt; 0.</param>
    public readonly record struct StoWeaponReadout(
        EntityId WeaponDesignId,
        int MaxWeaponRange,
        int MaxFireControlRange,
        int TrackingSpeed,
        int ActiveSensorRange,
        int RechargeTime,
        int Eccm);

    /// <summary>Resolved per-shot combat stats for a single STO weapon design, read once at the
    /// top of <see cref="AppendStoWeaponBlock"/>.</summary>
    private readonly record struct WeaponCombatStats(double Damage, double RateOfFire, double RangeModifier, int Shots);

    /// <summary>Appends the STO weapon block (name + weapon field set) into the builder.</summary>
    public static void AppendStoWeaponBlock(PropertyGridBuilder builder, IWorld world, StoWeaponReadout sto)
    {
        // With an invalid or unresolved design id, the name falls back to "STO Weapon" and every
        // stat reads zero.
        string weaponName = ResolveWeaponName(world, sto.WeaponDesignId);
        var weaponStats = ResolveWeaponCombatStats(world, sto.WeaponDesignId);

        builder.Section()
            .Field("STO Weapon", weaponName);

        var mapRoom = builder.Section();

        mapRoom.Field("Range", FormatKm(sto.MaxWeaponRange) + " km", mono: true);
        mapRoom.Field("Tracking", FormatKm(sto.TrackingSpeed) + " km/s", mono: true);
        // The field shows base damage over damage at maximum range; damage 12 with a range
        // modifier of 10,000 at 30,000 km shows "12 / 4".
        int damageAtMax = ComputeDamageAtRange(weaponStats.Damage, weaponStats.RangeModifier, sto.MaxWeaponRange);
        mapRoom.Field("Damage", $"{FormatStat(weaponStats.Damage)} / {damageAtMax}", mono: true);
        // Shots show at least 1, even when the stats lack a shots entry.
        mapRoom.Field("Shots", Math.Max(1, weaponStats.Shots).ToString(System.Globalization.CultureInfo.InvariantCulture), mono: true);
        mapRoom.Field("Rate of Fire", FormatStat(weaponStats.RateOfFire), mono: true);

        // A weapon range of 30,000 km against a fire control range of 60,000 km gives a ratio of
        // 0.5 and so 50%; a weapon range at or beyond fire control range gives 0%.
        double chanceToHit = ComputeChanceToHitAtMaxRange(sto.MaxWeaponRange, sto.MaxFireControlRange);
        mapRoom.Field("Max Fire Control Range", FormatKm(sto.MaxFireControlRange) + " km", mono: true);
        mapRoom.Field("Chance to Hit at Max Range",
            chanceToHit.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + "%", mono: true);

        double maxMissileRange = sto.ActiveSensorRange * MissileRangeFactorSquared;
        mapRoom.Field("Max Sensor Range", FormatKm(sto.ActiveSensorRange) + " km", mono: true);
        mapRoom.Field("Max Range vs Missile",
            FormatKm((int)double.Round(maxMissileRange)) + " km", mono: true);

        // ECCM and recharge lines appear only for positive values.
        if (sto.Eccm > 0)
            mapRoom.Field("ECCM", "ECCM-" + sto.Eccm.ToString(System.Globalization.CultureInfo.InvariantCulture), mono: true);

        if (sto.RechargeTime > 0)
            mapRoom.Field("Recharge", sto.RechargeTime.ToString(System.Globalization.CultureInfo.InvariantCulture) + " s", mono: true);
    }

    /// <summary>
    /// Writes one mineral section ending with the development cost; STO classes list their weapon
    /// design's minerals, and all other classes list their cost as a single mineral.
    /// </summary>
    private static void AppendMineralsAndDevCost(
        PropertyGridBuilder builder,
        IWorld world,
        in GroundUnitClassDef unitClass,
        bool isSto)
    {
        var section = builder.Section();

        if (isSto)
        {
            var weaponMinerals = ResolveMinerals(world, unitClass.StoWeaponDesignEntityId);
            bool anyNonZero = false;

            // The loop runs over 11 entries, matching the length of the name, id and
            // ResolveMinerals arrays.
            for (int i = 0; i < 11; i++)
            {
                if (weaponMinerals[i] > 0)
                {
                    section.Field(MineralNames[i], FormatMineralValue(weaponMinerals[i]),
                        mineralId: MineralIds[i]);
                    anyNonZero = true;
                }
            }

            // When the design yields no positive mineral, the class cost is shown as Vendarite, as
            // it is for non-STO classes.
            if (!anyNonZero)
            {
                // Fall back to Vendarite (index 6)
                section.Field(MineralNames[6], FormatMineralValue(unitClass.Cost),
                    mineralId: MineralIds[6]);
            }
        }
        else
        {
            section.Field(MineralNames[6], FormatMineralValue(unitClass.Cost),
                mineralId: MineralIds[6]);
        }

        // Development cost comes from the shared design support with the STO flag, and it is
        // narrowed to float only for display.
        double devCost = GroundUnitDesignSupport.ComputeDevelopmentCost(unitClass.Cost, isSto);
        section.Field("Development Cost", FormatStat((float)devCost));
    }

    private static List<string> GetCapabilityNames(IWorld world, EntityId classId)
    {
        var names = new List<string>();

        // Scans every GroundUnitCapability in the world and keeps those linked to this class; the
        // same capability linked twice appears twice.
        world.ForEach((EntityId _, ref GroundUnitCapability cap) =>
        {
            if (cap.UnitClassDefEntityId != classId) return;
            var capDef = GroundCombatDataRegistry.GetCapability(cap.CapabilityType);
            names.Add(capDef.Name);
        });

        // An ordinal case-insensitive sort keeps the display order independent of how the world
        // iterates.
        names.Sort(StringComparer.OrdinalIgnoreCase);
        return names;
    }

    /// <summary>Reads the design's STATS_JSON once and returns damage / rate_of_fire /
    /// range_modifier / shots. Returns defaults for any field that's missing.</summary>
    private static WeaponCombatStats ResolveWeaponCombatStats(IWorld world, EntityId weaponDesignId)
    {
        // Zeroed stats give a damage-at-range of 0 and a displayed shot count of 1.
        if (weaponDesignId == EntityId.Invalid)
            return new WeaponCombatStats(0, 0, 0, 0);

        var designRef = world.GetEntity(weaponDesignId);
        if (designRef is null || !designRef.Has<ComponentDesign>())
            return new WeaponCombatStats(0, 0, 0, 0);

        // The stats JSON is parsed once per call; Math.Round rounds to even, so a shots value of
        // 2.5 becomes 2.
        string statsJson = designRef.Get<ComponentDesign>().StatsJson.ToString();
        var stats = ShipClassCalculator.ParseStatsJson(statsJson);
        return new WeaponCombatStats(
            Damage: GetStat(stats, "damage"),
            RateOfFire: GetStat(stats, "rate_of_fire"),
            RangeModifier: GetStat(stats, "range_modifier"),
            Shots: (int)Math.Round(GetStat(stats, "shots")));
    }

    /// <summary>
    /// Returns a new 11-element array indexed like MineralDisplayNames, and it stays all zeros when
    /// the design cannot be resolved.
    /// </summary>
    public static unsafe double[] ResolveMinerals(IWorld world, EntityId weaponDesignId)
    {
        var result = new double[11];

        if (weaponDesignId == EntityId.Invalid)
            return result;

        var designRef = world.GetEntity(weaponDesignId);
        if (designRef is null || !designRef.Has<ComponentDesign>())
            return result;

        ref var design = ref designRef.Get<ComponentDesign>();

        // Copies the first 11 material costs through a pinned pointer, with no bounds check on the
        // source.
        fixed (double* src = design.MaterialCosts)
        {
            for (int i = 0; i < 11; i++)
                result[i] = src[i];
        }

        // The JSON is consulted only when all eleven costs are zero, so a single nonzero cost
        // suppresses the fallback.
        bool allZero = result.All(m => m == 0);

        if (allZero)
        {
            // Fallback: parse stats_json for mat_* keys
            var statsJson = design.StatsJson.ToString();
            var stats = ShipClassCalculator.ParseStatsJson(statsJson);
            // The keys follow the same mineral order as the display arrays, and a missing key
            // yields 0.
            string[] keys = ["mat_duranium", "mat_neutronium", "mat_corbomite", "mat_tritanium",
                             "mat_boronide", "mat_mercassium", "mat_vendarite", "mat_sorium",
                             "mat_uridium", "mat_corundium", "mat_gallicite"];
            for (int i = 0; i < 11; i++)
                result[i] = GetStat(stats, keys[i]);
        }

        return result;
    }

    /// <summary>
    /// The name comes from the trimmed metadata name, then the trimmed component name, then "STO
    /// Weapon"; names that are empty or whitespace-only are skipped.
    /// </summary>
    private static string ResolveWeaponName(IWorld world, EntityId weaponDesignId)
    {
        if (weaponDesignId == EntityId.Invalid)
            return "STO Weapon";

        var designRef = world.GetEntity(weaponDesignId);
        if (designRef is null)
            return "STO Weapon";

        if (designRef.Has<MetadataComponent>())
        {
            var name = designRef.Get<MetadataComponent>().Name.ToString().Trim();
            if (name.Length > 0)
                return name;
        }

        if (designRef.Has<ComponentDesign>())
        {
            var name = designRef.Get<ComponentDesign>().ComponentName.ToString().Trim();
            if (name.Length > 0)
                return name;
        }

        return "STO Weapon";
    }

    /// <summary>
    /// A missing key reads as 0, which every caller treats as "absent".
    /// </summary>
    private static double GetStat(
        IReadOnlyDictionary<string, double> stats, string key) =>
        stats.TryGetValue(key, out var v) ? v : 0;

    /// <summary>Falloff is <c>range / rangeModifier</c>, clamped to &gt;= 1.</summary>
    private static int ComputeDamageAtRange(double damage, double rangeModifier, int range)
    {
        // Without a positive modifier there is no falloff, and positive damage rounds to at least
        // 1, so 0.3 shows 1.
        if (rangeModifier <= 0)
            return damage > 0 ? Math.Max(1, (int)Math.Round(damage)) : 0;
        double rangeFactor = range / rangeModifier;
        // A range below the modifier clamps the factor to 1, so damage never exceeds its base
        // value.
        if (rangeFactor < 1.0) rangeFactor = 1.0;
        return damage > 0 ? (int)Math.Round(damage / rangeFactor) : 0;
    }

    /// <summary>Linear cliff between weapon and fire-control range.</summary>
    private static double ComputeChanceToHitAtMaxRange(int weaponRange, int fireControlRange)
    {
        // A fire control range of zero or below avoids division by zero and reports 0%.
        if (fireControlRange <= 0)
            return 0.0;
        double ratio = (double)weaponRange / fireControlRange;
        return Math.Max(0.0, 1.0 - ratio) * 100.0;
    }

    private static string FormatSize(double value) =>
        value.ToString("F0", global::System.Globalization.CultureInfo.InvariantCulture);

    private static string FormatCost(double value) =>
        value.ToString("0.##", global::System.Globalization.CultureInfo.InvariantCulture);

    private static string FormatArmour(double value) =>
        value.ToString("F0", global::System.Globalization.CultureInfo.InvariantCulture);

    private static string FormatPen(double value) =>
        value.ToString("0.#", global::System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Values of 1000 or more are grouped without decimals, so 12345.6 shows "12,346"; smaller
    /// values keep up to two decimals, so 12.5 shows "12.5".
    /// </summary>
    private static string FormatStat(double value) =>
        value >= 1000 ? value.ToString("N0", global::System.Globalization.CultureInfo.InvariantCulture)
                      : value.ToString("0.##", global::System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Kilometre values are grouped with commas and have no decimals, so 30000 shows "30,000".
    /// </summary>
    private static string FormatKm(int value) =>
        value.ToString("N0", global::System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Values of 100 or more keep one decimal, so 150 shows "150.0"; smaller values keep two, so
    /// 12.5 shows "12.50".
    /// </summary>
    public static string FormatMineralValue(double value) =>
        value >= 100 ? value.ToString("F1", global::System.Globalization.CultureInfo.InvariantCulture)
                     : value.ToString("F2", global::System.Globalization.CultureInfo.InvariantCulture);
}

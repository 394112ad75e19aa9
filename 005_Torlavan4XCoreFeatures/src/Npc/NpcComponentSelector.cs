/*
 * Picks one component design for each ship role from the ComponentDesign entities in the world. A
 * design qualifies only when its status is Available, its category id matches case-insensitively
 * and the chosen stat, parsed from its stats JSON, is positive. The public selectors are thin
 * wrappers that pass a category, a stat key and sometimes a filter to a few shared scans, which
 * keep the highest value, breaking ties by higher development_cost and otherwise by the first
 * design visited. No state is kept between calls; each call rescans the world and parses every
 * candidate's JSON again.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Torlavan.Api;
using Torlavan4X.Core.Features.ComponentDesigner.Components;

namespace Torlavan4X.Core.Features.Npc;

/// <summary>
/// Selects the best components from available designs for NPC ship designs.
/// </summary>
public sealed class NpcComponentSelector
{
    /// <summary>
    /// Result of selecting a component, including the design entity and resolved stats.
    /// </summary>
    public struct SelectionResult
    {
        public EntityId DesignEntityId;
        public string DesignName;
        public Dictionary<string, double> Stats;

        /// <summary>
        /// A selection that finds nothing returns default(SelectionResult), so callers can tell a
        /// real pick by a positive DesignEntityId.Id.
        /// </summary>
        public readonly bool IsValid => DesignEntityId.Id > 0;
    }

    /// <summary>
    /// Selects the engine with the highest engine power, optionally favouring commercial designs.
    /// </summary>
    public SelectionResult SelectEngine(IWorld world, bool commercial = false)
    {
        // With commercial set, commercial designs score engine_power × 1.1, so a commercial 100
        // (110) beats a non-commercial 105 without excluding military engines.
        return SelectBestByStat(world, "Core:Engines", "engine_power", commercial);
    }

    public SelectionResult SelectBeamWeapon(IWorld world)
    {
        // Only the Core:Lasers category is searched, ranked by damage.
        return SelectBestByComponentType(world, "Core:Lasers", "damage");
    }

    public SelectionResult SelectBeamFireControl(IWorld world)
    {
        // Beam and missile fire controls share one category and are split by resolution: a missing
        // or non-positive resolution counts as beam.
        return SelectBestByComponentType(world, "Core:FireControl",
            "range",
            stats => !IsMissileFireControl(stats));
    }

    public SelectionResult SelectMissileFireControl(IWorld world)
    {
        // The exact complement of the beam filter, so each fire-control design goes to exactly one
        // of the two roles.
        return SelectBestByComponentType(world, "Core:FireControl",
            "range",
            stats => IsMissileFireControl(stats));
    }

    public SelectionResult SelectMissileLauncher(IWorld world)
    {
        return SelectBestByComponentType(world, "Core:MissileLaunchers", "max_missile_size");
    }

    public SelectionResult SelectThermalSensor(IWorld world)
    {
        // Thermal and EM sensors share "Core:Sensors" and are told apart only by a
        // case-insensitive whole-word match on the component type or name.
        return SelectBestByComponentTypeAndName(world, "Core:Sensors",
            "sensor_strength", "thermal");
    }

    public SelectionResult SelectEMSensor(IWorld world)
    {
        // Same scan as the thermal selector; only the whole-word term differs.
        return SelectBestByComponentTypeAndName(world, "Core:Sensors",
            "sensor_strength", "em");
    }

    public SelectionResult SelectActiveSensor(IWorld world)
    {
        // No name match is used here: any sensor with a positive resolution or max_range_tons
        // counts as active.
        return SelectBestByComponentType(world, "Core:Sensors",
            "sensor_strength", stats => IsActiveSensor(stats));
    }

    public SelectionResult SelectGeoSurvey(IWorld world)
    {
        return SelectBestByComponentType(world, "Core:SurveySensors", "geo_survey_points");
    }

    public SelectionResult SelectGravSurvey(IWorld world)
    {
        return SelectBestByComponentType(world, "Core:SurveySensorsGrav", "grav_survey_points");
    }

    public SelectionResult SelectJumpStabilisation(IWorld world)
    {
        // Fewer days is better, so the lowest positive jump_stabilisation_days wins, and designs
        // lacking the stat are ignored.
        return SelectBestByMinStat(world, "Core:TransportIndustry", "jump_stabilisation_days");
    }

    /// <summary>
    /// Unlike SelectEngine, commercial status must match exactly rather than earning a bonus; the
    /// largest max_ship_size wins, with ties kept by the first design visited.
    /// </summary>
    public SelectionResult SelectJumpDrive(IWorld world, bool commercial)
    {
        SelectionResult best = default;
        double bestValue = -1;

        world.ForEach<ComponentDesign, ComponentDesignStatus>(
            (EntityId id, ref ComponentDesign design, ref ComponentDesignStatus status) =>
            {
                if (status.State != DesignState.Available)
                {
                    return;
                }

                if (!CategoryIdMatches(design.CategoryId.ToString(), "Core:JumpEngines"))
                {
                    return;
                }

                Dictionary<string, double> stats = ParseStats(design.StatsJson.ToString());
                double maxShipSize = GetStat(stats, "max_ship_size");
                if (maxShipSize <= 0)
                {
                    return;
                }

                // Flags are stored as numbers, and any value above 0.5 means true; a missing flag
                // reads as 0, so such designs count as military.
                bool isCommercial = GetStat(stats, "is_commercial") > 0.5;
                if (isCommercial != commercial)
                {
                    return;
                }

                if (maxShipSize > bestValue)
                {
                    bestValue = maxShipSize;
                    best = new SelectionResult
                    {
                        DesignEntityId = id,
                        DesignName = design.ComponentName.ToString(),
                        Stats = stats
                    };
                }
            });

        return best;
    }

    /// <summary>
    /// Several roles share Core:TransportIndustry and Core:BasicSystems and differ only in the stat
    /// key, so a design lacking the key reads 0 and is left out of that role.
    /// </summary>
    public SelectionResult SelectTerraforming(IWorld world)
    {
        return SelectBestByComponentType(world, "Core:TransportIndustry", "terraformer_rate");
    }

    public SelectionResult SelectColonistTransport(IWorld world)
    {
        return SelectBestByComponentType(world, "Core:TransportIndustry", "colonist_capacity");
    }

    public SelectionResult SelectBridge(IWorld world)
    {
        return SelectBestByComponentType(world, "Core:BasicSystems", "command_rating");
    }

    public SelectionResult SelectEngineering(IWorld world)
    {
        // Only designs flagged is_engineering qualify, and the one with the largest size_hs wins.
        return SelectBestByComponentType(world, "Core:BasicSystems",
            "size_hs", stats => GetStat(stats, "is_engineering") > 0.5);
    }

    public SelectionResult SelectCrewQuarters(IWorld world)
    {
        return SelectBestByComponentType(world, "Core:BasicSystems", "habitation_capacity");
    }

    public SelectionResult SelectFuelStorage(IWorld world)
    {
        return SelectBestByComponentType(world, "Core:BasicSystems", "fuel_capacity");
    }

    public SelectionResult SelectCargoHold(IWorld world)
    {
        return SelectBestByComponentType(world, "Core:TransportIndustry", "cargo_capacity");
    }

    public SelectionResult SelectTroopTransport(IWorld world)
    {
        return SelectBestByComponentType(world, "Core:PlanetaryCombat", "troop_capacity");
    }

    public SelectionResult SelectMagazine(IWorld world)
    {
        return SelectBestByComponentType(world, "Core:Magazine", "magazine_capacity");
    }

    /// <summary>
    /// Only this scan applies a commercial bonus, and the bonus affects ranking only; the stats
    /// returned are unchanged.
    /// </summary>
    private static SelectionResult SelectBestByStat(
        IWorld world,
        string categoryId,
        string statKey,
        bool preferCommercial = false)
    {
        SelectionResult best = default;
        double bestValue = -1;
        double bestDevCost = -1;

        world.ForEach<ComponentDesign, ComponentDesignStatus>(
            (EntityId id, ref ComponentDesign design, ref ComponentDesignStatus status) =>
            {
                if (status.State != DesignState.Available)
                {
                    return;
                }

                if (!CategoryIdMatches(design.CategoryId.ToString(), categoryId))
                {
                    return;
                }

                Dictionary<string, double> stats = ParseStats(design.StatsJson.ToString());
                double value = GetStat(stats, statKey);
                if (value <= 0)
                {
                    return;
                }

                // The boosted value is also the one compared in ties, so a commercial design beats
                // an equal-stat military one before development cost is consulted.
                if (preferCommercial && GetStat(stats, "is_commercial") > 0.5)
                {
                    value *= 1.1;
                }

                double devCost = GetStat(stats, "development_cost");
                // Higher development_cost breaks exact ties; a further tie keeps the design seen
                // first, since the comparison is strict.
                if (value > bestValue || (value == bestValue && devCost > bestDevCost))
                {
                    bestValue = value;
                    bestDevCost = devCost;
                    best = new SelectionResult
                    {
                        DesignEntityId = id,
                        DesignName = design.ComponentName.ToString(),
                        Stats = stats
                    };
                }
            });

        return best;
    }

    /// <summary>
    /// Adds a whole-word term filter on component type or name before the stat ranking shared with
    /// SelectBestByComponentType.
    /// </summary>
    private static SelectionResult SelectBestByComponentTypeAndName(
        IWorld world,
        string categoryId,
        string statKey,
        string? nameContains = null,
        Func<Dictionary<string, double>, bool>? extraFilter = null)
    {
        SelectionResult best = default;
        double bestValue = -1;
        double bestDevCost = -1;

        world.ForEach<ComponentDesign, ComponentDesignStatus>(
            (EntityId id, ref ComponentDesign design, ref ComponentDesignStatus status) =>
            {
                if (status.State != DesignState.Available)
                {
                    return;
                }

                if (!CategoryIdMatches(design.CategoryId.ToString(), categoryId))
                {
                    return;
                }

                if (nameContains is not null)
                {
                    string componentType = design.ComponentType.ToString();
                    string name = design.ComponentName.ToString();
                    // Matching is case-insensitive on both the component type and the display
                    // name; either one holding the term as a whole word is enough, so "em" matches
                    // "passive_em" and "EM Sensor EM1-5" but not "System".
                    string searchTerm = $"(?<![a-z]){Regex.Escape(nameContains)}(?![a-z])";
                    if (!Regex.IsMatch(componentType, searchTerm, RegexOptions.IgnoreCase)
                        && !Regex.IsMatch(name, searchTerm, RegexOptions.IgnoreCase))
                    {
                        return;
                    }
                }

                // Parsed only after the name filter, so designs rejected by name never have their
                // JSON read.
                Dictionary<string, double> stats = ParseStats(design.StatsJson.ToString());

                if (extraFilter is not null && !extraFilter(stats))
                {
                    return;
                }

                double value = GetStat(stats, statKey);
                if (value <= 0)
                {
                    return;
                }

                double devCost = GetStat(stats, "development_cost");
                if (value > bestValue || (value == bestValue && devCost > bestDevCost))
                {
                    bestValue = value;
                    bestDevCost = devCost;
                    best = new SelectionResult
                    {
                        DesignEntityId = id,
                        DesignName = design.ComponentName.ToString(),
                        Stats = stats
                    };
                }
            });

        return best;
    }

    /// <summary>
    /// Despite the name, designs are filtered by CategoryId, not by the ComponentType field; the
    /// optional filter runs before the stat check.
    /// </summary>
    private static SelectionResult SelectBestByComponentType(
        IWorld world,
        string categoryId,
        string statKey,
        Func<Dictionary<string, double>, bool>? extraFilter = null)
    {
        SelectionResult best = default;
        double bestValue = -1;
        double bestDevCost = -1;

        world.ForEach<ComponentDesign, ComponentDesignStatus>(
            (EntityId id, ref ComponentDesign design, ref ComponentDesignStatus status) =>
            {
                if (status.State != DesignState.Available)
                {
                    return;
                }

                if (!CategoryIdMatches(design.CategoryId.ToString(), categoryId))
                {
                    return;
                }

                Dictionary<string, double> stats = ParseStats(design.StatsJson.ToString());

                if (extraFilter is not null && !extraFilter(stats))
                {
                    return;
                }

                double value = GetStat(stats, statKey);
                if (value <= 0)
                {
                    return;
                }

                double devCost = GetStat(stats, "development_cost");
                if (value > bestValue || (value == bestValue && devCost > bestDevCost))
                {
                    bestValue = value;
                    bestDevCost = devCost;
                    best = new SelectionResult
                    {
                        DesignEntityId = id,
                        DesignName = design.ComponentName.ToString(),
                        Stats = stats
                    };
                }
            });

        return best;
    }

    private static SelectionResult SelectBestByMinStat(
        IWorld world,
        string categoryId,
        string statKey,
        Func<Dictionary<string, double>, bool>? extraFilter = null)
    {
        SelectionResult best = default;
        // Starting at double.MaxValue lets the first positive value always be taken.
        double bestValue = double.MaxValue;

        world.ForEach<ComponentDesign, ComponentDesignStatus>(
            (EntityId id, ref ComponentDesign design, ref ComponentDesignStatus status) =>
            {
                if (status.State != DesignState.Available)
                {
                    return;
                }

                if (!CategoryIdMatches(design.CategoryId.ToString(), categoryId))
                {
                    return;
                }

                Dictionary<string, double> stats = ParseStats(design.StatsJson.ToString());

                if (extraFilter is not null && !extraFilter(stats))
                {
                    return;
                }

                double value = GetStat(stats, statKey);
                if (value <= 0)
                {
                    return;
                }

                // Strict comparison keeps the first design seen among equal values; no
                // development-cost tie-break applies here.
                if (value < bestValue)
                {
                    bestValue = value;
                    best = new SelectionResult
                    {
                        DesignEntityId = id,
                        DesignName = design.ComponentName.ToString(),
                        Stats = stats
                    };
                }
            });

        return best;
    }

    /// <summary>
    /// Ordinal and case-insensitive, so "core:engines" matches "Core:Engines".
    /// </summary>
    private static bool CategoryIdMatches(string entityCategory, string targetCategory)
    {
        return string.Equals(entityCategory, targetCategory, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsThermalSensor(Dictionary<string, double> stats)
    {
        double resolution = GetStat(stats, "resolution");
        double range1000 = GetStat(stats, "range_1000");
        return range1000 > 0 && resolution <= 0;
    }

    private static bool IsEmSensor(Dictionary<string, double> stats)
    {
        double resolution = GetStat(stats, "resolution");
        double range1000 = GetStat(stats, "range_1000");
        return range1000 > 0 && resolution <= 0;
    }

    /// <summary>
    /// Either stat alone is enough; thermal or EM designs without both stats are excluded.
    /// </summary>
    private static bool IsActiveSensor(Dictionary<string, double> stats)
    {
        double resolution = GetStat(stats, "resolution");
        double maxRange = GetStat(stats, "max_range_tons");
        return resolution > 0 || maxRange > 0;
    }

    private static bool IsMissileFireControl(Dictionary<string, double> stats)
    {
        double resolution = GetStat(stats, "resolution");
        return resolution > 0;
    }

    /// <summary>
    /// A missing key reads as 0, which every scan treats as not qualifying, since values must be
    /// positive.
    /// </summary>
    internal static double GetStat(Dictionary<string, double> stats, string key)
    {
        return stats.TryGetValue(key, out double value) ? value : 0;
    }

    /// <summary>
    /// Stats JSON must be a flat object of numbers; any other value makes deserialization throw,
    /// and the design then gets an empty map and matches no positive-stat role.
    /// </summary>
    internal static Dictionary<string, double> ParseStats(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            // A literal JSON null yields null here, which is replaced by an empty map; a map
            // parsed here uses the default comparer, so keys must match case exactly.
            return JsonSerializer.Deserialize<Dictionary<string, double>>(json)
                ?? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, double>(
                StringComparer.OrdinalIgnoreCase);
        }
    }
}

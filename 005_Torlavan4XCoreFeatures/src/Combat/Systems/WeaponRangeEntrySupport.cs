/*
 * Builds the weapon-range entries for a ship class and packs them into a single delimited string.
 * GetWeaponRangeEntries classifies each component design of the class, using stat flags or
 * keywords in its type and category, and adds fire-control and beam entries that have a positive
 * range. It then adds one missile entry for each distinct ordnance design in the class's ordnance
 * template. The tests run in a fixed order and the first match wins, and missile launchers produce
 * no entry. EncodeWeaponRangeEntries turns the list into "kind~name~range~resolution" records
 * separated by '|'.
 */
using Torlavan.Api;
using Torlavan.Api.Network;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using System.Text;

namespace Torlavan4X.Core.Features.Combat.Systems;

internal static class WeaponRangeEntrySupport
{
    /// <summary>
    /// These kind strings are stored on each entry and form the first field of every encoded
    /// record.
    /// </summary>
    public static readonly string KindBeam = "beam";
    public static readonly string KindMissile = "missile";
    public static readonly string KindFireControl = "firecontrol";

    /// <summary>
    /// Returns an empty list when the class entity cannot be found. Component entries come first,
    /// followed by ordnance entries in template order.
    /// </summary>
    public static List<WeaponRangeEntryDto> GetWeaponRangeEntries(IWorld world, EntityId classEntityId)
    {
        List<WeaponRangeEntryDto> entries = new List<WeaponRangeEntryDto>();
        IEntityRef classEntity = world.GetEntity(classEntityId);
        if (classEntity == null)
        {
            return entries;
        }

        // Quantity is not read, so each design returned here yields at most one entry no matter
        // how many the class carries.
        List<(EntityId DesignId, ComponentDesign Design, int Quantity)> designs = ClassComponentRegistry.GetClassComponentDesigns(world, classEntityId);
        for (int i = 0; i < designs.Count; i++)
        {
            ComponentDesign design = designs[i].Design;
            Dictionary<string, double> stats = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString());
            AddDesignEntry(entries, design, stats);
        }

        if (classEntity.Has<ShipClassOrdnanceTemplate>())
        {
            ShipClassOrdnanceTemplate template = classEntity.Get<ShipClassOrdnanceTemplate>();
            // Tracks design handles already processed. Template slots that repeat the same
            // ordnance design therefore produce a single missile entry.
            HashSet<long> seen = new HashSet<long>();
            for (int i = 0; i < template.Count; i++)
            {
                // Skips slots that cannot be read and slots whose handle is zero or negative.
                if (!template.TryGetEntry(i, out int designHandle, out _) || designHandle <= 0)
                {
                    continue;
                }

                if (!seen.Add(designHandle))
                {
                    continue;
                }

                IEntityRef ordnanceEntity = world.GetEntity(new EntityId(designHandle, 0));
                if (ordnanceEntity == null || !ordnanceEntity.Has<OrdnanceDesign>())
                {
                    continue;
                }

                OrdnanceDesign ordnance = ordnanceEntity.Get<OrdnanceDesign>();
                // A negative TotalRange is clamped to 0 and then skipped, so only ordnance with a
                // positive range is listed.
                double rangeKm = Math.Max(0.0, ordnance.TotalRange);
                if (rangeKm <= 0.0)
                {
                    continue;
                }

                entries.Add(new WeaponRangeEntryDto
                {
                    Name = ResolveOrdnanceName(in ordnance, designHandle),
                    RangeKm = rangeKm,
                    Kind = KindMissile
                });
            }
        }

        return entries;
    }

    /// <summary>
    /// Returns an empty string for an empty list. Numbers are written with invariant culture and
    /// one decimal, so the separator is always '.'. For example, a fire-control entry named "FC|A"
    /// with range 1234.56 and resolution 20 encodes as "firecontrol~FC_A~1234.6~20.0".
    /// </summary>
    public static string EncodeWeaponRangeEntries(IReadOnlyList<WeaponRangeEntryDto> entries)
    {
        if (entries.Count == 0)
        {
            return "";
        }

        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < entries.Count; i++)
        {
            if (i > 0)
            {
                sb.Append('|');
            }

            WeaponRangeEntryDto entry = entries[i];
            sb.Append(entry.Kind);
            sb.Append('~');
            // Replacing '|' and '~' in names keeps exactly four fields per record. A null name
            // becomes an empty field.
            sb.Append((entry.Name ?? "").Replace('|', '_').Replace('~', '_'));
            sb.Append('~');
            sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F1}", entry.RangeKm));
            sb.Append('~');
            sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F1}", entry.Resolution));
        }

        return sb.ToString();
    }

    /// <summary>
    /// The order of the checks matters because a design can satisfy more than one. For example, a
    /// category "plasma missile launcher" matches IsMissileLauncher before IsBeamKeyword sees
    /// "plasma", so it is dropped rather than listed as a beam.
    /// </summary>
    private static void AddDesignEntry(List<WeaponRangeEntryDto> entries, ComponentDesign design, Dictionary<string, double> stats)
    {
        // Lowercasing both strings makes every keyword test case-insensitive.
        string typeLower = design.ComponentType.ToString().ToLowerInvariant();
        string catLower = design.CategoryId.ToString().ToLowerInvariant();

        if (IsMissileFireControl(typeLower, catLower, stats))
        {
            double rangeKm = ResolveRangeKm(stats);
            if (rangeKm <= 0.0)
            {
                return;
            }

            // Only missile fire-control entries set Resolution, taken from the "resolution" stat
            // and clamped to at least 0.
            entries.Add(new WeaponRangeEntryDto
            {
                Name = design.ComponentName.ToString(),
                RangeKm = rangeKm,
                Kind = KindFireControl,
                Resolution = Math.Max(0.0, GetStat(stats, "resolution"))
            });
            return;
        }

        if (IsDirectFireControl(typeLower, catLower, stats))
        {
            double rangeKm = ResolveRangeKm(stats);
            if (rangeKm <= 0.0)
            {
                return;
            }

            entries.Add(new WeaponRangeEntryDto
            {
                Name = design.ComponentName.ToString(),
                RangeKm = rangeKm,
                Kind = KindFireControl
            });
            return;
        }

        if (IsMissileLauncher(typeLower, catLower, stats))
        {
            // Missile launcher entries are omitted from the weapon-range list.
            return;
        }

        if (IsBeamWeapon(typeLower, catLower, stats))
        {
            double rangeKm = ResolveRangeKm(stats);
            if (rangeKm <= 0.0)
            {
                return;
            }

            entries.Add(new WeaponRangeEntryDto
            {
                Name = design.ComponentName.ToString(),
                RangeKm = rangeKm,
                Kind = KindBeam
            });
        }
    }

    /// <summary>
    /// Returns the first positive value among max_range, range, range_km and base_range_km. For
    /// example, {max_range: 0, range: 80000} gives 80000. A result of 0 means no usable range, and
    /// callers skip the design.
    /// </summary>
    private static double ResolveRangeKm(Dictionary<string, double> stats)
    {
        double maxRange = GetStat(stats, "max_range");
        if (maxRange > 0.0)
        {
            return maxRange;
        }

        double range = GetStat(stats, "range");
        if (range > 0.0)
        {
            return range;
        }

        double rangeKm = GetStat(stats, "range_km");
        if (rangeKm > 0.0)
        {
            return rangeKm;
        }

        double baseRangeKm = GetStat(stats, "base_range_km");
        if (baseRangeKm > 0.0)
        {
            return baseRangeKm;
        }

        return 0.0;
    }

    /// <summary>
    /// A flag stat above 0.5 counts as true. For the keyword route, all three words must appear in
    /// the same string, either type or category, not split across the two.
    /// </summary>
    private static bool IsMissileFireControl(string typeLower, string catLower, Dictionary<string, double> stats)
    {
        if (GetStat(stats, "is_missile_fire_control") > 0.5)
        {
            return true;
        }

        if (typeLower.Contains("missile") && typeLower.Contains("fire") && typeLower.Contains("control"))
        {
            return true;
        }

        return catLower.Contains("missile") && catLower.Contains("fire") && catLower.Contains("control");
    }

    /// <summary>
    /// Excluding "missile" keeps missile fire-control names out of this keyword match. The
    /// is_direct_fire_control flag bypasses that exclusion, but designs carrying both flags were
    /// already caught by the missile check.
    /// </summary>
    private static bool IsDirectFireControl(string typeLower, string catLower, Dictionary<string, double> stats)
    {
        if (GetStat(stats, "is_direct_fire_control") > 0.5)
        {
            return true;
        }

        if (typeLower.Contains("fire") && typeLower.Contains("control") && !typeLower.Contains("missile"))
        {
            return true;
        }

        return catLower.Contains("fire") && catLower.Contains("control") && !catLower.Contains("missile");
    }

    private static bool IsMissileLauncher(string typeLower, string catLower, Dictionary<string, double> stats)
    {
        if (GetStat(stats, "is_missile_launcher") > 0.5)
        {
            return true;
        }

        if (typeLower.Contains("missile") && typeLower.Contains("launcher"))
        {
            return true;
        }

        return catLower.Contains("missile") && catLower.Contains("launcher");
    }

    private static bool IsBeamWeapon(string typeLower, string catLower, Dictionary<string, double> stats)
    {
        if (GetStat(stats, "is_beam_weapon") > 0.5)
        {
            return true;
        }

        return IsBeamKeyword(typeLower) || IsBeamKeyword(catLower);
    }

    /// <summary>
    /// These are plain substring tests, so a keyword matches anywhere in the string. "particle"
    /// counts only when "beam" also appears.
    /// </summary>
    private static bool IsBeamKeyword(string lower)
    {
        return lower.Contains("laser") || (lower.Contains("particle") && lower.Contains("beam")) ||
               lower.Contains("meson") || lower.Contains("railgun") || lower.Contains("carronade") ||
               lower.Contains("plasma") || lower.Contains("hpm") || lower.Contains("high_power") || lower.Contains("gauss");
    }

    /// <summary>
    /// A blank or whitespace-only design name falls back to "Missile " plus the handle, for example
    /// "Missile 42".
    /// </summary>
    private static string ResolveOrdnanceName(in OrdnanceDesign ordnance, long designHandle)
    {
        string name = ordnance.DesignName.ToString().Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            return $"Missile {designHandle}";
        }

        return name;
    }

    /// <summary>
    /// A missing key reads as 0.0, which every flag test and range lookup treats as unset.
    /// </summary>
    private static double GetStat(Dictionary<string, double> stats, string key)
    {
        if (!stats.TryGetValue(key, out double value))
        {
            return 0.0;
        }

        return value;
    }
}

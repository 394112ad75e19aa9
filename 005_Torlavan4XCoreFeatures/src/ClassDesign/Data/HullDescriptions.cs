using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api.Data;

namespace Torlavan4X.Core.Features.ClassDesign.Data;

/// <summary>
/// A hull type for the class designer, describing one
/// HullDescriptionId / HullAbbr pair and its optional aliases.
/// </summary>
public sealed class HullDescription : IRegistryItem
{
    public string Id { get; set; } = string.Empty;
    public int HullDescriptionId { get; set; }
    public string Description { get; set; } = string.Empty;
    public string HullAbbr { get; set; } = string.Empty;
    /// <summary>
    /// Aliases is never filled by the catalogue and stays empty for every seeded hull.
    /// </summary>
    public string[] Aliases { get; set; } = Array.Empty<string>();

    /// <summary>Description followed by the hull abbreviation, e.g. "Frigate  FF".</summary>
    public string Combined => Description + "  " + HullAbbr;
}

/// <summary>
/// The class-design hull-type catalogue of combat, civilian and station hulls,
/// seeded as <see cref="HullDescription"/> records with ids
/// <c>Core:Hull_{HullDescriptionId}</c>.
/// </summary>
public static class HullCatalog
{
    /// <summary>
    /// The registry Id is derived from the numeric id. Example: 3 gives "Core:Hull_3".
    /// </summary>
    private static HullDescription Hull(int auroraId, string description, string abbr)
        => new()
        {
            Id = $"Core:Hull_{auroraId}",
            HullDescriptionId = auroraId,
            Description = description,
            HullAbbr = abbr
        };

    /// <summary>All seeded hull descriptions.</summary>
    public static readonly HullDescription[] Entries = new[]
    {
        Hull(1, "Escort", "ES"),
        Hull(3, "Frigate", "FF"),
        Hull(4, "Missile Frigate", "FFG"),
        Hull(5, "Destroyer", "DD"),
        Hull(6, "Missile Destroyer", "DDG"),
        Hull(7, "Light Cruiser", "CL"),
        Hull(8, "Heavy Cruiser", "CA"),
        Hull(9, "Battlecruiser", "BC"),
        Hull(10, "Battleship", "BB"),
        Hull(11, "Dreadnought", "DN"),
        Hull(14, "Patrol Craft", "PC"),
        Hull(16, "Scout", "SC"),
        Hull(18, "Escort Cruiser", "CLE"),
        Hull(19, "Destroyer Escort", "DE"),
        Hull(20, "Escort Carrier", "CVE"),
        Hull(22, "Carrier", "CV"),
        Hull(23, "Light Carrier", "CVL"),
        Hull(25, "Cruiser", "CA"),
        Hull(26, "Patrol Cruiser", "CP"),
        Hull(28, "Survey Ship", "SS"),
        Hull(31, "Missile Cruiser", "CG"),
        Hull(32, "Jump Cruiser", "CJ"),
        Hull(39, "Strike Cruiser", "CS"),
        Hull(68, "Gunboat", "GB"),
        Hull(80, "Fighter", "FTR"),
        Hull(89, "Missile Boat", "MB"),
        Hull(35, "Construction Ship", "JCS"),
        Hull(36, "Troop Transport", "TT"),
        Hull(38, "Fuel Harvester", "FH"),
        Hull(42, "Tanker", "TK"),
        Hull(43, "Terraformer", "TR"),
        Hull(52, "Orbital Miner", "OM"),
        Hull(53, "Salvager", "SV"),
        Hull(62, "Collier", "CO"),
        Hull(120, "Cargo Ship", "FT"),
        Hull(306, "Supply Ship", "SPL"),
        Hull(101, "Missile Defence Base", "MDB"),
        Hull(110, "Maintenance Base", "PMB"),
        Hull(126, "Beam Defence Base", "BDB"),
        Hull(150, "Orbital Habitat", "OH"),
        Hull(225, "Terraforming Station", "TS"),
        Hull(232, "Fuel Harvester Station", "FHS"),
        Hull(257, "Orbital Mining Station", "OMS")
    };

    /// <summary>
    /// Writes the seeded hull catalogue into the hull registry, skipping hulls
    /// whose HullDescriptionId is already defined.
    /// </summary>
    public static void EnsureSeeded(IRegistry<HullDescription> hulls)
    {
        // Matching is on HullDescriptionId rather than the string Id, so a hull already registered
        // under another Id with the same number blocks the seeded one.
        var existingIds = new HashSet<int>(hulls.GetAll().Select(h => h.HullDescriptionId));
        foreach (var hull in Entries)
        {
            // Add returns false for an id already present, so running this again adds nothing and
            // duplicates inside Entries are skipped too.
            if (existingIds.Add(hull.HullDescriptionId))
                hulls.Add(hull);
        }
    }
}

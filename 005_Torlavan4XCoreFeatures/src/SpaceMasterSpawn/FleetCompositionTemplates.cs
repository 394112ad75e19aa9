/*
 * Defines hostile ship designs (a name, a hull id and a list of components with counts) and fleet
 * mixes that list ships by class name plus a short code. A caller picks a mix with GetComposition,
 * then turns each listed class name into its design through GetClassTemplate. The names in the
 * mixes must match that lookup's strings exactly, or the ship quietly becomes a beam escort. Each
 * template property builds a new object on every read, so changes to one result never show up in a
 * later read.
 */
namespace Torlavan4X.Core.Features.SpaceMasterSpawn;

public static class FleetCompositionTemplates
{
    /// <summary>
    /// Each entry pairs a component name with how many to fit, so this design carries two engines
    /// and two launchers under one fire control.
    /// </summary>
    public static ShipClassTemplate MissileBoat => new(
        Name: "Hostile Missile Boat",
        HullDescriptionId: 89,
        Components: new[]
        {
            ("Bridge", 1),
            ("Engineering Section - Small", 1),
            ("Crew Quarters - Tiny", 1),
            ("Fuel Storage - Small", 1),
            ("Military Engine R1", 2),
            ("Missile Launcher Size-4", 2),
            ("Missile Fire Control R1", 1),
            ("Magazine - Small", 1),
            ("Active Sensor R1", 1)
        });

    public static ShipClassTemplate BeamEscort => new(
        Name: "Hostile Beam Escort",
        HullDescriptionId: 1,
        Components: new[]
        {
            ("Bridge", 1),
            ("Engineering Section - Small", 1),
            ("Crew Quarters - Tiny", 1),
            ("Fuel Storage - Small", 1),
            ("Military Engine R1", 2),
            ("10cm Laser R1", 3),
            ("Beam Fire Control R1", 2),
            ("Active Sensor R1", 1),
            ("Thermal Sensor R1", 1)
        });

    /// <summary>
    /// Unlike the other two designs, this one has a single engine and no weapons.
    /// </summary>
    public static ShipClassTemplate SensorPicket => new(
        Name: "Hostile Sensor Picket",
        HullDescriptionId: 16,
        Components: new[]
        {
            ("Bridge", 1),
            ("Engineering Section - Small", 1),
            ("Crew Quarters - Tiny", 1),
            ("Fuel Storage - Small", 1),
            ("Military Engine R1", 1),
            ("Active Sensor R1 - Large", 1),
            ("Thermal Sensor R1", 1),
            ("EM Sensor R1", 1)
        });

    /// <summary>
    /// Duplicate entries mean duplicate ships. For example, Balanced yields four ships (two beam
    /// escorts, one missile boat and one picket), while the picket mix yields three.
    /// </summary>
    public static FleetCompositionDef GetComposition(FleetComposition composition)
    {
        // Any value without its own arm, including an integer cast outside the enum, recurses once
        // into the Balanced arm, which always matches, so the recursion ends there.
        return composition switch
        {
            FleetComposition.Balanced => new FleetCompositionDef(
                "Balanced Fleet",
                new[]
                {
                    ("Hostile Beam Escort", "HBS"),
                    ("Hostile Beam Escort", "HBS"),
                    ("Hostile Missile Boat", "HMB"),
                    ("Hostile Sensor Picket", "HSP")
                }),

            FleetComposition.MissileHeavy => new FleetCompositionDef(
                "Missile Fleet",
                new[]
                {
                    ("Hostile Missile Boat", "HMB"),
                    ("Hostile Missile Boat", "HMB"),
                    ("Hostile Missile Boat", "HMB"),
                    ("Hostile Sensor Picket", "HSP")
                }),

            FleetComposition.BeamHeavy => new FleetCompositionDef(
                "Beam Fleet",
                new[]
                {
                    ("Hostile Beam Escort", "HBS"),
                    ("Hostile Beam Escort", "HBS"),
                    ("Hostile Beam Escort", "HBS"),
                    ("Hostile Sensor Picket", "HSP")
                }),

            FleetComposition.SensorPicket => new FleetCompositionDef(
                "Picket Fleet",
                new[]
                {
                    ("Hostile Sensor Picket", "HSP"),
                    ("Hostile Sensor Picket", "HSP"),
                    ("Hostile Beam Escort", "HBS")
                }),

            _ => GetComposition(FleetComposition.Balanced)
        };
    }

    /// <summary>
    /// Matching is exact and case-sensitive, and a null name also reaches the discard arm.
    /// </summary>
    public static ShipClassTemplate GetClassTemplate(string className)
    {
        return className switch
        {
            "Hostile Missile Boat" => MissileBoat,
            "Hostile Beam Escort" => BeamEscort,
            "Hostile Sensor Picket" => SensorPicket,
            // Fallback to beam escort for unknown classes
            _ => BeamEscort
        };
    }
}

namespace Torlavan4X.Core.Features.Ship.Data;

/// <summary>
/// Action category enum based on Aurora C# CategorisedActionType [Flags] enum.
/// Used for filtering visible destination types in the Manual Add Location dialog.
/// Each category represents a broad group of related actions.
/// </summary>
public enum ActionCategory
{
    /// <summary>System-to-system transit via jump gates.</summary>
    Movement = 0,

    /// <summary>Jump gate-based transit operations.</summary>
    Transit = 1,

    /// <summary>Geological/gravitational survey operations.</summary>
    Survey = 2,

    /// <summary>Cargo transfer operations (minerals, installations, colonists).</summary>
    Cargo = 3,

    /// <summary>Fuel/refuel/resupply operations.</summary>
    Fuel = 4,

    /// <summary>Ordnance loading/unloading (colony ↔ ship ordnance racks).</summary>
    Ordnance = 5,

    /// <summary>Fleet management (join, divide, deploy escorts).</summary>
    FleetManagement = 6,

    /// <summary>Colony-related operations (build deep space tracking station).</summary>
    Colony = 7,

    /// <summary>Combat sensor management (activate/deactivate EM sensors, transponders).</summary>
    CombatSensors = 8,

    /// <summary>Special operations (escort, tow, squadron management).</summary>
    Special = 9,
}

namespace Torlavan4X.Core.Features.Ship.Data;

/// <summary>
/// Destination filter category enum based on Aurora C# DestinationFilter.FilterCategory.
/// Each category represents a toggle switch in the DestinationFilterControl partial (S6.2.14).
/// </summary>
public enum DestinationFilterCategory
{
    /// <summary>Populations — F_POPULATION.</summary>
    Populations = 0,

    /// <summary>SystemBodies — F_BODIES.</summary>
    SystemBodies = 1,

    /// <summary>JumpPoints — F_JUMPPOINTS.</summary>
    JumpPoints = 2,

    /// <summary>Fleets — F_FLEETS.</summary>
    Fleets = 3,

    /// <summary>Waypoints — F_WAYPOINTS.</summary>
    Waypoints = 4,

    /// <summary>LagrangePoints — F_LAGRANGE.</summary>
    LagrangePoints = 5,

    /// <summary>MineralSites — F_DEPOSITS.</summary>
    MineralSites = 6,

    /// <summary>SurveyLocations — F_SURVEY.</summary>
    SurveyLocations = 7,

    /// <summary>Planets — F_PLANETS.</summary>
    Planets = 8,

    /// <summary>DwarfPlanets — F_DWARF.</summary>
    DwarfPlanets = 9,

    /// <summary>Moons — F_MOONS.</summary>
    Moons = 10,

    /// <summary>Comets — F_COMETS.</summary>
    Comets = 11,

    /// <summary>Asteroids — F_ASTEROIDS.</summary>
    Asteroids = 12,

    /// <summary>Contacts — F_CONTACTS.</summary>
    Contacts = 13,

    /// <summary>Civilians — F_CIVILIANS.</summary>
    Civilians = 14,

    /// <summary>Lifepods — F_LIFEPODS.</summary>
    Lifepods = 15,

    /// <summary>Wrecks — F_WRECKS.</summary>
    Wrecks = 16,

    /// <summary>ExcludeTP — F_THERMAL.</summary>
    ExcludeTP = 17,

    /// <summary>ExcludeSurveyed — F_SURVEYED.</summary>
    ExcludeSurveyed = 18,

    /// <summary>OrderFiltering — F_ORDERS.</summary>
    OrderFiltering = 19,
}

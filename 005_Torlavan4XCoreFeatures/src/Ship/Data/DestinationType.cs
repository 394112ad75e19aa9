namespace Torlavan4X.Core.Features.Ship.Data;

/// <summary>
/// Destination type enum based on Aurora C# DestinationType.
/// Used to classify movement destinations for filtering and display (S6.1).
/// </summary>
public enum DestinationType
{
    /// <summary>Jump point — F_JUMPPOINTS filter category.</summary>
    JumpPoint = 1,  // DestinationType.JP

    /// <summary>System body (planet, moon, star, asteroid) — F_BODIES filter category.</summary>
    SystemBody = 2,  // DestinationType.SystemBody

    /// <summary>Survey location — F_SURVEY filter category.</summary>
    SurveyLocation = 4,  // DestinationType.SurveyLoc

    /// <summary>Waypoint location — F_WAYPOINTS filter category.</summary>
    Waypoint = 5,  // DestinationType.Waypoint

    /// <summary>Contact location — F_CONTACTS filter category.</summary>
    Contact = 6,  // DestinationType.Contact

    /// <summary>Lifepod — F_LIFEPODS filter category.</summary>
    Lifepod = 7,  // DestinationType.Lifepod

    /// <summary>Wreck — F_WRECKS filter category.</summary>
    Wreck = 8,  // DestinationType.Wreck

    /// <summary>Fleet — F_FLEETS filter category.</summary>
    Fleet = 10,  // DestinationType.Fleet

    /// <summary>Lagrange point — F_LAGRANGE filter category.</summary>
    LagrangePoint = 12,  // DestinationType.LagrangePoint

    /// <summary>Mineral site / deposit — F_DEPOSITS filter category.</summary>
    MineralSite = 14,  // DestinationType.Deposit

    /// <summary>Population — F_POPULATION filter category.</summary>
    Population = 15,  // DestinationType.Population
}

using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

/// <summary>
/// The system map's display flags of a player. Every public field is a bool that the display panel
/// toggles by its field name, so a field of another type would break the reflection over them.
/// </summary>
[ModComponent("torlavan4x.core.map_display_settings")]
public struct MapDisplaySettingsComponent : IComponent
{
    // ── Body types ──
    public bool ShowPlanets;
    public bool ShowDwarfPlanets;
    public bool ShowMoons;
    public bool ShowAsteroids;
    public bool ShowComets;

    // ── Orbits ──
    public bool ShowStarOrbits;
    public bool ShowPlanetOrbits;
    public bool ShowDwarfOrbits;
    public bool ShowMoonOrbits;
    public bool ShowAsteroidOrbits;
    public bool ShowCometOrbits;
    public bool ShowSelectedOrbit;

    // ── Labels ──
    public bool ShowStarNames;
    public bool ShowPlanetNames;
    public bool ShowDwarfNames;
    public bool ShowMoonNames;
    public bool ShowAsteroidNames;
    public bool ShowCometNames;

    // ── Map elements ──
    public bool ShowColonies;
    public bool ShowJumpPoints;
    public bool ShowFleets;
    public bool ShowMassDriverPackets;
    public bool ShowWrecks;

    // ── Contacts and sensors ──
    public bool ShowActiveSensors;
    public bool ShowSensorRangeLabels;
    public bool ShowContactMarkers;
    public bool ShowStaleContacts;

    // ── Passive sensor ranges (signature strength) ──
    public bool ShowPassiveThermal10;
    public bool ShowPassiveThermal100;
    public bool ShowPassiveThermal1000;
    public bool ShowPassiveThermal10000;
    public bool ShowPassiveEM10;
    public bool ShowPassiveEM100;
    public bool ShowPassiveEM1000;
    public bool ShowPassiveEM10000;
    public bool ShowPassiveELINT10;
    public bool ShowPassiveELINT100;
    public bool ShowPassiveELINT1000;
    public bool ShowPassiveELINT10000;

    // ── Combat ──
    public bool ShowFireControlRange;
    public bool ShowWeaponRanges;
    public bool ShowWeaponRangeLabels;

    // ── Fleet movement ──
    public bool ShowMovementTail;
    public bool ShowFleetHeading;
    public bool ShowFleetOrders;
    public bool ShowWaypoints;

    // ── Survey ──
    public bool ShowGeoPoints;
    public bool ShowSurveyLocations;
    public bool ShowSurveyedBodies;
    public bool ShowCoordinates;
    public bool ShowMineralConc;

    // ── View behaviour ──
    public bool CentreOnSelected;
    public bool ShowNoOverlap;

    /// <summary>
    /// Bodies, their orbits and labels, the map elements and fleet waypoints are shown; every other
    /// overlay starts switched off.
    /// </summary>
    public static MapDisplaySettingsComponent Default() => new()
    {
        ShowPlanets = true,
        ShowDwarfPlanets = true,
        ShowMoons = true,
        ShowAsteroids = true,
        ShowComets = true,
        ShowStarOrbits = true,
        ShowPlanetOrbits = true,
        ShowDwarfOrbits = true,
        ShowMoonOrbits = true,
        ShowAsteroidOrbits = true,
        ShowCometOrbits = true,
        ShowSelectedOrbit = true,
        ShowStarNames = true,
        ShowPlanetNames = true,
        ShowDwarfNames = true,
        ShowMoonNames = true,
        ShowAsteroidNames = true,
        ShowCometNames = true,
        ShowColonies = true,
        ShowJumpPoints = true,
        ShowFleets = true,
        ShowMassDriverPackets = true,
        ShowWrecks = true,
        ShowWaypoints = true
    };
}

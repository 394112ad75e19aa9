/*
 * Carries the settings a caller fills in before race creation: names, environment tolerances,
 * personality values, starting flags, stockpiles, installation counts and theme ids. Each property
 * is mutable, and most numeric ones come with defaults.
 */
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Race;

/// <summary>
/// Display/bootstrap payload for race design.
/// </summary>
public sealed class RaceCreationRequest
{
    /// <summary>
    /// RaceName and ShortName default to empty, and RaceCreationService throws when either is
    /// blank, so callers must set both.
    /// </summary>
    public string RaceName { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string SpeciesName { get; set; } = "Human";
    public string HomeworldName { get; set; } = string.Empty;

    /// <summary>
    /// These are environmental tolerances. The temperature is in kelvin, and the default 287.15 K
    /// equals 14 °C.
    /// </summary>
    public double Gravity { get; set; } = 1d;
    public double GravityTolerance { get; set; } = 0.9d;
    public double IdealTemperatureKelvin { get; set; } = 287.15d;
    public double TemperatureTolerance { get; set; } = 22d;
    public double IdealOxygen { get; set; } = 0.2d;
    public double OxygenTolerance { get; set; } = 0.1d;
    public double MaxPressure { get; set; } = 4d;
    /// <summary>
    /// A default of 1 leaves each rate unchanged.
    /// </summary>
    public double ProductionModifier { get; set; } = 1d;
    public double GrowthModifier { get; set; } = 1d;
    public double ResearchModifier { get; set; } = 1d;
    public double DensityModifier { get; set; } = 1d;

    /// <summary>
    /// RaceCreationService copies these personality values one-to-one onto the species component.
    /// </summary>
    public double Determination { get; set; } = 47d;
    public double Diplomacy { get; set; } = 72d;
    public double Expansionism { get; set; } = 60d;
    public double Militancy { get; set; } = 27d;
    public double Trade { get; set; } = 41d;
    public double Translation { get; set; } = -12d;
    public double Xenophobia { get; set; } = 36d;
    public double OfficerGraduationAge { get; set; } = 21d;

    /// <summary>
    /// StartingLevel is stored on the race. TechnologyUnlockState later uses it to choose which
    /// initial technology set the race receives.
    /// </summary>
    public RaceStartingLevel StartingLevel { get; set; }
    public bool IsNPR { get; set; }
    public bool NeutralRace { get; set; }
    public bool AutoAssignTechPoints { get; set; }
    public bool HomeSystemGravSurveyed { get; set; }
    public bool HomeSystemGeoSurveyed { get; set; }
    public bool AutoDesignShipClasses { get; set; }
    public bool AutoDesignGroundForces { get; set; }

    /// <summary>
    /// This value must stay above zero, or validation throws. Fed to ConventionalStartCalculator,
    /// the default 500 gives 800 industry.
    /// </summary>
    public double PopulationMillions { get; set; } = 500d;
    /// <summary>
    /// Stockpiles default to zero, and RaceCreationService copies all four into the race's
    /// starting-resources component.
    /// </summary>
    public double TechPoints { get; set; }
    public double ShipBuildPoints { get; set; }
    public double FuelStockpile { get; set; }
    public double MspStockpile { get; set; }

    /// <summary>
    /// Installation counts default to zero.
    /// </summary>
    public int Shipyards { get; set; }
    public int ResearchFacilities { get; set; }
    public int ConventionalIndustry { get; set; }
    public int ConstructionFactories { get; set; }
    public int OrdnanceFactories { get; set; }
    public int FighterFactories { get; set; }
    public int Mines { get; set; }
    public int AutomatedMines { get; set; }
    public int FuelRefineries { get; set; }
    public int FinancialCentres { get; set; }
    public int MaintenanceFacilities { get; set; }
    public int GroundForceConstructionComplexes { get; set; }
    public int DeepSpaceTrackingStations { get; set; }
    public int MilitaryAcademies { get; set; }
    public int Infrastructure { get; set; }

    /// <summary>
    /// Theme ids default to empty.
    /// </summary>
    public string SystemThemeId { get; set; } = string.Empty;
    public string ClassThemeId { get; set; } = string.Empty;
    public string RankThemeId { get; set; } = string.Empty;
    public string NameThemeId { get; set; } = string.Empty;
}

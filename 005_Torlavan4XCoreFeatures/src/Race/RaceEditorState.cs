/*
 * Holds the mutable form state for creating a race: names, environmental ideals and tolerances,
 * modifiers, personality values, starting resources and flags, plus the pending settings and
 * completion callback carried along with it. SetConventional and RecomputeStartingLevel keep
 * StartingLevel consistent with the Conventional and NPR toggles. GetOrComputeInstallations caches
 * the set from StartingInstallationCalculator and fills zero stockpiles from it. No setter resets
 * that cache, so InvalidateCache has to be called after PopulationMillions, StartingLevel or IsNPR
 * change, or the old set keeps being returned.
 */
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Race;

public sealed class RaceEditorState
{
    // Spacefaring defaults.
    public const double SpacefaringDefaultTechPoints       = 160000.0;
    public const double SpacefaringDefaultShipBuildPoints  =  86100.0;

    public string RaceName { get; set; } = "Player Race";
    public string ShortName { get; set; } = "Player Race";
    public string SpeciesName { get; set; } = "Human";
    public string HomeworldName { get; set; } = "Earth";

    public double Gravity { get; set; } = 1.0;
    public double GravityTolerance { get; set; } = 0.9;
    public double TemperatureCelsius { get; set; } = 14.03;
    public double TemperatureToleranceCelsius { get; set; } = 24.0;
    public double Oxygen { get; set; } = 0.20;
    public double OxygenTolerance { get; set; } = 0.10;
    public double MaxPressure { get; set; } = 4.0;

    public double DensityModifier { get; set; } = 1.0;
    public double GrowthModifier { get; set; } = 1.0;
    public double ResearchModifier { get; set; } = 1.0;
    public double ProductionModifier { get; set; } = 1.0;

    public double Determination { get; set; } = 44.0;
    public double Diplomacy { get; set; } = 72.0;
    public double Expansionism { get; set; } = 60.0;
    public double Militancy { get; set; } = 27.0;
    public double Trade { get; set; } = 41.0;
    public double Translation { get; set; } = -12.0;
    public double Xenophobia { get; set; } = 36.0;
    public double OfficerGraduationAge { get; set; } = 21.0;

    public double PopulationMillions { get; set; } = 1000.0;
    public double TechPoints { get; set; } = SpacefaringDefaultTechPoints;
    public double ShipBuildPoints { get; set; } = SpacefaringDefaultShipBuildPoints;

    public string SystemThemeId { get; set; } = string.Empty;
    public string ClassThemeId { get; set; } = string.Empty;
    public string RankThemeId { get; set; } = string.Empty;
    public string NameThemeId { get; set; } = string.Empty;

    public GameSettingsComponent? PendingGameSettings { get; set; }

    public string? PendingScenarioId { get; set; }

    public System.Action<RaceCreationRequest>? OnRaceCompleted { get; set; }

    public RaceStartingLevel StartingLevel { get; set; }

    /// <summary>
    /// Derived from StartingLevel rather than stored, so it is true for both ConventionalPlayer and
    /// ConventionalNPR.
    /// </summary>
    public bool IsConventional =>
        StartingLevel is RaceStartingLevel.ConventionalPlayer or RaceStartingLevel.ConventionalNPR;

    // Called by the Conventional toggle. Off switches level to Spacefaring (default) and restores
    // build/tech defaults; on flips level based on the current NPR bit.
    public void SetConventional(bool isConventional)
    {
        // Turning Conventional off restores only the level and the two point defaults; stockpiles
        // and the options cleared in the on branch keep their current values.
        if (isConventional)
        {
            // Reads IsNPR, so with IsNPR already true this picks ConventionalNPR.
            StartingLevel    = IsNPR ? RaceStartingLevel.ConventionalNPR : RaceStartingLevel.ConventionalPlayer;
            TechPoints       = 0.0;
            ShipBuildPoints  = 0.0;
            // Fuel + MSP stockpiles are zeroed too, and the auto-design and survey options are forced off.
            FuelStockpile                 = 0.0;
            MspStockpile                  = 0.0;
            AutoDesignShipClasses         = false;
            HomeSystemGravSurveyed        = false;
            AutoDesignGroundForces        = false;
        }
        else
        {
            StartingLevel    = RaceStartingLevel.Spacefaring;
            TechPoints       = SpacefaringDefaultTechPoints;
            ShipBuildPoints  = SpacefaringDefaultShipBuildPoints;
        }
    }

    // Called by the NPR toggle. Conventional stays on but its level flips to the NPR variant.
    public void RecomputeStartingLevel()
    {
        // For a non-conventional level the NPR bit leaves StartingLevel alone; it still reaches
        // the calculator through IsNPR.
        if (IsConventional)
            StartingLevel = IsNPR ? RaceStartingLevel.ConventionalNPR : RaceStartingLevel.ConventionalPlayer;
    }

    public bool IsNPR { get; set; }
    public bool NeutralRace { get; set; }
    public bool AutoAssignTechPoints { get; set; }
    public bool HomeSystemGravSurveyed { get; set; }
    public bool HomeSystemGeoSurveyed { get; set; }
    public bool AutoDesignShipClasses { get; set; }
    public bool AutoDesignGroundForces { get; set; }

    public double FuelStockpile { get; set; }
    public double MspStockpile { get; set; }

    // Cache holds the last computed set until InvalidateCache is called.
    public StartingInstallationSet? CachedInstallations { get; set; }

    public StartingInstallationSet GetOrComputeInstallations()
    {
        if (CachedInstallations is not null) return CachedInstallations;
        // Passes the raw PopulationMillions; the level-based scaling in
        // StartingInstallationCalculator.ApplyPopulationModifier is not applied here.
        CachedInstallations = StartingInstallationCalculator.Calculate(PopulationMillions, StartingLevel, IsNPR);
        // Only an exactly zero stockpile is filled, and only when the set is computed, not on
        // cache hits. Example: a Spacefaring start with 1000 million population yields 800
        // construction factories, so a fuel value of 0 becomes 24,000,000, and an MSP value of 0
        // becomes 60,000 from 300 maintenance facilities. A value the user typed stays.
        if (FuelStockpile == 0.0 && CachedInstallations.FuelStockpile > 0.0)
            FuelStockpile = CachedInstallations.FuelStockpile;
        if (MspStockpile == 0.0 && CachedInstallations.MspStockpile > 0.0)
            MspStockpile = CachedInstallations.MspStockpile;
        return CachedInstallations;
    }

    /// <summary>
    /// Clears only the set; stockpiles filled from it are now non-zero, so the next computation
    /// will not overwrite them.
    /// </summary>
    public void InvalidateCache() => CachedInstallations = null;
}

/*
 * Holds a session's new-game settings as one flat component, registered under the mod id
 * "core.game_settings", with AuroraDefaults as its starting values. The fields are only numbers,
 * bools and a fixed-size string, so the struct is a plain value: a caller reads AuroraDefaults,
 * changes the fields it wants on its own copy and keeps that copy. Fields a caller does not set
 * keep the default values listed in the initializer below.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

/// <summary>
/// The game-creation settings of a session, held on one entity. The fields are the settings that
/// the Game Info screen edits (its GameInfoUiState); speeds, chances and the difficulty modifier
/// are percentages.
/// </summary>
[ModComponent("core.game_settings")]
public struct GameSettingsComponent : IComponent
{
    /// <summary>
    /// AuroraDefaults sets this cap to 1000.
    /// </summary>
    public int MaximumNumberOfSystems;
    /// <summary>
    /// A percentage chance; AuroraDefaults gives 50, so by default half of the rolls succeed.
    /// </summary>
    public double LocalSystemGenerationChance;
    public double LocalSystemGenerationSpread;
    /// <summary>
    /// AuroraDefaults gives 5; this is not one of the fields that the summary calls a percentage.
    /// </summary>
    public double ConstructionCycleTime;
    /// <summary>
    /// A percentage where 100, the AuroraDefaults value, is the unchanged baseline; 150 would be
    /// one and a half times that baseline.
    /// </summary>
    public double DifficultyModifier;
    /// <summary>
    /// A percentage: 100 is the normal speed, and 200 would be twice as fast.
    /// </summary>
    public double ResearchSpeed;
    public double TerraformingSpeed;
    public double SurveySpeed;
    public double RuinGenerationChance;
    public int MinimumCometsPerSystem;
    public double TruceCountdown;
    /// <summary>
    /// An int code that AuroraDefaults sets to 0; its other values are not defined here.
    /// </summary>
    public int DetectionMode;
    /// <summary>
    /// An int code that AuroraDefaults also sets to 0.
    /// </summary>
    public int SolDisaster;
    public bool AutoJumpGates;
    public bool CivilianShippingLinesActive;
    /// <summary>
    /// A fixed-size string; AuroraDefaults stores string.Empty cast to FixedString32.
    /// </summary>
    public FixedString32 SpacemasterPassword;
    /// <summary>
    /// AuroraDefaults gives 30 for this chance and for the next one.
    /// </summary>
    public double NPRGenerationChanceByPlayer;
    public double NPRGenerationChanceByNPR;
    public double MinorTransNewtonianNPRChance;
    public int HostilityModifier;
    public int StartingYear;
    public int NPRBaseExploredTransits;
    public int NPRRandomExploredTransits;
    public int NPRMaxStartSystems;
    /// <summary>
    /// AuroraDefaults gives 10 for this chance and for ConventionalNPRChance.
    /// </summary>
    public double PreIndustrialNPRChance;
    public double ConventionalNPRChance;
    public bool GenerateNewRacesAsNPRs;
    public bool AllowHumanNPRs;
    public bool GeneratePreIndustrialOnly;
    public bool GeneratePrecursors;
    public bool GenerateStarSwarm;
    /// <summary>
    /// The three Generate flags default to true, while their three Enhanced counterparts default to
    /// false.
    /// </summary>
    public bool GenerateInvaders;
    public bool EnhancedPrecursors;
    public bool EnhancedSwarm;
    public bool EnhancedInvaders;
    public bool GenerateRakhas;
    public bool GenerateAetherRaiders;
    public bool AncientRelics;
    public bool NPRsGeneratePrecursors;
    public bool NPRsGenerateStarSwarm;
    public bool NPRsGenerateAetherRifts;
    public bool NPRsEncounterRaiders;
    public bool UseKnownStars;
    public bool UseConstellationNames;
    public bool OrbitalMotion;
    public bool OrbitalMotionAst;
    public bool RealisticCommanderPromotions;
    public bool LimitedResearchAdministration;
    public bool InexperiencedFleetPenalties;
    public bool CommanderPoliticalBonuses;
    public bool NoMaintenanceRequired;
    public bool AllowCivilianMines;
    public bool AllowCivilianHarvesters;
    public bool TechFromConquest;
    public bool EccentricOrbits;
    public bool GasGiantEffects;
    public bool OneSecondSubPulse;
    public bool LimitedPlanetDistance;
    public bool UseThemeInKnownStars;
    /// <summary>
    /// AuroraDefaults gives 1 player race and 2 non-player races.
    /// </summary>
    public int NumberOfPlayerRaces;
    public int NumberOfNonPlayerRaces;
    public int MinimumSolJumpPoints;
    public double EarthMineralDeposits;
    /// <summary>
    /// AuroraDefaults gives 0 here and 25 for MaximumNPRDistance, so by default the minimum is
    /// below the maximum.
    /// </summary>
    public int MinimumNPRDistance;
    public int MaximumNPRDistance;
    /// <summary>
    /// AuroraDefaults gives 10, 25 and 40 for the swarm, raider and invader thresholds, so the
    /// thresholds rise in that order.
    /// </summary>
    public int PlayerKnownSystemsForSwarm;
    public int PlayerKnownSystemsForRaiders;
    public int PlayerKnownSystemsForInvaders;
    /// <summary>
    /// All four minimum RP values default to 0.
    /// </summary>
    public int MinimumPrecursorRP;
    public int MinimumSwarmRP;
    public int MinimumRaiderRP;
    public int MinimumInvaderRP;
    public bool CustomisedNPRs;
    public bool AddPlanetX;

    /// <summary>
    /// Aurora's standard new-game settings. Each read gives a fresh copy that the caller may change.
    /// </summary>
    public static GameSettingsComponent AuroraDefaults => new()
    {
        MaximumNumberOfSystems        = 1000,
        LocalSystemGenerationChance   = 50,
        LocalSystemGenerationSpread   = 15,
        ConstructionCycleTime         = 5,
        DifficultyModifier            = 100,
        ResearchSpeed                 = 100,
        TerraformingSpeed             = 100,
        SurveySpeed                   = 100,
        RuinGenerationChance          = 100,
        MinimumCometsPerSystem        = 0,
        TruceCountdown                = 0,
        DetectionMode                 = 0,
        SolDisaster                   = 0,
        AutoJumpGates                 = false,
        CivilianShippingLinesActive   = true,
        SpacemasterPassword           = (FixedString32)string.Empty,
        NPRGenerationChanceByPlayer   = 30,
        NPRGenerationChanceByNPR      = 30,
        MinorTransNewtonianNPRChance  = 10,
        HostilityModifier             = 0,
        StartingYear                  = 2050,
        NPRBaseExploredTransits       = 0,
        NPRRandomExploredTransits     = 0,
        NPRMaxStartSystems            = 0,
        PreIndustrialNPRChance        = 10,
        ConventionalNPRChance         = 10,
        GenerateNewRacesAsNPRs        = true,
        AllowHumanNPRs                = false,
        GeneratePreIndustrialOnly     = false,
        GeneratePrecursors            = true,
        GenerateStarSwarm             = true,
        GenerateInvaders              = true,
        EnhancedPrecursors            = false,
        EnhancedSwarm                 = false,
        EnhancedInvaders              = false,
        GenerateRakhas                = true,
        GenerateAetherRaiders         = true,
        AncientRelics                 = true,
        NPRsGeneratePrecursors        = true,
        NPRsGenerateStarSwarm         = true,
        NPRsGenerateAetherRifts       = true,
        NPRsEncounterRaiders          = true,
        UseKnownStars                 = false,
        UseConstellationNames         = false,
        OrbitalMotion                 = true,
        OrbitalMotionAst              = true,
        RealisticCommanderPromotions  = true,
        LimitedResearchAdministration = true,
        InexperiencedFleetPenalties   = true,
        CommanderPoliticalBonuses     = true,
        NoMaintenanceRequired         = false,
        AllowCivilianMines            = true,
        AllowCivilianHarvesters       = true,
        TechFromConquest              = true,
        EccentricOrbits               = true,
        GasGiantEffects               = true,
        OneSecondSubPulse             = false,
        LimitedPlanetDistance         = false,
        UseThemeInKnownStars          = false,
        NumberOfPlayerRaces           = 1,
        NumberOfNonPlayerRaces        = 2,
        MinimumSolJumpPoints          = 3,
        EarthMineralDeposits          = 100,
        MinimumNPRDistance            = 0,
        MaximumNPRDistance            = 25,
        PlayerKnownSystemsForSwarm    = 10,
        PlayerKnownSystemsForRaiders  = 25,
        PlayerKnownSystemsForInvaders = 40,
        MinimumPrecursorRP            = 0,
        MinimumSwarmRP                = 0,
        MinimumRaiderRP               = 0,
        MinimumInvaderRP              = 0,
        CustomisedNPRs                = false,
        AddPlanetX                    = false,
    };
}

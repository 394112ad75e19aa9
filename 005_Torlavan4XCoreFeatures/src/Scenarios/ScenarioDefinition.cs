/*
 * Plain serializable data describing a starting scenario. It is a registry item that bundles
 * generation settings, predefined bodies with optional environment overrides, orbit links, jump
 * points, mineral deposits, one faction with its species traits, colonies and starting ships.
 * Bodies, deposits and colonies refer to each other through string keys, not object references.
 * The only logic sits on the body environment, whose computed override flags carry JsonIgnore, so
 * they are derived on read and not written out.
 */
using System;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Shipyard.Components;
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Scenarios;

/// <summary>
/// Text fields default to empty strings, but IntroTagline, BaseScenarioId, PreviewImage,
/// Generation, Faction and every array except Aliases have no initializer. They stay null when a
/// scenario omits them, so readers must handle that case.
/// </summary>
public sealed class ScenarioDefinition : IRegistryItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string IntroTagline { get; set; }
    public string[] Aliases { get; set; } = Array.Empty<string>();
    public string Category { get; set; } = string.Empty;
    public string BaseScenarioId { get; set; }
    public string PreviewImage { get; set; }
    public int SortOrder { get; set; }
    public ScenarioAudience Audience { get; set; }
    public ScenarioGenerationSettings Generation { get; set; }
    public ScenarioInstance[] Instances { get; set; }
    public ScenarioOrbitLink[] Orbits { get; set; }
    public ScenarioJumpPoint[] JumpPoints { get; set; }
    public ScenarioMineralDeposit[] MineralDeposits { get; set; }
    public ScenarioFaction Faction { get; set; }
    public ScenarioColony[] Colonies { get; set; }
    public ScenarioIndustryReserves IndustryReserves { get; set; }
    public string[] ResearchedTechs { get; set; }
    public string[] StartingDesignNames { get; set; }
    public ScenarioShipClass[] ShipClasses { get; set; }
    public ScenarioStartingFleet[] StartingFleets { get; set; }
    public ScenarioHostileTestFleet[] HostileTestFleets { get; set; }
}

/// <summary>
/// When a scenario omits these fields, SystemCount is 1, the profile and layout ids name core
/// entries, Seed is 0 and SystemArchetypeId is empty.
/// </summary>
public sealed class ScenarioGenerationSettings
{
    // generation mode
    public ScenarioGenerationMode Mode { get; set; }

    // seed
    public long Seed { get; set; }

    // system count
    public int SystemCount { get; set; } = 1;

    // start system index
    public int StartSystemIndex { get; set; }

    // system gen profile id
    public string SystemProfileId { get; set; } = "core.standard";

    // mineral gen profile id
    public string MineralProfileId { get; set; } = "core.standard_rocky";

    // jump point gen profile id
    public string JumpPointProfileId { get; set; } = "core.standard";

    // new ruin creation chance
    public int NewRuinCreationChance { get; set; } = 20;

    // system archetype id
    public string SystemArchetypeId { get; set; } = string.Empty;

    // galaxy layout id
    public string GalaxyLayoutId { get; set; } = "core.spiral";
}

/// <summary>
/// BodyEnvironment has no initializer, so it is null unless the scenario supplies an environment
/// block for this body.
/// </summary>
public sealed class ScenarioInstance
{
    // body key
    public string Key { get; set; } = string.Empty;

    // blueprint id
    public string BlueprintId { get; set; } = string.Empty;

    // body environment
    public ScenarioBodyEnvironmentDefinition BodyEnvironment { get; set; }
}

/// <summary>
/// Every scalar is nullable, so an unset value can be told apart from an explicit zero or false.
/// Only fields that are actually set count as overrides.
/// </summary>
public sealed class ScenarioBodyEnvironmentDefinition
{
    public double? SurfaceGravity { get; set; }

    public double? SurfaceTemperature { get; set; }

    public double? BaseTemperature { get; set; }

    public double? Albedo { get; set; }

    public double? GHFactor { get; set; }

    public double? AGHFactor { get; set; }

    public double? HydroExtent { get; set; }

    public double? DustLevel { get; set; }

    public double? RadiationLevel { get; set; }

    public double? OxygenFraction { get; set; }

    public double? AtmosphericPressure { get; set; }

    public bool? TidalLocked { get; set; }

    public bool? FixedBody { get; set; }

    public int? TectonicActivity { get; set; }

    public double? MagneticField { get; set; }

    public double? DayLengthHours { get; set; }

    public double? AxialTilt { get; set; }

    /// <summary>
    /// Starts as an empty array, so HasAtmosphere reads false for a scenario that lists no gases.
    /// </summary>
    public ScenarioAtmosphereGasDefinition[] Atmosphere { get; set; } = Array.Empty<ScenarioAtmosphereGasDefinition>();

    /// <summary>
    /// True as soon as any one of the seventeen nullable scalars is set, even to a zero value:
    /// Albedo = 0.0 is not null, so this returns true. The gas list is checked separately by
    /// HasAtmosphere.
    /// </summary>
    [JsonIgnore]
    public bool HasEnvironmentOverrides =>
        SurfaceGravity != null ||
        SurfaceTemperature != null ||
        BaseTemperature != null ||
        Albedo != null ||
        GHFactor != null ||
        AGHFactor != null ||
        HydroExtent != null ||
        DustLevel != null ||
        RadiationLevel != null ||
        OxygenFraction != null ||
        AtmosphericPressure != null ||
        TidalLocked != null ||
        TectonicActivity != null ||
        MagneticField != null ||
        DayLengthHours != null ||
        AxialTilt != null ||
        FixedBody != null;

    [JsonIgnore]
    public bool HasAtmosphere => Atmosphere.Length > 0;

    /// <summary>
    /// A body with only a gas list, or with only one scalar set, still reports overrides. An
    /// environment with nothing set reports false.
    /// </summary>
    [JsonIgnore]
    public bool HasOverrides => HasEnvironmentOverrides || HasAtmosphere;
}

/// <summary>
/// Partial pressure and percentage are stored side by side, and nothing in this class derives one
/// from the other.
/// </summary>
public sealed class ScenarioAtmosphereGasDefinition
{
    // gas id
    public int GasId { get; set; }

    // partial pressure
    public double PartialPressureAtm { get; set; }

    // percentage
    public double Percentage { get; set; }

    // freeze out
    public bool FrozenOut { get; set; }
}

/// <summary>
/// Links two bodies by their string keys. Child and Parent default to empty strings rather than
/// null.
/// </summary>
public sealed class ScenarioOrbitLink
{
    // child
    public string Child { get; set; } = string.Empty;

    // parent
    public string Parent { get; set; } = string.Empty;
}

/// <summary>
/// The linked entity ids, gate strength and gate builder id are plain numbers that default to 0
/// when omitted.
/// </summary>
public sealed class ScenarioJumpPoint
{
    // system key
    public string System { get; set; } = string.Empty;
    public double X { get; set; }
    public double Y { get; set; }
    public double Distance { get; set; }
    public int Bearing { get; set; }
    public long LinkedSystemEntityId { get; set; }
    public long LinkedJumpPointEntityId { get; set; }
    public int JumpGateStrength { get; set; }
    public long JumpGateBuilderFactionId { get; set; }
}

/// <summary>
/// Names its body and resource by string id. Amount and Accessibility are doubles, and no range is
/// enforced here.
/// </summary>
public sealed class ScenarioMineralDeposit
{
    // body key
    public string Body { get; set; } = string.Empty;

    // resource stockpile id
    public string ResourceId { get; set; } = string.Empty;

    // amount
    public double Amount { get; set; }

    // accessibility
    public double Accessibility { get; set; }
}

/// <summary>
/// Omitted fields fall back to the keys "player" and "race", starting wealth 10000, and civilian
/// shipping enabled at a 0.2 tax rate. TerraformingRate and Species stay null unless set.
/// </summary>
public sealed class ScenarioFaction
{
    // player key
    public string PlayerKey { get; set; } = "player";

    // player name
    public string PlayerName { get; set; } = string.Empty;

    // race key
    public string RaceKey { get; set; } = "race";

    // race name
    public string RaceName { get; set; } = string.Empty;

    // race plural name
    public string RacePluralName { get; set; } = string.Empty;

    // starting level
    public RaceStartingLevel StartingLevel { get; set; }

    // leader count
    public int InitialLeaderCount { get; set; }

    // ship build points
    public double ShipBuildPoints { get; set; }

    // wealth
    public double InitialWealth { get; set; } = 10000;

    // Civilian Shipping Lines
    public bool CivilianShippingLinesActive { get; set; } = true;

    // CSL tax rate
    public double CivilianShippingTaxRate { get; set; } = 0.2;

    // terraforming rate
    public double? TerraformingRate { get; set; }

    // species
    public ScenarioSpeciesDefinition Species { get; set; }
}

/// <summary>
/// All traits are nullable, so a scenario can set any subset, and unset ones stay null rather than
/// zero. This class applies no bounds between related values such as MinGravity and MaxGravity.
/// </summary>
public sealed class ScenarioSpeciesDefinition
{
    // breathable gas
    public int? BreathableGasId { get; set; }

    // determination
    public double? Determination { get; set; }

    // max pres
    public double? MaxPressure { get; set; }

    // ideal Gravity
    public double? IdealGravity { get; set; }

    // gravity tolerance
    public double? GravityTolerance { get; set; }

    // min gravity
    public double? MinGravity { get; set; }

    // max gravity
    public double? MaxGravity { get; set; }

    // ideal temp
    public double? IdealTemperature { get; set; }

    // temp tolerance
    public double? TemperatureTolerance { get; set; }

    // ideal o2
    public double? IdealOxygen { get; set; }

    // militancy
    public double? Militancy { get; set; }

    // o2 tolerance
    public double? OxygenTolerance { get; set; }

    // growth mod
    public double? GrowthModifier { get; set; }

    // density mod
    public double? DensityModifier { get; set; }

    // research rate mod
    public double? ResearchRateModifier { get; set; }

    // production rate mod
    public double? ProductionRateModifier { get; set; }

    // xenophobia
    public double? Xenophobia { get; set; }

    // diplomacy
    public double? Diplomacy { get; set; }

    // expansionism
    public double? Expansionism { get; set; }

    // trade
    public double? Trade { get; set; }
}

/// <summary>
/// The shipyard and stockpile lists default to empty arrays, Industry stays null unless given, and
/// SeedReserves starts true.
/// </summary>
public sealed class ScenarioColony
{
    // body key
    public string Body { get; set; } = string.Empty;

    // population
    public long Population { get; set; }

    // colonist destination
    public int? ColonistDestination { get; set; }

    // shipyards
    public ScenarioColonyShipyard[] Shipyards { get; set; } = Array.Empty<ScenarioColonyShipyard>();

    // stockpiles
    public ScenarioColonyStockpile[] Stockpiles { get; set; } = Array.Empty<ScenarioColonyStockpile>();

    // industry
    public ScenarioColonyIndustry Industry { get; set; }

    // seed reserves
    public bool SeedReserves { get; set; } = true;
}

public sealed class ScenarioColonyStockpile
{
    // resource id
    public string ResourceId { get; set; } = string.Empty;

    // amount
    public double Amount { get; set; }

    // reserve
    public double Reserve { get; set; }
}

/// <summary>
/// When Slipways is omitted it defaults to 1, while Capacity defaults to 0.
/// </summary>
public sealed class ScenarioColonyShipyard
{
    // type
    public ShipyardType Type { get; set; }

    // capacity
    public int Capacity { get; set; }

    // slip way count
    public int Slipways { get; set; } = 1;
}

/// <summary>
/// The counts default to 0, while BpPerFactoryPerSecond defaults to 1.0, so an omitted rate is not
/// zero.
/// </summary>
public sealed class ScenarioColonyIndustry
{
    // factory count
    public int FactoryCount { get; set; }

    // build points per factory per second
    public double BpPerFactoryPerSecond { get; set; } = 1.0;

    // mine count
    public int MineCount { get; set; }

    // academy count
    public int AcademyCount { get; set; }

    // research lab count
    public int ResearchLabCount { get; set; }

    // terraforming installation count
    public int TerraformingInstallationCount { get; set; }
}

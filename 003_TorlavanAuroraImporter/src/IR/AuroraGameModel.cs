using System.Text.Json.Serialization;
namespace Torlavan.AuroraImporter.IR;

/// <summary>Canonical-shaped IR for a single Aurora 4x game snapshot.</summary>
public sealed class AuroraGameModel
{
    public const string CurrentIrVersion = "1.0";

    /// <summary>
    /// Written into every snapshot; a deserialized file without this field keeps the current
    /// version, not an empty string.
    /// </summary>
    public string IrVersion { get; set; } = CurrentIrVersion;

    /// <summary>
    /// Initialized so consumers can read meta fields without a null check, even on a model built by
    /// hand.
    /// </summary>
    public AuroraGameMeta Meta { get; set; } = new();

    /// <summary>
    /// Collections start empty so serialization writes [] instead of omitting them under the
    /// ignore-when-null option.
    /// </summary>
    public List<AuroraSystem> Systems { get; set; } = [];

    /// <summary>All planets/moons/belts across systems (<c>SystemBody</c> in Aurora).</summary>
    public List<AuroraSystemBody> Bodies { get; set; } = [];

    public List<AuroraJumpPoint> JumpPoints { get; set; } = [];

    public List<AuroraRace> Races { get; set; } = [];

    public List<AuroraPopulation> Populations { get; set; } = [];

    public List<AuroraRaceTechState> RaceTechs { get; set; } = [];

    public List<AuroraMineralDeposit> MineralDeposits { get; set; } = [];

    public AuroraStaleness Staleness { get; set; } = new();
}

/// <summary>Header sourced from the Aurora <c>Game</c> table (<c>GameTimeSeconds</c> = Aurora <c>GameTime</c>).</summary>
public sealed class AuroraGameMeta
{
    public int GameId { get; set; }

    public string? GameName { get; set; }

    /// <summary>Seconds since game epoch (Aurora column name <c>GameTime</c> on the <c>Game</c> row).</summary>
    public long GameTimeSeconds { get; set; }

    public int StartYear { get; set; }

    /// <summary>Derived: <c>StartYear + GameTimeSeconds / 31_557_600</c> when present.</summary>
    public double? GameYear { get; set; }

    public double? DifficultyModifier { get; set; }

    public int? ResearchSpeed { get; set; }

    public int? NumberOfSystems { get; set; }

    public int? DefaultRaceId { get; set; }

    /// <summary>Optional SHA-256 of the source database file.</summary>
    public string? SourceDbSha256 { get; set; }
}

/// <summary>Stable race identity for a staleness fingerprint.</summary>
public sealed class AuroraStaleRace
{
    public int RaceId { get; set; }

    public string? Name { get; set; }

    public int Ships { get; set; }
}

/// <summary>Star system geometry and optional FK to Aurora <c>Star</c>.</summary>
public sealed class AuroraSystem
{
    public int SystemId { get; set; }

    public int GameId { get; set; }

    public int? SystemNumber { get; set; }

    /// <summary>
    /// Nullable fields throughout distinguish a column absent from the source database from a
    /// genuine zero.
    /// </summary>
    public int? Stars { get; set; }

    public double? AbundanceModifier { get; set; }

    public bool? SolSystem { get; set; }

    /// <summary>Maps to canonical <c>SystemType</c>.</summary>
    public int? SystemTypeId { get; set; }

    public int? StarId { get; set; }

    /// <summary>Raw <c>Star.StarType</c>.</summary>
    public int? StarTypeId { get; set; }

    /// <summary>Raw <c>Star.Luminosity</c>.</summary>
    public double? Luminosity { get; set; }

    public string? StarName { get; set; }

    public double? GalacticX { get; set; }

    public double? GalacticY { get; set; }
}

/// <summary>Planet, moon, or asteroid belt view over Aurora <c>SystemBody</c>.</summary>
public sealed class AuroraSystemBody
{
    public int SystemBodyId { get; set; }

    public int SystemId { get; set; }

    public int GameId { get; set; }

    public string? Name { get; set; }

    public int? PlanetNumber { get; set; }

    public int? OrbitNumber { get; set; }

    public int? BodyClass { get; set; }

    /// <summary>Raw column <c>BodyType</c>.</summary>
    public int? BodyTypeId { get; set; }

    public double? Mass { get; set; }

    public double? Radius { get; set; }

    public double? OrbitalDistance { get; set; }

    public double? Eccentricity { get; set; }

    public double? Bearing { get; set; }

    /// <summary>Orbital eccentricity direction (separate from <see cref="Eccentricity"/> magnitude).</summary>
    public double? EccentricityDirection { get; set; }

    public double? OrbitalPeriodHours { get; set; }

    /// <summary>Parent body row id (self-link).</summary>
    public int? ParentBodyId { get; set; }

    /// <summary>Parent kind.</summary>
    public int? ParentBodyType { get; set; }

    public double? Xcor { get; set; }

    public double? Ycor { get; set; }
}

/// <summary>Inter-system jump point.</summary>
public sealed class AuroraJumpPoint
{
    /// <summary>Jump-point identity.</summary>
    public int JumpPointId { get; set; }

    public int GameId { get; set; }

    /// <summary>Source system FK.</summary>
    public int SystemId { get; set; }

    /// <summary>Id of the linked far-end jump point.</summary>
    public int WpLink { get; set; }

    /// <summary>Raw gate strength when present.</summary>
    public int? JumpGateStrength { get; set; }

    public int? JumpGateRaceId { get; set; }
}

/// <summary>Aurora race row with identity and optional economics/tech extensions.</summary>
public sealed class AuroraRace
{
    public int RaceId { get; set; }

    public int GameId { get; set; }

    public string? RaceName { get; set; }

    public bool IsNpr { get; set; }

    public int SpecialNprId { get; set; }

    public bool IsSpecialNpr { get; set; }

    /// <summary>Machine-readable special NPR flavor when classifiable.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SpecialNprType { get; set; }

    /// <summary>Wealth creation accumulator (<c>Race.WealthPoints</c>).</summary>
    public double? WealthPoints { get; set; }

    /// <summary>Scenario-time starting wealth (<c>Race.StartingWealth</c>).</summary>
    public double? StartingWealth { get; set; }

    public double? AnnualWealth { get; set; }

    /// <summary><c>Race.StartTechPoints</c> baseline.</summary>
    public double? StartTechPoints { get; set; }

    public int? GovTypeId { get; set; }

    /// <summary>Government type label; null if <c>GovTypeId</c> is null or unmapped.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GovTypeName { get; set; }

    public double? ConstructionProduction { get; set; }

    public double? MineProduction { get; set; }

    public double? Research { get; set; }

    public double? ShipBuilding { get; set; }

    public double? FuelProduction { get; set; }

    public double? OrdnanceProduction { get; set; }

    public double? FighterProduction { get; set; }

    public double? MspProduction { get; set; }

    public double? WealthCreationRate { get; set; }

    public double? EconomicProdModifier { get; set; }

    public double? TerraformingRate { get; set; }

    public double? ColonizationSkill { get; set; }
}

/// <summary>Colony or owned world slice (Aurora <c>Population</c> table).</summary>
public sealed class AuroraPopulation
{
    public int PopulationId { get; set; }

    public int GameId { get; set; }

    public int RaceId { get; set; }

    /// <summary>Denormalized <c>Population.SystemID</c>.</summary>
    public int? SystemId { get; set; }

    public int? SystemBodyId { get; set; }

    /// <summary>Colony name from <c>Population.PopName</c>.</summary>
    public string? PopName { get; set; }

    /// <summary>Colonist count from <c>Population.Population</c>.</summary>
    public double? Population { get; set; }

    /// <summary>Capital flag from <c>Population.Capital</c>.</summary>
    public bool Capital { get; set; }
}

/// <summary>Mineral stock on a specific deposit (<c>SystemBodyMinerals</c>).</summary>
public sealed class AuroraMineralDeposit
{
    /// <summary>
    /// Together with MineralId this identifies one deposit; SystemId is carried alongside for
    /// grouping without joining bodies.
    /// </summary>
    public int SystemBodyId { get; set; }

    public int SystemId { get; set; }

    public int MineralId { get; set; }

    /// <summary>Canonical Aurora name for <see cref="MineralId"/>, e.g. "Duranium"/"Neutronium"/"Corbomite"/"Tritanium".</summary>
    public string? MineralName { get; set; }

    public double? Amount { get; set; }

    /// <summary>
    /// Original values sit beside current ones so depletion can be measured as Amount against
    /// OriginalAmount.
    /// </summary>
    public double? OriginalAmount { get; set; }

    public double? Accessibility { get; set; }

    public double? OriginalAccessibility { get; set; }
}

/// <summary>One researched technology of a race (Aurora <c>FCT_RaceTech</c> joined to <c>FCT_TechSystem</c>).</summary>
public sealed class AuroraRaceTechState
{
    public int RaceId { get; set; }

    public int TechId { get; set; }

    public bool Obsolete { get; set; }

    public string? TechName { get; set; }
}

/// <summary>Whether the runtime tables of the source DB were unsaved when read, and which races show it.</summary>
public sealed class AuroraStaleness
{
    public bool IsStale { get; set; }

    public string? Reason { get; set; }

    public List<AuroraStaleRace> AffectedRaces { get; set; } = [];

    /// <summary>Seconds since the DB file was last written, when it could be read.</summary>
    public double? DbAgeSeconds { get; set; }

    public string? Advice { get; set; }
}

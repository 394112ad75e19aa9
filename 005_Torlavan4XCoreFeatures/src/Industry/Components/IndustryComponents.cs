/*
 * Defines two value components for colony entities. The first holds installation counts beside
 * stored capacity, mining and build-rate figures. The second carries a few counts and the
 * per-factory build-point rate used to seed a player colony's industry at startup. Neither has
 * logic, and the capacity figures are stored values, so any code that changes a count must also
 * refresh the matching figures or readers will see stale numbers.
 */
using System.Runtime.CompilerServices;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Race;

namespace Torlavan4X.Core.Features.Industry.Components;

/// <summary>
/// Per-colony industrial capacity. Attached to colony entity.
/// </summary>
[ModComponent("torlavan4x.core.colony_industry_capacity")]
public struct ColonyIndustryCapacityComponent : IComponent
{
    // Building counts
    public int FactoryCount;
    public int OrdnanceFactoryCount;
    public int FighterFactoryCount;
    public int FuelRefineryCount;
    public int MaintenanceFacilityCount;
    public int AutomatedMineCount;
    public int InfrastructureCount;
    public int ConventionalIndustryCount;
    public int SpaceportCount;
    public int CargoShuttleStationCount;
    public int OrdnanceTransferStationCount;
    public int MassDriverCount;
    public int TerraformingInstallationCount;
    public int GroundForceConstructionComplexCount;
    public int SectorCommandCount;
    public int NavalHQCount;
    public int TrackingStationCount;
    public int GeneticModificationCentreCount;
    public int CivilianMiningComplexCount;
    public int ExCivilianMiningComplexCount;
    public int RefuellingStationCount;

    public int MineCount;
    public int AcademyCount;
    public int ResearchLabCount;
    public int FinancialCentreCount;

    // Pre-computed capacities
    public double ConstructionCapacity;
    public double OrdnanceCapacity;
    public double FighterCapacity;
    public double RefineryCapacity;
    public double MspCapacity;
    public double GroundTrainingCapacity;

    public double MannedMiningModifier;
    public double AutomatedMiningModifier;

    /// <summary>
    /// Orbital and total mining rates are separate stored doubles; nothing here derives the total
    /// from the orbital figure.
    /// </summary>
    public double OrbitalMiningRate;
    public double TotalMiningRate;

    public double BpPerFactoryPerSecond;
}

/// <summary>
/// Temporary startup seed request for player-colony industry state.
/// </summary>
[ModComponent("torlavan4x.core.colony_startup_industry_seed_request")]
public struct ColonyStartupIndustrySeedRequestComponent : IComponent
{
    /// <summary>
    /// These fields share names and types with the capacity component, so a seed maps field for
    /// field onto it.
    /// </summary>
    public int FactoryCount;
    public int MineCount;
    public int AcademyCount;
    public int ResearchLabCount;
    public double BpPerFactoryPerSecond;
}

using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Npc.Data;

namespace Torlavan4X.Core.Features.Npc;

/// <summary>
/// OperationalGroupId names the group. ProgressionOrder and DeploymentZone are plain ints, not
/// typed as the enum below.
/// </summary>
[ModComponent("npc.fleet_assignment")]
public struct NpcFleetAssignmentComponent : IComponent
{
    public FixedString128 OperationalGroupId;
    public int ProgressionOrder;
    public int DeploymentZone;
    public int CurrentShipCount;
    public int TargetShipCount;
}

/// <summary>
/// Explicit values keep integer casts stable when members are added.
/// </summary>
public enum FleetDeploymentZone
{
    HomeSystem = 0,
    Patrol = 1,
    JumpPoints = 2,
    Exploration = 3,
    Frontier = 4,
    Reserve = 5
}

public struct NpcResolvedGroupEntry
{
    public FixedString128 GroupId;
    public int TargetCount;
    public int CurrentCount;
}

/// <summary>
/// The first Count elements of Entries are in use, capped at MaxGroups. The array is a reference,
/// so copying this struct shares it.
/// </summary>
public struct NpcResolvedOperationalGroupsComponent : IComponent
{
    public const int MaxGroups = 64;
    public int Count;
    public NpcResolvedGroupEntry[] Entries;
}

public struct NpcShipDesignCacheEntry
{
    public FixedString128 TemplateId;
    /// <summary>
    /// The ship class id is kept as a raw long, not an EntityId.
    /// </summary>
    public long ShipClassEntityId;
}

/// <summary>
/// Same layout as the resolved-groups component: Count used entries up to MaxEntries, held in a
/// shared array reference.
/// </summary>
public struct NpcShipDesignCacheComponent : IComponent
{
    public const int MaxEntries = 64;
    public int Count;
    public NpcShipDesignCacheEntry[] Entries;
}

[ModComponent("npc.design_philosophy")]
public struct NpcDesignPhilosophyComponent : IComponent
{
    public FixedString32 PhilosophyId;
    public int ProgressionType;
    public int PrimaryBeamPreference;
    public int AlternativeBeamPreference;
    public int PointDefencePreference;
    public int MissileStrategy;

    // Engine size per mission
    public int EngineSizeMilitary;
    public int EngineSizeCommercial;
    public int EngineSizeFac;
    public int EngineSizeFighter;
    public int EngineSizeSurvey;

    public float MilitaryEngineBoost;
    public float SurveyEngineBoost;

    // Warship bias
    public int WarshipHullSize;
    public int WarshipArmour;
    public int WarshipEngineeringProportion;
    public int WarshipEngineProportion;
    public int NumWarshipEngines;
    public float ArmourMultiplier;
    public float ShieldProportion;

    // Missile bias
    public int LauncherSize;
    public int LauncherDecoySize;
    public float LauncherAmmSize;
    public int NumSalvos;
    public int NumSalvosAmm;

    // Capability flags
    public bool UseJumpDrives;
    public bool UseCloak;
    public bool HybridCarriers;

    // Civilian fleet composition
    public int MaintenanceModules;
    public int TerraformModules;
    public int HarvesterModules;
    public int MiningModules;

    // Fleet facility
    public bool OrdnanceFactories;
    public bool FighterFactories;

    // Research/economy
    public int ResearchBonusYearOffset;
    public int ResearchBonusMultiplier;
    public int GroundForceDeploymentThemeId;
}

// =====================================================================
// BRAIN INTERFACES
// =====================================================================

public interface INpcBrainRegistry
{
    void Register<T>(T brain) where T : class;
    T Get<T>() where T : class;
}

public interface INpcCreationCallback
{
    void OnNpcCreated(EntityId raceEntity, IWorld world);
}

public interface INpcExplorationBrain
{
    void DecideExploration(EntityId raceEntity, IWorld world, GameTime time);
}

public interface INpcFleetBrain
{
    /// <summary>
    /// The in modifier passes the philosophy by read-only reference. That avoids copying this large
    /// struct, and brains cannot modify it.
    /// </summary>
    void AssignShipToFleet(EntityId shipEntity, EntityId raceEntity, in NpcDesignPhilosophyComponent philosophy, IWorld world);
    void IssueIdleFleetOrders(EntityId raceEntity, in NpcDesignPhilosophyComponent philosophy, IWorld world);
}

public interface INpcResearchBrain
{
    NpcResearchDecision SelectNextResearch(EntityId raceEntity, IWorld world, IGameRegistry registry);
}

public interface INpcShipDesigner
{
    /// <summary>
    /// When registry is omitted, implementations receive null.
    /// </summary>
    EntityId DesignShipClass(IWorld world, string templateId, EntityId raceEntity, in NpcDesignPhilosophyComponent philosophy, IGameRegistry? registry = null);
}

public interface INpcStrategicDirector
{
    /// <summary>
    /// Returns the directive by value. Storing it on the race is left to the caller.
    /// </summary>
    StrategicDirectiveComponent Evaluate(EntityId raceEntity, IWorld world, GameTime time);
}

// =====================================================================
// V2: DIPLOMACY COMPONENTS
// =====================================================================

public interface INpcDiplomacyBrain
{
    /// <summary>Called periodically to evaluate diplomatic stances (WAR, PEACE, etc).</summary>
    void EvaluateDiplomacy(EntityId raceEntity, EntityId otherRaceEntity, IWorld world);

    /// <summary>Determines if warfare should be declared against another race.</summary>
    bool ShouldDeclareWar(EntityId raceEntity, EntityId otherRaceEntity, IWorld world);

    /// <summary>Decides whether the NPC should engage, hold, or retreat based on personality and combat state.</summary>
    CombatDecision DecideCombatAction(NpcDiplomacyPersonalityDefinition personality, EntityId raceEntity, IWorld world, double ownStrength, double enemyStrength);
}

/// <summary>Combat decision made by the diplomacy brain for in-battle actions.</summary>
public enum CombatDecision
{
    /// <summary>Continue engaging the enemy fleet.</summary>
    Engage,
    /// <summary>Maintain current position without formal retreat order.</summary>
    HoldPosition,
    /// <summary>Issue retreat order to pull fleet back to safety.</summary>
    Retreat
}

// =====================================================================
// V2: EXPANSION COMPONENTS
// =====================================================================

public interface INpcExpansionBrain
{
    void DecideExpansion(EntityId raceEntity, IWorld world, GameTime time);
}

[ModComponent("torlavan4x.core.npc_colony_expansion_state")]
public struct NpcColonyExpansionStateComponent : IComponent
{
    public double LastExpansionTime;
    public double ExpansionIntervalSeconds;
    public int MaxColonies;

    /// <summary>Cached colony entity ID registered at seed time.</summary>
    public long CachedSourceColonyEntityId;

    /// <summary>
    /// Two 365-day years: 60 × 60 × 24 × 365 × 2 = 63,072,000 seconds. Leap days are not counted.
    /// </summary>
    public const double DefaultExpansionIntervalSeconds = 60.0 * 60.0 * 24.0 * 365.0 * 2.0;
}

[ModComponent("torlavan4x.core.npc_colony_cycle_tracker")]
public struct NpcColonyCycleTrackerComponent : IComponent
{
    public double LastDecisionTime;
    public double CycleIntervalSeconds;

    /// <summary>
    /// Five days: 60 × 60 × 24 × 5 = 432,000 seconds.
    /// </summary>
    public const double DefaultCycleIntervalSeconds = 60.0 * 60.0 * 24.0 * 5.0;
}

[ModComponent("torlavan4x.core.npc_colonization_mission")]
public struct NpcColonizationMissionComponent : IComponent
{
    /// <summary>
    /// Target, source and race ids are raw longs, not EntityIds.
    /// </summary>
    public long TargetBodyId;
    public long SourceColonyId;
    public long RaceEntityId;
}

// =====================================================================
// V2: GRAND STRATEGY COMPONENTS
// =====================================================================

// 5-phase grand strategy:
// 0=Consolidation, 1=Expansion, 2=ColdWar, 3=HotWar, 4=TechRush
public enum GrandStrategyPhase
{
    /// <summary>
    /// Explicit values match the phase numbering in the comment above. Keep them when casting from
    /// int.
    /// </summary>
    Consolidation = 0,
    Expansion = 1,
    ColdWar = 2,
    HotWar = 3,
    TechRush = 4
}

public enum NpcExplorationBias
{
    Default = 0,
    TowardThreats = 1,
    OutwardFrontier = 2,
}

public enum ThreatPosture
{
    Low = 0,
    Guarded = 1,
    Elevated = 2,
    High = 3
}

[ModComponent("npc.strategic_directive")]
public struct StrategicDirectiveComponent : IComponent
{
    // Grand strategy phase — drives empire posture across all systems
    public GrandStrategyPhase Phase;

    // Industry allocation shares (0.0-1.0)
    public float IndustryWarshipShare;
    public float IndustryExpansionShare;
    public float IndustryResearchShare;
    public float IndustryInfrastructureShare;

    // Fleet decision thresholds
    public float ForceRatioTarget;       // Military ratio at which to engage
    public ThreatPosture Posture;

    // Doctrine selection
    public FixedString32 ActiveDoctrineId;

    // Aggression scaling per threat assessment (0.0-1.0)
    public float AggressionLevel;

    // Phase-aware exploration and expansion cadence.
    // ExplorationIntervalMultiplier scales the per-empire exploration cadence
    // (>1.0 = slower, <1.0 = faster).
    // ExpansionIntervalMultiplier scales the colonization-cadence base.
    public float ExplorationIntervalMultiplier;
    public float ExpansionIntervalMultiplier;

    /// <summary>
    /// Output multipliers for research, production and minerals. A value of 1.0 leaves the rate
    /// unchanged.
    /// </summary>
    public float ResearchMultiplier;
    public float ProductionMultiplier;
    public float MineralsMultiplier;

    // PreferMineralRichExpansion biases colonization toward richer bodies.
    // ExplorationBias selects the direction preference for exploration.
    public bool PreferMineralRichExpansion;
    public NpcExplorationBias ExplorationBias;
}

// =====================================================================
// V2: DEDICATED AI COMPONENTS
// =====================================================================

/// <summary>
/// Tracks exploration state per NPC for temporal periodicity and system prioritization.
/// </summary>
[ModComponent("npc.exploration_state")]
public struct NpcExplorationStateComponent : IComponent
{
    public int ExploredSystemCount;
    /// <summary>
    /// Separate from the LastExpansionTime on NpcColonyExpansionStateComponent.
    /// </summary>
    public double LastExpansionTime;
    public long HomeSystemEntityId;
    public FixedString32 ExplorationRuleSet;
    public bool BaseTransitsApplied;
}

[ModComponent("npc.tech_progression_state")]
public struct NpcTechProgressionStateComponent : IComponent
{
    /// <summary>
    /// CompletedCount counts finished entries out of TotalEntries.
    /// </summary>
    public FixedString128 ActiveTechId;
    public int CompletedCount;
    public int TotalEntries;
    /// <summary>
    /// Progress on ActiveTechId is AccumulatedRp / TargetRp, so 300 of 1,200 is 25%.
    /// </summary>
    public double AccumulatedRp;
    public double TargetRp;
}

[ModComponent("torlavan4x.core.npc_shipyard_cycle_tracker")]
public struct NpcShipyardCycleTrackerComponent : IComponent
{
    public double LastCheckTime;
    public double CheckIntervalSeconds;

    /// <summary>
    /// Thirty days: 60 × 60 × 24 × 30 = 2,592,000 seconds.
    /// </summary>
    public const double DefaultCheckIntervalSeconds = 60.0 * 60.0 * 24.0 * 30.0;
}

// =====================================================================
// V2: DESIGNED SHIP CLASS COMPONENTS
// =====================================================================

/// <summary>
/// Tags a NPC-designed ship class entity.
/// </summary>
[ModComponent("npc.designed_class")]
public struct NpcDesignedClassComponent : IComponent
{
    /// <summary>
    /// The race id is a raw long here, not an EntityId.
    /// </summary>
    public long RaceEntityId;
    public FixedString128 TemplateId;
    public int WeaponType;
    public int EngineCount;
    public int EngineeringSections;
    public int Armour;
    public int Shields;
    public int HangarCount;
    // Ship-designer non-weapon components.
    public int ThermalCount;
    public int EmCount;
    public int CiwsCount;
    public int MissileFireControlCount;
    public int BeamFireControlCount;
    public int JumpDriveType;
    public int GeoSurvey;
    public int GravSurvey;
    public int CargoHolds;
    public int SalvageModules;
    public int TroopTransport;
    public int FuelTransfer;
    public bool FillSpace;
    public double MaxFuelHullPercentage;
    public FixedString128 ComponentSignature;
    public int Generation;
}

/*
 * Chooses the next construction template id for an NPC colony by walking a fixed priority list and
 * returning the first entry whose installation count is below its target and that the mineral gate
 * says the colony can afford one of. Most targets come from construction capacity, meaning
 * construction factories plus conventional industry, through TargetFromDivisor. Population and the
 * race's doctrine flags gate some of the steps. No state is kept between calls, so each call
 * recomputes everything from the world. The static mapping helpers translate between installation
 * types, shipyard types and template id strings in both directions.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Shipyard.Components;

namespace Torlavan4X.Core.Features.Npc;

/// <summary>
/// Reference DES decision for construction priority.
/// Ordered strictly, reevaluates every tick.
/// </summary>
public sealed class DefaultNpcColonyBrain : INpcColonyBrain
{
    /// <summary>
    /// Each divisor turns construction capacity into a target count through TargetFromDivisor, so a
    /// smaller divisor asks for more of that installation per unit of capacity.
    /// </summary>
    private const double ResearchLabDivisor = 20.0;
    private const double GfccDivisor = 125.0;
    private const double AutomatedMineDivisor = 10.0;
    private const double OrdnanceFactoryDivisor = 3.0;
    private const double FighterFactoryDivisor = 3.0;
    private const double TerraformingDivisor = 50.0;
    private const double AcademyDivisor = 200.0;
    private const double FinancialCentreDivisor = 5.0;
    /// <summary>
    /// Flat target of 100, used both for the early construction factory burst and for
    /// infrastructure.
    /// </summary>
    private const int InfrastructureTargetCap = 100;
    /// <summary>
    /// The gates below are all compared with construction capacity: under 100 the factory burst
    /// runs, above 200 refuelling is considered, and above 300 a naval shipyard is considered.
    /// </summary>
    private const int EarlyFactoryGate = 100;
    private const int RefuellingGate = 200;
    private const int ShipyardGate = 300;
    /// <summary>
    /// Compared with the raw head count (popMil scaled back up), not with millions.
    /// </summary>
    private const long RefuellingPopFloor = 1_000_000L;

    /// <summary>
    /// These ids are what SelectNextConstructionProject returns and what the mineral gate receives;
    /// TemplateIdFor and ShipyardTemplateFor map types onto them.
    /// </summary>
    private static class TemplateIds
    {
        public const string TrackingStation = "p4x.construction.deep_space_tracking_station";
        public const string ConstructionFactory = "p4x.construction.factory";
        public const string OrdnanceFactory = "p4x.construction.ordnance_factory";
        public const string FighterFactory = "p4x.construction.fighter_factory";
        public const string ResearchFacility = "p4x.construction.research_facility";
        public const string Gfcc = "p4x.construction.ground_force_construction_complex";
        public const string RefuellingStation = "p4x.construction.refuelling_station";
        public const string Spaceport = "p4x.construction.spaceport";
        public const string AutomatedMine = "p4x.construction.automated_mine";
        public const string NavalShipyard = "p4x.construction.naval_shipyard";
        public const string CommercialShipyard = "p4x.construction.commercial_shipyard";
        public const string RepairYard = "p4x.construction.repair_yard";
        public const string Terraforming = "p4x.construction.terraforming_installation";
        public const string Academy = "p4x.construction.academy";
        public const string FinancialCentre = "p4x.construction.financial_centre";
        public const string Infrastructure = "p4x.construction.infrastructure";
    }

    public string? SelectNextConstructionProject(
        EntityId colonyEntity,
        EntityId raceEntity,
        IWorld world,
        IndustryTemplateProvider templates)
    {
        // A missing colony entity or capacity component also yields 0 here, so such a colony gets
        // no project at all.
        int num = GetConstructionCapacityCount(colonyEntity, world);
        if (num <= 0)
            return null;

        // Doctrine flags come from the race, not the colony, and both are false when the race has
        // no design philosophy.
        var (officesOrdnance, officesFighters) = GetDoctrineFlags(raceEntity, world);
        double popMil = GetColonyPopulation(colonyEntity, world);

        // Cube root of population in millions, rounded up: 27 million gives 3, and 30 million
        // gives ceil(3.11) = 4. The Max(1, …) below keeps one station as the target even at zero
        // population.
        double trackingTarget = Math.Ceiling(Math.Pow(popMil, 1.0 / 3.0));

        // 1 — Deep-space tracking stations
        if (TryPick(colonyEntity, world, templates, InstallationType.DeepSpaceTrackingStation,
                Math.Max(1, (int)trackingTarget)))
            return TemplateIds.TrackingStation;

        // 2 — Early factory burst (< 100 capacity)
        if (num < EarlyFactoryGate)
        {
            // While capacity is under 100 the factory target is a flat 100, so as long as one
            // factory is affordable this step wins over everything after it.
            if (TryPick(colonyEntity, world, templates, InstallationType.ConstructionFactory,
                    InfrastructureTargetCap))
                return TemplateIds.ConstructionFactory;
        }

        // 2.5 — Defence factories (Ordnance → Fighter, V1 maintains both)
        if (officesOrdnance)
        {
            // Example: capacity 10 over divisor 3 gives a target of ceil(3.33) = 4 ordnance
            // factories.
            if (TryPick(colonyEntity, world, templates, InstallationType.OrdnanceFactory,
                    TargetFromDivisor(num, OrdnanceFactoryDivisor)))
                return TemplateIds.OrdnanceFactory;
        }

        if (officesFighters)
        {
            if (TryPick(colonyEntity, world, templates, InstallationType.FighterFactory,
                    TargetFromDivisor(num, FighterFactoryDivisor)))
                return TemplateIds.FighterFactory;
        }

        // 3–5 — Research / GFCC / Refuelling
        if (TryPick(colonyEntity, world, templates, InstallationType.ResearchFacility,
                TargetFromDivisor(num, ResearchLabDivisor)))
            return TemplateIds.ResearchFacility;

        // With divisor 125 the target stays at 1 until capacity exceeds 125, then becomes 2 up to
        // 250, and so on.
        if (TryPick(colonyEntity, world, templates, InstallationType.GroundForceConstructionComplex,
                TargetFromDivisor(num, GfccDivisor)))
            return TemplateIds.Gfcc;

        // Both conditions must hold: capacity above 200 and more than one million people.
        if (num > RefuellingGate && popMil * 1_000_000.0 > RefuellingPopFloor)
        {
            // An existing spaceport counts as refuelling coverage, so this step asks for a single
            // refuelling station only when the colony has neither.
            bool hasRefuelOrSpaceport =
                GetInstallationCount(colonyEntity, world, InstallationType.RefuellingStation) > 0
                || GetInstallationCount(colonyEntity, world, InstallationType.Spaceport) > 0;
            if (!hasRefuelOrSpaceport)
            {
                if (TryPick(colonyEntity, world, templates, InstallationType.RefuellingStation, 1))
                    return TemplateIds.RefuellingStation;
            }
        }

        // 6 — Automated mines
        if (TryPick(colonyEntity, world, templates, InstallationType.AutomatedMine,
                TargetFromDivisor(num, AutomatedMineDivisor)))
            return TemplateIds.AutomatedMine;

        // 7 — Infrastructure (cost > 0 — Aurora-onboarded colonies)
        bool hasInfra = false;
        // Infrastructure is sought only when the colony has a ColonyCostComponent with a positive
        // cost; a missing entity or component skips this step.
        var colEntity = world.GetEntity(colonyEntity);
        if (colEntity != null)
            hasInfra = colEntity.Has<ColonyCostComponent>()
                && colEntity.Get<ColonyCostComponent>().ColonyCost > 0;
        if (hasInfra)
        {
            if (TryPick(colonyEntity, world, templates, InstallationType.Infrastructure,
                    InfrastructureTargetCap))
                return TemplateIds.Infrastructure;
        }

        // 8 — Shipyards (gated at capacity > 300)
        if (num > ShipyardGate
            && GetShipyardCount(world, colonyEntity, ShipyardType.Naval) == 0)
        {
            // InstallationType.None is not read here, because a non-null shipyardType makes
            // TryPick count Shipyard components and use the naval shipyard template instead.
            if (TryPick(colonyEntity, world, templates, InstallationType.None,
                    1, shipyardType: ShipyardType.Naval))
                return TemplateIds.NavalShipyard;
        }

        // 9 — Soft tail: Terraforming, Academy
        if (TryPick(colonyEntity, world, templates, InstallationType.Terraforming,
                TargetFromDivisor(num, TerraformingDivisor)))
            return TemplateIds.Terraforming;

        // Divisor 200 keeps the academy target at 1 until capacity passes 200.
        if (TryPick(colonyEntity, world, templates, InstallationType.MilitaryAcademy,
                TargetFromDivisor(num, AcademyDivisor)))
            return TemplateIds.Academy;

        // 9 — Filler factory
        if (TryPick(colonyEntity, world, templates, InstallationType.ConstructionFactory,
                num + 10))
            return TemplateIds.ConstructionFactory;

        // 10 — Financial Centre (always last)
        if (TryPick(colonyEntity, world, templates, InstallationType.FinancialCentre,
                TargetFromDivisor(num, FinancialCentreDivisor)))
            return TemplateIds.FinancialCentre;

        // Reached when every step is at its target or unaffordable, so the caller gets no project
        // on this evaluation.
        return null;
    }

    /// <summary>
    /// Try to pick a template if below target and mineral-affordable. Returns
    /// true when the count is below target and one unit is affordable.
    /// </summary>
    private bool TryPick(
        EntityId colonyEntity,
        IWorld world,
        IndustryTemplateProvider templates,
        InstallationType installType,
        int targetCount,
        ShipyardType? shipyardType = null)
    {
        // Shipyards are counted by scanning Shipyard components tied to the colony; every other
        // type is read from the colony's industry capacity component.
        int have = shipyardType.HasValue
            ? GetShipyardCount(world, colonyEntity, shipyardType.Value)
            : GetInstallationCount(colonyEntity, world, installType);
        // At or above the target, the step is skipped without consulting minerals.
        if (have >= targetCount)
            return false;

        // Types outside the mapping resolve to an empty template id
        // before the mineral check.
        string templateId = shipyardType.HasValue
            ? ShipyardTemplateFor(shipyardType.Value)
            : TemplateIdFor(installType);
        // Below the target, the result rests entirely on whether the colony can afford one unit of
        // that template.
        return NprConstructionMineralGate.CanAffordOne(world, colonyEntity, templates, templateId);
    }

    // ---- Target calculation ----

    private static int TargetFromDivisor(int num, double divisor)
        => Math.Max(1, (int)Math.Ceiling(num / divisor));

    // ---- World queries ----

    private static (bool ordnance, bool fighters) GetDoctrineFlags(EntityId raceEntity, IWorld world)
    {
        // A missing race or philosophy component yields (false, false), which skips both
        // defence-factory steps.
        var race = world.GetEntity(raceEntity);
        if (race is not null && race.Has<NpcDesignPhilosophyComponent>())
        {
            var phil = race.Get<NpcDesignPhilosophyComponent>();
            return (phil.OrdnanceFactories, phil.FighterFactories);
        }
        return (false, false);
    }

    private static int GetConstructionCapacityCount(EntityId colonyEntity, IWorld world)
    {
        // Returns zero when the colony or its capacity component is missing, which makes
        // SelectNextConstructionProject return null.
        var colony = world.GetEntity(colonyEntity);
        if (colony is null || !colony.Has<ColonyIndustryCapacityComponent>())
            return 0;
        var cap = colony.Get<ColonyIndustryCapacityComponent>();
        // Conventional industry counts toward capacity alongside construction factories, so the
        // gates and divisor targets grow with either one.
        return IndustryInstallationCounter.GetInstallationCount(in cap, InstallationType.ConstructionFactory)
             + IndustryInstallationCounter.GetInstallationCount(in cap, InstallationType.ConventionalIndustry);
    }

    /// <summary>
    /// Returns population in millions, so 2,500,000 people gives 2.5. It returns 0 when the colony
    /// or its PopulationComponent is missing.
    /// </summary>
    private static double GetColonyPopulation(EntityId colonyEntity, IWorld world)
    {
        var colony = world.GetEntity(colonyEntity);
        if (colony is not null && colony.Has<PopulationComponent>())
            return colony.Get<PopulationComponent>().Count / 1_000_000.0;
        return 0;
    }

    private static int GetInstallationCount(EntityId colonyEntity, IWorld world, InstallationType installType)
    {
        // Returns zero when the colony or its capacity component is missing.
        var colony = world.GetEntity(colonyEntity);
        if (colony is null || !colony.Has<ColonyIndustryCapacityComponent>())
            return 0;
        var cap = colony.Get<ColonyIndustryCapacityComponent>();
        return IndustryInstallationCounter.GetInstallationCount(in cap, installType);
    }

    internal static int GetShipyardCount(IWorld world, EntityId colonyId, ShipyardType type)
    {
        int count = 0;
        // Scans every Shipyard in the world and counts those tied to this colony with the given
        // type. The cost grows with the total number of shipyards, and the shipyard step can run
        // this scan twice.
        world.ForEach<Shipyard.Components.Shipyard>((EntityId e, ref Shipyard.Components.Shipyard shipyard) =>
        {
            if (shipyard.ColonyId == colonyId && shipyard.Type == type)
                count++;
        });
        return count;
    }

    // ---- Template mapping ----

    private static string TemplateIdFor(InstallationType t) => t switch
    {
        InstallationType.ConstructionFactory => TemplateIds.ConstructionFactory,
        InstallationType.DeepSpaceTrackingStation => TemplateIds.TrackingStation,
        InstallationType.OrdnanceFactory => TemplateIds.OrdnanceFactory,
        InstallationType.FighterFactory => TemplateIds.FighterFactory,
        InstallationType.ResearchFacility => TemplateIds.ResearchFacility,
        InstallationType.GroundForceConstructionComplex => TemplateIds.Gfcc,
        InstallationType.RefuellingStation => TemplateIds.RefuellingStation,
        InstallationType.AutomatedMine => TemplateIds.AutomatedMine,
        InstallationType.Terraforming => TemplateIds.Terraforming,
        InstallationType.MilitaryAcademy => TemplateIds.Academy,
        InstallationType.FinancialCentre => TemplateIds.FinancialCentre,
        InstallationType.Spaceport => TemplateIds.Spaceport,
        InstallationType.Infrastructure => TemplateIds.Infrastructure,
        _ => string.Empty
    };

    /// <summary>
    /// Each shipyard type maps to its own template, and any other value gives an empty id.
    /// </summary>
    private static string ShipyardTemplateFor(ShipyardType t) => t switch
    {
        ShipyardType.Naval => TemplateIds.NavalShipyard,
        ShipyardType.Commercial => TemplateIds.CommercialShipyard,
        ShipyardType.Repair => TemplateIds.RepairYard,
        _ => string.Empty
    };

    /// <summary>
    /// Reverse mapping from template id to installation type. It covers more types than this brain
    /// requests, and all three shipyard ids, as well as any unknown id, map to None;
    /// TryMapToShipyardType is the lookup that tells the shipyards apart.
    /// </summary>
    internal static InstallationType MapTemplateToInstallationType(string templateId) => templateId switch
    {
        "p4x.construction.mine"                             => InstallationType.Mine,
        "p4x.construction.factory"                          => InstallationType.ConstructionFactory,
        "p4x.construction.academy"                          => InstallationType.MilitaryAcademy,
        "p4x.construction.research_facility"                => InstallationType.ResearchFacility,
        "p4x.construction.financial_centre"                 => InstallationType.FinancialCentre,
        "p4x.construction.ordnance_factory"                 => InstallationType.OrdnanceFactory,
        "p4x.construction.fighter_factory"                  => InstallationType.FighterFactory,
        "p4x.construction.fuel_refinery"                    => InstallationType.FuelRefinery,
        "p4x.construction.maintenance_facility"             => InstallationType.MaintenanceFacility,
        "p4x.construction.automated_mine"                   => InstallationType.AutomatedMine,
        "p4x.construction.infrastructure"                   => InstallationType.Infrastructure,
        "p4x.construction.conventional_industry"            => InstallationType.ConventionalIndustry,
        "p4x.construction.spaceport"                        => InstallationType.Spaceport,
        "p4x.construction.cargo_shuttle_station"            => InstallationType.CargoShuttleStation,
        "p4x.construction.ordnance_transfer_station"        => InstallationType.OrdnanceTransferStation,
        "p4x.construction.mass_driver"                      => InstallationType.MassDriver,
        "p4x.construction.terraforming_installation"        => InstallationType.Terraforming,
        "p4x.construction.ground_force_construction_complex" => InstallationType.GroundForceConstructionComplex,
        "p4x.construction.sector_command"                   => InstallationType.SectorCommand,
        "p4x.construction.naval_headquarters"               => InstallationType.NavalHeadquarters,
        "p4x.construction.deep_space_tracking_station"      => InstallationType.DeepSpaceTrackingStation,
        "p4x.construction.genetic_modification_centre"      => InstallationType.GeneticModificationCentre,
        "p4x.construction.refuelling_station"               => InstallationType.RefuellingStation,
        "p4x.construction.naval_shipyard"                   => InstallationType.None,
        "p4x.construction.commercial_shipyard"              => InstallationType.None,
        "p4x.construction.repair_yard"                      => InstallationType.None,
        _ => InstallationType.None
    };

    /// <summary>
    /// Returns null for any id that is not one of the three shipyard templates.
    /// </summary>
    internal static ShipyardType? TryMapToShipyardType(string templateId) => templateId switch
    {
        "p4x.construction.naval_shipyard"      => ShipyardType.Naval,
        "p4x.construction.commercial_shipyard" => ShipyardType.Commercial,
        "p4x.construction.repair_yard"         => ShipyardType.Repair,
        _ => null
    };

    /// <summary>
    /// The ratio is read three ways. A negative value is a fixed count of its absolute value,
    /// truncated, so −2.7 gives 2. Zero gives 1. A positive value scales with population and rounds
    /// up, so 0.4 × 12 million gives ceil(4.8) = 5, never below 1.
    /// </summary>
    internal static int CalculateTargetCount(double targetRatio, double populationMillions)
    {
        if (targetRatio < 0)
            return (int)Math.Abs(targetRatio);
        if (targetRatio == 0)
            return 1;
        return Math.Max(1, (int)Math.Ceiling(targetRatio * populationMillions));
    }
}

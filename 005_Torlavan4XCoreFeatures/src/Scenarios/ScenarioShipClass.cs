/*
 * Turns scenario definitions into world entities: ship classes, their component links, computed
 * class stats and costs, starting fleets with fueled ships, optional hostile test fleets, and
 * colony shipyards. SeedShipClassesAndFleets works in three passes: it creates class and
 * component-link entities, then computes stats for every class, then creates fleets and ships from
 * those classes. Ship setup reads back the stats written in the second pass, so the passes must
 * run in that order. Classes and component designs are matched by name without regard to case, and
 * missing references are logged and skipped rather than thrown.
 */
using Torlavan.Api.Data;
using Torlavan.Api;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;
using Torlavan4X.Core.Features.Ship.Systems;

namespace Torlavan4X.Core.Features.Scenarios;

/// <summary>
/// Scenario description of a ship class; components name existing component designs, which are
/// looked up by name when the class is seeded.
/// </summary>
public sealed class ScenarioShipClass
{
    public string Name { get; set; } = string.Empty;
    public long HullDescriptionId { get; set; }
    public ScenarioShipClassComponent[] Components { get; set; } = Array.Empty<ScenarioShipClassComponent>();
}

public sealed class ScenarioShipClassComponent
{
    public string DesignName { get; set; } = string.Empty;
    /// <summary>
    /// Zero or negative values are raised to 1 when the class component entity is created.
    /// </summary>
    public int Quantity { get; set; } = 1;
}

/// <summary>
/// Starting fleet whose Colony must match a key in the entity dictionary passed to the seeder, or
/// the whole fleet is skipped.
/// </summary>
public sealed class ScenarioStartingFleet
{
    public string Name { get; set; } = string.Empty;
    public string Colony { get; set; } = string.Empty;
    public ScenarioStartingShip[] Ships { get; set; } = Array.Empty<ScenarioStartingShip>();
}

public sealed class ScenarioStartingShip
{
    public string ClassName { get; set; } = string.Empty;
    public string ShipName { get; set; } = string.Empty;
    /// <summary>
    /// Percent of the class fuel capacity, so 50 means half; null fills the tank.
    /// </summary>
    public double? FuelPct { get; set; }
}

public sealed class ScenarioHostileTestFleet
{
    public string NearBody { get; set; } = string.Empty;
    /// <summary>
    /// Parsed case-insensitively into a composition value when spawning; unparseable text falls
    /// back to Balanced.
    /// </summary>
    public string Composition { get; set; } = nameof(Features.SpaceMasterSpawn.FleetComposition.Balanced);
    public string FleetName { get; set; } = "Hostile Fleet";
    public string RaceName { get; set; } = "Unknown Hostiles";
}

internal static class ScenarioFleetSeeder
{
    /// <summary>
    /// Empty or null name lists do nothing; otherwise the work is passed on unchanged.
    /// </summary>
    internal static void SeedStartingDesigns(IScenarioContext context, string[] designNames)
    {
        if (designNames == null || designNames.Length == 0) return;
        ScenarioStartingDesignSeeder.Seed(context, designNames);
    }

    /// <summary>
    /// Spawns each hostile test fleet at the position of its named body, logging and skipping
    /// entries whose body is blank or absent from the dictionary.
    /// </summary>
    internal static void SeedHostileTestFleets(IScenarioContext context, Dictionary<string, IEntityRef> entities, ScenarioHostileTestFleet[] hostileFleets)
    {
        if (hostileFleets == null || hostileFleets.Length == 0)
        {
            return;
        }

        IWorld world = context.World;
        foreach (ScenarioHostileTestFleet testFleet in hostileFleets)
        {
            if (string.IsNullOrWhiteSpace(testFleet.NearBody) || !entities.TryGetValue(testFleet.NearBody, out IEntityRef? nearBody))
            {
                context.Logger.Warn("Scenarios", $"Hostile test fleet '{testFleet.FleetName}': near-body '{testFleet.NearBody}' not found. Skipping.");
                continue;
            }

            // A body without a position spawns the fleet at the origin.
            double x = 0.0;
            double y = 0.0;
            if (nearBody.Has<PositionComponent>())
            {
                PositionComponent position = nearBody.Get<PositionComponent>();
                x = position.X;
                y = position.Y;
            }

            Features.SpaceMasterSpawn.FleetComposition composition = Enum.TryParse(testFleet.Composition, true, out Features.SpaceMasterSpawn.FleetComposition parsed)
                ? parsed
                : Features.SpaceMasterSpawn.FleetComposition.Balanced;

            Features.SpaceMasterSpawn.SpawnResult spawn = Features.SpaceMasterSpawn.HostileFleetSpawner.Spawn(
                world,
                context.Registry,
                new Features.SpaceMasterSpawn.SpawnRequest(
                    x,
                    y,
                    composition,
                    testFleet.FleetName,
                    testFleet.RaceName));

            // An invalid fleet id marks a failed spawn; the spawner's messages are joined into the
            // warning, and the remaining fleets are still processed.
            if (spawn.FleetEntityId == EntityId.Invalid)
            {
                context.Logger.Warn("Scenarios", $"Hostile test fleet '{testFleet.FleetName}' failed to spawn: {string.Join("; ", spawn.Messages)}");
            }
        }
    }

    /// <summary>
    /// Expects component designs to exist in the world already, because they are found by name
    /// while classes are built.
    /// </summary>
    internal static void SeedShipClassesAndFleets(
        IScenarioContext context,
        ScenarioDefinition scenario,
        Dictionary<string, IEntityRef> entities,
        IEntityRef race)
    {
        IWorld world = context.World;
        IGameRegistry registry = context.Registry;

        // Create ShipClass entities.
        Dictionary<string, EntityId> classEntityIds = new Dictionary<string, EntityId>(StringComparer.OrdinalIgnoreCase);
        foreach (ScenarioShipClass classDef in scenario.ShipClasses ?? Array.Empty<ScenarioShipClass>())
        {
            IEntityRef classEntity = world.CreateEntity();
            FixedString128 className = classDef.Name;
            // Classes are created locked and owned by the given race, with empty stats that the
            // second pass replaces.
            classEntity.Set(new ShipClass
            {
                ClassName = className,
                HullDescriptionId = classDef.HullDescriptionId,
                OwnerRaceId = race.Id,
                Locked = true,
            });
            classEntity.Set(new ShipClassStats());
            classEntity.Set(new MetadataComponent { Name = classDef.Name });

            foreach (ScenarioShipClassComponent componentDef in classDef.Components)
            {
                // A missing design only drops that component; the class is still created without
                // it.
                EntityId componentDesignEntityId = FindDesignEntityId(world, componentDef.DesignName);
                if (componentDesignEntityId == EntityId.Invalid)
                {
                    context.Logger.Warn("Scenarios", $"Component design '{componentDef.DesignName}' not found for class '{classDef.Name}'. Skipping.");
                    continue;
                }

                IEntityRef classComponentEntity = world.CreateEntity();
                classComponentEntity.Set(new ClassComponent
                {
                    ShipClassEntityId = classEntity.Id.Id,
                    ComponentDesignEntityId = componentDesignEntityId.Id,
                    Quantity = componentDef.Quantity > 0 ? componentDef.Quantity : 1,
                });
            }

            // The stored id is rebuilt with generation 0, matching how the other lookups in this
            // file build ids.
            classEntityIds[classDef.Name] = new EntityId(classEntity.Id.Id, 0);
        }

        // Compute stats for each class entity from its components.
        foreach (var kvp in classEntityIds)
        {
            string className = kvp.Key;
            EntityId classEntityId = kvp.Value;
            IEntityRef? classEntity = world.GetEntity(classEntityId);
            if (classEntity == null || !classEntity.Has<ShipClass>()) continue;

            ShipClass sc = classEntity.Get<ShipClass>();
            List<ComponentAggregate> compAggregates = new List<ComponentAggregate>();

            // Each linked design becomes one aggregate with its parsed stats and quantity; a
            // design without a status entity counts as Available.
            foreach (var (compEntityId, compDesign, qty) in ClassComponentRegistry.GetClassComponentDesigns(world, classEntityId))
            {
                DesignState status = DesignState.Available;
                IEntityRef? compEntity = world.GetEntity(compEntityId);
                if (compEntity != null && compEntity.Has<ComponentDesignStatus>())
                    status = compEntity.Get<ComponentDesignStatus>().State;

                compAggregates.Add(new ComponentAggregate
                {
                    Design = compDesign,
                    Stats = ShipClassCalculator.ParseStatsJson(compDesign.StatsJson.ToString()),
                    Status = status,
                    Quantity = qty,
                });
            }

            // The class uses the largest cloak reduction among its components, not a sum; a class
            // with no components gets 0.
            double cloakReduction = compAggregates.Count == 0 ? 0.0 : compAggregates.Max(c => GetClassDesignStat(c.Stats, "cloak_reduction_pct"));
            
            // Get race shipbuilding rate
            double raceShipBuilding = RaceProductionRateResolver.GetRatesForFirstRaceOrDefault(world).ShipbuildingRate;
            
            CalculationInput input = new CalculationInput
            {
                ShipClass = sc,
                Components = compAggregates,
                ShipbuildingRateTech = 1.0,
                RaceShipBuilding = raceShipBuilding > 0 ? raceShipBuilding : 400.0,
                CargoShuttleStrength = 0.0,
                CargoShuttleLoadModifier = 1.0,
                ThermalReductionModifier = 1.0,
                CloakReduction = cloakReduction,
                ArmourPerHS = 1.0,
            };

            ShipClassStats newStats = ShipClassCalculator.Calculate(input);
            context.Logger.Debug("Scenarios", $"[scenario-class] {className}: components={compAggregates.Count} finalSizeHS={newStats.FinalSizeHS:F2} hangar={newStats.HangarCapacity} cargo={newStats.CargoCapacity}");
            ClassBuildCost newCost = ShipClassCalculator.CalculateBuildCost(input);
            sc.TotalSize = newStats.FinalSizeHS;
            sc.ArmourWidth = newStats.ArmourWidth;
            // A class counts as a fighter only when its final size is above 0 and at most 10 and
            // its planned deployment is under 3; a size of exactly 10 still qualifies.
            sc.FighterClass = newStats.FinalSizeHS > 0.0 && newStats.FinalSizeHS <= 10.0 && sc.PlannedDeployment < 3.0;
            classEntity.Set(sc);
            classEntity.Set(newStats);
            classEntity.Set(newCost);
        }

        // Create ships and fleets.
        EntityId sharedAsmDesignEntityId = EntityId.Invalid;
        foreach (ScenarioStartingFleet fleetDef in scenario.StartingFleets ?? Array.Empty<ScenarioStartingFleet>())
        {
            if (!entities.TryGetValue(fleetDef.Colony, out IEntityRef? colonyBody))
            {
                context.Logger.Warn("Scenarios", $"Colony '{fleetDef.Colony}' not found for fleet '{fleetDef.Name}'. Skipping.");
                continue;
            }

            // Every fleet and ship at a colony is given the same root admin command id for this
            // race and body.
            EntityId orderEntityId = AdminCommandSeedingSystem.EnsureRootAdminCommand(world, race.Id, colonyBody.Id);
            EntityId fleetEntityId = FleetFactory.CreateFleet(world, fleetDef.Name, race.Id, orderEntityId, colonyBody.Id);
            world.GetEntity(fleetEntityId);

            foreach (ScenarioStartingShip shipDef in fleetDef.Ships)
            {
                if (!classEntityIds.TryGetValue(shipDef.ClassName, out EntityId classEntityId))
                {
                    context.Logger.Warn("Scenarios", $"Ship class '{shipDef.ClassName}' not found for ship '{shipDef.ShipName}'. Skipping.");
                    continue;
                }

                // Ships whose class name is not in the class map are skipped, and the rest of the
                // fleet is still built.
                EntityId shipEntityId = ShipFactory.CreateShip(world, registry, race.Id, classEntityId, colonyBody.Id, shipDef.ShipName, 0.0, fleetEntityId, orderEntityId);
                IEntityRef? shipEntity = world.GetEntity(shipEntityId);
                if (shipEntity != null && shipEntity.Has<ShipResources>())
                {
                    (double fuelCap, double mspCap) = ComputeClassCapacity(world, classEntityId);
                    ref ShipResources resources = ref shipEntity.Get<ShipResources>();
                    // With a fuel capacity of 1000 and FuelPct 50, the ship gets 500; without
                    // FuelPct it gets 1000; a zero capacity gives 0 whatever the percent.
                    resources.Fuel = shipDef.FuelPct.HasValue && fuelCap > 0.0 ? fuelCap * (shipDef.FuelPct.Value / 100.0) : fuelCap;
                    // When no component lists msp_capacity, the MSPStored value from the stats
                    // computed earlier is used instead.
                    if (mspCap <= 0.0)
                    {
                        IEntityRef? classEntityRef = world.GetEntity(classEntityId);
                        if (classEntityRef != null && classEntityRef.Has<ShipClassStats>())
                        {
                            mspCap = classEntityRef.Get<ShipClassStats>().MSPStored;
                        }
                    }
                    resources.MaintSupplyPoints = mspCap;
                }

                // Runs for every ship, even one without ShipResources, so launcher-armed ships
                // always receive ordnance.
                SeedScenarioOrdnance(world, race.Id, shipEntityId, classEntityId, ref sharedAsmDesignEntityId);
            }
        }
    }

    /// <summary>
    /// Adds 24 rounds of the shared ordnance design to the ship's cargo, creating that design on
    /// first need and writing its id back through the ref.
    /// </summary>
    private static void SeedScenarioOrdnance(IWorld world, EntityId raceId, EntityId shipEntityId, EntityId classEntityId, ref EntityId asmDesignEntityId)
    {
        if (!ClassHasMissileLauncher(world, classEntityId))
            return;

        // Create the scenario ASM design lazily (only when a launcher-class is present).
        if (asmDesignEntityId == EntityId.Invalid)
        {
            asmDesignEntityId = CreateScenarioAsmDesign(world, raceId);
        }

        IEntityRef? shipEntity = world.GetEntity(shipEntityId);
        if (shipEntity == null)
            return;

        // A ship with no cargo component starts from a default value, and the updated cargo is set
        // back onto the entity.
        ShipOrdnanceCargo cargo = shipEntity.Has<ShipOrdnanceCargo>()
            ? shipEntity.Get<ShipOrdnanceCargo>()
            : default;

        cargo.AddOrdnance((int)asmDesignEntityId.Id, 24);
        shipEntity.Set(cargo);
    }

    /// <summary>
    /// Scans every class component link and stops checking once one of this class's designs has the
    /// component type missile_launcher, compared without regard to case.
    /// </summary>
    private static bool ClassHasMissileLauncher(IWorld world, EntityId classEntityId)
    {
        bool found = false;
        world.ForEach((EntityId _, ref ClassComponent cc) =>
        {
            if (found || cc.ShipClassEntityId != classEntityId.Id)
                return;

            IEntityRef? compEntity = world.GetEntity(new EntityId(cc.ComponentDesignEntityId, 0));
            if (compEntity == null || !compEntity.Has<ComponentDesign>())
                return;

            if (string.Equals(compEntity.Get<ComponentDesign>().ComponentType.ToString(), "missile_launcher", StringComparison.OrdinalIgnoreCase))
                found = true;
        });
        return found;
    }

    /// <summary>
    /// Builds a fixed ordnance design from a size of 4: total tons come to 10, cost to 2, and both
    /// ranges to speed times flight time, 72,000,000.
    /// </summary>
    private static EntityId CreateScenarioAsmDesign(IWorld world, EntityId raceId)
    {
        double designMsp = 4.0; // total_msp for size-4 ASM
        IEntityRef asmDesign = world.CreateEntity();
        asmDesign.Set(new OrdnanceDesign
        {
            OwnerRaceId = raceId,
            WarheadMsp = 2.4,
            FuelMsp = 1.0,
            EngineMsp = 0.6,
            EngineSizeMsp = 0.6,
            PowerModifier = 1.0,
            TotalMsp = designMsp,
            TotalTons = designMsp * 2.5,
            Speed = 20000.0,
            FlightTime = 3600.0,
            TotalFlightTime = 3600.0,
            Range = 20000.0 * 3600.0,
            TotalRange = 20000.0 * 3600.0,
            WarheadStrength = 9.6,
            Cost = designMsp * 0.5,
            MultipleWarheads = 1,
            SensorResolution = 100,
            OrdnanceType = OrdnanceType.AntiShipMissile,
            DesignName = "Harpoon ASM",
            CompanyName = "Sol Fleet Yards",
            AutoDesignation = "Size 4 ASM",
            StatsJson = "{}",
        });
        asmDesign.Set(new MetadataComponent { Name = "Harpoon ASM" });
        asmDesign.Set(new OrdnanceDesignStatus
        {
            State = DesignState.Available,
            CreationTimestampTicks = DateTime.UtcNow.Ticks,
            IsPrototype = false,
        });
        return asmDesign.Id;
    }

    /// <summary>
    /// Adds up fuel_capacity and msp_capacity from each linked design's stats, each multiplied by
    /// the link quantity; for example, 500 fuel times 2 gives 1000.
    /// </summary>
    private static (double FuelCapacity, double MspCapacity) ComputeClassCapacity(IWorld world, EntityId classEntityId)
    {
        double fuelCapacity = 0.0;
        double mspCapacity = 0.0;
        world.ForEach((EntityId _, ref ClassComponent cc) =>
        {
            if (cc.ShipClassEntityId != classEntityId.Id)
                return;

            IEntityRef? compEntity = world.GetEntity(new EntityId(cc.ComponentDesignEntityId, 0));
            if (compEntity == null || !compEntity.Has<ComponentDesign>())
                return;

            string? statsJson = compEntity.Get<ComponentDesign>().StatsJson.ToString();
            if (string.IsNullOrWhiteSpace(statsJson))
                return;

            // The stats must be a flat object of numbers; malformed JSON, or any non-numeric
            // value, throws and drops that whole component from both sums.
            try
            {
                Dictionary<string, double>? stats = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, double>>(statsJson);
                if (stats == null)
                    return;

                if (stats.TryGetValue("fuel_capacity", out double fuel))
                    fuelCapacity += fuel * cc.Quantity;
                if (stats.TryGetValue("msp_capacity", out double msp))
                    mspCapacity += msp * cc.Quantity;
            }
            catch (System.Text.Json.JsonException)
            {
            }
        });
        return (fuelCapacity, mspCapacity);
    }

    /// <summary>
    /// Returns the first design whose name matches without regard to case, or Invalid if none does;
    /// when several designs match, the one seen first by the world iteration wins.
    /// </summary>
    private static EntityId FindDesignEntityId(IWorld world, string designName)
    {
        EntityId found = EntityId.Invalid;
        world.ForEach((EntityId entityId, ref ComponentDesign design) =>
        {
            if (found != EntityId.Invalid) return;
            if (string.Equals(design.ComponentName.ToString(), designName, StringComparison.OrdinalIgnoreCase))
            {
                found = new EntityId(entityId.Id, 0);
            }
        });
        return found;
    }

    /// <summary>
    /// Absent keys count as 0, which also keeps the cloak maximum from failing on components
    /// without that stat.
    /// </summary>
    private static double GetClassDesignStat(IReadOnlyDictionary<string, double> stats, string key)
    {
        return stats.TryGetValue(key, out double value) ? value : 0.0;
    }

    /// <summary>
    /// Creates one shipyard per configuration at the colony and names it after the colony and yard
    /// type.
    /// </summary>
    internal static void SeedShipyards(IWorld world, IEntityRef colonyBody, EntityId raceId, ScenarioColonyShipyard[] shipyards)
    {
        EntityId colonyEntityId = new EntityId(colonyBody.Id.Id, 0);
        for (int i = 0; i < shipyards.Length; i++)
        {
            ScenarioColonyShipyard config = shipyards[i];
            EntityId shipyardEntityId = Features.Shipyard.ShipyardEntityFactory.CreateShipyard(world, colonyEntityId, raceId, config.Type);
            IEntityRef? shipyardEntity = world.GetEntity(shipyardEntityId);
            if (shipyardEntity != null && shipyardEntity.Has<Features.Shipyard.Components.Shipyard>())
            {
                Features.Shipyard.ShipyardCommandSupport.ApplyEntityName(shipyardEntity, Features.Shipyard.ShipyardCommandSupport.GenerateShipyardName(colonyBody, config.Type));
                // Overrides are applied only when set: a capacity above 0 replaces the factory
                // value, and a slipway count above 0 replaces it.
                if (config.Capacity > 0 || config.Slipways != 1)
                {
                    ref Features.Shipyard.Components.Shipyard state = ref shipyardEntity.Get<Features.Shipyard.Components.Shipyard>();
                    if (config.Capacity > 0)
                        state.Capacity = config.Capacity;
                    if (config.Slipways > 0)
                        state.Slipways = config.Slipways;
                }
            }
        }
    }
}

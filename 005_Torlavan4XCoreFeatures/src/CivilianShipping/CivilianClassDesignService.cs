/*
 * Builds locked commercial ship classes for shipping lines from a template, reuses them, and
 * creates civilian ships of those classes. EnsureClass looks up a class by a name made from the
 * line's short name and the template suffix. It builds a new class only when that lookup finds
 * none: it picks an engine, adds components found by design name, then runs the class calculator
 * to store stats and build cost. CreateShip calls EnsureClass, checks and deducts the class build
 * cost from the line's wealth, names the ship, and fills its fuel and maintenance supplies. The
 * ShippingLine passed by ref is changed here: its engine id, engine count and wealth are written
 * back.
 */
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Calculations;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.CivilianShipping.Components;
using Torlavan4X.Core.Features.CivilianShipping.Data;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.CivilianShipping;

internal sealed class CivilianClassDesignService
{
    /// <summary>
    /// Last-resort engine design, used when no design in the world qualifies as an engine; it is
    /// also listed in ResolveRequiredDesignNames.
    /// </summary>
    internal const string EngineFallbackName = "Conventional Engine";
    private const string BridgeName = "Bridge";
    private const string CrewQuartersName = "Crew Quarters - Small";
    private const string EngineeringName = "Engineering Section - Tiny";
    private const string FuelStorageName = "Fuel Storage - Small";
    private const string CargoHoldName = "Cargo Hold - Large";
    private const string CryoTransportName = "Cryogenic Transport - Conventional";
    private const string CargoShuttlesName = "Conventional Cargo Shuttles";
    /// <summary>
    /// Thirty days of 24 hours; turns deployment months into hours of engine burn when sizing fuel
    /// storage.
    /// </summary>
    private const double HoursPerMonth = 720d;

    private readonly IWorld _world;
    private readonly IGameRegistry _registry;

    internal CivilianClassDesignService(IWorld world, IGameRegistry registry)
    {
        _world = world;
        _registry = registry;
    }

    /// <summary>
    /// Returns the eight design names this service looks up by name, so a caller can check that
    /// they exist.
    /// </summary>
    internal static string[] ResolveRequiredDesignNames()
    {
        return new[]
        {
            EngineFallbackName,
            BridgeName,
            CrewQuartersName,
            EngineeringName,
            FuelStorageName,
            CargoHoldName,
            CryoTransportName,
            CargoShuttlesName,
        };
    }

    /// <summary>
    /// An existing class is returned as it is, without rebuilding it from the current template;
    /// shippingLine's engine id and engine count are written only when a new class is created.
    /// </summary>
    internal EntityId EnsureClass(IEntityRef shippingLineEntity, ref ShippingLine shippingLine, CivilianShipTemplate template)
    {
        string className = BuildClassName(shippingLine.ShortName.ToString(), template.ShippingLineNameSuffix);
        EntityId existingClassEntityId = FindClassEntityId(className);

        if (existingClassEntityId != EntityId.Invalid)
        {
            // A reused class gets this line as owner only when it has no owner yet.
            EnsureClassOwnership(existingClassEntityId, shippingLineEntity.Id);
            return existingClassEntityId;
        }

        EntityId classEntityId = ClassComponentRegistry.CreateClass(
            _world,
            template.HullDescriptionId,
            className,
            1,
            1d,
            default(EntityId),
            null);

        IEntityRef? classEntity = _world.GetEntity(classEntityId);
        if (classEntity == null)
            return EntityId.Invalid;

        ref ShipClass shipClass = ref classEntity.Get<ShipClass>();
        // Deployment is raised to at least 3 months, which also keeps RecalculateClass from
        // flagging the class as a fighter, since that flag needs PlannedDeployment below 3.
        shipClass.PlannedDeployment = Math.Max(3, template.DeploymentMonths);
        shipClass.Locked = true;
        shipClass.Commercial = true;
        classEntity.Set(shipClass);
        // The metadata name is cut to 32 characters to fit the fixed-size string.
        classEntity.Set(new MetadataComponent { Name = (FixedString32)ToMetadataName(className) });
        classEntity.Set(new ShippingLineOwner { ShippingLineEntityId = shippingLineEntity.Id.Id });

        // May store the chosen engine in shippingLine.CommEngineEntityId; if it finds none, the
        // class gets no engine, CommEngineCount is left unchanged and fuel storage uses its
        // engine-count fallback.
        EntityId commEngineEntityId = ResolveCommercialEngine(ref shippingLine);
        if (commEngineEntityId != EntityId.Invalid)
        {
            ClassComponentRegistry.AddComponent(
                _world,
                classEntityId,
                commEngineEntityId.Id,
                Math.Max(1, template.EngineCount));
            shippingLine.CommEngineCount = Math.Max(1, template.EngineCount);
        }

        // Each of these is skipped when its design name is not found or its quantity is zero or
        // less.
        AddComponentIfAvailable(classEntityId, BridgeName, 1);
        AddComponentIfAvailable(classEntityId, CrewQuartersName, 1);
        AddComponentIfAvailable(classEntityId, EngineeringName, 1);
        // Fuel storage is sized from the engine resolved above, so it has to come after
        // ResolveCommercialEngine.
        AddComponentIfAvailable(classEntityId, FuelStorageName, ComputeFuelStorageCount(commEngineEntityId, template));
        AddComponentIfAvailable(classEntityId, CargoHoldName, template.CargoHolds);
        AddComponentIfAvailable(classEntityId, CryoTransportName, template.CryoModules);
        AddComponentIfAvailable(classEntityId, CargoShuttlesName, template.CargoShuttles);

        // Runs after every component is added, because it reads the class's component list and
        // writes the ShipClassStats that GetClassTotalBuildCost reads.
        RecalculateClass(classEntityId);
        return classEntityId;
    }

    /// <summary>
    /// Returns EntityId.Invalid when the class can't be obtained, when the ship entity can't be
    /// fetched, or, with deductWealth, when the line can't pay the build cost.
    /// </summary>
    internal EntityId CreateShip(
        IEntityRef shippingLineEntity,
        ref ShippingLine shippingLine,
        CivilianShipTemplate template,
        EntityId raceEntityId,
        EntityId homeColonyEntityId,
        double constructedGameTime,
        bool deductWealth)
    {
        EntityId classEntityId = EnsureClass(shippingLineEntity, ref shippingLine, template);
        if (classEntityId == EntityId.Invalid)
            return EntityId.Invalid;

        double totalBuildCost = GetClassTotalBuildCost(classEntityId);
        // A cost of zero skips the check. Example: wealth 500 and cost 800 gives no ship and
        // leaves the wealth unchanged.
        if (deductWealth && totalBuildCost > 0d && shippingLine.WealthBalance < totalBuildCost)
            return EntityId.Invalid;

        IEntityRef? classEntity = _world.GetEntity(classEntityId);
        // Called before the new ship has a CivilianShip component, so the count behind the number
        // does not include this ship. The template prefix is used only if the class entity can't
        // be fetched.
        string shipName = GenerateShipName(
            shippingLineEntity.Id,
            template.Role,
            classEntity?.Get<ShipClass>().ClassName.ToString() ?? template.ShipNamePrefix);

        EntityId shipEntityId = ShipFactory.CreateShip(
            _world,
            _registry,
            raceEntityId,
            classEntityId,
            homeColonyEntityId,
            shipName,
            constructedGameTime);

        IEntityRef? shipEntity = _world.GetEntity(shipEntityId);
        if (shipEntity == null)
            return EntityId.Invalid;

        shipEntity.Set(new ShippingLineOwner { ShippingLineEntityId = shippingLineEntity.Id.Id });
        shipEntity.Set(new CivilianShip
        {
            ShippingLineEntityId = shippingLineEntity.Id.Id,
            Role = template.Role,
        });

        (double fuelCapacity, double mspCapacity) = ComputeClassCapacity(classEntityId);
        // Fuel and supplies are set to the class's full capacity, but only if the factory attached
        // ShipResources.
        if (shipEntity.Has<ShipResources>())
        {
            ref ShipResources resources = ref shipEntity.Get<ShipResources>();
            resources.Fuel = fuelCapacity;
            resources.MaintSupplyPoints = mspCapacity;
        }

        if (deductWealth && totalBuildCost > 0d)
        {
            // Subtracts the cost, clamped so the balance never goes below zero.
            shippingLine.WealthBalance = Math.Max(0d, shippingLine.WealthBalance - totalBuildCost);
        }

        return shipEntityId;
    }

    /// <summary>
    /// Returns 0 when the class has no stats or a negative total cost; CreateShip treats 0 as free
    /// and skips the wealth check.
    /// </summary>
    internal double GetClassTotalBuildCost(EntityId classEntityId)
    {
        IEntityRef? classEntity = _world.GetEntity(classEntityId);
        if (classEntity == null || !classEntity.Has<ShipClassStats>())
            return 0d;

        return Math.Max(0d, classEntity.Get<ShipClassStats>().TotalBuildCost);
    }

    /// <summary>
    /// Counts the fuel tanks needed for all engines to burn for FuelDurationMonths, or for
    /// DeploymentMonths when that is zero or less. Every missing input falls back to half the
    /// engine count, rounded up and at least 1; for example, 3 engines give 2 tanks.
    /// </summary>
    private int ComputeFuelStorageCount(EntityId engineDesignEntityId, CivilianShipTemplate template)
    {
        int engineCount = Math.Max(1, template.EngineCount);
        double deploymentMonths = template.FuelDurationMonths > 0d ? template.FuelDurationMonths : template.DeploymentMonths;

        if (engineDesignEntityId == EntityId.Invalid)
            return Math.Max(1, (int)Math.Ceiling(engineCount / 2d));

        IEntityRef? engineEntity = _world.GetEntity(engineDesignEntityId);
        if (engineEntity == null || !engineEntity.Has<ComponentDesign>())
            return Math.Max(1, (int)Math.Ceiling(engineCount / 2d));

        Dictionary<string, double> engineStats = ShipClassCalculator.ParseStatsJson(engineEntity.Get<ComponentDesign>().StatsJson.ToString());
        double enginePower = GetStat(engineStats, "engine_power");
        double fuelPerEph = GetStat(engineStats, "fuel_per_eph");
        if (enginePower <= 0d || fuelPerEph <= 0d)
            return Math.Max(1, (int)Math.Ceiling(engineCount / 2d));

        // Example: power 10, fuel_per_eph 0.5, 2 engines and 3 months give 10 × 0.5 × 2 × 3 × 720
        // = 21600. With fuel_capacity 5000, that is Ceiling(4.32) = 5 tanks.
        double requiredFuel = enginePower * fuelPerEph * engineCount * deploymentMonths * HoursPerMonth;

        EntityId fuelDesignEntityId = FindDesignEntityId(FuelStorageName);
        if (fuelDesignEntityId == EntityId.Invalid)
            return Math.Max(1, (int)Math.Ceiling(engineCount / 2d));

        IEntityRef? fuelDesignEntity = _world.GetEntity(fuelDesignEntityId);
        if (fuelDesignEntity == null || !fuelDesignEntity.Has<ComponentDesign>())
            return Math.Max(1, (int)Math.Ceiling(engineCount / 2d));

        Dictionary<string, double> fuelStats = ShipClassCalculator.ParseStatsJson(fuelDesignEntity.Get<ComponentDesign>().StatsJson.ToString());
        double fuelPerUnit = GetStat(fuelStats, "fuel_capacity");
        if (fuelPerUnit <= 0d)
            return Math.Max(1, (int)Math.Ceiling(engineCount / 2d));

        return Math.Max(1, (int)Math.Ceiling(requiredFuel / fuelPerUnit));
    }

    /// <summary>
    /// A quantity of zero or less, or an unknown design name, adds nothing and gives no error.
    /// </summary>
    private void AddComponentIfAvailable(EntityId classEntityId, string designName, int quantity)
    {
        if (quantity <= 0)
            return;

        EntityId designEntityId = FindDesignEntityId(designName);
        if (designEntityId == EntityId.Invalid)
            return;

        ClassComponentRegistry.AddComponent(_world, classEntityId, designEntityId.Id, quantity);
    }

    /// <summary>
    /// A nonzero engine id already stored on the line is returned without scanning the designs.
    /// Otherwise the best commercial engine wins, then the best engine of any kind, then the design
    /// named EngineFallbackName; the result is cached on the line.
    /// </summary>
    private EntityId ResolveCommercialEngine(ref ShippingLine shippingLine)
    {
        // The stored id holds no generation, so generation 0 is used; an id of zero normalizes to
        // Invalid if EntityId.Invalid is that value.
        EntityId shippingLineEngine = NormalizeEntityId(new EntityId(shippingLine.CommEngineEntityId, 0));
        if (shippingLineEngine != EntityId.Invalid)
            return shippingLineEngine;

        EntityId bestCommercial = EntityId.Invalid;
        // Starting from MinValue and MaxValue means the first engine with positive power is always
        // taken.
        double bestCommercialPower = double.MinValue;
        double bestCommercialFuelPerEph = double.MaxValue;

        EntityId bestFallback = EntityId.Invalid;
        double bestFallbackPower = double.MinValue;
        double bestFallbackFuelPerEph = double.MaxValue;

        _world.ForEach<ComponentDesign>((EntityId entityId, ref ComponentDesign design) =>
        {
            // A design counts as an engine if either its component type or its category matches,
            // ignoring case.
            bool isEngine = string.Equals(design.ComponentType.ToString(), "engine", StringComparison.OrdinalIgnoreCase)
                || string.Equals(design.CategoryId.ToString(), "Core:Engines", StringComparison.OrdinalIgnoreCase);
            if (!isEngine)
                return;

            Dictionary<string, double> stats = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString());
            double enginePower = GetStat(stats, "engine_power");
            if (enginePower <= 0d)
                return;

            double fuelPerEph = GetStat(stats, "fuel_per_eph");
            // The stat is stored as a number, so any value above 0.5 counts as commercial.
            bool isCommercial = GetStat(stats, "is_commercial") > 0.5d;

            if (isCommercial && IsPreferredEngine(enginePower, fuelPerEph, bestCommercialPower, bestCommercialFuelPerEph))
            {
                bestCommercial = entityId;
                bestCommercialPower = enginePower;
                bestCommercialFuelPerEph = fuelPerEph;
            }

            // The fallback ranking includes commercial engines too, so bestFallback is the best
            // engine overall.
            if (IsPreferredEngine(enginePower, fuelPerEph, bestFallbackPower, bestFallbackFuelPerEph))
            {
                bestFallback = entityId;
                bestFallbackPower = enginePower;
                bestFallbackFuelPerEph = fuelPerEph;
            }
        });

        EntityId resolved = bestCommercial != EntityId.Invalid
            ? bestCommercial
            : (bestFallback != EntityId.Invalid ? bestFallback : FindDesignEntityId(EngineFallbackName));

        if (resolved != EntityId.Invalid)
        {
            shippingLine.CommEngineEntityId = resolved.Id;
        }

        return resolved;
    }

    /// <summary>
    /// Higher power wins outright. Powers within 0.001 of each other count as a tie, and the tie
    /// goes to the lower fuel use. Example: 10 with fuel 0.4 beats a best of 10.0005 with fuel 0.5.
    /// </summary>
    private static bool IsPreferredEngine(
        double enginePower,
        double fuelPerEph,
        double bestPower,
        double bestFuelPerEph)
    {
        if (enginePower > bestPower)
            return true;

        return Math.Abs(enginePower - bestPower) < 0.001d
            && fuelPerEph < bestFuelPerEph;
    }

    /// <summary>
    /// An owner that is already set is never replaced, even if it is a different shipping line.
    /// </summary>
    private void EnsureClassOwnership(EntityId classEntityId, EntityId shippingLineEntityId)
    {
        IEntityRef? classEntity = _world.GetEntity(classEntityId);
        if (classEntity == null)
            return;

        if (!classEntity.Has<ShippingLineOwner>())
        {
            classEntity.Set(new ShippingLineOwner { ShippingLineEntityId = shippingLineEntityId.Id });
        }
    }

    /// <summary>
    /// The class name is matched ignoring case and the first hit in ForEach order is kept, so lines
    /// whose names build the same class name share one class.
    /// </summary>
    private EntityId FindClassEntityId(string className)
    {
        EntityId found = EntityId.Invalid;
        _world.ForEach<ShipClass>((EntityId entityId, ref ShipClass shipClass) =>
        {
            if (found != EntityId.Invalid)
                return;

            if (string.Equals(shipClass.ClassName.ToString(), className, StringComparison.OrdinalIgnoreCase))
                found = entityId;
        });

        return found;
    }

    /// <summary>
    /// Design names are matched ignoring case, and the first hit in iteration order is kept.
    /// </summary>
    private EntityId FindDesignEntityId(string designName)
    {
        EntityId found = EntityId.Invalid;
        _world.ForEach<ComponentDesign>((EntityId entityId, ref ComponentDesign design) =>
        {
            if (found != EntityId.Invalid)
                return;

            if (string.Equals(design.ComponentName.ToString(), designName, StringComparison.OrdinalIgnoreCase))
                found = entityId;
        });

        return found;
    }

    /// <summary>
    /// Gathers the class's components with their design state, which is Available when a design has
    /// no status. It feeds them to the calculator with fixed neutral modifiers and writes back
    /// size, armour width, flags, stats and cost breakdown.
    /// </summary>
    private void RecalculateClass(EntityId classEntityId)
    {
        IEntityRef? classEntity = _world.GetEntity(classEntityId);
        if (classEntity == null || !classEntity.Has<ShipClass>())
            return;

        ShipClass shipClass = classEntity.Get<ShipClass>();

        List<ComponentAggregate> aggregates = new();
        foreach ((EntityId designEntityId, ComponentDesign design, int quantity) in ClassComponentRegistry.GetClassComponentDesigns(_world, classEntityId))
        {
            DesignState designState = DesignState.Available;
            IEntityRef? designEntity = _world.GetEntity(designEntityId);
            if (designEntity != null && designEntity.Has<ComponentDesignStatus>())
                designState = designEntity.Get<ComponentDesignStatus>().State;

            aggregates.Add(new ComponentAggregate
            {
                Design = design,
                Status = designState,
                Quantity = quantity,
                Stats = ShipClassCalculator.ParseStatsJson(design.StatsJson.ToString()),
            });
        }

        // Max throws on an empty sequence, so a class with no components uses 0. Otherwise the
        // strongest single cloak reduction is used, not a sum.
        double cloakReduction = aggregates.Count == 0
            ? 0d
            : aggregates.Max(component => GetStat(component.Stats, "cloak_reduction_pct"));

        // A rate of zero or less from the race resolver is replaced by 400.
        double raceShipBuilding = RaceProductionRateResolver.GetRatesForFirstRaceOrDefault(_world).ShipbuildingRate;
        CalculationInput input = new()
        {
            ShipClass = shipClass,
            Components = aggregates,
            ShipbuildingRateTech = 1d,
            RaceShipBuilding = raceShipBuilding > 0d ? raceShipBuilding : 400d,
            CargoShuttleStrength = 0d,
            CargoShuttleLoadModifier = 1d,
            ThermalReductionModifier = 1d,
            CloakReduction = cloakReduction,
            ArmourPerHS = 1d,
        };

        ShipClassStats stats = ShipClassCalculator.Calculate(input);
        ClassBuildCost costBreakdown = ShipClassCalculator.CalculateBuildCost(input);

        shipClass.TotalSize = stats.FinalSizeHS;
        shipClass.ArmourWidth = stats.ArmourWidth;
        // A fighter needs a size above 0 and no more than 10 HS, plus deployment under 3 months.
        shipClass.FighterClass = stats.FinalSizeHS > 0d && stats.FinalSizeHS <= 10d && shipClass.PlannedDeployment < 3;
        shipClass.Commercial = true;
        shipClass.Locked = true;

        classEntity.Set(shipClass);
        classEntity.Set(stats);
        classEntity.Set(costBreakdown);
    }

    /// <summary>
    /// Sums fuel_capacity and msp_capacity times quantity over every ClassComponent of this class;
    /// designs without a stat add 0, and missing design entities are skipped.
    /// </summary>
    private (double FuelCapacity, double MspCapacity) ComputeClassCapacity(EntityId classEntityId)
    {
        double fuelCapacity = 0d;
        double mspCapacity = 0d;

        _world.ForEach<ClassComponent>((EntityId _, ref ClassComponent classComponent) =>
        {
            if (classComponent.ShipClassEntityId != classEntityId.Id)
                return;

            IEntityRef? designEntity = _world.GetEntity(new EntityId(classComponent.ComponentDesignEntityId, 0));
            if (designEntity == null || !designEntity.Has<ComponentDesign>())
                return;

            Dictionary<string, double> stats = ShipClassCalculator.ParseStatsJson(designEntity.Get<ComponentDesign>().StatsJson.ToString());
            fuelCapacity += GetStat(stats, "fuel_capacity") * classComponent.Quantity;
            mspCapacity += GetStat(stats, "msp_capacity") * classComponent.Quantity;
        });

        return (fuelCapacity, mspCapacity);
    }

    /// <summary>
    /// The number is one more than the count of this line's ships in this role, padded to three
    /// digits: four existing ships give "Name 005". Numbers above 999 print in full.
    /// </summary>
    private string GenerateShipName(EntityId shippingLineEntityId, CivilianShipRole role, string className)
    {
        int nextNumber = 1;

        _world.ForEach<CivilianShip>((EntityId _, ref CivilianShip civilianShip) =>
        {
            if (civilianShip.ShippingLineEntityId != shippingLineEntityId.Id)
                return;

            if (civilianShip.Role != role)
                return;

            nextNumber++;
        });

        return $"{className} {nextNumber:000}";
    }

    /// <summary>
    /// An empty suffix gives the company name or "Civilian Class"; otherwise "Acme" with
    /// "Freighter" gives "Acme Freighter", and an empty company name gives the suffix alone.
    /// </summary>
    private static string BuildClassName(string companyName, string suffix)
    {
        if (string.IsNullOrWhiteSpace(suffix))
        {
            return string.IsNullOrWhiteSpace(companyName)
                ? "Civilian Class"
                : companyName;
        }

        return string.IsNullOrWhiteSpace(companyName)
            ? suffix
            : companyName + " " + suffix;
    }

    /// <summary>
    /// Keeps Invalid as it is and resets any other id to generation 0, so ids can be compared
    /// whatever generation they were stored with.
    /// </summary>
    private static EntityId NormalizeEntityId(EntityId entityId)
    {
        return entityId == EntityId.Invalid
            ? EntityId.Invalid
            : new EntityId(entityId.Id, 0);
    }

    /// <summary>
    /// A missing stat reads as 0, which every caller treats as absent or unusable.
    /// </summary>
    private static double GetStat(IReadOnlyDictionary<string, double> stats, string key)
    {
        return stats.TryGetValue(key, out double value) ? value : 0d;
    }

    /// <summary>
    /// Blank names become empty, and longer names are cut to their first 32 characters.
    /// </summary>
    private static string ToMetadataName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        return value.Length <= 32 ? value : value.Substring(0, 32);
    }
}

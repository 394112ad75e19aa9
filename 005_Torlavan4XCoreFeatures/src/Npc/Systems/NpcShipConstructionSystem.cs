/*
 * Runs automated ship construction for each race that has a design philosophy. For each race, a
 * tracker component on the race entity decides whether the race is due; if so, the system collects
 * the race's naval shipyards, refreshes its components, designs the mandatory classes, and
 * reorders them by planner priority. Each idle shipyard then goes through TryOrderConstruction,
 * which picks one class, retools the shipyard, finds or creates the fleet for the class's
 * operational group, and queues a construction task. Two dictionaries are created per race and
 * shared by all of that race's shipyards in a pass. They cache group fleets and group ship counts,
 * so later shipyards see what earlier ones ordered.
 */
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Npc.Data;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Systems;
using Torlavan4X.Core.Features.Shipyard;
using Torlavan4X.Core.Features.Shipyard.Components;
using ShipyardComponent = Torlavan4X.Core.Features.Shipyard.Components.Shipyard;

namespace Torlavan4X.Core.Features.Npc.Systems;

/// <summary>
/// Automates NPR ship construction. Every 30 game days checks each standard
/// shipyard of every NPR race. When the shipyard is not upgrading and has no
/// active construction task, the system picks the next designed class that is
/// still needed and orders construction. Colony ships are checked first while
/// the race has fewer than three colonies, then the classes in doctrine
/// priority order.
/// </summary>
/// <remarks>
/// This system is marked <see cref="OverridableByCapabilityAttribute"/> keyed
/// on the <c>torlavan4x.ai.npr</c> capability.
/// </remarks>
[ModSystem(SystemGroup.Simulation)]
[RunOrder(55)]
[RunInterval(30.0 * 24.0 * 60.0 * 60.0)]
[OverridableByCapability("torlavan4x.ai.npr")]
public sealed class NpcShipConstructionSystem : ISystem
{
    /// <summary>
    /// Built once in the constructor from the same two registries, either of which may be null.
    /// </summary>
    private readonly NpcShipDesignService _designService;
    /// <summary>
    /// When null, Update skips the component auto-design step entirely.
    /// </summary>
    private readonly IGameRegistry? _registry;
    /// <summary>
    /// When null, no planner is found and the class order from the design service is kept as is.
    /// </summary>
    private readonly INpcBrainRegistry? _brainRegistry;
    /// <summary>
    /// 30 × 24 × 60 × 60 = 2,592,000 seconds. This value is stored in a race's tracker only when
    /// the tracker is first created; later checks read the interval saved on the tracker.
    /// </summary>
    private const double CheckIntervalSeconds = 30.0 * 24.0 * 60.0 * 60.0;

    public NpcShipConstructionSystem(IGameRegistry? registry = null,
        INpcBrainRegistry? brainRegistry = null)
    {
        _registry = registry;
        _brainRegistry = brainRegistry;
        _designService = new NpcShipDesignService(registry, brainRegistry);
    }

    /// <summary>
    /// Visits every entity that has both a design philosophy and a race component. Each early
    /// return inside the lambda skips only the current race, not the whole update.
    /// </summary>
    public void Update(IWorld world, GameTime time)
    {
        world.ForEach<NpcDesignPhilosophyComponent, RaceComponent>((raceId, ref philosophy, ref race) =>
        {
            // The due check comes first, so a race that is not due costs no shipyard scan or
            // design work.
            if (!IsTimeToCheck(world, raceId, time))
                return;

            // A race with no naval shipyard stops here, before any component or class design is
            // done.
            var colonies = FindColoniesWithShipyards(world, raceId);
            if (colonies.Count == 0)
                return;

            // Component refresh runs before class design within the same pass.
            if (_registry != null)
                NpcComponentAutoDesignService.EnsureBestComponents(world, _registry, (int)raceId.Id);

            // Returns (class, operational group) pairs. An empty list ends the race's pass without
            // touching any shipyard.
            var designedClassesByGroup = _designService.DesignAllMandatoryClassesWithGroups(world, raceId, in philosophy);
            if (designedClassesByGroup.Count == 0)
                return;

            // Order matters downstream, because TryOrderConstruction takes the first eligible
            // pair, so earlier groups win each idle shipyard.
            designedClassesByGroup = ReorderByDoctrinePriority(designedClassesByGroup, raceId, world);

            // Fresh for each race and passed to every shipyard call, so a fleet created or a ship
            // counted for one shipyard is reused by the next.
            var fleetByGroup = new Dictionary<string, EntityId>();
            var shipCountByGroup = new Dictionary<string, int>();

            // Each shipyard queues at most one construction task per pass.
            foreach (var (colonyId, shipyardId) in colonies)
                TryOrderConstruction(world, raceId, colonyId, shipyardId, designedClassesByGroup, fleetByGroup, shipCountByGroup, in philosophy);
        });
    }

    private List<(EntityId classId, string operationalGroupId)> ReorderByDoctrinePriority(
        List<(EntityId classId, string operationalGroupId)> groups, EntityId raceId, IWorld world)
    {
        // Either lookup may yield null. ReorderByPriority then returns the input list itself,
        // unchanged.
        var planner = _brainRegistry?.Get<INpcConstructionPlanner>();
        var priorityGroups = planner?.PriorityOperationalGroups(world, raceId);
        return ReorderByPriority(groups, priorityGroups);
    }

    /// <summary>
    /// OrderBy is a stable sort: listed groups come first by their index, and unlisted groups share
    /// int.MaxValue and keep their original relative order. Example: priorities [b, a] applied to
    /// [(c1,a),(c2,x),(c3,b)] gives [(c3,b),(c1,a),(c2,x)].
    /// </summary>
    internal static List<(EntityId classId, string operationalGroupId)> ReorderByPriority(
        List<(EntityId classId, string operationalGroupId)> groups,
        IReadOnlyList<string>? priorityGroups)
    {
        if (priorityGroups == null || priorityGroups.Count == 0)
            return groups;

        var rank = new Dictionary<string, int>(priorityGroups.Count);
        // A group named twice takes its later index, since each assignment overwrites the earlier
        // one.
        for (int i = 0; i < priorityGroups.Count; i++)
            rank[priorityGroups[i]] = i;

        return groups
            .OrderBy(t => rank.TryGetValue(t.operationalGroupId, out var r) ? r : int.MaxValue)
            .ToList();
    }

    /// <summary>
    /// A race without a tracker gets one stamped with the current time and is due at once. After
    /// that, the race is due once the stored interval has elapsed, and the stamp moves to now.
    /// Example: a last check at 1,000,000 s with an interval of 2,592,000 s is due again at
    /// 3,592,000 s. A missing race entity is never due.
    /// </summary>
    private static bool IsTimeToCheck(IWorld world, EntityId raceId, GameTime time)
    {
        var raceEntity = world.GetEntity(raceId);
        if (raceEntity == null)
            return false;

        if (!raceEntity.Has<NpcShipyardCycleTrackerComponent>())
        {
            raceEntity.Set(new NpcShipyardCycleTrackerComponent
            {
                LastCheckTime = time.TotalTime,
                CheckIntervalSeconds = CheckIntervalSeconds,
            });
            return true;
        }

        // Held by ref, so the assignment to LastCheckTime below updates the stored tracker in
        // place.
        ref var tracker = ref raceEntity.Get<NpcShipyardCycleTrackerComponent>();
        if (time.TotalTime - tracker.LastCheckTime >= tracker.CheckIntervalSeconds)
        {
            tracker.LastCheckTime = time.TotalTime;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Keeps only Naval shipyards whose RaceId equals this race, each paired with an EntityId built
    /// from the shipyard's ColonyId.
    /// </summary>
    private static List<(EntityId colonyId, EntityId shipyardId)> FindColoniesWithShipyards(IWorld world, EntityId raceId)
    {
        var results = new List<(EntityId, EntityId)>();
        world.ForEach<ShipyardComponent>((shipyardId, ref shipyard) =>
        {
            if (shipyard.RaceId != raceId)
                return;
            if (shipyard.Type != ShipyardType.Naval)
                return;
            results.Add((new EntityId(shipyard.ColonyId.Id, 0), shipyardId));
        });
        return results;
    }

    /// <summary>
    /// Skips a shipyard that is missing, upgrading, or has an unpaused task. Otherwise it picks a
    /// class in two stages. First it tries the colony_ship group while the race has fewer than
    /// three colonies. Failing that, it takes the first listed class whose built-plus-queued count
    /// is below its element target, that passes the military deferral, and that meets its group's
    /// tech requirement.
    /// </summary>
    private void TryOrderConstruction(
        IWorld world,
        EntityId raceId,
        EntityId colonyId,
        EntityId shipyardId,
        List<(EntityId classId, string operationalGroupId)> designedClassesByGroup,
        Dictionary<string, EntityId> fleetByGroup,
        Dictionary<string, int> shipCountByGroup,
        in NpcDesignPhilosophyComponent philosophy)
    {
        var shipyardEntity = world.GetEntity(shipyardId);
        if (shipyardEntity == null || !shipyardEntity.Has<ShipyardComponent>())
            return;

        ref var shipyard = ref shipyardEntity.Get<ShipyardComponent>();

        if (shipyard.UpgradeType != ShipyardUpgradeType.None)
            return;

        // Paused tasks are not counted, so a shipyard holding only paused tasks can still receive
        // a new order.
        var activeTasks = CountActiveTasks(world, shipyardId);
        if (activeTasks > 0)
            return;

        EntityId chosenClass = EntityId.Invalid;
        string chosenGroupId = string.Empty;

        // The colony-ship pick uses group-level counts (fleet ships plus queued tasks, against the
        // summed element target), unlike the per-class counts in the loop below.
        if (NpcColonyExpansionSystem.CountNprColonies(world, raceId) < 3)
        {
            var colonyShipPick = TryPickGroup(designedClassesByGroup, world, raceId, "colony_ship", shipCountByGroup);
            if (colonyShipPick.HasValue)
            {
                chosenClass = colonyShipPick.Value.classId;
                chosenGroupId = colonyShipPick.Value.operationalGroupId;
            }
        }

        // Computed once per shipyard call from live ships and all queued construction tasks. A
        // task queued for an earlier shipyard in the same pass is therefore already counted.
        var classShipCounts = BuildClassShipCounts(world, raceId);
        var deferMilitaryBuilds = ShouldDeferMilitaryBuilds(world, raceId, designedClassesByGroup, classShipCounts);

        foreach (var (classId, groupId) in designedClassesByGroup)
        {
            // When the colony-ship pick succeeded, this break skips the whole loop.
            if (chosenClass != EntityId.Invalid)
                break;

            // A class with no matching template element in its group has no target and is never
            // picked here.
            if (!TryGetElementTarget(world, classId, groupId, out var target))
                continue;

            // Example: a target of 3 with 2 live ships and 1 queued task gives built = 3, so the
            // class is skipped.
            var built = classShipCounts.GetValueOrDefault(classId.Id, 0);
            if (built >= target)
                continue;

            // Non-military groups are still eligible while military builds are deferred.
            if (deferMilitaryBuilds && IsMilitaryOperationalGroup(groupId))
                continue;

            if (ClassMeetsGroupRequirement(world, classId, groupId))
            {
                chosenClass = classId;
                chosenGroupId = groupId;
                break;
            }
        }

        // An Id of 0 is rejected alongside Invalid.
        if (chosenClass == EntityId.Invalid || chosenClass.Id == 0)
            return;

        var classEntity = world.GetEntity(chosenClass);
        if (classEntity == null || !classEntity.Has<ShipClass>())
            return;

        var shipClassRef = classEntity.Get<ShipClass>();
        // A class larger than the shipyard's capacity raises the capacity directly to the class
        // size and clears any pending upgrade target and type, instead of ordering an upgrade.
        if (shipClassRef.TotalSize > shipyard.Capacity)
        {
            shipyard.Capacity = (int)shipClassRef.TotalSize;
            shipyard.CapacityTarget = 0;
            shipyard.UpgradeType = ShipyardUpgradeType.None;
        }

        // The shipyard is retooled on every order, even when the chosen class is unchanged.
        shipyard.TooledClassId = chosenClass;
        shipyardEntity.Set(shipyard);

        // Ensures at least one slipway exists before the task is queued.
        if (shipyard.Slipways < 1)
        {
            shipyard.Slipways = 1;
            shipyardEntity.Set(shipyard);
        }

        var fleetId = ResolveOperationalGroupFleet(world, raceId, colonyId, chosenGroupId, fleetByGroup, in philosophy);

        var adminCommandId = AdminCommandSeedingSystem.EnsureRootAdminCommand(world, raceId, colonyId);

        var shipName = GenerateShipName(world, chosenClass);

        CreateConstructionTask(world, shipyardEntity, chosenClass, fleetId, adminCommandId, shipName);

        // Bumps this pass's group count, so colony-ship checks at later shipyards of the race see
        // the order.
        if (!shipCountByGroup.TryGetValue(chosenGroupId, out var currentCount))
            currentCount = GetCurrentShipCount(world, raceId, chosenGroupId, shipCountByGroup);
        shipCountByGroup[chosenGroupId] = currentCount + 1;
    }

    /// <summary>
    /// Queues a construction task through the shipyard factory, flagged commercial when the class
    /// says so. It then fills the task's mineral needs, sets TotalBP from the class build cost (1
    /// when the class entity is missing), and resets CompletedBP to 0. If the new task entity
    /// cannot be fetched, its id is returned without minerals or BP set.
    /// </summary>
    internal static EntityId CreateConstructionTask(
        IWorld world,
        IEntityRef shipyardEntity,
        EntityId classId,
        EntityId fleetId,
        EntityId adminCommandId,
        string shipName)
    {
        var classEntity = world.GetEntity(classId);
        var isCommercialClass = classEntity != null &&
            classEntity.Has<ShipClass>() &&
            classEntity.Get<ShipClass>().Commercial;

        var taskId = ShipyardEntityFactory.CreateTask(
            world,
            shipyardEntity,
            ShipyardTaskType.Construction,
            shipId: EntityId.Invalid,
            shipClassId: classId,
            refitClassId: EntityId.Invalid,
            fleetId: fleetId,
            adminId: adminCommandId,
            isCommercial: isCommercialClass,
            requestedName: shipName);

        var task = world.GetEntity(taskId);
        if (task == null)
            return taskId;

        ShipyardCommandSupport.PopulateTaskMinerals(world, task);

        ref var taskComp = ref task.Get<ShipyardTask>();
        taskComp.TotalBP = classEntity != null ? ResolveClassBuildBp(classEntity) : 1;
        taskComp.CompletedBP = 0;
        task.Set(taskComp);

        return taskId;
    }

    /// <summary>
    /// A positive cached build cost wins; otherwise size is used, with a floor of 1. Example: a
    /// cost of 0 and a size of 0.4 give 1.0. This relies on ShipClass being present whenever the
    /// cached cost is absent or not positive.
    /// </summary>
    private static double ResolveClassBuildBp(IEntityRef classEntity)
    {
        if (classEntity.Has<ShipClassStats>())
        {
            var cached = classEntity.Get<ShipClassStats>().TotalBuildCost;
            if (cached > 0)
                return cached;
        }
        return Math.Max(1.0, classEntity.Get<ShipClass>().TotalSize);
    }

    /// <summary>
    /// Example: class "Frigate" with TotalBuilt 7 gives "Frigate 008"; D3 pads to three digits, and
    /// larger numbers print in full. A missing class or a blank name falls back to "NPR Ship".
    /// </summary>
    private static string GenerateShipName(IWorld world, EntityId classId)
    {
        var classEntity = world.GetEntity(classId);
        if (classEntity == null || !classEntity.Has<ShipClass>())
            return "NPR Ship";

        var cls = classEntity.Get<ShipClass>();
        var baseName = cls.ClassName.ToString().Trim();
        if (string.IsNullOrWhiteSpace(baseName))
            baseName = "NPR Ship";

        var nextNumber = cls.TotalBuilt + 1;
        return $"{baseName} {nextNumber:D3}";
    }

    /// <summary>
    /// Lookup order: the per-pass cache, then an existing fleet of the race tagged with the group,
    /// then a new fleet. A new fleet is named from the registered group definition, or else from
    /// the raw group id. It gets an assignment with zero current ships and a target equal to the
    /// summed element counts, and receives the group's standing orders with force. Every result is
    /// stored in the cache.
    /// </summary>
    internal static EntityId ResolveOperationalGroupFleet(
        IWorld world,
        EntityId raceId,
        EntityId homeColonyId,
        string operationalGroupId,
        Dictionary<string, EntityId> fleetByGroup,
        in NpcDesignPhilosophyComponent philosophy)
    {
        if (fleetByGroup.TryGetValue(operationalGroupId, out var cached) && cached != EntityId.Invalid)
            return cached;

        var existing = EntityId.Invalid;
        world.ForEach<FleetComponent, NpcFleetAssignmentComponent>((fleetId, ref fleet, ref assignment) =>
        {
            // After a match, the remaining visits return early, so with several tagged fleets the
            // first one visited wins.
            if (existing != EntityId.Invalid)
                return;
            if (fleet.RaceEntityId != raceId.Id)
                return;
            if (assignment.OperationalGroupId.ToString() != operationalGroupId)
                return;
            existing = fleetId;
        });

        if (existing != EntityId.Invalid)
        {
            fleetByGroup[operationalGroupId] = existing;
            return existing;
        }

        var adminCmd = AdminCommandSeedingSystem.EnsureRootAdminCommand(world, raceId, homeColonyId);

        var fleetName = NpcOperationalGroupRegistry.TryGetById(operationalGroupId, out var def) && def != null
            ? def.Name
            : operationalGroupId;

        var fleetId = FleetFactory.CreateFleet(world, fleetName, raceId, adminCmd, homeColonyId);

        var fleetEntity = world.GetEntity(fleetId);
        if (fleetEntity != null)
        {
            var targetCount = GetTargetShipCount(operationalGroupId);

            fleetEntity.Set(new NpcFleetAssignmentComponent
            {
                OperationalGroupId = operationalGroupId,
                ProgressionOrder = 0,
                DeploymentZone = 0,
                CurrentShipCount = 0,
                TargetShipCount = targetCount,
            });

            NpcStandingOrders.AssignFromGroup(world, fleetId, operationalGroupId, force: true);
        }

        fleetByGroup[operationalGroupId] = fleetId;
        return fleetId;
    }

    // Sums both NumShips and RandomNumShips over every element of the
    // operational group, as read from NpcOperationalGroupElementRegistry.
    private static int GetTargetShipCount(string operationalGroupId)
    {
        var elements = NpcOperationalGroupElementRegistry.GetByOperationalGroup(operationalGroupId);
        int total = 0;
        foreach (var el in elements)
        {
            // Example: elements (2 fixed, 1 random) and (3, 0) give a target of 6.
            total += el.NumShips + el.RandomNumShips;
        }
        return total;
    }

    /// <summary>
    /// A group id that is not registered counts as non-military.
    /// </summary>
    internal static bool IsMilitaryOperationalGroup(string operationalGroupId)
    {
        if (!NpcOperationalGroupRegistry.TryGetById(operationalGroupId, out var def) || def == null)
            return false;
        return def.MobileMilitary || def.OffensiveForce || def.StaticForce;
    }

    /// <summary>
    /// Defers only when the race has a directive with a non-empty doctrine id and a positive
    /// warship share, and military ships already make up at least that share of the ships of
    /// designed classes. Example: a share of 0.4 with 3 military ships out of 7 gives about 0.43,
    /// so military groups are skipped.
    /// </summary>
    internal static bool ShouldDeferMilitaryBuilds(IWorld world, EntityId raceId,
        List<(EntityId classId, string operationalGroupId)> designedClassesByGroup,
        Dictionary<long, int> classCounts)
    {
        var raceEntity = world.GetEntity(raceId);
        if (raceEntity == null || !raceEntity.Has<StrategicDirectiveComponent>())
            return false;

        var directive = raceEntity.Get<StrategicDirectiveComponent>();
        if (string.IsNullOrEmpty((string)directive.ActiveDoctrineId))
            return false;

        float warshipShare = directive.IndustryWarshipShare;
        if (warshipShare <= 0f)
            return false;

        int totalDesigned = 0;
        int militaryDesigned = 0;
        // A class listed under several groups is counted once per listing.
        foreach (var (classId, groupId) in designedClassesByGroup)
        {
            var built = classCounts.GetValueOrDefault(classId.Id, 0);
            totalDesigned += built;
            if (IsMilitaryOperationalGroup(groupId))
                militaryDesigned += built;
        }

        // With nothing built yet there is no ratio, so builds are not deferred.
        if (totalDesigned == 0)
            return false;

        float militaryRatio = (float)militaryDesigned / totalDesigned;
        return militaryRatio >= warshipShare;
    }

    /// <summary>
    /// Counts per class id: each live, non-destroyed ship of the race with a positive class id,
    /// plus each of the race's construction tasks with a valid class, in any shipyard and whether
    /// paused or not.
    /// </summary>
    internal static Dictionary<long, int> BuildClassShipCounts(IWorld world, EntityId raceId)
    {
        var counts = new Dictionary<long, int>();

        world.ForEach<ShipInstance, ShipClassRef>((_, ref ship, ref classRef) =>
        {
            if (ship.RaceEntityId != raceId.Id || ship.Destroyed)
                return;
            if (classRef.ClassEntityId <= 0)
                return;
            counts.TryGetValue(classRef.ClassEntityId, out var c);
            counts[classRef.ClassEntityId] = c + 1;
        });

        world.ForEach<ShipyardTask>((_, ref task) =>
        {
            if (task.RaceId != raceId)
                return;
            if (task.TaskType != ShipyardTaskType.Construction)
                return;
            if (task.ClassId == EntityId.Invalid)
                return;
            counts.TryGetValue(task.ClassId.Id, out var c);
            counts[task.ClassId.Id] = c + 1;
        });

        return counts;
    }

    /// <summary>
    /// Matches the class's template id against the group's elements, and the first match's NumShips
    /// plus RandomNumShips becomes the target. A class without NpcDesignedClassComponent returns
    /// false with a target of 0.
    /// </summary>
    internal static bool TryGetElementTarget(IWorld world, EntityId classId, string groupId, out int target)
    {
        target = 0;
        var classEntity = world.GetEntity(classId);
        if (classEntity == null || !classEntity.Has<NpcDesignedClassComponent>())
            return false;

        var templateId = classEntity.Get<NpcDesignedClassComponent>().TemplateId.ToString();
        var elements = NpcOperationalGroupElementRegistry.GetByOperationalGroup(groupId);
        foreach (var el in elements)
        {
            if (el.ShipDesignTemplateId == templateId)
            {
                target = el.NumShips + el.RandomNumShips;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Passes when the group is unregistered, the requirement is blank, the class or its stats are
    /// missing, or the requirement string is not one of the four handled below. Only those four
    /// strings test a stat.
    /// </summary>
    internal static bool ClassMeetsGroupRequirement(IWorld world, EntityId classId, string operationalGroupId)
    {
        if (!NpcOperationalGroupRegistry.TryGetById(operationalGroupId, out var def) || def == null)
            return true;

        var requirement = def.TechRequirement;
        if (string.IsNullOrWhiteSpace(requirement))
            return true;

        var classEntity = world.GetEntity(classId);
        if (classEntity == null || !classEntity.Has<ShipClassStats>())
            return true;

        var stats = classEntity.Get<ShipClassStats>();
        return requirement switch
        {
            "jump_stabilisation" => stats.HasJumpStabilization,
            "terraforming_module" => stats.TerraformingRate > 0,
            "fuel_tank_large" => stats.FuelCapacity > 0,
            "transport_colonist" => stats.ColonistCapacity > 0,
            _ => true
        };
    }

    /// <summary>
    /// Only the first pair of the requested group is examined. If that group is full or the class
    /// fails its requirement, null is returned without trying other classes of the same group.
    /// </summary>
    private static (EntityId classId, string operationalGroupId)? TryPickGroup(
        List<(EntityId classId, string operationalGroupId)> designedClassesByGroup,
        IWorld world,
        EntityId raceId,
        string groupId,
        Dictionary<string, int> shipCountByGroup)
    {
        foreach (var (cId, gId) in designedClassesByGroup)
        {
            if (gId != groupId)
                continue;

            var target = GetTargetShipCount(gId);
            var current = GetCurrentShipCount(world, raceId, gId, shipCountByGroup);
            if (current >= target)
                return null;

            if (!ClassMeetsGroupRequirement(world, cId, gId))
                return null;

            return (cId, gId);
        }
        return null;
    }

    /// <summary>
    /// Group count = ships in the race's fleets tagged with the group, plus the race's construction
    /// tasks whose target fleet carries that tag. The result is cached for the rest of the pass, so
    /// repeat calls do no scanning.
    /// </summary>
    private static int GetCurrentShipCount(IWorld world, EntityId raceId, string operationalGroupId, Dictionary<string, int> cache)
    {
        if (cache.TryGetValue(operationalGroupId, out var cached))
            return cached;

        int count = 0;

        world.ForEach<FleetComponent, NpcFleetAssignmentComponent>((_, ref fleet, ref assignment) =>
        {
            if (fleet.RaceEntityId != raceId.Id)
                return;
            if (assignment.OperationalGroupId.ToString() != operationalGroupId)
                return;
            count += fleet.ShipCount;
        });

        world.ForEach<ShipyardTask>((_, ref task) =>
        {
            if (task.RaceId != raceId)
                return;
            if (task.TaskType != ShipyardTaskType.Construction)
                return;
            if (task.FleetId == EntityId.Invalid)
                return;
            var fleetEntity = world.GetEntity(task.FleetId);
            if (fleetEntity == null || !fleetEntity.Has<NpcFleetAssignmentComponent>())
                return;
            if (fleetEntity.Get<NpcFleetAssignmentComponent>().OperationalGroupId.ToString() != operationalGroupId)
                return;
            count++;
        });

        cache[operationalGroupId] = count;
        return count;
    }

    /// <summary>
    /// Counts every unpaused task on this shipyard, of any task type.
    /// </summary>
    private static int CountActiveTasks(IWorld world, EntityId shipyardId)
    {
        int count = 0;
        world.ForEach<ShipyardTask>((_, ref task) =>
        {
            if (task.ShipyardId == shipyardId && !task.Paused)
                count++;
        });
        return count;
    }
}

/*
 * Carries out jump-point transits that fleets are ordered to make through their waypoints. Each
 * update finds every fleet's lowest-ordered waypoint and keeps those whose actions ask for a
 * standard or squadron transit. It then runs them in a second pass, so no entity is created or
 * destroyed during the scan. A transit resolves the jump point (and an unexplored destination),
 * requires the fleet to be within one unit of it and gets approval from
 * JumpTransitValidationService. It then links both jump points, moves the fleet or splits it into
 * squadron fleets, applies jump shock, marks survey state, removes the used waypoint, recounts
 * ships and speeds, publishes an event and may queue an NPR spawn. A failure clears all of the
 * fleet's waypoints and publishes a failure event instead.
 */
namespace Torlavan4X.Core.Features.Ship.Systems;

using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.State;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.Npc;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.SystemGeneration;
using Torlavan4X.Core.Features.SystemView;
using Torlavan4X.Core.Features.SpaceMasterSpawn;

/// <summary>
/// Registered as a ship-group system that runs after the simulation tick with RunOrder(1).
/// </summary>
[ModSystem(SystemGroup.Ship)]
[RunPhase(SystemRunPhase.AfterSimulationTick)]
[RunOrder(1)]
public sealed class TransitExecutionSystem : ISystem
{
    /// <summary>
    /// Snapshot taken during the scan pass: the waypoint is copied by value, so later reads of X, Y
    /// or SystemBodyEntityId see the values as they were when the fleet was scanned.
    /// </summary>
    private readonly record struct PendingTransit(
        EntityId FleetId,
        EntityId WaypointId,
        FleetWaypoint Waypoint,
        TransitType TransitType);

    /// <summary>
    /// Optional; when null, no transit or failure events are published.
    /// </summary>
    private readonly IEventBus? _eventBus;
    private readonly IGameLogger? _logger;
    /// <summary>
    /// Decides whether a fleet may jump and supplies the destination jump point, the ship list and,
    /// for squadron transits, the per-squadron plans.
    /// </summary>
    private readonly JumpTransitValidationService _validationService;
    /// <summary>
    /// Source of values in [0, 1) for jump-shock rolls and squadron spawn offsets; it defaults to
    /// Random.Shared.NextDouble and can be injected to make those rolls repeatable.
    /// </summary>
    private readonly Func<double> _nextDouble;
    /// <summary>
    /// Reused buffers, cleared at the start of each use, so each update does not allocate new
    /// lists.
    /// </summary>
    private readonly List<PendingTransit> _pendingTransits = new();
    private readonly List<EntityId> _actionIdsToDestroy = new();
    private readonly List<(EntityId WaypointId, int OrderIndex)> _waypointsToNormalize = new();
    /// <summary>
    /// Separate from _nextDouble, so an injected _nextDouble does not control the NPR chance checks
    /// or NPR starting level.
    /// </summary>
    private readonly Random _nprChanceRandom = new Random();

    /// <summary>
    /// Every dependency is optional; only the validation service and random source get defaults.
    /// </summary>
    internal TransitExecutionSystem(
        IEventBus? eventBus = null,
        IGameLogger? logger = null,
        JumpTransitValidationService? validationService = null,
        Func<double>? nextDouble = null)
    {
        _eventBus = eventBus;
        _logger = logger;
        _validationService = validationService ?? new JumpTransitValidationService();
        _nextDouble = nextDouble ?? Random.Shared.NextDouble;
    }

    public void Update(IWorld world, GameTime time)
    {
        // A zero or negative step, such as a paused game, executes no transits.
        if (time.DeltaTime <= 0)
            return;

        _pendingTransits.Clear();

        // First pass only reads: it records which fleets have a transit order at their current
        // waypoint.
        world.ForEach<FleetComponent>((EntityId fleetId, ref FleetComponent _) =>
        {
            if (!TryFindCurrentWaypoint(world, fleetId, out var waypointId, out var waypoint))
                return;

            // A current waypoint without a transit action is left for other systems; the fleet is
            // skipped.
            if (!TryResolveTransitAction(world, waypointId, out var transitType))
                return;

            _pendingTransits.Add(new PendingTransit(fleetId, waypointId, waypoint, transitType));
        });

        // Second pass runs the transits in scan order. This is where fleets, ships, waypoints and
        // new entities are changed.
        for (var index = 0; index < _pendingTransits.Count; index++)
            ExecutePendingTransit(world, _pendingTransits[index], time.TotalTime);
    }

    private void ExecutePendingTransit(
        IWorld world,
        PendingTransit pendingTransit,
        double totalTime)
    {
        // The waypoint's body reference is the source jump point; zero or a negative value becomes
        // Invalid and fails at once.
        var sourceJumpPointId = NormalizeEntityId(pendingTransit.Waypoint.SystemBodyEntityId);
        if (sourceJumpPointId == EntityId.Invalid)
        {
            HandleTransitFailure(world, pendingTransit, totalTime, "Transit waypoint does not reference a jump point");
            return;
        }

        var sourceJumpPointEntity = world.GetEntity(sourceJumpPointId);
        if (sourceJumpPointEntity == null || !sourceJumpPointEntity.Has<JumpPointComponent>())
        {
            HandleTransitFailure(world, pendingTransit, totalTime, "Destination jump point could not be resolved");
            return;
        }

        var sourceJumpPoint = sourceJumpPointEntity.Get<JumpPointComponent>();
        var fleetEntity = world.GetEntity(pendingTransit.FleetId);
        // A fleet that vanished between passes is dropped silently, with no failure event.
        if (fleetEntity == null || !fleetEntity.Has<FleetComponent>())
            return;

        // If destination is unexplored, resolve it now at transit time
        if (sourceJumpPoint.LinkedSystemEntityId == 0L)
        {
            // A link of 0 on the source jump point marks it as unexplored. Resolving it writes the
            // link into the component, which is why it is read again afterwards.
            if (!JumpPointLinkResolver.ResolveUnexploredDestination(world, sourceJumpPointId))
            {
                HandleTransitFailure(world, pendingTransit, totalTime, "Could not resolve unexplored jump point destination");
                return;
            }
            // Re-read the jump point component to get the resolved destination
            sourceJumpPoint = sourceJumpPointEntity.Get<JumpPointComponent>();
        }

        var fleet = fleetEntity.Get<FleetComponent>();
        // A fleet that has not reached the jump point yet returns without changes. The waypoint
        // stays, so the transit is tried again on a later update. The check uses the re-read jump
        // point's system and coordinates.
        if (!IsFleetAtWaypoint(in fleet, in sourceJumpPoint))
            return;

        // Validation failure routes its own reason text into the failure event and log.
        var validation = _validationService.Validate(world, pendingTransit.FleetId, sourceJumpPointId, pendingTransit.TransitType);
        if (!validation.Success)
        {
            HandleTransitFailure(world, pendingTransit, totalTime, validation.FailureReason);
            return;
        }

        var destinationJumpPointEntity = world.GetEntity(validation.DestinationJumpPointId);
        if (destinationJumpPointEntity == null || !destinationJumpPointEntity.Has<JumpPointComponent>())
        {
            HandleTransitFailure(world, pendingTransit, totalTime, "Destination jump point could not be resolved");
            return;
        }

        var destinationJumpPoint = destinationJumpPointEntity.Get<JumpPointComponent>();
        // Runs before either transit path, so both jump points already point at each other when
        // the fleet arrives.
        SyncJumpPointLink(sourceJumpPointEntity, destinationJumpPointEntity, pendingTransit.FleetId, sourceJumpPointId, validation.DestinationJumpPointId);

        // Any transit type other than Standard takes the squadron path.
        if (pendingTransit.TransitType == TransitType.Standard)
        {
            ExecuteStandardTransit(world, pendingTransit, validation, sourceJumpPoint, destinationJumpPoint, totalTime);
            return;
        }

        ExecuteSquadronTransit(world, pendingTransit, validation, sourceJumpPoint, destinationJumpPoint, totalTime);
    }

    private void ExecuteStandardTransit(
        IWorld world,
        PendingTransit pendingTransit,
        JumpTransitValidationResult validation,
        JumpPointComponent sourceJumpPoint,
        JumpPointComponent destinationJumpPoint,
        double totalTime)
    {
        var fleetEntity = world.GetEntity(pendingTransit.FleetId);
        if (fleetEntity == null || !fleetEntity.Has<FleetComponent>())
            return;

        // Taken by ref so ApplyTransitToFleet writes straight into the stored component. Later
        // reads of fleet.RaceEntityId see the same storage.
        ref var fleet = ref fleetEntity.Get<FleetComponent>();
        ApplyTransitToFleet(
            fleetEntity,
            ref fleet,
            validation.DestinationJumpPointId,
            in destinationJumpPoint,
            destinationJumpPoint.X,
            destinationJumpPoint.Y,
            totalTime);

        // Every ship the validation result lists for the fleet gets jump shock, not only ships in
        // a plan.
        ApplyJumpShockToShips(world, validation.FleetShipIds, pendingTransit.TransitType, totalTime);
        UpdateSurveyStateForTransit(
            world,
            NormalizeEntityId(fleet.RaceEntityId),
            NormalizeEntityId(pendingTransit.Waypoint.SystemBodyEntityId),
            validation.DestinationJumpPointId);
        // The used waypoint and its actions are removed before renumbering. The remaining
        // waypoints then start again at index 0, and the fleet keeps its speed only if more
        // remain.
        DestroyWaypointWithActions(world, pendingTransit.WaypointId);
        NormalizeFleetWaypointOrderIndices(world, pendingTransit.FleetId);
        // The same fleet is passed as the only tracked fleet and as the primary, so its ship count
        // is refreshed. It keeps moving only when waypoints remain.
        RestoreFleetSpeedAfterTransit(world, pendingTransit.FleetId, pendingTransit.FleetId);
        // The event position is the destination jump point itself, and the event is flagged as an
        // unexplored transit when validation says so.
        PublishTransitEvent(
            world,
            pendingTransit.FleetId,
            NormalizeEntityId(fleet.RaceEntityId),
            NormalizeEntityId(destinationJumpPoint.SystemEntityId),
            validation.IsUnexploredTransit,
            destinationJumpPoint.X,
            destinationJumpPoint.Y,
            totalTime,
            validation.FailureReason);
        _logger?.Debug("Transit", $"Fleet {pendingTransit.FleetId.Id} transited to jump point {validation.DestinationJumpPointId.Id}.");

        // Check for NPR generation on unexplored destination transits.
        if (validation.IsUnexploredTransit)
        {
            // The race id is passed raw here; CheckNprGenerationOnTransit normalizes it itself.
            CheckNprGenerationOnTransit(world, fleet.RaceEntityId, destinationJumpPoint.SystemEntityId);
        }
    }

    private void ExecuteSquadronTransit(
        IWorld world,
        PendingTransit pendingTransit,
        JumpTransitValidationResult validation,
        JumpPointComponent sourceJumpPoint,
        JumpPointComponent destinationJumpPoint,
        double totalTime)
    {
        var primaryFleetEntity = world.GetEntity(pendingTransit.FleetId);
        if (primaryFleetEntity == null || !primaryFleetEntity.Has<FleetComponent>())
            return;

        // A copy taken before any move, so fleets created below start from the primary fleet's
        // pre-transit system and position. ApplyTransitToFleet then relocates them.
        var primaryFleet = primaryFleetEntity.Get<FleetComponent>();
        // Starts with the primary fleet; fleets created for later plans are appended so their ship
        // counts and speeds are recomputed at the end.
        var createdFleetIds = new List<EntityId> { pendingTransit.FleetId };

        // All ships lose sub-fleet and squadron memberships before the split, because those
        // groupings no longer match the new fleets.
        ClearOrganizationRefs(world, validation.FleetShipIds);

        for (var index = 0; index < validation.SquadronPlans.Count; index++)
        {
            var plan = validation.SquadronPlans[index];
            // Plan 0 stays in the original fleet and its ships are not reassigned. Each later plan
            // gets a new fleet whose name uses a 1-based number, so the second plan becomes
            // "<name> Squadron 2".
            var targetFleetId = index == 0
                ? pendingTransit.FleetId
                : CreateTransitFleet(world, primaryFleet, BuildSquadronFleetName(primaryFleet.Name.ToString(), index + 1));

            if (index > 0)
            {
                createdFleetIds.Add(targetFleetId);
                MoveShipsToFleet(world, plan.ShipIds, targetFleetId);
            }

            var targetFleetEntity = world.GetEntity(targetFleetId);
            if (targetFleetEntity == null || !targetFleetEntity.Has<FleetComponent>())
                continue;

            ref var targetFleet = ref targetFleetEntity.Get<FleetComponent>();
            // Each plan rolls its own offset, so squadrons arrive scattered around the destination
            // jump point rather than stacked on it.
            var (spawnX, spawnY) = ResolveSquadronOffset(in destinationJumpPoint, plan.MaxSquadronSize);
            ApplyTransitToFleet(
                targetFleetEntity,
                ref targetFleet,
                validation.DestinationJumpPointId,
                in destinationJumpPoint,
                spawnX,
                spawnY,
                totalTime);

            // Only this plan's ships are shocked here; ships that are in no plan get no jump shock
            // on this path.
            ApplyJumpShockToShips(world, plan.ShipIds, pendingTransit.TransitType, totalTime);
        }

        UpdateSurveyStateForTransit(
            world,
            NormalizeEntityId(primaryFleet.RaceEntityId),
            NormalizeEntityId(pendingTransit.Waypoint.SystemBodyEntityId),
            validation.DestinationJumpPointId);
        DestroyWaypointWithActions(world, pendingTransit.WaypointId);
        NormalizeFleetWaypointOrderIndices(world, pendingTransit.FleetId);
        // Recounts ships in the primary fleet and every new fleet. The new fleets have no
        // waypoints and are never the primary, so they end with speed 0.
        RestoreFleetSpeedAfterTransit(world, createdFleetIds, pendingTransit.FleetId);
        PublishTransitEvent(
            world,
            pendingTransit.FleetId,
            NormalizeEntityId(primaryFleet.RaceEntityId),
            NormalizeEntityId(destinationJumpPoint.SystemEntityId),
            validation.IsUnexploredTransit,
            destinationJumpPoint.X,
            destinationJumpPoint.Y,
            totalTime,
            validation.FailureReason);
        // The event uses the destination jump point's position even though squadrons were placed
        // at offsets from it.
        _logger?.Info("Transit", $"Fleet {pendingTransit.FleetId.Id} completed squadron transit to system {destinationJumpPoint.SystemEntityId}.");

        // Check for NPR generation on unexplored destination transits.
        if (validation.IsUnexploredTransit)
        {
            CheckNprGenerationOnTransit(world, primaryFleet.RaceEntityId, destinationJumpPoint.SystemEntityId);
        }
    }

    /// <summary>
    /// Puts the fleet back into a stopped, order-free state and reports why the jump did not
    /// happen.
    /// </summary>
    private void HandleTransitFailure(
        IWorld world,
        PendingTransit pendingTransit,
        double totalTime,
        string failureReason)
    {
        var fleetEntity = world.GetEntity(pendingTransit.FleetId);
        if (fleetEntity == null || !fleetEntity.Has<FleetComponent>())
            return;

        var destinationJumpPointId = NormalizeEntityId(pendingTransit.Waypoint.SystemBodyEntityId);
        var destinationJumpPointEntity = world.GetEntity(destinationJumpPointId);
        var fleet = fleetEntity.Get<FleetComponent>();
        // The waypoint's own coordinates and the fleet's current system are used only when the
        // referenced entity is not a jump point.
        var x = pendingTransit.Waypoint.X;
        var y = pendingTransit.Waypoint.Y;
        var systemId = NormalizeEntityId(fleet.SystemEntityId);
        if (destinationJumpPointEntity != null && destinationJumpPointEntity.Has<JumpPointComponent>())
        {
            var destinationJumpPoint = destinationJumpPointEntity.Get<JumpPointComponent>();
            x = destinationJumpPoint.X;
            y = destinationJumpPoint.Y;
            systemId = NormalizeEntityId(destinationJumpPoint.SystemEntityId);
        }

        // Every waypoint of the fleet is removed, not only the transit one, so the fleet drops its
        // whole route.
        DestroyAllFleetWaypoints(world, pendingTransit.FleetId);
        // Waypoints are gone by now, so HasWaypoint is false and the fleet's speed is set to 0
        // whenever it still has ships.
        RestoreFleetSpeedAfterTransit(world, pendingTransit.FleetId, pendingTransit.FleetId);
        PublishTransitFailureEvent(pendingTransit.FleetId, NormalizeEntityId(fleet.RaceEntityId), systemId, x, y, totalTime, failureReason);
        _logger?.Debug("Transit", $"Fleet {pendingTransit.FleetId.Id} could not transit: {failureReason}.");
    }

    /// <summary>
    /// Moves one fleet into the destination system at the given coordinates and clears any orbit.
    /// It also records which jump point it entered by and when.
    /// </summary>
    private static void ApplyTransitToFleet(
        IEntityRef fleetEntity,
        ref FleetComponent fleet,
        EntityId destinationJumpPointId,
        in JumpPointComponent destinationJumpPoint,
        double destinationX,
        double destinationY,
        double totalTime)
    {
        fleet.SystemEntityId = destinationJumpPoint.SystemEntityId;
        fleet.EntryJumpPointEntityId = destinationJumpPointId.Id;
        fleet.LastTransitTime = totalTime;
        fleet.OrbitBodyId = 0;
        fleet.X = destinationX;
        fleet.Y = destinationY;

        // The position component stores floats, so the double coordinates are narrowed; a fleet
        // without one gets a new component.
        if (fleetEntity.Has<PositionComponent>())
        {
            ref var position = ref fleetEntity.Get<PositionComponent>();
            position.X = (float)destinationX;
            position.Y = (float)destinationY;
            return;
        }

        fleetEntity.Set(new PositionComponent
        {
            X = (float)destinationX,
            Y = (float)destinationY
        });
    }

    /// <summary>
    /// Ships with no resolvable transit profile or no entity are skipped and receive no shock.
    /// </summary>
    private void ApplyJumpShockToShips(
        IWorld world,
        IReadOnlyCollection<EntityId> shipIds,
        TransitType transitType,
        double totalTime)
    {
        foreach (var shipId in shipIds)
        {
            if (!JumpTransitValidationService.TryResolveShipProfile(world, shipId, out var shipProfile))
                continue;

            var lockoutSeconds = CalculateJumpShockDuration(shipProfile, transitType);

            var shipEntity = world.GetEntity(shipId);
            if (shipEntity == null)
                continue;

            // An existing shock is overwritten, not extended: a second jump resets both timers to
            // the new duration.
            if (shipEntity.Has<JumpShock>())
            {
                ref var shock = ref shipEntity.Get<JumpShock>();
                shock.WeaponCooldown = lockoutSeconds;
                shock.TransitBlockDuration = lockoutSeconds;
                shock.JustTransited = true;
                shock.LastTransitTime = totalTime;
                continue;
            }

            shipEntity.Set(new JumpShock
            {
                WeaponCooldown = lockoutSeconds,
                TransitBlockDuration = lockoutSeconds,
                JustTransited = true,
                LastTransitTime = totalTime
            });
        }
    }

    /// <summary>
    /// Result is the base lock scaled by a crew factor and a random increase. For a standard jump
    /// with 400 crew and a roll of 0.5: sqrt 400 = 20, penalty floor(20 − 10) = 10, reduction 0.9.
    /// The factor is 1 + floor(0.5 × 60) = 31, giving an increase of 1 + 31/120. That yields 36000
    /// × 0.9 × 1.2583 ≈ 40770 seconds.
    /// </summary>
    private double CalculateJumpShockDuration(TransitShipProfile shipProfile, TransitType transitType)
    {
        const double IndividualBaseLockSeconds = 36000d;
        const double SquadronBaseLockSeconds = 10800d;
        const double OptimalCrewCount = 10d;

        var baseLockSeconds = transitType == TransitType.Squadron
            ? SquadronBaseLockSeconds
            : IndividualBaseLockSeconds;

        // A crew of zero or less counts as 1, so the square root stays defined.
        var crewTotal = Math.Max(1, shipProfile.CrewTotal);
        var crewAdjustmentRoot = Math.Sqrt(crewTotal);
        // Crews up to 100 (root 10 or less) get no reduction. Each whole point of root above 10
        // trims 1%, and the clamp stops the reduction at half from a crew of 3600 upward.
        var crewPenaltyCount = Math.Max(0d, Math.Floor(crewAdjustmentRoot - OptimalCrewCount));
        var crewReduction = Math.Clamp(1d - (crewPenaltyCount / 100d), 0.5d, 1d);
        var (minFactor, maxFactor, factorDivisor) = transitType == TransitType.Squadron
            ? (20, 1, 10d)
            : (60, 1, 120d);
        // The roll yields an integer from maxFactor to minFactor. For squadron transits that is
        // 1..20, giving increases of 1.1..3.0; for standard transits it is 1..60, giving increases
        // of about 1.008..1.5.
        var randomFactor = minFactor - maxFactor + 1;
        var lockoutFactor = maxFactor + Math.Floor(_nextDouble() * randomFactor);
        var lockoutIncrease = 1d + (lockoutFactor / factorDivisor);
        return baseLockSeconds * crewReduction * lockoutIncrease;
    }

    /// <summary>
    /// Uses the first GameSettingsComponent found. Without one, or without a PlayerComponent on the
    /// race, no NPR check happens.
    /// </summary>
    private void CheckNprGenerationOnTransit(IWorld world, long raceEntityId, long destinationSystemEntityId)
    {
        var settings = default(GameSettingsComponent);
        var foundSettings = false;
        world.ForEach<GameSettingsComponent>((EntityId _, ref GameSettingsComponent gs) =>
        {
            if (!foundSettings)
            {
                settings = gs;
                foundSettings = true;
            }
        });

        if (!foundSettings)
            return;

        // Determine if the exploring race is human
        var raceEntity = world.GetEntity(NormalizeEntityId(raceEntityId));
        if (raceEntity == null || !raceEntity.Has<PlayerComponent>())
            return;

        var isHuman = raceEntity.Get<PlayerComponent>().IsHuman;

        // Use the appropriate chance check based on whether this is a human or NPR race
        var shouldGenerate = isHuman
            ? NpcRaceChanceChecker.ShouldGenerateNprFromPlayerExploration(settings, _nprChanceRandom)
            : NpcRaceChanceChecker.ShouldGenerateNprFromNprExploration(settings, _nprChanceRandom);

        if (!shouldGenerate)
            return;

        var destinationSystemId = NormalizeEntityId(destinationSystemEntityId);
        // The system id is passed as a raw long; Invalid means no suitable planet, which is logged
        // and ends the attempt.
        var planetBodyEntityId = NprSpawner.FindUncolonizedPlanet(world, destinationSystemId.Id);
        if (planetBodyEntityId == EntityId.Invalid)
        {
            _logger?.Debug("NPR", $"NPR generation chance triggered for system {destinationSystemEntityId} but no habitable planet found.");
            return;
        }

        var config = NpcGameCreationSettings.ToCreationConfig(settings);
        // The starting level is rolled separately after the chance check, so one triggered spawn
        // draws at least twice from the random source.
        config.StartingLevel = NpcRaceChanceChecker.DetermineStartingLevel(settings, _nprChanceRandom);

        // The spawn is queued, not performed here.
        NprSpawner.EnqueueSpawn(
            settings,
            config,
            planetBodyEntityId);

        _logger?.Info("NPR", $"NPR generation triggered by {(isHuman ? "player" : "NPR")} exploration of system {destinationSystemEntityId}. Spawn queued on body {planetBodyEntityId.Id}.");
    }

    /// <summary>
    /// Called on every transit. The race's charted / explored flags only ever flip true:
    /// a charted jump point doesn't become uncharted by passing back through it. We upsert
    /// a record keyed by (raceId, jumpPointId) and we never clear either flag.
    /// </summary>
    private void UpdateSurveyStateForTransit(
        IWorld world,
        EntityId raceId,
        EntityId sourceJumpPointId,
        EntityId destinationJumpPointId)
    {
        // Both endpoints of the transit are ticked: you now know this pair leads somewhere, and
        // you've gotten your ships through it so it's no longer guess-work either.
        EnsureJumpPointSurveyState(world, raceId, sourceJumpPointId);
        // Each endpoint is handled with its own full scan of survey states.
        EnsureJumpPointSurveyState(world, raceId, destinationJumpPointId);
    }

    /// <summary>
    /// Linear search over all survey states; the first record whose faction and jump point ids
    /// match is updated, and a new one is created only if none matches.
    /// </summary>
    private static void EnsureJumpPointSurveyState(IWorld world, EntityId raceId, EntityId jumpPointId)
    {
        JumpPointSurveyState? existing = null;
        var existingId = EntityId.Invalid;

        world.ForEach<JumpPointSurveyState>((EntityId stateId, ref JumpPointSurveyState state) =>
        {
            if (existing != null) return;
            // Matches on the raw Id values only, so records created with any form of the ids still
            // match.
            if (state.FactionEntityId != raceId.Id || state.JumpPointEntityId != jumpPointId.Id) return;
            existing = state;
            existingId = NormalizeEntityId(stateId);
        });

        if (existing.HasValue)
        {
            // Promote (never demote): once charted/explored, stays that way.
            var entity = world.GetEntity(existingId);
            if (entity != null && entity.Has<JumpPointSurveyState>())
            {
                ref var state = ref entity.Get<JumpPointSurveyState>();
                state.Charted = true;
                state.Explored = true;
            }
            return;
        }

        var created = world.CreateEntity();
        created.Set(new JumpPointSurveyState
        {
            FactionEntityId = raceId.Id,
            JumpPointEntityId = jumpPointId.Id,
            Charted = true,
            Explored = true
        });
    }

    /// <summary>
    /// Writes the link on both ends, so a later transit in either direction sees a known
    /// destination. The system ids are read from the stored components through the refs.
    /// </summary>
    private static void SyncJumpPointLink(
        IEntityRef sourceJumpPointEntity,
        IEntityRef destinationJumpPointEntity,
        EntityId fleetId,
        EntityId sourceJumpPointId,
        EntityId destinationJumpPointId)
    {
        ref var sourceJumpPoint = ref sourceJumpPointEntity.Get<JumpPointComponent>();
        ref var destinationJumpPoint = ref destinationJumpPointEntity.Get<JumpPointComponent>();

        sourceJumpPoint.LinkedJumpPointEntityId = destinationJumpPointId.Id;
        sourceJumpPoint.LinkedSystemEntityId = destinationJumpPoint.SystemEntityId;
        destinationJumpPoint.LinkedJumpPointEntityId = sourceJumpPointId.Id;
        destinationJumpPoint.LinkedSystemEntityId = sourceJumpPoint.SystemEntityId;
    }

    private void PublishTransitEvent(
        IWorld world,
        EntityId fleetId,
        EntityId raceId,
        EntityId systemId,
        bool unexploredTransit,
        double x,
        double y,
        double totalTime,
        string failureReason)
    {
        // Names are resolved only when there is a bus to publish to.
        if (_eventBus == null)
            return;

        var fleetName = ResolveEntityName(world, fleetId, $"Fleet {fleetId.Id}");
        var systemName = ResolveEntityName(world, systemId, $"system {systemId.Id}");

        // Unexplored transits use event type 115 and their own message, notification level and
        // colors. Completed transits to known systems use 114.
        var eventTypeId = unexploredTransit ? 115 : 114;
        var message = unexploredTransit
            ? TransitEventTypes.BuildUnexploredTransitMessage(fleetName, systemName)
            : TransitEventTypes.BuildTransitCompletedMessage(fleetName, systemName);

        _eventBus.Publish(new GameEventOccurred
        {
            EventTypeId = eventTypeId,
            Message = message,
            RaceId = raceId,
            SystemId = systemId,
            PopulationId = EntityId.Invalid,
            CommanderId = EntityId.Invalid,
            FleetId = fleetId,
            Category = EventCategory.JumpPoint,
            X = x,
            Y = y,
            Timestamp = totalTime,
            ToastAction = FormattableString.Invariant($"core.goto_system:x:{x:F2}:y:{y:F2}"),
            Persistent = false,
            NotificationLevel = unexploredTransit ? "toast" : "toast_success",
            EventDescription = unexploredTransit
                ? "Unexplored Jump Point Transited"
                : "Jump Transit Completed",
            DefaultBgColor = unexploredTransit ? "#1a0f2e" : "#12202b",
            DefaultFgColor = unexploredTransit ? "#b78cff" : "#8ed0ff"
        });
    }

    private void PublishTransitFailureEvent(
        EntityId fleetId,
        EntityId raceId,
        EntityId systemId,
        double x,
        double y,
        double totalTime,
        string failureReason)
    {
        if (_eventBus == null)
            return;

        // No world is passed, so the name is always the "Fleet {id}" fallback text.
        var fleetName = ResolveEntityName(null, fleetId, $"Fleet {fleetId.Id}");
        _eventBus.Publish(new GameEventOccurred
        {
            EventTypeId = 116,
            Message = TransitEventTypes.BuildTransitFailureMessage(fleetName, failureReason),
            RaceId = raceId,
            SystemId = systemId,
            PopulationId = EntityId.Invalid,
            CommanderId = EntityId.Invalid,
            FleetId = fleetId,
            Category = EventCategory.JumpPoint,
            X = x,
            Y = y,
            Timestamp = totalTime,
            ToastAction = FormattableString.Invariant($"core.goto_system:x:{x:F2}:y:{y:F2}"),
            Persistent = false,
            NotificationLevel = "toast_warning",
            EventDescription = "Jump Transit Failed",
            DefaultBgColor = "#2a180f",
            DefaultFgColor = "#ffbf7f"
        });
    }

    /// <summary>
    /// Falls back when there is no world, no entity, no metadata or a blank name.
    /// </summary>
    private static string ResolveEntityName(IWorld? world, EntityId entityId, string fallback)
    {
        if (world == null)
            return fallback;

        var entity = world.GetEntity(entityId);
        if (entity != null && entity.Has<MetadataComponent>())
        {
            var metadata = entity.Get<MetadataComponent>();
            var name = metadata.Name.ToString();
            if (!string.IsNullOrWhiteSpace(name))
                return name;
        }

        return fallback;
    }

    /// <summary>
    /// A blank source name yields "Transit Squadron N" instead of a name with a leading space.
    /// </summary>
    private static string BuildSquadronFleetName(string fleetName, int squadronIndex)
    {
        if (!string.IsNullOrWhiteSpace(fleetName))
            return $"{fleetName} Squadron {squadronIndex}";

        return $"Transit Squadron {squadronIndex}";
    }

    /// <summary>
    /// Builds an empty fleet that copies race, admin command, system, position, entry jump point
    /// and last transit time from the template. Speed and ship count start at 0 and are filled in
    /// by RestoreFleetSpeedAfterTransit.
    /// </summary>
    private static EntityId CreateTransitFleet(IWorld world, FleetComponent templateFleet, string name)
    {
        var entity = world.CreateEntity();
        entity.Set(new FleetComponent
        {
            Name = (FixedString128)name,
            RaceEntityId = templateFleet.RaceEntityId,
            AdminCommandEntityId = templateFleet.AdminCommandEntityId,
            SystemEntityId = templateFleet.SystemEntityId,
            X = templateFleet.X,
            Y = templateFleet.Y,
            Speed = 0,
            ShipCount = 0,
            EntryJumpPointEntityId = templateFleet.EntryJumpPointEntityId,
            LastTransitTime = templateFleet.LastTransitTime,
            OrbitBodyId = 0
        });

        entity.Set(new PositionComponent
        {
            X = (float)templateFleet.X,
            Y = (float)templateFleet.Y
        });

        entity.Set(new ReplicationGroup { GroupId = 0 });
        // The metadata name holds at most 32 characters, while the fleet component keeps the full
        // name.
        entity.Set(new MetadataComponent
        {
            Name = (FixedString32)ToMetadataName(name)
        });

        return NormalizeEntityId(entity.Id);
    }

    private static void ClearOrganizationRefs(IWorld world, IReadOnlyCollection<EntityId> shipIds)
    {
        foreach (var shipId in shipIds)
        {
            var shipEntity = world.GetEntity(shipId);
            if (shipEntity == null)
                continue;

            if (shipEntity.Has<ShipSubFleetRef>())
                shipEntity.Remove<ShipSubFleetRef>();

            if (shipEntity.Has<ShipSquadronRef>())
                shipEntity.Remove<ShipSquadronRef>();
        }
    }

    /// <summary>
    /// Fleet membership is carried only by each ship's ShipFleetRef. Ships without one stay where
    /// they are.
    /// </summary>
    private static void MoveShipsToFleet(IWorld world, IReadOnlyCollection<EntityId> shipIds, EntityId targetFleetId)
    {
        foreach (var shipId in shipIds)
        {
            var shipEntity = world.GetEntity(shipId);
            if (shipEntity != null && shipEntity.Has<ShipFleetRef>())
            {
                ref var shipFleetRef = ref shipEntity.Get<ShipFleetRef>();
                shipFleetRef.FleetEntityId = targetFleetId.Id;
            }
        }
    }

    /// <summary>
    /// Distance is a whole multiple of 1000 from 1000 to maxSquadronSize × 1000, at a uniform
    /// random angle. With size 3 and a first roll of 0.5, floor(1.5) = 1, so the distance is 2000.
    /// </summary>
    private (double X, double Y) ResolveSquadronOffset(in JumpPointComponent destinationJumpPoint, int maxSquadronSize)
    {
        // A size of zero or less is treated as 1, giving a fixed distance of 1000.
        var clampedMaxSize = Math.Max(1, maxSquadronSize);
        var distance = (1 + (int)Math.Floor(_nextDouble() * clampedMaxSize)) * 1000;
        var angle = _nextDouble() * Math.PI * 2.0;

        return (
            destinationJumpPoint.X + (Math.Cos(angle) * distance),
            destinationJumpPoint.Y + (Math.Sin(angle) * distance));
    }

    private void RestoreFleetSpeedAfterTransit(
        IWorld world,
        EntityId fleetId,
        EntityId primaryFleetId)
    {
        RestoreFleetSpeedAfterTransit(world, new[] { fleetId }, primaryFleetId);
    }

    /// <summary>
    /// Recounts ships per tracked fleet from every ShipFleetRef in the world, then sets speed.
    /// Empty fleets get 0. Only the primary fleet with a remaining waypoint gets its maximum speed
    /// back, and every other fleet is stopped.
    /// </summary>
    private void RestoreFleetSpeedAfterTransit(
        IWorld world,
        IReadOnlyCollection<EntityId> fleetIds,
        EntityId primaryFleetId)
    {
        var counts = new Dictionary<EntityId, int>();
        // Invalid ids and duplicates are dropped, so each fleet is counted and updated once.
        var trackedFleetIds = fleetIds
            .Where(id => id != EntityId.Invalid)
            .Distinct()
            .ToList();

        world.ForEach<ShipFleetRef>((EntityId _, ref ShipFleetRef shipFleetRef) =>
        {
            // References are normalized before lookup, so counts are keyed the same way as ids
            // from CreateTransitFleet.
            var normalizedFleetId = NormalizeEntityId(shipFleetRef.FleetEntityId);
            if (!trackedFleetIds.Contains(normalizedFleetId))
                return;

            counts[normalizedFleetId] = counts.TryGetValue(normalizedFleetId, out var existing)
                ? existing + 1
                : 1;
        });

        foreach (var trackedFleetId in trackedFleetIds)
        {
            var fleetEntity = world.GetEntity(trackedFleetId);
            if (fleetEntity == null || !fleetEntity.Has<FleetComponent>())
                continue;

            ref var fleet = ref fleetEntity.Get<FleetComponent>();
            fleet.ShipCount = counts.GetValueOrDefault(trackedFleetId, 0);
            if (fleet.ShipCount <= 0)
            {
                fleet.Speed = 0;
                continue;
            }

            if (trackedFleetId == primaryFleetId && HasWaypoint(world, trackedFleetId))
            {
                var restoredSpeed = NavalOrganizationService.ResolveFleetMaxSpeed(world, trackedFleetId);
                // A maximum speed of zero or less leaves the fleet stopped instead of storing a
                // negative speed.
                fleet.Speed = restoredSpeed > 0 ? restoredSpeed : 0;
                continue;
            }

            fleet.Speed = 0;
        }
    }

    /// <summary>
    /// Picks the waypoint with the lowest non-negative OrderIndex, and on a tie the lowest entity
    /// Id. With orders 2 (id 9), 0 (id 14) and 0 (id 11), id 11 is chosen; waypoints with a
    /// negative index are ignored.
    /// </summary>
    private static bool TryFindCurrentWaypoint(
        IWorld world,
        EntityId fleetId,
        out EntityId waypointId,
        out FleetWaypoint waypoint)
    {
        var found = false;
        var bestOrderIndex = int.MaxValue;
        var bestWaypointId = long.MaxValue;
        var bestEntityId = EntityId.Invalid;
        var bestWaypoint = default(FleetWaypoint);

        world.ForEach<FleetWaypoint>((EntityId candidateId, ref FleetWaypoint candidate) =>
        {
            if (candidate.FleetEntityId != fleetId.Id || candidate.OrderIndex < 0)
                return;

            if (!found
                || candidate.OrderIndex < bestOrderIndex
                || (candidate.OrderIndex == bestOrderIndex && candidateId.Id < bestWaypointId))
            {
                found = true;
                bestOrderIndex = candidate.OrderIndex;
                bestWaypointId = candidateId.Id;
                bestEntityId = NormalizeEntityId(candidateId);
                bestWaypoint = candidate;
            }
        });

        waypointId = bestEntityId;
        waypoint = bestWaypoint;
        return found;
    }

    /// <summary>
    /// Only the first action that matches the waypoint and has type 70 or 71 counts: 70 maps to
    /// Standard and 71 to Squadron. Actions of other types are passed over.
    /// </summary>
    private static bool TryResolveTransitAction(IWorld world, EntityId waypointId, out TransitType transitType)
    {
        var found = false;
        var resolvedTransitType = TransitType.Standard;

        world.ForEach<FleetWaypointAction>((EntityId _, ref FleetWaypointAction action) =>
        {
            if (found || action.WaypointEntityId != waypointId.Id)
                return;

            if (action.ActionType == 70)
            {
                resolvedTransitType = TransitType.Standard;
                found = true;
                return;
            }

            if (action.ActionType == 71)
            {
                resolvedTransitType = TransitType.Squadron;
                found = true;
            }
        });

        transitType = resolvedTransitType;
        return found;
    }

    /// <summary>
    /// Counts only waypoints with a non-negative OrderIndex, matching what TryFindCurrentWaypoint
    /// would select.
    /// </summary>
    private static bool HasWaypoint(IWorld world, EntityId fleetId)
    {
        var found = false;
        world.ForEach<FleetWaypoint>((EntityId _, ref FleetWaypoint waypoint) =>
        {
            if (!found && waypoint.FleetEntityId == fleetId.Id && waypoint.OrderIndex >= 0)
                found = true;
        });

        return found;
    }

    /// <summary>
    /// Requires the same system and a straight-line distance of at most 1. A fleet at (100.6,
    /// 100.8) next to a jump point at (100, 100) is exactly 1.0 away and counts as arrived.
    /// </summary>
    private static bool IsFleetAtWaypoint(in FleetComponent fleet, in JumpPointComponent jumpPoint)
    {
        if (fleet.SystemEntityId != jumpPoint.SystemEntityId)
            return false;

        var deltaX = jumpPoint.X - fleet.X;
        var deltaY = jumpPoint.Y - fleet.Y;
        return Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY)) <= 1d;
    }

    /// <summary>
    /// Action ids are collected before any are destroyed, so the world is not changed during
    /// ForEach; the waypoint itself is destroyed last.
    /// </summary>
    private void DestroyWaypointWithActions(IWorld world, EntityId waypointId)
    {
        _actionIdsToDestroy.Clear();
        world.ForEach<FleetWaypointAction>((EntityId actionId, ref FleetWaypointAction action) =>
        {
            if (action.WaypointEntityId == waypointId.Id)
                _actionIdsToDestroy.Add(actionId);
        });

        for (var index = 0; index < _actionIdsToDestroy.Count; index++)
            world.DestroyEntity(_actionIdsToDestroy[index]);

        world.DestroyEntity(waypointId);
    }

    /// <summary>
    /// Renumbers the fleet's remaining waypoints to 0..n−1 in order, breaking ties by entity Id.
    /// Orders 1 (id 20), 3 (id 8) and 3 (id 5) become id 20 → 0, id 5 → 1 and id 8 → 2.
    /// </summary>
    private void NormalizeFleetWaypointOrderIndices(IWorld world, EntityId fleetId)
    {
        _waypointsToNormalize.Clear();
        world.ForEach<FleetWaypoint>((EntityId waypointId, ref FleetWaypoint waypoint) =>
        {
            if (waypoint.FleetEntityId == fleetId.Id && waypoint.OrderIndex >= 0)
                _waypointsToNormalize.Add((waypointId, waypoint.OrderIndex));
        });

        _waypointsToNormalize.Sort(static (left, right) =>
        {
            var byOrder = left.OrderIndex.CompareTo(right.OrderIndex);
            return byOrder != 0 ? byOrder : left.WaypointId.Id.CompareTo(right.WaypointId.Id);
        });

        for (var newIndex = 0; newIndex < _waypointsToNormalize.Count; newIndex++)
        {
            var waypointEntity = world.GetEntity(_waypointsToNormalize[newIndex].WaypointId);
            if (waypointEntity != null && waypointEntity.Has<FleetWaypoint>())
                waypointEntity.Get<FleetWaypoint>().OrderIndex = newIndex;
        }
    }

    /// <summary>
    /// Unlike the other waypoint scans, this also picks up waypoints with a negative OrderIndex.
    /// DestroyWaypointWithActions only uses _actionIdsToDestroy, so the list being looped over
    /// stays intact.
    /// </summary>
    private void DestroyAllFleetWaypoints(IWorld world, EntityId fleetId)
    {
        _waypointsToNormalize.Clear();
        world.ForEach<FleetWaypoint>((EntityId waypointId, ref FleetWaypoint waypoint) =>
        {
            if (waypoint.FleetEntityId == fleetId.Id)
                _waypointsToNormalize.Add((waypointId, waypoint.OrderIndex));
        });

        for (var index = 0; index < _waypointsToNormalize.Count; index++)
            DestroyWaypointWithActions(world, _waypointsToNormalize[index].WaypointId);
    }

    /// <summary>
    /// Blank input becomes empty; longer values are cut to their first 32 characters.
    /// </summary>
    private static string ToMetadataName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        return value.Length <= 32 ? value : value[..32];
    }

    /// <summary>
    /// Ids of zero or below become Invalid; positive ids get 0 as the second constructor value, so
    /// the same entity always produces the same EntityId.
    /// </summary>
    private static EntityId NormalizeEntityId(long rawEntityId)
    {
        return rawEntityId > 0 ? new EntityId(rawEntityId, 0) : EntityId.Invalid;
    }

    private static EntityId NormalizeEntityId(EntityId entityId)
    {
        // Keeps Invalid as is; any other id is rebuilt from its Id with 0 as the second value,
        // matching the long overload.
        return entityId == EntityId.Invalid
            ? EntityId.Invalid
            : new EntityId(entityId.Id, 0);
    }
}

/*
 * Advances geological surveys each tick for fleets whose active survey order is marked geological.
 * Update first builds lookups over every ship and then handles each order in turn: the survey
 * points each fleet can contribute, each fleet's slowest positive ship speed, and the progress
 * entities already kept per race and body. A fleet within range of its target adds points scaled
 * by the survey speed setting and elapsed time. When the points reach the requirement, the
 * progress is marked completed, an event is published and the order is cleared. The fleet then
 * takes its next queued survey waypoint, or a continuous standing order picks the nearest
 * unsurveyed matching body. One ProgressState is shared across all orders in a tick, so progress
 * created or completed by one order is seen by the later ones.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Survey.Components;

namespace Torlavan4X.Core.Features.Survey.Systems;

[ModSystem(SystemGroup.Surveys)]
[RunPhase(SystemRunPhase.Commands)]
[RunOrder(10)]
public sealed class GeoSurveySystem : ISystem
{
    /// <summary>
    /// Marks an ActiveSurveyOrderComponent as geological. CollectGeoSurveyOrders ignores orders
    /// with any other SurveyType, and orders created in CompleteSurveyOrder are stamped with this
    /// value.
    /// </summary>
    private const byte GeoSurveyType = 1;
    /// <summary>
    /// The survey speed setting is divided by this baseline, so a setting of 100 leaves points
    /// unscaled and 200 doubles them. It is also the value written when no settings exist yet.
    /// </summary>
    private const double DefaultSurveySpeed = 100.0;
    /// <summary>
    /// Lower bound for the distance a fleet must be within. Bodies whose radius exceeds 50,000 get
    /// ten times their radius instead.
    /// </summary>
    private const double MinimumProximityKm = 500000.0;
    /// <summary>
    /// Lets a total that falls just short of the requirement through floating-point rounding still
    /// count as complete.
    /// </summary>
    private const double CompletionTolerance = 0.000001;

    /// <summary>
    /// Both are optional. Without an event bus no completion events are sent, and without a logger
    /// warnings are dropped.
    /// </summary>
    private readonly IEventBus? _eventBus;
    private readonly IGameLogger? _logger;

    public GeoSurveySystem(IEventBus? eventBus = null, IGameLogger? logger = null)
    {
        _eventBus = eventBus;
        _logger = logger;
    }

    public void Update(IWorld world, GameTime time)
    {
        // With no elapsed time the whole tick is skipped, including creation of default settings.
        if (time.DeltaTime <= 0)
        {
            return;
        }

        // Runs before the empty-orders check, so a default settings entity is created on the first
        // active tick even when no fleet is surveying.
        double surveySpeed = ResolveSurveySpeed(world);
        List<GeoSurveyOrderEntry> orders = CollectGeoSurveyOrders(world);
        if (orders.Count == 0)
        {
            return;
        }

        // These lookups are built once per tick from every ship and shared by all orders, so a
        // ship change made during the loop is only seen next tick.
        Dictionary<long, double> fleetGeoPoints = BuildFleetGeoSurveyPoints(world);
        Dictionary<long, int> fleetMaxSpeeds = BuildFleetMaximumSpeeds(world);
        ProgressState progressState = CollectProgressState(world);
        for (int i = 0; i < orders.Count; i++)
        {
            ProcessSurveyOrder(world, time, surveySpeed, orders[i], fleetGeoPoints, fleetMaxSpeeds, progressState);
        }
    }

    /// <summary>
    /// Order of checks: a missing or non-surveyable target cancels the order. A fleet without
    /// survey capability, a target without a position, or a fleet out of range leaves the order in
    /// place to be retried next tick.
    /// </summary>
    private void ProcessSurveyOrder(
        IWorld world,
        GameTime time,
        double surveySpeed,
        GeoSurveyOrderEntry orderEntry,
        IReadOnlyDictionary<long, double> fleetGeoPoints,
        IReadOnlyDictionary<long, int> fleetMaxSpeeds,
        ProgressState progressState)
    {
        IEntityRef? fleetEntityRef = world.GetEntity(orderEntry.FleetId);
        // The entry is a snapshot taken at the start of the tick, so the live entity is checked
        // again before use.
        if (fleetEntityRef is null || !fleetEntityRef.Has<ActiveSurveyOrderComponent>())
        {
            return;
        }

        EntityId targetBodyId = NormalizeEntityId(orderEntry.Order.TargetEntityId);
        IEntityRef? targetBodyRef = world.GetEntity(targetBodyId);
        if (targetBodyId == EntityId.Invalid || targetBodyRef is null || !targetBodyRef.Has<CelestialBodyComponent>())
        {
            fleetEntityRef.Remove<ActiveSurveyOrderComponent>();
            return;
        }

        if (!targetBodyRef.Has<GeoSurveyStateComponent>())
        {
            fleetEntityRef.Remove<ActiveSurveyOrderComponent>();
            return;
        }

        EntityId raceId = NormalizeEntityId(orderEntry.Fleet.RaceEntityId);
        // The order is kept rather than removed, so the warning repeats every tick until the fleet
        // gains survey ships or loses the order.
        if (!fleetGeoPoints.TryGetValue(orderEntry.FleetId.Id, out double geoSurveyPoints) || geoSurveyPoints <= 0)
        {
            _logger?.Warn("GeoSurveySystem", $"Fleet {orderEntry.FleetId.Id} has an active geo survey order but no geo survey capability.");
            return;
        }

        if (!TryResolveTargetPosition(targetBodyRef, out double targetX, out double targetY))
        {
            return;
        }

        CelestialBodyComponent targetBody = targetBodyRef.Get<CelestialBodyComponent>();
        // Example: a radius of 3,000 gives 30,000, so 500,000 applies. A radius of 100,000 gives
        // 1,000,000. A radius below 1 is treated as 1.
        double proximityRange = Math.Max(MinimumProximityKm, Math.Max(1.0, targetBody.Radius) * 10.0);
        // Uses the fleet position captured when the orders were collected.
        if (GetDistance(orderEntry.Fleet.X, orderEntry.Fleet.Y, targetX, targetY) > proximityRange)
        {
            return;
        }

        // Progress is keyed by race and body, so every fleet of one race adds to the same total
        // for a body.
        ProgressKey progressKey = new(raceId.Id, targetBodyId.Id);
        IEntityRef? progressEntity = GetOrCreateProgressEntity(world, progressState, progressKey);
        if (progressEntity is null)
        {
            return;
        }

        ref GeoSurveyProgressComponent progress = ref progressEntity.Get<GeoSurveyProgressComponent>();
        // If the body is already complete for this race, for example finished by another fleet
        // earlier this tick, the order ends without a second event.
        if (progress.Completed)
        {
            CompleteSurveyOrder(world, fleetEntityRef, orderEntry, targetBodyId, raceId, fleetMaxSpeeds, progressState.CompletedBodies);
            return;
        }

        // A positive requirement stored on the order takes precedence. Otherwise the body's own
        // requirement is used.
        double pointsRequired = orderEntry.Order.PointsRequired > 0
            ? orderEntry.Order.PointsRequired
            : targetBodyRef.Get<GeoSurveyStateComponent>().PointsRequired;
        // DeltaTime is divided by 3600, so with the default speed a fleet with 2 points gains 2
        // over a delta of 3600. With a speed of 200 and a delta of 1800, the same fleet gains 2 ×
        // 2 × 0.5 = 2.
        double pointsThisTick = geoSurveyPoints * (surveySpeed / DefaultSurveySpeed) * time.DeltaTime / 3600.0;
        if (pointsThisTick <= 0)
        {
            return;
        }

        progress.PointsAccumulated += pointsThisTick;
        // Example: with 10 required and 9.9999995 accumulated, adding 0.000001 reaches 10, so the
        // survey completes.
        if (progress.PointsAccumulated + CompletionTolerance < pointsRequired)
        {
            return;
        }

        // If the tolerance accepted a slightly short total, it is raised to exactly the
        // requirement.
        progress.PointsAccumulated = Math.Max(progress.PointsAccumulated, pointsRequired);
        progress.Completed = true;
        // Recorded in the shared set so FindNextSurveyTarget, here and for later orders this tick,
        // skips this body for this race.
        progressState.CompletedBodies.Add(progressKey);
        PublishCompletionEvent(world, time.TotalTime, orderEntry, targetBodyRef, targetBodyId, raceId, targetX, targetY);
        CompleteSurveyOrder(world, fleetEntityRef, orderEntry, targetBodyId, raceId, fleetMaxSpeeds, progressState.CompletedBodies);
    }

    /// <summary>
    /// Clears the order and this body's survey waypoints, then tries the fleet's queue. If nothing
    /// is queued, the lowest-indexed continuous standing order picks a next body. A waypoint and a
    /// new order are then created for that body, and a stopped fleet gets its slowest ship's speed.
    /// </summary>
    private void CompleteSurveyOrder(
        IWorld world,
        IEntityRef fleetEntity,
        GeoSurveyOrderEntry orderEntry,
        EntityId completedBodyId,
        EntityId raceId,
        IReadOnlyDictionary<long, int> fleetMaxSpeeds,
        ISet<ProgressKey> completedBodies)
    {
        fleetEntity.Remove<ActiveSurveyOrderComponent>();
        SurveyWaypointQueueSupport.RemoveSurveyWaypointsForTarget(world, orderEntry.FleetId, completedBodyId);
        if (SurveyWaypointQueueSupport.TryActivateNextQueuedSurveyWaypoint(world, fleetEntity, orderEntry.FleetId, fleetMaxSpeeds))
        {
            return;
        }

        // Only the five continuous nearest-body orders count. Without one, the fleet is left with
        // no survey order.
        if (!TryResolveStandingSurveyOrder(world, orderEntry.FleetId, out AuroraStandingOrder standingOrder))
        {
            return;
        }

        EntityId nextTargetId = FindNextSurveyTarget(world, orderEntry.FleetId, orderEntry.Fleet, raceId, standingOrder, completedBodyId, completedBodies);
        if (nextTargetId == EntityId.Invalid)
        {
            return;
        }

        IEntityRef? nextTargetRef = world.GetEntity(nextTargetId);
        // FindNextSurveyTarget already requires GeoSurveyStateComponent, so this check only guards
        // against the entity changing in between.
        if (nextTargetRef is null || !nextTargetRef.Has<GeoSurveyStateComponent>())
        {
            return;
        }

        (double targetX, double targetY) = ResolveTargetPosition(nextTargetRef);
        int waypointOrderIndex = SurveyWaypointQueueSupport.ResolveNextWaypointOrderIndex(world, orderEntry.FleetId);
        SurveyWaypointQueueSupport.CreateSurveyWaypoint(world, orderEntry.FleetId, waypointOrderIndex, nextTargetId, targetX, targetY);
        fleetEntity.Set(new ActiveSurveyOrderComponent
        {
            SurveyType = GeoSurveyType,
            TargetEntityId = nextTargetId.Id,
            PointsRequired = nextTargetRef.Get<GeoSurveyStateComponent>().PointsRequired
        });

        // fleetMaxSpeeds holds the slowest ship's speed. It is applied only when the fleet is
        // stopped, so that it can travel to the new target.
        ref FleetComponent fleet = ref fleetEntity.Get<FleetComponent>();
        if (fleet.Speed <= 0 && fleetMaxSpeeds.TryGetValue(orderEntry.FleetId.Id, out int maxSpeed) && maxSpeed > 0)
        {
            fleet.Speed = maxSpeed;
        }
    }

    /// <summary>
    /// Does nothing without an event bus. Otherwise it publishes a toast-level event that names the
    /// body and counts its mineral deposits.
    /// </summary>
    private void PublishCompletionEvent(
        IWorld world,
        double timestamp,
        GeoSurveyOrderEntry orderEntry,
        IEntityRef targetBodyEntity,
        EntityId targetBodyId,
        EntityId raceId,
        double targetX,
        double targetY)
    {
        if (_eventBus is null)
        {
            return;
        }

        string bodyName = ResolveBodyName(targetBodyEntity);
        int depositCount = CountDeposits(world, targetBodyId);
        // PopulationId carries the surveyed body's id. The toast action embeds the target
        // coordinates with two decimals in invariant culture, so the decimal separator is always a
        // period.
        _eventBus.Publish(new GameEventOccurred
        {
            EventTypeId = 104,
            Message = SurveyEventTypes.BuildGeoSurveyCompletionMessage(bodyName, depositCount),
            RaceId = raceId,
            SystemId = NormalizeEntityId(orderEntry.Fleet.SystemEntityId),
            PopulationId = targetBodyId,
            CommanderId = EntityId.Invalid,
            FleetId = orderEntry.FleetId,
            Category = EventCategory.System,
            X = targetX,
            Y = targetY,
            Timestamp = timestamp,
            ToastAction = FormattableString.Invariant($"core.goto_system:x:{targetX:F2}:y:{targetY:F2}"),
            Persistent = false,
            NotificationLevel = "toast_success",
            EventDescription = "Geological Survey Complete",
            DefaultBgColor = "#12202b",
            DefaultFgColor = "#8ed0ff"
        });
    }

    /// <summary>
    /// Scans every deposit in the world on each completion and counts those whose BodyId matches
    /// the body.
    /// </summary>
    private static int CountDeposits(IWorld world, EntityId targetBodyId)
    {
        EntityId normalizedBodyId = NormalizeEntityId(targetBodyId);
        int count = 0;
        world.ForEach(delegate (EntityId _, ref MineralDepositComponent deposit)
        {
            if (NormalizeEntityId(deposit.BodyId) == normalizedBodyId)
            {
                count++;
            }
        });
        return count;
    }

    /// <summary>
    /// Copies each matching fleet's FleetComponent and order into an entry, so later steps work
    /// from values taken at collection time.
    /// </summary>
    private static List<GeoSurveyOrderEntry> CollectGeoSurveyOrders(IWorld world)
    {
        List<GeoSurveyOrderEntry> orders = [];
        world.ForEach<FleetComponent>(delegate (EntityId fleetId, ref FleetComponent fleet)
        {
            IEntityRef? fleetEntity = world.GetEntity(fleetId);
            if (fleetEntity is null || !fleetEntity.Has<ActiveSurveyOrderComponent>())
            {
                return;
            }

            ActiveSurveyOrderComponent order = fleetEntity.Get<ActiveSurveyOrderComponent>();
            if (order.SurveyType != GeoSurveyType)
            {
                return;
            }

            orders.Add(new GeoSurveyOrderEntry(
                NormalizeEntityId(fleetId),
                fleet,
                order));
        });
        return orders;
    }

    /// <summary>
    /// Sums the class GeoSurveyPoints of each ship, keyed by fleet id. A fleet whose ships all lack
    /// class stats or have no positive points never gets a key, which ProcessSurveyOrder reports as
    /// no capability.
    /// </summary>
    private static Dictionary<long, double> BuildFleetGeoSurveyPoints(IWorld world)
    {
        Dictionary<long, double> pointsByFleet = [];
        world.ForEach<ShipFleetRef, ShipClassRef>(delegate (EntityId _, ref ShipFleetRef fleetRef, ref ShipClassRef classRef)
        {
            IEntityRef? classEntity = world.GetEntity(NormalizeEntityId(classRef.ClassEntityId));
            if (classEntity is null || !classEntity.Has<ShipClassStats>())
            {
                return;
            }

            double geoSurveyPoints = classEntity.Get<ShipClassStats>().GeoSurveyPoints;
            if (geoSurveyPoints <= 0)
            {
                return;
            }

            pointsByFleet[fleetRef.FleetEntityId] = pointsByFleet.TryGetValue(fleetRef.FleetEntityId, out double totalPoints)
                ? totalPoints + geoSurveyPoints
                : geoSurveyPoints;
        });
        return pointsByFleet;
    }

    /// <summary>
    /// Keeps the lowest positive ship speed per fleet, which is the speed of its slowest ship. It
    /// is rounded half away from zero with a floor of 1, so 12.5 becomes 13 and 0.4 becomes 1.
    /// </summary>
    private static Dictionary<long, int> BuildFleetMaximumSpeeds(IWorld world)
    {
        Dictionary<long, double> speedByFleet = [];
        world.ForEach<ShipFleetRef, ShipClassRef>(delegate (EntityId _, ref ShipFleetRef fleetRef, ref ShipClassRef classRef)
        {
            IEntityRef? classEntity = world.GetEntity(NormalizeEntityId(classRef.ClassEntityId));
            if (classEntity is null || !classEntity.Has<ShipClassStats>())
            {
                return;
            }

            double shipSpeed = classEntity.Get<ShipClassStats>().Speed;
            if (shipSpeed <= 0)
            {
                return;
            }

            if (!speedByFleet.TryGetValue(fleetRef.FleetEntityId, out double currentMaximum) || shipSpeed < currentMaximum)
            {
                speedByFleet[fleetRef.FleetEntityId] = shipSpeed;
            }
        });

        Dictionary<long, int> result = new(speedByFleet.Count);
        foreach (KeyValuePair<long, double> pair in speedByFleet)
        {
            result[pair.Key] = Math.Max(1, (int)Math.Round(pair.Value, MidpointRounding.AwayFromZero));
        }

        return result;
    }

    /// <summary>
    /// If two progress entities share a race and body, the one visited last is the one registered.
    /// </summary>
    private static ProgressState CollectProgressState(IWorld world)
    {
        Dictionary<ProgressKey, EntityId> entities = [];
        HashSet<ProgressKey> completedBodies = [];
        world.ForEach(delegate (EntityId progressId, ref GeoSurveyProgressComponent progress)
        {
            ProgressKey key = new(progress.FactionEntityId, progress.BodyEntityId);
            entities[key] = NormalizeEntityId(progressId);
            if (progress.Completed)
            {
                completedBodies.Add(key);
            }
        });

        return new ProgressState(entities, completedBodies);
    }

    /// <summary>
    /// A newly created entity is registered in the shared state, so later orders this tick reuse it
    /// instead of making a duplicate.
    /// </summary>
    private static IEntityRef? GetOrCreateProgressEntity(IWorld world, ProgressState progressState, ProgressKey key)
    {
        if (progressState.Entities.TryGetValue(key, out EntityId progressId))
        {
            return world.GetEntity(progressId);
        }

        IEntityRef progressEntity = world.CreateEntity();
        progressEntity.Set(new GeoSurveyProgressComponent
        {
            FactionEntityId = key.FactionId,
            BodyEntityId = key.BodyId,
            PointsAccumulated = 0,
            Completed = false
        });
        progressState.Entities[key] = NormalizeEntityId(progressEntity.Id);
        return progressEntity;
    }

    /// <summary>
    /// Picks the continuous geo order with the lowest OrderIndex. Example: SurveyNearestMoon at
    /// index 3 and SurveyNearestBody at index 1 resolve to SurveyNearestBody. Returns false when
    /// none is found.
    /// </summary>
    private static bool TryResolveStandingSurveyOrder(IWorld world, EntityId fleetId, out AuroraStandingOrder standingOrder)
    {
        int bestOrderIndex = int.MaxValue;
        AuroraStandingOrder resolvedOrder = AuroraStandingOrder.NoOrder;
        world.ForEach(delegate (EntityId _, ref FleetStandingOrder order)
        {
            if (order.FleetEntityId != fleetId.Id)
            {
                return;
            }

            AuroraStandingOrder candidate = (AuroraStandingOrder)order.StandingOrderType;
            if (!IsContinuousGeoStandingOrder(candidate) || order.OrderIndex >= bestOrderIndex)
            {
                return;
            }

            bestOrderIndex = order.OrderIndex;
            resolvedOrder = candidate;
        });

        standingOrder = resolvedOrder;
        return standingOrder != AuroraStandingOrder.NoOrder;
    }

    /// <summary>
    /// Returns the matching body nearest the fleet by squared distance, or Invalid if none matches.
    /// Because only a strictly smaller distance replaces the best, the first body found at a tied
    /// distance is kept.
    /// </summary>
    private static EntityId FindNextSurveyTarget(
        IWorld world,
        EntityId fleetId,
        in FleetComponent fleet,
        EntityId raceId,
        AuroraStandingOrder standingOrder,
        EntityId completedBodyId,
        ISet<ProgressKey> completedBodies)
    {
        EntityId bestBodyId = EntityId.Invalid;
        double bestDistanceSquared = double.MaxValue;
        double fleetX = fleet.X;
        double fleetY = fleet.Y;
        EntityId fleetSystemId = NormalizeEntityId(fleet.SystemEntityId);

        world.ForEach(delegate (EntityId bodyId, ref CelestialBodyComponent body)
        {
            EntityId normalizedBodyId = NormalizeEntityId(bodyId);
            if (normalizedBodyId == EntityId.Invalid || normalizedBodyId == completedBodyId || body.Type == CelestialType.None)
            {
                return;
            }

            if (!MatchesStandingOrder(standingOrder, body.Type))
            {
                return;
            }

            // When the fleet has no valid system, bodies in every system are considered.
            if (fleetSystemId != EntityId.Invalid && FleetFactory.ResolveSystemEntityId(world, normalizedBodyId) != fleetSystemId)
            {
                return;
            }

            ProgressKey progressKey = new(raceId.Id, normalizedBodyId.Id);
            // Holds completions recorded at the start of the tick plus those added since, for this
            // race.
            if (completedBodies.Contains(progressKey))
            {
                return;
            }

            IEntityRef? bodyEntity = world.GetEntity(normalizedBodyId);
            if (bodyEntity is null || !bodyEntity.Has<GeoSurveyStateComponent>())
            {
                return;
            }

            if (!TryResolveTargetPosition(bodyEntity, out double targetX, out double targetY))
            {
                return;
            }

            double distanceSquared = GetDistanceSquared(fleetX, fleetY, targetX, targetY);
            if (distanceSquared >= bestDistanceSquared)
            {
                return;
            }

            bestDistanceSquared = distanceSquared;
            bestBodyId = normalizedBodyId;
        });

        return bestBodyId;
    }

    /// <summary>
    /// Multi-body orders match any typed body. However, TryResolveStandingSurveyOrder only ever
    /// returns the five nearest-body orders, so only those reach this method from this class.
    /// </summary>
    private static bool MatchesStandingOrder(AuroraStandingOrder standingOrder, CelestialType bodyType)
    {
        return standingOrder switch
        {
            AuroraStandingOrder.SurveyNearestAsteroid => bodyType == CelestialType.Asteroid,
            AuroraStandingOrder.SurveyNearestMoon => bodyType == CelestialType.Moon,
            AuroraStandingOrder.SurveyNearestPlanet => IsPlanetLike(bodyType),
            AuroraStandingOrder.SurveyNearestPlanetorMoon => bodyType == CelestialType.Moon || IsPlanetLike(bodyType),
            AuroraStandingOrder.SurveyNearestBody => bodyType != CelestialType.None,
            AuroraStandingOrder.SurveyNextFiveSystemBodies => bodyType != CelestialType.None,
            AuroraStandingOrder.SurveyNextThirtySystemBodies => bodyType != CelestialType.None,
            AuroraStandingOrder.SurveyNextThreeSystemBodiesOrLocations => bodyType != CelestialType.None,
            _ => false
        };
    }

    private static bool IsContinuousGeoStandingOrder(AuroraStandingOrder standingOrder)
    {
        return standingOrder is AuroraStandingOrder.SurveyNearestAsteroid
            or AuroraStandingOrder.SurveyNearestMoon
            or AuroraStandingOrder.SurveyNearestPlanet
            or AuroraStandingOrder.SurveyNearestBody
            or AuroraStandingOrder.SurveyNearestPlanetorMoon;
    }

    /// <summary>
    /// Gas giants and comets count with planets. Moons and asteroids are matched separately.
    /// </summary>
    private static bool IsPlanetLike(CelestialType bodyType)
    {
        return bodyType is CelestialType.Planet or CelestialType.GasGiant or CelestialType.Comet;
    }

    /// <summary>
    /// The first settings component found wins. If none exists, a settings entity is created with
    /// the defaults and a survey speed of 100, so later ticks find it.
    /// </summary>
    private static double ResolveSurveySpeed(IWorld world)
    {
        GameSettingsComponent? settings = null;
        world.ForEach(delegate (EntityId _, ref GameSettingsComponent candidate)
        {
            if (settings is null)
            {
                settings = candidate;
            }
        });

        if (settings is not null)
        {
            return settings.Value.SurveySpeed;
        }

        IEntityRef settingsEntity = world.CreateEntity();
        GameSettingsComponent defaults = GameSettingsComponent.AuroraDefaults;
        defaults.SurveySpeed = DefaultSurveySpeed;
        settingsEntity.Set(defaults);
        return DefaultSurveySpeed;
    }

    private static bool TryResolveTargetPosition(IEntityRef entity, out double x, out double y)
    {
        if (entity.Has<PositionComponent>())
        {
            PositionComponent position = entity.Get<PositionComponent>();
            x = position.X;
            y = position.Y;
            return true;
        }

        x = 0;
        y = 0;
        return false;
    }

    /// <summary>
    /// Falls back to (0, 0) when the entity has no position. Targets chosen by FindNextSurveyTarget
    /// already have one.
    /// </summary>
    private static (double X, double Y) ResolveTargetPosition(IEntityRef entity)
    {
        return TryResolveTargetPosition(entity, out double x, out double y)
            ? (x, y)
            : (0, 0);
    }

    /// <summary>
    /// Falls back to "Body" followed by the numeric id when the entity has no metadata or its name
    /// is blank.
    /// </summary>
    private static string ResolveBodyName(IEntityRef entity)
    {
        if (entity.Has<MetadataComponent>())
        {
            string name = entity.Get<MetadataComponent>().Name.ToString();
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }
        }

        return $"Body {entity.Id.Id}";
    }

    private static double GetDistance(double sourceX, double sourceY, double targetX, double targetY)
    {
        return Math.Sqrt(GetDistanceSquared(sourceX, sourceY, targetX, targetY));
    }

    private static double GetDistanceSquared(double sourceX, double sourceY, double targetX, double targetY)
    {
        double dx = targetX - sourceX;
        double dy = targetY - sourceY;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Builds a new id from the numeric Id alone, and leaves Invalid unchanged.
    /// </summary>
    private static EntityId NormalizeEntityId(EntityId entityId)
    {
        return entityId == EntityId.Invalid
            ? EntityId.Invalid
            : new EntityId(entityId.Id);
    }

    /// <summary>
    /// Zero or negative raw ids become Invalid.
    /// </summary>
    private static EntityId NormalizeEntityId(long rawEntityId)
    {
        return rawEntityId > 0
            ? new EntityId(rawEntityId)
            : EntityId.Invalid;
    }

    private readonly record struct GeoSurveyOrderEntry(
        EntityId FleetId,
        FleetComponent Fleet,
        ActiveSurveyOrderComponent Order);

    /// <summary>
    /// FactionId is filled from the race id.
    /// </summary>
    private readonly record struct ProgressKey(long FactionId, long BodyId);

    /// <summary>
    /// Holds mutable lookups built once per tick and updated as orders are processed.
    /// </summary>
    private sealed class ProgressState(
        Dictionary<ProgressKey, EntityId> entities,
        HashSet<ProgressKey> completedBodies)
    {
        public Dictionary<ProgressKey, EntityId> Entities { get; } = entities;

        public HashSet<ProgressKey> CompletedBodies { get; } = completedBodies;
    }
}

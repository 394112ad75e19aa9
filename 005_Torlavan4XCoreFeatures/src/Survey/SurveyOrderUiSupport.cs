/*
 * Turns fleet survey requests from the UI into world changes and display text.
 * BuildFleetCapability sums the survey points per hour of the fleet's ships and finds the slowest
 * positive ship speed. Starting a survey, reporting progress and checking standing orders all read
 * that summary. Starting a survey validates the fleet, the matching sensors and the target, sets
 * an active order only when the fleet has none, and appends a survey waypoint after the fleet's
 * highest order index. Cancelling clears both the survey waypoints and the active order. Entity
 * ids are rebuilt with 0 as the second constructor argument, so lookups and comparisons go by Id
 * alone.
 */
using System.Globalization;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Survey.Systems;

namespace Torlavan4X.Core.Features.Survey;

internal static class SurveyOrderUiSupport
{
    /// <summary>
    /// Survey type codes compared against ActiveSurveyOrderComponent.SurveyType; progress lookup
    /// returns false for any other value.
    /// </summary>
    private const byte GeoSurveyType = 1;
    private const byte GravSurveyType = 2;

    /// <summary>
    /// Returns default (all zero) for an invalid fleet id. Otherwise every ship whose ShipFleetRef
    /// names the fleet and whose class entity has ShipClassStats adds its positive geo and grav
    /// points, and its positive speed competes for the slowest. Ships with a missing class, or a
    /// class without stats, add nothing.
    /// </summary>
    public static FleetSurveyCapability BuildFleetCapability(IWorld world, EntityId fleetId)
    {
        var normalizedFleetId = NormalizeEntityId(fleetId);
        if (normalizedFleetId == EntityId.Invalid)
        {
            return default;
        }

        double geoPointsPerHour = 0d;
        double gravPointsPerHour = 0d;
        double slowestSpeed = 0d;

        // Only FleetEntityId is compared with the normalized Id, so a ship reference matches
        // regardless of the fleet id's second field.
        world.ForEach((EntityId _, ref ShipFleetRef fleetRef, ref ShipClassRef shipClassRef) =>
        {
            if (fleetRef.FleetEntityId != normalizedFleetId.Id)
            {
                return;
            }

            var classEntity = world.GetEntity(NormalizeEntityId(shipClassRef.ClassEntityId));
            if (classEntity is null || !classEntity.Has<ShipClassStats>())
            {
                return;
            }

            var stats = classEntity.Get<ShipClassStats>();
            if (stats.GeoSurveyPoints > 0d)
            {
                geoPointsPerHour += stats.GeoSurveyPoints;
            }

            if (stats.GravSurveyPoints > 0d)
            {
                gravPointsPerHour += stats.GravSurveyPoints;
            }

            // A slowestSpeed of 0 means no positive speed has been seen yet, so the first positive
            // speed becomes the baseline even though it is not below 0.
            if (stats.Speed > 0d && (slowestSpeed <= 0d || stats.Speed < slowestSpeed))
            {
                slowestSpeed = stats.Speed;
            }
        });

        // Example: speeds 1500.5 and 2000 give 1501 after away-from-zero rounding, and a slowest
        // speed of 0.3 rounds to 0 but is raised to 1. A positive speed therefore never reports 0.
        // A MaxSpeed of 0 means no ship had a positive speed.
        var maxSpeed = slowestSpeed > 0d
            ? Math.Max(1, (int)Math.Round(slowestSpeed, MidpointRounding.AwayFromZero))
            : 0;

        return new FleetSurveyCapability(geoPointsPerHour, gravPointsPerHour, maxSpeed);
    }

    /// <summary>
    /// Geological variant: the target must yield a geo survey order, and the fleet needs positive
    /// geo points per hour.
    /// </summary>
    public static SurveyOrderCommandResult TryStartGeoSurvey(IWorld world, EntityId fleetId, EntityId bodyId)
        => TryStartSurvey(
            world,
            fleetId,
            bodyId,
            GeoSurveyType,
            "No geological survey sensors equipped",
            "Select a valid survey body.");

    /// <summary>
    /// Gravitational variant: the target must yield a grav survey order, and the fleet needs
    /// positive grav points per hour.
    /// </summary>
    public static SurveyOrderCommandResult TryStartGravSurvey(IWorld world, EntityId fleetId, EntityId locationId)
        => TryStartSurvey(
            world,
            fleetId,
            locationId,
            GravSurveyType,
            "No gravitational survey sensors equipped",
            "Select a valid survey location.");

    /// <summary>
    /// An invalid fleet fails before anything is changed. Otherwise survey waypoints and any active
    /// order are both removed, and the call reports failure only when neither existed.
    /// </summary>
    public static SurveyOrderCommandResult TryCancelSurvey(IWorld world, EntityId fleetId)
    {
        if (!TryResolveFleet(world, fleetId, out var fleetEntity, out var fleet))
        {
            return new SurveyOrderCommandResult(false, "Select a valid fleet before cancelling a survey order.");
        }

        int removedWaypoints = SurveyWaypointQueueSupport.RemoveAllSurveyWaypoints(world, fleetId);
        bool hadActiveOrder = fleetEntity.Has<ActiveSurveyOrderComponent>();
        if (hadActiveOrder)
        {
            fleetEntity.Remove<ActiveSurveyOrderComponent>();
        }

        if (!hadActiveOrder && removedWaypoints == 0)
        {
            return new SurveyOrderCommandResult(false, "The selected fleet has no survey order to cancel.");
        }

        // A blank or whitespace fleet name falls back to "Fleet " plus the raw Id, for example
        // "Fleet 42".
        string fleetName = BuildNameOrFallback(fleet.Name.ToString(), $"Fleet {fleetId.Id}");
        return new SurveyOrderCommandResult(true, $"Cancelled the active survey order for {fleetName}.");
    }

    /// <summary>
    /// Returns false when there is no valid fleet or active order, when the target id is invalid,
    /// when the survey type is unknown, or when no positive required-point total can be found.
    /// Accumulated points come from the progress component of the fleet's race for the target. If
    /// several match, the last one visited wins; if none match, the total is 0.
    /// </summary>
    public static bool TryGetActiveSurveyProgress(IWorld world, EntityId fleetId, out SurveyProgressStatus status)
    {
        status = default;
        if (!TryResolveFleet(world, fleetId, out var fleetEntity, out var fleet)
            || !fleetEntity.Has<ActiveSurveyOrderComponent>())
        {
            return false;
        }

        var activeOrder = fleetEntity.Get<ActiveSurveyOrderComponent>();
        var capability = BuildFleetCapability(world, fleetId);
        var targetId = NormalizeEntityId(activeOrder.TargetEntityId);
        if (targetId == EntityId.Invalid)
        {
            return false;
        }

        double pointsAccumulated = 0d;
        double pointsRequired = activeOrder.PointsRequired;
        var targetName = ResolveSurveyTargetName(world, targetId);
        double pointsPerHour = 0d;
        switch (activeOrder.SurveyType)
        {
            case GeoSurveyType:
                pointsPerHour = capability.GeoPointsPerHour;
                var bodyEntity = world.GetEntity(targetId);
                // Only geo orders fall back to the body's own required total, and only when the
                // order carries no positive value.
                if (pointsRequired <= 0d
                    && bodyEntity is not null
                    && bodyEntity.Has<GeoSurveyStateComponent>())
                {
                    pointsRequired = bodyEntity.Get<GeoSurveyStateComponent>().PointsRequired;
                }

                world.ForEach((EntityId _, ref GeoSurveyProgressComponent progress) =>
                {
                    if (progress.FactionEntityId == fleet.RaceEntityId
                        && progress.BodyEntityId == targetId.Id)
                    {
                        pointsAccumulated = progress.PointsAccumulated;
                    }
                });
                break;

            case GravSurveyType:
                pointsPerHour = capability.GravPointsPerHour;
                world.ForEach((EntityId _, ref GravSurveyProgressComponent progress) =>
                {
                    if (progress.FactionEntityId == fleet.RaceEntityId
                        && progress.LocationEntityId == targetId.Id)
                    {
                        pointsAccumulated = progress.PointsAccumulated;
                    }
                });
                break;

            default:
                return false;
        }

        if (pointsRequired <= 0d)
        {
            return false;
        }

        // Example: 30 of 120 points at 9 points per hour gives 25%, 90 points remaining and "10
        // hours". Accumulation past the requirement stays at 100% with 0 remaining.
        double completionPercent = Math.Clamp((pointsAccumulated / pointsRequired) * 100d, 0d, 100d);
        double pointsRemaining = Math.Max(0d, pointsRequired - pointsAccumulated);
        // A zero rate would divide by zero, so it is reported as unavailable instead. Numbers use
        // invariant culture with at most one decimal place.
        string estimatedCompletion = pointsPerHour > 0d
            ? $"Estimated completion: {(pointsRemaining / pointsPerHour).ToString("0.#", CultureInfo.InvariantCulture)} hours at {pointsPerHour.ToString("0.#", CultureInfo.InvariantCulture)} pts/hour"
            : "Estimated completion unavailable: no matching survey sensors equipped.";

        status = new SurveyProgressStatus(
            $"Surveying {targetName}",
            $"{FormatPoints(pointsAccumulated)} / {FormatPoints(pointsRequired)} points ({Math.Round(completionPercent, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)}%)",
            estimatedCompletion,
            completionPercent);

        return true;
    }

    /// <summary>
    /// Maps each standing order to the sensor it needs: geo orders need geo points, grav orders
    /// need grav points, and the hybrid order accepts either. Any other order is NotApplicable. The
    /// third value is a CSS class name for the label.
    /// </summary>
    public static SurveyOrderValidity GetStandingOrderValidity(AuroraStandingOrder orderType, in FleetSurveyCapability capability)
    {
        switch (orderType)
        {
            case AuroraStandingOrder.SurveyNearestAsteroid:
            case AuroraStandingOrder.SurveyNearestMoon:
            case AuroraStandingOrder.SurveyNearestPlanet:
            case AuroraStandingOrder.SurveyNearestBody:
            case AuroraStandingOrder.MoveToSystemRequiringGeosurvey:
            case AuroraStandingOrder.SurveyNearestPlanetorMoon:
            case AuroraStandingOrder.SurveyNextFiveSystemBodies:
            case AuroraStandingOrder.SurveyNextThirtySystemBodies:
                return capability.HasGeo
                    ? new SurveyOrderValidity("Ready", "Fleet has geological survey sensors equipped.", "ps-text-success")
                    : new SurveyOrderValidity("No Geo", "No geological survey sensors equipped", "ps-text-danger");

            case AuroraStandingOrder.SurveyNearestSurveyLocation:
            case AuroraStandingOrder.MoveToSystemRequiringGravsurvey:
            case AuroraStandingOrder.SurveyNextThreeSystemLocations:
                return capability.HasGrav
                    ? new SurveyOrderValidity("Ready", "Fleet has gravitational survey sensors equipped.", "ps-text-success")
                    : new SurveyOrderValidity("No Grav", "No gravitational survey sensors equipped", "ps-text-danger");

            case AuroraStandingOrder.SurveyNextThreeSystemBodiesOrLocations:
                return capability.HasGeo || capability.HasGrav
                    ? new SurveyOrderValidity("Ready", "Fleet can execute hybrid survey orders with the installed survey sensors.", "ps-text-success")
                    : new SurveyOrderValidity("No Sensors", "No geological or gravitational survey sensors equipped", "ps-text-danger");

            default:
                return SurveyOrderValidity.NotApplicable;
        }
    }

    /// <summary>
    /// The checks run in a fixed order: fleet, matching sensors, then a target order built by
    /// SurveyWaypointQueueSupport whose type must equal the requested one. Nothing in the world
    /// changes until all of them pass. Sensor and target failures are flagged as warning toasts.
    /// </summary>
    private static SurveyOrderCommandResult TryStartSurvey(
        IWorld world,
        EntityId fleetId,
        EntityId targetId,
        byte expectedSurveyType,
        string missingSensorMessage,
        string invalidTargetMessage)
    {
        if (!TryResolveFleet(world, fleetId, out var fleetEntity, out var fleet))
        {
            return new SurveyOrderCommandResult(false, "Select a valid fleet before issuing a survey order.");
        }

        var capability = BuildFleetCapability(world, fleetId);
        // Any type other than geo is treated as grav here; only the two wrappers call this method.
        bool hasMatchingSensors = expectedSurveyType == GeoSurveyType
            ? capability.HasGeo
            : capability.HasGrav;
        if (!hasMatchingSensors)
        {
            return new SurveyOrderCommandResult(false, missingSensorMessage, WarningToast: true);
        }

        if (!SurveyWaypointQueueSupport.TryBuildSurveyOrderForTarget(
                world,
                targetId,
                out var activeOrder,
                out var targetX,
                out var targetY)
            || activeOrder.SurveyType != expectedSurveyType)
        {
            return new SurveyOrderCommandResult(false, invalidTargetMessage, WarningToast: true);
        }

        // An existing active order is kept, so a second request only queues another survey
        // waypoint behind the current work.
        if (!fleetEntity.Has<ActiveSurveyOrderComponent>())
        {
            fleetEntity.Set(activeOrder);
        }

        // The next index is one past the fleet's highest waypoint index, or 0 with none. Example:
        // indices 0, 1 and 4 give 5.
        int nextOrderIndex = 0;
        world.ForEach((EntityId _, ref FleetWaypoint wp) =>
        {
            if (wp.FleetEntityId == fleetId.Id && wp.OrderIndex >= nextOrderIndex)
            {
                nextOrderIndex = wp.OrderIndex + 1;
            }
        });

        SurveyWaypointQueueSupport.CreateSurveyWaypoint(
            world,
            fleetId,
            nextOrderIndex,
            NormalizeEntityId(targetId),
            targetX,
            targetY);

        // Taken by ref, so the assignment writes into the fleet component. A stopped fleet is
        // given the slowest ship's speed, and a positive speed set earlier is left alone.
        ref var fleetData = ref fleetEntity.Get<FleetComponent>();
        if (fleetData.Speed <= 0 && capability.MaxSpeed > 0)
        {
            fleetData.Speed = capability.MaxSpeed;
        }

        string fleetName = BuildNameOrFallback(fleet.Name.ToString(), $"Fleet {fleetId.Id}");
        string targetName = ResolveSurveyTargetName(world, NormalizeEntityId(targetId));
        return new SurveyOrderCommandResult(true, $"Ordered {fleetName} to survey {targetName}.");
    }

    /// <summary>
    /// On failure, fleetEntity is null and fleet is default, so callers must check the result
    /// before using either.
    /// </summary>
    private static bool TryResolveFleet(IWorld world, EntityId fleetId, out IEntityRef fleetEntity, out FleetComponent fleet)
    {
        fleetEntity = null!;
        fleet = default;
        var normalizedFleetId = NormalizeEntityId(fleetId);
        var candidate = world.GetEntity(normalizedFleetId);
        if (normalizedFleetId == EntityId.Invalid
            || candidate is null
            || !candidate.Has<FleetComponent>())
        {
            return false;
        }

        fleetEntity = candidate;
        fleet = candidate.Get<FleetComponent>();
        return true;
    }

    /// <summary>
    /// Names are picked in order: a missing entity gives "Target N", a survey location gives its
    /// 1-based number (index 0 shows "#1"), metadata gives its trimmed name or "Body N", and
    /// anything else gives "Body N".
    /// </summary>
    private static string ResolveSurveyTargetName(IWorld world, EntityId targetId)
    {
        var target = world.GetEntity(targetId);
        if (target is null)
        {
            return $"Target {targetId.Id.ToString(CultureInfo.InvariantCulture)}";
        }

        if (target.Has<SurveyLocationComponent>())
        {
            var location = target.Get<SurveyLocationComponent>();
            return $"Survey Location #{(location.LocationIndex + 1).ToString(CultureInfo.InvariantCulture)}";
        }

        if (target.Has<MetadataComponent>())
        {
            var metadata = target.Get<MetadataComponent>();
            return BuildNameOrFallback(metadata.Name.ToString(), $"Body {targetId.Id.ToString(CultureInfo.InvariantCulture)}");
        }

        return $"Body {targetId.Id.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Null, empty or whitespace names use the fallback; other names lose surrounding whitespace.
    /// </summary>
    private static string BuildNameOrFallback(string name, string fallback)
        => string.IsNullOrWhiteSpace(name)
            ? fallback
            : name.Trim();

    private static string FormatPoints(double value)
        => value.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps Invalid as is, and otherwise drops the second field so ids compare by Id alone.
    /// </summary>
    private static EntityId NormalizeEntityId(EntityId entityId)
        => entityId == EntityId.Invalid
            ? EntityId.Invalid
            : new EntityId(entityId.Id, 0);

    /// <summary>
    /// Raw ids of zero or below become Invalid.
    /// </summary>
    private static EntityId NormalizeEntityId(long rawEntityId)
        => rawEntityId > 0L
            ? new EntityId(rawEntityId, 0)
            : EntityId.Invalid;
}

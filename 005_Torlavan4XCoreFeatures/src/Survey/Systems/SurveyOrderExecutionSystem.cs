using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.Ship.Data;
using Torlavan4X.Core.Features.Survey.Components;

namespace Torlavan4X.Core.Features.Survey.Systems;

/// <summary>
/// Starts queued survey work: a fleet that has survey waypoints queued but no active survey order
/// (its order was cancelled, or finished without a next one being set) gets its earliest valid
/// survey waypoint as the active order, so the geological and gravitational survey systems pick it
/// up in the same tick.
/// </summary>
[ModSystem(SystemGroup.Surveys)]
[RunPhase(SystemRunPhase.Commands)]
[RunOrder(5)]
public sealed class SurveyOrderExecutionSystem : ISystem
{
    private readonly IGameLogger? _logger;

    public SurveyOrderExecutionSystem(IGameLogger? logger = null)
    {
        _logger = logger;
    }

    public void Update(IWorld world, GameTime time)
    {
        var surveyWaypointIds = new HashSet<long>();
        world.ForEach((EntityId _, ref FleetWaypointAction action) =>
        {
            if (action.ActionType is FleetWaypointActionType.GeologicalSurvey or FleetWaypointActionType.GravitationalSurvey)
                surveyWaypointIds.Add(action.WaypointEntityId);
        });
        if (surveyWaypointIds.Count == 0)
            return;

        var fleetsWithQueuedSurveys = new HashSet<long>();
        world.ForEach((EntityId waypointId, ref FleetWaypoint waypoint) =>
        {
            if (surveyWaypointIds.Contains(waypointId.Id))
                fleetsWithQueuedSurveys.Add(waypoint.FleetEntityId);
        });

        Dictionary<long, int>? fleetMaxSpeeds = null;
        foreach (var fleetIdValue in fleetsWithQueuedSurveys)
        {
            var fleetId = new EntityId(fleetIdValue, 0);
            var fleetEntity = world.GetEntity(fleetId);
            if (fleetEntity is null || !fleetEntity.Has<FleetComponent>() || fleetEntity.Has<ActiveSurveyOrderComponent>())
                continue;

            fleetMaxSpeeds ??= BuildFleetMaximumSpeeds(world);
            if (SurveyWaypointQueueSupport.TryActivateNextQueuedSurveyWaypoint(world, fleetEntity, fleetId, fleetMaxSpeeds))
                _logger?.Debug("SurveyOrderExecution", $"Fleet {fleetIdValue} started its next queued survey.");
        }
    }

    /// <summary>
    /// A fleet moves at its slowest ship class's speed, rounded away from zero and at least 1.
    /// </summary>
    private static Dictionary<long, int> BuildFleetMaximumSpeeds(IWorld world)
    {
        var speedByFleet = new Dictionary<long, double>();
        world.ForEach((EntityId _, ref ShipFleetRef fleetRef, ref ShipClassRef classRef) =>
        {
            var classEntity = world.GetEntity(new EntityId(classRef.ClassEntityId, 0));
            if (classEntity is null || !classEntity.Has<ShipClassStats>())
                return;

            var speed = classEntity.Get<ShipClassStats>().Speed;
            if (speed <= 0)
                return;

            if (!speedByFleet.TryGetValue(fleetRef.FleetEntityId, out var slowest) || speed < slowest)
                speedByFleet[fleetRef.FleetEntityId] = speed;
        });

        var result = new Dictionary<long, int>(speedByFleet.Count);
        foreach (var (fleetId, speed) in speedByFleet)
            result[fleetId] = Math.Max(1, (int)Math.Round(speed, MidpointRounding.AwayFromZero));
        return result;
    }
}

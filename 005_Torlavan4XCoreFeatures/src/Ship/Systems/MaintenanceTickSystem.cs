/*
 * Charges each maintenance group's ships for one tick of upkeep and turns what was paid into
 * movement of each ship's last-overhaul timestamp. Ships of commercial classes are first pinned to
 * the current time everywhere in the world. Then each group's colony stockpiles are resolved once,
 * largest first, and drawn on by its ships in list order, so earlier ships drain shared colony MSP
 * before later ones. A ship draws from its own supply only for what the colonies could not cover.
 * While overhauling, the paid fraction moves the clock five times as fast, and once it reaches the
 * current time the ship returns to normal and an event is published.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ColonySummary;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Npc;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Ship.Systems;

[ModSystem(SystemGroup.Update)]
[RunOrder(16)]
public sealed class MaintenanceTickSystem : ISystem
{
    /// <summary>
    /// Seconds in a 365-day year, used to turn yearly MSP rates into per-tick amounts.
    /// </summary>
    private const double SecondsPerYear      = 31536000.0;
    /// <summary>
    /// Yearly multipliers on the class MSP rate; overhauling costs four times normal upkeep.
    /// </summary>
    private const double NormalMspRate       = 0.25;
    private const double OverhaulMspRate     = 1.0;
    /// <summary>
    /// While overhauling and fully paid, LastOverhaulGameTime advances 5 seconds per elapsed
    /// second, so the ship's time since overhaul shrinks by 4 seconds each second.
    /// </summary>
    private const double OverhaulClockMultiplier = 5.0;
    /// <summary>
    /// Used as a relative shortfall threshold when deciding on a ship draw, and as an absolute
    /// margin in seconds when checking overhaul completion.
    /// </summary>
    private const double CompletionTolerance = 0.0001;

    // Event metadata for Ship Overhaul Complete
    private const int    OverhaulCompleteEventTypeId = 114;
    private const string OverhaulCompleteDescription = "Ship Overhaul Complete";
    private const string OverhaulEventBgColor         = "#12202b";
    private const string OverhaulEventFgColor         = "#8ed0ff";

    private readonly MaintenanceGroupSystem _groupSystem;
    private readonly IEventBus              _eventBus;

    public MaintenanceTickSystem(MaintenanceGroupSystem groupSystem, IEventBus? eventBus = null)
    {
        _groupSystem = groupSystem;
        // May be null; EmitOverhaulCompletedEvent then publishes nothing.
        _eventBus    = eventBus!;
    }

    public void Update(IWorld world, GameTime time)
    {
        if (time.DeltaTime <= 0)
            return;

        // Runs over every live ship with a class reference, grouped or not, before any group is
        // charged.
        ApplyCommercialExemption(world, time.TotalTime);

        foreach (MaintenanceGroupSystem.MaintenanceGroupSnapshot group in _groupSystem.Groups)
        {
            if (group.ShipIds.Count == 0)
                continue;

            // Resolved and sorted once per group, so all of its ships share these stockpile
            // references and the order does not change as they drain.
            List<IEntityRef> colonySources = ResolveColonySources(world, group.ColonyIds);
            foreach (EntityId shipId in group.ShipIds)
            {
                ProcessShip(world, time, group, colonySources, shipId);
            }
        }
    }

    private static void ApplyCommercialExemption(IWorld world, double totalTime)
    {
        world.ForEach((EntityId shipId, ref ShipInstance ship, ref ShipClassRef classRef) =>
        {
            if (ship.Destroyed)
                return;

            IEntityRef? classEntity = MaintenanceSummaryQueries.ResolveEntity(world, new EntityId(classRef.ClassEntityId));
            IEntityRef? shipEntity = MaintenanceSummaryQueries.ResolveEntity(world, shipId);
            if (classEntity is null || shipEntity is null)
                return;
            if (!classEntity.Has<ShipClass>() || !classEntity.Get<ShipClass>().Commercial)
                return;
            if (!shipEntity.Has<ShipTimestamps>())
                return;

            shipEntity.Get<ShipTimestamps>().LastOverhaulGameTime = totalTime;
        });
    }

    private void ProcessShip(
        IWorld world,
        GameTime time,
        MaintenanceGroupSystem.MaintenanceGroupSnapshot group,
        List<IEntityRef> colonySources,
        EntityId shipId)
    {
        IEntityRef? shipEntity = MaintenanceSummaryQueries.ResolveEntity(world, shipId);
        if (shipEntity is null
            || !shipEntity.Has<ShipInstance>()
            || !shipEntity.Has<ShipMaintenanceState>()
            || !shipEntity.Has<ShipTimestamps>()
            || !shipEntity.Has<ShipResources>()
            || !shipEntity.Has<ShipClassRef>())
            return;

        ShipInstance shipInfo = shipEntity.Get<ShipInstance>();
        if (shipInfo.Destroyed)
            return;

        // Ships for which IsNprRace is true pay nothing and their clock does not move.
        if (NprRaceHelper.IsNprRace(world, shipInfo.RaceEntityId))
            return;

        IEntityRef? classEntity = MaintenanceSummaryQueries.ResolveEntity(
            world,
            new EntityId(shipEntity.Get<ShipClassRef>().ClassEntityId));
        if (classEntity is not null
            && classEntity.Has<ShipClass>()
            && classEntity.Get<ShipClass>().Commercial)
        {
            // Commercial ships are held at the current time and never draw MSP.
            shipEntity.Get<ShipTimestamps>().LastOverhaulGameTime = time.TotalTime;
            return;
        }

        ref ShipMaintenanceState maintenance = ref shipEntity.Get<ShipMaintenanceState>();
        double ratePerYear = maintenance.State == ShipMaintenanceState.Overhauling
            ? OverhaulMspRate
            : NormalMspRate;
        double classMsp = Math.Max(0.0, maintenance.ClassMspRate) * ratePerYear;
        // Example: ClassMspRate 100 in normal state gives 25 MSP per year; a 3600 s tick then
        // costs 25 * 3600 / 31536000, about 0.002854 MSP.
        double maintenanceRate = classMsp * time.DeltaTime / SecondsPerYear;
        // A zero or negative class rate leaves the timestamp untouched this tick, so the ship's
        // time since overhaul keeps growing.
        if (maintenanceRate <= 0)
            return;

        // The group ratio scales the request; with ratio 0.5 the example above asks for about
        // 0.001427 MSP.
        double requestedMsp = maintenanceRate * Math.Clamp(group.Ratio, 0.0, 1.0);
        double totalConsumedMsp = ConsumeColonyMsp(colonySources, requestedMsp);
        // Falls back to the ship's own supply only when colonies leave more than 0.01 percent of
        // the request unpaid.
        if (totalConsumedMsp + CompletionTolerance * requestedMsp < requestedMsp)
        {
            totalConsumedMsp += ConsumeShipMsp(shipEntity, requestedMsp - totalConsumedMsp);
        }

        // Divided by the full rate, not the request, so the group ratio caps this fraction; in the
        // example a fully paid 0.5-ratio request gives 0.5, advancing the clock 1800 s of the 3600
        // s tick.
        double maintained = Math.Clamp(totalConsumedMsp / maintenanceRate, 0.0, 1.0);
        double clockMultiplier = maintenance.State == ShipMaintenanceState.Overhauling
            ? OverhaulClockMultiplier
            : 1.0;

        ref ShipTimestamps timestamps = ref shipEntity.Get<ShipTimestamps>();
        // With maintained 1 in normal state the clock advances exactly by DeltaTime, so the time
        // since overhaul stays constant; the Min keeps it from ever passing the current time.
        timestamps.LastOverhaulGameTime = Math.Min(
            time.TotalTime,
            timestamps.LastOverhaulGameTime + time.DeltaTime * maintained * clockMultiplier);

        // Completion means the overhaul clock has caught up with the current time to within the
        // tolerance.
        if (maintenance.State == ShipMaintenanceState.Overhauling
            && timestamps.LastOverhaulGameTime + CompletionTolerance >= time.TotalTime)
        {
            timestamps.LastOverhaulGameTime = time.TotalTime;
            maintenance.State = ShipMaintenanceState.Normal;
            EmitOverhaulCompletedEvent(world, shipEntity, group, time.TotalTime);
        }
    }

    private static List<IEntityRef> ResolveColonySources(IWorld world, List<EntityId> colonyIds)
    {
        // Stockpiles are ordered by MSP amount at resolution time, largest first; ids that do not
        // resolve or lack a stockpile are dropped.
        return colonyIds
            .Select(colonyId => MaintenanceSummaryQueries.ResolveEntity(world, colonyId))
            .Where(entity => entity is not null && entity.Has<ColonyMSPStockpile>())
            .Select(entity => entity!)
            .OrderByDescending(entity => entity.Get<ColonyMSPStockpile>().MSPAmount)
            .ToList();
    }

    /// <summary>
    /// Draws greedily from each stockpile in list order until the request is met and returns the
    /// amount actually taken; negative stockpiles count as empty and are left unchanged.
    /// </summary>
    private static double ConsumeColonyMsp(List<IEntityRef> colonySources, double requestedMsp)
    {
        if (requestedMsp <= 0)
            return 0;

        double remaining = requestedMsp;
        for (int i = 0; i < colonySources.Count && remaining > 0; i++)
        {
            ref ColonyMSPStockpile stockpile = ref colonySources[i].Get<ColonyMSPStockpile>();
            double available = Math.Max(0.0, stockpile.MSPAmount);
            if (available <= 0)
                continue;

            double consumed = Math.Min(available, remaining);
            stockpile.MSPAmount -= consumed;
            remaining -= consumed;
        }

        return requestedMsp - remaining;
    }

    private static double ConsumeShipMsp(IEntityRef shipEntity, double requestedMsp)
    {
        if (requestedMsp <= 0)
            return 0;

        ref ShipResources resources = ref shipEntity.Get<ShipResources>();
        // Takes at most the request and never more than the ship holds, treating a negative supply
        // as zero.
        double consumed = Math.Min(Math.Max(0.0, resources.MaintSupplyPoints), requestedMsp);
        resources.MaintSupplyPoints -= consumed;
        return consumed;
    }

    private void EmitOverhaulCompletedEvent(
        IWorld world,
        IEntityRef shipEntity,
        MaintenanceGroupSystem.MaintenanceGroupSnapshot group,
        double timestamp)
    {
        if (_eventBus is null || !shipEntity.Has<ShipInstance>())
            return;

        ShipInstance shipInfo = shipEntity.Get<ShipInstance>();
        _eventBus.Publish(new GameEventOccurred
        {
            EventTypeId      = OverhaulCompleteEventTypeId,
            Message          = $"{ResolveShipName(shipEntity)} has completed her overhaul",
            RaceId           = new EntityId(shipInfo.RaceEntityId),
            SystemId         = group.Location.SystemId,
            PopulationId     = group.ColonyIds.Count > 0 ? group.ColonyIds[0] : EntityId.Invalid,
            CommanderId      = EntityId.Invalid,
            FleetId          = shipEntity.Has<ShipFleetRef>()
                                   ? new EntityId(shipEntity.Get<ShipFleetRef>().FleetEntityId)
                                   : EntityId.Invalid,
            Category         = EventCategory.PopShipbuilding,
            X                = group.Location.X,
            Y                = group.Location.Y,
            Timestamp        = timestamp,
            ToastAction      = null,
            Persistent       = false,
            NotificationLevel = "toast_success",
            EventDescription = OverhaulCompleteDescription,
            DefaultBgColor   = OverhaulEventBgColor,
            DefaultFgColor   = OverhaulEventFgColor
        });
    }

    /// <summary>
    /// Falls back to the entity id's text when the ship has no usable name.
    /// </summary>
    private static string ResolveShipName(IEntityRef shipEntity)
    {
        if (shipEntity.Has<ShipInstance>())
        {
            var info = shipEntity.Get<ShipInstance>();
            if (!string.IsNullOrWhiteSpace((string)info.ShipName))
                return (string)info.ShipName;
        }
        return shipEntity.Id.ToString();
    }
}

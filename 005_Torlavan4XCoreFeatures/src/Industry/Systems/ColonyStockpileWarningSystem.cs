/*
 * Raises colony warnings when fuel reserves or the MSP stockpile fall below the thresholds set in
 * each colony's governor preferences. Each update first collects the colonies with a positive fuel
 * or MSP threshold, then checks both stocks per colony and publishes a toast warning on the event
 * bus. Repeats are controlled by state kept in the preferences component. With WarningConstant ==
 * 1 a low stock warns again at most once per cooldown. Otherwise it warns once per dip below the
 * threshold and is re-armed when the amount climbs back to the threshold.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Ship;

namespace Torlavan4X.Core.Features.Industry.Systems;

[ModSystem(SystemGroup.ModGameSim)]
[RunPhase(SystemRunPhase.Late)]
[RunOrder(11)]
public sealed class ColonyStockpileWarningSystem : ISystem
{
    /// <summary>
    /// Cooldown measured against GameTime.TotalTime in constant mode; a warning at 1000 blocks the
    /// next one until TotalTime reaches 87400.
    /// </summary>
    private const double ConstantCooldownSeconds = 86400.0;
    private const int FuelWarningEventTypeId = 270;
    private const int MspWarningEventTypeId = 271;

    private readonly IEventBus _eventBus;
    /// <summary>
    /// Scratch list reused across updates to avoid allocating; only valid during one Update call.
    /// </summary>
    private readonly List<EntityId> _colonyIds = new();

    public ColonyStockpileWarningSystem(IEventBus eventBus)
    {
        ArgumentNullException.ThrowIfNull(eventBus);
        _eventBus = eventBus;
    }

    public void Update(IWorld world, GameTime time)
    {
        var now = time.TotalTime;
        // Cleared first so colonies gathered in an earlier update are never checked again unless
        // they still qualify.
        _colonyIds.Clear();
        world.ForEach<ColonyComponent, ColonyGovernorPreferencesComponent>((colonyId, ref colony, ref prefs) =>
        {
            // Colonies with neither threshold above zero are skipped entirely, so their fired
            // flags and timestamps are left untouched.
            if (prefs.WarningFuel > 0 || prefs.WarningMSP > 0)
            {
                _colonyIds.Add(colonyId);
            }
        });

        for (var i = 0; i < _colonyIds.Count; i++)
        {
            var colonyEntity = world.GetEntity(_colonyIds[i]);
            // The entity can be missing by the time of the second pass; such ids are simply
            // skipped.
            if (colonyEntity is null)
            {
                continue;
            }

            // Taken by ref so the fired flags and last-warning times written by both checks
            // persist in the component.
            ref var prefs = ref colonyEntity.Get<ColonyGovernorPreferencesComponent>();
            CheckFuelWarning(world, colonyEntity, ref prefs, now);
            CheckMspWarning(world, colonyEntity, ref prefs, now);
        }
    }

    private void CheckFuelWarning(IWorld world, IEntityRef colony, ref ColonyGovernorPreferencesComponent prefs, double now)
    {
        if (prefs.WarningFuel <= 0)
        {
            return;
        }

        if (!colony.Has<ColonyFuelReserves>())
        {
            return;
        }

        var fuelAmount = colony.Get<ColonyFuelReserves>().FuelAmount;
        if (fuelAmount < prefs.WarningFuel)
        {
            // A stock equal to the threshold does not count as low: with WarningFuel 1000, 999
            // litres can warn and 1000 litres takes the else branch and re-arms the one-shot flag.
            var shouldWarn = prefs.WarningConstant == 1
                ? now - prefs.LastFuelWarningTime >= ConstantCooldownSeconds
                : !prefs.FuelWarningFired;
            if (shouldWarn)
            {
                PublishWarning(world, colony, FuelWarningEventTypeId, "Colony Fuel Stockpile Low", "fuel", fuelAmount, prefs.WarningFuel, now);
                prefs.FuelWarningFired = true;
                prefs.LastFuelWarningTime = now;
            }
        }
        else
        {
            // Re-arms the one-shot warning, so a later drop below the threshold warns again in
            // non-constant mode.
            prefs.FuelWarningFired = false;
        }
    }

    private void CheckMspWarning(IWorld world, IEntityRef colony, ref ColonyGovernorPreferencesComponent prefs, double now)
    {
        if (prefs.WarningMSP <= 0)
        {
            return;
        }

        if (!colony.Has<ColonyMSPStockpile>())
        {
            return;
        }

        var mspAmount = colony.Get<ColonyMSPStockpile>().MSPAmount;
        if (mspAmount < prefs.WarningMSP)
        {
            // Same rule as the fuel check, using the separate MSP flag and timestamp so the two
            // warnings never suppress each other.
            var shouldWarn = prefs.WarningConstant == 1
                ? now - prefs.LastMspWarningTime >= ConstantCooldownSeconds
                : !prefs.MspWarningFired;
            if (shouldWarn)
            {
                PublishWarning(world, colony, MspWarningEventTypeId, "Colony MSP Stockpile Low", "maintenance supplies", mspAmount, prefs.WarningMSP, now);
                prefs.MspWarningFired = true;
                prefs.LastMspWarningTime = now;
            }
        }
        else
        {
            prefs.MspWarningFired = false;
        }
    }

    private void PublishWarning(IWorld world, IEntityRef colony, int eventTypeId, string description, string resourceType, double current, int threshold, double timestamp)
    {
        // The colony entity id doubles as the event's population id and the id in the toast
        // action.
        var populationId = colony.Id;
        // Falls back to "Colony <id>" when the entity has no metadata name.
        var colonyName = colony.Has<MetadataComponent>()
            ? colony.Get<MetadataComponent>().Name.ToString()
            : $"Colony {populationId.Id}";
        var raceId = colony.Has<ColonyComponent>()
            ? NormalizeId(colony.Get<ColonyComponent>().OwnerRaceId)
            : EntityId.Invalid;
        var systemId = FleetFactory.ResolveSystemEntityId(world, populationId);

        // Position defaults to the origin when the colony has no PositionComponent.
        var x = 0d;
        var y = 0d;
        if (colony.Has<PositionComponent>())
        {
            var position = colony.Get<PositionComponent>();
            x = position.X;
            y = position.Y;
        }

        // Only the fuel event id gets the litres wording; any other id gets the MSP wording.
        var message = eventTypeId == FuelWarningEventTypeId
            ? $"The fuel stockpile on {colonyName} is {FormatAmount(current)} litres. This is below the warning level of {threshold} litres"
            : $"The maintenance stockpile on {colonyName} is {FormatAmount(current)} MSP. This is below the warning level of {threshold} MSP";

        _eventBus.Publish(new GameEventOccurred
        {
            EventTypeId = eventTypeId,
            Message = message,
            RaceId = raceId,
            SystemId = systemId,
            PopulationId = populationId,
            CommanderId = EntityId.Invalid,
            FleetId = EntityId.Invalid,
            Category = EventCategory.PopProduction,
            X = x,
            Y = y,
            IsSmOnly = false,
            Timestamp = timestamp,
            ToastAction = $"core.open_colony:pop_id:{populationId.Id}",
            Persistent = false,
            NotificationLevel = "toast_warning",
            EventDescription = description,
            DefaultBgColor = "#2a180f",
            DefaultFgColor = "#ffbf7f"
        });
    }

    private static string FormatAmount(double amount)
    {
        // Rounds to whole units with invariant grouping, for example 12345.6 becomes "12,346".
        return amount.ToString("N0", CultureInfo.InvariantCulture);
    }

    private static EntityId NormalizeId(EntityId id)
    {
        // Both EntityId.Invalid and any id whose Id is 0 come back as Invalid, so a colony whose
        // owner race is unset reports no race.
        if (id != EntityId.Invalid && id.Id != 0L)
        {
            return id;
        }

        return EntityId.Invalid;
    }
}

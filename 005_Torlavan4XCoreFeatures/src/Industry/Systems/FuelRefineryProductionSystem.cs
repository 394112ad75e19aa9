/*
 * Converts Sorium from colony stockpiles into fuel reserves at each colony's refinery capacity.
 * Each update with a positive time step first resolves the Sorium resource handle and caches it
 * once it is found. It then maps each colony id to its Sorium stockpile entity and walks every
 * colony that has industry capacity and fuel reserves. For each colony it decides whether
 * production is on (automatic unless ManualOverride is set) and scales yearly capacity to the
 * elapsed time. It caps output by the Sorium available, deducts the Sorium, adds the fuel and,
 * when capped, publishes a shortage event if a bus was supplied.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Mining.Components;

namespace Torlavan4X.Core.Features.Industry.Systems;

[ModSystem(SystemGroup.ModGameSim)]
[RunOrder(10)]
public sealed class FuelRefineryProductionSystem : ISystem
{
    private const string SoriumResourceId = "p4x.sorium";
    /// <summary>
    /// 31,536,000 seconds, used to scale yearly refinery capacity to one update's DeltaTime.
    /// </summary>
    private const double SecondsPerYear = 365.0 * 24.0 * 3600.0;
    /// <summary>
    /// Litres of fuel produced per ton of Sorium consumed.
    /// </summary>
    private const double FuelPerSorium = 2000.0;
    /// <summary>
    /// Automatic mode enables production only when the stock is strictly above this amount.
    /// </summary>
    private const double AutoEnableSoriumThreshold = 5000.0;
    private const int FuelRefinerySoriumShortageEventTypeId = 102;
    private const string FuelRefinerySoriumShortageDescription = "Fuel Refinery Sorium Shortage";
    private const string FuelRefinerySoriumShortageBgColor = "#1a1a14";
    private const string FuelRefinerySoriumShortageFgColor = "#d3a44a";

    private readonly IndustryTemplateProvider _templates;
    /// <summary>
    /// Colony id to Sorium stockpile entity id, rebuilt each update; if a colony has several Sorium
    /// stockpiles, the last one visited wins.
    /// </summary>
    private readonly Dictionary<EntityId, EntityId> _soriumStockByColony = new();
    private readonly IEventBus? _eventBus;
    /// <summary>
    /// -1 means unresolved; the lookup is retried every update until it returns a non-negative
    /// handle.
    /// </summary>
    private int _soriumHandle = -1;

    public FuelRefineryProductionSystem(IndustryTemplateProvider templates, IEventBus? eventBus = null)
    {
        _templates = templates;
        _eventBus = eventBus;
    }

    public void Update(IWorld world, GameTime time)
    {
        // A zero or negative step skips everything, including the automatic enable decision.
        if (time.DeltaTime <= 0)
        {
            return;
        }

        if (_soriumHandle < 0)
        {
            _soriumHandle = _templates.GetResourceHandle(SoriumResourceId);
        }

        if (_soriumHandle < 0)
        {
            return;
        }

        _soriumStockByColony.Clear();
        world.ForEach<ColonyStockpileComponent>((stockpileId, ref stockpile) =>
        {
            if (stockpile.ResourceHandle != _soriumHandle)
            {
                return;
            }
            _soriumStockByColony[stockpile.ColonyId] = stockpileId;
        });

        world.ForEach<ColonyComponent, ColonyIndustryCapacityComponent, ColonyFuelReserves>((colonyId, ref colony, ref capacity, ref fuelReserves) =>
        {
            // Lookups use an id built from colonyId.Id with a zero second part, so they only match
            // stockpile ColonyId keys of that form.
            var normalizedColonyId = new EntityId(colonyId.Id, 0);
            var colonyEntity = world.GetEntity(colonyId);
            // Negative capacity is clamped to zero, which also turns automatic production off.
            var refineryCapacityTonsPerYear = Math.Max(0d, capacity.RefineryCapacity);
            var soriumAmount = GetSoriumAmount(world, normalizedColonyId);
            if (!fuelReserves.ManualOverride)
            {
                // In automatic mode the flag is recomputed every update; under ManualOverride the
                // existing flag is kept, so production can run with little or no Sorium.
                fuelReserves.FuelProductionEnabled = refineryCapacityTonsPerYear > 0d && soriumAmount > AutoEnableSoriumThreshold;
            }
            if (!fuelReserves.FuelProductionEnabled)
            {
                return;
            }

            // Example: capacity 365,000 over a one-day step of 86400 seconds gives 1000 litres,
            // which needs 0.5 tons of Sorium.
            var potentialOutputLiters = refineryCapacityTonsPerYear * time.DeltaTime / SecondsPerYear;
            if (potentialOutputLiters <= 0d)
            {
                return;
            }

            var requiredSoriumTons = potentialOutputLiters / FuelPerSorium;
            var hasShortage = soriumAmount < requiredSoriumTons;
            if (hasShortage)
            {
                // Continuing the example with only 0.2 tons in stock, output drops to 400 litres
                // and the whole 0.2 tons is consumed.
                potentialOutputLiters = soriumAmount * FuelPerSorium;
                requiredSoriumTons = soriumAmount;
            }
            // With no Sorium at all, a shortage yields zero output and returns here, so no
            // shortage event is raised.
            if (potentialOutputLiters <= 0d || requiredSoriumTons <= 0d)
            {
                return;
            }

            DeductSorium(world, normalizedColonyId, requiredSoriumTons);
            fuelReserves.FuelAmount += potentialOutputLiters;

            if (hasShortage)
            {
                // There is no cooldown, so the event is published on every update in which output
                // is capped and some Sorium was still consumed.
                EmitSoriumShortageEvent(time.TotalTime, colonyEntity, colony.OwnerRaceId);
            }
        });
    }

    private double GetSoriumAmount(IWorld world, EntityId colonyId)
    {
        // A missing stockpile entry, a vanished entity or a negative amount all count as zero
        // Sorium.
        if (!_soriumStockByColony.TryGetValue(colonyId, out var stockpileId))
        {
            return 0d;
        }

        var stockpileEntity = world.GetEntity(stockpileId);
        if (stockpileEntity is null || !stockpileEntity.Has<ColonyStockpileComponent>())
        {
            return 0d;
        }

        return Math.Max(0d, stockpileEntity.Get<ColonyStockpileComponent>().Amount);
    }

    private void DeductSorium(IWorld world, EntityId colonyId, double amount)
    {
        if (amount <= 0d)
        {
            return;
        }

        if (!_soriumStockByColony.TryGetValue(colonyId, out var stockpileId))
        {
            return;
        }

        var stockpileEntity = world.GetEntity(stockpileId);
        if (stockpileEntity is null || !stockpileEntity.Has<ColonyStockpileComponent>())
        {
            return;
        }

        ref var stockpile = ref stockpileEntity.Get<ColonyStockpileComponent>();
        // Clamped at zero, so floating-point error in the deduction cannot leave a negative stock.
        stockpile.Amount = Math.Max(0d, stockpile.Amount - amount);
    }

    private void EmitSoriumShortageEvent(double timestamp, IEntityRef? colonyEntity, EntityId raceId)
    {
        // With no event bus the shortage is still handled; only the notification is skipped.
        if (_eventBus is null)
        {
            return;
        }

        // A colony entity that cannot be resolved is reported with an invalid population id and
        // the name "Unknown Colony".
        var populationId = colonyEntity is not null ? colonyEntity.Id : EntityId.Invalid;
        var colonyName = GetColonyName(colonyEntity);
        _eventBus.Publish(new GameEventOccurred
        {
            EventTypeId = FuelRefinerySoriumShortageEventTypeId,
            Message = $"Shortage of Sorium in fuel production at {colonyName}",
            RaceId = raceId,
            SystemId = EntityId.Invalid,
            PopulationId = populationId,
            CommanderId = EntityId.Invalid,
            Category = EventCategory.PopProduction,
            X = 0,
            Y = 0,
            Timestamp = timestamp,
            ToastAction = null,
            Persistent = false,
            NotificationLevel = "toast_if_paused",
            EventDescription = FuelRefinerySoriumShortageDescription,
            DefaultBgColor = FuelRefinerySoriumShortageBgColor,
            DefaultFgColor = FuelRefinerySoriumShortageFgColor
        });
    }

    private static string GetColonyName(IEntityRef? colonyEntity)
    {
        // A non-blank custom name wins; otherwise the name falls back to "Colony <id>".
        if (colonyEntity is not null && colonyEntity.Has<CustomNameComponent>())
        {
            var customName = colonyEntity.Get<CustomNameComponent>().CustomName.ToString();
            if (!string.IsNullOrWhiteSpace(customName))
            {
                return customName;
            }
        }

        return colonyEntity is null
            ? "Unknown Colony"
            : $"Colony {colonyEntity.Id.Id}";
    }
}

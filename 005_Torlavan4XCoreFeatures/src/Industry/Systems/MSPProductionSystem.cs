/*
 * Each tick with a positive time step, the system turns colony minerals into maintenance supply
 * points. It resolves the three mineral handles, then rebuilds an index from (colony, handle) to
 * stockpile entity. Next it walks every colony that has capacity and an MSP stockpile with
 * production enabled. For each one it scales yearly capacity to the tick, cuts the output to what
 * the scarcest mineral allows, deducts the minerals, and adds the output to the MSP stockpile.
 * When a mineral cut the output, a shortage event goes on the bus if one was given.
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

/// <summary>
/// Maintenance facilities turn duranium, uridium and gallicite into maintenance supply points.
/// A colony makes its MSP capacity per year while production is enabled; each MSP uses 0.1
/// duranium, 0.05 uridium and 0.1 gallicite, the same rates the mineral usage report charges.
/// </summary>
[ModSystem(SystemGroup.ModGameSim)]
[RunOrder(10)]
public sealed class MSPProductionSystem : ISystem
{
    /// <summary>
    /// The tick's output is capacity × DeltaTime / SecondsPerYear (a 365-day year). Example: 100
    /// MSP a year over one day (86,400 s) gives 100 × 86400 / 31536000 ≈ 0.274 MSP.
    /// </summary>
    private const double SecondsPerYear = 365.0 * 24.0 * 3600.0;
    /// <summary>
    /// The fixed fields of every shortage event this system publishes.
    /// </summary>
    private const int ProductionMineralShortageEventTypeId = 101;
    private const string ProductionMineralShortageDescription = "Production Mineral Shortage";
    private const string ProductionMineralShortageBgColor = "#1a1a14";
    private const string ProductionMineralShortageFgColor = "#d3a44a";

    /// <summary>
    /// Index i here pairs with _handles[i]. The loops in Update rely on both arrays having the same
    /// order and length.
    /// </summary>
    private static readonly (string ResourceId, double PerMsp)[] MineralCosts =
    {
        ("p4x.duranium", 0.1),
        ("p4x.uridium", 0.05),
        ("p4x.gallicite", 0.1)
    };

    private readonly IndustryTemplateProvider _templates;
    private readonly IEventBus? _eventBus;
    /// <summary>
    /// -1 marks a handle that is not yet resolved. Once found, a handle is kept for the life of the
    /// system.
    /// </summary>
    private readonly int[] _handles = { -1, -1, -1 };
    /// <summary>
    /// Built from scratch each tick. If two stockpile entities share a key, the one visited last
    /// wins.
    /// </summary>
    private readonly Dictionary<(EntityId Colony, int Handle), EntityId> _stockpiles = new();

    public MSPProductionSystem(IndustryTemplateProvider templates, IEventBus? eventBus = null)
    {
        _templates = templates;
        _eventBus = eventBus;
    }

    public void Update(IWorld world, GameTime time)
    {
        // A paused or zero-length tick does nothing at all, not even the handle lookup.
        if (time.DeltaTime <= 0)
        {
            return;
        }

        // Handles are resolved lazily and retried until every mineral is registered.
        for (var i = 0; i < MineralCosts.Length; i++)
        {
            if (_handles[i] < 0)
            {
                _handles[i] = _templates.GetResourceHandle(MineralCosts[i].ResourceId);
            }
            if (_handles[i] < 0)
            {
                // While any of the three minerals is unregistered, the whole tick is skipped, so
                // no colony produces.
                return;
            }
        }

        // Cleared so that stockpile entities removed since the last tick are not looked up again.
        _stockpiles.Clear();
        world.ForEach<ColonyStockpileComponent>((stockpileId, ref stockpile) =>
        {
            if (Array.IndexOf(_handles, stockpile.ResourceHandle) >= 0)
            {
                _stockpiles[(stockpile.ColonyId, stockpile.ResourceHandle)] = stockpileId;
            }
        });

        world.ForEach<ColonyComponent, ColonyIndustryCapacityComponent, ColonyMSPStockpile>((colonyId, ref colony, ref capacity, ref mspStockpile) =>
        {
            if (!mspStockpile.MSPProductionEnabled)
            {
                return;
            }

            // A negative capacity counts as zero, so it can never turn into negative output.
            var mspOutput = Math.Max(0d, capacity.MspCapacity) * time.DeltaTime / SecondsPerYear;
            if (mspOutput <= 0d)
            {
                return;
            }

            // Stockpiles are keyed by the colony id with generation 0.
            var normalizedColonyId = new EntityId(colonyId.Id, 0);

            // Output is cut to what the scarcest mineral allows; that mineral is the one reported.
            var limitingHandle = -1;
            // Only a strictly lower amount replaces the cap, so on a tie the earlier mineral is
            // the one reported. Example: output 0.274 with 0.01 duranium gives 0.1 (duranium).
            // Then 1 uridium allows 20, so no change. Then 0.005 gallicite allows 0.05, so output
            // becomes 0.05 and gallicite is the limit.
            for (var i = 0; i < MineralCosts.Length; i++)
            {
                var available = GetAmount(world, normalizedColonyId, _handles[i]);
                var affordable = available / MineralCosts[i].PerMsp;
                if (affordable < mspOutput)
                {
                    mspOutput = affordable;
                    limitingHandle = _handles[i];
                }
            }

            // As with the fuel refinery, a colony with none of a mineral left makes nothing and
            // raises no event; one that runs short uses up what remains.
            if (mspOutput <= 0d)
            {
                return;
            }

            for (var i = 0; i < MineralCosts.Length; i++)
            {
                // Continuing the example, output 0.05 removes 0.005 duranium, 0.0025 uridium and
                // 0.005 gallicite, which empties the gallicite.
                Deduct(world, normalizedColonyId, _handles[i], mspOutput * MineralCosts[i].PerMsp);
            }
            // The MSP stockpile is passed by ref, so this adds to the colony's stored component.
            mspStockpile.MSPAmount += mspOutput;

            // The event is raised on every tick where a mineral cut the output and something was
            // still made. A colony that stays short therefore reports it again each tick.
            if (limitingHandle >= 0)
            {
                EmitShortageEvent(time.TotalTime, world.GetEntity(colonyId), colony.OwnerRaceId, limitingHandle);
            }
        });
    }

    /// <summary>
    /// A missing index entry or stockpile component reads as 0, and a negative stored amount also
    /// reads as 0.
    /// </summary>
    private double GetAmount(IWorld world, EntityId colonyId, int handle)
    {
        if (!_stockpiles.TryGetValue((colonyId, handle), out var stockpileId))
        {
            return 0d;
        }

        var entity = world.GetEntity(stockpileId);
        if (entity is null || !entity.Has<ColonyStockpileComponent>())
        {
            return 0d;
        }

        return Math.Max(0d, entity.Get<ColonyStockpileComponent>().Amount);
    }

    /// <summary>
    /// Nothing happens for an amount of zero or less, or for an unknown stockpile. The result is
    /// clamped so a stock never goes below zero.
    /// </summary>
    private void Deduct(IWorld world, EntityId colonyId, int handle, double amount)
    {
        if (amount <= 0d || !_stockpiles.TryGetValue((colonyId, handle), out var stockpileId))
        {
            return;
        }

        var entity = world.GetEntity(stockpileId);
        if (entity is null || !entity.Has<ColonyStockpileComponent>())
        {
            return;
        }

        ref var stockpile = ref entity.Get<ColonyStockpileComponent>();
        stockpile.Amount = Math.Max(0d, stockpile.Amount - amount);
    }

    /// <summary>
    /// Without an event bus the shortage is not reported, but production has already been applied.
    /// </summary>
    private void EmitShortageEvent(double timestamp, IEntityRef? colonyEntity, EntityId raceId, int limitingHandle)
    {
        if (_eventBus is null)
        {
            return;
        }

        _eventBus.Publish(new GameEventOccurred
        {
            EventTypeId = ProductionMineralShortageEventTypeId,
            Message = $"Shortage of {_templates.GetResourceName(limitingHandle)} in Production of Maintenance Supplies at {GetColonyName(colonyEntity)}",
            RaceId = raceId,
            SystemId = EntityId.Invalid,
            PopulationId = colonyEntity?.Id ?? EntityId.Invalid,
            CommanderId = EntityId.Invalid,
            Category = EventCategory.PopProduction,
            X = 0,
            Y = 0,
            Timestamp = timestamp,
            ToastAction = null,
            Persistent = false,
            NotificationLevel = "toast_if_paused",
            EventDescription = ProductionMineralShortageDescription,
            DefaultBgColor = ProductionMineralShortageBgColor,
            DefaultFgColor = ProductionMineralShortageFgColor
        });
    }

    /// <summary>
    /// A non-blank custom name is used first, then "Colony &lt;id&gt;", and "Unknown Colony" when
    /// the entity cannot be found.
    /// </summary>
    private static string GetColonyName(IEntityRef? colonyEntity)
    {
        if (colonyEntity is not null && colonyEntity.Has<CustomNameComponent>())
        {
            var customName = colonyEntity.Get<CustomNameComponent>().CustomName.ToString();
            if (!string.IsNullOrWhiteSpace(customName))
            {
                return customName;
            }
        }

        return colonyEntity is null ? "Unknown Colony" : $"Colony {colonyEntity.Id.Id}";
    }
}

/*
 * Advances shipyard upgrades in whole eight-hour cycles of game time and carries any leftover
 * seconds into the next update. Each cycle it first caches the duranium and neutronium stockpiles
 * of every colony. It then turns each active, unpaused yard's colony shipbuilding rate into a BP
 * budget, limited by minerals and by what the upgrade still needs. Each BP spent costs half a unit
 * of each mineral and one unit of wealth. Fixed upgrades finish when completed BP reaches required
 * BP, while continual ones turn BP into tonnage until the capacity target is met. Completion
 * applies the effect, clears the yard's upgrade fields and publishes an event when a bus exists.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.Shipyard.Components;
using Torlavan4X.Core.Features.Shipyard.Calculations;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Economy;

namespace Torlavan4X.Core.Features.Shipyard.Systems;

[ModSystem(SystemGroup.FixedUpdate)]
[RunOrder(10)]
public sealed class ShipyardUpgradeSystem : ISystem
{
    private const double SecondsPerCycle = 28800; // 8 hours
    /// <summary>
    /// Rates are per year, so a cycle's budget is rate × seconds / 31536000.
    /// </summary>
    private const double SecondsPerYear = 31536000;
    /// <summary>
    /// Lets a fixed upgrade finish when floating-point sums land just short of RequiredBP.
    /// </summary>
    private const double CompletionTolerance = 0.0001;
    private const string DuraniumResourceId = "p4x.duranium";
    private const string NeutroniumResourceId = "p4x.neutronium";
    private const int ShipyardUpgradeMineralShortageEventTypeId = 91;
    private const int ShipyardUpgradeCompleteEventTypeId = 90;
    private const string ShipyardUpgradeMineralShortageDescription = "Shipyard Upgrade Mineral Shortage";
    private const string ShipyardUpgradeCompleteDescription = "Shipyard Upgrade Complete";
    private const string ShipyardUpgradeBgColor = "#12202b";
    private const string ShipyardUpgradeFgColor = "#8ed0ff";
    private const string ShipyardUpgradeWarningBgColor = "#2a180f";
    private const string ShipyardUpgradeWarningFgColor = "#ffbf7f";

    private readonly IndustryTemplateProvider _templates;
    private readonly IEventBus _eventBus;
    /// <summary>
    /// Per-colony snapshot of the two upgrade minerals, keyed by generation-zero colony ids. It is
    /// rebuilt each processed cycle and lowered in place as minerals are spent, so later yards at
    /// the same colony see the reduced amounts.
    /// </summary>
    private readonly Dictionary<EntityId, ColonyUpgradeStockpileState> _stockByColony = new();

    private double _accumulatedTime;
    /// <summary>
    /// Resource handles are looked up once from the template provider and then reused.
    /// </summary>
    private int? _duraniumHandle;
    private int? _neutroniumHandle;

    public ShipyardUpgradeSystem(IndustryTemplateProvider templates, IEventBus? eventBus = null)
    {
        _templates = templates;
        // A missing bus stays null despite the null-forgiving operator, and both event emitters
        // check for null and then publish nothing.
        _eventBus = eventBus!;
    }

    public void Update(IWorld world, GameTime time)
    {
        double dt = time.DeltaTime;
        if (dt <= 0.0) return;

        _accumulatedTime += dt;
        // Example: with 10000 s stored and a 20000 s step, the 30000 s total makes one cycle, so
        // dt becomes 28800 and 1200 s carry over. Below 28800 s nothing runs.
        double cycles = Math.Floor(_accumulatedTime / SecondsPerCycle);
        if (cycles <= 0.0) return;

        dt = cycles * SecondsPerCycle;
        _accumulatedTime -= dt;
        if (dt <= 0.0) return;

        // Handles and the stock cache are prepared once per cycle, before the per-yard loop reads
        // them.
        int duraniumHandle = GetDuraniumHandle();
        int neutroniumHandle = GetNeutroniumHandle();
        BuildStockCache(world, duraniumHandle, neutroniumHandle);

        world.ForEach((EntityId shipyardId, ref Components.Shipyard shipyard) =>
        {
            if (shipyard.UpgradeType == ShipyardUpgradeType.None) return;
            if (shipyard.Paused) return;

            // Repair bays on ships are expanded by repair system, not by HS yardage.
            if (shipyard.ParentShipId != EntityId.Invalid &&
                shipyard.Type != ShipyardType.Repair)
                return;

            // The colony lookup falls back to generation zero. Yards whose colony lacks a
            // population component or has no population make no progress.
            var colonyEntity = ResolveEntity(world, shipyard.ColonyId);
            if (colonyEntity is null) return;
            if (!colonyEntity.Has<PopulationComponent>()) return;

            var pop = colonyEntity.Get<PopulationComponent>();
            if (!PopulationStatus.HasPopulation(in pop)) return;

            double shipyardOpsRate = GetShipyardOperationsRate(world, colonyEntity);
            double colonyShipbuildingRate = ComputeColonyShipbuildingRate(world, colonyEntity);
            // A zero shipbuilding rate halts progress without completing anything.
            if (colonyShipbuildingRate <= 0.0) return;

            // A non-continual upgrade with no RequiredBP completes at once, before any rate,
            // mineral or wealth checks.
            if (shipyard.UpgradeType == ShipyardUpgradeType.Continual ||
                shipyard.RequiredBP > 0.0)
            {
                // continue with normal upgrades
            }
            else
            {
                CompleteUpgrade(world, time.TotalTime, colonyEntity, shipyardId, ref shipyard);
                return;
            }

            // Example: a naval yard of 1000 tons at colony rate 600 gives hsFactor 2, so 1.5 × 600
            // = 900 BP per year. A retool with 3 slipways then triples that to 2700.
            double rate = ShipyardBuildRate.ComputeModificationRate(ref shipyard, colonyShipbuildingRate);
            if (rate <= 0.0) return;

            if (shipyard.UpgradeType == ShipyardUpgradeType.Retool)
                rate = ShipyardBuildRate.ComputeRetoolRate(rate, shipyard.Slipways);

            if (rate <= 0.0) return;

            double bpPerSecond = rate;
            // Example: 900 BP per year over one cycle gives 900 × 28800 / 31536000 ≈ 0.82 BP.
            double bpBudget = bpPerSecond * dt / SecondsPerYear;
            if (bpBudget <= 0.0) return;

            // Resolve owner race.
            var ownerRaceId = colonyEntity.Has<ColonyComponent>()
                ? WealthEntityResolver.Normalize(colonyEntity.Get<ColonyComponent>().OwnerRaceId)
                : EntityId.Invalid;

            // Cache keys are normalized, so the colony id is normalized the same way before
            // lookup.
            EntityId colonyId = NormalizeEntityId(shipyard.ColonyId);
            double availableDuranium = GetStockpileAmount(colonyId, duraniumHandle);
            double availableNeutronium = GetStockpileAmount(colonyId, neutroniumHandle);
            // Each BP uses half a unit of each mineral, so twice the scarcer stock bounds the BP.
            // For example, 10 duranium and 0.3 neutronium allow only 0.6 BP.
            double availableHullMass = Math.Min(availableDuranium * 2.0, availableNeutronium * 2.0);
            // The event names the smaller stockpile and fires on every cycle the minerals cannot
            // cover the full budget, even when partial progress is still made.
            if (availableHullMass < bpBudget)
            {
                EmitMineralShortageEvent(world, time.TotalTime, colonyEntity, shipyardId,
                    availableDuranium <= availableNeutronium ? duraniumHandle : neutroniumHandle);
            }

            double bpThisTick = Math.Min(bpBudget, Math.Max(0.0, availableHullMass));

            if (shipyard.UpgradeType == ShipyardUpgradeType.Continual)
            {
                // Continual upgrades cap BP at what the remaining tonnage needs, and a yard
                // already at its target completes without spending anything.
                double capacityPerBpContinual = ComputeContinualCapacityGainPerBp(ref shipyard, shipyardOpsRate);
                if (capacityPerBpContinual <= 0.0) return;

                double remainingCapacity = Math.Max(0, shipyard.CapacityTarget - shipyard.Capacity);
                if (remainingCapacity <= 0)
                {
                    CompleteUpgrade(world, time.TotalTime, colonyEntity, shipyardId, ref shipyard);
                    return;
                }

                bpThisTick = Math.Min(bpThisTick, remainingCapacity / capacityPerBpContinual);
            }
            else
            {
                // Fixed upgrades never spend more than the BP still owed.
                bpThisTick = Math.Min(bpThisTick, Math.Max(0.0, shipyard.RequiredBP - shipyard.CompletedBP));
            }

            if (bpThisTick <= 0.0) return;

            // Minerals and wealth are charged only for the BP actually applied this cycle.
            DeductMineral(world, colonyId, duraniumHandle, bpThisTick / 2.0);
            DeductMineral(world, colonyId, neutroniumHandle, bpThisTick / 2.0);
            DeductWealth(world, ownerRaceId, bpThisTick, time.TotalTime);

            double previousCompletedBp = shipyard.CompletedBP;
            shipyard.CompletedBP += bpThisTick;
            if (shipyard.UpgradeType == ShipyardUpgradeType.Continual)
            {
                double capacityPerBp = ComputeContinualCapacityGainPerBp(ref shipyard, shipyardOpsRate);
                // Capacity grows in whole tons of cumulative BP × rate, so fractions carry across
                // cycles. For example, at 20.83 tons per BP, going from 0.5 to 1.3 BP floors 10.4
                // and 27.1 to 10 and 27, adding 17 tons.
                int previousCapacity = (int)Math.Floor(previousCompletedBp * capacityPerBp);
                int newCapacity = (int)Math.Floor(shipyard.CompletedBP * capacityPerBp);
                int gained = Math.Max(0, newCapacity - previousCapacity);
                if (gained > 0)
                    shipyard.Capacity = Math.Min(shipyard.CapacityTarget, shipyard.Capacity + gained);
                // Reaching the target clamps capacity to it and completes. CompleteUpgrade has no
                // Continual case, so the tonnage added here is the whole effect.
                if (shipyard.Capacity >= shipyard.CapacityTarget)
                {
                    shipyard.Capacity = shipyard.CapacityTarget;
                    CompleteUpgrade(world, time.TotalTime, colonyEntity, shipyardId, ref shipyard);
                }
            }
            else if (shipyard.CompletedBP + CompletionTolerance >= shipyard.RequiredBP)
            {
                CompleteUpgrade(world, time.TotalTime, colonyEntity, shipyardId, ref shipyard);
            }
        });
    }

    private int GetDuraniumHandle()
    {
        // Resolved on first use and cached for the system's lifetime.
        _duraniumHandle ??= _templates.GetResourceHandle(DuraniumResourceId);
        return _duraniumHandle.Value;
    }

    private int GetNeutroniumHandle()
    {
        _neutroniumHandle ??= _templates.GetResourceHandle(NeutroniumResourceId);
        return _neutroniumHandle.Value;
    }

    /// <summary>
    /// Drops the generation so ids match the keys BuildStockCache stores, whatever generation the
    /// caller holds.
    /// </summary>
    private static EntityId NormalizeEntityId(EntityId entityId)
        => entityId != EntityId.Invalid ? new EntityId(entityId.Id, 0) : EntityId.Invalid;

    private static IEntityRef? ResolveEntity(IWorld world, EntityId entityId)
    {
        if (entityId == EntityId.Invalid)
            return null;

        IEntityRef? resolved = world.GetEntity(entityId);
        // When the exact id finds nothing and its generation is nonzero, the lookup retries with
        // generation zero. An Invalid id returns null without a lookup.
        if (resolved is null && entityId.Generation != 0)
            resolved = world.GetEntity(new EntityId(entityId.Id, 0));

        return resolved;
    }

    /// <summary>
    /// Multiplies the race rate by the governor bonus, colony efficiency and economic modifier,
    /// each floored at zero. For example, 600 × 1.2 × 0.5 × 1.0 = 360, and any zero factor stops
    /// upgrades.
    /// </summary>
    private static double ComputeColonyShipbuildingRate(IWorld world, IEntityRef colonyEntity)
    {
        var rates = Torlavan4X.Core.Features.Economy.RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colonyEntity);
        var productionModifiers = Torlavan4X.Core.Features.Industry.Components.ColonyProductionModifiers.FromEntity(colonyEntity);
        double colonyShipbuildingRate = Math.Max(0.0, rates.ShipbuildingRate);

        colonyShipbuildingRate *= Math.Max(0.0, productionModifiers.GovernorShipbuildingBonus);
        colonyShipbuildingRate *= Math.Max(0.0, productionModifiers.ColonyEfficiency);
        colonyShipbuildingRate *= Math.Max(0.0, productionModifiers.EconomicProdModifier);
        return colonyShipbuildingRate;
    }

    private static double GetShipyardOperationsRate(IWorld world, IEntityRef colonyEntity)
    {
        double shipyardOperationsRate = Torlavan4X.Core.Features.Economy.RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colonyEntity).ShipyardOperationsRate;
        // A non-positive operations rate falls back to 1.
        return shipyardOperationsRate > 0.0 ? shipyardOperationsRate : 1.0;
    }

    private void BuildStockCache(IWorld world, int duraniumHandle, int neutroniumHandle)
    {
        _stockByColony.Clear();
        world.ForEach((EntityId id, ref Torlavan4X.Core.Features.Mining.Components.ColonyStockpileComponent stock) =>
        {
            // Only stockpiles of the two upgrade minerals are cached. TryGetValue yields a default
            // state for a colony's first entry, and a later stockpile of the same mineral for the
            // same colony overwrites an earlier one.
            if (stock.ResourceHandle != duraniumHandle && stock.ResourceHandle != neutroniumHandle)
                return;

            EntityId normalizedColonyId = NormalizeEntityId(stock.ColonyId);
            _stockByColony.TryGetValue(normalizedColonyId, out ColonyUpgradeStockpileState state);

            if (stock.ResourceHandle == duraniumHandle)
            {
                state.DuraniumEntityId = id;
                state.DuraniumAmount = stock.Amount;
            }
            else
            {
                state.NeutroniumEntityId = id;
                state.NeutroniumAmount = stock.Amount;
            }

            _stockByColony[normalizedColonyId] = state;
        });
    }

    private double GetStockpileAmount(EntityId colonyId, int resourceHandle)
    {
        // Negative handles and uncached colonies read as zero, and negative cached amounts are
        // also reported as zero.
        if (resourceHandle < 0 || !_stockByColony.TryGetValue(colonyId, out var state))
            return 0.0;

        if (resourceHandle == GetDuraniumHandle())
            return Math.Max(0.0, state.DuraniumAmount);

        if (resourceHandle == GetNeutroniumHandle())
            return Math.Max(0.0, state.NeutroniumAmount);

        return 0.0;
    }

    private void DeductMineral(IWorld world, EntityId colonyId, int resourceHandle, double amount)
    {
        if (resourceHandle < 0 || amount <= 0.0) return;

        if (!_stockByColony.TryGetValue(colonyId, out var state))
            return;

        bool isDuranium = resourceHandle == GetDuraniumHandle();
        bool isNeutronium = resourceHandle == GetNeutroniumHandle();
        if (!isDuranium && !isNeutronium)
            return;

        EntityId stockpileId = isDuranium ? state.DuraniumEntityId : state.NeutroniumEntityId;
        if (stockpileId == EntityId.Invalid)
            return;

        double available = isDuranium ? state.DuraniumAmount : state.NeutroniumAmount;
        // Spending more than is stored leaves zero, never a negative amount.
        double remaining = Math.Max(0.0, available - amount);

        if (isDuranium)
            state.DuraniumAmount = remaining;
        else
            state.NeutroniumAmount = remaining;

        // The state is a struct copy, so it must be written back for later yards this cycle to see
        // the reduced amount.
        _stockByColony[colonyId] = state;

        // The new amount also goes to the stockpile component. If the entity or component is gone,
        // only the cache changes.
        var entity = world.GetEntity(stockpileId);
        if (entity is not null && entity.Has<Torlavan4X.Core.Features.Mining.Components.ColonyStockpileComponent>())
        {
            ref var comp = ref entity.Get<Torlavan4X.Core.Features.Mining.Components.ColonyStockpileComponent>();
            comp.Amount = remaining;
        }
    }

    /// <summary>
    /// Charges one unit of wealth per BP to the race's shipyard-modification expenses, finding or
    /// creating the race's wealth entity first.
    /// </summary>
    private static void DeductWealth(IWorld world, EntityId raceId, double amount, double totalTime)
    {
        var wealthEntity = WealthEntityResolver.EnsureForRace(world, raceId);
        WealthLedger.ApplyExpense(
            wealthEntity!,
            Features.Economy.Components.WealthUseCategory.ShipyardModifications,
            amount,
            WealthLedger.ToTimestamp(totalTime));
    }

    private static double ComputeContinualCapacityGainPerBp(ref Shipyard.Components.Shipyard shipyard, double shipyardOps)
    {
        if (shipyard.Slipways <= 0 || shipyardOps <= 0.0)
            return 0.0;

        bool isNavalYard = shipyard.Type == ShipyardType.Naval;
        double baseCapacity = isNavalYard ? 5000.0 : 500.0;
        // Tonnage per BP is 5000 for naval yards and 500 otherwise, divided by 120 × slipways ×
        // operations rate. For example, a naval yard with 2 slipways at rate 1 gains 5000/240 ≈
        // 20.83 tons per BP. Zero slipways or a zero rate gives 0, which halts continual upgrades.
        return baseCapacity / (120.0 * shipyard.Slipways * shipyardOps);
    }

    private void CompleteUpgrade(IWorld world, double timestamp, IEntityRef colonyEntity, EntityId shipyardId, ref Shipyard.Components.Shipyard shipyard)
    {
        // The type is kept before the reset below so the completion event can describe it.
        var completedUpgrade = shipyard.UpgradeType;
        switch (shipyard.UpgradeType)
        {
            case ShipyardUpgradeType.AddSlipway:
                shipyard.Slipways++;
                break;
            case ShipyardUpgradeType.Add500:
                shipyard.Capacity += 500;
                break;
            case ShipyardUpgradeType.Add1000:
                shipyard.Capacity += 1000;
                break;
            case ShipyardUpgradeType.Add2000:
                shipyard.Capacity += 2000;
                break;
            case ShipyardUpgradeType.Add5000:
                shipyard.Capacity += 5000;
                break;
            case ShipyardUpgradeType.Add10000:
                shipyard.Capacity += 10000;
                break;
            case ShipyardUpgradeType.CustomCapacity:
                // Raises capacity to CapacityTarget; a target at or below the current capacity
                // changes nothing.
                shipyard.Capacity += shipyard.CapacityTarget > shipyard.Capacity ? shipyard.CapacityTarget - shipyard.Capacity : 0;
                break;
            case ShipyardUpgradeType.Retool:
                // Retool adopts the target class. Continual and unlisted types fall through the
                // switch with no effect.
                shipyard.TooledClassId = shipyard.RetoolClassId;
                break;
        }

        // The reset returns the yard to idle, so later cycles skip it until a new upgrade is set.
        shipyard.UpgradeType = ShipyardUpgradeType.None;
        shipyard.RequiredBP = 0.0;
        shipyard.CompletedBP = 0.0;
        shipyard.RetoolClassId = EntityId.Invalid;
        shipyard.CapacityTarget = 0;
        shipyard.Paused = false;

        EmitUpgradeCompletedEvent(world, timestamp, colonyEntity, shipyardId, completedUpgrade);
    }

    private void EmitMineralShortageEvent(IWorld world, double timestamp, IEntityRef colonyEntity, EntityId shipyardId, int limitingMineralHandle)
    {
        // Nothing is published without an event bus or with a negative mineral handle.
        if (_eventBus is null || limitingMineralHandle < 0)
            return;

        var shipyardEntity = world.GetEntity(shipyardId);
        var mineralName = _templates.GetResourceName(limitingMineralHandle);
        _eventBus.Publish(new GameEventOccurred
        {
            EventTypeId = ShipyardUpgradeMineralShortageEventTypeId,
            Message = $"Shortage of {mineralName} in shipyard upgrade at {GetColonyName(colonyEntity)} ({GetShipyardName(shipyardEntity)})",
            RaceId = colonyEntity.Has<ColonyComponent>() ? colonyEntity.Get<ColonyComponent>().OwnerRaceId : EntityId.Invalid,
            SystemId = EntityId.Invalid,
            PopulationId = colonyEntity.Id,
            CommanderId = EntityId.Invalid,
            Category = EventCategory.SYUpgrade,
            X = 0.0,
            Y = 0.0,
            Timestamp = timestamp,
            ToastAction = null,
            Persistent = false,
            NotificationLevel = "toast_if_paused",
            EventDescription = ShipyardUpgradeMineralShortageDescription,
            DefaultBgColor = ShipyardUpgradeWarningBgColor,
            DefaultFgColor = ShipyardUpgradeWarningFgColor
        });
    }

    private void EmitUpgradeCompletedEvent(IWorld world, double timestamp, IEntityRef colonyEntity, EntityId shipyardId, ShipyardUpgradeType completedUpgrade)
    {
        if (_eventBus is null)
            return;

        var shipyardEntity = world.GetEntity(shipyardId);
        _eventBus.Publish(new GameEventOccurred
        {
            EventTypeId = ShipyardUpgradeCompleteEventTypeId,
            Message = $"{DescribeUpgrade(completedUpgrade)} completed for {GetShipyardName(shipyardEntity)} at {GetColonyName(colonyEntity)}",
            RaceId = colonyEntity.Has<ColonyComponent>() ? colonyEntity.Get<ColonyComponent>().OwnerRaceId : EntityId.Invalid,
            SystemId = EntityId.Invalid,
            PopulationId = colonyEntity.Id,
            CommanderId = EntityId.Invalid,
            Category = EventCategory.SYUpgrade,
            X = 0.0,
            Y = 0.0,
            Timestamp = timestamp,
            ToastAction = null,
            Persistent = false,
            NotificationLevel = "toast_success",
            EventDescription = ShipyardUpgradeCompleteDescription,
            DefaultBgColor = ShipyardUpgradeBgColor,
            DefaultFgColor = ShipyardUpgradeFgColor
        });
    }

    /// <summary>
    /// None and any unlisted type get the generic label.
    /// </summary>
    private static string DescribeUpgrade(ShipyardUpgradeType upgradeType) => upgradeType switch
    {
        ShipyardUpgradeType.AddSlipway => "Add Slipway",
        ShipyardUpgradeType.Add500 => "Add 500 Tons",
        ShipyardUpgradeType.Add1000 => "Add 1000 Tons",
        ShipyardUpgradeType.Add2000 => "Add 2000 Tons",
        ShipyardUpgradeType.Add5000 => "Add 5000 Tons",
        ShipyardUpgradeType.Add10000 => "Add 10000 Tons",
        ShipyardUpgradeType.CustomCapacity => "Expand Capacity",
        ShipyardUpgradeType.Retool => "Retool",
        ShipyardUpgradeType.Continual => "Continual Capacity Upgrade",
        _ => "Shipyard Upgrade"
    };

    /// <summary>
    /// Prefers a non-blank custom name, then a non-blank metadata name, then the numeric entity id.
    /// </summary>
    private static string GetColonyName(IEntityRef colonyEntity)
    {
        if (colonyEntity.Has<CustomNameComponent>())
        {
            var customName = colonyEntity.Get<CustomNameComponent>().CustomName.ToString();
            if (!string.IsNullOrWhiteSpace(customName))
                return customName;
        }

        if (colonyEntity.Has<MetadataComponent>())
        {
            var metadataName = colonyEntity.Get<MetadataComponent>().Name.ToString();
            if (!string.IsNullOrWhiteSpace(metadataName))
                return metadataName;
        }

        return $"Colony {colonyEntity.Id.Id}";
    }

    private static string GetShipyardName(IEntityRef? shipyardEntity)
    {
        if (shipyardEntity is not null && shipyardEntity.Has<CustomNameComponent>())
        {
            var customName = shipyardEntity.Get<CustomNameComponent>().CustomName.ToString();
            if (!string.IsNullOrWhiteSpace(customName))
                return customName;
        }

        if (shipyardEntity is not null && shipyardEntity.Has<MetadataComponent>())
        {
            var metadataName = shipyardEntity.Get<MetadataComponent>().Name.ToString();
            if (!string.IsNullOrWhiteSpace(metadataName))
                return metadataName;
        }

        // A shipyard entity that could not be found is named just "Shipyard".
        return shipyardEntity is null ? "Shipyard" : $"Shipyard {shipyardEntity.Id.Id}";
    }

    /// <summary>
    /// Cached stockpile entities and amounts for one colony's two upgrade minerals.
    /// </summary>
    private struct ColonyUpgradeStockpileState
    {
        public EntityId DuraniumEntityId;
        public double DuraniumAmount;
        public EntityId NeutroniumEntityId;
        public double NeutroniumAmount;
    }
}

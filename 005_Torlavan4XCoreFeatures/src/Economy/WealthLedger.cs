/*
 * Keeps a race's wealth as three components on the race entity: a WealthComponent balance, a
 * WealthTransactionLog of categorized amounts and a WealthHistory of balance snapshots.
 * WealthEntityResolver finds or prepares that race entity. The income, expense and snapshot calls
 * each ensure all three components first, so Initialize is not required before them. Both income
 * and expense log a positive amount; only the balance update differs in sign.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry;

namespace Torlavan4X.Core.Features.Economy;

internal static class WealthEntityResolver
{
    /// <summary>
    /// Requires a RaceComponent and adds any missing wealth components. FindForRace only returns an
    /// entity that already has a WealthComponent and adds nothing. Neither retries with generation
    /// 0.
    /// </summary>
    internal static IEntityRef? EnsureForRace(IWorld world, EntityId raceId)
    {
        if (raceId == EntityId.Invalid)
        {
            return null;
        }

        var raceEntity = world.GetEntity(raceId);
        if (raceEntity == null || !raceEntity.Has<RaceComponent>())
        {
            return null;
        }

        WealthLedger.EnsureTracking(raceEntity);
        return raceEntity;
    }

    internal static IEntityRef? FindForRace(IWorld world, EntityId raceId)
    {
        if (raceId == EntityId.Invalid)
        {
            return null;
        }

        var raceEntity = world.GetEntity(raceId);
        if (raceEntity == null || !raceEntity.Has<WealthComponent>())
        {
            return null;
        }

        return raceEntity;
    }

    internal static EntityId Normalize(EntityId raceId)
    {
        // Drops the generation so ids compare by number; Invalid stays Invalid.
        return raceId == EntityId.Invalid ? EntityId.Invalid : new EntityId(raceId.Id, 0);
    }
}

/// <summary>
/// Small helper for the wealth ledger components.
/// </summary>
public static class WealthLedger
{
    /// <summary>
    /// Converts total campaign time into a whole, non-negative timestamp.
    /// </summary>
    public static long ToTimestamp(double totalTime)
    {
        // Example: 12.9 becomes 12, and negative times become 0.
        return (long)Math.Max(0.0, Math.Floor(totalTime));
    }

    /// <summary>
    /// Initializes the wealth ledger and rolling history buffers.
    /// </summary>
    public static void Initialize(IEntityRef wealthEntity, double openingBalance, long timestamp)
    {
        if (wealthEntity == null)
        {
            return;
        }

        // Overwrites any existing components, so earlier log entries and history are discarded.
        wealthEntity.Set(WealthComponent.CreateDefault(openingBalance));
        wealthEntity.Set(new WealthTransactionLog());
        wealthEntity.Set(new WealthHistory());

        // The opening balance is logged only when positive, but history always gets the opening
        // snapshot, even at zero.
        if (openingBalance > 0.0)
        {
            wealthEntity.Get<WealthTransactionLog>()
                .Append(WealthUseCategory.StartingWealth, openingBalance, timestamp);
        }

        wealthEntity.Get<WealthHistory>().Append(openingBalance, timestamp);
    }

    public static void EnsureTracking(IEntityRef wealthEntity)
    {
        if (wealthEntity == null)
        {
            return;
        }

        // Existing components are left untouched; a newly added balance starts at zero.
        if (!wealthEntity.Has<WealthComponent>())
        {
            wealthEntity.Set(WealthComponent.CreateDefault(0.0));
        }

        if (!wealthEntity.Has<WealthTransactionLog>())
        {
            wealthEntity.Set(new WealthTransactionLog());
        }

        if (!wealthEntity.Has<WealthHistory>())
        {
            wealthEntity.Set(new WealthHistory());
        }
    }

    public static void ApplyIncome(IEntityRef wealthEntity, WealthUseCategory category, double amount, long timestamp)
    {
        // Zero or negative amounts are ignored, so neither call can reverse the other.
        if (wealthEntity == null || amount <= 0.0)
        {
            return;
        }

        EnsureTracking(wealthEntity);
        wealthEntity.Get<WealthComponent>().Balance += amount;
        wealthEntity.Get<WealthTransactionLog>().Append(category, amount, timestamp);
    }

    public static void ApplyExpense(IEntityRef wealthEntity, WealthUseCategory category, double amount, long timestamp)
    {
        if (wealthEntity == null || amount <= 0.0)
        {
            return;
        }

        EnsureTracking(wealthEntity);
        wealthEntity.Get<WealthComponent>().Balance -= amount;
        wealthEntity.Get<WealthTransactionLog>().Append(category, amount, timestamp);
    }

    /// <summary>
    /// Records the current balance as a history snapshot.
    /// </summary>
    public static void RecordSnapshot(IEntityRef wealthEntity, long timestamp)
    {
        if (wealthEntity == null)
        {
            return;
        }

        EnsureTracking(wealthEntity);
        var wealth = wealthEntity.Get<WealthComponent>().Balance;
        wealthEntity.Get<WealthHistory>().Append(wealth, timestamp);
    }

    /// <summary>
    /// Route production categories to a shared wealth category label.
    /// </summary>
    public static WealthUseCategory ResolveProductionCategory(ProductionCategory category)
    {
        // Refinery, Conversion and any unlisted category are all recorded as Construction.
        return category switch
        {
            ProductionCategory.Construction => WealthUseCategory.Construction,
            ProductionCategory.Ordnance => WealthUseCategory.OrdnanceProduction,
            ProductionCategory.Fighter => WealthUseCategory.FighterProduction,
            ProductionCategory.Refinery => WealthUseCategory.Construction,
            ProductionCategory.Maintenance => WealthUseCategory.MaintenanceSupplies,
            ProductionCategory.GroundTraining => WealthUseCategory.GroundUnitTraining,
            ProductionCategory.Conversion => WealthUseCategory.Construction,
            _ => WealthUseCategory.Construction,
        };
    }
}

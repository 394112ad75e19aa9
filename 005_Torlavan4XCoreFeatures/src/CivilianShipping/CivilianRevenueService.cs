/*
 * Prices civilian shipping deliveries from cargo quantity, a yearly rate per cargo type and the
 * time between loading and delivery. The value is then split between the owning race's wealth
 * ledger and the shipping line's own balance. Each delivery is stored as a ShippingTransaction
 * entity, and GetLastYearIncome sums these over a trailing year. The first RecordDelivery overload
 * decides whether the route crosses empires by comparing colony owners, then forwards to the
 * second overload, which does all the work.
 */
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.CivilianShipping.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;

namespace Torlavan4X.Core.Features.CivilianShipping;

internal static class CivilianRevenueService
{
    private const double ColonistRevenuePerUnitPerYear = 0.00015;
    private const double InstallationRevenuePerUnitPerYear = 0.00015;
    private const double ShipComponentRevenuePerUnitPerYear = 0.375;
    private const double TradeGoodRevenuePerUnitPerYear = 11.826;

    public static void RecordDelivery(
        IWorld world,
        EntityId shippingLineId,
        EntityId shipId,
        EntityId sourceColonyId,
        EntityId destinationColonyId,
        CivilianCargoType cargoType,
        double quantity,
        int loadTick,
        int currentTick,
        int tradeGoodId = 0)
    {
        // If either endpoint is missing or is not a colony, the route is treated as same-empire.
        var isCrossEmpire = IsCrossEmpireRoute(world, sourceColonyId, destinationColonyId);
        RecordDelivery(world, shippingLineId, shipId, sourceColonyId, destinationColonyId,
            cargoType, quantity, loadTick, currentTick, isCrossEmpire, tradeGoodId);
    }

    public static void RecordDelivery(
        IWorld world,
        EntityId shippingLineId,
        EntityId shipId,
        EntityId sourceColonyId,
        EntityId destinationColonyId,
        CivilianCargoType cargoType,
        double quantity,
        int loadTick,
        int currentTick,
        bool isCrossEmpire,
        int tradeGoodId = 0)
    {
        // A zero or negative quantity records nothing: there is no ledger income, no balance
        // change and no transaction.
        if (quantity <= 0)
        {
            return;
        }

        var shippingLineRef = world.GetEntity(shippingLineId);
        if (shippingLineRef == null || !shippingLineRef.Has<ShippingLine>())
        {
            return;
        }

        // Ticks are counted as seconds, so a year is 31,536,000 ticks and 3,153,600 ticks is 0.1
        // year. The clamp handles a currentTick earlier than loadTick. A delivery on the same tick
        // gives zero years and returns early.
        var elapsedSeconds = Math.Max(0, currentTick - loadTick);
        var elapsedYears = elapsedSeconds / (365.0 * 24.0 * 3600.0);
        if (elapsedYears <= 0)
        {
            return;
        }

        ref var shippingLine = ref shippingLineRef.Get<ShippingLine>();
        // For example, 1,000 trade goods held for 0.1 year gives 1000 × 11.826 × 0.1 = 1,182.6.
        // Cargo types without a rate price at zero, and the next check rejects them.
        var grossValue = quantity * ResolveRevenueRate(cargoType) * elapsedYears;
        if (grossValue <= 0)
        {
            return;
        }

        // TaxRate, clamped to 0..1, is the share that goes to the race; the rest is the line's
        // profit. With a rate of 0.2 on 1,182.6, the race gets 236.52 and the line keeps 946.08.
        var postTaxAmount = grossValue * Math.Clamp(shippingLine.TaxRate, 0d, 1d);
        var grossProfit = Math.Max(0, grossValue - postTaxAmount);
        // The race is the line's own RaceEntityId when that is positive. Otherwise it is the
        // source colony's owner, or Invalid when the source is not a colony.
        var raceId = WealthEntityResolver.Normalize(shippingLine.RaceEntityId > 0
            ? new EntityId(shippingLine.RaceEntityId)
            : ResolveColonyOwnerRace(world, sourceColonyId));
        WealthLedger.ApplyIncome(
            WealthEntityResolver.EnsureForRace(world, raceId),
            ResolveWealthCategory(cargoType, isCrossEmpire),
            postTaxAmount,
            currentTick);
        shippingLine.WealthBalance += grossProfit;

        // The transaction stores the profit after tax, not the gross value, so GetLastYearIncome
        // reports what the line kept.
        world.CreateEntity().Set(new ShippingTransaction
        {
            ShippingLineEntityId = shippingLineId.Id,
            ShipEntityId = shipId.Id,
            SourceColonyEntityId = sourceColonyId.Id,
            DestinationColonyEntityId = destinationColonyId.Id,
            Amount = grossProfit,
            TransactionTick = currentTick,
            CargoType = cargoType,
            TradeGoodId = tradeGoodId
        });
    }

    public static double GetLastYearIncome(IWorld world, EntityId shippingLineId, int currentTick)
    {
        // The comparison is strict, so a transaction exactly one year old is excluded. Every
        // ShippingTransaction in the world is scanned on each call.
        var minimumTick = currentTick - (3600 * 24 * 365);
        double total = 0;
        world.ForEach<ShippingTransaction>((EntityId _, ref ShippingTransaction transaction) =>
        {
            if (transaction.ShippingLineEntityId != shippingLineId.Id || transaction.TransactionTick <= minimumTick)
            {
                return;
            }

            total += transaction.Amount;
        });

        return total;
    }

    private static bool IsCrossEmpireRoute(IWorld world, EntityId sourceColonyId, EntityId destinationColonyId)
    {
        var sourceRef = world.GetEntity(sourceColonyId);
        var destRef = world.GetEntity(destinationColonyId);
        if (sourceRef == null || destRef == null)
        {
            return false;
        }

        if (!sourceRef.Has<ColonyComponent>() || !destRef.Has<ColonyComponent>())
        {
            return false;
        }

        var sourceOwner = sourceRef.Get<ColonyComponent>().OwnerRaceId;
        var destOwner = destRef.Get<ColonyComponent>().OwnerRaceId;
        return sourceOwner != destOwner;
    }

    private static EntityId ResolveColonyOwnerRace(IWorld world, EntityId colonyId)
    {
        var colonyRef = world.GetEntity(colonyId);
        if (colonyRef == null || !colonyRef.Has<ColonyComponent>())
        {
            return EntityId.Invalid;
        }

        return WealthEntityResolver.Normalize(colonyRef.Get<ColonyComponent>().OwnerRaceId);
    }

    private static double ResolveRevenueRate(CivilianCargoType cargoType)
    {
        return cargoType switch
        {
            CivilianCargoType.Colonist => ColonistRevenuePerUnitPerYear,
            CivilianCargoType.Installation => InstallationRevenuePerUnitPerYear,
            CivilianCargoType.ShipComponent => ShipComponentRevenuePerUnitPerYear,
            CivilianCargoType.TradeGood => TradeGoodRevenuePerUnitPerYear,
            _ => 0
        };
    }

    private static WealthUseCategory ResolveWealthCategory(CivilianCargoType cargoType, bool isCrossEmpire = false)
    {
        // Only trade goods switch category on cross-empire routes; every other cargo type maps the
        // same way either way.
        if (cargoType == CivilianCargoType.TradeGood && isCrossEmpire)
        {
            return WealthUseCategory.CrossEmpireTradeIncome;
        }

        return cargoType switch
        {
            CivilianCargoType.Colonist => WealthUseCategory.TaxOnShippingColonists,
            CivilianCargoType.Installation => WealthUseCategory.CivilianContracts,
            CivilianCargoType.ShipComponent => WealthUseCategory.CivilianContracts,
            CivilianCargoType.TradeGood => WealthUseCategory.TaxOnShippingTradeGoods,
            _ => WealthUseCategory.CivilianContracts
        };
    }
}

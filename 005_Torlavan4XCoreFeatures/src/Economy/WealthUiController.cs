/*
 * Fills the wealth tab's widgets for the colony currently selected in the shared colony-management
 * UI state. It finds the wealth entity for that colony's owner race, and reads the wealth
 * component, transaction log and history from it, using defaults for any that are missing. It then
 * writes the summary, time-range radio group, income and expenditure grids, history grid,
 * trade-goods grid, button enablement and modal visibility. The income and expenditure grids come
 * from `WealthTransactionQuery` over a window that ends at the current game time. Widgets are
 * found by id, and any widget that is absent or of another type is skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.CivilianShipping.Components;
using Torlavan4X.Core.Features.CivilianShipping.Data;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features._Shared;

namespace Torlavan4X.Core.Features.Economy;

public sealed class WealthUiController
{
    public void PopulateWealthTab(WidgetDefinition root, IFeatureContext context, string connectionId)
    {
        PopulateWealthTab(root, context.World, connectionId);
    }

    public void PopulateWealthTab(WidgetDefinition root, IWorld world, string connectionId)
    {
        // With no colony selected the method returns before touching any widget, so the tab keeps
        // whatever it showed before.
        ref var state = ref ColonyManagementUiStateAccessor.EnsureState(world);
        var selectedColonyId = state.SelectedColonyId;
        if (selectedColonyId == EntityId.Invalid)
            return;

        var selectedColony = world.GetEntity(selectedColonyId);
        var wealthEntity = FindWealthEntity(world);
        var wealth = wealthEntity != null && wealthEntity.Has<WealthComponent>()
            ? wealthEntity.Get<WealthComponent>()
            : WealthComponent.CreateDefault(0d);
        // When there is no wealth entity, or it lacks the log or history, the default struct is
        // used. The grids built from it then hold only their Total row, or no rows at all.
        var log = wealthEntity != null && wealthEntity.Has<WealthTransactionLog>()
            ? wealthEntity.Get<WealthTransactionLog>()
            : default;
        var history = wealthEntity != null && wealthEntity.Has<WealthHistory>()
            ? wealthEntity.Get<WealthHistory>()
            : default;

        var currentTime = GetCurrentSimulationTime(world);
        // The window start must be computed before the income and expenditure grids, because both
        // read transactions in [rangeStart, currentTime].
        var rangeStart = ResolveRangeStart(state.WealthTimeRange.ToString(), currentTime);
        var modifiers = ColonyProductionModifiers.FromEntity(selectedColony);

        PopulateSummary(root, wealth, modifiers, world, selectedColony);
        PopulateTimeRange(root, state);
        PopulateIncomeGrid(root, log, rangeStart, currentTime);
        PopulateExpenditureGrid(root, log, rangeStart, currentTime);
        PopulateHistoryGrid(root, history, world);
        PopulateTradeGoodsGrid(root, selectedColony);
        // Whether a wealth entity was found controls the edit buttons, even when the defaults
        // above let the summary show values.
        PopulateButtons(root, connectionId, state, wealthEntity != null);
        PopulateModals(root, state);
    }

    /// <summary>
    /// The selected colony's owner race comes first, through `WealthEntityResolver.EnsureForRace`.
    /// Only when that gives nothing does the search fall back to the first race entity that has a
    /// `WealthComponent`. It returns null when neither yields an entity.
    /// </summary>
    internal static IEntityRef? FindWealthEntity(IWorld world)
    {
        ref var state = ref ColonyManagementUiStateAccessor.EnsureState(world);
        if (state.SelectedColonyId != EntityId.Invalid)
        {
            var selectedColony = world.GetEntity(state.SelectedColonyId);
            if (selectedColony != null && selectedColony.Has<ColonyComponent>())
            {
                var ownerRaceId = selectedColony.Get<ColonyComponent>().OwnerRaceId;
                var wealthEntityForRace = WealthEntityResolver.EnsureForRace(world, ownerRaceId);
                if (wealthEntityForRace != null)
                    return wealthEntityForRace;
            }
        }

        var firstRaceWithWealth = EntityId.Invalid;
        world.ForEach((EntityId id, ref RaceComponent _) =>
        {
            // `ForEach` cannot stop early, so once a match is found the remaining callbacks return
            // at once and the first match in visit order is kept.
            if (firstRaceWithWealth != EntityId.Invalid)
                return;

            var raceEntity = world.GetEntity(id);
            if (raceEntity != null && raceEntity.Has<WealthComponent>())
                firstRaceWithWealth = id;
        });

        return firstRaceWithWealth != EntityId.Invalid
            ? world.GetEntity(firstRaceWithWealth)
            : null;
    }

    /// <summary>
    /// Any other value, including null or an empty string, maps to "1m". This keeps the radio
    /// selection and the window length in step.
    /// </summary>
    internal static string NormalizeTimeRange(string? value)
    {
        return value switch
        {
            "3m" => "3m",
            "6m" => "6m",
            "1y" => "1y",
            _ => "1m"
        };
    }

    private static void PopulateSummary(
        WidgetDefinition root,
        WealthComponent wealth,
        ColonyProductionModifiers modifiers,
        IWorld world,
        IEntityRef? colony)
    {
        if (WidgetUtils.FindById(root, "wealth_summary_grid") is not PropertyGridDefinition grid)
            return;

        // The tax rate is 0 when there is no colony or it has no `ColonyComponent`.
        var taxRate = colony != null && colony.Has<ColonyComponent>()
            ? ResolveTaxRateForRace(world, colony.Get<ColonyComponent>().OwnerRaceId.Id)
            : 0d;

        // The whole section list is replaced on each call, so fields do not pile up across
        // refreshes.
        grid.Sections =
        [
            new PropertySection
            {
                Title = "Wealth Overview",
                Fields =
                [
                    new PropertyField { Label = "Annual Wealth", Value = FormatAmount(wealth.AnnualIncome) },
                    new PropertyField { Label = "Wealth Creation Rate", Value = wealth.WealthCreationRate.ToString("N2", CultureInfo.InvariantCulture) },
                    new PropertyField { Label = "Per-Colony Wealth Modifier", Value = FormatPercent(modifiers.GetWealthMultiplier()) },
                    new PropertyField { Label = "Economic Production Modifier", Value = FormatPercent(wealth.EconomicProdModifier) },
                    new PropertyField { Label = "Shipping Line Tax Rate", Value = FormatPercent(taxRate) }
                ]
            }
        ];
    }

    private static void PopulateTimeRange(WidgetDefinition root, ColonyManagementUiStateComponent state)
    {
        if (WidgetUtils.FindById(root, "select_wealth_time_range") is not RadioGroupDefinition radioGroup)
            return;

        radioGroup.Items =
        [
            new RadioGroupItemDefinition { Value = "1m", Label = "1 Month" },
            new RadioGroupItemDefinition { Value = "3m", Label = "3 Months" },
            new RadioGroupItemDefinition { Value = "6m", Label = "6 Months" },
            new RadioGroupItemDefinition { Value = "1y", Label = "1 Year" }
        ];
        // The state value is normalised before use, so an unknown stored range still selects the 1
        // Month item.
        radioGroup.SelectedValue = NormalizeTimeRange(state.WealthTimeRange.ToString());
    }

    private static void PopulateIncomeGrid(
        WidgetDefinition root,
        in WealthTransactionLog log,
        long rangeStart,
        long currentTime)
    {
        PopulateCategoryGrid(root, "wealth_income_grid", WealthTransactionQuery.GetIncomeByCategory(log, rangeStart, currentTime));
    }

    private static void PopulateExpenditureGrid(
        WidgetDefinition root,
        in WealthTransactionLog log,
        long rangeStart,
        long currentTime)
    {
        // Expenditure amounts are stored positive and only negated for display. A cost of 50 is
        // shown as "-50.0".
        PopulateCategoryGrid(root, "wealth_expenditure_grid", WealthTransactionQuery.GetExpenditureByCategory(log, rangeStart, currentTime), negate: true);
    }

    private static void PopulateCategoryGrid(
        WidgetDefinition root,
        string gridId,
        IReadOnlyDictionary<WealthUseCategory, double> values,
        bool negate = false)
    {
        if (WidgetUtils.FindById(root, gridId) is not DataGridDefinition grid)
            return;

        var rows = new List<Dictionary<string, object?>>();
        // The total adds every category, including those with non-positive amounts that the loop
        // below gives no row.
        var totalAmount = 0d;
        foreach (var amount in values.Values)
            totalAmount += amount;

        // Rows run from the largest amount to the smallest. Each share is taken against the total
        // above: amounts {A: 300, B: 100} give a total of 400, shown as A 75.0% and B 25.0%.
        foreach (var (category, amount) in values.OrderByDescending(kvp => kvp.Value))
        {
            if (amount <= 0d)
                continue;

            var displayAmount = negate ? -amount : amount;
            var percentage = totalAmount > 0d ? FormatPercent(amount / totalAmount) : "0%";

            rows.Add(new Dictionary<string, object?>
            {
                ["id"] = $"cat_{(int)category}",
                ["type"] = category.GetDisplayName(),
                ["amount"] = FormatAmount(displayAmount),
                ["percentage"] = percentage
            });
        }

        var totalDisplay = negate ? -totalAmount : totalAmount;
        // The Total row is always added and always shows "100%". With no categories it shows
        // "0.0".
        rows.Add(new Dictionary<string, object?>
        {
            ["id"] = "total",
            ["type"] = "Total",
            ["amount"] = FormatAmount(totalDisplay),
            ["percentage"] = "100%"
        });

        grid.Rows = rows;
    }

    private static void PopulateHistoryGrid(WidgetDefinition root, in WealthHistory history, IWorld world)
    {
        if (WidgetUtils.FindById(root, "wealth_history_grid") is not DataGridDefinition grid)
            return;

        var rows = new List<Dictionary<string, object?>>();
        // Each change is measured against the previous snapshot that could be read, not against
        // the previous index, so unreadable entries are bridged over.
        WealthSnapshot previousSnapshot = default;
        var hasPrevious = false;

        for (var index = 0; index < history.Count; index++)
        {
            if (!history.TryGetSnapshot(index, out var snapshot))
                continue;

            var date = GameTimeHelper.SecondsToDateTime(world, snapshot.Timestamp);
            var lengthName = hasPrevious ? FormatLength(snapshot.Timestamp - previousSnapshot.Timestamp) : "-";
            var change = hasPrevious ? snapshot.Balance - previousSnapshot.Balance : 0d;
            // The elapsed time is turned into days with a floor of one day. A change of 100 over
            // 172,800 s gives 50.0 per day, while the same change over 3,600 s stays 100.0. The
            // first row has no predecessor, so its length, change and daily change show "-".
            var dailyChange = hasPrevious && snapshot.Timestamp > previousSnapshot.Timestamp
                ? change / Math.Max(1d, (snapshot.Timestamp - previousSnapshot.Timestamp) / 86400d)
                : 0d;

            rows.Add(new Dictionary<string, object?>
            {
                ["id"] = $"hist_{index}",
                ["date"] = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["length"] = lengthName,
                ["balance"] = snapshot.Balance.ToString("#,0", CultureInfo.InvariantCulture),
                ["change"] = hasPrevious ? change.ToString("#,0.0", CultureInfo.InvariantCulture) : "-",
                ["daily_change"] = hasPrevious ? dailyChange.ToString("#,0.0", CultureInfo.InvariantCulture) : "-"
            });

            previousSnapshot = snapshot;
            hasPrevious = true;
        }

        // Row ids are fixed to the snapshot index before reversing, and reversing puts the last
        // snapshot by index at the top of the grid.
        rows.Reverse();
        grid.Rows = rows;
    }

    private static void PopulateTradeGoodsGrid(WidgetDefinition root, IEntityRef? colony)
    {
        if (WidgetUtils.FindById(root, "wealth_trade_goods_grid") is not DataGridDefinition grid)
            return;

        // A colony without a trade balance gets an empty grid, which clears rows from an earlier
        // colony.
        if (colony == null || !colony.Has<ColonyTradeBalance>())
        {
            grid.Rows = [];
            return;
        }

        var tradeBalance = colony.Get<ColonyTradeBalance>();
        var allTradeGoods = TradeGoodRegistry.GetAll();

        var populationInMillions = colony.Has<PopulationComponent>()
            ? PopulationStatus.GetTotalPopulation(colony.Get<PopulationComponent>()) / 1_000_000.0
            : 0.0;

        var modifiers = ColonyProductionModifiers.FromEntity(colony);
        var incomeModifier = modifiers.GetWealthMultiplier();

        // The fourth root of (population in millions × 100,000), divided by 100 and capped at
        // 0.70, is taken off 0.95. For 10 million people: 10 × 100,000 = 1,000,000, whose fourth
        // root is about 31.6, giving 0.316 and a rate of about 0.634. Total income is then 10 ×
        // modifier × 0.5 × 0.634, which is about 3.17 with modifier 1. The cap applies from about
        // 240.1 million people, where the rate becomes 0.25.
        var popSqrt = Math.Min(Math.Sqrt(Math.Sqrt(populationInMillions * 100_000)) / 100.0, 0.70);
        var maxEffectiveRate = Math.Max(0.0, 0.95 - popSqrt);
        var totalTradeGoodsIncome = populationInMillions * incomeModifier * 0.5 * maxEffectiveRate;

        var rows = new List<Dictionary<string, object?>>();

        foreach (var tradeGood in allTradeGoods)
        {
            var productionRate = tradeBalance.GetProductionRate(tradeGood.Id);

            var goodProduction = productionRate * totalTradeGoodsIncome;
            // A production rate is split around 1.0. A rate of 1.3 gives surplus 0.3 × income, and
            // 0.6 gives shortfall 0.4 × income. A rate of exactly 0 counts as no shortfall.
            var surplusProduction = productionRate > 1.0
                ? (productionRate - 1.0) * totalTradeGoodsIncome
                : 0.0;
            var shortfallProduction = productionRate < 1.0 && productionRate > 0.0
                ? (1.0 - productionRate) * totalTradeGoodsIncome
                : 0.0;

            var balance = tradeBalance.GetBalance(tradeGood.Id);
            // A negative balance shows as the amount required and a positive one as the amount
            // available. The other column shows "-".
            var requiredAmount = Math.Max(0, -balance);
            var availableAmount = Math.Max(0, balance);

            rows.Add(new Dictionary<string, object?>
            {
                ["id"] = $"tg_{tradeGood.Id}",
                ["name"] = tradeGood.Description,
                ["production"] = FormatTradeAmount(goodProduction),
                ["shortfall"] = shortfallProduction > 0 ? FormatTradeAmount(shortfallProduction) : "-",
                ["surplus"] = surplusProduction > 0 ? FormatTradeAmount(surplusProduction) : "-",
                ["required"] = requiredAmount > 0 ? FormatTradeAmount(requiredAmount) : "-",
                ["available"] = availableAmount > 0 ? FormatTradeAmount(availableAmount) : "-"
            });
        }

        // Rows are sorted by ordinal name comparison, so uppercase letters come before lowercase
        // ones and the result does not depend on culture.
        rows.Sort((a, b) => string.Compare(a["name"] as string, b["name"] as string, StringComparison.Ordinal));

        grid.Rows = rows;
    }

    private static void PopulateButtons(
        WidgetDefinition root,
        string connectionId,
        ColonyManagementUiStateComponent state,
        bool hasWealthEntity)
    {
        // Editing the creation rate or the balance needs both Space Master mode for this
        // connection and a wealth entity. Editing the tax rate needs only the entity.
        var canEditBalance = SpaceMasterModeState.IsSpaceMasterMode(connectionId) && hasWealthEntity;

        if (WidgetUtils.FindById(root, "btn_wealth_edit_creation_rate") is ButtonDefinition editRateButton)
            editRateButton.IsEnabled = canEditBalance;

        if (WidgetUtils.FindById(root, "btn_wealth_sm_edit_balance") is ButtonDefinition editBalanceButton)
            editBalanceButton.IsEnabled = canEditBalance;

        if (WidgetUtils.FindById(root, "btn_wealth_creation_rate_apply") is ButtonDefinition creationRateApplyButton)
        {
            // The apply buttons depend only on whether the typed text parses with the invariant
            // culture, so "1,000" parses because thousands separators are allowed. The creation
            // rate must be greater than 0, the tax rate 0 or more, and the balance may be any
            // number, including 0 or negative.
            creationRateApplyButton.IsEnabled = double.TryParse(
                state.WealthCreationRateInput.ToString(),
                NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture,
                out var parsedRate) && parsedRate > 0d;
        }

        if (WidgetUtils.FindById(root, "btn_wealth_balance_apply") is ButtonDefinition balanceApplyButton)
        {
            balanceApplyButton.IsEnabled = double.TryParse(
                state.WealthBalanceInput.ToString(),
                NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture,
                out _);
        }

        if (WidgetUtils.FindById(root, "btn_wealth_edit_tax_rate") is ButtonDefinition editTaxRateButton)
            editTaxRateButton.IsEnabled = hasWealthEntity;

        if (WidgetUtils.FindById(root, "btn_wealth_tax_rate_apply") is ButtonDefinition taxRateApplyButton)
        {
            taxRateApplyButton.IsEnabled = double.TryParse(
                state.ShippingTaxRateInput.ToString(),
                NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture,
                out var parsedTaxRate)
                && parsedTaxRate >= 0d;
        }
    }

    /// <summary>
    /// The modals and their inputs mirror the stored UI state, so typed text and open dialogs
    /// survive each rebuild of the tab.
    /// </summary>
    private static void PopulateModals(WidgetDefinition root, ColonyManagementUiStateComponent state)
    {
        if (WidgetUtils.FindById(root, "modal_wealth_creation_rate") is ModalDefinition creationModal)
            creationModal.IsVisible = state.WealthCreationRateModalVisible;

        if (WidgetUtils.FindById(root, "input_wealth_creation_rate") is InputDefinition creationInput)
            creationInput.Value = state.WealthCreationRateInput.ToString();

        if (WidgetUtils.FindById(root, "modal_wealth_balance") is ModalDefinition balanceModal)
            balanceModal.IsVisible = state.WealthBalanceModalVisible;

        if (WidgetUtils.FindById(root, "input_wealth_balance") is InputDefinition balanceInput)
            balanceInput.Value = state.WealthBalanceInput.ToString();

        if (WidgetUtils.FindById(root, "modal_wealth_tax_rate") is ModalDefinition taxRateModal)
            taxRateModal.IsVisible = state.ShippingTaxRateModalVisible;

        if (WidgetUtils.FindById(root, "input_wealth_tax_rate") is InputDefinition taxRateInput)
            taxRateInput.Value = state.ShippingTaxRateInput.ToString();
    }

    private static long GetCurrentSimulationTime(IWorld world)
    {
        var currentTime = 0L;
        // If several entities carry `GameTimeComponent`, the last one visited sets the time. With
        // none, the time stays 0.
        world.ForEach((EntityId _, ref GameTimeComponent gameTime) =>
        {
            currentTime = WealthLedger.ToTimestamp(gameTime.TotalTime);
        });
        return currentTime;
    }

    private static long ResolveRangeStart(string? range, long currentTime)
    {
        var rangeName = NormalizeTimeRange(range);
        var duration = rangeName switch
        {
            "3m" => WealthTransactionQuery.ThreeMonthsSeconds,
            "6m" => WealthTransactionQuery.SixMonthsSeconds,
            "1y" => WealthTransactionQuery.OneYearSeconds,
            _ => WealthTransactionQuery.OneMonthSeconds
        };

        // The start is clamped at 0. At time 1,000,000 s a one-month window (2,592,000 s) starts
        // at 0, not at a negative value.
        return Math.Max(0L, currentTime - duration);
    }

    private static string FormatAmount(double value)
    {
        return value.ToString("#,0.0", CultureInfo.InvariantCulture);
    }

    private static string FormatPercent(double value)
    {
        // A fraction is shown as a percentage with one decimal: 0.125 becomes "12.5%".
        return $"{(value * 100d).ToString("#,0.0", CultureInfo.InvariantCulture)}%";
    }

    /// <summary>
    /// Values of one million or more are shown as "1.5M", and values of 10,000 or more as "12.35K",
    /// so values from 100 up to 9,999 keep whole-number digits. Smaller values, and any negative
    /// value, fall to one decimal.
    /// </summary>
    private static string FormatTradeAmount(double value)
    {
        if (value >= 1_000_000)
            return $"{(value / 1_000_000).ToString("0.##", CultureInfo.InvariantCulture)}M";
        if (value >= 10_000)
            return $"{(value / 1_000).ToString("0.##", CultureInfo.InvariantCulture)}K";
        if (value >= 100)
            return value.ToString("#,0", CultureInfo.InvariantCulture);
        return value.ToString("#,0.0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Lengths are shown in 30-day months and 365-day years, matching the query constants. 45 days
    /// shows as "1.5m" and 400 days as "1.1y".
    /// </summary>
    private static string FormatLength(long seconds)
    {
        if (seconds <= 0)
            return "-";

        var days = seconds / 86400d;
        if (days >= 365d)
            return $"{(days / 365d).ToString("0.0", CultureInfo.InvariantCulture)}y";
        if (days >= 30d)
            return $"{(days / 30d).ToString("0.0", CultureInfo.InvariantCulture)}m";
        return $"{days.ToString("0.0", CultureInfo.InvariantCulture)}d";
    }

    internal static double ResolveCurrentTaxRate(IWorld world, EntityId selectedColonyId)
    {
        var selectedColony = world.GetEntity(selectedColonyId);
        if (selectedColony == null || !selectedColony.Has<ColonyComponent>())
            return 0d;

        var ownerRaceId = selectedColony.Get<ColonyComponent>().OwnerRaceId;
        // The result is 0 when the colony is missing or has no `ColonyComponent`.
        return ResolveTaxRateForRace(world, ownerRaceId.Id);
    }

    private static double ResolveTaxRateForRace(IWorld world, long raceId)
    {
        var taxRate = 0d;
        // Every shipping line is scanned, so when several belong to the race the last one visited
        // sets the rate. A race with no line gets 0.
        world.ForEach((EntityId _, ref ShippingLine line) =>
        {
            if (line.RaceEntityId == raceId)
                taxRate = line.TaxRate;
        });
        return taxRate;
    }
}

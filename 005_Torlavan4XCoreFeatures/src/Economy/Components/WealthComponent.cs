/*
 * Holds an entity's wealth: the current balance, a snapshot copy of it, annual income and expense,
 * and two rate values, with whole-number string forms for display.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Economy.Components;

[ModComponent("torlavan4x.core.wealth")]
public struct WealthComponent : IComponent
{
    public const double DefaultWealthCreationRate = 100.0;
    public const double DefaultEconomicProdModifier = 1.0;

    public double Balance;
    public double BalanceSnapshot;
    public double AnnualIncome;
    public double AnnualExpense;
    public double EconomicProdModifier;
    public double WealthCreationRate;

    /// <summary>
    /// F0 rounds to no decimals using the current culture, so 1234.6 shows as "1235". The net form
    /// subtracts expense from income first, giving "-150" for 500 income against 650 expense.
    /// </summary>
    public string FormattedWealth => Balance.ToString("F0");
    public string FormattedWealthIncome => AnnualIncome.ToString("F0");
    public string FormattedWealthExpense => AnnualExpense.ToString("F0");
    public string FormattedWealthNet => (AnnualIncome - AnnualExpense).ToString("F0");

    public static WealthComponent CreateDefault(double balance = 0.0) => new()
    {
        Balance = balance,
        BalanceSnapshot = balance,
        AnnualIncome = 0.0,
        AnnualExpense = 0.0,
        EconomicProdModifier = DefaultEconomicProdModifier,
        WealthCreationRate = DefaultWealthCreationRate
    };
}

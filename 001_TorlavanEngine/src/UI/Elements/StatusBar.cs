/*
 * Display-ready strings for a status bar covering date, resources, wealth with income, expense and
 * net, mineral production and usage, and population with growth; each value arrives already
 * formatted.
 */
using Torlavan.Api.UI.Serialization;

namespace Torlavan.Engine.UI.Elements
{
    public sealed class StatusBar : UiElement
    {
        public string FormattedDate { get; set; }
        public string FormattedResources { get; set; }
        public string FormattedWealth { get; set; }
        public string FormattedWealthIncome { get; set; }
        public string FormattedWealthExpense { get; set; }
        public string FormattedWealthNet { get; set; }
        public string FormattedMineralProduction { get; set; }
        public string FormattedMineralUsage { get; set; }
        public string FormattedPopulation { get; set; }
        public string FormattedPopulationGrowth { get; set; }
    }
}

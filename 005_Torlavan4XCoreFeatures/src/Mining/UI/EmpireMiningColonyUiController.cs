/*
 * Fills the production and stockpile grids with one row per colony owned by the connection's
 * active race, followed by a totals footer. It first clears existing rows, reads the persisted
 * delta range from the colony-management UI state entity, normalizes it to day, month or year,
 * turns that into a multiplier for per-cycle stockpile changes and refreshes the range select.
 * Each colony row is built from per-mineral arrays filled by scanning every stockpile and deposit
 * entity, and the same values are added to empire-wide arrays that the footers read after the
 * colony pass. Either grid may be absent from the layout; the other is still filled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Mining;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Shared;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.Mining.UI;

// Populates the Production and Mining Stockpiles grids in the Empire Mining Colonies tab.
// Both grids cover all colonies owned by the player race. Stockpile cells use Text with an optional
// Subtitle holding the signed change over the selected delta range.
//
// This static populator handles the colony rows, the delta range select, and table footer totals.
internal static class EmpireMiningColonyUiController
{
    /// <summary>
    /// Size of every per-mineral array; resource handles and mineral ids outside 0 to 10 are
    /// skipped wherever they would index one.
    /// </summary>
    private const int MineralCount = 11;
    private const double SecondsPerCycle = 28800; // 8 hours.

    internal static void PopulateTab(WidgetDefinition layout, IFeatureContext featureContext, string connectionId)
    {
        DataGridDefinition? productionGrid = WidgetUtils.FindById(layout, "datagrid_empire_mining_production") as DataGridDefinition;
        DataGridDefinition? stockpilesGrid = WidgetUtils.FindById(layout, "datagrid_empire_mining_stockpiles") as DataGridDefinition;

        // Only when both grids are missing is there nothing to do; one grid alone is still
        // populated.
        if (productionGrid == null && stockpilesGrid == null)
        {
            return;
        }

        IWorld world = featureContext.World;
        Torlavan.Api.Data.IRegistry<Torlavan.Api.Data.GameResource> resources = featureContext.Registry.Get<Torlavan.Api.Data.GameResource>();

        if (productionGrid != null)
        {
            // Rows may be null on a fresh layout, so a list is created before clearing out rows
            // from an earlier population.
            productionGrid.Rows ??= new List<Dictionary<string, object>>();
            productionGrid.Rows.Clear();
        }

        if (stockpilesGrid != null)
        {
            stockpilesGrid.Rows ??= new List<Dictionary<string, object>>();
            stockpilesGrid.Rows.Clear();
        }

        // The delta-range preference lives on a shared UI state entity, not on the colonies;
        // without that entity the rows stay cleared and nothing else is written.
        EntityId stateId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
        IEntityRef? stateEntity = world.GetEntity(stateId);
        if (stateEntity == null)
        {
            return;
        }

        ColonyManagementUiStateComponent uiState = stateEntity.Get<ColonyManagementUiStateComponent>();
        // Normalize the persisted delta-range preference and resolve it to a stockpile-change scale.
        // An unset preference renders as "month". Empire totals below use stockpile deltas (current - last),
        // over the selected window.
        string deltaRangeName = uiState.EmpireMiningDeltaRange.ToString();
        string currentRange = NormalizeDeltaRange(deltaRangeName);
        // E.g. a stored "Year" normalizes to "year" and gives a scale of 1095; the select is
        // refreshed before the race check, so it shows the range even when no rows follow.
        double scale = ResolveDeltaScale(currentRange);
        PopulateDeltaRangeSelect(layout, currentRange);

        // The player race is the connection's active race.
        EntityId playerRaceId = ActiveRaceResolver.GetActiveRaceId(world, connectionId);

        // No race found for the connection leaves the grids empty with no footer.
        if (playerRaceId == default)
        {
            return;
        }

        // Empire-wide totals indexed by resource handle, used for the footer rows.
        double[] empireTotals = new double[MineralCount];
        // Summed per handle over all visited colonies; change totals keep the raw signed deltas
        // while stock totals use the zero-clamped amounts.
        double[] empireChangeTotals = new double[MineralCount];
        double[] empireProductionTotals = new double[MineralCount];

        // Visits colony entities that also carry a MetadataComponent, skipping those owned by
        // other races; the row name comes from the metadata.
        world.ForEach((EntityId colonyId, ref ColonyComponent colony, ref MetadataComponent meta) =>
        {
            if (colony.OwnerRaceId != playerRaceId)
                return;

            // Entity for IEntityRef-based MiningRateCalculator.
            IEntityRef? entityRef = world.GetEntity(colonyId);
            if (entityRef == null)
                return;

            string colonyName = meta.Name.ToString();

            // --- Build stockpile lookup ---
            double[] stockByMineral = new double[MineralCount];
            double[] changeByMineral = new double[MineralCount];
            // Scans every stockpile entity for each colony and keeps those pointing at it; if two
            // share a handle, the later one overwrites the earlier.
            world.ForEach((EntityId _, ref ColonyStockpileComponent stock) =>
            {
                if (stock.ColonyId == colonyId && stock.ResourceHandle >= 0 && stock.ResourceHandle < MineralCount)
                {
                    // The shown amount is clamped at zero but the change uses the raw amounts,
                    // e.g. Amount -5 and LastAmount 10 show 0 with a change of -15.
                    stockByMineral[stock.ResourceHandle] = Math.Max(0, stock.Amount);
                    changeByMineral[stock.ResourceHandle] = stock.Amount - stock.LastAmount;
                }
            });

            // Production per mineral: annual mining rate scaled by the summed deposit accessibility (capped at 1).
            double[] productionByMineral = new double[MineralCount];
            // Colonies without a ColonyIndustryCapacityComponent keep all-zero production in both
            // their row and the totals.
            if (entityRef.Has<ColonyIndustryCapacityComponent>())
            {
                ColonyIndustryCapacityComponent capacity = entityRef.Get<ColonyIndustryCapacityComponent>();
                double cyclesPerYear = ResolveAnnualMiningRate(world, entityRef, in capacity);
                Dictionary<int, double> depositsByMineral = new();
                world.ForEach((EntityId _, ref MineralDepositComponent dep) =>
                {
                    // Only deposits whose BodyId equals this colony's id and that still hold an
                    // amount contribute.
                    if (dep.BodyId == colonyId && dep.CurrentAmount > 0)
                    {
                        if (!depositsByMineral.ContainsKey(dep.MineralId))
                            depositsByMineral[dep.MineralId] = 0;
                        depositsByMineral[dep.MineralId] += dep.Accessibility;
                    }
                });

                foreach ((int mineralId, double sumAccessibility) in depositsByMineral)
                {
                    if (mineralId < 0 || mineralId >= MineralCount)
                        continue;
                    // Accessibilities of one mineral are summed and capped at 1, e.g. deposits at
                    // 0.6 and 0.7 give 1.3, so a rate of 200 yields 200; a single 0.5 deposit
                    // yields 100.
                    productionByMineral[mineralId] = cyclesPerYear * Math.Clamp(sumAccessibility, 0.0, 1.0);
                }
            }

            if (productionGrid != null)
            {
                Dictionary<string, object> productionRow = new()
                {
                    ["id"] = colonyId.Id,
                    ["production"] = colonyName
                };

                // Iterates the resource registry rather than the arrays, so each cell is keyed by
                // the resource's lowercased name and only resources that resolve to an index from
                // 0 to 10 get a cell.
                foreach (string resourceId in resources.GetAllIds())
                {
                    GameResource resource;
                    if (!resources.TryGet(resourceId, out resource))
                        continue;

                    int resourceHandle = resources.GetIndex(resource.Id);
                    if (resourceHandle < 0 || resourceHandle >= MineralCount)
                        continue;

                    // Production totals are added here, so they build up only when the production
                    // grid is present; the footer that reads them is gated the same way.
                    productionRow[resource.Name.ToLowerInvariant()] = FormatAmount(productionByMineral[resourceHandle]);
                    empireProductionTotals[resourceHandle] += productionByMineral[resourceHandle];
                }

                productionGrid.Rows.Add(productionRow);
            }

            if (stockpilesGrid != null)
            {
                Dictionary<string, object> row = new()
                {
                    ["id"] = colonyId.Id,
                    ["stockpiles"] = colonyName
                };

                foreach (string resourceId in resources.GetAllIds())
                {
                    GameResource resource;
                    if (!resources.TryGet(resourceId, out resource))
                        continue;

                    int resourceHandle = resources.GetIndex(resource.Id);
                    if (resourceHandle < 0 || resourceHandle >= MineralCount)
                        continue;

                    double amount = stockByMineral[resourceHandle];
                    double change = changeByMineral[resourceHandle];
                    // Stock totals are gathered only while building stockpile rows, matching the
                    // gate on the stockpile footer.
                    empireTotals[resourceHandle] += amount;
                    empireChangeTotals[resourceHandle] += change;

                    row[resource.Name.ToLowerInvariant()] = BuildStockpileCell(amount, change, scale);
                }

                stockpilesGrid.Rows.Add(row);
            }
        });

        if (productionGrid != null)
        {
            productionGrid.FooterRows ??= new List<Dictionary<string, object>>();
            productionGrid.FooterRows.Clear();

            // Classes styles the footer as a category header; the colony-name column holds the
            // Totals label.
            Dictionary<string, object> productionFooter = new()
            {
                ["id"] = "empire_mining_production_totals",
                ["Classes"] = new[] { "ps-grid-row--category-header" },
                ["production"] = "Totals"
            };

            foreach (string resourceId in resources.GetAllIds())
            {
                GameResource resource;
                if (!resources.TryGet(resourceId, out resource))
                    continue;

                int resourceHandle = resources.GetIndex(resource.Id);
                if (resourceHandle < 0 || resourceHandle >= MineralCount)
                    continue;

                productionFooter[resource.Name.ToLowerInvariant()] = FormatAmount(empireProductionTotals[resourceHandle]);
            }

            productionGrid.FooterRows.Add(productionFooter);
        }

        if (stockpilesGrid != null)
        {
            stockpilesGrid.FooterRows ??= new List<Dictionary<string, object>>();
            stockpilesGrid.FooterRows.Clear();

            // Empire totals mirror the per-colony delta cell.
            Dictionary<string, object> footer = new()
            {
                ["id"] = "empire_mining_stockpiles_totals",
                ["Classes"] = new[] { "ps-grid-row--category-header" },
                ["stockpiles"] = ""
            };

            foreach (string resourceId in resources.GetAllIds())
            {
                GameResource resource;
                if (!resources.TryGet(resourceId, out resource))
                    continue;

                // Same handle filter as the rows, so a footer cell exists for each column the rows
                // filled.
                int resourceHandle = resources.GetIndex(resource.Id);
                if (resourceHandle < 0 || resourceHandle >= MineralCount)
                    continue;

                footer[resource.Name.ToLowerInvariant()] = BuildStockpileCell(empireTotals[resourceHandle], empireChangeTotals[resourceHandle], scale);
            }

            stockpilesGrid.FooterRows.Add(footer);
        }
    }

    // Prefers the colony's production rate, then the capacity's computed total, else calculates from race rates and modifiers.
    private static double ResolveAnnualMiningRate(IWorld world, IEntityRef colony, in ColonyIndustryCapacityComponent capacity)
    {
        // A stored MiningRate of zero or less does not count and falls through; the capacity total
        // is floored at zero.
        ColonyProductionRates rates = ColonyProductionRates.FromEntity(colony);
        if (rates.MiningRate > 0)
        {
            return rates.MiningRate;
        }

        if (MiningRateCalculator.HasComputedRates(capacity))
        {
            return Math.Max(0, capacity.TotalMiningRate);
        }

        ColonyProductionModifiers mods = ColonyProductionModifiers.FromEntity(colony);
        RaceProductionRates raceRates = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colony);
        return MiningRateCalculator.Calculate(world, colony, in capacity, in raceRates, in mods).TotalRate;
    }

    // Thousands formatting; negative values are clamped to zero. Shared by both grids.
    private static string FormatAmount(double value)
    {
        // Negative input shows as 0 and values round to whole units before grouping, e.g.
        // 1234567.6 becomes "1,234,568"; Math.Round's default rounds halves to even, so 2.5 shows
        // 2.
        double rounded = Math.Round(Math.Max(0, value));
        return ((long)rounded).ToString("N0", CultureInfo.InvariantCulture);
    }

    private static Dictionary<string, object> BuildStockpileCell(double amount, double change, double scale)
    {
        // The change is per 8-hour cycle, so a change of 40 in the month view becomes 3600.
        double scaledChange = change * scale;
        Dictionary<string, object> cell = new()
        {
            ["Text"] = FormatAmount(amount)
        };

        // Passes the scaled change with the current amount and the previous amount rebuilt as
        // amount minus change; an empty result leaves the cell with only Text.
        string subtitle = MiningUiController.FormatSignedAmount(scaledChange, amount, amount - change);
        if (!string.IsNullOrEmpty(subtitle))
        {
            cell["Subtitle"] = subtitle;
            // The colour follows the rounded scaled change: 0.2 per cycle in the day view is 0.6,
            // rounding to 1 and success; -0.1 gives -0.3, rounding to 0 and a null class.
            long directionDescriptor = (long)Math.Round(scaledChange);
            cell["SubtitleClass"] = directionDescriptor > 0 ? "ps-text-success"
                                    : directionDescriptor < 0 ? "ps-text-danger"
                                    : null!;
        }

        return cell;
    }

    // Normalize a persisted ColonyManagementEmpireMiningDeltaRange value back into an enum name.
    // Empty, whitespace, or unknown values collapse to "month" (matches the select's default option).
    internal static string NormalizeDeltaRange(string? value)
    {
        // E.g. " Year " becomes "year", "DAY" becomes "day", and "week" or null becomes "month",
        // so the result always matches one of the three select options.
        if (string.IsNullOrWhiteSpace(value))
        {
            return "month";
        }

        string lower = value.Trim().ToLowerInvariant();
        return lower is "day" or "month" or "year" ? lower : "month";
    }

    // Multiplier applied to stockpile changes to render them in the selected window.
    // Stockpile deltas are per 8-hour cycle, so a day holds three cycles.
    private static double ResolveDeltaScale(string range) => range switch
    {
        "day" => 3,
        "year" => 365 * 3,
        _ => 30 * 3  // month default ~90
    };

    private static void PopulateDeltaRangeSelect(WidgetDefinition layout, string currentRange)
    {
        // A missing widget, or one that is not a select, leaves the layout untouched.
        if (WidgetUtils.FindById(layout, "select_empire_mining_delta_range") is not SelectDefinition select)
        {
            return;
        }

        // Options are rebuilt on each population, and Value is set to the normalized range so it
        // always names one of them.
        select.Options = new List<SelectOptionDefinition>
        {
            new() { Label = "Day", Value = "day" },
            new() { Label = "Month", Value = "month" },
            new() { Label = "Year", Value = "year" }
        };
        select.Value = currentRange;
    }
}

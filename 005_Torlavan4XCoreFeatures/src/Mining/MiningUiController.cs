/*
 * Fills the colony mining screen's widget tree in place from world state, for whichever colony the
 * colony-management UI state has selected. PopulateMining is the entry point: it clears everything
 * when no colony is selected, shows one placeholder row when the viewer's faction has not surveyed
 * the body, and otherwise builds one row per registered resource plus a total row. Each row
 * combines deposits, stockpiles, the colony's mining rate, a mass-driver transfer preview and
 * projected usage. It then sets the mining tab's error and warning badge and fills the optional
 * modifiers and usage grids, whose helpers only run from inside it. The only instance state is the
 * optional template provider; everything else is recomputed on each call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.Economy;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features.Survey;
using Torlavan4X.Core.Features.Survey.Components;
using Torlavan4X.Core.Features.Ship;
using Torlavan4X.Core.Components;
using Torlavan.Api.UI;

namespace Torlavan4X.Core.Features.Mining;

public sealed class MiningUiController
{
	private const double DaysPerYear = 365.0;
	/// <summary>
	/// Fraction of a deposit's original amount below which ResolveMineralRowClass warns; 400 left
	/// of an original 10,000 is 0.04, which is under the threshold.
	/// </summary>
	private const double DepletionWarningThreshold = 0.05;
	/// <summary>
	/// When this is null the usage breakdown is empty, so projected usage is 0 for every mineral
	/// and the usage grid shows only blank cells.
	/// </summary>
	private readonly IndustryTemplateProvider? _templates;

	public MiningUiController(IndustryTemplateProvider? templates = null)
	{
		_templates = templates;
	}

	/// <summary>
	/// Only mining_grid is required; the other widgets are looked up and skipped if absent. Each
	/// grid's Rows list is created if null and cleared before use, so repeated calls replace the
	/// content instead of appending to it.
	/// </summary>
	public void PopulateMining(WidgetDefinition root, IFeatureContext featureContext, string? connectionId = null)
	{
		var miningGrid = WidgetUtils.FindById(root, "mining_grid") as DataGridDefinition;
		if (miningGrid == null)
		{
			return;
		}

		var miningModifiersGrid = WidgetUtils.FindById(root, "mining_modifiers_grid") as DataGridDefinition;
		var mineralUsageGrid = WidgetUtils.FindById(root, "mineral_usage_grid") as DataGridDefinition;
		var destinationSelect = WidgetUtils.FindById(root, "select_mass_driver_destination") as SelectDefinition;

		var world = featureContext.World;
		// The selection is read from a UI-state entity rather than from the widgets; if that
		// entity cannot be fetched, nothing is changed.
		var colonyId = ColonyManagementUiStateAccessor.EnsureEntityId(world);
		var uiEntity = world.GetEntity(colonyId);
		if (uiEntity == null) return;

		ref var uiState = ref uiEntity.Get<ColonyManagementUiStateComponent>();
		// With no colony selected, all grids are emptied and the destination picker keeps only its
		// "(None)" option; the mining tab's badge is not touched on this path.
		if (uiState.SelectedColonyId == EntityId.Invalid)
		{
			miningGrid.Rows ??= new List<Dictionary<string, object?>>();
			miningGrid.Rows.Clear();
			ResetDestinationSelect(destinationSelect);

			if (miningModifiersGrid != null)
			{
				miningModifiersGrid.Rows ??= new List<Dictionary<string, object?>>();
				miningModifiersGrid.Rows.Clear();
			}

			if (mineralUsageGrid != null)
			{
				mineralUsageGrid.Rows ??= new List<Dictionary<string, object?>>();
				mineralUsageGrid.Rows.Clear();
			}

			return;
		}

		var selectedColonyId = new EntityId(uiState.SelectedColonyId.Id);
		var selectedEntity = world.GetEntity(selectedColonyId);
		// The destination picker is filled before the survey check, so it is populated even when
		// the body is unsurveyed.
		var selectedDestinationId = ResolveConfiguredDestinationId(selectedEntity);
		SetDestinationSelect(destinationSelect, BuildDestinationOptions(world, selectedColonyId), selectedDestinationId);
		var visibilityIndex = SurveyVisibilityIndex.Build(world);
		// Visibility is judged per faction, taken from the connection when one is given and
		// otherwise from the colony.
		var viewerFactionId = SurveyVisibilityIndex.ResolveFactionIdForConnectionOrColony(world, connectionId, selectedColonyId);
		var hasSurveyedBody = visibilityIndex.HasSurveyedBody(viewerFactionId, selectedColonyId);
		var resources = featureContext.Registry.Get<GameResource>();

		miningGrid.Rows ??= new List<Dictionary<string, object?>>();
		miningGrid.Rows.Clear();
		// An unsurveyed body gets a single muted placeholder row with every other column blank,
		// and the modifiers and usage grids are cleared; the tab badge is left as it was.
		if (!hasSurveyedBody)
		{
			miningGrid.Rows.Add(new Dictionary<string, object?>
			{
				["id"] = "mining_not_surveyed",
				["Classes"] = new[] { "ps-text-muted" },
				["mineral"] = "Not surveyed",
				["quantity"] = string.Empty,
				["accessibility"] = string.Empty,
				["production"] = string.Empty,
				["depletion"] = string.Empty,
				["stockpile"] = string.Empty,
				["recent_sp"] = string.Empty,
				["mass_driver"] = string.Empty,
				["sp_plus_production"] = string.Empty,
				["projected_usage"] = string.Empty,
				["reserve"] = string.Empty
			});
			if (miningModifiersGrid != null)
			{
				miningModifiersGrid.Rows ??= new List<Dictionary<string, object?>>();
				miningModifiersGrid.Rows.Clear();
			}
			if (mineralUsageGrid != null)
			{
				mineralUsageGrid.Rows ??= new List<Dictionary<string, object?>>();
				mineralUsageGrid.Rows.Clear();
			}
			return;
		}

		// Deposits are matched by comparing their BodyId with the selected colony id and are keyed
		// by mineral; if two deposits share a mineral, the later one visited replaces the earlier.
		var depositsByMineral = new Dictionary<int, MineralDepositComponent>();
		world.ForEach<MineralDepositComponent>((EntityId id, ref MineralDepositComponent dep) =>
		{
			if (dep.BodyId != selectedColonyId)
			{
				return;
			}

			var entity = world.GetEntity(id);
			if (entity != null && entity.Has<MineralHiddenComponent>() && !visibilityIndex.HasSurveyedBody(viewerFactionId, dep.BodyId))
			{
				return;
			}

			depositsByMineral[dep.MineralId] = dep;
		});

		// Stockpiles are keyed by resource handle, which is the same index space as the deposit
		// mineral ids and resources.GetIndex.
		var stockByMineral = new Dictionary<int, ColonyStockpileComponent>();
		world.ForEach<ColonyStockpileComponent>((EntityId _, ref ColonyStockpileComponent stock) =>
		{
			if (stock.ColonyId != selectedColonyId)
			{
				return;
			}

			stockByMineral[stock.ResourceHandle] = stock;
		});

		// These stay 0 when the colony has no industry capacity component; the counts are clamped
		// so negative stored values never reach the grids.
		var mannedMineCount = 0.0;
		var automatedMineCount = 0.0;
		var conventionalIndustryCount = 0.0;
		var orbitalMiningRate = 0.0;
		var productionPerDepositMine = 0.0;
		var miningRateBreakdown = ColonyProductionModifiers.CreateDefault();
		double effectiveMining = 0.0;
		if (selectedEntity != null && selectedEntity.Has<ColonyIndustryCapacityComponent>())
		{
			var capacity = selectedEntity.Get<ColonyIndustryCapacityComponent>();
			mannedMineCount = Math.Max(0, capacity.MineCount);
			automatedMineCount = Math.Max(0, capacity.AutomatedMineCount);
			conventionalIndustryCount = Math.Max(0, capacity.ConventionalIndustryCount);
			orbitalMiningRate = Math.Max(0, capacity.OrbitalMiningRate);
			effectiveMining = ResolveAnnualMiningRate(world, selectedEntity, in capacity);
			miningRateBreakdown = ColonyProductionModifiers.FromEntity(selectedEntity);
		}

		// The per-mine rate comes from race rates even when the capacity component is missing, so
		// the modifiers grid still shows a production rate with zero counts.
		var raceRates = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, selectedEntity);
		productionPerDepositMine = Math.Max(0.0, raceRates.MineProductionRate);
		var preview = BuildMassDriverPreview(world, selectedColonyId, selectedEntity, stockByMineral);

		// Build usage breakdown by mineral (Construction, Ordnance, Shipyard, Refinery, Maintenance, Total)
		var usageBreakdownByMineral = _templates != null
			? MineralUsageAggregator.ComputeBreakdown(world, selectedColonyId, selectedEntity, _templates)
			: new Dictionary<int, MineralUsageAggregator.MineralUsageBreakdown>();
		// Only minerals with a positive total usage are kept; a mineral that is missing here reads
		// as 0 projected usage below.
		var usageByResource = new Dictionary<int, double>();
		foreach (var (mineralId, breakdown) in usageBreakdownByMineral)
		{
			if (breakdown.Total > 0)
				usageByResource[mineralId] = breakdown.Total;
		}

		var miningTotalQuantity = 0.0;
		var miningTotalDailyDepletion = 0.0;
		var miningTotalStockpile = 0.0;
		var miningTotalRecentSp = 0.0;
		var miningTotalAccessibility = 0.0;
		var miningTotalSpPlusProduction = 0.0;
		var miningTotalUsage = 0.0;
		var miningTotalReserve = 0.0;
		var miningTotalMassDriver = 0.0;
		var stockpileShortageRowCount = 0;
		var dangerRowCount = 0;
		var warningRowCount = 0;

		// Every registered resource gets a row, even with no deposit or stockpile, because missed
		// lookups below yield default structs whose fields are zero.
		foreach (var resourceId in resources.GetAllIds())
		{
			if (!resources.TryGet(resourceId, out var resource) || string.IsNullOrWhiteSpace(resource.Id))
			{
				continue;
			}

			var mineralHandle = resources.GetIndex(resource.Id);
			if (mineralHandle < 0)
			{
				continue;
			}

			depositsByMineral.TryGetValue(mineralHandle, out var deposit);
			stockByMineral.TryGetValue(mineralHandle, out var stock);

			// Despite the names, originalAmount holds the deposit's current amount and
			// originalQuantity holds its original amount.
			var originalAmount = Math.Max(0.0, deposit.CurrentAmount);
			var originalQuantity = Math.Max(0.0, deposit.OriginalAmount);
			var accessibility = Math.Clamp(deposit.Accessibility, 0.0, 1.0);
			// The colony-wide rate is scaled by this deposit's accessibility; a rate of 1,000 with
			// accessibility 0.4 gives 400.
			var accessibleOriginalProductionRate = effectiveMining * accessibility;
			// Remaining amount divided by that rate, e.g. 10,000 / 400 = 25, shown as "25"; a zero
			// rate leaves the depletion cell blank.
			var quantityDaysRemaining = accessibleOriginalProductionRate > 0.0
				? originalAmount / accessibleOriginalProductionRate
				: 0.0;
			var stockpileAmount = Math.Max(0, stock.Amount);
			// Change since the stockpile's last recorded amount; it is not clamped, so it can be
			// negative.
			var recentSp = stock.Amount - stock.LastAmount;
			var reserveAmount = Math.Max(0.0, stock.Reserve);
			usageByResource.TryGetValue(mineralHandle, out var projectedUsage);
			// Stockpile plus one period of this mineral's accessible production, compared against
			// projected usage in the supply bar.
			var spPlusProductionPerYear = stockpileAmount + accessibleOriginalProductionRate;
			miningTotalQuantity += originalAmount;
			// Accessibility is summed rather than averaged, so the Total row shows e.g. 0.4 + 0.7
			// = 1.1.
			miningTotalAccessibility += accessibility;
			miningTotalDailyDepletion += accessibleOriginalProductionRate;
			miningTotalStockpile += stockpileAmount;
			miningTotalRecentSp += recentSp;
			miningTotalSpPlusProduction += spPlusProductionPerYear;
			miningTotalUsage += projectedUsage;
			miningTotalReserve += reserveAmount;
			// Minerals without a surplus to send are absent from the preview and count as 0, which
			// FormatTransferAmount shows as a blank cell.
			var massDriverTransferAmount = preview.TryGetTransferAmount(mineralHandle, out var transferAmount)
				? transferAmount
				: 0.0;
			miningTotalMassDriver += massDriverTransferAmount;
			// The per-mineral CSS class is built from the lowercased resource name.
			var rowClasses = new List<string> { $"ps-mineral-row--{resource.Name.ToLowerInvariant()}" };
			// The status class drives both the row styling and the danger/warning counters used
			// for the tab badge.
			var rowStatusClass = ResolveMineralRowClass(
				originalQuantity,
				originalAmount,
				stockpileAmount,
				accessibleOriginalProductionRate,
				projectedUsage);
			if (!string.IsNullOrWhiteSpace(rowStatusClass))
			{
				rowClasses.Add(rowStatusClass);
				if (rowStatusClass == "ps-text-danger")
				{
					dangerRowCount++;
				}
				else if (rowStatusClass == "ps-text-warning")
				{
					warningRowCount++;
				}
			}
			// An exhausted deposit is also classed as danger by ResolveMineralRowClass, so such a
			// row adds two to the badge count.
			if (originalQuantity > 0.0 && originalAmount <= 0.0)
			{
				stockpileShortageRowCount++;
			}

			var row = new Dictionary<string, object?>
			{
				["id"] = mineralHandle,
				["mineral"] = resource.Name,
				["quantity"] = FormatAmount(originalAmount),
				["accessibility"] = accessibility.ToString("0.0", CultureInfo.InvariantCulture),
				["production"] = FormatAmount(accessibleOriginalProductionRate),
				["depletion"] = quantityDaysRemaining > 0.0
					? quantityDaysRemaining.ToString("0.##", CultureInfo.InvariantCulture)
					: "",
				["stockpile"] = MakeSupplyBar(stockpileAmount, projectedUsage),
				["recent_sp"] = FormatSignedAmount(recentSp, stock.Amount, stock.LastAmount),
				["mass_driver"] = FormatTransferAmount(massDriverTransferAmount),
				["sp_plus_production"] = MakeSupplyBar(spPlusProductionPerYear, projectedUsage),
				["projected_usage"] = FormatAmount(projectedUsage),
				["reserve"] = reserveAmount
			};
			if (rowClasses.Count > 0)
			{
				row["Classes"] = rowClasses.ToArray();
			}
			miningGrid.Rows.Add(row);
		}

		// For the recent change, the previous total is rebuilt as stockpile total minus recent
		// total, so FormatSignedAmount blanks the cell only when both sums are near zero.
		miningGrid.Rows.Add(new Dictionary<string, object?>
		{
			["id"] = "mining_total",
			["Classes"] = new[] { "ps-grid-row--category-header" },
			["mineral"] = "Total",
			["quantity"] = FormatAmount(miningTotalQuantity),
			["accessibility"] = miningTotalAccessibility.ToString("0.0", CultureInfo.InvariantCulture),
			["production"] = FormatAmount(miningTotalDailyDepletion),
			["depletion"] = "",
			["stockpile"] = MakeSupplyBar(miningTotalStockpile, miningTotalUsage),
			["recent_sp"] = FormatSignedAmount(miningTotalRecentSp, miningTotalStockpile, miningTotalStockpile - miningTotalRecentSp),
			["mass_driver"] = FormatTransferAmount(miningTotalMassDriver),
			["sp_plus_production"] = MakeSupplyBar(miningTotalSpPlusProduction, miningTotalUsage),
			["projected_usage"] = FormatAmount(miningTotalUsage),
			["reserve"] = FormatAmount(miningTotalReserve)
		});

		// Danger takes priority over warning. For example, 1 danger, 2 warning and 1 shortage row
		// give a badge of 4 with IsError true and IsWarning false; with no issues MetaText is
		// cleared.
		var miningTab = WidgetUtils.FindById(root, "tabitem_colony_mining") as TabItemDefinition;
		if (miningTab != null)
		{
			var notificationCount = dangerRowCount + warningRowCount + stockpileShortageRowCount;
			miningTab.IsError = dangerRowCount > 0;
			miningTab.IsWarning = !miningTab.IsError && (warningRowCount > 0 || stockpileShortageRowCount > 0);
			miningTab.MetaText = notificationCount > 0 ? notificationCount.ToString() : null;
		}

		// Civilian complex counts and purchase mode are read only here. Purchase mode is indicated
		// by the presence of a CivilianMiningPurchaseMode component on the colony.
		if (miningModifiersGrid != null)
		{
			var cmcCount = 0;
			var exCmcCount = 0;
			var isPurchaseMode = false;
			if (selectedEntity != null && selectedEntity.Has<ColonyIndustryCapacityComponent>())
			{
				var cap = selectedEntity.Get<ColonyIndustryCapacityComponent>();
				cmcCount = cap.CivilianMiningComplexCount;
				exCmcCount = cap.ExCivilianMiningComplexCount;
				isPurchaseMode = selectedEntity.Has<CivilianMiningPurchaseMode>();
			}

			PopulateMiningModifiersGrid(
				miningModifiersGrid,
				mannedMineCount, automatedMineCount, conventionalIndustryCount,
				Math.Max(0.0, productionPerDepositMine), in miningRateBreakdown,
				orbitalMiningRate, cmcCount, exCmcCount);
			// The CMC controls are updated only when the modifiers grid exists, using both regular
			// and ex-complex counts together.
			UpdateCmcControls(root, cmcCount + exCmcCount, isPurchaseMode);
		}

		if (mineralUsageGrid != null)
		{
			PopulateMineralUsage(mineralUsageGrid, resources, usageBreakdownByMineral);
		}
	}
	/// <summary>
	/// Populates the mineral usage grid using the pre-computed breakdown per mineral
	/// (Construction, Ordnance, Shipyard, Refinery, Maintenance, Total).
	/// </summary>
	private static void PopulateMineralUsage(
		DataGridDefinition grid,
		IRegistry<GameResource> resources,
		Dictionary<int, MineralUsageAggregator.MineralUsageBreakdown> usageBreakdownByMineral)
	{
		// Rows follow the resource registry's order, one per valid resource, followed by a total
		// row.
		grid.Rows ??= new List<Dictionary<string, object?>>();
		grid.Rows.Clear();

		var usageTotalConstruction = 0.0;
		var usageTotalOrdnance = 0.0;
		var usageTotalShipyardTasks = 0.0;
		var usageTotalRefinery = 0.0;
		var usageTotalMaintenance = 0.0;

		foreach (var resourceId in resources.GetAllIds())
		{
			if (!resources.TryGet(resourceId, out var resource) || string.IsNullOrWhiteSpace(resource.Id))
			{
				continue;
			}

			var mineralHandle = resources.GetIndex(resource.Id);
			if (mineralHandle < 0)
			{
				continue;
			}

			// A mineral without a breakdown gets the default struct, whose zero values
			// FormatOptionalAmount renders as blank cells.
			var breakdown = usageBreakdownByMineral.TryGetValue(mineralHandle, out var value)
				? value
				: default;
			usageTotalConstruction += breakdown.Construction;
			usageTotalOrdnance += breakdown.Ordnance;
			usageTotalShipyardTasks += breakdown.ShipyardTasks;
			usageTotalRefinery += breakdown.Refinery;
			usageTotalMaintenance += breakdown.Maintenance;

			grid.Rows.Add(new Dictionary<string, object?>
			{
				["id"] = $"usage_{mineralHandle}",
				["Classes"] = new[] { $"ps-mineral-row--{resource.Name.ToLowerInvariant()}" },
				["usage_mineral"] = resource.Name,
				["usage_construction"] = FormatOptionalAmount(breakdown.Construction),
				["usage_ordnance"] = FormatOptionalAmount(breakdown.Ordnance),
				["usage_sy_tasks"] = FormatOptionalAmount(breakdown.ShipyardTasks),
				["usage_refinery"] = FormatOptionalAmount(breakdown.Refinery),
				["usage_maintenance"] = FormatOptionalAmount(breakdown.Maintenance),
				["usage_total"] = FormatOptionalAmount(breakdown.Total)
			});
		}

		// The total-of-totals is computed from the five category sums here, not by adding each
		// breakdown's Total field.
		grid.Rows.Add(new Dictionary<string, object?>
		{
			["id"] = "usage_total",
			["Classes"] = new[] { "ps-grid-row--category-header" },
			["usage_mineral"] = "Total",
			["usage_construction"] = FormatOptionalAmount(usageTotalConstruction),
			["usage_ordnance"] = FormatOptionalAmount(usageTotalOrdnance),
			["usage_sy_tasks"] = FormatOptionalAmount(usageTotalShipyardTasks),
			["usage_refinery"] = FormatOptionalAmount(usageTotalRefinery),
			["usage_maintenance"] = FormatOptionalAmount(usageTotalMaintenance),
			["usage_total"] = FormatOptionalAmount(
				usageTotalConstruction + usageTotalOrdnance + usageTotalShipyardTasks + usageTotalRefinery + usageTotalMaintenance)
		});
	}

	/// <summary>
	/// Leaves only the "(None)" option, whose empty value also marks "no destination" in
	/// SetDestinationSelect.
	/// </summary>
	private static void ResetDestinationSelect(SelectDefinition? destinationSelect)
	{
		if (destinationSelect == null)
		{
			return;
		}

		destinationSelect.Options = new List<SelectOptionDefinition>
		{
			new()
			{
				Label = "(None)",
				Value = string.Empty
			}
		};
		destinationSelect.Value = string.Empty;
	}

	private static void SetDestinationSelect(
		SelectDefinition? destinationSelect,
		List<SelectOptionDefinition> options,
		EntityId selectedDestinationId)
	{
		if (destinationSelect == null)
		{
			return;
		}

		destinationSelect.Options = options;
		// Destination ids are compared as invariant-culture strings with ordinal comparison; a
		// configured destination 42 becomes "42".
		var selectedValue = selectedDestinationId != EntityId.Invalid ? selectedDestinationId.Id.ToString(CultureInfo.InvariantCulture) : string.Empty;
		// If the configured destination is not among the offered options, for example because it
		// is no longer in the same system, the picker falls back to "(None)".
		for (var i = 0; i < options.Count; i++)
		{
			if (string.Equals(options[i].Value?.ToString(), selectedValue, StringComparison.Ordinal))
			{
				destinationSelect.Value = selectedValue;
				return;
			}
		}

		destinationSelect.Value = string.Empty;
	}

	/// <summary>
	/// Returns EntityId.Invalid when there is no colony or no mass driver config, which callers
	/// treat as "no destination".
	/// </summary>
	private static EntityId ResolveConfiguredDestinationId(IEntityRef? colony)
	{
		if (colony == null || !colony.Has<MassDriverConfig>())
		{
			return EntityId.Invalid;
		}

		var destinationId = colony.Get<MassDriverConfig>().DestinationColonyId;
		return destinationId == EntityId.Invalid ? EntityId.Invalid : new EntityId(destinationId.Id);
	}

	/// <summary>
	/// Offers "(None)" first, then every other colony with the same owner race in the same system
	/// as the source. If the source colony or its system cannot be resolved, only "(None)" is
	/// returned.
	/// </summary>
	private static List<SelectOptionDefinition> BuildDestinationOptions(IWorld world, EntityId sourceColonyId)
	{
		var options = new List<SelectOptionDefinition>
		{
			new()
			{
				Label = "(None)",
				Value = string.Empty
			}
		};

		if (!MassDriverDestinationRules.TryGetColonyEntity(world, sourceColonyId, out var sourceEntity))
		{
			return options;
		}

		var sourceRaceId = sourceEntity.Get<ColonyComponent>().OwnerRaceId;
		var sourceSystemId = FleetFactory.ResolveSystemEntityId(world, sourceColonyId);
		if (sourceSystemId == EntityId.Invalid)
		{
			return options;
		}

		var entries = new List<(string Label, string Value)>();
		world.ForEach<ColonyComponent>((colonyId, ref colony) =>
		{
			if (colonyId == sourceColonyId || colony.OwnerRaceId != sourceRaceId)
			{
				return;
			}

			var colonySystemId = FleetFactory.ResolveSystemEntityId(world, colonyId);
			if (colonySystemId != sourceSystemId)
			{
				return;
			}

			entries.Add((ResolveColonyName(world, colonyId), colonyId.Id.ToString(CultureInfo.InvariantCulture)));
		});

		// Sorting is by label, case-insensitively, so the display order does not depend on world
		// iteration order.
		entries.Sort((left, right) => string.Compare(left.Label, right.Label, StringComparison.OrdinalIgnoreCase));
		for (var i = 0; i < entries.Count; i++)
		{
			options.Add(new SelectOptionDefinition
			{
				Label = entries[i].Label,
				Value = entries[i].Value
			});
		}

		return options;
	}

	/// <summary>
	/// Falls back to "Colony &lt;id&gt;", e.g. "Colony 17", when there is no metadata name or it is
	/// blank.
	/// </summary>
	private static string ResolveColonyName(IWorld world, EntityId colonyId)
	{
		var colonyEntity = world.GetEntity(colonyId);
		if (colonyEntity != null && colonyEntity.Has<MetadataComponent>())
		{
			var resolvedName = colonyEntity.Get<MetadataComponent>().Name.ToString();
			if (!string.IsNullOrWhiteSpace(resolvedName))
			{
				return resolvedName;
			}
		}

		return $"Colony {colonyId.Id.ToString(CultureInfo.InvariantCulture)}";
	}

	/// <summary>
	/// Holds the per-mineral amounts a mass driver would send this period; Empty builds a fresh
	/// empty dictionary on each access.
	/// </summary>
	private readonly record struct MassDriverPreview(
		Dictionary<int, double> TransferByMineral,
		double TotalTransfer)
	{
		internal static MassDriverPreview Empty => new MassDriverPreview(new Dictionary<int, double>(), 0.0);

		internal bool TryGetTransferAmount(int resourceHandle, out double amount)
		{
			return TransferByMineral.TryGetValue(resourceHandle, out amount);
		}
	}

	/// <summary>
	/// Each guard returns Empty: no capacity component, no or ineligible destination, no mass
	/// drivers, zero throughput, or no mineral with a surplus above its reserve.
	/// </summary>
	private static MassDriverPreview BuildMassDriverPreview(
		IWorld world,
		EntityId colonyId,
		IEntityRef? colony,
		IReadOnlyDictionary<int, ColonyStockpileComponent> stockByMineral)
	{
		if (colony == null || !colony.Has<ColonyIndustryCapacityComponent>())
		{
			return MassDriverPreview.Empty;
		}

		var destinationColonyId = ResolveConfiguredDestinationId(colony);
		if (destinationColonyId == EntityId.Invalid ||
			!MassDriverDestinationRules.IsEligibleDestination(world, colonyId, destinationColonyId))
		{
			return MassDriverPreview.Empty;
		}

		var massDriverCount = colony.Get<ColonyIndustryCapacityComponent>().MassDriverCount;
		if (massDriverCount <= 0)
		{
			return MassDriverPreview.Empty;
		}

		var throughput = MassDriverTransferRules.ComputeAnnualThroughput(massDriverCount);
		if (throughput <= 0.0)
		{
			return MassDriverPreview.Empty;
		}

		var surplusByMineral = new Dictionary<int, double>();
		var totalSurplus = 0.0;
		foreach (var pair in stockByMineral)
		{
			var surplus = MassDriverTransferRules.ComputeSurplus(pair.Value.Amount, pair.Value.Reserve);
			if (surplus <= 0.0)
			{
				continue;
			}

			surplusByMineral[pair.Key] = surplus;
			totalSurplus += surplus;
		}

		if (totalSurplus <= 0.0)
		{
			return MassDriverPreview.Empty;
		}

		// One scale factor applies to every mineral, so transfers stay proportional to surplus;
		// surpluses of 300 and 100 with a scale of 0.5 give 150 and 50.
		var transferScale = MassDriverTransferRules.ComputeTransferScale(totalSurplus, throughput);
		var transferByMineral = new Dictionary<int, double>(surplusByMineral.Count);
		var totalTransfer = 0.0;
		foreach (var pair in surplusByMineral)
		{
			var transferAmount = pair.Value * transferScale;
			if (transferAmount <= 0.0)
			{
				continue;
			}

			transferByMineral[pair.Key] = transferAmount;
			totalTransfer += transferAmount;
		}

		return transferByMineral.Count == 0
			? MassDriverPreview.Empty
			: new MassDriverPreview(transferByMineral, totalTransfer);
	}

	/// <summary>
	/// Builds its own production breakdown from the counts passed in, independent of the rate
	/// ResolveAnnualMiningRate gives the main grid.
	/// </summary>
	private static void PopulateMiningModifiersGrid(
		DataGridDefinition grid,
		double mannedMineCount,
		double automatedMineCount,
		double conventionalIndustryCount,
		double mineProductionRate,
		in ColonyProductionModifiers modifiers,
		double orbitalMiningRate,
		int cmcCount = 0,
		int exCmcCount = 0)
	{
		grid.Rows ??= new List<Dictionary<string, object?>>();
		grid.Rows.Clear();

		// Any modifier that is zero or negative is treated as 1, so missing modifiers leave
		// production unchanged.
		var governorMiningBonus = GetModifierValue(modifiers.GovernorMiningBonus, 1.0f);
		var sectorMiningBonus = GetModifierValue(modifiers.SectorMiningBonus, 1.0f);
		var colonyEfficiency = GetModifierValue(modifiers.ColonyEfficiency, 1.0f);
		// Manned mines and conventional industry use all three modifiers; automated mines and
		// civilian complexes use only the governor bonus. With mine rate 10, governor 1.2, sector
		// 1.1 and efficiency 0.9, the total modifier is 1.188, so 50 manned mines give 594 and 20
		// automated mines give 240.
		var miningTotalModifier = governorMiningBonus * sectorMiningBonus * colonyEfficiency;
		var automatedMineGovernorModifier = governorMiningBonus;
		const double automatedMineSectorModifier = 1.0;
		const double automatedMineColonyEfficiencyModifier = 1.0;
		const double conventionalIndustryRateRatio = 0.15;
		// Conventional industry mines at 15% of the mine rate; at rate 10, 100 industry gives 100
		// × 1.5 × 1.188 = 178.2.
		var conventionalIndustryProductionRate = mineProductionRate * conventionalIndustryRateRatio;
		var mannedMinesProduction = mannedMineCount * mineProductionRate * miningTotalModifier;
		var automatedMinesProduction = automatedMineCount * mineProductionRate * automatedMineGovernorModifier;
		var conventionalIndustryProduction = conventionalIndustryCount * conventionalIndustryProductionRate *
			miningTotalModifier;
		// Orbital mining is added unmodified, which is why its row shows a modifier of 1.
		var totalProduction = mannedMinesProduction + automatedMinesProduction + conventionalIndustryProduction + orbitalMiningRate;

		// Each civilian complex produces ten times the base mine rate, scaled only by the governor
		// bonus.
		var cmcBaseRate = mineProductionRate * 10.0;
		var cmcMinesProduction = cmcCount * cmcBaseRate * automatedMineGovernorModifier;
		var exCmcMinesProduction = exCmcCount * cmcBaseRate * automatedMineGovernorModifier;
		totalProduction += cmcMinesProduction + exCmcMinesProduction;

		grid.Rows.Add(new Dictionary<string, object?>
		{
			["id"] = "manned_mines",
			["modifier"] = "Manned Mines",
			["amount"] = FormatCount(mannedMineCount),
			["production"] = FormatScalar(mineProductionRate),
			["governor"] = FormatScalar(governorMiningBonus),
			["sector"] = FormatScalar(sectorMiningBonus),
			["colony_eff"] = FormatScalar(colonyEfficiency),
			["total_mod"] = FormatScalar(miningTotalModifier),
			["total_prod"] = FormatAmount(mannedMinesProduction)
		});
		grid.Rows.Add(new Dictionary<string, object?>
		{
			["id"] = "automated_mines",
			["modifier"] = "Automated Mines",
			["amount"] = FormatCount(automatedMineCount),
			["production"] = FormatScalar(mineProductionRate),
			["governor"] = FormatScalar(governorMiningBonus),
			["sector"] = FormatScalar(automatedMineSectorModifier),
			["colony_eff"] = FormatScalar(automatedMineColonyEfficiencyModifier),
			["total_mod"] = FormatScalar(automatedMineGovernorModifier),
			["total_prod"] = FormatAmount(automatedMinesProduction)
		});
		grid.Rows.Add(new Dictionary<string, object?>
		{
			["id"] = "conventional_industry",
			["modifier"] = "Conventional Industry",
			["amount"] = FormatCount(conventionalIndustryCount),
			["production"] = FormatScalar(conventionalIndustryProductionRate),
			["governor"] = FormatScalar(governorMiningBonus),
			["sector"] = FormatScalar(sectorMiningBonus),
			["colony_eff"] = FormatScalar(colonyEfficiency),
			["total_mod"] = FormatScalar(miningTotalModifier),
			["total_prod"] = FormatAmount(conventionalIndustryProduction)
		});
		grid.Rows.Add(new Dictionary<string, object?>
		{
			["id"] = "orbital_mining",
			["modifier"] = "Orbital Mining",
			["amount"] = string.Empty,
			["production"] = string.Empty,
			["governor"] = string.Empty,
			["sector"] = string.Empty,
			["colony_eff"] = string.Empty,
			["total_mod"] = FormatScalar(1.0),
			["total_prod"] = FormatAmount(orbitalMiningRate)
		});
		// The complex rows appear only when their count is positive, although their production is
		// always included in the total above.
		if (cmcCount > 0)
		{
			grid.Rows.Add(new Dictionary<string, object?>
			{
				["id"] = "cmc_mines",
				["modifier"] = "Civilian Mining Complex",
				["amount"] = FormatCount(cmcCount),
				["production"] = FormatScalar(cmcBaseRate),
				["governor"] = "-",
				["sector"] = "-",
				["colony_eff"] = "-",
				["total_mod"] = FormatScalar(automatedMineGovernorModifier),
				["total_prod"] = FormatAmount(cmcMinesProduction)
			});
		}
		if (exCmcCount > 0)
		{
			grid.Rows.Add(new Dictionary<string, object?>
			{
				["id"] = "ex_cmc_mines",
				["modifier"] = "Ex-Civilian Mining Complex",
				["amount"] = FormatCount(exCmcCount),
				["production"] = FormatScalar(cmcBaseRate),
				["governor"] = "-",
				["sector"] = "-",
				["colony_eff"] = "-",
				["total_mod"] = FormatScalar(automatedMineGovernorModifier),
				["total_prod"] = FormatAmount(exCmcMinesProduction)
			});
		}

		// The total row fills only total_prod; every other column is blank.
		grid.Rows.Add(new Dictionary<string, object?>
		{
			["id"] = "mining_modifiers_total",
			["Classes"] = new[] { "ps-grid-row--category-header" },
			["modifier"] = "Total",
			["amount"] = string.Empty,
			["production"] = string.Empty,
			["governor"] = string.Empty,
			["sector"] = string.Empty,
			["colony_eff"] = string.Empty,
			["total_mod"] = string.Empty,
			["total_prod"] = FormatAmount(totalProduction)
		});
	}

	/// <summary>
	/// Uses the first available source: a positive MiningRate from the colony's production rates,
	/// then the capacity's stored total if rates have been computed, and otherwise a fresh
	/// calculation from capacity, race rates and modifiers.
	/// </summary>
	private static double ResolveAnnualMiningRate(
		IWorld world,
		IEntityRef colony,
		in ColonyIndustryCapacityComponent capacity)
	{
		var rates = ColonyProductionRates.FromEntity(colony);
		if (rates.MiningRate > 0.0f)
		{
			return rates.MiningRate;
		}

		if (MiningRateCalculator.HasComputedRates(in capacity))
		{
			return Math.Max(0.0, capacity.TotalMiningRate);
		}

		var modifiers = ColonyProductionModifiers.FromEntity(colony);
		var raceRates = RaceProductionRateResolver.GetRatesForColonyOrDefault(world, colony);
		return MiningRateCalculator.Calculate(world, colony, in capacity, in raceRates, in modifiers).TotalRate;
	}

	private static string FormatAmount(double value)
	{
		// Negative values show as "0". Math.Round rounds halves to even by default, and "N0" adds
		// invariant thousands separators, so 1,234,567.6 becomes "1,234,568".
		return ((long)Math.Round(Math.Max(0.0, value))).ToString("N0", CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// The ratio is supply over demand capped at 1 (300 of 400 gives 0.75, 500 of 400 gives 1). It
	/// is null when there is no demand, so no fill level is implied.
	/// </summary>
	private static Dictionary<string, object?> MakeSupplyBar(double supply, double demand)
	{
		var ratio = demand > 0.0
			? (double?)Math.Min(supply / demand, 1.0)
			: null;
		return new Dictionary<string, object?>
		{
			["value"] = FormatAmount(supply),
			["ratio"] = ratio
		};
	}

	internal static string FormatSignedAmount(double value, double amount, double lastAmount)
	{
		// The cell is blank only when both the current and last amounts are essentially zero;
		// otherwise an unchanged amount shows "0".
		if (Math.Abs(amount) < 1e-6 && Math.Abs(lastAmount) < 1e-6)
		{
			return string.Empty;
		}

		// Positive values get an explicit plus sign: 12.4 gives "+12" and -1,500 gives "-1,500",
		// while -0.4 rounds to zero and shows "0".
		var rounded = (long)Math.Round(value);
		if (rounded > 0)
		{
			return "+" + rounded.ToString("N0", CultureInfo.InvariantCulture);
		}

		return rounded < 0
			? rounded.ToString("N0", CultureInfo.InvariantCulture)
			: "0";
	}

	private static string FormatScalar(double value)
	{
		// Negatives show as 0 and at most two decimals are kept, so 1.188 becomes "1.19".
		return Math.Max(0.0, value).ToString("0.##", CultureInfo.InvariantCulture);
	}

	private static string FormatTransferAmount(double value)
	{
		return value > 0.0 ? FormatAmount(value) : string.Empty;
	}

	private static string FormatOptionalAmount(double value)
	{
		return value > 0.0 ? FormatAmount(value) : string.Empty;
	}

	/// <summary>
	/// Whole numbers within 1e-6 show without decimals ("1,200"); fractional counts keep up to two
	/// decimals, e.g. "12.5".
	/// </summary>
	private static string FormatCount(double value)
	{
		var safe = Math.Max(0.0, value);
		return Math.Abs(safe - Math.Round(safe)) < 1e-6
			? ((long)Math.Round(safe)).ToString("N0", CultureInfo.InvariantCulture)
			: safe.ToString("0.##", CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// The controls row is shown only when the colony has at least one civilian or ex-civilian
	/// complex.
	/// </summary>
	private static void UpdateCmcControls(WidgetDefinition root, int totalCmcCount, bool isPurchaseMode)
	{
		var cmcRow = WidgetUtils.FindById(root, "cmc_controls_row");
		if (cmcRow != null)
		{
			cmcRow.IsVisible = totalCmcCount > 0;
		}

		if (WidgetUtils.FindById(root, "radio_civilian_mining_mode") is RadioGroupDefinition modeGroup)
		{
			modeGroup.SelectedValue = isPurchaseMode ? "purchase" : "tax";
		}

		// The annual figure is 250 per complex in purchase mode and 125 per complex in tax mode,
		// so 3 complexes give 750 or 375. With no complexes the label text is left unchanged.
		if (WidgetUtils.FindById(root, "label_cmc_annual_amount") is LabelDefinition cmcLabel && totalCmcCount > 0)
		{
			var perUnitCost = isPurchaseMode
				? totalCmcCount * 250.0
				: totalCmcCount * 125.0;
			var modeText = isPurchaseMode ? "Annual Purchase Cost: " : "Annual Tax Amount: ";
			cmcLabel.Text = modeText + FormatAmount(perUnitCost);
		}
	}

	private static double GetModifierValue(float value, float defaultValue)
	{
		return value > 0f ? value : defaultValue;
	}

	/// <summary>
	/// Checks run in order and the first match wins. Usage above deposit plus stockpile, or an
	/// exhausted deposit that once had ore, is danger. Usage above stockpile plus production, or a
	/// deposit below 5% of its original amount, is a warning. For example, quantity 5,000,
	/// stockpile 100, production 200 and usage 400 give a warning because 400 exceeds 300.
	/// </summary>
	internal static string? ResolveMineralRowClass(
		double originalQuantity,
		double quantity,
		double stockpile,
		double productionPerYear,
		double projectedUsage)
	{
		if (projectedUsage > quantity + stockpile)
		{
			return "ps-text-danger";
		}

		if (originalQuantity > 0.0 && quantity <= 0.0)
		{
			return "ps-text-danger";
		}

		if (projectedUsage > stockpile + productionPerYear)
		{
			return "ps-text-warning";
		}

		return originalQuantity > 0.0 && quantity / originalQuantity < DepletionWarningThreshold
			? "ps-text-warning"
			: null;
	}
}

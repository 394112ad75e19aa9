using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features._Shared;
using Torlavan4X.Core.Features.Economy.Components;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Mining.Components;

namespace Torlavan4X.Core.Features.Economy.Systems;

/// <summary>
/// Runs early in the simulation phase to compute race wealth from living population buildings.
/// Daily fractions are accrued into WealthComponent.Balance; history snapshots are recorded per day.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.PreSimulation)]
[RunOrder(-200)]
public sealed class WealthGenerationSystem : ISystem
{
	// Wealth generation constants.
	internal const double SecondsPerYear = 31_536_000.0;
	/// <summary>
	/// Day index is the ledger timestamp divided by this, so a new day begins every 86,400 seconds
	/// of timestamp.
	/// </summary>
	internal const long SecondsPerDay = 86_400L;
	internal const double MinimumEconomicProdModifier = 0.01;
	internal const double WorkersPerFactory = 0.05;
	internal const double WorkersPerMine = 0.05;
	internal const double WorkersPerResearchLab = 1.0;
	internal const double WorkersPerFinancialCentre = 0.05;
	internal const double WorkersPerConventionalIndustry = 0.0;
	internal const double WorkersPerGroundForceConstructionComplex = 1.0;
	internal const double FinancialCentreProductionValue = 0.25;
	internal const double CmcTaxPerYear = 125.0;
	internal const double CmcPurchasePerYear = 250.0;
	// Default simulation starting date (1 Jan 2050).
	private static readonly DateTime DefaultSimulationDate = new(2050, 1, 1);

	/// <summary>
	/// Per-race running totals for one tick: the Annual fields are full-year rates, the Generated
	/// fields are amounts scaled by the tick's fraction of a year.
	/// </summary>
	private sealed class RaceAccumulator
	{
		public double WorkerTaxAnnual;
		public double FinancialCentreAnnual;
		public double WorkerTaxGenerated;
		public double FinancialCentreGenerated;
		public double CmcTaxGenerated;
		public double CmcPurchaseGenerated;
	}

	/// <summary>
	/// Execute the fixed-step simulation update for this system.
	/// </summary>
	/// <param name="world">The ECS world containing all entities, archetypes and components.</param>
	/// <param name="time">The current game time information for this frame.</param>
	public void Update(IWorld world, GameTime time)
	{
		if (time.DeltaTime <= 0)
		{
			return;
		}

		// Resolve or create the singleton game-time entity once per tick.
		IEntityRef? gameTimeEntity = GetOrCreateGameTimeEntity(world);
		if (gameTimeEntity == null)
		{
			return;
		}

		// Converts per-year rates to this tick's share; a 1-day tick yields about 0.00274 of each
		// annual figure.
		double timeFraction = time.DeltaTime / SecondsPerYear;
		long timestamp = WealthLedger.ToTimestamp(time.TotalTime);
		long currentDay = timestamp / SecondsPerDay;
		var byRace = new Dictionary<EntityId, RaceAccumulator>();

		// Colony worker taxes and Financial Center income.
		world.ForEach((EntityId colonyId,
			ref ColonyComponent colony,
			ref PopulationComponent population,
			ref ColonyIndustryCapacityComponent capacity) =>
		{
			if (!PopulationStatus.HasPopulation(in population))
			{
				return;
			}

			EntityId raceId = WealthEntityResolver.Normalize(colony.OwnerRaceId);
			if (raceId == EntityId.Invalid)
			{
				return;
			}

			RaceAccumulator acc = GetOrAdd(byRace, raceId);
			IEntityRef? wealthEntity = WealthEntityResolver.FindForRace(world, raceId);
			double wealthCreationRate = wealthEntity != null && wealthEntity.Has<WealthComponent>()
				? wealthEntity.Get<WealthComponent>().WealthCreationRate
				: 100.0;
			// A non-positive rate falls back to 100, the same value used when the race has no
			// wealth component.
			if (wealthCreationRate <= 0)
			{
				wealthCreationRate = 100.0;
			}

			double annualWorkerTax = ComputeAnnualWorkerTax(capacity, wealthCreationRate);
			double annualFinancialIncome = ComputeAnnualFinancialCentreIncome(capacity, wealthCreationRate);

			// Apply industry multiplier (wealth bonus)
			IEntityRef? colonyEntity = world.GetEntity(colonyId);
			double wealthMultiplier = ColonyProductionModifiers.FromEntity(colonyEntity).GetWealthMultiplier();
			annualWorkerTax *= wealthMultiplier;
			annualFinancialIncome *= wealthMultiplier;

			acc.WorkerTaxAnnual += annualWorkerTax;
			acc.FinancialCentreAnnual += annualFinancialIncome;
			acc.WorkerTaxGenerated += annualWorkerTax * timeFraction;
			acc.FinancialCentreGenerated += annualFinancialIncome * timeFraction;
		});

		// Civilian mining complexes: tax income or mineral purchase expense.
		world.ForEach((EntityId colonyId,
			ref ColonyComponent colony,
			ref PopulationComponent population,
			ref ColonyIndustryCapacityComponent capacity) =>
		{
			if (!PopulationStatus.HasPopulation(in population))
			{
				return;
			}

			int cmcCount = capacity.CivilianMiningComplexCount;
			if (cmcCount <= 0)
			{
				return;
			}

			EntityId raceId = WealthEntityResolver.Normalize(colony.OwnerRaceId);
			if (raceId == EntityId.Invalid)
			{
				return;
			}

			IEntityRef? colonyEntity = world.GetEntity(colonyId);
			// Each colony either earns tax from its civilian mining complexes or pays for their
			// minerals, never both.
			bool purchaseMode = colonyEntity != null && colonyEntity.Has<CivilianMiningPurchaseMode>();

			RaceAccumulator acc = GetOrAdd(byRace, raceId);
			if (purchaseMode)
			{
				acc.CmcPurchaseGenerated += cmcCount * CmcPurchasePerYear * timeFraction;
			}
			else
			{
				// Five complexes over a full year earn 5 × 125 = 625; in purchase mode they cost 5
				// × 250 = 1,250.
				acc.CmcTaxGenerated += cmcCount * CmcTaxPerYear * timeFraction;
			}
		});

		foreach ((EntityId raceId, RaceAccumulator acc) in byRace)
		{
			// EnsureForRace is used here, unlike FindForRace above, so a race that earned anything
			// this tick gets a wealth entity.
			IEntityRef? wealthEntity = WealthEntityResolver.EnsureForRace(world, raceId);
			if (wealthEntity == null)
			{
				continue;
			}

			ref WealthComponent wealth = ref wealthEntity.Get<WealthComponent>();
			if (wealth.WealthCreationRate <= 0)
			{
				wealth.WealthCreationRate = 100.0;
			}

			// Snapshot balance at start of the tick to compute net expense after generation.
			wealth.BalanceSnapshot = wealth.Balance;
			wealthEntity.Set(wealth);

			// Route all generated wealth through the ledger so annual totals,
			// cap, and history are coherent.
			if (acc.WorkerTaxGenerated > 0)
			{
				WealthLedger.ApplyIncome(
					wealthEntity,
					WealthUseCategory.WorkerTaxes,
					acc.WorkerTaxGenerated,
					timestamp);
			}

			if (acc.FinancialCentreGenerated > 0)
			{
				WealthLedger.ApplyIncome(
					wealthEntity,
					WealthUseCategory.FinancialCentres,
					acc.FinancialCentreGenerated,
					timestamp);
			}

			if (acc.CmcTaxGenerated > 0)
			{
				WealthLedger.ApplyIncome(
					wealthEntity,
					WealthUseCategory.TaxOnCivilianMining,
					acc.CmcTaxGenerated,
					timestamp);
			}

			if (acc.CmcPurchaseGenerated > 0)
			{
				WealthLedger.ApplyExpense(
					wealthEntity,
					WealthUseCategory.PurchaseOfCivilianMinerals,
					acc.CmcPurchaseGenerated,
					timestamp);
			}

			// Economic Production modifier from balance and annual income (Aurora-style).
			wealth = ref wealthEntity.Get<WealthComponent>();
			// Civilian mining amounts are not part of annual income, so they do not raise the
			// balance cap.
			double annualIncome = acc.WorkerTaxAnnual + acc.FinancialCentreAnnual;
			wealth.AnnualIncome = annualIncome;
			double maxBalance = annualIncome * 2.0;
			// The balance is capped at two years of income. With annual income 0 any positive
			// balance is cut to 0.
			if (wealth.Balance > maxBalance)
			{
				wealth.Balance = maxBalance;
			}

			wealth.EconomicProdModifier = ComputeEconomicProdModifier(
				wealth.Balance,
				annualIncome);

			// Net expense so AnnualIncome - AnnualExpense matches
			// Balance − BalanceSnapshot after each tick.
			double growth = wealth.Balance - wealth.BalanceSnapshot;
			double growthPerYear = timeFraction > 0 ? growth / timeFraction : 0.0;
			// Income 1,000 per year with growth equal to 800 per year gives an expense of 200;
			// clamped at 0 when growth exceeds income.
			wealth.AnnualExpense = Math.Max(0.0, annualIncome - growthPerYear);
			wealthEntity.Set(wealth);

			// Record snapshots each day boundary (daily snapshot + monthly + yearly aggregation).
			ref WealthHistory history = ref wealthEntity.Get<WealthHistory>();
			// At most one snapshot per day, and only on the first tick whose day index exceeds the
			// stored one.
			if (currentDay > history.LastSnapshotDay)
			{
				WealthLedger.RecordSnapshot(wealthEntity, timestamp);
				// Preserve LastSnapshotDay in component
				history = ref wealthEntity.Get<WealthHistory>();
				history.LastSnapshotDay = currentDay;
				wealthEntity.Set(history);
			}
		}
	}

	private static RaceAccumulator GetOrAdd(Dictionary<EntityId, RaceAccumulator> dict, EntityId raceId)
	{
		if (!dict.TryGetValue(raceId, out RaceAccumulator? acc))
		{
			acc = new RaceAccumulator();
			dict[raceId] = acc;
		}

		return acc;
	}

	/// <summary>
	/// Annual worker tax before time scaling: sum(count × workers per building) × BaseWealthCreationRate.
	/// </summary>
	internal static double ComputeAnnualWorkerTax(
		ColonyIndustryCapacityComponent capacity,
		double wealthCreationRate)
	{
		// Negative building counts count as zero. Ten factories and two research labs: 10 × 0.05 +
		// 2 × 1.0 = 2.5 workers, times rate 100 gives 250 per year.
		double industryWorkers = Math.Max(0, capacity.FactoryCount) * WorkersPerFactory
			+ Math.Max(0, capacity.MineCount) * WorkersPerMine
			+ Math.Max(0, capacity.ResearchLabCount) * WorkersPerResearchLab
			+ Math.Max(0, capacity.FinancialCentreCount) * WorkersPerFinancialCentre
			+ Math.Max(0, capacity.GroundForceConstructionComplexCount) * WorkersPerGroundForceConstructionComplex
			+ Math.Max(0, capacity.OrdnanceFactoryCount) * WorkersPerFactory
			+ Math.Max(0, capacity.FighterFactoryCount) * WorkersPerFactory
			+ Math.Max(0, capacity.FuelRefineryCount) * WorkersPerFactory
			+ Math.Max(0, capacity.MaintenanceFacilityCount) * WorkersPerFactory;

		double rate = Math.Max(0.0, wealthCreationRate);
		return industryWorkers * rate;
	}

	/// <summary>
	/// Annual Financial Center income: FinancialProductionValue × BaseWealthCreationRate.
	/// </summary>
	internal static double ComputeAnnualFinancialCentreIncome(
		ColonyIndustryCapacityComponent capacity,
		double wealthCreationRate)
	{
		double financialProductionValue = IndustryCapacityCalculator.ComputeFinancialProductionValue(
			in capacity,
			FinancialCentreProductionValue);
		double rate = Math.Max(0.0, wealthCreationRate);
		return financialProductionValue * rate;
	}

	/// <summary>
	/// Aurora economic production factor derived from shortfall ratio (Balance / AnnualIncome).
	/// 1.0 at zero or positive balance; falls with debt to a minimum of 0.01 at one year of income or more.
	/// </summary>
	internal static double ComputeEconomicProdModifier(double balance, double annualIncome)
	{
		if (balance >= 0)
		{
			return 1.0;
		}

		// Any debt with no income gives the minimum modifier.
		if (annualIncome <= 0)
		{
			return MinimumEconomicProdModifier;
		}

		// Shortfall 0 → 1.0; shortfall of one year's income or more → minimum.
		double shortfall = Math.Abs(balance) / annualIncome;
		// Balance −300 with income 1,000 gives 1 − 0.3 = 0.7; debt of 1,000 or more gives 0.01.
		return Math.Max(MinimumEconomicProdModifier, 1.0 - shortfall);
	}

	/// <summary>
	/// Returns the canonical singleton game-time entity (the one with the lowest id),
	/// creating one if none exists.
	/// </summary>
	internal static IEntityRef? GetOrCreateGameTimeEntity(IWorld world)
	{
		EntityId gameTimeEntityId = EntityId.Invalid;
		world.ForEach((EntityId id, ref GameTimeComponent _) =>
		{
			// Picking the lowest id keeps the choice stable when several game-time entities exist.
			if (gameTimeEntityId == EntityId.Invalid || id.Id < gameTimeEntityId.Id)
			{
				gameTimeEntityId = id;
			}
		});

		if (gameTimeEntityId != EntityId.Invalid)
		{
			return world.GetEntity(gameTimeEntityId);
		}

		// The new entity starts at the simulation start date with total time 0.
		IEntityRef newGameTime = world.CreateEntity();
		newGameTime.Set(new GameTimeComponent
		{
			TotalTime = 0.0,
			SpeedFactor = 0.0,
			Ticks = GameTimeHelper.GetSimulationStartDate(world).Ticks
		});
		return newGameTime;
	}
}

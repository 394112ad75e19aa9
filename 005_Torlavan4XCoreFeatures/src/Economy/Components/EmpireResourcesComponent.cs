using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.Economy;

namespace Torlavan4X.Core.Features.Economy.Components;

/// <summary>
/// Public component attached to every race entity. Holds the empire-wide mineral stockpile,
/// cached population totals, and annual minerals production/usage snapshot for UI tags.
/// The mineral amounts mirror the singleton ResourceComponent but are scoped per race so
/// multiple sovereign races can each own their own stockpile.
/// </summary>
[ModComponent("torlavan4x.core.empire_resources")]
public struct EmpireResourcesComponent : IComponent
{
	/// <summary>Authoritative mineral count. Keep in sync with <see cref="ResourceComponent.MineralCount"/>.</summary>
	public const int MineralCount = 11;

	/// <summary>
	/// Entity id of the owning race.
	/// </summary>
	public EntityId OwnerRaceId;

	// Named stockpile fields — handles 0-10 in canonical mineral order.
	public double Duranium;
	/// <summary>
	/// Field order follows handles 0 to 10 used by GetAmount and SetAmount; reordering changes
	/// which mineral each handle addresses.
	/// </summary>
	public double Neutronium;
	public double Corbomite;
	public double Tritanium;
	public double Boronide;
	public double Mercassium;
	public double Vendarite;
	public double Sorium;
	public double Uridium;
	public double Corundium;
	public double Gallicite;

	/// <summary>Cached sum of population across all of this race's colonies.</summary>
	public double TotalPopulation;

	/// <summary>Cached annual population increase (base growth + population modifier).</summary>
	public double AnnualPopulationGrowth;

	// Per-handle production (annual) — cached for UI tags.
	public double Production0;
	/// <summary>
	/// Production0 to Production10 use the same handle order as the stockpile fields.
	/// </summary>
	public double Production1;
	public double Production2;
	public double Production3;
	public double Production4;
	public double Production5;
	public double Production6;
	public double Production7;
	public double Production8;
	public double Production9;
	public double Production10;

	// Per-handle usage (annual).
	public double Usage0;
	/// <summary>
	/// Usage0 to Usage10 use the same handle order as the stockpile fields.
	/// </summary>
	public double Usage1;
	public double Usage2;
	public double Usage3;
	public double Usage4;
	public double Usage5;
	public double Usage6;
	public double Usage7;
	public double Usage8;
	public double Usage9;
	public double Usage10;

	/// <summary>Formatted comma-separated minerals line (du:nt:cb:tr:bo:mc:vn:so:ur:co:ga).</summary>
	public string FormattedResources => $"du:{(long)Duranium},nt:{(long)Neutronium},cb:{(long)Corbomite},tr:{(long)Tritanium},bo:{(long)Boronide},mc:{(long)Mercassium},vn:{(long)Vendarite},so:{(long)Sorium},ur:{(long)Uridium},co:{(long)Corundium},ga:{(long)Gallicite}";

	/// <summary>
	/// Values are truncated toward zero rather than rounded, so 2.9 shows as 2 and −2.9 as −2.
	/// </summary>
	public string FormattedMineralProduction => $"du:{FmtAnnual(Production0)},nt:{FmtAnnual(Production1)},cb:{FmtAnnual(Production2)},tr:{FmtAnnual(Production3)},bo:{FmtAnnual(Production4)},mc:{FmtAnnual(Production5)},vn:{FmtAnnual(Production6)},so:{FmtAnnual(Production7)},ur:{FmtAnnual(Production8)},co:{FmtAnnual(Production9)},ga:{FmtAnnual(Production10)}";

	public string FormattedMineralUsage => $"du:{FmtAnnual(Usage0)},nt:{FmtAnnual(Usage1)},cb:{FmtAnnual(Usage2)},tr:{FmtAnnual(Usage3)},bo:{FmtAnnual(Usage4)},mc:{FmtAnnual(Usage5)},vn:{FmtAnnual(Usage6)},so:{FmtAnnual(Usage7)},ur:{FmtAnnual(Usage8)},co:{FmtAnnual(Usage9)},ga:{FmtAnnual(Usage10)}";

	/// <summary>
	/// Unlike the mineral lines, population goes through PopulationFormatter rather than a plain
	/// integer cast.
	/// </summary>
	public string FormattedPopulation => PopulationFormatter.Format(TotalPopulation);

	/// <summary>Signed annual population change as a plain integer.</summary>
	public string FormattedPopulationGrowth => ((long)AnnualPopulationGrowth).ToString();

	/// <summary>
	/// Casting to long truncates the fraction; values beyond the long range do not produce a
	/// meaningful result.
	/// </summary>
	private static long FmtAnnual(double annual) => (long)annual;

	// Generic Get/Set for ResourceComponent to EmpireResources bridge
	public double GetAmount(int handle)
	{
		// Handles outside 0 to 10 read as 0 rather than throwing.
		return handle switch
		{
			0 => Duranium,
			1 => Neutronium,
			2 => Corbomite,
			3 => Tritanium,
			4 => Boronide,
			5 => Mercassium,
			6 => Vendarite,
			7 => Sorium,
			8 => Uridium,
			9 => Corundium,
			10 => Gallicite,
			_ => 0.0
		};
	}

	/// <summary>
	/// Handles outside 0 to 10 are ignored without error.
	/// </summary>
	public void SetAmount(int handle, double value)
	{
		switch (handle)
		{
			case 0: Duranium = value; break;
			case 1: Neutronium = value; break;
			case 2: Corbomite = value; break;
			case 3: Tritanium = value; break;
			case 4: Boronide = value; break;
			case 5: Mercassium = value; break;
			case 6: Vendarite = value; break;
			case 7: Sorium = value; break;
			case 8: Uridium = value; break;
			case 9: Corundium = value; break;
			case 10: Gallicite = value; break;
		}
	}

	/// <summary>
	/// Handles outside 0 to 10 read as 0.
	/// </summary>
	public double GetProduction(int handle)
	{
		return handle switch
		{
			0 => Production0,
			1 => Production1,
			2 => Production2,
			3 => Production3,
			4 => Production4,
			5 => Production5,
			6 => Production6,
			7 => Production7,
			8 => Production8,
			9 => Production9,
			10 => Production10,
			_ => 0.0
		};
	}

	/// <summary>
	/// Handles outside 0 to 10 are ignored.
	/// </summary>
	public void SetProduction(int handle, double value)
	{
		switch (handle)
		{
			case 0: Production0 = value; break;
			case 1: Production1 = value; break;
			case 2: Production2 = value; break;
			case 3: Production3 = value; break;
			case 4: Production4 = value; break;
			case 5: Production5 = value; break;
			case 6: Production6 = value; break;
			case 7: Production7 = value; break;
			case 8: Production8 = value; break;
			case 9: Production9 = value; break;
			case 10: Production10 = value; break;
		}
	}

	/// <summary>
	/// Handles outside 0 to 10 read as 0.
	/// </summary>
	public double GetUsage(int handle)
	{
		return handle switch
		{
			0 => Usage0,
			1 => Usage1,
			2 => Usage2,
			3 => Usage3,
			4 => Usage4,
			5 => Usage5,
			6 => Usage6,
			7 => Usage7,
			8 => Usage8,
			9 => Usage9,
			10 => Usage10,
			_ => 0.0
		};
	}

	/// <summary>
	/// Handles outside 0 to 10 are ignored.
	/// </summary>
	public void SetUsage(int handle, double value)
	{
		switch (handle)
		{
			case 0: Usage0 = value; break;
			case 1: Usage1 = value; break;
			case 2: Usage2 = value; break;
			case 3: Usage3 = value; break;
			case 4: Usage4 = value; break;
			case 5: Usage5 = value; break;
			case 6: Usage6 = value; break;
			case 7: Usage7 = value; break;
			case 8: Usage8 = value; break;
			case 9: Usage9 = value; break;
			case 10: Usage10 = value; break;
		}
	}
}

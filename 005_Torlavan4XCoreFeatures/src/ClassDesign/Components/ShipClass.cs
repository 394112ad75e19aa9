using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.ClassDesign.Components;

/// <summary>
/// A ship class (design) entity: its hull, armour, role flags, crew and naming settings and the
/// priorities its ships use. Derived performance is kept apart in ShipClassStats, costs in
/// ClassBuildCost, and the components in ClassComponent entities that point at the class.
/// </summary>
[ModComponent("torlavan4x.core.ship_class")]
public struct ShipClass : IComponent
{
	public FixedString128 ClassName;
	public EntityId OwnerRaceId;
	public long HullDescriptionId;
	/// <summary>Total size in hull spaces (HS), armour included.</summary>
	public double TotalSize;
	/// <summary>Role index 0..27 used for the class's main function.</summary>
	public int MainFunction;
	/// <summary>Number of ships built so far, used to number new ships.</summary>
	public int TotalBuilt;

	// --- Armour ---

	public double ArmourThickness;
	public double ArmourWidth;
	public FixedString128 ArmourTechId;
	public bool NoArmour;

	// --- Role flags ---

	public bool Commercial;
	public bool FighterClass;
	public bool StationClass;
	public bool Tanker;
	public bool Collier;
	public bool SupplyShip;
	public bool Obsolete;
	/// <summary>A locked class may no longer be edited (unlocking needs Spacemaster Mode).</summary>
	public bool Locked;
	public bool UseAlienTech;

	// --- Crew ---

	/// <summary>Planned deployment time in months.</summary>
	public double PlannedDeployment;
	public double CrewDesignEfficiency;
	public bool SeniorCO;
	public bool NoOfficers;
	public bool Conscript;

	// --- Naming ---

	public int NameThemeHandle;
	public FixedString32 Prefix;
	public FixedString32 Suffix;
	public bool HullNumbers;
	public bool RandomShipNameFromTheme;

	// --- Priorities and reserves ---

	public int CommanderPriority;
	public int PDProtectionPriority;
	public int MaintPriority;
	public int RefuelPriority;
	public int ResupplyPriority;
	public int MinimumFuel;
	public int MinimumSupplies;

	/// <summary>Raw id of the class of the mothership these ships are carried by, or 0.</summary>
	public long MothershipClassEntityId;
}

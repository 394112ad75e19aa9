using System.Collections.Generic;
using System.Linq;

namespace Torlavan4X.Core.Features.Industry.Data;

/// <summary>
/// Display name and cargo size of each installation type. Sizes are in cargo points: one
/// standard cargo hold carries 25,000, which a typical installation fills; infrastructure takes a
/// tenth of that and the large facilities fifty holds. Installations built into the colony itself
/// (academies, spaceports, stations, headquarters, conventional industry) have no size and cannot
/// be carried.
/// </summary>
public static class InstallationCargoPointRegistry
{
    private const int StandardHold = 25_000;

    private static readonly Dictionary<InstallationType, (string Name, int CargoPoints)> Entries = new()
    {
        [InstallationType.Mine] = ("Mine", StandardHold),
        [InstallationType.ConstructionFactory] = ("Construction Factory", StandardHold),
        [InstallationType.MilitaryAcademy] = ("Military Academy", 0),
        [InstallationType.ResearchFacility] = ("Research Facility", 50 * StandardHold),
        [InstallationType.FinancialCentre] = ("Financial Centre", StandardHold),
        [InstallationType.OrdnanceFactory] = ("Ordnance Factory", StandardHold),
        [InstallationType.FighterFactory] = ("Fighter Factory", StandardHold),
        [InstallationType.FuelRefinery] = ("Fuel Refinery", StandardHold),
        [InstallationType.MaintenanceFacility] = ("Maintenance Facility", StandardHold),
        [InstallationType.AutomatedMine] = ("Automated Mine", StandardHold),
        [InstallationType.Infrastructure] = ("Infrastructure", StandardHold / 10),
        [InstallationType.ConventionalIndustry] = ("Conventional Industry", 0),
        [InstallationType.Spaceport] = ("Spaceport", 0),
        [InstallationType.CargoShuttleStation] = ("Cargo Shuttle Station", 0),
        [InstallationType.OrdnanceTransferStation] = ("Ordnance Transfer Station", 0),
        [InstallationType.MassDriver] = ("Mass Driver", StandardHold),
        [InstallationType.Terraforming] = ("Terraforming Installation", StandardHold),
        [InstallationType.GroundForceConstructionComplex] = ("Ground Force Construction Complex", 50 * StandardHold),
        [InstallationType.SectorCommand] = ("Sector Command", 0),
        [InstallationType.NavalHeadquarters] = ("Naval Headquarters", 0),
        [InstallationType.DeepSpaceTrackingStation] = ("Deep Space Tracking Station", StandardHold),
        [InstallationType.GeneticModificationCentre] = ("Genetic Modification Centre", 50 * StandardHold),
        [InstallationType.CivilianMiningComplex] = ("Civilian Mining Complex", 0),
        [InstallationType.ExCivilianMiningComplex] = ("Ex-Civilian Mining Complex", StandardHold),
        [InstallationType.RefuellingStation] = ("Refuelling Station", StandardHold),
        [InstallationType.Clarketech] = ("Clarketech", 0),
    };

    // Enum order, so callers that take types greedily get a stable order.
    private static readonly InstallationType[] TransportableTypes = Entries
        .Where(entry => entry.Value.CargoPoints > 0)
        .Select(entry => entry.Key)
        .OrderBy(type => (int)type)
        .ToArray();

    /// <summary>
    /// Cargo points one installation of the type takes; 0 for types that cannot be carried.
    /// </summary>
    public static int GetCargoPoints(InstallationType type) =>
        Entries.TryGetValue(type, out var entry) ? entry.CargoPoints : 0;

    public static string GetDisplayName(InstallationType type) =>
        Entries.TryGetValue(type, out var entry) ? entry.Name : type.ToString();

    public static IReadOnlyList<InstallationType> GetTransportableTypes() => TransportableTypes;

    public static bool IsTransportable(InstallationType type) => GetCargoPoints(type) > 0;
}

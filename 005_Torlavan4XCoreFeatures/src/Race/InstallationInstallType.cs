/*
 * Installation kinds for race install settings, serialized in JSON by name. Their numeric order
 * differs from InstallationType, so casting one enum to the other maps to the wrong member.
 */
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Race;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum InstallationInstallType
{
    ResearchFacility,
    MilitaryAcademy,
    ConstructionFactory,
    Mine,
    FuelRefinery,
    OrdnanceFactory,
    FinancialCentre,
    AutomatedMine,
    FighterFactory,
    MaintenanceFacility,
    Infrastructure,
    ConventionalIndustry,
    Spaceport,
    RefuellingStation,
    OrdnanceTransferStation,
    CargoShuttleStation,
    MassDriver,
    NavalHeadquarters,
    DeepSpaceTrackingStation,
    GroundForceConstructionComplex
}

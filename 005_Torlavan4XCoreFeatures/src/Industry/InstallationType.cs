/*
 * Defines two enums that JSON stores by name: installation building types with explicit values 0
 * to 26, and production categories for industry queue items with values 0 to 6. Because JSON keeps
 * the names and not the numbers, renaming a member breaks saved data, while the explicit values
 * keep numeric use stable if members are reordered.
 */
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Industry;

/// <summary>
/// Building types for colony installations.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum InstallationType
{
    /// <summary>
    /// None is 0, which is the default of an unset field.
    /// </summary>
    None = 0,
    Mine = 1,
    ConstructionFactory = 2,
    MilitaryAcademy = 3,
    ResearchFacility = 4,
    FinancialCentre = 5,
    OrdnanceFactory = 6,
    FighterFactory = 7,
    FuelRefinery = 8,
    MaintenanceFacility = 9,
    AutomatedMine = 10,
    Infrastructure = 11,
    ConventionalIndustry = 12,
    Spaceport = 13,
    CargoShuttleStation = 14,
    OrdnanceTransferStation = 15,
    MassDriver = 16,
    Terraforming = 17,
    GroundForceConstructionComplex = 18,
    SectorCommand = 19,
    NavalHeadquarters = 20,
    DeepSpaceTrackingStation = 21,
    GeneticModificationCentre = 22,
    CivilianMiningComplex = 23,
    ExCivilianMiningComplex = 24,
    RefuellingStation = 25,
    Clarketech = 26,
}

/// <summary>
/// Production category for queue items.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ProductionCategory
{
    Construction = 0,
    Ordnance = 1,
    Fighter = 2,
    Refinery = 3,
    Maintenance = 4,
    Conversion = 5,    // Ship retooling (class/component conversion)
    GroundTraining = 6, // Ground-unit training on a colony
}

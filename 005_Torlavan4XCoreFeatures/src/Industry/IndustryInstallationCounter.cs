/*
 * Keeps a colony's per-type installation counts in step with finished production.
 * ApplyCompletedUnits takes a template and a number of finished units. When the template names
 * both a conversion source and a target, it moves units from one count to the other; otherwise it
 * adds them to the single type the template resolves to. GetInstallationCount and
 * AddInstallationCount map each InstallationType to its counter field on the capacity component
 * passed by ref, so writes land in the caller's component. Writes are clamped at zero, and types
 * with no counter field read as zero and are ignored on write.
 */
namespace Torlavan4X.Core.Features.Industry;

using Torlavan4X.Core.Features.Industry.Components;

public static class IndustryInstallationCounter
{
    /// <summary>
    /// These ids are used only when a template has no explicit InstallationType. Each type is
    /// matched in both its colon-namespaced and dotted spelling, ignoring case, and just six types
    /// have such a fallback.
    /// </summary>
    private const string MineTemplateIdLegacy = "p4x.construction.mine";
    private const string MineTemplateIdCanonical = "p4x:construction.mine";
    private const string FactoryTemplateIdLegacy = "p4x.construction.factory";
    private const string FactoryTemplateIdCanonical = "p4x:construction.factory";
    private const string AcademyTemplateIdLegacy = "p4x.construction.academy";
    private const string AcademyTemplateIdCanonical = "p4x:construction.academy";
    private const string ResearchFacilityTemplateIdLegacy = "p4x.construction.research_facility";
    private const string ResearchFacilityTemplateIdCanonical = "p4x:construction.research_facility";
    private const string FinancialCentreTemplateIdLegacy = "p4x.construction.financial_centre";
    private const string FinancialCentreTemplateIdCanonical = "p4x:construction.financial_centre";
    private const string GroundForceConstructionComplexTemplateIdLegacy = "p4x.construction.ground_force_construction_complex";
    private const string GroundForceConstructionComplexTemplateIdCanonical = "p4x:construction.ground_force_construction_complex";

    /// <summary>
    /// Zero or negative completed counts change nothing. Conversion takes precedence over
    /// InstallationType, and a template resolving to None reaches the default branch of
    /// AddInstallationCount, so it finishes without being counted.
    /// </summary>
    public static void ApplyCompletedUnits(ref ColonyIndustryCapacityComponent capacity, IndustryTemplateDefinition template, int completed)
    {
        if (completed <= 0)
        {
            return;
        }

        // Both ends must be set for a conversion; a template with only one of them falls through
        // to the ordinary add path below.
        if (template.ConversionSource != InstallationType.None && template.ConversionTarget != InstallationType.None)
        {
            ApplyConversionCompletedUnits(ref capacity, template, completed);
            return;
        }

        // The resolved type may be None for an unrecognised template, which AddInstallationCount
        // silently ignores.
        InstallationType installationType = ResolveInstallationType(template);

        AddInstallationCount(ref capacity, installationType, completed);
    }

    /// <summary>
    /// None and any type without a counter field return 0. This is what makes
    /// IndustryTemplateAvailability treat such a conversion source as empty.
    /// </summary>
    public static int GetInstallationCount(in ColonyIndustryCapacityComponent capacity, InstallationType installationType)
    {
        return installationType switch
        {
            InstallationType.Mine => capacity.MineCount,
            InstallationType.ConstructionFactory => capacity.FactoryCount,
            InstallationType.MilitaryAcademy => capacity.AcademyCount,
            InstallationType.ResearchFacility => capacity.ResearchLabCount,
            InstallationType.FinancialCentre => capacity.FinancialCentreCount,
            InstallationType.OrdnanceFactory => capacity.OrdnanceFactoryCount,
            InstallationType.FighterFactory => capacity.FighterFactoryCount,
            InstallationType.FuelRefinery => capacity.FuelRefineryCount,
            InstallationType.MaintenanceFacility => capacity.MaintenanceFacilityCount,
            InstallationType.AutomatedMine => capacity.AutomatedMineCount,
            InstallationType.Infrastructure => capacity.InfrastructureCount,
            InstallationType.ConventionalIndustry => capacity.ConventionalIndustryCount,
            InstallationType.Spaceport => capacity.SpaceportCount,
            InstallationType.CargoShuttleStation => capacity.CargoShuttleStationCount,
            InstallationType.OrdnanceTransferStation => capacity.OrdnanceTransferStationCount,
            InstallationType.MassDriver => capacity.MassDriverCount,
            InstallationType.Terraforming => capacity.TerraformingInstallationCount,
            InstallationType.GroundForceConstructionComplex => capacity.GroundForceConstructionComplexCount,
            InstallationType.SectorCommand => capacity.SectorCommandCount,
            InstallationType.NavalHeadquarters => capacity.NavalHQCount,
            InstallationType.DeepSpaceTrackingStation => capacity.TrackingStationCount,
            InstallationType.GeneticModificationCentre => capacity.GeneticModificationCentreCount,
            InstallationType.CivilianMiningComplex => capacity.CivilianMiningComplexCount,
            InstallationType.ExCivilianMiningComplex => capacity.ExCivilianMiningComplexCount,
            InstallationType.RefuellingStation => capacity.RefuellingStationCount,
            _ => 0
        };
    }

    /// <summary>
    /// Converts only as many units as the colony owns, and surplus completions are dropped. For
    /// example, completed 5 with 3 source installations moves 3, leaving the source at 0 and the
    /// target 3 higher. With 0 source installations nothing changes.
    /// </summary>
    private static void ApplyConversionCompletedUnits(
        ref ColonyIndustryCapacityComponent capacity,
        IndustryTemplateDefinition template,
        int completed)
    {
        InstallationType source = template.ConversionSource;
        InstallationType target = template.ConversionTarget;
        // Repeats the caller's guard, so the method stays correct if it is called by another
        // route.
        if (source == InstallationType.None || target == InstallationType.None)
        {
            return;
        }

        int available = GetInstallationCount(in capacity, source);
        // moved is the smaller of the two values, so the subtraction below can never push the
        // source under zero on its own.
        int moved = Math.Min(completed, available);
        if (moved <= 0)
        {
            return;
        }

        // If source and target are the same type, the two calls cancel and the count is unchanged.
        AddInstallationCount(ref capacity, source, -moved);
        AddInstallationCount(ref capacity, target, moved);
    }

    /// <summary>
    /// delta may be negative, and the result is clamped at zero. For example, a count of 2 with
    /// delta -5 becomes 0, so a removal larger than the count loses its excess without error. It is
    /// internal so other code in the assembly can adjust counts with the same rules.
    /// </summary>
    internal static void AddInstallationCount(ref ColonyIndustryCapacityComponent capacity, InstallationType installationType, int delta)
    {
        switch (installationType)
        {
            case InstallationType.Mine:
                capacity.MineCount = Math.Max(0, capacity.MineCount + delta);
                break;
            case InstallationType.ConstructionFactory:
                capacity.FactoryCount = Math.Max(0, capacity.FactoryCount + delta);
                break;
            case InstallationType.MilitaryAcademy:
                capacity.AcademyCount = Math.Max(0, capacity.AcademyCount + delta);
                break;
            case InstallationType.ResearchFacility:
                capacity.ResearchLabCount = Math.Max(0, capacity.ResearchLabCount + delta);
                break;
            case InstallationType.FinancialCentre:
                capacity.FinancialCentreCount = Math.Max(0, capacity.FinancialCentreCount + delta);
                break;
            case InstallationType.OrdnanceFactory:
                capacity.OrdnanceFactoryCount = Math.Max(0, capacity.OrdnanceFactoryCount + delta);
                break;
            case InstallationType.FighterFactory:
                capacity.FighterFactoryCount = Math.Max(0, capacity.FighterFactoryCount + delta);
                break;
            case InstallationType.FuelRefinery:
                capacity.FuelRefineryCount = Math.Max(0, capacity.FuelRefineryCount + delta);
                break;
            case InstallationType.MaintenanceFacility:
                capacity.MaintenanceFacilityCount = Math.Max(0, capacity.MaintenanceFacilityCount + delta);
                break;
            case InstallationType.AutomatedMine:
                capacity.AutomatedMineCount = Math.Max(0, capacity.AutomatedMineCount + delta);
                break;
            case InstallationType.Infrastructure:
                capacity.InfrastructureCount = Math.Max(0, capacity.InfrastructureCount + delta);
                break;
            case InstallationType.ConventionalIndustry:
                capacity.ConventionalIndustryCount = Math.Max(0, capacity.ConventionalIndustryCount + delta);
                break;
            case InstallationType.Spaceport:
                capacity.SpaceportCount = Math.Max(0, capacity.SpaceportCount + delta);
                break;
            case InstallationType.CargoShuttleStation:
                capacity.CargoShuttleStationCount = Math.Max(0, capacity.CargoShuttleStationCount + delta);
                break;
            case InstallationType.OrdnanceTransferStation:
                capacity.OrdnanceTransferStationCount = Math.Max(0, capacity.OrdnanceTransferStationCount + delta);
                break;
            case InstallationType.MassDriver:
                capacity.MassDriverCount = Math.Max(0, capacity.MassDriverCount + delta);
                break;
            case InstallationType.Terraforming:
                capacity.TerraformingInstallationCount = Math.Max(0, capacity.TerraformingInstallationCount + delta);
                break;
            case InstallationType.GroundForceConstructionComplex:
                capacity.GroundForceConstructionComplexCount = Math.Max(0, capacity.GroundForceConstructionComplexCount + delta);
                break;
            case InstallationType.SectorCommand:
                capacity.SectorCommandCount = Math.Max(0, capacity.SectorCommandCount + delta);
                break;
            case InstallationType.NavalHeadquarters:
                capacity.NavalHQCount = Math.Max(0, capacity.NavalHQCount + delta);
                break;
            case InstallationType.DeepSpaceTrackingStation:
                capacity.TrackingStationCount = Math.Max(0, capacity.TrackingStationCount + delta);
                break;
            case InstallationType.GeneticModificationCentre:
                capacity.GeneticModificationCentreCount = Math.Max(0, capacity.GeneticModificationCentreCount + delta);
                break;
            case InstallationType.CivilianMiningComplex:
                capacity.CivilianMiningComplexCount = Math.Max(0, capacity.CivilianMiningComplexCount + delta);
                break;
            case InstallationType.ExCivilianMiningComplex:
                capacity.ExCivilianMiningComplexCount = Math.Max(0, capacity.ExCivilianMiningComplexCount + delta);
                break;
            case InstallationType.RefuellingStation:
                capacity.RefuellingStationCount = Math.Max(0, capacity.RefuellingStationCount + delta);
                break;
            // None and any type without a field land here and leave capacity untouched.
            default:
                break;
        }
    }

    /// <summary>
    /// An explicit InstallationType on the template wins. Only when it is None is the id compared
    /// against the six known template ids, in the order listed, and None is returned if none match.
    /// </summary>
    private static InstallationType ResolveInstallationType(IndustryTemplateDefinition template)
    {
        if (template.InstallationType != InstallationType.None)
        {
            return template.InstallationType;
        }

        string id = template.Id;
        if (IsTemplate(id, MineTemplateIdCanonical, MineTemplateIdLegacy))
        {
            return InstallationType.Mine;
        }

        if (IsTemplate(id, FactoryTemplateIdCanonical, FactoryTemplateIdLegacy))
        {
            return InstallationType.ConstructionFactory;
        }

        if (IsTemplate(id, AcademyTemplateIdCanonical, AcademyTemplateIdLegacy))
        {
            return InstallationType.MilitaryAcademy;
        }

        if (IsTemplate(id, ResearchFacilityTemplateIdCanonical, ResearchFacilityTemplateIdLegacy))
        {
            return InstallationType.ResearchFacility;
        }

        if (IsTemplate(id, FinancialCentreTemplateIdCanonical, FinancialCentreTemplateIdLegacy))
        {
            return InstallationType.FinancialCentre;
        }

        if (IsTemplate(id, GroundForceConstructionComplexTemplateIdCanonical, GroundForceConstructionComplexTemplateIdLegacy))
        {
            return InstallationType.GroundForceConstructionComplex;
        }

        return InstallationType.None;
    }

    /// <summary>
    /// Ordinal comparison ignoring case. A null value matches neither string and yields false.
    /// </summary>
    private static bool IsTemplate(string value, string canonical, string legacy)
    {
        return string.Equals(value, canonical, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, legacy, StringComparison.OrdinalIgnoreCase);
    }
}

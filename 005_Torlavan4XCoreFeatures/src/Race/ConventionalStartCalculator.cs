/*
 * Builds the starting installation set for a new race from its population and whether it is an
 * NPR. Industry scales with population. Every race gets one military academy, one naval
 * headquarters, one spaceport and two shipyards. The flag then picks the remaining counts, and
 * only non-NPR races get research facilities.
 */
using System;

namespace Torlavan4X.Core.Features.Race;

/// <summary>
/// Computes conventional-style starting installations for race creation (Aurora 4X C#6 parity).
/// </summary>
public static class ConventionalStartCalculator
{
    public static StartingInstallationSet Calculate(double populationMillions, bool isNpr)
    {
        var set = new StartingInstallationSet();
        // The calculator grants 1.6 industry per million, floored, so 500 million yields 800.
        var industryCount = FloorToInt(populationMillions * 1.6d);

        set.Set(InstallationInstallType.ConventionalIndustry, industryCount);
        set.Set(InstallationInstallType.MilitaryAcademy, 1);
        set.Set(InstallationInstallType.NavalHeadquarters, 1);
        set.Set(InstallationInstallType.Spaceport, 1);
        set.Shipyards = 2;

        if (!isNpr)
        {
            // Research facilities are one per 60 million, floored, so 500 million gives 8.33,
            // which becomes 8.
            set.Set(InstallationInstallType.ResearchFacility, FloorToInt(populationMillions / 60d));
            set.Set(InstallationInstallType.GroundForceConstructionComplex, 1);
            set.Set(InstallationInstallType.DeepSpaceTrackingStation, 1);
            set.Set(InstallationInstallType.MaintenanceFacility, 5);
        }
        else
        {
            set.Set(InstallationInstallType.GroundForceConstructionComplex, 3);
            set.Set(InstallationInstallType.DeepSpaceTrackingStation, 3);
            set.Set(InstallationInstallType.MaintenanceFacility, 25);
        }

        return set;
    }

    private static int FloorToInt(double value)
    {
        // This clamps to the range 0 to int.MaxValue, so negative or very large products never
        // overflow the cast.
        if (value <= 0d)
        {
            return 0;
        }

        return value >= int.MaxValue ? int.MaxValue : (int)Math.Floor(value);
    }
}

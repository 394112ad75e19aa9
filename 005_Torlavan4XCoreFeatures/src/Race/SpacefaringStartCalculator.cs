/*
 * Derives Spacefaring starting installation counts and stockpiles from population alone, with the
 * NPR flag only raising the research facility cap. Most industrial counts are fractions of the
 * construction factory count, and the rest are population ratios or fixed values. For 1000
 * million, non-NPR, the result is 40 labs, 8 academies, 800 factories and 800 mines, 200
 * refineries and 200 ordnance factories, 400 financial centres, 160 automated mines, 80 fighter
 * factories, 300 maintenance facilities, 200 shipyards and 200 ground complexes, and 7 tracking
 * stations.
 */
using System;

namespace Torlavan4X.Core.Features.Race;

/// <summary>
/// Pure start-installation calculator for Spacefaring races.
/// Output dictionary is keyed by <see cref="InstallationInstallType"/>.
/// </summary>
public static class SpacefaringStartCalculator
{
    public static StartingInstallationSet Calculate(double populationMillions, bool isNpr)
    {
        var set = new StartingInstallationSet();

        // Capped at 100 for NPRs and 50 otherwise: 2000 million gives 80, cut to 50 for a player.
        var labCount    = Math.Min(FloorToInt(populationMillions / 25.0), isNpr ? 100 : 50);
        // Rounded up, so a single lab still gets one academy.
        var academies   = labCount > 0 ? RoundUpToInt(labCount / 5.0) : 0;
        var preciseIud  = FloorToInt(populationMillions * 0.8);
        var preciseMine = FloorToInt(populationMillions * 0.8);
        // Rounding is away from zero: 10 factories give 10 / 4 = 2.5, so 3 refineries.
        var refineries  = RoundToInt(preciseIud / 4.0);
        var ordnance    = RoundToInt(preciseIud / 4.0);
        var finance     = RoundToInt(preciseIud / 2.0);
        var autoMines   = RoundToInt(preciseIud / 5.0);
        var fighterBays = RoundToInt(preciseIud / 10.0);
        var maintenance = FloorToInt(populationMillions * 0.3);
        var shipyards   = FloorToInt(populationMillions / 5.0);
        var gfcCount    = shipyards;
        // At least 2 even with no population, plus one per 200 million.
        var sensorStart = 2 + FloorToInt(populationMillions / 200.0);

        // Keys mapped to Torlavan InstallationInstallType enum values.
        set.Set(InstallationInstallType.ResearchFacility,               labCount);
        set.Set(InstallationInstallType.MilitaryAcademy,                academies);
        set.Set(InstallationInstallType.ConstructionFactory,            preciseIud);
        set.Set(InstallationInstallType.Mine,                           preciseMine);
        set.Set(InstallationInstallType.FuelRefinery,                   refineries);
        set.Set(InstallationInstallType.OrdnanceFactory,                ordnance);
        set.Set(InstallationInstallType.FinancialCentre,                finance);
        set.Set(InstallationInstallType.AutomatedMine,                  autoMines);
        set.Set(InstallationInstallType.FighterFactory,                 fighterBays);
        set.Set(InstallationInstallType.MaintenanceFacility,            maintenance);
        set.Set(InstallationInstallType.DeepSpaceTrackingStation,       sensorStart);
        set.Set(InstallationInstallType.GroundForceConstructionComplex, gfcCount);
        // These counts are fixed and ignore population.
        set.Set(InstallationInstallType.Infrastructure,                 200);
        set.Set(InstallationInstallType.MassDriver,                     1);
        set.Set(InstallationInstallType.Spaceport,                      1);
        set.Set(InstallationInstallType.RefuellingStation,              1);
        set.Set(InstallationInstallType.OrdnanceTransferStation,        1);
        set.Set(InstallationInstallType.CargoShuttleStation,            1);
        set.Set(InstallationInstallType.NavalHeadquarters,              1);
        set.Shipyards = Math.Max(0, shipyards);

        // Spacefaring fuel stockpile = IUD × 30,000; MSP stockpile = maintenance facilities × 200.
        set.FuelStockpile = preciseIud * 30000.0;
        set.MspStockpile  = maintenance * 200.0;

        return set;
    }

    /// <summary>
    /// The three helpers map zero or negative input to 0 and saturate at int.MaxValue instead of
    /// overflowing the cast.
    /// </summary>
    private static int FloorToInt(double value) =>
        value <= 0.0 ? 0 : value >= int.MaxValue ? int.MaxValue : (int)Math.Floor(value);

    private static int RoundToInt(double value) =>
        value <= 0.0 ? 0 : value >= int.MaxValue ? int.MaxValue : (int)Math.Round(value, MidpointRounding.AwayFromZero);

    private static int RoundUpToInt(double value) =>
        value <= 0.0 ? 0 : value >= int.MaxValue ? int.MaxValue : (int)Math.Ceiling(value);
}

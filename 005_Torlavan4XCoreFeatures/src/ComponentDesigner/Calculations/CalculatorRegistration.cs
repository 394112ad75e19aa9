/*
 * Holds a fixed table that pairs each calculation ID with one calculator instance, and pushes the
 * whole table into ComponentCalculationRegistry on demand. RegisterAll replaces whatever the
 * registry held with this table, and Reset empties it. Calling Reset after RegisterAll therefore
 * leaves no calculators registered until RegisterAll runs again.
 */
namespace Torlavan4X.Core.Features.ComponentDesigner.Calculations;

/// <summary>
/// Registers all known component calculators by calculation ID.
/// </summary>
public static class CalculatorRegistration
{
    /// <summary>
    /// Each calculator is created once, when the class is initialized, and the same instance serves
    /// every call, so calculators must not keep per-call state; the ones shown hold only constants.
    /// Each ID string must equal that calculator's CalculationId constant, such as "sensor_active",
    /// "ciws" or "cloaking_device", or the component is stored under a different key.
    /// </summary>
    private static readonly (string Id, IComponentCalculator Calculator)[] _builtInCalculators =
    [
        // Combat & Power
        ("engine",                        new EngineCalculator()),
        ("laser",                         new LaserCalculator()),
        ("power_plant",                   new PowerPlantCalculator()),
        ("shield",                        new ShieldGeneratorCalculator()),
        ("sensor_thermal",                new ThermalSensorCalculator()),
        ("particle_beam",                 new ParticleBeamCalculator()),
        ("meson_cannon",                  new MesonCannonCalculator()),
        ("railgun",                       new RailgunCalculator()),
        ("plasma_carronade",              new PlasmaCarronadeCalculator()),
        ("gauss_cannon",                  new GaussCannonCalculator()),
        ("hpm",                           new HighPowerMicrowaveCalculator()),
        ("ciws",                          new CiwsCalculator()),
        ("fire_control_beam",             new DirectFireControlCalculator()),
        ("sensor_missile_fire_control",   new MissileFireControlCalculator()),
        ("missile_launcher",              new MissileLauncherCalculator()),
        ("magazine",                      new MagazineCalculator()),
        ("fighter_pod_bay",               new FighterPodBayCalculator()),

        // Sensors
        ("sensor_active",                 new ActiveSensorCalculator()),
        ("sensor_em",                     new EmDetectionSensorCalculator()),

        // Jump
        ("jump_engine",                   new JumpEngineCalculator()),
        ("cloaking_device",               new CloakingDeviceCalculator()),

        // EW
        ("decoy_launcher",                new DecoyLauncherCalculator()),
        ("electronic_warfare",            new ElectronicWarfareCalculator()),

        // Civilian/Misc
        ("miscellaneous_components",      new MiscellaneousCalculator()),
        ("orbital_mining",                new OrbitalMiningCalculator()),
        ("new_species",                   new NewSpeciesCalculator()),
        ("sorium_harvester",              new SoriumHarvesterCalculator()),
        ("survey_sensor",                 new SurveySensorCalculator()),
    ];

    /// <summary>
    /// Registers all built-in calculators in the static registry, replacing any existing entries.
    /// </summary>
    public static void RegisterAll()
    {
        // The array is handed over whole, so adding a calculator only requires adding a row to the
        // table above.
        ComponentCalculationRegistry.ReplaceAll(_builtInCalculators);
    }

    /// <summary>
    /// Clears all registered calculators.
    /// </summary>
    public static void Reset()
    {
        ComponentCalculationRegistry.Clear();
    }
}

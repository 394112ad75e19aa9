using System;
using System.Globalization;
using Torlavan.Api.Data;
using Torlavan4X.Core.Features.ComponentDesigner.Calculations;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.ComponentDesigner;

/// <summary>
/// Generates a readable name for a designed ship component from the chosen technologies
/// and the derived calculation stats. Never changes the selected technology handles.
/// </summary>
public static class DesignNameGenerator
{
    /// <summary>
    /// Builds the display name for a designed component. Returns an empty string when no
    /// calculation id is supplied or the stats are unavailable, so callers can simply
    /// skip applying a name. Never touches the selected tech handles.
    /// </summary>
    /// <param name="calculationId">The template's calculation id.</param>
    /// <param name="stats">Calculated component stats, or null.</param>
    /// <param name="registry">The game registry, used to look up technology names.</param>
    /// <param name="input">The calculation input holding the selected technology handles.</param>
    /// <returns>The generated name, or empty if it cannot be generated.</returns>
    public static string Generate(string calculationId, ComponentStats? stats, IGameRegistry registry, CalculationInput input)
    {
        if (string.IsNullOrWhiteSpace(calculationId))
        {
            return string.Empty;
        }

        // No stats means nothing sensible to build a name from.
        if (stats == null)
        {
            return string.Empty;
        }

        // One builder is picked per component family; each returns the finished name.
        return calculationId switch
        {
            "sensor_active" => FormatActiveSensor(stats),
            "engine" => FormatEngine(stats, registry, input),
            "laser" => FormatLaser(stats, registry, input),
            "ciws" => FormatCiws(stats),
            "gauss_cannon" => FormatGaussCannon(stats),
            "meson_cannon" => FormatMesonCannon(stats),
            "particle_beam" => FormatParticleBeam(stats),
            "railgun" => FormatRailgun(stats, registry, input),
            "plasma_carronade" => FormatPlasmaCarronade(stats, registry, input),
            "hpm" => FormatHpm(stats),
            "missile_launcher" => FormatMissileLauncher(stats, input),
            "decoy_launcher" => FormatDecoyLauncher(stats),
            "magazine" => FormatMagazine(stats),
            "shield" => FormatShieldGenerator(stats, registry, input),
            "cloaking_device" => FormatCloakingDevice(stats),
            "miscellaneous_components" => FormatMiscellaneous(stats),
            "orbital_mining" => FormatOrbitalMining(stats),
            "power_plant" => FormatPowerPlant(stats, registry, input),
            "sorium_harvester" => FormatSoriumHarvester(stats),
            "fire_control_beam" => FormatDirectFireControl(stats),
            "sensor_missile_fire_control" => FormatMissileFireControl(stats),
            "sensor_thermal" => FormatThermalSensor(stats),
            "sensor_em" => FormatEmSensor(stats),
            "jump_engine" => FormatJumpEngine(stats),
            "fighter_pod_bay" => FormatFighterPodBay(stats),
            "new_species" => FormatNewSpecies(stats),
            "electronic_warfare" => FormatElectronicWarfare(stats, registry, input),
            _ => FormatDefault(stats, registry, input)
        };
    }

    #region Formatter Functions — one per component family

    /// <summary>Active Search Sensor AS{rounded strength}-R{resolution}.</summary>
    private static string FormatActiveSensor(ComponentStats stats)
    {
        // Floor is applied before the cast, so 12.9 becomes 12; for negative strengths this rounds
        // down rather than toward zero as the plain cast would.
        int strength = (int)Math.Floor(stats.Get("sensor_strength"));
        int resolution = (int)stats.Get("resolution");
        double hardening = stats.Get("hardening");
        var name = $"Active Search Sensor AS{strength}-R{resolution}";
        // Only partial hardening is shown, so 0% and 100% both leave the name without a
        // percentage; 37.6 is shown as "(38%)".
        if (hardening > 0 && hardening < 100)
        {
            name += $"({hardening:0}%)";
        }
        return name;
    }

    /// <summary>Technology component name + "  " + engine power EP, e.g. the
    /// "Fission (Commercial)  EP9045" shape (leading Part's type name, two spaces, number).</summary>
    private static string FormatEngine(ComponentStats stats, IGameRegistry registry, CalculationInput input)
    {
        int engineTechHandle = GetTechHandle(input, 0);
        // A handle of -1 from an empty slot 0 is passed straight to the registry, so the part name
        // depends on how the registry treats that handle.
        string partName = TechnologyRegistry.GetTechComponentName(registry, engineTechHandle);
        // When the technology has no component name, its plain technology name is used in its
        // place.
        if (string.IsNullOrWhiteSpace(partName))
        {
            partName = TechnologyRegistry.GetTechName(registry, engineTechHandle);
        }
        double enginePower = stats.Get("engine_power");
        // This value is read but the name never includes it, so commercial and military engines
        // are named alike.
        double isCommercial = stats.Get("is_commercial");

        string number = FormatNumber(enginePower);
        // The two spaces before EP are part of the name; enginePower 9045.0 gives "  EP9045".
        return partName + "  EP" + number;
    }

    /// <summary>{rounded size from slot 0 and slot 4}cm C{cost mod from slot 2:0} {tech 1 name}.</summary>
    private static string FormatLaser(ComponentStats stats, IGameRegistry registry, CalculationInput input)
    {
        int weaponTechHandle = GetTechHandle(input, 0);
        // Additional info 1 of the chosen technology is its range multiplier.
        double rangeMod = TechnologyRegistry.GetAdditionalInfo(registry, weaponTechHandle, 1);
        int secondarySlot = GetTechHandle(input, 4);
        double secondaryMod = TechnologyRegistry.GetAdditionalInfo(registry, secondarySlot, 1);
        // A zero or negative multiplier from slot 4, or from a missing slot, counts as 1 so the
        // range from slot 0 is kept.
        if (secondaryMod <= 0) secondaryMod = 1.0;
        // The cast drops the fraction instead of rounding, so 10 × 1.25 = 12.5 gives "12cm".
        int combinedRange = (int)(rangeMod * secondaryMod);

        int costSlot = GetTechHandle(input, 2);
        double costMod = TechnologyRegistry.GetAdditionalInfo(registry, costSlot, 1);

        int techSlot = GetTechHandle(input, 1);
        // The fallback name is used only when the registry returns null; an empty name is kept as
        // it is.
        string weaponName = TechnologyRegistry.GetTechName(registry, techSlot) ?? "Laser";

        return $"{combinedRange}cm C{costMod:0} {weaponName}";
    }

    /// <summary>CIWS-{rounded rotational speed}.</summary>
    private static string FormatCiws(ComponentStats stats)
    {
        string number = FormatNumber(stats.Get("tracking_speed"));
        return $"CIWS-{number}";
    }

    /// <summary>Gauss Cannon R{gauss range/100}-{gauss ROF*100}.</summary>
    private static string FormatGaussCannon(ComponentStats stats)
    {
        double range = stats.Get("range_modifier");
        double rof = stats.Get("rate_of_fire");
        // Truncated integer division: a range_modifier of 350 gives R3, and a rate of fire of
        // 0.255 gives 25.
        int r = (int)(range / 100);
        int c = (int)(rof * 100);
        return $"Gauss Cannon R{r}-{c}";
    }

    /// <summary>R{max range/1000}/C{recharge rate} Meson Cannon.</summary>
    private static string FormatMesonCannon(ComponentStats stats)
    {
        double range = stats.Get("max_range");
        double recharge = stats.Get("recharge_rate");
        int r = (int)(range / 1000);
        int c = (int)recharge;
        return $"R{r}/C{c} Meson Cannon";
    }

    /// <summary>Particle Beam-{beam strength}.</summary>
    private static string FormatParticleBeam(ComponentStats stats)
    {
        int strength = (int)stats.Get("beam_strength");
        return $"Particle Beam-{strength}";
    }

    /// <summary>{tech 0 name} V{range modifier/1000}/C{recharge rate}, plus /S{shots}
    /// when the gun fires fewer than 4 shots per pulse.</summary>
    private static string FormatRailgun(ComponentStats stats, IGameRegistry registry, CalculationInput input)
    {
        int techSlot = GetTechHandle(input, 0);
        string techName = TechnologyRegistry.GetTechName(registry, techSlot) ?? "Railgun";
        double range = stats.Get("range_modifier");
        double recharge = stats.Get("recharge_rate");
        int shotsPerPulse = (int)stats.Get("shots");

        string rangeText = FormatNumber(range / 1000);
        int rechargeInt = (int)recharge;

        // FormatNumber keeps any fraction, so a range_modifier of 1500 gives "V1.5" and 30000
        // gives "V30".
        string name = $"{techName} V{rangeText}/C{rechargeInt}";
        // Guns firing 4 or more shots per pulse leave out the shot count.
        if (shotsPerPulse < 4)
        {
            name += $"/S{shotsPerPulse}";
        }
        return name;
    }

    /// <summary>{range mod from tech 0 times tech 2}cm C{recharge rate} Plasma Carronade.</summary>
    private static string FormatPlasmaCarronade(ComponentStats stats, IGameRegistry registry, CalculationInput input)
    {
        int weaponTechSlot = GetTechHandle(input, 0);
        double rangeMod = TechnologyRegistry.GetAdditionalInfo(registry, weaponTechSlot, 1);
        int secondarySlot = GetTechHandle(input, 2);
        double secondaryMod = TechnologyRegistry.GetAdditionalInfo(registry, secondarySlot, 1);
        // As with the laser, a non-positive secondary multiplier from slot 2 counts as 1.
        if (secondaryMod <= 0) secondaryMod = 1.0;
        int combined = (int)(rangeMod * secondaryMod);
        int recharge = (int)stats.Get("recharge_rate");
        return $"{combined}cm C{recharge} Plasma Carronade";
    }

    /// <summary>R{max range/1000}/C{recharge rate} High Power Microwave.</summary>
    private static string FormatHpm(ComponentStats stats)
    {
        double range = stats.Get("max_range");
        double recharge = stats.Get("recharge_rate");
        int r = (int)(range / 1000);
        int c = (int)recharge;
        return $"R{r}/C{c} High Power Microwave";
    }

    /// <summary>Size {missile size} Missile Launcher, or Box Launcher when the stats mark
    /// the design as a box launcher.</summary>
    private static string FormatMissileLauncher(ComponentStats stats, CalculationInput input)
    {
        int missileSize = (int)stats.Get("max_missile_size");
        // A box launcher is signalled by the is_box_launcher metric.
        bool isBoxLauncher = stats.Get("is_box_launcher") > 0.5;
        string type = isBoxLauncher ? "Box Launcher" : "Missile Launcher";
        return $"Size {missileSize} {type}";
    }

    /// <summary>Size {decoy size} Decoy Launcher.</summary>
    private static string FormatDecoyLauncher(ComponentStats stats)
    {
        int decoySize = (int)stats.Get("max_decoy_size");
        return $"Size {decoySize} Decoy Launcher";
    }

    /// <summary>Capacity {capacity} Magazine: Exp {explosion chance}%  HTK{htk}.</summary>
    private static string FormatMagazine(ComponentStats stats)
    {
        int capacity = (int)stats.Get("capacity");
        double explosionChance = stats.Get("explosion_chance");
        int htk = (int)stats.Get("htk");
        // The explosion chance uses default current-culture double formatting, so 12.5 may show
        // with a comma in some locales. The two spaces before HTK are part of the name.
        return $"Capacity {capacity} Magazine: Exp {explosionChance}%  HTK{htk}";
    }

    /// <summary>{tech 0 name minus " Shields": last 7 chars dropped - guarded on length} +
    /// "S{strength}" + " / R{recharge}" + " Shields".</summary>
    private static string FormatShieldGenerator(ComponentStats stats, IGameRegistry registry, CalculationInput input)
    {
        int techSlot = GetTechHandle(input, 0);
        string techName = TechnologyRegistry.GetTechName(registry, techSlot) ?? "Shield";
        // Strips the trailing 7 characters of the tech name; names of 7 characters or
        // fewer are kept whole.
        string techLabel = techName.Length <= 7 ? techName : techName[..^7];
        int shieldStrength = (int)stats.Get("shield_strength");
        int recharge = (int)stats.Get("recharge_rate");
        return $"{techLabel}S{shieldStrength} / R{recharge} Shields";
    }

    /// <summary>Cloaking Device: HS{max ship size}-{sensor reduction*100}%.</summary>
    private static string FormatCloakingDevice(ComponentStats stats)
    {
        int sizes = (int)stats.Get("max_ship_size");
        int reduction = (int)(stats.Get("sensor_reduction") * 100);
        return $"Cloaking Device: HS{sizes}-{reduction}%";
    }

    /// <summary>Size {size in HS} Miscellaneous Component.</summary>
    private static string FormatMiscellaneous(ComponentStats stats)
    {
        double size = stats.Get("size_hs");
        int fixedSize = (int)size;
        // Fractional sizes use up to two decimals in the current culture (2.5 gives "2.5"); whole
        // sizes print as integers.
        if (size != Math.Floor(size))
        {
            return $"Size {size:0.##} Miscellaneous Component";
        }
        return $"Size {fixedSize} Miscellaneous Component";
    }

    /// <summary>Size {size in HS} Orbital Mining Module.</summary>
    private static string FormatOrbitalMining(ComponentStats stats)
    {
        double size = stats.Get("size_hs");
        int fixedSize = (int)size;
        if (size != Math.Floor(size))
        {
            return $"Size {size:0.##} Orbital Mining Module";
        }
        return $"Size {fixedSize} Orbital Mining Module";
    }

    /// <summary>Size {size in HS} Sorium Harvester.</summary>
    private static string FormatSoriumHarvester(ComponentStats stats)
    {
        double size = stats.Get("size_hs");
        int fixedSize = (int)size;
        if (size != Math.Floor(size))
        {
            return $"Size {size:0.##} Sorium Harvester";
        }
        return $"Size {fixedSize} Sorium Harvester";
    }

    /// <summary>{tech 0 name} R{power output}, appending "-PB{percent}" when a booster tech
    /// (slot 1) was selected and its additional-info 1, minus 1, is above 0, as a percentage.</summary>
    private static string FormatPowerPlant(ComponentStats stats, IGameRegistry registry, CalculationInput input)
    {
        int mainSlot = GetTechHandle(input, 0);
        string techName = TechnologyRegistry.GetTechName(registry, mainSlot) ?? "Reactor";
        int powerOutput = (int)stats.Get("power_output");
        string name = $"{techName} R{powerOutput}";

        // This guard is needed because GetTechHandle would return -1 for slot 1 anyway, and
        // boosterSlot >= 0 then skips it.
        if (input.SelectedTechHandles.Length > 1)
        {
            int boosterSlot = GetTechHandle(input, 1);
            if (boosterSlot >= 0)
            {
                double boostAdd = TechnologyRegistry.GetAdditionalInfo(registry, boosterSlot, 1);
                // A multiplier of 1.2 gives 20 and appends "-PB20"; values of 1 or below add
                // nothing. Floating-point error can truncate 1.15 to 14.
                int percent = (int)((boostAdd - 1) * 100);
                if (percent > 0)
                {
                    name += $"-PB{percent}";
                }
            }
        }
        return name;
    }

    /// <summary>Direct Fire Control R{range}-TS{tracking speed}.</summary>
    private static string FormatDirectFireControl(ComponentStats stats)
    {
        int range = (int)stats.Get("range");
        int tracking = (int)stats.Get("tracking_speed");
        return $"Direct Fire Control R{range}-TS{tracking}";
    }

    /// <summary>Missile Fire Control FC{rounded sensor strength}-R{resolution}, appending
    /// "(n%)" when hardening is between 0 and 100.</summary>
    private static string FormatMissileFireControl(ComponentStats stats)
    {
        int strength = (int)Math.Floor(stats.Get("sensor_strength"));
        int resolution = (int)stats.Get("resolution");
        double hardening = stats.Get("hardening");
        var name = $"Missile Fire Control FC{strength}-R{resolution}";
        if (hardening > 0 && hardening < 100)
        {
            name += $"({hardening:0}%)";
        }
        return name;
    }

    /// <summary>Thermal Sensor TH{size}-{sensor strength}, appending "(n%)" when hardening
    /// is between 0 and 100.</summary>
    private static string FormatThermalSensor(ComponentStats stats)
    {
        int size = (int)stats.Get("size_hs");
        int strength = (int)stats.Get("sensor_strength");
        double hardening = stats.Get("hardening");
        var name = $"Thermal Sensor TH{size}-{strength}";
        if (hardening > 0 && hardening < 100)
        {
            name += $"({hardening:0}%)";
        }
        return name;
    }

    /// <summary>EM Sensor EM{size}-{sensor strength}, appending "(n%)" when hardening is
    /// between 0 and 100.</summary>
    private static string FormatEmSensor(ComponentStats stats)
    {
        int size = (int)stats.Get("size_hs");
        int strength = (int)stats.Get("sensor_strength");
        double hardening = stats.Get("hardening");
        var name = $"EM Sensor EM{size}-{strength}";
        if (hardening > 0 && hardening < 100)
        {
            name += $"({hardening:0}%)";
        }
        return name;
    }

    /// <summary>J{max ship size}({squadron}-{radius}) Military Jump Drive.</summary>
    private static string FormatJumpEngine(ComponentStats stats)
    {
        double size = stats.Get("max_ship_size");
        int squadron = (int)stats.Get("max_squadron_size");
        int radius = (int)stats.Get("max_jump_radius");
        // Dividing by 50 and then multiplying by 50 is done in double, so it gives the size back,
        // not a rounded multiple: 1234 gives J1234.
        int j = (int)(size / 50 * 50);
        return $"J{j}({squadron}-{radius}) Military Jump Drive";
    }

    /// <summary>Size {size in HS} Fighter Pod Bay.</summary>
    private static string FormatFighterPodBay(ComponentStats stats)
    {
        double size = stats.Get("size_hs");
        int fixedSize = (int)size;
        if (size != Math.Floor(size))
        {
            return $"Size {size:0.##} Fighter Pod Bay";
        }
        return $"Size {fixedSize} Fighter Pod Bay";
    }

    /// <summary>Fixed name for new species designs.</summary>
    private static string FormatNewSpecies(ComponentStats stats)
    {
        return "New Species Design";
    }

    /// <summary>Electronic warfare components use the default name built from the
    /// selected technologies.</summary>
    private static string FormatElectronicWarfare(ComponentStats stats, IGameRegistry registry, CalculationInput input)
    {
        return FormatDefault(stats, registry, input);
    }

    /// <summary>Fallback when no dedicated formatter exists: the selected technology names
    /// joined with spaces, or an empty string when nothing was selected.</summary>
    private static string FormatDefault(ComponentStats stats, IGameRegistry registry, CalculationInput input)
    {
        var parts = new System.Collections.Generic.List<string>();
        // Negative handles mark empty slots and are skipped, as are blank names; names are kept in
        // slot order.
        foreach (int handle in input.SelectedTechHandles)
        {
            if (handle >= 0)
            {
                var tech = TechnologyRegistry.GetTechName(registry, handle);
                if (!string.IsNullOrWhiteSpace(tech))
                {
                    parts.Add(tech);
                }
            }
        }
        return parts.Count == 0 ? string.Empty : string.Join(" ", parts);
    }

    #endregion

    #region Local Helpers

    /// <summary>Reads a selected-technology handle, guarding against out-of-range slots.</summary>
    private static int GetTechHandle(CalculationInput input, int slotIndex)
    {
        // Any slot beyond the selection returns -1, the same marker used for an unselected slot.
        if (slotIndex < 0 || slotIndex >= input.SelectedTechHandles.Length)
        {
            return -1;
        }
        return input.SelectedTechHandles[slotIndex];
    }

    /// <summary>Formats a number invariantly, dropping the decimal part of a whole value
    /// (e.g. 90.45 stays "90.45", 9045.0 becomes "9045").</summary>
    private static string FormatNumber(double value)
    {
        // The cast needs the value to fit in int; whole values outside that range do not convert
        // into a meaningful integer.
        if (value == Math.Floor(value))
        {
            return ((int)value).ToString(CultureInfo.InvariantCulture);
        }
        // Fractional values use the shortest invariant round-trip form, for example "90.45".
        return value.ToString(CultureInfo.InvariantCulture);
    }

    #endregion
}

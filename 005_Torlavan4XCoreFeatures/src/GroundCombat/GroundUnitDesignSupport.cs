/*
 * Decides which ground-unit design options a race may use, and computes design statistics. Each
 * Is…Unlocked check looks up the technology name for a base type, armour, component or capability
 * id in a static table and tests it against the race's unlocked technology names; ids missing from
 * a table count as unlocked. GetUnlockedTechnologyNames reads research state when technology
 * definitions are registered, and otherwise falls back to completed-technology components mapped
 * through a fixed id-to-name switch. The upgrade helpers use these checks to pick the best allowed
 * armour or component, and IsUnitClassUpgradeable compares those picks with a unit class's current
 * choices. The remaining helpers compute cost, hit points and development cost, pad component
 * slots to four, and replace or read the capability entities linked to a unit class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.GroundCombat;

internal static class GroundUnitDesignSupport
{
    /// <summary>
    /// Build-point cost per unit of size, applied in ComputeCost before capability multipliers; for
    /// example, size 100 gives 100 × 0.03 = 3.
    /// </summary>
    private const float BaseBpPerSize = 0.03f;

    /// <summary>
    /// Technology that gates each base type; a base type with no entry here passes
    /// IsBaseTypeUnlocked without any research.
    /// </summary>
    private static readonly IReadOnlyDictionary<GroundUnitBaseType, string> BaseTypeTechNames =
        new Dictionary<GroundUnitBaseType, string>
        {
            [GroundUnitBaseType.Infantry] = "Ground Unit Base Type - Infantry",
            [GroundUnitBaseType.LightVehicle] = "Ground Unit Base Type - Light Vehicle",
            [GroundUnitBaseType.MediumVehicle] = "Ground Unit Base Type - Vehicle",
            [GroundUnitBaseType.HeavyVehicle] = "Ground Unit Base Type - Heavy Vehicle",
            [GroundUnitBaseType.SuperHeavyVehicle] = "Ground Unit Base Type - Super-Heavy Vehicle",
            [GroundUnitBaseType.UltraHeavyVehicle] = "Ground Unit Base Type - Ultra-Heavy Vehicle",
            [GroundUnitBaseType.Static] = "Ground Unit Base Type - Static"
        };

    /// <summary>
    /// Keyed by armour type id, with several ids sharing one technology name, so researching that
    /// single technology unlocks every id mapped to it; ids 0 to 2 map to the static armour names.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string> ArmourTechNames =
        new Dictionary<int, string>
        {
            [10] = "Light Infantry Armour- ARM 1",
            [20] = "Powered Infantry Armour - ARM 1.5",
            [30] = "Heavy Powered Infantry Armour - ARM 2",
            [35] = "Light Vehicle Armour - ARM 2",
            [40] = "Light Vehicle Armour - ARM 2",
            [50] = "Medium Vehicle Armour - ARM 4",
            [60] = "Light Vehicle Armour - ARM 2",
            [70] = "Medium Vehicle Armour - ARM 4",
            [80] = "Heavy Vehicle Armour - ARM 6",
            [90] = "Light Vehicle Armour - ARM 2",
            [100] = "Medium Vehicle Armour - ARM 4",
            [110] = "Heavy Vehicle Armour - ARM 6",
            [120] = "Super-Heavy Vehicle Armour - ARM 9",
            [130] = "Light Vehicle Armour - ARM 2",
            [140] = "Medium Vehicle Armour - ARM 4",
            [150] = "Heavy Vehicle Armour - ARM 6",
            [160] = "Super-Heavy Vehicle Armour - ARM 9",
            [170] = "Ultra-Heavy Vehicle Armour - ARM 12",
            [0] = "Light Static Armour - ARM 1",
            [1] = "Medium Static Armour - ARM 2",
            [2] = "Heavy Static Armour- ARM 3"
        };

    /// <summary>
    /// Keyed by ground component id; ids not listed here, such as 17 or 19, are reported as
    /// unlocked by IsComponentUnlocked.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string> ComponentTechNames =
        new Dictionary<int, string>
        {
            [1] = "Personal Weapon: AP 1 DAM 1 SHOTS 1",
            [2] = "Crew-Served Anti-Personnel Weapon: AP 1 DAM 1 SHOTS 6",
            [3] = "Heavy Crew-Served Anti-Personnel: AP 1.5 DAM 1 SHOTS 6",
            [4] = "Light Anti-Vehicle Weapon: AP 2 DAM 6 SHOT 1",
            [5] = "Medium Anti-Vehicle Weapon: AP 4 DAM 4 SHOT 1",
            [6] = "Heavy Anti-Vehicle Weapon: AP 6 DAM 6 SHOT 1",
            [7] = "Super-Heavy Anti-Vehicle Weapon: AP 9 DAM 9 SHOT 1",
            [8] = "Light Bombardment Weapon: AP 1, DAM 2, SHOTS 3",
            [9] = "Medium Bombardment Weapon: AP 1.5, DAM 4, SHOTS 3",
            [10] = "Heavy Bombardment Weapon: AP 2, DAM 6, SHOTS 3",
            [11] = "Light Anti-Air Weapons: AP 1 DAM 2, SHOT 1",
            [12] = "Medium Anti-Air Weapons: AP 2, DAM 4 SHOT 1",
            [13] = "Heavy Anti-Air Weapons: AP 3, DAM 6 SHOT 1",
            [14] = "Light Autocannon: AP 2 DAM 2 SHOT 3",
            [15] = "Medium Autocannon: AP 3 DAM 2 SHOT 3",
            [16] = "Heavy Autocannon: AP 5 DAM 2 SHOT 3",
            [18] = "Improved Personal Weapon: AP 1.25 DAM 1.25 SHOTS 1",
            [20] = "Forward Fire Direction",
            [25] = "Construction Equipment",
            [26] = "Geosurvey Equipment",
            [27] = "Light Personal Weapon: AP 0.5 DAM 0.5 SHOTS 1",
            [41] = "Surface to Orbit Weaponry",
            [57] = "Ground Force Logistics Module",
            [58] = "Ground Force Logistics Module - Small",
            [59] = "Long Range Bombardment Weapon: AP 1.5, DAM 4, SHOTS 3",
            [60] = "Super-Heavy Bombardment Weapon: AP 3, DAM 9, SHOTS 3",
            [63] = "Ground Forces Headquarters",
            [64] = "Xenoarchaeology Equipment",
            [65] = "Decontamination Equipment"
        };

    /// <summary>
    /// Keyed by capability id; used only by IsCapabilityUnlocked.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string> CapabilityTechNames =
        new Dictionary<int, string>
        {
            [1] = "Boarding Combat Capability",
            [2] = "High Gravity Capability",
            [3] = "Low Gravity Capability",
            [4] = "Extreme Temperature Capability",
            [5] = "Mountain Warfare Capability",
            [6] = "Jungle Warfare Capability",
            [7] = "Desert Warfare Capability",
            [8] = "Extreme Pressure Capability",
            [9] = "Rift Valley Warfare Capability",
            [10] = "Infantry Basic Genetic Enhancement",
            [11] = "Infantry Improved Genetic Enhancement",
            [12] = "Infantry Advanced Genetic Enhancement"
        };

    /// <summary>
    /// Maps a component id to the upgrade family it belongs to. Only families that also appear in
    /// FamilyMemberOrder can be upgraded, so components in single-entry families such as "sto" or
    /// "logistics" are always returned unchanged by GetBestAvailableComponent.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string> ComponentUpgradeFamilies =
        new Dictionary<int, string>
        {
            [27] = "personal_weapon", [1] = "personal_weapon", [18] = "personal_weapon",
            [2] = "crew_served_ap", [3] = "crew_served_ap", [4] = "anti_vehicle",
            [5] = "anti_vehicle", [6] = "anti_vehicle", [7] = "anti_vehicle",
            [8] = "bombardment", [9] = "bombardment", [59] = "bombardment", [10] = "bombardment", [60] = "bombardment",
            [11] = "anti_air", [12] = "anti_air", [13] = "anti_air",
            [14] = "autocannon", [15] = "autocannon", [16] = "autocannon",
            [41] = "sto", [20] = "fire_direction", [63] = "headquarters",
            [57] = "logistics", [58] = "logistics", [25] = "construction", [26] = "geosurvey",
            [64] = "xenoarchaeology", [65] = "decontamination"
        };

    /// <summary>
    /// Scan order used by GetBestAvailableComponent; the last qualifying member in a list wins, so
    /// later entries take precedence over earlier ones.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int[]> FamilyMemberOrder =
        new Dictionary<string, int[]>
        {
            ["personal_weapon"] = new[] { 27, 1, 18 },
            ["crew_served_ap"] = new[] { 2, 3 },
            ["anti_vehicle"] = new[] { 4, 5, 6, 7 },
            ["bombardment"] = new[] { 8, 9, 59, 10, 60 },
            ["anti_air"] = new[] { 11, 12, 13 },
            ["autocannon"] = new[] { 14, 15, 16 }
        };

    public static GroundTrainingTemplateResolution ResolveTemplate(IWorld world, EntityId templateEntityId)
    {
        return GroundTrainingSupport.ResolveTemplate(world, templateEntityId);
    }

    public static GroundUnitBaseTypeDefinition GetBaseTypeDefinition(GroundUnitBaseType baseType)
    {
        // The enum value is cast to int because the registry is keyed by integer base-type id.
        return GroundCombatDataRegistry.GetBaseType((int)baseType);
    }

    public static GroundArmourTypeDefinition GetArmourDefinition(int armourType)
    {
        return GroundCombatDataRegistry.GetArmourType(armourType);
    }

    public static GroundComponentTypeDefinition GetComponentDefinition(int componentId)
    {
        return GroundCombatDataRegistry.GetComponentType(componentId);
    }

    public static GroundCapabilityDefinition GetCapabilityDefinition(int capabilityId)
    {
        return GroundCombatDataRegistry.GetCapability(capabilityId);
    }

    /// <summary>
    /// A blank or whitespace name counts as unlocked. Every call rebuilds the full unlocked-name
    /// set, so each Is…Unlocked check pays that cost again.
    /// </summary>
    public static bool IsTechnologyUnlocked(IWorld world, IGameRegistry registry, EntityId raceEntityId, string technologyName)
    {
        if (string.IsNullOrWhiteSpace(technologyName))
        {
            return true;
        }

        var unlocked = GetUnlockedTechnologyNames(world, registry, raceEntityId);
        return unlocked.Contains(technologyName);
    }

    /// <summary>
    /// True when the base type has no gating technology in the table, otherwise only when that
    /// technology's name is in the race's unlocked set; the armour, component and capability checks
    /// below follow the same pattern with their own tables.
    /// </summary>
    public static bool IsBaseTypeUnlocked(IWorld world, IGameRegistry registry, EntityId raceEntityId, GroundUnitBaseType baseType)
    {
        return !BaseTypeTechNames.TryGetValue(baseType, out var techName) ||
               IsTechnologyUnlocked(world, registry, raceEntityId, techName);
    }

    public static bool IsArmourUnlocked(IWorld world, IGameRegistry registry, EntityId raceEntityId, int armourType)
    {
        return !ArmourTechNames.TryGetValue(armourType, out var techName) ||
               IsTechnologyUnlocked(world, registry, raceEntityId, techName);
    }

    public static bool IsComponentUnlocked(IWorld world, IGameRegistry registry, EntityId raceEntityId, int componentId)
    {
        return !ComponentTechNames.TryGetValue(componentId, out var techName) ||
               IsTechnologyUnlocked(world, registry, raceEntityId, techName);
    }

    public static bool IsCapabilityUnlocked(IWorld world, IGameRegistry registry, EntityId raceEntityId, int capabilityId)
    {
        return !CapabilityTechNames.TryGetValue(capabilityId, out var techName) ||
               IsTechnologyUnlocked(world, registry, raceEntityId, techName);
    }

    /// <summary>
    /// MediumVehicle reads the definition's Vehicle flag, and any base type outside the listed
    /// values is treated as incompatible.
    /// </summary>
    public static bool IsComponentCompatibleWithBaseType(GroundUnitBaseType baseType, GroundComponentTypeDefinition definition)
    {
        return baseType switch
        {
            GroundUnitBaseType.Infantry => definition.Infantry,
            GroundUnitBaseType.LightVehicle => definition.LightVehicle,
            GroundUnitBaseType.MediumVehicle => definition.Vehicle,
            GroundUnitBaseType.HeavyVehicle => definition.HeavyVehicle,
            GroundUnitBaseType.SuperHeavyVehicle => definition.SuperHeavyVehicle,
            GroundUnitBaseType.UltraHeavyVehicle => definition.UltraHeavyVehicle,
            GroundUnitBaseType.Static => definition.Static,
            _ => false
        };
    }

    /// <summary>
    /// Multiplies the cost by each capability's CostMultiplier, clamped below at 1 so that no
    /// capability can make a unit cheaper. For example, size 10 with multipliers 1.5 and 0.8 gives
    /// 10 × 0.03 × 1.5 × 1 = 0.45. An empty list leaves just size × 0.03.
    /// </summary>
    public static float ComputeCost(float size, IReadOnlyList<GroundCapabilityDefinition> capabilities)
    {
        var multiplier = 1f;
        for (var i = 0; i < capabilities.Count; i++)
        {
            multiplier *= (float)Math.Max(1d, capabilities[i].CostMultiplier);
        }

        return size * BaseBpPerSize * multiplier;
    }

    /// <summary>
    /// Capability bonuses do not stack: only the largest HpEnhancement applies, and values below 1
    /// are ignored because the running value starts at 1. For example, base 10 with enhancements
    /// 1.2 and 1.5 gives 15.
    /// </summary>
    public static float ComputeHitPoints(float baseHitPoints, IReadOnlyList<GroundCapabilityDefinition> capabilities)
    {
        var multiplier = 1f;
        for (var i = 0; i < capabilities.Count; i++)
        {
            multiplier = (float)Math.Max((double)multiplier, capabilities[i].HpEnhancement);
        }

        return baseHitPoints * multiplier;
    }

    /// <summary>
    /// Square root of the cost scaled by 5000 for surface-to-orbit designs and by 25000 otherwise.
    /// For example, a cost of 2 gives √50000 ≈ 223.6, or √10000 = 100 when isSto is true.
    /// </summary>
    public static double ComputeDevelopmentCost(float cost, bool isSto)
    {
        return Math.Sqrt(cost * (isSto ? 5000f : 25000f));
    }

    /// <summary>
    /// Always returns exactly four slots. A shorter list is padded with -1 and ids past the fourth
    /// are dropped, so [5, 14] becomes [5, 14, -1, -1].
    /// </summary>
    public static int[] NormalizeComponentSlots(IReadOnlyList<int> componentIds)
    {
        var result = new[] { -1, -1, -1, -1 };
        for (var i = 0; i < result.Length && i < componentIds.Count; i++)
        {
            result[i] = componentIds[i];
        }

        return result;
    }

    /// <summary>
    /// Matching capability entities are gathered first and destroyed only after the ForEach
    /// enumeration has finished, not inside its callback. One new entity is created per id, so
    /// duplicate ids produce duplicate entities, and an empty list simply clears the unit class's
    /// capabilities.
    /// </summary>
    public static void ReplaceCapabilities(IWorld world, EntityId unitClassEntityId, IReadOnlyList<int> capabilityIds)
    {
        var existingIds = new List<EntityId>();
        world.ForEach<GroundUnitCapability>((capabilityEntityId, ref capability) =>
        {
            if (capability.UnitClassDefEntityId == unitClassEntityId)
            {
                existingIds.Add(capabilityEntityId);
            }
        });

        for (var i = 0; i < existingIds.Count; i++)
        {
            world.DestroyEntity(existingIds[i]);
        }

        for (var i = 0; i < capabilityIds.Count; i++)
        {
            world.CreateEntity().Set(new GroundUnitCapability
            {
                UnitClassDefEntityId = unitClassEntityId,
                CapabilityType = capabilityIds[i]
            });
        }
    }
    /// <summary>
    /// Names are compared ordinally, so they must match the table text exactly, including case and
    /// spacing. The research path is chosen whenever at least one TechnologyDefinition is
    /// registered, in which case the fallback path is never consulted.
    /// </summary>
    public static HashSet<string> GetUnlockedTechnologyNames(IWorld world, IGameRegistry registry, EntityId raceEntityId)
    {
        var unlocked = new HashSet<string>(StringComparer.Ordinal);

        var hasResearchDefinitions = registry.Get<TechnologyDefinition>().GetAll().ToArray().Length > 0;
        if (hasResearchDefinitions)
        {
            // The race id is the entity id truncated to int without overflow checking, matching
            // the RaceId comparison in the fallback path.
            var raceId = unchecked((int)raceEntityId.Id);
            foreach (var techId in TechnologyUnlockState.GetEffectiveUnlockedTechnologies(world, registry, raceId, 0))
            {
                unlocked.Add(TechnologyRegistry.GetTechName(registry, techId));
            }

            return unlocked;
        }

        AddFallbackCompletedTechnologyNames(world, raceEntityId, unlocked);

        return unlocked;
    }

    /// <summary>
    /// Returns false for the invalid id. Otherwise the entity must exist and carry a
    /// ComponentDesign; the object cast makes the null test a plain reference comparison.
    /// </summary>
    public static bool IsStoWeaponDesignValid(IWorld world, EntityId stoWeaponDesignEntityId)
    {
        if (stoWeaponDesignEntityId == EntityId.Invalid)
        {
            return false;
        }

        var design = world.GetEntity(stoWeaponDesignEntityId);
        return (object)design != null && design.Has<ComponentDesign>();
    }

    /// <summary>
    /// Fallback used only when no technology definitions are registered. It scans every
    /// completed-technology component, keeps those whose RaceId equals the truncated race id, and
    /// adds a name only for technology ids the switch below recognises; all other ids are ignored.
    /// </summary>
    private static void AddFallbackCompletedTechnologyNames(
        IWorld world,
        EntityId raceEntityId,
        ISet<string> names)
    {
        world.ForEach<CompletedTechnologyComponent>((_, ref component) =>
        {
            if (component.RaceId != unchecked((int)raceEntityId.Id))
            {
                return;
            }

            if (TryResolveFallbackTechnologyName(component.TechnologyId.ToString(), out var technologyName))
            {
                names.Add(technologyName);
            }
        });
    }

    /// <summary>
    /// Converts known technology id strings to the table names. An unrecognised id yields an empty
    /// name and false. On the fallback path, only table entries whose names appear here can ever be
    /// unlocked, so ids like armour 50 ("Medium Vehicle Armour - ARM 4") stay locked there.
    /// </summary>
    private static bool TryResolveFallbackTechnologyName(string technologyId, out string technologyName)
    {
        technologyName = technologyId switch
        {
            "tech.aurora_65815_ground_unit_base_type_infantry" => "Ground Unit Base Type - Infantry",
            "tech.aurora_65871_ground_unit_base_type_light_vehicle" => "Ground Unit Base Type - Light Vehicle",
            "tech.aurora_65816_ground_unit_base_type_vehicle" => "Ground Unit Base Type - Vehicle",
            "tech.aurora_65818_ground_unit_base_type_heavy_vehicle" => "Ground Unit Base Type - Heavy Vehicle",
            "tech.aurora_65819_ground_unit_base_type_super_heavy_vehicle" => "Ground Unit Base Type - Super-Heavy Vehicle",
            "tech.aurora_65820_ground_unit_base_type_ultra_heavy_vehicle" => "Ground Unit Base Type - Ultra-Heavy Vehicle",
            "tech.aurora_65817_ground_unit_base_type_static" => "Ground Unit Base Type - Static",
            "tech.aurora_65781_light_vehicle_armour_arm_2" => "Light Vehicle Armour - ARM 2",
            "tech.aurora_65814_light_static_armour_arm_1" => "Light Static Armour - ARM 1",
            "tech.aurora_65778_light_infantry_armour_arm_1" => "Light Infantry Armour- ARM 1",
            "tech.aurora_65787_light_personal_weapon_ap_0_5_dam_0_5_shots_1" => "Light Personal Weapon: AP 0.5 DAM 0.5 SHOTS 1",
            "tech.aurora_65788_crew_served_anti_personnel_weapon_ap_1_dam_1_shots_6" => "Crew-Served Anti-Personnel Weapon: AP 1 DAM 1 SHOTS 6",
            "tech.aurora_67770_improved_personal_weapon_ap_1_25_dam_1_25_shots_1" => "Improved Personal Weapon: AP 1.25 DAM 1.25 SHOTS 1",
            "tech.aurora_65790_light_anti_vehicle_weapon_ap_2_dam_6_shot_1" => "Light Anti-Vehicle Weapon: AP 2 DAM 6 SHOT 1",
            "tech.aurora_65798_surface_to_orbit_weaponry" => "Surface to Orbit Weaponry",
            "tech.aurora_67771_infantry_basic_genetic_enhancement" => "Infantry Basic Genetic Enhancement",
            "tech.aurora_65830_no_capability" => "No Capability",
            _ => string.Empty
        };

        // A non-empty name signals a match, since every listed case maps to a non-empty string.
        return technologyName.Length > 0;
    }
    /// <summary>
    /// Unknown components, and components whose family has no member order, are returned as they
    /// are. Otherwise the family list is scanned and the last member that is unlocked and
    /// compatible with the base type wins. For example, with current id 1 in the list 27, 1, 18: 27
    /// may be chosen first, reaching 1 resets the choice to 1, and 18 replaces it only if it passes
    /// both checks.
    /// </summary>
    public static int GetBestAvailableComponent(IWorld world, IGameRegistry registry, EntityId raceEntityId,
        GroundUnitBaseType baseType, int currentComponentId)
    {
        if (!ComponentUpgradeFamilies.TryGetValue(currentComponentId, out var family) ||
            !FamilyMemberOrder.TryGetValue(family, out var members))
        {
            return currentComponentId;
        }

        var best = currentComponentId;
        foreach (var memberId in members)
        {
            // Reaching the current member discards any weaker member chosen before it.
            if (memberId == currentComponentId)
            {
                best = currentComponentId;
                continue;
            }

            // Each member check rebuilds the race's unlocked set through IsComponentUnlocked.
            if (!IsComponentUnlocked(world, registry, raceEntityId, memberId))
            {
                continue;
            }

            // Compatibility is checked against the registry definition so that, for instance, a
            // member not allowed on infantry is never offered for an infantry design.
            var definition = GroundCombatDataRegistry.GetComponentType(memberId);
            if (!IsComponentCompatibleWithBaseType(baseType, definition))
            {
                continue;
            }

            best = memberId;
        }

        return best;
    }

    /// <summary>
    /// The current armour's strength sets the starting bar, and an option replaces it only when it
    /// is unlocked and strictly stronger, so ties keep the earlier pick. For example, with current
    /// strength 2 and unlocked options of strength 4 and 6, the result is the strength-6 option. If
    /// nothing beats the current armour, the current id is returned even when it is not among the
    /// options.
    /// </summary>
    public static int GetBestAvailableArmour(IWorld world, IGameRegistry registry, EntityId raceEntityId,
        GroundUnitBaseType baseType, int currentArmourType)
    {
        var options = GroundCombatDataRegistry.GetArmourTypesForBaseType(baseType);
        var best = currentArmourType;
        var bestStrength = GroundCombatDataRegistry.GetArmourType(currentArmourType).Strength;
        foreach (var option in options)
        {
            if (!IsArmourUnlocked(world, registry, raceEntityId, option.Id))
            {
                continue;
            }

            if (option.Strength <= bestStrength)
            {
                continue;
            }

            bestStrength = option.Strength;
            best = option.Id;
        }

        return best;
    }

    /// <summary>
    /// Returns true as soon as either the armour or any component slot would change, checking
    /// armour first. Slots with ids of zero or below, including the -1 padding from
    /// NormalizeComponentSlots, are skipped.
    /// </summary>
    public static bool IsUnitClassUpgradeable(IWorld world, IGameRegistry registry, EntityId raceEntityId,
        ref GroundUnitClassDef unitClass)
    {
        if (GetBestAvailableArmour(world, registry, raceEntityId, unitClass.BaseType, unitClass.ArmourType) !=
            unitClass.ArmourType)
        {
            return true;
        }

        var slots = new[] { unitClass.ComponentA, unitClass.ComponentB, unitClass.ComponentC, unitClass.ComponentD };
        foreach (var componentId in slots)
        {
            if (componentId <= 0)
            {
                continue;
            }

            if (GetBestAvailableComponent(world, registry, raceEntityId, unitClass.BaseType, componentId) != componentId)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the capability types linked to the unit class in whatever order ForEach visits them;
    /// an empty array means the class has no capabilities.
    /// </summary>
    public static int[] GetCapabilitiesForUnitClass(IWorld world, EntityId unitClassEntityId)
    {
        var capabilities = new List<int>();
        world.ForEach<GroundUnitCapability>((_, ref capability) =>
        {
            if (capability.UnitClassDefEntityId == unitClassEntityId)
            {
                capabilities.Add(capability.CapabilityType);
            }
        });

        return capabilities.ToArray();
    }
}

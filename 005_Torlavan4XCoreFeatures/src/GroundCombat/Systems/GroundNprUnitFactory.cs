/*
 * Creates or reuses ground unit class entities for a race from a fixed table of named blueprints.
 * EnsureUnitClass looks up a blueprint and builds a name from the race name plus the blueprint
 * name. If the race already has a class with that name, it returns it; otherwise it resolves the
 * base type, armour, component and capability definitions from GroundCombatDataRegistry, combines
 * their stats and writes a new entity with MetadataComponent and GroundUnitClassDef. For the two
 * blueprints that carry a weapon profile, it first finds or creates a beam weapon ComponentDesign
 * and stores that design's id on the class. IsHeadquartersBlueprint answers from the same table
 * without touching the world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;

namespace Torlavan4X.Core.Features.GroundCombat.Systems;

/// <summary>
/// Holds no instance state: both entry points read only the static table and the world passed in,
/// so any instance behaves the same.
/// </summary>
internal sealed class GroundNprUnitFactory
{
    /// <summary>
    /// Keys match case-insensitively, so "Light_Infantry" finds "light_infantry". Positional
    /// arguments follow GroundNprUnitBlueprint: name, base type, armour type id, component ids,
    /// capability ids, NonCombat, PointDefence, class type, then an optional weapon profile. Only
    /// sto_battery and sto_pd supply a profile, and only sto_pd sets PointDefence.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, GroundNprUnitBlueprint> Blueprints =
        new Dictionary<string, GroundNprUnitBlueprint>(StringComparer.OrdinalIgnoreCase)
        {
            ["light_infantry"] = new(
                "Militia",
                GroundUnitBaseType.Infantry,
                10,
                new[] { 27 },
                Array.Empty<int>(),
                false,
                false,
                1),
            ["infantry_line"] = new(
                "Infantry",
                GroundUnitBaseType.Infantry,
                10,
                new[] { 1 },
                Array.Empty<int>(),
                false,
                false,
                1),
            ["heavy_infantry"] = new(
                "Heavy Infantry",
                GroundUnitBaseType.Infantry,
                20,
                new[] { 3 },
                Array.Empty<int>(),
                false,
                false,
                2),
            ["anti_tank_team"] = new(
                "AT Team",
                GroundUnitBaseType.Infantry,
                10,
                new[] { 4 },
                Array.Empty<int>(),
                false,
                false,
                4),
            ["anti_air_team"] = new(
                "AA Team",
                GroundUnitBaseType.Infantry,
                10,
                new[] { 11 },
                Array.Empty<int>(),
                false,
                false,
                5),
            ["infantry_hq"] = new(
                "Infantry HQ",
                GroundUnitBaseType.Infantry,
                10,
                new[] { 63 },
                Array.Empty<int>(),
                true,
                false,
                6),
            ["infantry_brigade_hq"] = new(
                "Brigade HQ",
                GroundUnitBaseType.Infantry,
                20,
                new[] { 63, 20 },
                Array.Empty<int>(),
                true,
                false,
                13),
            ["medium_tank"] = new(
                "Medium Tank",
                GroundUnitBaseType.MediumVehicle,
                50,
                new[] { 15 },
                Array.Empty<int>(),
                false,
                false,
                7),
            ["support_tank"] = new(
                "Support Tank",
                GroundUnitBaseType.MediumVehicle,
                50,
                new[] { 9 },
                Array.Empty<int>(),
                false,
                false,
                9),
            ["anti_air_tank"] = new(
                "AA Tank",
                GroundUnitBaseType.MediumVehicle,
                50,
                new[] { 12 },
                Array.Empty<int>(),
                false,
                false,
                8),
            ["tank_brigade_hq"] = new(
                "Armour HQ",
                GroundUnitBaseType.MediumVehicle,
                50,
                new[] { 63, 20 },
                Array.Empty<int>(),
                true,
                false,
                14),
            ["sto_battery"] = new(
                "STO Battery",
                GroundUnitBaseType.Static,
                2,
                new[] { 41 },
                Array.Empty<int>(),
                false,
                false,
                16,
                new GroundNprStoWeaponProfile(12, 1, 750000, 6000)),
            ["sto_pd"] = new(
                "STO PD",
                GroundUnitBaseType.Static,
                1,
                new[] { 41 },
                Array.Empty<int>(),
                false,
                true,
                15,
                new GroundNprStoWeaponProfile(4, 3, 250000, 12000)),
            ["planetary_defence_hq"] = new(
                "PD HQ",
                GroundUnitBaseType.Static,
                1,
                new[] { 63 },
                Array.Empty<int>(),
                true,
                false,
                17),
            ["construction_vehicle"] = new(
                "Construction",
                GroundUnitBaseType.LightVehicle,
                35,
                new[] { 25 },
                Array.Empty<int>(),
                true,
                false,
                26),
            ["survey_team"] = new(
                "Survey",
                GroundUnitBaseType.LightVehicle,
                35,
                new[] { 26 },
                Array.Empty<int>(),
                true,
                false,
                24),
            ["logistics_infantry"] = new(
                "Logistics",
                GroundUnitBaseType.Infantry,
                10,
                new[] { 58 },
                Array.Empty<int>(),
                true,
                false,
                22),
            ["logistics_vehicle"] = new(
                "Logistics Vehicle",
                GroundUnitBaseType.LightVehicle,
                35,
                new[] { 57 },
                Array.Empty<int>(),
                true,
                false,
                21),
            ["boarding_marines"] = new(
                "Boarders",
                GroundUnitBaseType.Infantry,
                20,
                new[] { 18 },
                new[] { 1 },
                false,
                false,
                1),
            ["boarding_hq"] = new(
                "Boarding HQ",
                GroundUnitBaseType.Infantry,
                20,
                new[] { 63 },
                new[] { 1 },
                true,
                false,
                6),
            ["precursor_mech"] = new(
                "Praetorian",
                GroundUnitBaseType.SuperHeavyVehicle,
                120,
                new[] { 16 },
                Array.Empty<int>(),
                false,
                false,
                18),
            ["precursor_leader"] = new(
                "Praetorian Leader",
                GroundUnitBaseType.SuperHeavyVehicle,
                120,
                new[] { 63, 20 },
                Array.Empty<int>(),
                true,
                false,
                19),
            ["swarm_warrior"] = new(
                "Swarm Warrior",
                GroundUnitBaseType.Infantry,
                10,
                new[] { 17 },
                Array.Empty<int>(),
                false,
                false,
                27),
            ["swarm_boarder"] = new(
                "Swarm Boarder",
                GroundUnitBaseType.Infantry,
                10,
                new[] { 17 },
                new[] { 1 },
                false,
                false,
                28),
            ["rakhas_raider"] = new(
                "Rakhas Raider",
                GroundUnitBaseType.Infantry,
                20,
                new[] { 18, 4 },
                Array.Empty<int>(),
                false,
                false,
                3),
            ["rakhas_guard"] = new(
                "Rakhas Guard",
                GroundUnitBaseType.Infantry,
                20,
                new[] { 3, 11 },
                Array.Empty<int>(),
                false,
                false,
                2),
            ["rakhas_support"] = new(
                "Rakhas Support",
                GroundUnitBaseType.LightVehicle,
                35,
                new[] { 9, 57 },
                Array.Empty<int>(),
                true,
                false,
                12),
            ["eldar_assault"] = new(
                "Eldar Assault",
                GroundUnitBaseType.Infantry,
                20,
                new[] { 18 },
                new[] { 10 },
                false,
                false,
                3)
        };

    /// <summary>
    /// Idempotent per race and blueprint: a second call with the same race and blueprint id returns
    /// the class entity made by the first call instead of creating another.
    /// </summary>
    internal EntityId EnsureUnitClass(
        IWorld world,
        EntityId raceId,
        string blueprintId)
    {
        if (!Blueprints.TryGetValue(blueprintId, out var blueprint))
        {
            // An unknown blueprint id yields EntityId.Invalid and creates nothing; a null id makes
            // the dictionary lookup throw ArgumentNullException instead.
            return EntityId.Invalid;
        }

        // For race "Vel" and light_infantry this gives "Vel Militia"; a race without a
        // RaceComponent gives a name like "Race 7 Militia".
        var builtClassName = BuildEntityName(world, raceId, blueprint.Name);
        var existingClass = FindUnitClass(world, raceId, ((FixedString32)builtClassName).ToString());
        if (existingClass != EntityId.Invalid)
        {
            return existingClass;
        }

        // The weapon design is resolved before the class entity exists so its id can be written
        // into GroundUnitClassDef; non-STO blueprints store EntityId.Invalid.
        var stoWeaponDesignId = blueprint.StoWeaponProfile is null
            ? EntityId.Invalid
            : EnsureStoWeaponDesign(world, raceId, blueprint, builtClassName);
        // The registry is keyed by int, so the enum base type is cast to its numeric value for the
        // lookup.
        var baseType = GroundCombatDataRegistry.GetBaseType((int)blueprint.BaseType);
        var armourType = GroundCombatDataRegistry.GetArmourType(blueprint.ArmourType);
        var componentDefinitions = blueprint.ComponentIds
            .Select(GroundCombatDataRegistry.GetComponentType)
            .ToArray();
        var capabilityDefinitions = blueprint.CapabilityIds
            .Select(GroundCombatDataRegistry.GetCapability)
            .ToArray();

        // Size starts from the base type and grows by each component's size, e.g. base 10 with
        // components of size 2 and 3 gives 15; the remaining accumulators start at neutral values
        // for sums and maxima.
        float size = baseType.Size;
        var constructionRating = 0f;
        var unitSupplyCost = 0f;
        var weaponStrengthMod = 1f;
        var hqCapacity = 0;

        foreach (var componentDefinition in componentDefinitions)
        {
            size += (float)componentDefinition.Size;
            constructionRating += (float)componentDefinition.ConstructionRate;
            unitSupplyCost += (float)componentDefinition.SupplyCost;
            // WeaponStrengthMod is the highest Pen or Dmg across all components but never below
            // its starting 1, e.g. Pen 2 and Dmg 3 give 3, while a component with values under 1
            // leaves it at 1.
            weaponStrengthMod = (float)Math.Max(weaponStrengthMod,
                Math.Max(componentDefinition.Pen, componentDefinition.Dmg));
            // HQ capacity takes the largest HQMaxSize among the components instead of summing
            // them, so two HQ components do not add up.
            hqCapacity = Math.Max(hqCapacity, componentDefinition.HQMaxSize);
        }

        // The four slots read below rely on the normalized result having at least four entries,
        // even for blueprints with only one or two components.
        var componentSlots = GroundUnitDesignSupport.NormalizeComponentSlots(blueprint.ComponentIds);
        var builderEntity = world.CreateEntity();
        // Metadata name is what FindUnitClass matches on later; the cast to a fixed 32-character
        // string may not hold a long race name plus blueprint name, so the lookup above matches on
        // the same cut form.
        builderEntity.Set(new MetadataComponent
        {
            Name = (FixedString32)builtClassName
        });
        // ComponentSlots comes from the base type, separate from the ComponentA to ComponentD ids
        // filled from the blueprint; Cost and HitPoints are derived from the summed size and base
        // hit points together with the capability definitions.
        builderEntity.Set(new GroundUnitClassDef
        {
            BaseType = blueprint.BaseType,
            ArmourType = blueprint.ArmourType,
            ComponentA = componentSlots[0],
            ComponentB = componentSlots[1],
            ComponentC = componentSlots[2],
            ComponentD = componentSlots[3],
            Size = size,
            Cost = GroundUnitDesignSupport.ComputeCost(size, capabilityDefinitions),
            ArmourStrengthMod = (float)armourType.Strength,
            WeaponStrengthMod = weaponStrengthMod,
            HitPoints = GroundUnitDesignSupport.ComputeHitPoints(
                baseType.HitPoints, capabilityDefinitions),
            ToHitMod = (float)baseType.ToHitMod,
            MaxSelfFort = (float)baseType.MaxSelfFort,
            MaxFort = (float)baseType.MaxFort,
            ComponentSlots = baseType.ComponentSlots,
            HQCapacity = hqCapacity,
            ConstructionRating = constructionRating,
            UnitSupplyCost = unitSupplyCost,
            NonCombat = blueprint.NonCombat,
            PointDefence = blueprint.PointDefence,
            GUClassType = blueprint.GuClassType,
            RaceEntityId = raceId,
            StoWeaponDesignEntityId = stoWeaponDesignId
        });
        // Capabilities are attached after the entity is created because ReplaceCapabilities needs
        // the new entity id.
        GroundUnitDesignSupport.ReplaceCapabilities(
            world, builderEntity.Id, blueprint.CapabilityIds);
        return builderEntity.Id;
    }

    /// <summary>
    /// True only for known ids whose components include 63, which in the table are infantry_hq,
    /// infantry_brigade_hq, tank_brigade_hq, planetary_defence_hq, boarding_hq and
    /// precursor_leader. Blueprints flagged NonCombat without that component, such as
    /// construction_vehicle, return false, and unknown ids return false.
    /// </summary>
    internal bool IsHeadquartersBlueprint(string blueprintId)
    {
        return Blueprints.TryGetValue(blueprintId, out var blueprint)
               && blueprint.ComponentIds.Contains(63);
    }

    /// <summary>
    /// Matches only entities carrying both GroundUnitClassDef and MetadataComponent whose race
    /// equals raceId and whose name matches case-insensitively; returns EntityId.Invalid when none
    /// does.
    /// </summary>
    private static EntityId FindUnitClass(IWorld world, EntityId raceId, string className)
    {
        var match = EntityId.Invalid;
        world.ForEach((WorldEach2<GroundUnitClassDef, MetadataComponent>)((EntityId entityId,
                ref GroundUnitClassDef unitClass,
                ref MetadataComponent metadata) =>
        {
            // Once a match is stored, every later entity is skipped, so the first match found is
            // the one returned.
            if (match != EntityId.Invalid
                || unitClass.RaceEntityId != raceId
                || !string.Equals(metadata.Name.ToString(), className, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            match = entityId;
        }));
        return match;
    }

    /// <summary>
    /// Finds a ComponentDesign named after the full, uncut class name plus " Battery", e.g. "Vel
    /// STO PD Battery", or creates one. The search compares names only, with no race check; the
    /// race appears in the name only through BuildEntityName.
    /// </summary>
    private static EntityId EnsureStoWeaponDesign(
        IWorld world,
        EntityId raceId,
        GroundNprUnitBlueprint blueprint,
        string className)
    {
        var designName = className + " Battery";
        var match = EntityId.Invalid;
        world.ForEach((WorldEach1<ComponentDesign>)((EntityId entityId, ref ComponentDesign design) =>
        {
            if (match != EntityId.Invalid
                || !string.Equals(design.ComponentName.ToString(), designName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            match = entityId;
        }));
        if (match != EntityId.Invalid)
        {
            return match;
        }

        // The null-forgiving operator holds because EnsureUnitClass calls this method only when
        // StoWeaponProfile is not null.
        var profile = blueprint.StoWeaponProfile!;
        var designEntity = world.CreateEntity();
        // The stats are stored as JSON with camel-case keys taken from the anonymous object, and
        // they also record the point defence flag and the numeric race id.
        designEntity.Set(new ComponentDesign
        {
            CategoryId = (FixedString128)"Core:Weapons",
            ComponentType = (FixedString128)"beam_weapon",
            ComponentName = (FixedString128)designName,
            StatsJson = (FixedString512)JsonSerializer.Serialize(new
            {
                damage = profile.Damage,
                shots = profile.Shots,
                range = profile.Range,
                trackingSpeed = profile.TrackingSpeed,
                isPointDefence = blueprint.PointDefence,
                raceId = raceId.Id
            })
        });
        // The design also gets a MetadataComponent with the same name, alongside the name held in
        // ComponentDesign.
        designEntity.Set(new MetadataComponent { Name = designName });
        return designEntity.Id;
    }

    /// <summary>
    /// A race id with no entity, or an entity without a RaceComponent, falls back to "Race " plus
    /// the numeric id, so a name can always be built.
    /// </summary>
    private static string BuildEntityName(IWorld world, EntityId raceId, string blueprintName)
    {
        var raceEntity = world.GetEntity(raceId);
        var raceName = raceEntity is not null && raceEntity.Has<RaceComponent>()
            ? raceEntity.Get<RaceComponent>().Name.ToString()
            : $"Race {raceId.Id}";
        return $"{raceName} {blueprintName}";
    }

    /// <summary>
    /// Argument order here fixes the meaning of each positional value in the Blueprints table;
    /// StoWeaponProfile defaults to null for blueprints without a weapon design.
    /// </summary>
    private sealed record GroundNprUnitBlueprint(
        string Name,
        GroundUnitBaseType BaseType,
        int ArmourType,
        IReadOnlyList<int> ComponentIds,
        IReadOnlyList<int> CapabilityIds,
        bool NonCombat,
        bool PointDefence,
        int GuClassType,
        GroundNprStoWeaponProfile? StoWeaponProfile = null);

    /// <summary>
    /// The four values are copied into the design's StatsJson as damage, shots, range and
    /// trackingSpeed, e.g. sto_pd supplies 4, 3, 250000 and 12000.
    /// </summary>
    private sealed record GroundNprStoWeaponProfile(
        double Damage,
        double Shots,
        double Range,
        double TrackingSpeed);
}

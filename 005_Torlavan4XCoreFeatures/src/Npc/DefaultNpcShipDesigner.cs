/*
 * Builds NPC ship classes from design templates and keeps one cached class per race and template.
 * DesignShipClass returns the cached class when its stored component signature still matches. It
 * creates a replacement when the signature has changed, or creates a first class when no cache
 * entry exists. Creating a class runs in a fixed order: name and hull, class entity, ShipClass
 * flags and NPC metadata, components picked by the selector, ordnance for missile classes, and
 * finally stats and build cost computed from what was added. The signature is a string of the
 * selector's chosen design ids per slot, and it mirrors most of the slots that assembly fills. A
 * redesign raises the generation, which becomes the Roman numeral suffix, and marks the replaced
 * class obsolete.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.Data;
using Torlavan4X.Core.Features.Npc.Data;
using Torlavan4X.Core.Features.ClassDesign.UI;

namespace Torlavan4X.Core.Features.Npc;

/// <summary>
/// Concrete NPC ship class designer. Selects optimal components from the player's
/// research catalogue, assembles them into a ship class, and calculates build cost.
/// </summary>
public sealed class DefaultNpcShipDesigner : INpcShipDesigner
{
    /// <summary>
    /// Supplies the design chosen for each slot; signature building and assembly both ask this one
    /// instance, so their answers can be compared.
    /// </summary>
    private readonly NpcComponentSelector _selector = new NpcComponentSelector();
    /// <summary>
    /// Used only when a template has missile fire controls and the philosophy's missile strategy is
    /// positive.
    /// </summary>
    private readonly NpcOrdnanceDesigner _ordnanceDesigner = new NpcOrdnanceDesigner();

    /// <inheritdoc />
    EntityId INpcShipDesigner.DesignShipClass(IWorld world, string templateId,
        EntityId raceEntity, in NpcDesignPhilosophyComponent philosophy, IGameRegistry? registry)
        => DesignShipClass(world, templateId, raceEntity, in philosophy, registry);

    /// <inheritdoc />
    public EntityId DesignShipClass(IWorld world, string templateId,
        EntityId raceEntity, in NpcDesignPhilosophyComponent philosophy, IGameRegistry? registry = null)
    {
        // Ensure the static template catalogue is initialised for direct callers.
        NpcShipDesignTemplateRegistry.Initialize();
        // The template drives the hull, name, flags and component counts from here on, while
        // templateId itself is the cache key.
        var template = NpcShipDesignTemplateRegistry.GetById(templateId);

        // 1. Check design cache — return existing class if component signature matches
        if (TryGetCachedDesign(world, raceEntity, templateId, out var existingClass))
        {
            // Check if the cached design is still valid (components haven't changed)
            // Include the racial armour ceiling so a tech change invalidates the cache.
            var currentSignature = ComputeCurrentSignature(world, template,
                in philosophy, registry, raceEntity);
            // If the cached id no longer resolves, or the entity lacks NPC design data, the cached
            // id is returned unchanged without any signature check.
            var existingRef = world.GetEntity(existingClass);
            if (existingRef != null && existingRef.Has<NpcDesignedClassComponent>())
            {
                ref readonly var designComp = ref existingRef.Get<NpcDesignedClassComponent>();
                // Redesign only when a non-empty current signature differs from the stored one.
                // For example, a stored "E12;BW40;..." against a current "E12;BW41;..." (the
                // selector now picks a different beam weapon) produces generation 2, named with a
                // "-II" suffix.
                if (designComp.ComponentSignature.ToString() != currentSignature
                    && !string.IsNullOrEmpty(currentSignature))
                {
                    // Components changed — mark old class obsolete and redesign
                    var newClass = CreateClassFromTemplate(world, raceEntity, templateId,
                        template, in philosophy, designComp.Generation + 1, currentSignature, registry);
                    // If creation failed, the old class stays active and cached, and it is
                    // returned below.
                    if (newClass != EntityId.Invalid)
                    {
                        // Marking obsolete and repointing the cache happen only after the new
                        // class exists, so a failed redesign never leaves the race without a
                        // cached class.
                        MarkObsolete(world, existingClass);
                        UpdateCacheEntry(world, raceEntity, templateId, newClass);
                        return newClass;
                    }
                }
            }
            // Reached for an unchanged signature, a missing or non-NPC entity, or a failed
            // redesign.
            return existingClass;
        }

        // 2. Create new ship class from template
        var signature = ComputeCurrentSignature(world, template, in philosophy, registry, raceEntity);
        // The first design for a race and template always starts at generation 1.
        var classEntityId = CreateClassFromTemplate(world, raceEntity, templateId,
            template, in philosophy, 1, signature, registry);

        // 3. Cache the design
        if (classEntityId != EntityId.Invalid)
        {
            // Only a successfully created class is cached; after a failure no entry is written, so
            // the next call tries again.
            CacheDesign(world, raceEntity, templateId, classEntityId);
        }

        return classEntityId;
    }

    /// <inheritdoc />
    public EntityId DesignShipClassFresh(IWorld world, string templateId,
        EntityId raceEntity, in NpcDesignPhilosophyComponent philosophy, IGameRegistry? registry = null)
    {
        // Skips the cache entirely: nothing is stored, compared or marked obsolete, and the
        // generation is always 1. Repeated calls therefore create separate classes that all carry
        // the same "-I" name.
        NpcShipDesignTemplateRegistry.Initialize();
        var template = NpcShipDesignTemplateRegistry.GetById(templateId);
        var signature = ComputeCurrentSignature(world, template, in philosophy, registry, raceEntity);
        return CreateClassFromTemplate(world, raceEntity, templateId,
            template, in philosophy, 1, signature, registry);
    }

    /// <summary>
    /// Creates and populates one class entity. It returns EntityId.Invalid only when the
    /// registry-created entity can't be fetched. The display name is cut to its first 32
    /// characters. Components must be added before ordnance linking and before build cost, since
    /// cost reads the assembled component list.
    /// </summary>
    private EntityId CreateClassFromTemplate(IWorld world, EntityId raceEntity,
        string templateId, NpcShipDesignTemplateDefinition template,
        in NpcDesignPhilosophyComponent philosophy, int generation, string signature,
        IGameRegistry? registry = null)
    {
        // Generate class name: AuroraName-I or AuroraName-II etc.
        string className = generation <= 1
            ? $"{template.AuroraName}-I"
            : $"{template.AuroraName}-{ToRoman(generation)}";

        int hullId = ResolveHullForTemplate(template);
        var classEntityId = ClassComponentRegistry.CreateClass(world, hullId, className, ownerRaceId: raceEntity, registry: registry);

        var classRef = world.GetEntity(classEntityId);
        if (classRef == null) return EntityId.Invalid;

        // Set up ShipClass with role-based defaults.
        ref var shipClass = ref classRef.Get<ShipClass>();
        // Get hands back a ref; the edits are stored by the Set call below.
        shipClass.MainFunction = MapRoleToMainFunction(template);
        shipClass.Locked = true; // NPCs can't modify design after creation
        shipClass.Commercial = template.HullClass == 2; // Freighter
        // Only a zero-engine template of hull class 1 is flagged as a station, though
        // ResolveHullForTemplate sends every zero-engine template down its first branch.
        shipClass.StationClass = template.EngineCount == 0 && template.HullClass == 1;
        // A zero or negative template duration falls back to 12.0.
        shipClass.PlannedDeployment = template.DeploymentDuration > 0 ? template.DeploymentDuration : 12.0;
        shipClass.Tanker = template.AssignAsTanker;
        shipClass.Collier = template.AssignAsCollier;
        classRef.Set(shipClass);

        // Add display name.
        classRef.Set(new MetadataComponent
        {
            Name = className.Length > 32 ? className[..32] : className
        });

        // Set NPC design metadata.
        classRef.Set(new NpcDesignedClassComponent
        {
            RaceEntityId = raceEntity.Id,
            TemplateId = templateId,
            WeaponType = template.WeaponType,
            EngineCount = template.EngineCount,
            EngineeringSections = template.EngineeringSections,
            Armour = template.Armour,
            Shields = template.Shields,
            HangarCount = template.HangarCount,
            ThermalCount = template.ThermalCountFixed + template.ThermalCountRandom,
            EmCount = template.EmCountFixed + template.EmCountRandom,
            CiwsCount = template.CiwsCountFixed + template.CiwsCountRandom,
            MissileFireControlCount = template.MissileFireControlCount,
            BeamFireControlCount = template.BeamFireControlCount,
            JumpDriveType = template.JumpDriveType,
            GeoSurvey = template.GeoSurvey,
            GravSurvey = template.GravSurvey,
            CargoHolds = template.CargoHolds,
            SalvageModules = template.SalvageModules,
            TroopTransport = template.TroopTransportBase + template.TroopTransportRandom,
            FuelTransfer = template.FuelTransfer,
            FillSpace = template.FillSpace,
            MaxFuelHullPercentage = template.MaxFuelHullPercentage,
            Generation = generation,
            ComponentSignature = signature
        });

        // Assemble components.
        AssembleComponents(world, classEntityId, template, in philosophy);

        // Design and link ordnance for missile-armed classes.
        if (template.MissileFireControlCount > 0 && philosophy.MissileStrategy > 0)
        {
            // The missile strategy passed in has already been checked positive; the resulting
            // ordnance ids are then linked to this class.
            var ordnanceIds = _ordnanceDesigner.DesignOrdnance(world, raceEntity, in philosophy, philosophy.MissileStrategy);
            NpcOrdnanceDesigner.LinkOrdnanceToShipClass(world, classEntityId, ordnanceIds, in philosophy);
        }

        // Must run last, because it reads the components added above and stores class stats and
        // build cost on the class entity.
        CalculateAndSetBuildCost(world, classEntityId);
        return classEntityId;
    }

    /// <summary>
    /// Computes a deterministic signature string from the components currently
    /// selected for this template. Used for cache invalidation.
    /// </summary>
    private string ComputeCurrentSignature(IWorld world,
        NpcShipDesignTemplateDefinition template,
        in NpcDesignPhilosophyComponent philosophy,
        IGameRegistry? registry = null, EntityId raceEntity = default)
    {
        // Each slot becomes key, chosen design id and ";" in a fixed order, so identical
        // selections always give an identical string.
        var sb = new StringBuilder(128);

        bool isFreighter = template.HullClass == 2;
        // The engine slot is always written, even for zero-engine templates, so a newly chosen
        // engine also invalidates station designs.
        var engSel = _selector.SelectEngine(world, isFreighter);
        sb.Append("E").Append(engSel.DesignEntityId.Id).Append(';');

        // These cases match AssembleWeapons; other weapon types write no weapon slot.
        switch (template.WeaponType)
        {
            case 1: case 2: case 7: case 13:
                AppendSlot(sb, "BW", _selector.SelectBeamWeapon(world));
                break;
            case 6:
                AppendSlot(sb, "ML", _selector.SelectMissileLauncher(world));
                AppendSlot(sb, "MG", _selector.SelectMagazine(world));
                break;
            case 9:
                AppendSlot(sb, "BW", _selector.SelectBeamWeapon(world));
                AppendSlot(sb, "ML", _selector.SelectMissileLauncher(world));
                AppendSlot(sb, "MG", _selector.SelectMagazine(world));
                break;
            case 10: case 11: case 15:
                AppendSlot(sb, "BW", _selector.SelectBeamWeapon(world));
                break;
        }

        // Fire control slots appear only for positive counts; the counts themselves aren't
        // encoded, since they come from the template.
        if (template.BeamFireControlCount > 0)
            AppendSlot(sb, "BFC", _selector.SelectBeamFireControl(world));
        if (template.MissileFireControlCount > 0)
            AppendSlot(sb, "MFC", _selector.SelectMissileFireControl(world));

        // Fixed and random parts are summed as in AssembleComponents, so a sensor slot appears
        // whenever the sum is positive.
        int thermalCount = template.ThermalCountFixed + template.ThermalCountRandom;
        int emCount = template.EmCountFixed + template.EmCountRandom;
        if (thermalCount > 0)
            AppendSlot(sb, "TH", _selector.SelectThermalSensor(world));
        if (emCount > 0)
            AppendSlot(sb, "EM", _selector.SelectEMSensor(world));
        if (template.JumpDriveType > 0)
            AppendSlot(sb, "JD", _selector.SelectJumpDrive(world, isFreighter));
        if (template.GeoSurvey > 0)
            AppendSlot(sb, "GS", _selector.SelectGeoSurvey(world));
        if (template.GravSurvey > 0)
            AppendSlot(sb, "GV", _selector.SelectGravSurvey(world));

        // These four slots are always written. Assembly always tries bridge, crew quarters and
        // fuel storage, but adds engineering only when the template has sections.
        AppendSlot(sb, "BR", _selector.SelectBridge(world));
        AppendSlot(sb, "EN", _selector.SelectEngineering(world));
        AppendSlot(sb, "CQ", _selector.SelectCrewQuarters(world));
        AppendSlot(sb, "FS", _selector.SelectFuelStorage(world));

        // Include the racial armour ceiling in the signature so the cache
        // invalidates when research raises the max armour thickness tier.
        if (registry != null)
        {
            // Armour tech enters only when a registry is supplied; a null result is written as
            // "none".
            var armourInfo = ClassDesignArmourTechResolver.Resolve(world, registry, raceEntity);
            sb.Append("AR").Append(armourInfo?.TechId ?? "none").Append(';');
        }

        // Stabilisation, terraforming, colonist, cargo-hold and troop-transport choices are not
        // part of the string, so a change in those alone keeps the cached class.
        return sb.ToString();
    }

    /// <summary>
    /// Writes the design id whether or not the selection is valid.
    /// </summary>
    private static void AppendSlot(StringBuilder sb, string key, NpcComponentSelector.SelectionResult sel)
    {
        sb.Append(key).Append(sel.DesignEntityId.Id).Append(';');
    }

    /// <summary>
    /// Only sets Obsolete; the class entity stays in the world. A missing entity or ShipClass is
    /// skipped silently.
    /// </summary>
    private static void MarkObsolete(IWorld world, EntityId classEntityId)
    {
        var classRef = world.GetEntity(classEntityId);
        if (classRef == null || !classRef.Has<ShipClass>()) return;

        ref var shipClass = ref classRef.Get<ShipClass>();
        shipClass.Obsolete = true;
        classRef.Set(shipClass);
    }

    /// <summary>
    /// Updates the cache entry for a given template to point to a new class entity.
    /// </summary>
    private static void UpdateCacheEntry(IWorld world, EntityId raceEntity,
        string templateId, EntityId newClassEntityId)
    {
        // Repoints the first entry whose template id matches; the cache is reached by ref and
        // written back with Set.
        var raceRef = world.GetEntity(raceEntity);
        if (raceRef == null || !raceRef.Has<NpcShipDesignCacheComponent>()) return;

        ref var cache = ref raceRef.Get<NpcShipDesignCacheComponent>();
        // A cache without an array is left as is, so nothing gets recorded in that case.
        if (cache.Entries == null) return;

        for (int i = 0; i < cache.Count; i++)
        {
            if (cache.Entries[i].TemplateId.ToString() == templateId)
            {
                cache.Entries[i].ShipClassEntityId = newClassEntityId.Id;
                raceRef.Set(cache);
                return;
            }
        }

        // Not found — add as new entry.
        CacheDesign(world, raceEntity, templateId, newClassEntityId);
    }

    /// <summary>
    /// Adds components in a fixed order. Each loop asks the selector again for every unit and adds
    /// quantity 1 per call, while the main drives go in as one call carrying the template's
    /// EngineCount. Any slot whose selection is invalid is skipped without error.
    /// </summary>
    private void AssembleComponents(IWorld world, EntityId classEntityId,
        NpcShipDesignTemplateDefinition template, in NpcDesignPhilosophyComponent philosophy)
    {
        // Bridge (required by hull for minimum crew).
        AddComponentIfAvailable(world, classEntityId, _selector.SelectBridge(world));

        // Engineering sections (fixed count from template).
        for (int i = 0; i < template.EngineeringSections; i++)
        {
            AddComponentIfAvailable(world, classEntityId, _selector.SelectEngineering(world));
        }

        // Main drives.
        bool isFreighter = template.HullClass == 2;
        var engineSelection = _selector.SelectEngine(world, isFreighter);
        // No drive is added when no engine is available or EngineCount is zero.
        if (engineSelection.IsValid)
        {
            int engineCount = template.EngineCount;
            if (engineCount > 0)
            {
                ClassComponentRegistry.AddComponent(world, classEntityId,
                    engineSelection.DesignEntityId.Id, engineCount);
            }
        }

        // Crew quarters (one base unit).
        AddComponentIfAvailable(world, classEntityId, _selector.SelectCrewQuarters(world));

        // Fuel storage.
        AddComponentIfAvailable(world, classEntityId, _selector.SelectFuelStorage(world));

        // Weapon components by type.
        AssembleWeapons(world, classEntityId, template);

        // Fire controls.
        for (int i = 0; i < template.BeamFireControlCount; i++)
        {
            AddComponentIfAvailable(world, classEntityId, _selector.SelectBeamFireControl(world));
        }
        for (int i = 0; i < template.MissileFireControlCount; i++)
        {
            AddComponentIfAvailable(world, classEntityId, _selector.SelectMissileFireControl(world));
        }

        // Sensors.
        int thermalCount = template.ThermalCountFixed + template.ThermalCountRandom;
        int emCount = template.EmCountFixed + template.EmCountRandom;
        // These counts use the same fixed plus random sums that are stored on
        // NpcDesignedClassComponent.
        for (int i = 0; i < thermalCount; i++)
        {
            AddComponentIfAvailable(world, classEntityId, _selector.SelectThermalSensor(world));
        }
        for (int i = 0; i < emCount; i++)
        {
            AddComponentIfAvailable(world, classEntityId, _selector.SelectEMSensor(world));
        }
        for (int i = 0; i < template.GeoSurvey; i++)
        {
            AddComponentIfAvailable(world, classEntityId, _selector.SelectGeoSurvey(world));
        }
        for (int i = 0; i < template.GravSurvey; i++)
        {
            AddComponentIfAvailable(world, classEntityId, _selector.SelectGravSurvey(world));
        }

        // Jump drive.
        if (template.JumpDriveType > 0)
        {
            // Only a positive JumpDriveType matters here; its exact value isn't used.
            var jdSelection = _selector.SelectJumpDrive(world, isFreighter);
            AddComponentIfAvailable(world, classEntityId, jdSelection);
        }

        // Jump stabilisation modules.
        for (int i = 0; i < template.StabilisationModules; i++)
        {
            AddComponentIfAvailable(world, classEntityId, _selector.SelectJumpStabilisation(world));
        }

        // Civilian modules (freighters).
        for (int i = 0; i < template.TerraformingModules; i++)
        {
            AddComponentIfAvailable(world, classEntityId, _selector.SelectTerraforming(world));
        }
        for (int i = 0; i < template.ColonistModules; i++)
        {
            AddComponentIfAvailable(world, classEntityId, _selector.SelectColonistTransport(world));
        }
        for (int i = 0; i < template.CargoHolds; i++)
        {
            AddComponentIfAvailable(world, classEntityId, _selector.SelectCargoHold(world));
        }
        {
            // Base plus random, the same sum stored on the class metadata and used by hull
            // resolution.
            int troopTransport = template.TroopTransportBase + template.TroopTransportRandom;
            for (int i = 0; i < troopTransport; i++)
            {
                AddComponentIfAvailable(world, classEntityId, _selector.SelectTroopTransport(world));
            }
        }
    }

    /// <summary>
    /// Adds one unit per weapon slot; weapon types not listed, including zero, add no weapon.
    /// </summary>
    private void AssembleWeapons(IWorld world, EntityId classEntityId,
        NpcShipDesignTemplateDefinition template)
    {
        switch (template.WeaponType)
        {
            case 1: // BeamOnly
            case 2: // BeamDefensive
            case 7: // SurveyBeam
            case 13: // FleetFlagship
                AddComponentIfAvailable(world, classEntityId, _selector.SelectBeamWeapon(world));
                break;

            case 6: // MissileOnly
                AddComponentIfAvailable(world, classEntityId, _selector.SelectMissileLauncher(world));
                AddComponentIfAvailable(world, classEntityId, _selector.SelectMagazine(world));
                break;

            case 9: // Combined
                AddComponentIfAvailable(world, classEntityId, _selector.SelectBeamWeapon(world));
                AddComponentIfAvailable(world, classEntityId, _selector.SelectMissileLauncher(world));
                AddComponentIfAvailable(world, classEntityId, _selector.SelectMagazine(world));
                break;

            case 10: // PDC
            case 11: // Mining Laser
            case 15: // FleetBeam
                AddComponentIfAvailable(world, classEntityId, _selector.SelectBeamWeapon(world));
                break;
        }
    }

    /// <summary>
    /// Adds exactly one unit, or nothing when the selector found no valid design.
    /// </summary>
    private static void AddComponentIfAvailable(IWorld world, EntityId classEntityId,
        NpcComponentSelector.SelectionResult selection)
    {
        if (!selection.IsValid) return;
        ClassComponentRegistry.AddComponent(world, classEntityId, selection.DesignEntityId.Id, 1);
    }

    /// <summary>
    /// Calculates build cost from the ship's assembled components and updates
    /// both the <see cref="ShipClass"/> totals and <see cref="ClassBuildCost"/>.
    /// </summary>
    private static void CalculateAndSetBuildCost(IWorld world, EntityId classEntityId)
    {
        // With no components, stats and build cost are left unset on the class.
        var designs = ClassComponentRegistry.GetClassComponentDesigns(world, classEntityId);
        if (designs.Count == 0) return;

        var aggregates = new List<ClassDesign.Calculations.ComponentAggregate>();
        foreach (var (designId, design, quantity) in designs)
        {
            var designRef = world.GetEntity(designId);
            // A design without a status component counts as Active.
            var status = designRef != null && designRef.Has<ComponentDesignStatus>()
                ? designRef.Get<ComponentDesignStatus>().State
                : DesignState.Active;

            // Stats come from each design's stored JSON, parsed with the selector's own parser.
            var stats = NpcComponentSelector.ParseStats(design.StatsJson.ToString());
            aggregates.Add(new ClassDesign.Calculations.ComponentAggregate
            {
                Design = design,
                Status = status,
                Quantity = quantity,
                Stats = stats
            });
        }

        var classRef = world.GetEntity(classEntityId);
        if (classRef == null || !classRef.Has<ShipClass>()) return;

        ref var shipClass = ref classRef.Get<ShipClass>();
        var input = new ClassDesign.Calculations.CalculationInput
        {
            ShipClass = shipClass,
            Components = aggregates
        };

        // Calculate full class stats and persist them.
        var classStats = ClassDesign.Calculations.ShipClassCalculator.Calculate(input);

        // Overwrite class size with the calculated total.
        shipClass.TotalSize = classStats.FinalSizeHS;
        // TotalSize is replaced by the calculator's final size before saving, and the full stats
        // are stored as their own component.
        classRef.Set(shipClass);
        classRef.Set(classStats);

        // Build cost is computed from the same input object that was used for the stats.
        var buildCost = ClassDesign.Calculations.ShipClassCalculator.CalculateBuildCost(input);
        classRef.Set(buildCost);
    }

    /// <summary>
    /// Linear scan over the first Count entries, where the first matching template wins. The
    /// returned id is rebuilt from the stored Id with 0 as its second argument.
    /// </summary>
    private static bool TryGetCachedDesign(IWorld world, EntityId raceEntity,
        string templateId, out EntityId classEntityId)
    {
        classEntityId = EntityId.Invalid;
        var raceRef = world.GetEntity(raceEntity);
        if (raceRef == null || !raceRef.Has<NpcShipDesignCacheComponent>()) return false;

        ref var cache = ref raceRef.Get<NpcShipDesignCacheComponent>();
        if (cache.Entries == null) return false;

        for (int i = 0; i < cache.Count; i++)
        {
            if (cache.Entries[i].TemplateId.ToString() == templateId)
            {
                classEntityId = new EntityId(cache.Entries[i].ShipClassEntityId, 0);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Appends without checking whether the template already has an entry; repointing an existing
    /// entry is UpdateCacheEntry's job.
    /// </summary>
    private static void CacheDesign(IWorld world, EntityId raceEntity,
        string templateId, EntityId classEntityId)
    {
        var raceRef = world.GetEntity(raceEntity);
        if (raceRef == null) return;

        if (!raceRef.Has<NpcShipDesignCacheComponent>())
        {
            // The cache is fixed at 64 slots.
            raceRef.Set(new NpcShipDesignCacheComponent
            {
                Entries = new NpcShipDesignCacheEntry[64],
                Count = 0
            });
        }

        ref var cache = ref raceRef.Get<NpcShipDesignCacheComponent>();

        if (cache.Entries == null)
            cache.Entries = new NpcShipDesignCacheEntry[64];

        // Once 64 entries exist, new designs are not cached. DesignShipClass then creates a fresh
        // generation-1 class on every later call for those templates.
        if (cache.Count < 64)
        {
            cache.Entries[cache.Count] = new NpcShipDesignCacheEntry
            {
                TemplateId = templateId,
                ShipClassEntityId = classEntityId.Id
            };
            cache.Count++;
            raceRef.Set(cache);
        }
    }

    // ---------------------------------------------------------------------
    // Template -> hull / role helpers
    // ---------------------------------------------------------------------

    /// <summary>
    /// Maps a design template to a hull class ID.
    /// </summary>
    private static int ResolveHullForTemplate(NpcShipDesignTemplateDefinition template)
    {
        // Stations / non-combatant infrastructure.
        if (template.EngineCount == 0)
            return template.WeaponType switch
            {
                <= 0        => 150,  // unarmed station
                6 or 7 or 9 => 101,
                _           => 126,
            };

        // Hauler hull.
        bool isHauler = template.HullClass == 3
                     || template.Role == 11
                     || template.Role == 13;
        // Checks run in order: zero engines, then hauler, then freighter, then role. A zero-engine
        // freighter therefore takes the first branch, and a HullClass 3 template never reaches the
        // freighter branch. For example, EngineCount 0 gives 101 with WeaponType 6 and 150 with
        // WeaponType 0.
        if (isHauler)
            return 80;

        // Role 3 maps to 28 here but to 16 on a military hull, and troop capacity is checked only
        // after the role cases.
        if (template.HullClass == 2) // Freighter — only intended for civilian commerce
        {
            if (template.Role == 12) return 42;
            if (template.Role == 10) return 35;
            if (template.Role == 3)  return 28;
            if (template.TroopTransportBase + template.TroopTransportRandom > 0) return 36;
            // Non-freighter templates continue to the role table below, where unlisted roles such
            // as 6 fall back to 1.
            return 120; // generic civilian
        }

        // Military vessel — pick a role-tuned warship hull.
        return template.Role switch
        {
            1  => 1,
            2  => 89,
            3  => 16,
            4  => 22,
            5  => 36,
            7  => 18,
            8  => 23,
            9  => 39,
            10 => 35,
            11 => 80,
            12 => 42,
            13 => 80,
            14 => 20,
            15 => 68,
            _  => 1,
        };
    }

    /// <summary>
    /// Maps the template role to the ShipClass MainFunction value.
    /// </summary>
    private static int MapRoleToMainFunction(NpcShipDesignTemplateDefinition template)
    {
        // Geological survey is checked before gravitational, so a role 3 template with both gets
        // 7.
        if (template.Role == 3) // MiningVessel
        {
            if (template.GeoSurvey > 0) return 7;
            if (template.GravSurvey > 0) return 6;
            return 5;
        }

        // Only roles 10 and 12 differ from the default of 1; every other role, listed or not, maps
        // to 1.
        return template.Role switch
        {
            1  => 1,
            2  => 1,
            4  => 1,
            5  => 1,
            7  => 1,
            8  => 1,
            9  => 1,
            10 => 7,
            11 => 1,
            12 => 14,
            13 => 1,
            14 => 1,
            15 => 1,
            _  => 1
        };
    }

    /// <summary>
    /// Handles 1 to 20 by greedily subtracting X, IX, V, IV and I; anything outside that range
    /// comes back as plain digits. For example, 14 takes X, leaves 4, then IV, giving "XIV", while
    /// 21 gives "21".
    /// </summary>
    private static string ToRoman(int number)
    {
        if (number <= 0) return number.ToString();
        if (number > 20) return number.ToString();

        var sb = new StringBuilder();
        int[] values = { 10, 9, 5, 4, 1 };
        string[] numerals = { "X", "IX", "V", "IV", "I" };

        for (int i = 0; i < values.Length; i++)
        {
            while (number >= values[i])
            {
                sb.Append(numerals[i]);
                number -= values[i];
            }
        }

        return sb.ToString();
    }
}

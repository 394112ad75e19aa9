using System;
using Torlavan.Api;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ClassDesign.UI;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;

namespace Torlavan4X.Core.Features.ClassDesign.Data;

/// <summary>
/// Game-layer service for ShipClass entity CRUD and queries.
/// </summary>
public static class ClassComponentRegistry
{
    /// <summary>
    /// Get all ShipClass entities in the world.
    /// </summary>
    public static System.Collections.Generic.List<(EntityId Id, ShipClass Class)> GetAllClasses(IWorld world)
    {
        var results = new System.Collections.Generic.List<(EntityId, ShipClass)>();
        world.ForEach<ShipClass>((EntityId id, ref ShipClass sc) =>
        {
            results.Add((id, sc));
        });
        return results;
    }

    /// <summary>
    /// Get all ShipClass entities sorted alphabetically by ClassName.
    /// </summary>
    public static System.Collections.Generic.List<(EntityId Id, ShipClass Class)> GetAllClassesSorted(IWorld world)
    {
        var results = GetAllClasses(world);
        // OrdinalIgnoreCase gives a culture-independent order in which names differing only by
        // case sort together.
        results.Sort((a, b) => string.Compare(a.Class.ClassName.ToString(), b.Class.ClassName.ToString(), System.StringComparison.OrdinalIgnoreCase));
        return results;
    }

    /// <summary>
    /// All buildable fighter classes (FighterClass flag, or TotalSize above 0 up to 10) for industry setup.
    /// Returns id, class instance, and build cost.
    /// </summary>
    public static System.Collections.Generic.List<(EntityId Id, ShipClass Class, ClassBuildCost BuildCost)> GetAvailableFighterClassesForIndustry(IWorld world)
    {
        var results = new System.Collections.Generic.List<(EntityId Id, ShipClass Class, ClassBuildCost BuildCost)>();
        world.ForEach<ShipClass, ClassBuildCost>(
            (EntityId id, ref ShipClass shipClass, ref ClassBuildCost buildCost) =>
            {
                // Fighter rule: the FighterClass flag, or a TotalSize above 0 and at most 10; &&
                // binds tighter than ||, so a size of 8 qualifies without the flag. Obsolete
                // classes are always excluded, even when flagged.
                if (!(shipClass.FighterClass || shipClass.TotalSize > 0 && shipClass.TotalSize <= 10) || shipClass.Obsolete)
                    return;
                results.Add((id, shipClass, buildCost));
            });
        results.Sort((a, b) => string.Compare(a.Class.ClassName.ToString(), b.Class.ClassName.ToString(), System.StringComparison.OrdinalIgnoreCase));
        return results;
    }

    /// <summary>
    /// All buildable circumstellar stations (StationClass == true) for industry setup.
    /// </summary>
    public static System.Collections.Generic.List<(EntityId Id, ShipClass Class, ClassBuildCost BuildCost)> GetAvailableStationClassesForIndustry(IWorld world)
    {
        var results = new System.Collections.Generic.List<(EntityId Id, ShipClass Class, ClassBuildCost BuildCost)>();
        world.ForEach<ShipClass, ClassBuildCost>(
            (EntityId id, ref ShipClass shipClass, ref ClassBuildCost buildCost) =>
            {
                if (!shipClass.StationClass || shipClass.Obsolete)
                    return;
                results.Add((id, shipClass, buildCost));
            });
        results.Sort((a, b) => string.Compare(a.Class.ClassName.ToString(), b.Class.ClassName.ToString(), System.StringComparison.OrdinalIgnoreCase));
        return results;
    }

    /// <summary>
    /// Group ShipClass entities by hull description for the tree view.
    /// Returns a dictionary keyed by HullDescriptionId, each containing a list of classes.
    /// </summary>
    public static System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<(EntityId Id, ShipClass Class)>> GetClassesByHullType(IWorld world)
    {
        var dict = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<(EntityId, ShipClass)>>();

        foreach (var (id, sc) in GetAllClasses(world))
        {
            var hullKey = sc.HullDescriptionId;
            // Groups keep GetAllClasses order and are not sorted; a hull id with no classes has no
            // key.
            if (!dict.TryGetValue(hullKey, out var list))
            {
                list = new System.Collections.Generic.List<(EntityId, ShipClass)>();
                dict[hullKey] = list;
            }
            list.Add((id, sc));
        }

        return dict;
    }

    /// <summary>
    /// Get a ShipClass entity's component data, or null if not found.
    /// </summary>
    public static ShipClass? GetClass(IWorld world, EntityId entityId)
    {
        var entity = world.GetEntity(entityId);
        // Null both when the entity does not exist and when it exists without a ShipClass.
        return entity?.Has<ShipClass>() == true ? entity.Get<ShipClass>() : null;
    }

    /// <summary>
    /// Get all ClassComponent entities belonging to a given class.
    /// </summary>
    public static System.Collections.Generic.List<(EntityId Id, ClassComponent Comp)> GetClassComponents(IWorld world, EntityId classEntityId)
    {
        var results = new System.Collections.Generic.List<(EntityId, ClassComponent)>();
        var targetId = classEntityId.Id;
        world.ForEach<ClassComponent>((EntityId id, ref ClassComponent cc) =>
        {
            // Class links are stored as the bare Id, so a destroyed class whose id is reused by a
            // new entity would match the same components.
            if (cc.ShipClassEntityId == targetId)
                results.Add((id, cc));
        });
        return results;
    }

    /// <summary>
    /// Resolve the component design entities installed on a class.
    /// </summary>
    public static System.Collections.Generic.List<(EntityId Id, ComponentDesign ComponentDesign, int Quantity)> GetClassComponentDesigns(IWorld world, EntityId classEntityId)
    {
        var results = new System.Collections.Generic.List<(EntityId, ComponentDesign, int)>();
        foreach (var (_, cc) in GetClassComponents(world, classEntityId))
        {
            var designEntity = ResolveComponentDesignEntity(world, cc.ComponentDesignEntityId);
            if (designEntity != null && designEntity.Has<ComponentDesign>())
                results.Add((designEntity.Id, designEntity.Get<ComponentDesign>(), cc.Quantity));
        }
        return results;
    }

    /// <summary>
    /// Component design links are stored as a bare long id without a generation, so the entity is
    /// recovered from that number alone; returns null when nothing matches.
    /// </summary>
    private static IEntityRef? ResolveComponentDesignEntity(IWorld world, long componentDesignEntityId)
    {
        // Direct lookup using the stored id with generation 0.
        var descriptorLookup = world.GetEntity(new EntityId(componentDesignEntityId, 0));
        // A hit here returns the generation-0 entity without checking that it carries a
        // ComponentDesign; callers test Has<ComponentDesign>() themselves.
        if (descriptorLookup != null)
            return descriptorLookup;

        // Fallback: search the component designs for an entity with the stored id.
        var resolved = EntityId.Invalid;
        world.ForEach<ComponentDesign>((EntityId id, ref ComponentDesign _) =>
        {
            // Keeps the first match in ForEach order and ignores later entities with the same id
            // but another generation.
            if (resolved == EntityId.Invalid && id.Id == componentDesignEntityId)
                resolved = id;
        });
        return resolved == EntityId.Invalid ? null : world.GetEntity(resolved);
    }

    /// <summary>
    /// Add a component design to a class. Creates a ClassComponent entity.
    /// If the design already exists on the class, increments quantity.
    /// </summary>
    public static EntityId AddComponent(IWorld world, EntityId classEntityId, long designEntityId, int quantity = 1)
    {
        // Check if this component design is already on this class
        var existing = GetClassComponents(world, classEntityId);
        foreach (var (id, cc) in existing)
        {
            // At most one ClassComponent per design per class is kept; a repeat add merges into
            // its Quantity instead of creating a second row. Example: adding 2 to an existing 3
            // stores 5.
            if (cc.ComponentDesignEntityId == designEntityId)
            {
                // ClassComponent is copied out of the query, so the changed copy must be written
                // back with Set to take effect.
                var updated = cc;
                updated.Quantity += quantity;
                var ent = world.GetEntity(id);
                // If the entity vanished between the query and here, the update is silently
                // dropped but its id is still returned.
                ent?.Set(updated);
                return id;
            }
        }

        // Create new ClassComponent entity
        var entity = world.CreateEntity();
        entity.Set(new ClassComponent
        {
            ShipClassEntityId = classEntityId.Id,
            ComponentDesignEntityId = designEntityId,
            Quantity = quantity
        });
        return entity.Id;
    }

    /// <summary>
    /// Remove a component design from a class. Decrements quantity or destroys entity.
    /// </summary>
    public static bool RemoveComponent(IWorld world, EntityId classEntityId, long designEntityId, int quantity = 1)
    {
        var existing = GetClassComponents(world, classEntityId);
        foreach (var (id, cc) in existing)
        {
            if (cc.ComponentDesignEntityId == designEntityId)
            {
                // Removing as many or more than are installed destroys the row, so Quantity never
                // drops to zero or below. Example: 3 installed, remove 5, row destroyed.
                if (cc.Quantity <= quantity)
                {
                    world.DestroyEntity(id);
                }
                else
                {
                    var updated = cc;
                    updated.Quantity -= quantity;
                    var ent = world.GetEntity(id);
                    ent?.Set(updated);
                }
                return true;
            }
        }
        // False means the design was not installed on this class; nothing changed.
        return false;
    }

    /// <summary>
    /// Create a new ShipClass entity.
    /// </summary>
    public static EntityId CreateClass(
        IWorld world,
        long hullDescriptionId,
        string className,
        int nameThemeHandle = 1,
        double crewDesignEfficiency = 1.0,
        EntityId ownerRaceId = default,
        Torlavan.Api.Data.IGameRegistry? registry = null)
    {
        var entity = world.CreateEntity();
        // Without a registry no armour tech is resolved and ArmourTechId ends up as an empty
        // string.
        var armourTech = registry == null
            ? null
            : ClassDesignArmourTechResolver.Resolve(world, registry, ownerRaceId);
        var sc = new ShipClass
        {
            ClassName = className,
            HullDescriptionId = hullDescriptionId,
            OwnerRaceId = ownerRaceId.Id > 0 ? ownerRaceId : EntityId.Invalid,
            PlannedDeployment = 3.0,
            NameThemeHandle = nameThemeHandle,
            CrewDesignEfficiency = crewDesignEfficiency,
            CommanderPriority = 5,
            PDProtectionPriority = 5,
            MaintPriority = 5,
            RefuelPriority = 5,
            ResupplyPriority = 5,
            ArmourTechId = armourTech?.TechId ?? string.Empty
        };
        entity.Set(sc);

        // Add empty build cost and operational stats
        entity.Set(new ClassBuildCost());
        entity.Set(new ClassOperational());

        // Add empty ordnance template data
        entity.Set(default(ShipClassOrdnanceTemplate));
        return entity.Id;
    }

    /// <summary>
    /// Check whether a class can be built (all design components not in Development).
    /// </summary>
    public static bool IsClassBuildable(IWorld world, EntityId classEntityId)
    {
        var designs = GetClassComponentDesigns(world, classEntityId);
        // Components whose design cannot be resolved are skipped, as are designs without a status,
        // so both count as buildable; a class with no components is buildable.
        foreach (var (id, cd, _) in designs)
        {
            var entity = world.GetEntity(id);
            if (entity?.Has<ComponentDesignStatus>() == true)
            {
                var status = entity.Get<ComponentDesignStatus>();
                if (status.State == DesignState.Development)
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Copy a ShipClass entity and all its component references.
    /// </summary>
    public static EntityId CopyClass(IWorld world, EntityId sourceEntityId)
    {
        var source = GetClass(world, sourceEntityId)
            ?? throw new System.InvalidOperationException($"ShipClass entity {sourceEntityId} not found.");

        var sourceEntity = world.GetEntity(sourceEntityId);

        var newName = source.ClassName.ToString() + " - Copy";
        // No registry is passed, so the copy gets an empty ArmourTechId from CreateClass; the
        // assignment from source below then overwrites it.
        var newId = CreateClass(
            world,
            source.HullDescriptionId,
            newName,
            source.NameThemeHandle,
            source.CrewDesignEfficiency,
            source.OwnerRaceId);

        // Copy ShipClass data to the new entity
        var newEntity = world.GetEntity(newId);
        if (newEntity != null)
        {
            // Starting from the full source value carries over every field, including ArmourTechId
            // and HullDescriptionId; the lines below restate most fields and reset only the name,
            // Locked and TotalBuilt.
            var sc = source;
            sc.ClassName = newName;
            sc.MainFunction = source.MainFunction;
            sc.TotalSize = source.TotalSize;
            sc.ArmourThickness = source.ArmourThickness;
            sc.ArmourWidth = source.ArmourWidth;
            sc.PlannedDeployment = source.PlannedDeployment;
            // A copy is always unlocked and starts with no ships built, so it can be edited and
            // deleted.
            sc.Locked = false;
            sc.Obsolete = source.Obsolete;
            sc.Commercial = source.Commercial;
            sc.FighterClass = source.FighterClass;
            sc.StationClass = source.StationClass;
            sc.TotalBuilt = 0;
            sc.Collier = source.Collier;
            sc.SupplyShip = source.SupplyShip;
            sc.Tanker = source.Tanker;
            sc.RefuelPriority = source.RefuelPriority;
            sc.CommanderPriority = source.CommanderPriority;
            sc.ResupplyPriority = source.ResupplyPriority;
            sc.MaintPriority = source.MaintPriority;
            sc.PDProtectionPriority = source.PDProtectionPriority;
            sc.MinimumFuel = source.MinimumFuel;
            sc.MinimumSupplies = source.MinimumSupplies;
            sc.Prefix = source.Prefix;
            sc.Suffix = source.Suffix;
            sc.RandomShipNameFromTheme = source.RandomShipNameFromTheme;
            sc.SeniorCO = source.SeniorCO;
            sc.Conscript = source.Conscript;
            sc.NoArmour = source.NoArmour;
            sc.HullNumbers = source.HullNumbers;
            sc.NoOfficers = source.NoOfficers;
            newEntity.Set(sc);

            // Replaces the empty ordnance template set by CreateClass when the source has one.
            if (sourceEntity != null && sourceEntity.Has<ShipClassOrdnanceTemplate>())
                newEntity.Set(sourceEntity.Get<ShipClassOrdnanceTemplate>());
        }

        // Copy all component references
        var components = GetClassComponents(world, sourceEntityId);
        foreach (var (_, cc) in components)
        {
            // AddComponent merges on design id, so source rows sharing a design collapse into one
            // row with summed quantity.
            AddComponent(world, newId, cc.ComponentDesignEntityId, cc.Quantity);
        }

        return newId;
    }

    /// <summary>
    /// Delete a ShipClass entity and all its ClassComponent references.
    /// </summary>
    public static void DeleteClass(IWorld world, EntityId classEntityId)
    {
        var source = GetClass(world, classEntityId)
            ?? throw new System.InvalidOperationException($"ShipClass entity {classEntityId} not found.");

        // Locked classes cannot be deleted; the check runs before anything is destroyed, so a
        // refusal leaves the class and its components intact.
        if (source.Locked)
            throw new System.InvalidOperationException($"Cannot delete locked class '{source.ClassName}'.");

        // Component rows are destroyed first because they only hold the class's bare id and would
        // otherwise be left orphaned.
        var components = GetClassComponents(world, classEntityId);
        foreach (var (id, _) in components)
        {
            world.DestroyEntity(id);
        }

        world.DestroyEntity(classEntityId);
    }
}

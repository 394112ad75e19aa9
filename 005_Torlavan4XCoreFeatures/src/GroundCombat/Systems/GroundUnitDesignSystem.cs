/*
 * Validates a ground unit design request and, if every check passes, creates an entity holding the
 * computed class definition. CreateUnitClass checks the request in a fixed order: name, base type,
 * components, armour, capabilities, then the surface-to-orbit weapon link. It returns the first
 * failure as an invalid result, and no entity is created for a rejected request. Stats come from
 * the base type plus the selected components, the capabilities and, when present, a linked STO
 * weapon design, and the new class starts as Researching. CreateUnitClassInstant reuses that path
 * and marks the result Available at once.
 */
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.GroundCombat.Data;

namespace Torlavan4X.Core.Features.GroundCombat.Systems;

[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.Update)]
public sealed class GroundUnitDesignSystem : ISystem
{
    /// <summary>
    /// Empty body: designs are created only when one of the methods below is called.
    /// </summary>
    public void Update(IWorld world, GameTime time)
    {
    }

    internal GroundUnitDesignResult CreateUnitClass(
        IWorld world,
        IGameRegistry registry,
        GroundUnitDesignRequest request)
    {
        // A null name becomes empty, so null, empty and whitespace-only names all fail here.
        var name = request.Name?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            return GroundUnitDesignResult.Invalid("Ground unit class creation aborted: name is required.");
        }

        var baseType = GroundUnitDesignSupport.GetBaseTypeDefinition(request.BaseType);
        // Lookups signal an unknown entry with a negative Id. The same check is used for armour,
        // components and capabilities.
        if (baseType.Id < 0)
        {
            return GroundUnitDesignResult.Invalid("Ground unit class creation aborted: invalid base type.");
        }

        if (!GroundUnitDesignSupport.IsBaseTypeUnlocked(world, registry, request.RaceEntityId, request.BaseType))
        {
            return GroundUnitDesignResult.Invalid("Ground unit class creation aborted: the selected base type is not unlocked.");
        }

        // Ids of zero or below are dropped as empty slots before counting. Duplicates are kept, so
        // picking one component twice uses two slots and adds its stats twice.
        var componentIds = request.ComponentIds.Where(componentId => componentId > 0).ToArray();
        if (componentIds.Length == 0)
        {
            return GroundUnitDesignResult.Invalid("Ground unit class creation aborted: select at least one component.");
        }

        // Example: a base type with 2 slots accepts one or two positive ids and rejects three.
        if (componentIds.Length > baseType.ComponentSlots)
        {
            return GroundUnitDesignResult.Invalid("Ground unit class creation aborted: too many components selected for the base type.");
        }

        var armour = GroundUnitDesignSupport.GetArmourDefinition(request.ArmourType);
        // The armour must exist and must list this base type among the types it applies to.
        if (armour.Id < 0 || !armour.ApplicableBaseTypeIds.Contains((int)request.BaseType))
        {
            return GroundUnitDesignResult.Invalid("Ground unit class creation aborted: the selected armour is not valid for the base type.");
        }

        if (!GroundUnitDesignSupport.IsArmourUnlocked(world, registry, request.RaceEntityId, request.ArmourType))
        {
            return GroundUnitDesignResult.Invalid("Ground unit class creation aborted: the selected armour is not unlocked.");
        }

        var definitions = new List<GroundComponentTypeDefinition>(componentIds.Length);
        for (var index = 0; index < componentIds.Length; index++)
        {
            var definition = GroundUnitDesignSupport.GetComponentDefinition(componentIds[index]);
            if (definition.Id < 0)
            {
                return GroundUnitDesignResult.Invalid("Ground unit class creation aborted: one or more selected components are invalid.");
            }

            if (!GroundUnitDesignSupport.IsComponentUnlocked(world, registry, request.RaceEntityId, definition.Id))
            {
                return GroundUnitDesignResult.Invalid("Ground unit class creation aborted: one or more selected components are not unlocked.");
            }

            if (!GroundUnitDesignSupport.IsComponentCompatibleWithBaseType(request.BaseType, definition))
            {
                return GroundUnitDesignResult.Invalid("Ground unit class creation aborted: a selected component is not valid for the base type.");
            }

            definitions.Add(definition);
        }

        // Unlike components, capability id 0 is kept here. Repeats collapse to one, so each
        // capability is checked and stored once.
        var selectedCapabilityIds = request.CapabilityIds
            .Where(capabilityId => capabilityId >= 0)
            .Distinct()
            .ToArray();
        var capabilityDefinitions = new List<GroundCapabilityDefinition>(selectedCapabilityIds.Length);
        var geneticCapabilities = 0;
        for (var index = 0; index < selectedCapabilityIds.Length; index++)
        {
            var definition = GroundUnitDesignSupport.GetCapabilityDefinition(selectedCapabilityIds[index]);
            if (definition.Id < 0)
            {
                return GroundUnitDesignResult.Invalid("Ground unit class creation aborted: one or more selected capabilities are invalid.");
            }

            if (!GroundUnitDesignSupport.IsCapabilityUnlocked(world, registry, request.RaceEntityId, definition.Id))
            {
                return GroundUnitDesignResult.Invalid("Ground unit class creation aborted: one or more selected capabilities are not unlocked.");
            }

            if (definition.InfantryOnly && request.BaseType != GroundUnitBaseType.Infantry)
            {
                return GroundUnitDesignResult.Invalid("Ground unit class creation aborted: the selected capability is only valid for infantry.");
            }

            // Ids 10, 11 and 12 form the genetic enhancement group. The count is checked after the
            // loop, so choosing both 10 and 12 fails.
            if (definition.Id is 10 or 11 or 12)
            {
                geneticCapabilities++;
            }

            capabilityDefinitions.Add(definition);
        }

        if (geneticCapabilities > 1)
        {
            return GroundUnitDesignResult.Invalid("Ground unit class creation aborted: select only one infantry genetic enhancement capability.");
        }

        // Component id 41 is the surface-to-orbit mount. The two checks link both ways: the mount
        // needs a valid weapon design, and a weapon design needs the mount.
        var hasStoMount = definitions.Any(definition => definition.Id == 41);
        if (hasStoMount && !GroundUnitDesignSupport.IsStoWeaponDesignValid(world, request.StoWeaponDesignEntityId))
        {
            return GroundUnitDesignResult.Invalid("Ground unit class creation aborted: a valid STO weapon design is required when STO weaponry is selected.");
        }

        if (!hasStoMount && request.StoWeaponDesignEntityId != EntityId.Invalid)
        {
            return GroundUnitDesignResult.Invalid("Ground unit class creation aborted: STO weapon linkage requires the Surface to Orbit Weaponry component.");
        }

        // Size starts at the base type's size and grows by each component's size. Construction
        // rate and supply cost are summed, but HQ capacity takes the largest single component
        // value, not a sum.
        float size = baseType.Size;
        float totalConstructionRate = 0;
        float totalSupplyCost = 0;
        // Starting at 1 means weapon strength is never below 1. Components with Pen 3/Dmg 2 and
        // Pen 1/Dmg 1 give 3, and all-zero components give 1.
        float maxPenDmg = 1f;
        var totalHqCapacity = 0;
        for (var index = 0; index < definitions.Count; index++)
        {
            var definition = definitions[index];
            size += (float)definition.Size;
            totalConstructionRate += (float)definition.ConstructionRate;
            totalSupplyCost += (float)definition.SupplyCost;
            maxPenDmg = (float)Math.Max(maxPenDmg, Math.Max(definition.Pen, definition.Dmg));
            totalHqCapacity = Math.Max(totalHqCapacity, definition.HQMaxSize);
        }

        var normalizedSlots = GroundUnitDesignSupport.NormalizeComponentSlots(componentIds);
        // STO stats are computed only when the mount is present. Otherwise the default value is
        // never read, because every Sto field below is zeroed in that case.
        var stoStats = hasStoMount
            ? StoWeaponStatsCalculator.Compute(world, request.StoWeaponDesignEntityId, request.PointDefence, request.IncludeEccm)
            : default;
        if (hasStoMount)
        {
            size += stoStats.SizeContribution;
        }

        var entity = world.CreateEntity();
        entity.Set(new MetadataComponent { Name = (FixedString32)name });
        // Cost is computed from the final size, which already includes the STO size. The STO cost
        // is then added on top.
        var cost = GroundUnitDesignSupport.ComputeCost(size, capabilityDefinitions);
        if (hasStoMount)
        {
            cost += stoStats.CostContribution;
        }
        // The normalized slots fill ComponentA through ComponentD in order.
        entity.Set(new GroundUnitClassDef
        {
            BaseType = request.BaseType,
            ArmourType = request.ArmourType,
            ComponentA = normalizedSlots[0],
            ComponentB = normalizedSlots[1],
            ComponentC = normalizedSlots[2],
            ComponentD = normalizedSlots[3],
            Size = size,
            Cost = cost,
            ArmourStrengthMod = (float)armour.Strength,
            WeaponStrengthMod = maxPenDmg,
            HitPoints = GroundUnitDesignSupport.ComputeHitPoints(baseType.HitPoints, capabilityDefinitions),
            ToHitMod = baseType.ToHitMod,
            MaxSelfFort = baseType.MaxSelfFort,
            MaxFort = baseType.MaxFort,
            ComponentSlots = baseType.ComponentSlots,
            HQCapacity = totalHqCapacity,
            ConstructionRating = totalConstructionRate,
            UnitSupplyCost = totalSupplyCost,
            NonCombat = request.NonCombat,
            PointDefence = request.PointDefence,
            GUClassType = request.GuClassType,
            RaceEntityId = request.RaceEntityId,
            StoWeaponDesignEntityId = request.StoWeaponDesignEntityId,
            StoMaxWeaponRange = hasStoMount ? stoStats.MaxWeaponRange : 0,
            StoMaxFireControlRange = hasStoMount ? stoStats.MaxFireControlRange : 0,
            StoTrackingSpeed = hasStoMount ? stoStats.TrackingSpeed : 0,
            StoActiveSensorRange = hasStoMount ? stoStats.ActiveSensorRange : 0,
            StoSensorStrength = hasStoMount ? stoStats.SensorStrength : 0f,
            StoRechargeTime = hasStoMount ? stoStats.RechargeTime : 0,
            StoEccm = hasStoMount ? stoStats.Eccm : 0,
        });
        // Capabilities are stored against the new entity's id after its class definition has been
        // set.
        GroundUnitDesignSupport.ReplaceCapabilities(world, entity.Id, selectedCapabilityIds);
        entity.Set(new GroundUnitClassDesignStatus
        {
            State = DesignState.Researching,
        });

        // The reported cost is read back from the stored definition, so it includes the STO cost.
        return GroundUnitDesignResult.Valid(entity.Id, entity.Get<GroundUnitClassDef>().Cost);
    }

    /// <summary>
    /// Creates a design that skips research. Validation and stats match CreateUnitClass, and then
    /// the status is set to Available. A failed creation is returned unchanged, and no entity
    /// exists for it.
    /// </summary>
    internal GroundUnitDesignResult CreateUnitClassInstant(
        IWorld world,
        IGameRegistry registry,
        GroundUnitDesignRequest request)
    {
        var result = CreateUnitClass(world, registry, request);
        if (!result.IsValid)
        {
            return result;
        }

        var entity = world.GetEntity(result.EntityId);
        if (entity != null && entity.Has<GroundUnitClassDesignStatus>())
        {
            // This assignment changes the stored component because Get returns it by reference.
            entity.Get<GroundUnitClassDesignStatus>().State = DesignState.Available;
        }

        return result;
    }
}

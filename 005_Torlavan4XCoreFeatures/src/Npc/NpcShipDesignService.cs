using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan4X.Core.Features.Industry;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Npc.Data;
using System.Collections.Generic;

namespace Torlavan4X.Core.Features.Npc;

/// <summary>
/// Service for designing NPC (Non-Player Race) vessels based on their ship design templates.
/// Orchestrates ship design generation based on race philosophy and template constraints.
/// </summary>
public sealed class NpcShipDesignService
{
    /// <summary>
    /// Every constructor chains to the three-argument one; the registry and brain registry may be
    /// null, and only the designer is always supplied by the shorter overloads.
    /// </summary>
    private readonly INpcShipDesigner _designer;
    private readonly INpcBrainRegistry _brainRegistry;
    private readonly IGameRegistry _registry;

    public NpcShipDesignService() : this(null, null, new DefaultNpcShipDesigner()) { }
    public NpcShipDesignService(IGameRegistry registry) : this(registry, null, new DefaultNpcShipDesigner()) { }
    public NpcShipDesignService(INpcShipDesigner designer) : this(null, null, designer) { }
    public NpcShipDesignService(IGameRegistry registry, INpcBrainRegistry brainRegistry) : this(registry, brainRegistry, new DefaultNpcShipDesigner()) { }
    public NpcShipDesignService(IGameRegistry registry, INpcShipDesigner designer) : this(registry, null, designer) { }

    public NpcShipDesignService(IGameRegistry registry, INpcBrainRegistry brainRegistry, INpcShipDesigner designer)
    {
        _registry = registry;
        _brainRegistry = brainRegistry;
        _designer = designer;
    }

    /// <summary>
    /// Designs a ship class for an NPC race based on its ship design template and design philosophy.
    /// </summary>
    public EntityId DesignShipClass(
        IWorld world,
        string templateId,
        EntityId raceEntity,
        in NpcDesignPhilosophyComponent philosophy)
    {
        // Unknown template ids return EntityId.Invalid before any designer runs, so callers can
        // filter failures by comparing against Invalid.
        if (!NpcShipDesignTemplateRegistry.TryGetById(templateId, out _))
        {
            return EntityId.Invalid;
        }

        // A designer registered with the brain registry takes precedence over the injected one;
        // with no brain registry or no registration the injected designer is used.
        var designer = _brainRegistry?.Get<INpcShipDesigner>() ?? _designer;
        return designer.DesignShipClass(world, templateId, raceEntity, philosophy, _registry);
    }

    /// <summary>
    /// Designs ship classes for all ship design templates required by an operational group.
    /// </summary>
    public List<EntityId> DesignClassesForOperationalGroup(
        IWorld world,
        string operationalGroupId,
        EntityId raceEntity,
        in NpcDesignPhilosophyComponent philosophy)
    {
        // The element registry is initialised on every call before lookup, so this method can be
        // the first code to touch it.
        NpcOperationalGroupElementRegistry.Initialize();
        var elements = NpcOperationalGroupElementRegistry.GetByOperationalGroup(operationalGroupId);
        var designedClasses = new List<EntityId>();

        foreach (var element in elements)
        {
            var classId = DesignShipClass(world, element.ShipDesignTemplateId, raceEntity, philosophy);
            // Templates that fail to design are dropped silently, so the result may be shorter
            // than the element list or empty.
            if (classId != EntityId.Invalid)
            {
                designedClasses.Add(classId);
            }
        }

        return designedClasses;
    }

    /// <summary>
    /// Designs ship classes for all mandatory operational groups based on progression type.
    /// </summary>
    public List<EntityId> DesignAllMandatoryClasses(
        IWorld world,
        EntityId raceEntity,
        in NpcDesignPhilosophyComponent philosophy)
    {
        // Progressions are filtered by the philosophy's progression type; if none are mandatory
        // the result is an empty list.
        NpcOperationalGroupProgressionRegistry.Initialize();
        var progressions = NpcOperationalGroupProgressionRegistry.GetMandatory(philosophy.ProgressionType);
        var designedClasses = new List<EntityId>();

        foreach (var progression in progressions)
        {
            var classIds = DesignClassesForOperationalGroup(
                world,
                progression.OperationalGroupId,
                raceEntity,
                philosophy);
            // Group boundaries are lost here; the ...WithGroups variant keeps each class paired
            // with its operational group.
            designedClasses.AddRange(classIds);
        }

        return designedClasses;
    }

    /// <summary>
    /// Designs all mandatory classes and returns them with their operational group context.
    /// Used by AI brain to build categorized fleet queues.
    /// </summary>
    public List<(EntityId classId, string operationalGroupId)> DesignAllMandatoryClassesWithGroups(
        IWorld world,
        EntityId raceEntity,
        in NpcDesignPhilosophyComponent philosophy)
    {
        NpcOperationalGroupProgressionRegistry.Initialize();
        var progressions = NpcOperationalGroupProgressionRegistry.GetMandatory(philosophy.ProgressionType);
        var result = new List<(EntityId, string)>();

        foreach (var progression in progressions)
        {
            var classIds = DesignClassesForOperationalGroup(
                world, progression.OperationalGroupId, raceEntity, philosophy);
            // Each class is tagged with the group id of the progression that produced it, so an
            // empty group contributes no entries.
            foreach (var classId in classIds)
                result.Add((classId, progression.OperationalGroupId));
        }

        return result;
    }
}

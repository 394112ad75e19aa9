using Torlavan.Api;
using Torlavan4X.Core.Features.Npc.Data;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Npc;

/// <summary>
/// V1 simplified fleet brain.
/// Resolves the operational group of a new NPC ship from its design template
/// and resets the ship's fleet reference.
/// </summary>
public sealed class DefaultNpcFleetBrain : INpcFleetBrain
{
    void INpcFleetBrain.AssignShipToFleet(
        EntityId shipEntity,
        EntityId raceEntity,
        in NpcDesignPhilosophyComponent philosophy,
        IWorld world)
    {
        AssignShipToFleet(shipEntity, raceEntity, in philosophy, world);
    }

    void INpcFleetBrain.IssueIdleFleetOrders(
        EntityId raceEntity,
        in NpcDesignPhilosophyComponent philosophy,
        IWorld world)
    {
        IssueIdleFleetOrders(raceEntity, in philosophy, world);
    }

    /// <summary>
    /// Called when a new NPC ship is created.
    /// Resolves the ship's operational group and clears its fleet reference.
    /// </summary>
    public void AssignShipToFleet(
        EntityId shipEntity,
        EntityId raceEntity,
        in NpcDesignPhilosophyComponent philosophy,
        IWorld world)
    {
        var ship = world.GetEntity(shipEntity);
        if (ship is null)
            return;

        // Only ships carrying an NPC designed-class component have a template; other ships are
        // left untouched.
        string? templateId = GetShipDesignTemplateId(ship);
        if (templateId == null)
            return;

        // The first registry element with a matching template wins, so a template listed in
        // several groups always resolves to the earliest one.
        string? groupId = FindOperationalGroupForTemplate(templateId);
        if (groupId == null)
            return;

        // GetById is called whenever a group id is found.
        var groupDef = NpcOperationalGroupRegistry.GetById(groupId);

        AssignToFleetForGroup(ship, raceEntity, groupDef, world);
    }

    /// <summary>
    /// Called when an NPC fleet is idle; issues no orders in this version.
    /// </summary>
    public void IssueIdleFleetOrders(
        EntityId raceEntity,
        in NpcDesignPhilosophyComponent philosophy,
        IWorld world)
    {
    }

    // ---- Static helpers (testable) ----

    internal static string GetFleetRoleName(int mainFunction) => mainFunction switch
    {
        1 => "Battle Fleet",
        2 => "Geo Survey",
        3 => "Grav Survey",
        4 => "Orbital Defence",
        5 => "Scout",
        6 => "FAC Squadron",
        7 => "Stabilisation",
        8 => "Terraformer",
        9 => "Salvage",
        10 => "JP Defence",
        11 => "Reinforcement",
        13 => "Colony Ship",
        14 => "Tanker",
        15 => "Collier",
        16 => "Orbital Miner",
        17 => "Troop Transport",
        18 => "Civilian",
        19 => "Harvester",
        20 => "Orbital Missile Base",
        27 => "Diplomatic",
        _ => $"Fleet ({mainFunction})"
    };

    /// <summary>
    /// Returns whether this mainFunction uses frontier deployment.
    /// </summary>
    internal static bool IsDeployableForce(int mainFunction)
    {
        // Battle fleet, scout, FAC squadron and reinforcement count as deployable even though
        // their zones differ: frontier, exploration, patrol and reserve.
        return mainFunction == 1 // Battle Fleet
            || mainFunction == 5 // Scout
            || mainFunction == 6 // FAC Squadron
            || mainFunction == 11; // Reinforcement
    }

    /// <summary>
    /// Returns whether this mainFunction is a survey role.
    /// </summary>
    internal static bool IsSurveyRole(int mainFunction)
    {
        return mainFunction == 2 // Geo Survey
            || mainFunction == 3; // Grav Survey
    }

    /// <summary>
    /// Resolves deployment zone from mainFunction.
    /// </summary>
    internal static FleetDeploymentZone GetDeploymentZone(int mainFunction)
    {
        // Roles without an entry, including orbital defence's neighbours such as tankers and
        // colony ships, default to the home system.
        return mainFunction switch
        {
            1 => FleetDeploymentZone.Frontier,    // Battle Fleet
            2 => FleetDeploymentZone.Exploration,  // Geo Survey
            3 => FleetDeploymentZone.Exploration,  // Grav Survey
            4 => FleetDeploymentZone.HomeSystem,    // Orbital Defence
            5 => FleetDeploymentZone.Exploration,   // Scout
            6 => FleetDeploymentZone.Patrol,        // FAC Squadron
            7 => FleetDeploymentZone.JumpPoints,    // Stabilisation
            10 => FleetDeploymentZone.JumpPoints,   // JP Defence
            11 => FleetDeploymentZone.Reserve,      // Reinforcement
            _ => FleetDeploymentZone.HomeSystem
        };
    }

    // ---- Internal helpers ----

    private static string? GetShipDesignTemplateId(IEntityRef shipEntity)
    {
        if (shipEntity.Has<Npc.NpcDesignedClassComponent>())
        {
            var designed = shipEntity.Get<Npc.NpcDesignedClassComponent>();
            return designed.TemplateId.ToString();
        }

        return null;
    }

    private static string? FindOperationalGroupForTemplate(string templateId)
    {
        foreach (var elem in NpcOperationalGroupElementRegistry.GetAll())
        {
            if (elem.ShipDesignTemplateId == templateId)
                return elem.OperationalGroupId;
        }

        return null;
    }

    private static void AssignToFleetForGroup(
        IEntityRef shipEntity,
        EntityId raceEntity,
        NpcOperationalGroupDefinition? groupDef,
        IWorld world)
    {
        // The group definition and race are unused; the ship's fleet reference is always set to 0,
        // leaving it without a fleet.
        shipEntity.Set(new ShipFleetRef { FleetEntityId = 0 });
    }
}

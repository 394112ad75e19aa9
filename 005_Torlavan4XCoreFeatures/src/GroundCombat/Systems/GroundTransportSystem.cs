/*
 * Moves ground formations between colonies and ships, enforcing troop space and landing rules.
 * Load takes a formation that is deployed at a colony and points it at a ship. Unload points it
 * back at a colony and clears the ship. Both get transport capacity from ResolveTransportCapacity,
 * which takes troop space from the ship's class stats and the drop and boarding flags from the
 * JSON stats of the class's component designs. A formation's location lives in two GroundFormation
 * fields, ShipEntityId and PopulationId, and Load and Unload always set them together so that only
 * one of them names a location.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.GroundCombat.Components;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.GroundCombat.Systems;

[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.Update)]
public sealed class GroundTransportSystem : ISystem
{
    /// <summary>
    /// Empty body: the system has no per-tick work, so formations move only when Load or Unload is
    /// called.
    /// </summary>
    public void Update(IWorld world, GameTime time)
    {
    }

    /// <summary>
    /// Embarks a formation on a ship. Every check runs before any field is written, so a rejected
    /// request leaves the formation unchanged.
    /// </summary>
    internal GroundUnitDesignResult Load(IWorld world, EntityId formationEntityId, EntityId shipEntityId)
    {
        var formationEntity = world.GetEntity(formationEntityId);
        var shipEntity = world.GetEntity(shipEntityId);
        if (formationEntity == null || shipEntity == null || !formationEntity.Has<GroundFormation>() || !shipEntity.Has<ShipClassRef>())
        {
            return GroundUnitDesignResult.Invalid("Ground transport load aborted: select a valid formation and ship.");
        }

        // A ref local, so the assignments below change the stored component rather than a copy.
        ref var formation = ref formationEntity.Get<GroundFormation>();
        if (formation.ShipEntityId != EntityId.Invalid)
        {
            return GroundUnitDesignResult.Invalid("Ground transport load aborted: formation is already embarked.");
        }

        // A formation must be deployed at a colony, with PopulationId above zero, to board. This
        // also rejects a formation that is neither deployed nor embarked.
        if (formation.PopulationId <= 0)
        {
            return GroundUnitDesignResult.Invalid("Ground transport load aborted: formation must be deployed at a colony before loading.");
        }

        var capacity = ResolveTransportCapacity(world, shipEntityId);
        if (capacity.TroopCapacity <= 0.0)
        {
            return GroundUnitDesignResult.Invalid("Ground transport load aborted: ship has no troop transport capacity.");
        }

        // The embarked total cannot include this formation, because the check above ensures it is
        // on no ship. The 0.0001 slack absorbs rounding: with capacity 10 and 6 already embarked,
        // a size of 4 fits but 4.001 does not.
        var size = GroundFormationHierarchySystem.CalculateFormationSize(world, formationEntityId);
        if (GetEmbarkedTroopSize(world, shipEntityId) + size > capacity.TroopCapacity + 0.0001)
        {
            return GroundUnitDesignResult.Invalid("Ground transport load aborted: ship does not have enough troop capacity.");
        }

        formation.ShipEntityId = shipEntityId;
        // Zero marks the formation as no longer at any colony, just as Unload clears ShipEntityId
        // when it sets a colony.
        formation.PopulationId = 0;
        return GroundUnitDesignResult.Valid(formationEntityId, 0f);
    }

    internal GroundUnitDesignResult Unload(IWorld world, EntityId formationEntityId, EntityId colonyEntityId)
    {
        var formationEntity = world.GetEntity(formationEntityId);
        var colonyEntity = world.GetEntity(colonyEntityId);
        if (formationEntity == null || colonyEntity == null || !formationEntity.Has<GroundFormation>() || !colonyEntity.Has<ColonyComponent>())
        {
            return GroundUnitDesignResult.Invalid("Ground transport unload aborted: select a valid formation and colony.");
        }

        ref var formation = ref formationEntity.Get<GroundFormation>();
        if (formation.ShipEntityId == EntityId.Invalid)
        {
            return GroundUnitDesignResult.Invalid("Ground transport unload aborted: formation is not embarked.");
        }

        var colony = colonyEntity.Get<ColonyComponent>();
        // Landing on a colony owned by the formation's own race needs no special ship. Only a
        // colony of another race requires a drop-capable transport.
        if (colony.OwnerRaceId != formation.RaceEntityId)
        {
            var shipCapacity = ResolveTransportCapacity(world, formation.ShipEntityId);
            if (!shipCapacity.DropCapable)
            {
                return GroundUnitDesignResult.Invalid("Ground transport unload aborted: hostile deployment requires drop-capable transports.");
            }
        }

        // The colony's entity id is stored as the population id, so a later Load sees the
        // formation as deployed there.
        formation.PopulationId = (int)colonyEntityId.Id;
        formation.ShipEntityId = EntityId.Invalid;
        return GroundUnitDesignResult.Valid(formationEntityId, 0f);
    }

    /// <summary>
    /// Scans every GroundFormation and sums the sizes of those whose ShipEntityId is this ship.
    /// Returns 0 when none are aboard.
    /// </summary>
    internal static double GetEmbarkedTroopSize(IWorld world, EntityId shipEntityId)
    {
        var total = 0.0;
        world.ForEach((EntityId formationEntityId, ref GroundFormation formation) =>
        {
            if (formation.ShipEntityId != shipEntityId)
            {
                return;
            }

            total += GroundFormationHierarchySystem.CalculateFormationSize(world, formationEntityId);
        });
        return total;
    }

    /// <summary>
    /// Returns default, meaning zero troop space and no flags, when the ship or its class entity is
    /// missing. Load then rejects the ship, and Unload refuses hostile drops from it.
    /// </summary>
    internal static GroundTransportCapacity ResolveTransportCapacity(IWorld world, EntityId shipEntityId)
    {
        var shipEntity = world.GetEntity(shipEntityId);
        if (shipEntity == null || !shipEntity.Has<ShipClassRef>())
        {
            return default;
        }

        // The class entity is addressed with generation 0, and its Id is matched against
        // ClassComponent.ShipClassEntityId below.
        var classEntityId = new EntityId(shipEntity.Get<ShipClassRef>().ClassEntityId, 0);
        var classEntity = world.GetEntity(classEntityId);
        if (classEntity == null)
        {
            return default;
        }

        var troopCapacity = classEntity.Has<ShipClassStats>() ? classEntity.Get<ShipClassStats>().TroopCapacity : 0.0;
        var dropCapable = false;
        var boardingCapable = false;
        // Every ClassComponent in the world is scanned, and only those that belong to this class
        // and name a component design are kept. Flags are OR-ed, so one qualifying component is
        // enough to set each one.
        world.ForEach((EntityId _, ref ClassComponent classComponent) =>
        {
            if (classComponent.ShipClassEntityId != classEntityId.Id || classComponent.ComponentDesignEntityId <= 0)
            {
                return;
            }

            var componentEntity = world.GetEntity(new EntityId(classComponent.ComponentDesignEntityId, 0));
            if (componentEntity == null || !componentEntity.Has<ComponentDesign>())
            {
                return;
            }

            var statsJson = componentEntity.Get<ComponentDesign>().StatsJson.ToString();
            if (statsJson.Length == 0)
            {
                return;
            }

            // The parsed document is disposed at the end of each callback. A root that is not a
            // JSON object is ignored.
            using var document = JsonDocument.Parse(statsJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            var root = document.RootElement;
            // Either spelling of the key turns the flag on.
            dropCapable |= ReadBooleanStat(root, "drop_capable") || ReadBooleanStat(root, "is_drop_capable");
            boardingCapable |= ReadBooleanStat(root, "boarding_capable") || ReadBooleanStat(root, "is_boarding_capable");
        });

        return new GroundTransportCapacity(troopCapacity, dropCapable, boardingCapable);
    }

    /// <summary>
    /// Reads a stat as a boolean. JSON true or false is taken as given, and a number counts as true
    /// only above 0.5, so 1 is true and 0.5 is false. A missing key or any other JSON kind is
    /// false.
    /// </summary>
    private static bool ReadBooleanStat(JsonElement stats, string propertyName)
    {
        if (!stats.TryGetProperty(propertyName, out var element))
        {
            return false;
        }

        return element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => element.TryGetDouble(out var rawValue) && rawValue > 0.5,
            _ => false,
        };
    }
}

using Torlavan.Api;
using Torlavan4X.Core.Features.GroundCombat.Components;

namespace Torlavan4X.Core.Features.GroundCombat;

/// <summary>
/// The entities that stand for a ground unit class's components on screen.
/// </summary>
internal static class GroundUnitClassComponentConfigurator
{
    /// <summary>
    /// The slot components A to D are data codes of the ground combat data, not entities, so the
    /// only component entity a class has is the ship weapon design its surface-to-orbit mount
    /// carries; it is returned while that design exists.
    /// </summary>
    public static IEnumerable<EntityId> GetComponentTypeEntityIdsForDisplay(IWorld world, GroundUnitClassDef unitDef)
    {
        if (unitDef.StoWeaponDesignEntityId != EntityId.Invalid && world.GetEntity(unitDef.StoWeaponDesignEntityId) is not null)
            yield return unitDef.StoWeaponDesignEntityId;
    }
}

using Torlavan.Api;
using Torlavan4X.Core.Features.Npc.Data;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Npc;

/// <summary>
/// Aurora-parity standing order codes stored in FleetStandingOrder.StandingOrderType.
/// Only the subset NPC ships currently use is listed here.
/// </summary>
internal static class NpcStandingOrders
{
    /// <summary>
    /// Values are codes stored in FleetStandingOrder.StandingOrderType, so changing a number
    /// changes the meaning of orders already stored.
    /// </summary>
    public const int NoOrder = 0;
    public const int SurveyNearestBody = 4;
    public const int SurveyNearestSurveyLocation = 5;
    public const int SurveyNextFiveSystemBodies = 13;
    public const int SurveyNextThreeSystemLocations = 14;
    public const int SurveyNextThirtySystemBodies = 49;
    public const int StabiliseNearestJumpPoint = 20;
    public const int SalvageNearestWreck = 27;
    public const int LoadColonistsFromColonistSource = 15;
    public const int LoadColonistsatCapital = 16;
    public const int UnloadColonists = 17;

    /// <summary>
    /// Assigns a fleet's standing order from the named OperationalGroup.PrimaryStandingOrder.
    /// No-op if the fleet already has a standing order assigned, unless force=true.
    /// </summary>
    public static bool AssignFromGroup(IWorld world, EntityId fleetId, string operationalGroupId, bool force = false)
    {
        // A missing group and a registered null group both leave the fleet untouched and report
        // false.
        if (!NpcOperationalGroupRegistry.TryGetById(operationalGroupId, out var group) || group == null)
            return false;

        var fleetEntity = world.GetEntity(fleetId);
        if (fleetEntity == null)
            return false;

        // An existing standing order is kept unless force is set, so repeated calls do not
        // overwrite orders.
        if (!force && fleetEntity.Has<FleetStandingOrder>())
            return false;

        // The order always replaces at index 0, so a fleet holds only this primary order
        // afterwards.
        fleetEntity.Set(new FleetStandingOrder
        {
            FleetEntityId = fleetId.Id,
            OrderIndex = 0,
            StandingOrderType = group.PrimaryStandingOrder
        });
        return true;
    }
}

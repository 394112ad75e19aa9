using Torlavan.Api;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Ship.Systems;

/// <summary>
/// Collects the ships planned to travel with one jump-capable ship and tracks its free squadron slots.
/// </summary>
internal sealed class SquadronPlanBuilder
{
    public SquadronPlanBuilder(TransitShipProfile jumpShip)
    {
        JumpShip = jumpShip;
        ShipIds = new List<EntityId>();
    }

    public TransitShipProfile JumpShip { get; }
    public List<EntityId> ShipIds { get; }

    /// <summary>
    /// Clamped at zero so a jump ship already holding more ships than JumpSquadronCount reports no
    /// free slots rather than a negative count. Example: 3 slots and 5 ships gives 0, not -2.
    /// </summary>
    public int RemainingSlots => Math.Max(0, JumpShip.JumpSquadronCount - ShipIds.Count);
}

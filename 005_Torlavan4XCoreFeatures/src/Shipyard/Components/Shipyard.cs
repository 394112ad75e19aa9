using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Shipyard.Components;

/// <summary>
/// Yard record for one colony. The default constructor sets every entity reference to Invalid and
/// leaves the yard with no capacity, no slipways and no upgrade task.
/// </summary>
[ModComponent("torlavan4x.core.shipyard")]
public struct Shipyard : IComponent
{
    public EntityId ColonyId;               // colony hosting the yard
    public EntityId RaceId;
    public ShipyardType Type;
    public int Capacity;                    // hull tons
    public int Slipways;

    public EntityId TooledClassId;          // class this slipway is tooled for
    public EntityId RetoolClassId;          // target class during retool (Invalid if none)

    /// <summary>
    /// When this is None the upgrade system skips the yard. Finishing an upgrade resets this, both
    /// BP fields, the retool target and the capacity target.
    /// </summary>
    public ShipyardUpgradeType UpgradeType; // current upgrade task, None if idle
    public double RequiredBP;
    public double CompletedBP;
    public bool Paused;

    /// <summary>
    /// Continual upgrades stop once Capacity reaches this value, and CustomCapacity raises Capacity
    /// straight to it.
    /// </summary>
    public int CapacityTarget;              // for custom/continual targets

    public EntityId DefaultFleetId;
    public EntityId DefaultAdminId;

    /// <summary>
    /// When set, the upgrade system only advances yards whose Type is Repair.
    /// </summary>
    public EntityId ParentShipId;           // for repair bays on ships

    public Shipyard()
    {
        Type = ShipyardType.Naval;
        Capacity = 0;
        Slipways = 0;
        UpgradeType = ShipyardUpgradeType.None;
        RequiredBP = 0.0;
        CompletedBP = 0.0;
        Paused = false;
        CapacityTarget = 0;
        ColonyId = EntityId.Invalid;
        RaceId = EntityId.Invalid;
        TooledClassId = EntityId.Invalid;
        RetoolClassId = EntityId.Invalid;
        DefaultFleetId = EntityId.Invalid;
        DefaultAdminId = EntityId.Invalid;
        ParentShipId = EntityId.Invalid;
    }
}

using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>
/// Fire control instance — one (ComponentDesignEntity x FCIndex) permutation installed on a ship.
/// </summary>
[ModComponent("torlavan4x.core.ship_fire_control_instance")]
public struct ShipFireControlInstance : IComponent
{
    /// <summary>The ship that owns this fire control (ShipEntityId, not entity).</summary>
    public EntityId ShipEntityId;

    /// <summary>The specific ship component instance this fire control represents. Orders/focus/point-defence
    /// are keyed to this, not to the shared class-design entity.</summary>
    public EntityId ClassComponentEntityId;

    /// <summary>
    /// This shared class-design type is used for stats only, while orders are keyed to
    /// ClassComponentEntityId.
    /// </summary>
    public EntityId ComponentDesignEntityId;

    /// <summary>
    /// Beam and missile fire controls direct different weapon kinds.
    /// </summary>
    public FireControlType FireControlType;

    /// <summary>Which FC we are.</summary>
    public int FCIndex;

    /// <summary>Shared target slot across the FC's weapons: target ShipEntityId.</summary>
    public EntityId TargetEntityId;

    /// <summary>Shared Open Fire/Hold State — the FC tracks one state, not one per weapon.</summary>
    public bool OpenFire;

    /// <summary>
    /// Point defence mode — one order per FC, not one per weapon.
    /// </summary>
    public int PointDefenceMode;
    /// <summary>
    /// The range, fire concentration and priority all apply to every weapon assigned to this fire
    /// control.
    /// </summary>
    public double PointDefenceRange;
    public int PDFireConcentration;
    public int PointDefencePriority;

    /// <summary>
    /// Minimum AMM range setting: missiles targeted at this ship that are closer than this
    /// distance are skipped by point defence.
    /// </summary>
    public double MinimumAMMRange;
}

using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>
/// A salvo of launched missiles in flight (BR p.205-221), destroyed at detonation.
/// </summary>
[ModComponent("torlavan4x.core.missile_salvo")]
public struct MissileSalvo : IComponent
{
    /// <summary>
    /// Ship-identity reference (ShipEntityId) — never an entity.
    /// </summary>
    public EntityId LaunchShipEntityId;
    /// <summary>
    /// The launch time is in game seconds and is kept alongside the launching fleet and race so the
    /// salvo outlives changes to the ship.
    /// </summary>
    public double LaunchGameTimeSeconds;

    /// <summary>
    /// Owning ship's squadron/fleet, captured at launch.
    /// </summary>
    public EntityId LaunchFleetEntityId;
    /// <summary>
    /// The race and system are held as raw longs rather than EntityId, so they must be compared
    /// against long ids.
    /// </summary>
    public long LaunchRaceEntityId;
    public long SystemEntityId;
    public EntityId OrdnanceDesignEntityId;
    public FixedString128 OrdnanceDesignName;
    public int MissileCount;
    public int DecoyCount;
    public double MissileSpeed;
    /// <summary>
    /// The salvo runs out of endurance as it flies, and reaching zero ends its flight.
    /// </summary>
    public double EnduranceRemaining;
    public double PositionX;
    public double PositionY;
    public EntityId TargetEntityId;
    public EntityId TargetFleetEntityId;
    /// <summary>
    /// The last-known target position is valid only while HasLastKnownTarget is true; otherwise the
    /// zeros mean nothing.
    /// </summary>
    public double LastKnownTargetX;
    public double LastKnownTargetY;
    public bool HasLastKnownTarget;

    /// <summary>0=Ship, 1=Base, 2=Ground (BR enums).</summary>
    public int TargetType;

    /// <summary>0=CAS, 1=Fire and Forget, 2=Semi-Active (BR p.220).</summary>
    public int HomingMethod;
    /// <summary>
    /// This is the detonation range in effect for this salvo, which can differ from the design's
    /// base value.
    /// </summary>
    public double CurrentDetonationRange;
    public double HitModifier;
    public bool CanRetarget;
    public bool HasOnboardSensors;

    // Private bookkeeping (not emitted to any event).
    public bool LoggedCannotLocateTarget;
}

using System;
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Combat.Components;

/// <summary>
/// Deferred beam hit, resolved on a later tick instead of immediately (SPEC BR p.116).
/// </summary>
[ModComponent("torlavan4x.core.pending_beam_hit")]
public struct PendingBeamHit : IComponent
{
    /// <summary>The firing ship that owns the weapon (ShipEntityId, not entity).</summary>
    public EntityId AttackerShipEntityId;

    /// <summary>Fire-control that will resolve the attack.</summary>
    public EntityId FireControlEntityId;

    /// <summary>The individual weapon installation that fired (the weapon instance entity).</summary>
    public EntityId WeaponEntityId;

    /// <summary>The target ship hit (ShipEntityId, not entity).</summary>
    public EntityId TargetEntityId;

    /// <summary>The weapon class design entity (carries the damage/range/weapon components).</summary>
    public EntityId WeaponComponentDesignEntityId;

    /// <summary>Range the attack was resolved from — stored for the pending hit-resolution tick.</summary>
    public double RangeKm;

    /// <summary>Hit chance (%) computed at fire-resolution; reused at hit-resolution.</summary>
    public double HitChance;

    /// <summary>Damage to apply on a successful hit (fixed, before any armour/shield).</summary>
    public double Damage;

    /// <summary>Mesons bypass armour (BR p.355).</summary>
    public bool IgnoresArmour;

    /// <summary>Plasma / Gauss bypass shields (BR p.305-306).</summary>
    public bool IgnoresShields;

    /// <summary>HPM / electronic-component attack (BR p.115 effect chain).</summary>
    public bool IsElectronic;

    /// <summary>
    /// Report already created at fire-resolution.
    /// </summary>
    public EntityId BeamReportEntityId;
}

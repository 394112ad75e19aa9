/*
 * Counts ship jump-shock timers down by each tick's delta and removes the JumpShock component once
 * the weapon cooldown and transit block are both at zero; removals are collected during the walk
 * and applied after it.
 */
using System;
using System.Collections.Generic;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan4X.Core.Features.Ship.Systems;

/// <summary>
/// Decays jump-shock runtime timers during normal simulation turns.
/// </summary>
[ModSystem(SystemGroup.Simulation)]
[RunPhase(SystemRunPhase.Tick)]
[RunOrder(3)]
public sealed class JumpShockDecaySystem : ISystem
{
    private readonly List<EntityId> _expiredShipIds = new();

    /// <summary>
    /// Updates active jump-shock timers by one simulation tick.
    /// </summary>
    /// <param name="world">Active world instance.</param>
    /// <param name="time">Current simulation time.</param>
    public void Update(IWorld world, GameTime time)
    {
        if (time.DeltaTime <= 0.0)
        {
            return;
        }

        _expiredShipIds.Clear();
        world.ForEach<JumpShock>((EntityId shipId, ref JumpShock jumpShock) =>
        {
            // A ship that just transited skips decay for one tick; only the flag is cleared, so
            // decay starts on the next tick.
            if (jumpShock.JustTransited)
            {
                jumpShock.JustTransited = false;
                return;
            }

            // Timers stop at zero: a cooldown of 0.4 with a delta of 1.0 becomes 0, not -0.6.
            jumpShock.WeaponCooldown = Math.Max(0.0, jumpShock.WeaponCooldown - time.DeltaTime);
            jumpShock.TransitBlockDuration = Math.Max(0.0, jumpShock.TransitBlockDuration - time.DeltaTime);

            if (jumpShock.WeaponCooldown <= 0.0 && jumpShock.TransitBlockDuration <= 0.0)
            {
                _expiredShipIds.Add(shipId);
            }
        });

        // Removal waits until the ForEach ends, so the component set is not changed while it is
        // being walked.
        for (var index = 0; index < _expiredShipIds.Count; index++)
        {
            var shipRef = world.GetEntity(_expiredShipIds[index]);
            if (shipRef != null && shipRef.Has<JumpShock>())
            {
                shipRef.Remove<JumpShock>();
            }
        }
    }
}

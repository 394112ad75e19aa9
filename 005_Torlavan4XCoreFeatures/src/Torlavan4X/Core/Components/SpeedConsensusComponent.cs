/*
 * Holds shared game speed state: current and minimum speed, player count, a lock and its owner,
 * and an override with its setter and time.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.speed_consensus")]
public struct SpeedConsensusComponent : IComponent
{
    public double CurrentSpeed;
    public double MinimumSpeed;
    public int ActivePlayerCount;
    public long LastUpdateTimestamp;
    public bool IsSpeedLocked;
    public FixedString32 LockedByPlayerId;
    public bool IsSpaceMasterOverrideActive;
    public double OverrideSpeed;
    public FixedString32 OverrideByPlayerId;
    public long OverrideTimestamp;
}

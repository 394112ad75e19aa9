/*
 * Every five seconds of game time, marks stale roster entries: an entry whose last pong is more
 * than 10000 ms old has its timeout count raised, and it reaches Timeout status on the third such
 * check.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Multiplayer.Components;

namespace Torlavan4X.Core.Multiplayer.Systems;

[ModSystem(SystemGroup.Simulation)]
public sealed class SocialRosterSystem : ISystem
{
    private double _lastCheckTime = 0;
    private const double CheckInterval = 5.0;

    public void Update(IWorld world, GameTime time)
    {
        if (time.TotalTime - _lastCheckTime >= CheckInterval)
        {
            CheckTimeouts(world, time);
            _lastCheckTime = time.TotalTime;
        }
    }

    private void CheckTimeouts(IWorld world, GameTime time)
    {
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        world.ForEach<PlayerConnectionInfoComponent>((id, ref info) =>
        {
            info.LastPingTimestamp = nowMs;

            // Entries that have never received a pong keep timestamp zero and are skipped, so they
            // never time out.
            if (info.LastPongTimestamp > 0 && nowMs - info.LastPongTimestamp > 10000)
            {
                info.TimeoutCount++;
                if (info.TimeoutCount >= 3)
                {
                    info.Status = (FixedString32)"Timeout";
                }
            }
        });
    }
}

/*
 * Holds up to four engagement targets for a fleet as inline pairs of a target fleet id and a
 * count, so the component stays a plain struct with no array. Index-based getters and SetEntry map
 * slots 0–3 onto the numbered fields; Count is only reset by Clear and otherwise left for callers
 * to maintain.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Combat.Components;

[ModComponent("torlavan4x.core.fleet_active_engagements")]
public struct FleetActiveEngagements : IComponent
{
    public const int MaxEntries = 4;

    public int Count;

    public long TargetFleetId0;
    public int TargetCount0;

    public long TargetFleetId1;
    public int TargetCount1;

    public long TargetFleetId2;
    public int TargetCount2;

    public long TargetFleetId3;
    public int TargetCount3;

    /// <summary>
    /// An index outside 0–3 returns 0 instead of throwing, like an empty slot.
    /// </summary>
    public long GetTargetFleetId(int index) => index switch
    {
        0 => TargetFleetId0,
        1 => TargetFleetId1,
        2 => TargetFleetId2,
        3 => TargetFleetId3,
        _ => 0
    };

    public int GetTargetCount(int index) => index switch
    {
        0 => TargetCount0,
        1 => TargetCount1,
        2 => TargetCount2,
        3 => TargetCount3,
        _ => 0
    };

    /// <summary>
    /// An index outside 0–3 matches no case and is silently ignored; Count is not changed here.
    /// </summary>
    public void SetEntry(int index, long targetFleetId, int count)
    {
        switch (index)
        {
            case 0:
                TargetFleetId0 = targetFleetId;
                TargetCount0 = count;
                break;
            case 1:
                TargetFleetId1 = targetFleetId;
                TargetCount1 = count;
                break;
            case 2:
                TargetFleetId2 = targetFleetId;
                TargetCount2 = count;
                break;
            case 3:
                TargetFleetId3 = targetFleetId;
                TargetCount3 = count;
                break;
        }
    }

    /// <summary>
    /// Resets Count and zeroes all four slots.
    /// </summary>
    public void Clear()
    {
        Count = 0;
        for (int i = 0; i < MaxEntries; i++)
            SetEntry(i, 0, 0);
    }
}

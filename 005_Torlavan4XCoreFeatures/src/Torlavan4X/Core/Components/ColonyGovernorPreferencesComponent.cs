/*
 * Holds a colony governor's bonus preferences and warning thresholds, plus flags and times that
 * record when fuel and MSP warnings last fired.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.colony_governor_preferences")]
public struct ColonyGovernorPreferencesComponent : IComponent
{
    public int Importance;
    public FixedString32 RequiredBonus;
    public FixedString32 SecondaryBonus;
    public FixedString32 TertiaryBonus;

    public int AutoAssign;
    public int WarningFuel;
    public int WarningMSP;
    public int WarningConstant;

    public bool FuelWarningFired;
    public bool MspWarningFired;
    public double LastFuelWarningTime;
    public double LastMspWarningTime;
}

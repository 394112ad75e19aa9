/*
 * Holds default name theme handles for ship classes, ships, colonies, races, leader first and last
 * names and ranks, plus a sequential-naming flag for leaders.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.default_naming_policy")]
public struct DefaultNamingPolicyComponent : IComponent
{
    public int ShipClassThemeHandle;
    public int ShipNameThemeHandle;
    public int ColonyNameThemeHandle;
    public int RaceNameThemeHandle;

    public int LeaderFirstNameThemeHandle;
    public int LeaderLastNameThemeHandle;
    public bool LeaderUseSequential;

    public int RankThemeHandle;
}

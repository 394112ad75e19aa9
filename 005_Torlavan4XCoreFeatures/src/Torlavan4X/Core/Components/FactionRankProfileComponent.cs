/*
 * Holds the rank theme handle a faction uses.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.faction_rank_profile")]
public struct FactionRankProfileComponent : IComponent
{
    public int RankThemeHandle;
}

/*
 * Holds a rank theme handle, a rank level and a naval flag.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.rank_profile")]
public struct RankProfileComponent : IComponent
{
    public int RankThemeHandle;
    public int RankLevel;
    public bool IsNaval;
}

/*
 * Holds a leader's first and last name theme handles, a sequential flag, and the next index into
 * each theme.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.leader_naming_profile")]
public struct LeaderNamingProfileComponent : IComponent
{
    public int FirstNameThemeHandle;
    public int LastNameThemeHandle;
    public bool UseSequential;
    public int FirstNextIndex;
    public int LastNextIndex;
}

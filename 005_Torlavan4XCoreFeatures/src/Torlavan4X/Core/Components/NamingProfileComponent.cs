/*
 * Holds a name theme handle, the next index into it and a sequential flag.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.naming_profile")]
public struct NamingProfileComponent : IComponent
{
    public int ThemeHandle;
    public int NextIndex;
    public bool UseSequential;
}

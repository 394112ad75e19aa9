/*
 * Holds a faction's default theme handles for leader first and last names, and whether names are
 * sequential.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.faction_leader_naming_defaults")]
public struct FactionLeaderNamingDefaultsComponent : IComponent
{
    public int FirstNameThemeHandle;
    public int LastNameThemeHandle;
    public bool UseSequential;
}

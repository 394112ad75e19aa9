using Torlavan.Api.Network;
using Torlavan.Engine.Network;
using Torlavan.Engine.Server;

namespace Torlavan.Tests.Api;

public sealed class PermissionServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("profiles").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task GrantsAndRefusesByRoleFlags()
    {
        var persistence = new PlayerPersistence(_dir);
        var permissions = new PermissionService(persistence);
        await persistence.SaveProfile("sm", new PlayerProfile { PlayerId = "sm", Roles = PlayerRole.Player | PlayerRole.SpaceMaster });
        await persistence.SaveProfile("server", new PlayerProfile { PlayerId = "server", Roles = PlayerRole.Server });

        // A role name that is a synonym checks the flag it aliases.
        Assert.True(await permissions.HasPermissionAsync("sm", PlayerRole.SM));
        Assert.True(await permissions.HasPermissionAsync("sm", PlayerRole.Empire));
        Assert.False(await permissions.HasPermissionAsync("sm", PlayerRole.Admin));
        // What an observer may, or what runs one's own empire (a shipyard), a player may.
        Assert.True(await permissions.HasPermissionAsync("sm", PlayerRole.Observer | PlayerRole.PlayerAdmin));
        // Every flag of a combined requirement must be held.
        Assert.False(await permissions.HasPermissionAsync("sm", PlayerRole.SpaceMaster | PlayerRole.ServerAdmin));
        // The server role passes every check.
        Assert.True(await permissions.HasPermissionAsync("server", PlayerRole.Admin));
        Assert.False(await permissions.HasPermissionAsync("", PlayerRole.None));
    }
}

namespace Torlavan.Api.Network;

/// <summary>
/// The roles a player holds, as flags. The roles are five; every other name is a synonym of one of
/// them, chosen by what it means. <see cref="Server"/> is allowed everything. What an observer may do,
/// or what runs one's own empire (<see cref="PlayerAdmin"/>), a player may do. A value prints under
/// any of its synonyms, so text shows the name that was asked for.
/// </summary>
[Flags]
public enum PlayerRole
{
    None = 0,

    /// <summary>Plays an empire.</summary>
    Player = 1,

    /// <summary>Watches without playing.</summary>
    Spectator = 2,

    /// <summary>Administers the server and its players.</summary>
    ServerAdmin = 4,

    /// <summary>Game master: edits the world and may switch SM mode on.</summary>
    SpaceMaster = 8,

    /// <summary>The server itself.</summary>
    Server = 16,

    All = Player | Spectator | ServerAdmin | SpaceMaster | Server,

    // Player
    Client = Player,
    User = Player,
    Empire = Player,
    Owner = Player,
    Observer = Player,
    PlayerAdmin = Player,

    // ServerAdmin
    Admin = ServerAdmin,
    AppAdmin = ServerAdmin,
    Host = ServerAdmin,

    // SpaceMaster
    SM = SpaceMaster,
    SmMode = SpaceMaster,
    SystemMaster = SpaceMaster,
    GameMaster = SpaceMaster,
    TestDirector = SpaceMaster,
    World = SpaceMaster,

    // Server
    Plugin = Server,
}

/// <summary>
/// Flag operations on <see cref="PlayerRole"/>.
/// </summary>
public static class PlayerRoleExtensions
{
    /// <summary>True when <paramref name="roles"/> holds every flag of <paramref name="required"/>.</summary>
    public static bool HasRole(this PlayerRole roles, PlayerRole required) => (roles & required) == required;

    public static PlayerRole AddRole(this PlayerRole roles, PlayerRole role) => roles | role;

    public static PlayerRole RemoveRole(this PlayerRole roles, PlayerRole role) => roles & ~role;

    /// <summary>
    /// The five roles held, by their own names (a flag value would print under any synonym), e.g.
    /// "Player, ServerAdmin"; "None" when none is held.
    /// </summary>
    public static string Names(this PlayerRole roles)
    {
        var names = new[] { (PlayerRole.Player, "Player"), (PlayerRole.Spectator, "Spectator"), (PlayerRole.ServerAdmin, "ServerAdmin"),
                (PlayerRole.SpaceMaster, "SpaceMaster"), (PlayerRole.Server, "Server") }
            .Where(role => roles.HasRole(role.Item1)).Select(role => role.Item2).ToList();
        return names.Count > 0 ? string.Join(", ", names) : "None";
    }
}

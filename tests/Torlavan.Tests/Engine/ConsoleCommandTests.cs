/*
 * Runs console commands through ConsoleService using one attribute-registered command, test.kick,
 * which needs the ServerAdmin role. SetUpAsync saves an admin profile and a plain player profile
 * into a per-instance folder and puts that persistence behind a PermissionService in a service
 * provider. It then registers KickCommands with the console. Every command context carries that
 * provider, so the roles saved here are what separates admin from pilot. The tests check a
 * permitted run, a refused one, and refusal for a blank player id or an unknown command name; in
 * every refused case nothing is recorded in Kicked.
 */
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan.Api.Console;
using Torlavan.Api.Network;
using Torlavan.Api.Server;
using Torlavan.Engine.DevConsole;
using Torlavan.Engine.Logging;
using Torlavan.Engine.Network;
using Torlavan.Engine.Server;

namespace Torlavan.Tests.Engine;

public sealed class ConsoleCommandTests : IDisposable
{
    /// <summary>
    /// A GUID in the name keeps each test instance's profile folder apart from the others.
    /// </summary>
    private readonly string _profileDir = Path.Combine(Path.GetTempPath(), "torlavan-profiles-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_profileDir, recursive: true);

    public sealed class KickCommands
    {
        public List<string> Kicked { get; } = new();

        [ConsoleCommand("test.kick", "Kicks a player", "test.kick <playerId>", PlayerRole.ServerAdmin)]
        public string Kick(ConsoleCommandContext ctx, IReadOnlyList<string> args)
        {
            // args[0] is the first argument after the command name. The quoted "Bad Pilot" arrives
            // as one argument, as the first test shows.
            Kicked.Add(args[0]);
            return $"{ctx.PlayerId} kicked {args[0]}";
        }
    }

    private async Task<(ConsoleService Console, KickCommands Commands, IServiceProvider Services)> SetUpAsync()
    {
        var persistence = new PlayerPersistence(_profileDir);
        await persistence.SaveProfile("admin", new PlayerProfile { PlayerId = "admin", Roles = PlayerRole.Player | PlayerRole.ServerAdmin });
        await persistence.SaveProfile("pilot", new PlayerProfile { PlayerId = "pilot", Roles = PlayerRole.Player });
        var services = new ServiceCollection()
            .AddSingleton<IPlayerPersistence>(persistence)
            .AddSingleton<IPermissionService, PermissionService>()
            .BuildServiceProvider();

        var console = new ConsoleService();
        var commands = new KickCommands();
        // The registrar scans the instance for ConsoleCommand methods and binds them to this
        // KickCommands object under the feature name "test.feature".
        new ConsoleAttributeCommandRegistrar(console).RegisterFromInstance("test.feature", commands);
        return (console, commands, services);
    }

    private static ConsoleCommandContext As(string playerId, IServiceProvider services)
        => new("session-1", playerId, services, new GameLogger(writeToConsole: false));

    [Fact]
    public async Task AnAttributeCommandRunsForAPlayerWithItsRole()
    {
        var (console, commands, services) = await SetUpAsync();

        var result = console.Execute(As("admin", services), "test.kick \"Bad Pilot\"");

        Assert.True(result.Success, result.Message);
        Assert.Equal("admin kicked Bad Pilot", result.Message);
        Assert.Equal(new[] { "Bad Pilot" }, commands.Kicked);
    }

    [Fact]
    public async Task APlayerWithoutTheRoleIsRefusedAndNothingRuns()
    {
        var (console, commands, services) = await SetUpAsync();

        var result = console.Execute(As("pilot", services), "test.kick someone");

        Assert.False(result.Success);
        Assert.StartsWith("Permission denied", result.Message);
        Assert.Empty(commands.Kicked);
        // A refusal is written to the session's console buffer as well as returned.
        Assert.Contains(result.Message, console.GetBuffer("session-1"));
    }

    [Fact]
    public async Task NoPlayerIdAndUnknownCommandsAreRefused()
    {
        var (console, commands, services) = await SetUpAsync();

        // An empty player id is refused as unauthenticated before the command is looked up.
        // "test.kik" matches no registered name.
        Assert.StartsWith("Authentication required", console.Execute(As("", services), "test.kick x").Message);
        Assert.StartsWith("Command not found", console.Execute(As("admin", services), "test.kik x").Message);
        Assert.Empty(commands.Kicked);
    }
}

using Torlavan.Api.Network;
using Torlavan.Api.UI;

namespace Torlavan.Api.Console;

/// <summary>
/// The typed console: runs command lines for a session and keeps each session's output.
/// </summary>
public interface IConsoleService
{
    /// <summary>Adds the command, replacing one of the same name.</summary>
    void Register(ConsoleCommand command);

    bool Unregister(string commandName);

    /// <summary>Parses and runs one command line after checking the player's role.</summary>
    ConsoleExecuteResult Execute(ConsoleCommandContext context, string commandLine);

    /// <summary>Command names starting with <paramref name="prefix"/>.</summary>
    IReadOnlyList<string> GetSuggestions(string prefix);

    /// <summary>The output lines of the session.</summary>
    IReadOnlyList<string> GetBuffer(string sessionId);
}

/// <summary>
/// A console command: its name, help text, the role it needs and its handler.
/// </summary>
public sealed class ConsoleCommand
{
    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string Usage { get; set; } = string.Empty;

    public PlayerRole RequiredRole { get; set; } = PlayerRole.Player;

    /// <summary>Called with the context and the arguments after the command name.</summary>
    public Func<ConsoleCommandContext, IReadOnlyList<string>, ConsoleExecuteResult> Handler { get; set; } =
        (_, _) => ConsoleExecuteResult.Ok(string.Empty);
}

/// <summary>
/// Who runs a console command and what its handler may use.
/// </summary>
public sealed class ConsoleCommandContext
{
    public ConsoleCommandContext(string sessionId, string playerId, IServiceProvider services, IGameLogger logger)
    {
        SessionId = sessionId;
        PlayerId = playerId;
        Services = services;
        Logger = logger;
    }

    /// <summary>The console session (the connection id); output is kept per session.</summary>
    public string SessionId { get; }

    public string PlayerId { get; }

    public IServiceProvider Services { get; }

    public IGameLogger Logger { get; }

    /// <summary>The console context of a UI command; its connection is the session.</summary>
    public static ConsoleCommandContext FromUiCommand(CommandContext context)
        => new(context.ConnectionId, context.PlayerId, context.Services, context.Logger);
}

/// <summary>
/// The outcome of a console command and the text it printed.
/// </summary>
public sealed class ConsoleExecuteResult
{
    private ConsoleExecuteResult(bool success, string message)
    {
        Success = success;
        Message = message;
    }

    public bool Success { get; }

    public string Message { get; }

    public static ConsoleExecuteResult Ok(string message) => new(true, message);

    public static ConsoleExecuteResult Error(string message) => new(false, message);
}

/// <summary>
/// Marks a feature method as a console command. The method takes a
/// <see cref="ConsoleCommandContext"/> and, optionally, the argument list.
/// </summary>
[AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
public sealed class ConsoleCommandAttribute : Attribute
{
    public ConsoleCommandAttribute(string name, string description, string usage, PlayerRole requiredRole = PlayerRole.Player)
    {
        Name = name;
        Description = description;
        Usage = usage;
        RequiredRole = requiredRole;
    }

    public string Name { get; }

    public string Description { get; }

    public string Usage { get; }

    public PlayerRole RequiredRole { get; }
}

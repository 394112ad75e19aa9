using Torlavan.Api.External.V1;

namespace Torlavan.Api.External;

/// <summary>
/// Runs an external tool's read verb.
/// </summary>
public interface IExternalQueryDispatcher
{
    Task<ExternalQueryResponse> QueryAsync(ConnectionPrincipal principal, string verb, object? args);
}

/// <summary>
/// Runs an external tool's mutating verb; a repeated <paramref name="commandId"/> returns the
/// cached response.
/// </summary>
public interface IExternalCommandDispatcher
{
    Task<ExternalCommandResponse> CommandAsync(ConnectionPrincipal principal, string verb, object? args, string? commandId, string? connectionId);
}

/// <summary>
/// Where the game hands its events for external tools.
/// </summary>
public interface IExternalEventIngress
{
    void Forward(ExternalEventEnvelope envelope);
}

/// <summary>
/// Sends an event to one external tool connection.
/// </summary>
public interface IExternalEventPusher
{
    Task PushAsync(string connectionId, string subscriptionId, ExternalEventEnvelope envelope);
}

/// <summary>
/// Settings of the external tool API (configuration section "ExternalApi").
/// </summary>
public sealed class ExternalApiOptions
{
}

/// <summary>
/// The scopes an external tool may be granted.
/// </summary>
public static class ExternalScopes
{
    public const string SystemsRead = "game:systems.read";
    public const string EventsRead = "game:events.read";
    public const string ResearchWrite = "game:research.write";
    public const string ProductionWrite = "game:production.write";
    public const string FleetWrite = "game:fleet.write";

    /// <summary>The scopes of a local (SinglePlayer) pairing: all of them.</summary>
    public static readonly IReadOnlyList<string> TierADefault =
        [SystemsRead, EventsRead, ResearchWrite, ProductionWrite, FleetWrite];
}

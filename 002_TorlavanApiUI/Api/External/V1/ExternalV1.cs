using Torlavan.Api.Network;

namespace Torlavan.Api.External.V1;

/// <summary>
/// Who an external tool connection acts for: the paired player, its roles and granted scopes.
/// </summary>
public sealed class ConnectionPrincipal
{
    public string PlayerId { get; init; } = string.Empty;

    public PlayerRole Roles { get; init; }

    public IReadOnlyList<string> Scopes { get; init; } = Array.Empty<string>();

    public bool HasScope(string scope) => Scopes.Contains(scope, StringComparer.Ordinal);

    public bool HasRole(PlayerRole role) => Roles.HasRole(role);
}

/// <summary>
/// One verb of the external API and the scope it needs.
/// </summary>
public sealed record ExternalCapability(string Verb, string Scope, bool IsCommand);

/// <summary>
/// Every verb of the external API.
/// </summary>
public static class ExternalCapabilityCatalog
{
    public static readonly IReadOnlyList<ExternalCapability> All =
    [
        new("systems.query", ExternalScopes.SystemsRead, IsCommand: false),
        new("systems.detail", ExternalScopes.SystemsRead, IsCommand: false),
        new("research.set", ExternalScopes.ResearchWrite, IsCommand: true),
        new("production.queue", ExternalScopes.ProductionWrite, IsCommand: true),
        new("fleet.move", ExternalScopes.FleetWrite, IsCommand: true),
        new("fleet.create_task", ExternalScopes.FleetWrite, IsCommand: true),
    ];

    /// <summary>The verbs whose scope the principal holds.</summary>
    public static IEnumerable<ExternalCapability> For(ConnectionPrincipal principal)
        => All.Where(capability => principal.HasScope(capability.Scope));
}

/// <summary>
/// What a connection may do.
/// </summary>
public sealed class CapabilitiesResponse
{
    public string ApiVersion { get; init; } = "v1";

    public string[] Scopes { get; init; } = Array.Empty<string>();

    public string[] Verbs { get; init; } = Array.Empty<string>();
}

/// <summary>
/// An error sent to an external tool.
/// </summary>
public sealed class ExternalError
{
    public string Code { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// The outcome of a hub call without a verb result (subscribe, unsubscribe).
/// </summary>
public sealed class ExternalResult
{
    public bool Ok { get; init; }

    public object? Data { get; init; }

    public ExternalError? Error { get; init; }

    public static ExternalResult Success(object? data) => new() { Ok = true, Data = data };

    public static ExternalResult Fail(string code, string message) => new() { Ok = false, Error = new ExternalError { Code = code, Message = message } };
}

/// <summary>
/// The result of a read verb.
/// </summary>
public sealed class ExternalQueryResponse
{
    public bool Ok { get; init; }

    public object? Data { get; init; }

    public string? Error { get; init; }

    public static ExternalQueryResponse Success(object? data) => new() { Ok = true, Data = data };

    public static ExternalQueryResponse Fail(string error) => new() { Ok = false, Error = error };
}

/// <summary>
/// The result of a mutating verb; <see cref="Cached"/> marks a replayed response.
/// </summary>
public sealed class ExternalCommandResponse
{
    public bool Ok { get; init; }

    public object? Result { get; init; }

    public string? Code { get; init; }

    public string? Error { get; init; }

    public bool Cached { get; init; }

    public static ExternalCommandResponse Success(object? result) => new() { Ok = true, Result = result };

    public static ExternalCommandResponse Fail(string code, string message) => new() { Ok = false, Code = code, Error = message };
}

/// <summary>
/// A game event in the stable V1 shape sent to external tools.
/// </summary>
public sealed class ExternalEventEnvelope
{
    /// <summary>"evt:" plus the event type id.</summary>
    public string Type { get; init; } = string.Empty;

    public DateTime Timestamp { get; init; }

    public string? EntityId { get; init; }

    public string? SystemId { get; init; }

    /// <summary>Only SpaceMasters may see the event.</summary>
    public bool IsSmOnly { get; init; }

    public object? Payload { get; init; }
}

/// <summary>
/// Which events a subscription receives; unset fields do not filter.
/// </summary>
public sealed class ExternalEventFilter
{
    /// <summary>Event types to receive (e.g. "evt:12").</summary>
    public string[]? Types { get; init; }

    public string? SystemId { get; init; }
}

/// <summary>
/// The calls the server makes on an external tool connection.
/// </summary>
public interface IExternalToolClient
{
    Task OnCapabilityUpdate(CapabilitiesResponse capabilities);

    Task OnExternalError(ExternalError error);

    Task OnExternalEvent(string subscriptionId, ExternalEventEnvelope envelope);
}

/// <summary>
/// The calls an external tool makes on the hub.
/// </summary>
public interface IExternalToolHub
{
    Task<CapabilitiesResponse> GetCapabilities();

    Task<ExternalQueryResponse> Query(string verb, object? args);

    Task<ExternalCommandResponse> Command(string verb, object? args, string commandId);

    Task<ExternalResult> Subscribe(ExternalEventFilter filter);

    Task<ExternalResult> Unsubscribe(string subscriptionId);
}

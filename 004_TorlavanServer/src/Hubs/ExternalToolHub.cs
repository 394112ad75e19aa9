/*
 * SignalR hub through which external tools connect and call the server. On connect it reads a
 * bearer token from the "access_token" query value or the Authorization header and checks it with
 * the pairing service. A valid principal is stored in the connection's Context.Items and the
 * caller is sent its capabilities; otherwise the caller gets an error and the connection is
 * aborted. Query, Command and Subscribe read that stored principal back, and a missing one comes
 * back with an empty PlayerId, which each of them rejects. Subscriptions live in the event broker,
 * keyed by connection id, and are cleared when the connection closes.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Torlavan.Api.External;
using Torlavan.Api.External.V1;
using Torlavan.Server.Services;

namespace Torlavan.Server.Hubs;

/// <summary>
/// External-tool SignalR hub. Bearer-authenticated via an
/// "access_token" query parameter or Authorization header verified against the
/// pairing service. Forwards query/command invocations to their dispatchers and
/// manages event subscriptions for push.
/// </summary>
public sealed class ExternalToolHub : Hub<IExternalToolClient>, IExternalToolHub
{
    /// <summary>
    /// Key of the per-connection Context.Items entry that OnConnectedAsync fills and GetPrincipal
    /// reads.
    /// </summary>
    internal const string PrincipalKey = "__external_principal";

    private readonly ExternalToolPairingService _pairing;
    private readonly ExternalEventBroker _eventBroker;
    private readonly IExternalQueryDispatcher _query;
    private readonly IExternalCommandDispatcher _command;
    private readonly IOptions<ExternalApiOptions> _options;
    private readonly ILogger<ExternalToolHub> _logger;

    public ExternalToolHub(
        ExternalToolPairingService pairing,
        ExternalEventBroker eventBroker,
        IExternalQueryDispatcher query,
        IExternalCommandDispatcher command,
        IOptions<ExternalApiOptions> options,
        ILogger<ExternalToolHub> logger)
    {
        _pairing = pairing;
        _eventBroker = eventBroker;
        _query = query;
        _command = command;
        _options = options;
        _logger = logger;
    }

    public override async Task OnConnectedAsync()
    {
        await base.OnConnectedAsync();

        var token = ExtractToken();
        var principal = _pairing.Validate(token);
        if (principal is null)
        {
            _logger.LogWarning("External tool connection {ConnectionId} rejected: invalid/expired pairing token",
                Context.ConnectionId);
            // The error is pushed before Abort so the client learns why it is being dropped.
            await Clients.Caller.OnExternalError(new ExternalError { Code = "auth_required", Message = "Invalid or expired pairing token." });
            Context.Abort();
            return;
        }

        // Stored only on success, so an unauthenticated connection never has this entry.
        Context.Items[PrincipalKey] = principal;
        _logger.LogInformation("External tool connected: {ConnectionId} as player {PlayerId} (scopes={Scopes})",
            Context.ConnectionId, principal.PlayerId, string.Join(",", principal.Scopes));

        // Capabilities are pushed right away, so the client learns its verbs without calling
        // GetCapabilities.
        await Clients.Caller.OnCapabilityUpdate(BuildCapabilities(principal));
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        // Removing by connection id drops every subscription this connection made, so the broker
        // stops pushing to a closed connection.
        _eventBroker.RemoveConnection(Context.ConnectionId);
        Context.Items.Remove(PrincipalKey);
        return base.OnDisconnectedAsync(exception);
    }

    public Task<CapabilitiesResponse> GetCapabilities()
    {
        var principal = GetPrincipal();
        return Task.FromResult(BuildCapabilities(principal));
    }

    public async Task<ExternalQueryResponse> Query(string verb, object? args)
    {
        var callerPrincipal = GetPrincipal();
        // An empty PlayerId is the placeholder GetPrincipal returns when no principal was stored
        // for this connection.
        if (callerPrincipal.PlayerId.Length == 0)
        {
            return ExternalQueryResponse.Fail("auth_required: connection not authenticated.");
        }

        // The required scope comes from the capability catalog entry for the verb, so a verb not
        // listed there as a read verb (a command goes through Command) is rejected as unknown
        // before any scope check.
        var scope = ExternalCapabilityCatalog.All.FirstOrDefault(c => c.Verb == verb && !c.IsCommand)?.Scope;
        if (scope is null)
        {
            return ExternalQueryResponse.Fail("unknown_verb: " + verb);
        }

        if (!callerPrincipal.HasScope(scope))
        {
            return ExternalQueryResponse.Fail("forbidden: missing scope " + scope);
        }

        return await _query.QueryAsync(callerPrincipal, verb, args is JsonElement ele ? ele : args);
    }

    public async Task<ExternalCommandResponse> Command(string verb, object? args, string commandId)
    {
        var callerPrincipal = GetPrincipal();
        if (callerPrincipal.PlayerId.Length == 0)
        {
            return ExternalCommandResponse.Fail("forbidden", "auth_required: connection not authenticated.");
        }

        // Unlike Query, the hub makes no catalog or scope check here. It passes the verb, args and
        // commandId straight to the command dispatcher, together with the connection id.
        return await _command.CommandAsync(callerPrincipal, verb, args is JsonElement ele ? ele : args, commandId, Context.ConnectionId);
    }

    public Task<ExternalResult> Subscribe(ExternalEventFilter filter)
    {
        var principal = GetPrincipal();
        if (principal.PlayerId.Length == 0)
        {
            return Task.FromResult(ExternalResult.Fail("auth_required", "Connection is not authenticated."));
        }

        // Every subscription needs this one scope, whatever the filter asks for.
        if (!principal.HasScope("game:events.read"))
        {
            return Task.FromResult(ExternalResult.Fail("forbidden", "Missing scope: game:events.read."));
        }

        var subscriptionId = _eventBroker.AddSubscription(Context.ConnectionId, principal, filter);
        return Task.FromResult(ExternalResult.Success(subscriptionId));
    }

    public Task<ExternalResult> Unsubscribe(string subscriptionId)
    {
        // Removal is scoped to the calling connection, so an id created by another connection
        // returns not_found.
        var removed = _eventBroker.RemoveSubscription(Context.ConnectionId, subscriptionId);
        return Task.FromResult(removed
            ? ExternalResult.Success(null)
            : ExternalResult.Fail("not_found", "Subscription not found for this connection."));
    }

    private ConnectionPrincipal GetPrincipal()
    {
        if (Context.Items.TryGetValue(PrincipalKey, out var raw) && raw is ConnectionPrincipal principal)
        {
            return principal;
        }

        // Placeholder principal with no scopes; callers test PlayerId.Length == 0 instead of
        // checking for null.
        return new ConnectionPrincipal { PlayerId = string.Empty };
    }

    private static CapabilitiesResponse BuildCapabilities(ConnectionPrincipal principal)
    {
        // The verb list is filtered by the catalog for this principal, while Scopes is copied from
        // the principal as it is.
        var caps = ExternalCapabilityCatalog.For(principal);
        return new CapabilitiesResponse
        {
            ApiVersion = "v1",
            Scopes = [.. principal.Scopes],
            Verbs = [.. caps.Select(c => c.Verb)]
        };
    }

    private string? ExtractToken()
    {
        var httpContext = Context.GetHttpContext();
        if (httpContext is null)
        {
            return null;
        }

        // The query value is checked first and wins over the header when both are present.
        if (httpContext.Request.Query.TryGetValue("access_token", out StringValues token)
            && !StringValues.IsNullOrEmpty(token))
        {
            return token.ToString();
        }

        // A missing header gives an empty string, which fails the prefix test and falls through to
        // null.
        var header = httpContext.Request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            // 7 is the length of "Bearer "; with a case-insensitive prefix, "bearer  abc " yields
            // "abc".
            return header[7..].Trim();
        }

        // A null token still goes to Validate, whose result decides the rejection in
        // OnConnectedAsync.
        return null;
    }
}

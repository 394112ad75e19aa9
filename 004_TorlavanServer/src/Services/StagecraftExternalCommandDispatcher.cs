/*
 * CommandAsync wraps RunAsync so that every outcome, including rejections and cached replies, is
 * recorded in the audit together with the caller's connection id. RunAsync checks in a fixed
 * order: catalog lookup, scope, idempotency cache, rate limit, and only then the Stagecraft call.
 * It stores the resulting response under the command id when one was given.
 */
using Torlavan.Api.Configuration;
using Torlavan.Api.External;
using Torlavan.Api.External.V1;
using Torlavan.Api.Server;
using Torlavan.Api.World;
using Torlavan.Engine.Network;

namespace Torlavan.Server.Services;

/// <summary>
/// Runs external mutating verbs as Stagecraft verbs (see
/// <see cref="StagecraftExternalQueryDispatcher"/>), after checking the verb, the caller's scope
/// and rate; a repeated command id returns the first response marked cached. Every call is
/// audited.
/// </summary>
public sealed class StagecraftExternalCommandDispatcher : IExternalCommandDispatcher
{
    private readonly NetworkService _network;
    private readonly StageInvokeCorrelator _correlator;
    private readonly ExternalCommandIdempotency _idempotency;
    private readonly ExternalCommandAudit _audit;
    private readonly ExternalCommandRateLimiter _rateLimiter;
    private readonly IPlayerPersistence _players;
    private readonly ServerConfig _serverConfig;

    public StagecraftExternalCommandDispatcher(
        NetworkService network,
        StageInvokeCorrelator correlator,
        ExternalCommandIdempotency idempotency,
        ExternalCommandAudit audit,
        ExternalCommandRateLimiter rateLimiter,
        IPlayerPersistence players,
        Microsoft.Extensions.Options.IOptions<ServerConfig> serverConfig)
    {
        _network = network;
        _correlator = correlator;
        _idempotency = idempotency;
        _audit = audit;
        _rateLimiter = rateLimiter;
        _players = players;
        _serverConfig = serverConfig.Value;
    }

    public async Task<ExternalCommandResponse> CommandAsync(ConnectionPrincipal principal, string verb, object? args, string? commandId, string? connectionId)
    {
        var response = await RunAsync(principal, verb, args, commandId);
        _audit.Record(principal.PlayerId, verb, commandId, connectionId, response);
        return response;
    }

    private async Task<ExternalCommandResponse> RunAsync(ConnectionPrincipal principal, string verb, object? args, string? commandId)
    {
        // Only catalog entries flagged as commands match, so a query verb is reported here as
        // unknown.
        var capability = ExternalCapabilityCatalog.All.FirstOrDefault(c => c.Verb == verb && c.IsCommand);
        if (capability is null)
            return ExternalCommandResponse.Fail("unknown_verb", $"Unknown command verb '{verb}'.");
        if (!principal.HasScope(capability.Scope))
            return ExternalCommandResponse.Fail("forbidden", $"Missing scope: {capability.Scope}.");

        // The cache is checked after the scope check but before the rate limit, so a retry of a
        // stored command id does not use up a slot. A call without a command id is never cached.
        if (!string.IsNullOrEmpty(commandId) && _idempotency.TryGet(principal.PlayerId, commandId, out var cached))
            return cached;

        // Unknown and forbidden calls have already returned, so they never count against the
        // limit.
        if (!_rateLimiter.TryAcquire(principal.PlayerId))
            return ExternalCommandResponse.Fail("rate_limited", "Too many commands; try again shortly.");

        var result = await StagecraftExternalQueryDispatcher.InvokeStageVerbAsync(_network, _correlator, _players, _serverConfig, principal, verb, args);
        // A null result means "unavailable" when Stagecraft has no runtime access and "timeout"
        // otherwise. A failed result with no error text becomes "failed".
        var response = result switch
        {
            null when StagecraftRuntime.Access is null => ExternalCommandResponse.Fail("unavailable", "Stagecraft is not enabled."),
            null => ExternalCommandResponse.Fail("timeout", $"Verb '{verb}' did not complete in time. It may still be running."),
            { Ok: true } => ExternalCommandResponse.Success(result.Data),
            _ => ExternalCommandResponse.Fail("failed", result.Error ?? "failed"),
        };

        // Failures such as a timeout are stored as well, so a retry with the same id gets the
        // stored response and the verb is not run again.
        if (!string.IsNullOrEmpty(commandId))
            _idempotency.Store(principal.PlayerId, commandId, response);
        return response;
    }
}

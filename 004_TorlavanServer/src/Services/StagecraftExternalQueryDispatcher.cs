using System.Text.Json;
using Torlavan.Api.Configuration;
using Torlavan.Api.External;
using Torlavan.Api.External.V1;
using Torlavan.Api.Network;
using Torlavan.Api.Server;
using Torlavan.Api.World;
using Torlavan.Engine.Network;
using Torlavan.Server.Controllers;

namespace Torlavan.Server.Services;

/// <summary>
/// Runs external read verbs as the Stagecraft verbs of the same name, through the stage gateway
/// that <c>/api/stage/invoke</c> uses: the command <c>stage.&lt;verb&gt;</c> is queued for the game
/// loop and its correlated result awaited. The caller's <c>playerId</c> and <c>omniscient</c>
/// (SpaceMaster) are added to the arguments.
/// </summary>
public sealed class StagecraftExternalQueryDispatcher : IExternalQueryDispatcher
{
    private readonly NetworkService _network;
    private readonly StageInvokeCorrelator _correlator;
    private readonly IPlayerPersistence _players;
    private readonly ServerConfig _serverConfig;

    public StagecraftExternalQueryDispatcher(NetworkService network, StageInvokeCorrelator correlator,
        IPlayerPersistence players, Microsoft.Extensions.Options.IOptions<ServerConfig> serverConfig)
    {
        _network = network;
        _correlator = correlator;
        _players = players;
        _serverConfig = serverConfig.Value;
    }

    public async Task<ExternalQueryResponse> QueryAsync(ConnectionPrincipal principal, string verb, object? args)
    {
        var result = await InvokeStageVerbAsync(_network, _correlator, _players, _serverConfig, principal, verb, args);
        if (result is null)
            return ExternalQueryResponse.Fail(StagecraftRuntime.Access is null ? "unavailable: Stagecraft is not enabled." : "timeout");
        return result.Ok ? ExternalQueryResponse.Success(result.Data) : ExternalQueryResponse.Fail(result.Error ?? "failed");
    }

    /// <summary>
    /// Queues <c>stage.&lt;verb&gt;</c> on the stage gateway connection, mapped to the principal's
    /// player, and waits for its result; null when Stagecraft is off or no result came in time.
    /// </summary>
    internal static async Task<StageResultPayload?> InvokeStageVerbAsync(
        NetworkService network, StageInvokeCorrelator correlator, IPlayerPersistence players, ServerConfig serverConfig, ConnectionPrincipal principal, string verb, object? args)
    {
        if (StagecraftRuntime.Access?.Registry is null)
            return null;

        // The local player gets the roles the stage gateway gives it (Host for the stage command).
        await StageController.ResolveCallerAsync(players, serverConfig);

        var requestId = $"ext-{Guid.NewGuid():N}";
        correlator.Register(requestId);
        network.MapConnection(principal.PlayerId, StageController.GatewayConnectionId);

        var batch = new InputBatch
        {
            Commands = new List<object>
            {
                new CommandPayload { Type = "stage." + verb, Payload = BuildPayload(requestId, principal, args) }
            }
        };
        network.EnqueueInput(StageController.GatewayConnectionId, batch);
        return await correlator.AwaitResultAsync(requestId);
    }

    private static JsonElement BuildPayload(string requestId, ConnectionPrincipal principal, object? args)
    {
        var node = args switch
        {
            JsonElement { ValueKind: JsonValueKind.Object } element => System.Text.Json.Nodes.JsonObject.Create(element.Clone()),
            null => null,
            _ => JsonSerializer.SerializeToNode(args) as System.Text.Json.Nodes.JsonObject,
        } ?? new System.Text.Json.Nodes.JsonObject();

        node["requestId"] = requestId;
        node["playerId"] = principal.PlayerId;
        node["omniscient"] = principal.HasRole(PlayerRole.SpaceMaster);
        return JsonSerializer.SerializeToElement(node);
    }
}
